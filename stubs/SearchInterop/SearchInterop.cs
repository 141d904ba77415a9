// STAND-IN for Microsoft.Search.Interop, the interop assembly of the Windows Search service.
// Windows Search is not on this machine: this answers as a Windows Search with nothing indexed,
// so WindowsSearchHelper walks the configured folders itself. Only the members it calls.
using System;

namespace Microsoft.Search.Interop
{
    public interface CSearchManager
    {
        ISearchCatalogManager GetCatalog(string catalogName);
    }

    public class CSearchManagerClass : CSearchManager
    {
        public ISearchCatalogManager GetCatalog(string catalogName)
        {
            return new EmptyCatalog();
        }
    }

    public interface ISearchCatalogManager
    {
        object GetCrawlScopeManager();
        ISearchQueryHelper GetQueryHelper();
    }

    public interface CSearchCatalogManager : ISearchCatalogManager
    {
    }

    public interface CSearchCrawlScopeManager
    {
        object EnumerateRoots();
        int IncludedInCrawlScope(string url);
    }

    public interface CEnumSearchRoots
    {
        void Next(uint celt, out CSearchRoot root, ref uint fetched);
    }

    public interface CSearchRoot
    {
        string RootURL { get; set; }
    }

    public class CSearchRootClass : CSearchRoot
    {
        public string RootURL { get; set; }
    }

    public interface ISearchQueryHelper
    {
        string QuerySelectColumns { get; set; }
        string QuerySorting { get; set; }
        string QueryWhereRestrictions { get; set; }
        string GenerateSQLFromUserQuery(string userQuery);
    }

    // The empty index: no roots, no folder in scope, and queries over the SystemIndex that find nothing.
    class EmptyCatalog : CSearchCatalogManager, CSearchCrawlScopeManager, CEnumSearchRoots, ISearchQueryHelper
    {
        public string QuerySelectColumns { get; set; }
        public string QuerySorting { get; set; }
        public string QueryWhereRestrictions { get; set; }

        public object GetCrawlScopeManager() { return this; }
        public ISearchQueryHelper GetQueryHelper() { return this; }
        public object EnumerateRoots() { return this; }
        public int IncludedInCrawlScope(string url) { return 0; }

        public void Next(uint celt, out CSearchRoot root, ref uint fetched)
        {
            root = null;
            fetched = 0;
        }

        public string GenerateSQLFromUserQuery(string userQuery)
        {
            return "SELECT " + QuerySelectColumns + " FROM SystemIndex WHERE CONTAINS('\"" + userQuery.Replace("'", "''")
                + "\"') " + QueryWhereRestrictions + " ORDER BY " + QuerySorting;
        }
    }
}
