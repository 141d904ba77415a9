/*
 * Runs one file search on a background thread and answers client requests with slices of its
 * results as JSON sent over a virtual channel. DoSearch fills searchResults either from the
 * Windows Search index through an OLE DB query, or by recursively walking folders with a wildcard
 * name match. Each reply request starts a thread that waits on searchEvent or searchComplete until
 * enough results exist or its retries run out, then calls SendChunksToClient. searchResults is
 * shared between these threads under its own lock. The JSON writer fields are rebuilt for every
 * reply, in a fixed order: InitializeJson, then AddNodeToJson per item, then FinalizeJson. A
 * MOREDATA node records lastSendIndex so a follow-up request can resume there.
 */
using System;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.Collections.Generic;

using Microsoft.Search.Interop;

using Path = System.IO.Path;
using System.Text;

using Microsoft.Win32;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using LitJson;
using Shell32;

namespace PocketCloudAgent
{
    class WindowsSearchHelper
    {
        /// <summary>
        /// Filled by the search thread and read by the reply threads; every access that adds,
        /// clears or serializes holds the lock on this list.
        /// </summary>
        private List<SearchRecord> searchResults = new List<SearchRecord>();
        private const String LINK_EXTENSION = ".lnk";
        private const int DEF_ICON_WIDTH = 24;
        private const int DEF_ICON_HEIGHT = 24;
        private const int MAX_CHUNK_VALUE = 50;
        /// <summary>
        /// Signalled when DoSearch ends. Because it is auto-reset, one successful wait consumes the
        /// signal, and other waiters rely on searchComplete instead.
        /// </summary>
        private AutoResetEvent searchEvent = new AutoResetEvent(false);
        /// <summary>
        /// Rebuilt by InitializeJson for every reply; AddNodeToJson and FinalizeJson write into
        /// whichever writer was created last.
        /// </summary>
        private JsonWriter searchJsonWriter;
        private StringBuilder searchJsonString;
        private String searchPattern = "";
        private String searchFolder = "";
        private String searchFilter = "";
        /// <summary>
        /// JSON of the folder and pattern, echoed to the client as the IN header field; it stays ""
        /// if serialization fails.
        /// </summary>
        private String inField = "";
        private IconHelper iconHelper;
        private Channel channelobj;
        /// <summary>
        /// Set when DoSearch starts; IsWaitTimeExceeded measures from it.
        /// </summary>
        private DateTime requestTime;
        /// <summary>
        /// True whenever the request did not ask for more tags; passed to FileHelper.GetFileType
        /// for each result.
        /// </summary>
        private Boolean advancedSearch = false;
        private Boolean resultNeeded = false;
        private Boolean moreTagNeeded = false;
        /// <summary>
        /// Once set, FinalizeJson sends nothing and AddMoreTag reports -1.
        /// </summary>
        private Boolean searchIsCanceled = false;
        private int seqNumber = 0;
        private Boolean indexSearch = false;
        private Boolean searchComplete = false;
        /// <summary>
        /// Offset written into the last MOREDATA node; a MOREDATA request resumes from it.
        /// </summary>
        private int lastSendIndex = 0;
        private CommandInfo.AppType applicationType = CommandInfo.AppType.APPTYPE_EXPLORER;

        /// <summary>
        /// LitJson serializes its two public fields, so folderName and searchString become the keys
        /// of the IN value.
        /// </summary>
        public struct InFieldFormat
        {
            public String folderName;
            public String searchString;
            public InFieldFormat(String folder, String search)
            {
                folderName = folder;
                searchString = search;
            }
        }

        /// <summary>
        /// fileType holds System.ItemType for index results and stays "" for folder-walk results.
        /// </summary>
        private class SearchRecord
        {
            public String filePath;
            public String fileType;

            public SearchRecord()
            {
            }
        }

        /// <summary>
        /// Only the pattern is set, and folder and filter stay empty, so DoSearch searches the
        /// whole configured scope. The search thread starts at once.
        /// </summary>
        public WindowsSearchHelper(String pattern)
        {
            searchPattern = pattern;
            Thread handler = new Thread(SearchThreadHandler);

            handler.IsBackground = true;
            handler.Start();
        }

        /// <summary>
        /// Copies the request into fields before starting the search thread, so the thread sees
        /// every value already set.
        /// </summary>
        public WindowsSearchHelper(CommandInfo.SearchReqT request, Channel winchannelobj, ref IconHelper iconhelper, int searchindex, CommandInfo.AppType apptype)
        {
            searchPattern = request.searchString;
            searchFolder = request.folderName;
            searchFilter = request.filter;
            moreTagNeeded = request.moreTagNeeded;
            seqNumber = request.sequenceNumber;
            channelobj = winchannelobj;
            iconHelper = iconhelper;
            applicationType = apptype;

            // advancedSearch is the opposite of moreTagNeeded for the life of this object.
            if (!moreTagNeeded)
            {
                advancedSearch = true;
            }

            try
            {
                InFieldFormat infield = new InFieldFormat(searchFolder, searchPattern);
                inField = JsonMapper.ToJson(infield);
            }
            catch (Exception)
            {
            }

            // Started last, after all fields are assigned.
            Thread handler = new Thread(SearchThreadHandler);

            handler.IsBackground = true;
            handler.Start();
        }

        /// <summary>
        /// Sets the cancel flag and empties the result list under its lock. Any reply built after
        /// this is not sent, because FinalizeJson checks the flag.
        /// </summary>
        public void CancelSearch()
        {
            searchIsCanceled = true;
            lock (searchResults)
            {
                searchResults.Clear();
            }
        }


        /// <summary>
        /// Treats the presence of the Windows Desktop Search registry key as the sign that indexing
        /// is available. A missing key, or any registry error, gives false.
        /// </summary>
        public Boolean IsWinSearchEnabled()
        {
            try
            {
                RegistryKey rkey = Registry.LocalMachine;
                String windowsSearchRegistryPath = @"SOFTWARE\Microsoft\Windows Desktop Search";
                RegistryKey searchkey = rkey.OpenSubKey(windowsSearchRegistryPath);
                if (searchkey != null)
                {
                    searchkey.Close();
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public String GetMapiSearchURL()
        {
            try
            {
                CSearchManager searchManager = new CSearchManagerClass();
                ISearchCatalogManager catalogManager = searchManager.GetCatalog("SystemIndex");
                CSearchCrawlScopeManager crawlScopeMgr = (CSearchCrawlScopeManager)catalogManager.GetCrawlScopeManager();
                CEnumSearchRoots rootEnum = (CEnumSearchRoots)crawlScopeMgr.EnumerateRoots();
                uint numFetched = 0;
                do
                {
                    CSearchRoot root = new CSearchRootClass();
                    rootEnum.Next(1, out root, ref numFetched);
                    if ((numFetched > 0) && (root.RootURL.StartsWith(@"mapi://")))
                    {
                        return root.RootURL;
                    }
                }
                while (numFetched > 0);
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Builds a Windows Search SQL query that is restricted to either the one indexed folder or
        /// the configured folders, and executes it. It returns the number of rows read, or -1 after
        /// an error reply.
        /// </summary>
        public int SearchUsingIndexFile(Boolean foldersearch, String foldername)
        {
            try
            {
                Utility.LogMessage("Inside SearchUsingIndexFile");
                String[] folderlist;
                if (foldersearch)
                {
                    folderlist = new String[1];
                    folderlist[0] = foldername;
                }
                else
                {
                    // May be null when the configuration can't be read; that case falls into the
                    // branch below that allows only a MAPI scope.
                    folderlist = GetConfiguredFolderList();
                }

                CSearchManager searchManager = new CSearchManagerClass();
                CSearchCatalogManager catalogManager = searchManager.GetCatalog("SystemIndex") as CSearchCatalogManager;
                ISearchQueryHelper queryHelper = catalogManager.GetQueryHelper();

                String columnsToRetrieve = "System.ItemUrl, System.ItemType";
                String sortOption = "System.Search.Rank DESC";

                queryHelper.QuerySelectColumns = columnsToRetrieve;
                queryHelper.QuerySorting = sortOption;
                if (folderlist != null && folderlist.Length > 0)
                {
                    // The query helper appends this text to its own WHERE clause, so the text
                    // starts with AND. For folders C:\Docs and D:\It's, the result is AND
                    // (scope='file:C:/Docs' OR scope='file:D:/It''s').
                    queryHelper.QueryWhereRestrictions = "AND (";
                    for (int i = 0; i < folderlist.Length; i++)
                    {
                        // Backslashes become forward slashes for the file: scope URL, and single
                        // quotes are doubled so they stay inside the SQL string literal.
                        String normalizedPath = folderlist[i].Replace(@"\", @"/").Replace("'", "''");
                        if (i == (folderlist.Length - 1))
                        {
                            queryHelper.QueryWhereRestrictions += "scope='file:" + normalizedPath + "'";
                        }
                        else
                        {
                            queryHelper.QueryWhereRestrictions += "scope='file:" + normalizedPath + "' OR ";
                        }
                    }

                    // A positive MapiSearch setting widens the search to the mail store root, if
                    // one is in the crawl scope.
                    if (Utility.GetIntegerConfigValue("MapiSearch", 0) > 0)
                    {
                        String mapiPath = GetMapiSearchURL();
                        if (mapiPath != null && mapiPath.Length > 0)
                        {
                            queryHelper.QueryWhereRestrictions += " OR scope='" + mapiPath.Replace("'", "''") + "'";
                        }
                    }
                    queryHelper.QueryWhereRestrictions += ")";
                }
                else
                {
                    // With no folders, only a MAPI scope can bound the query. Without one, the
                    // client gets OPEN_DOCUMENT_FOLDER_NOT_FOUND and nothing is queried.
                    if (Utility.GetIntegerConfigValue("MapiSearch", 0) > 0)
                    {
                        String mapiPath = GetMapiSearchURL();
                        if (mapiPath != null && mapiPath.Length > 0)
                        {
                            queryHelper.QueryWhereRestrictions += "AND (scope='" + mapiPath.Replace("'", "''") + "')";
                        }
                        else
                        {
                            SendErrorToClient((int)CommandInfo.Error.OPEN_DOCUMENT_FOLDER_NOT_FOUND);
                            return -1;
                        }
                    }
                    else
                    {
                        SendErrorToClient((int)CommandInfo.Error.OPEN_DOCUMENT_FOLDER_NOT_FOUND);
                        return -1;
                    }
                }
                // Converts the user's search pattern into a full SELECT that uses the columns,
                // sorting and restrictions set above.
                String sqlQuery = queryHelper.GenerateSQLFromUserQuery(searchPattern);
                return ExecuteQuery(sqlQuery, 1000000000);
            }
            catch (ThreadAbortException exp)
            {
                SendErrorToClient((int)CommandInfo.Error.OPEN_DOCUMENT_NO_FRAGMENTS_FOUND);
                Utility.LogMessage(exp.ToString());
            }
            catch (Exception exp)
            {
                SendErrorToClient((int)CommandInfo.Error.OPEN_DOCUMENT_NO_FRAGMENTS_FOUND);
                Utility.LogMessage(exp.ToString());
            }
            return -1;
        }

        /// <summary>
        /// Sends a reply that has only a header: all counts are 0 and the status is the given
        /// error. It takes the list lock so it cannot interleave with another reply on the shared
        /// writer.
        /// </summary>
        private void SendErrorToClient(int error)
        {
            lock (searchResults)
            {
                InitializeJson("", Environment.MachineName, "", 0, 0, 0, error);
                FinalizeJson();
            }
        }

        // The search thread adds to searchResults and the reply threads read it, under its lock;
        // the lock also keeps one reply at a time on the shared JSON writer.
        private int SendChunksToClient(int startoffset, int entries)
        {
            // The lock covers the whole try/catch. The catch's SendErrorToClient locks the same
            // list again, which works because Monitor locks are re-entrant.
            lock (searchResults)
            try
            {
                int resultcount = searchResults.Count;
                String modifieddate = "";
                if (!Utility.IsStringEmpty(searchFolder))
                {
                    // MD carries the searched folder's last-modified time as elapsed seconds; it
                    // stays "" for whole-scope searches.
                    modifieddate = Utility.SecondsElapsed(Utility.LastModifiedDateTime(searchFolder));
                }

                // Caps the slice at the available results. With offset 40 and 25 entries, 50
                // results give 50, so 10 items are sent; 30 results give 30, which is below 40 and
                // leads to the empty reply below.
                int loopcount = ((startoffset + entries) < resultcount) ? startoffset + entries : resultcount;

                if (loopcount < startoffset)
                {
                    InitializeJson("", Environment.MachineName, modifieddate, 0, 0, 0, (int)CommandInfo.Error.NO_ERROR);
                    FinalizeJson();
                    return 0;
                }
                // TE is the total found so far, EN the number of items in this reply, and OS the
                // first index sent.
                InitializeJson("", Environment.MachineName, modifieddate, resultcount, loopcount - startoffset, startoffset, (int)CommandInfo.Error.NO_ERROR);

                for (int index = startoffset; index < loopcount; index++)
                {
                    SearchRecord record = searchResults[index];
                    PopulateFileInfo(record.filePath, record.fileType);
                }

                // Appends the continuation marker only when the client wants one and results
                // remain past this slice; for example, 80 results with loopcount 65 give a tag of
                // "65".
                if (moreTagNeeded && resultcount > loopcount)
                {
                    AddMoreTag(loopcount);
                }

                FinalizeJson();
            }
            catch (Exception ex)
            {
                Utility.LogMessage(ex.Message);
                SendErrorToClient((int)CommandInfo.Error.OPEN_DOCUMENT_NO_FRAGMENTS_FOUND);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Adds every file that isn't hidden, with an empty type. An error on one file skips only
        /// that file. Always returns 0.
        /// </summary>
        public int IterateFiles(FileInfo[] relevantFiles)
        {
            for (int i = 0; i < relevantFiles.Length; i++)
            {
                FileInfo fileInfo = relevantFiles[i];

                try
                {
                    if (!Utility.IsFileOrDirectoryHidden(fileInfo.FullName))
                    {
                        SearchRecord record = new SearchRecord();
                        record.filePath = fileInfo.FullName;
                        record.fileType = "";
                        lock (searchResults)
                        {
                            searchResults.Add(record);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// True once 5 or more seconds have passed since DoSearch started, and false if the
        /// subtraction fails.
        /// </summary>
        public Boolean IsWaitTimeExceeded()
        {
            try
            {
                TimeSpan diff = DateTime.Now.Subtract(requestTime);
                if (diff.TotalSeconds >= 5)
                {
                    return true;
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        /// <summary>
        /// Adds each matched folder that exists and isn't hidden. Only UnauthorizedAccessException
        /// is caught per folder; other exceptions reach the caller.
        /// </summary>
        public int IterateDirectories(DirectoryInfo[] relevantDirs)
        {
            for (int i = 0; i < relevantDirs.Length; i++)
            {
                DirectoryInfo dirInfo = relevantDirs[i];
                try
                {
                    if (dirInfo.Exists)
                    {
                        if (!Utility.IsFileOrDirectoryHidden(dirInfo.FullName))
                        {
                            SearchRecord record = new SearchRecord();
                            record.filePath = dirInfo.FullName;
                            record.fileType = "";
                            lock (searchResults)
                            {
                                searchResults.Add(record);
                            }
                        }
                    }
                }
                catch (System.UnauthorizedAccessException) { }
            }

            return 0;
        }

        /// <summary>
        /// Depth-first walk. At each level it records files, then folders, whose names match
        /// *searchstring*, so "rep" matches report.docx, and then recurses into each non-hidden
        /// subfolder. An exception inside a subfolder abandons only that subtree, but one at the
        /// top level propagates to SearchInFolder.
        /// </summary>
        public int SearchFiles(DirectoryInfo dirInfo, string searchstring)
        {
            FileInfo[] relevantFiles = dirInfo.GetFiles("*" + searchstring + "*");

            IterateFiles(relevantFiles);

            DirectoryInfo[] relevantDirs = dirInfo.GetDirectories("*" + searchstring + "*");

            IterateDirectories(relevantDirs);

            DirectoryInfo[] subDirs = dirInfo.GetDirectories();

            foreach (DirectoryInfo subDir in subDirs)
            {
                try
                {
                    if (!Utility.IsFileOrDirectoryHidden(subDir.FullName))
                    {
                        SearchFiles(subDir, searchstring);
                    }
                }
                catch (Exception)
                {

                }
            }

            return 0;
        }

        /// <summary>
        /// Logs any error from the walk and always returns 0; results already added before the
        /// error stay in the list.
        /// </summary>
        public int SearchInFolder(String foldername, String searchstring, String searchfilter)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(foldername);

                SearchFiles(dirInfo, searchstring);
            }
            catch (System.Exception exp)
            {
                Utility.LogMessage(exp.Message);
            }
            return 0;
        }

        /// <summary>
        /// True only when the path, with its filename prefix removed by Utility, lies inside the
        /// SystemIndex crawl scope. Null, empty, a zero result from IncludedInCrawlScope or any
        /// error all give false.
        /// </summary>
        public static Boolean IsFolderIndexed(String filepath)
        {
            try
            {
                if (filepath == null || filepath.Length == 0)
                {
                    return false;
                }

                string url = Utility.RemoveFilenamePerfix(filepath);
                CSearchManager searchManager = new CSearchManagerClass();
                CSearchCatalogManager catalogManager = searchManager.GetCatalog("SystemIndex") as CSearchCatalogManager;
                CSearchCrawlScopeManager crawlScopeMgr = (CSearchCrawlScopeManager)catalogManager.GetCrawlScopeManager();

                if (crawlScopeMgr.IncludedInCrawlScope(url) == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Reads the folder configuration and keeps only records whose enable is 1. Returns null on
        /// any error.
        /// </summary>
        public String[] GetConfiguredFolderList()
        {
            try
            {
                ArrayList configfolderlist = new ArrayList();

                string folderconfigdata = Utility.ReadFolderConfigFile();
                Utility.ConvertJsonToArrayObjects(ref folderconfigdata, ref configfolderlist, typeof(CommandInfo.FolderRecord));

                List<string> searchfolderlist = new List<string>();
                for (int index = 0; index < configfolderlist.Count; index++)
                {
                    CommandInfo.FolderRecord fObj = (CommandInfo.FolderRecord)(configfolderlist[index]);

                    if (fObj.enable != 1)
                    {
                        continue;
                    }

                    String folderpath = fObj.folderpath;
                    // Records with a special id are replaced by the user's special folder only in
                    // the application app type, and are dropped when that path is null or empty.
                    // Other app types keep the configured path unchecked.
                    if (!Utility.CompareString(fObj.id, CommandInfo.NORMAL_ID))
                    {
                        if (applicationType == CommandInfo.AppType.APPTYPE_APPLICATION)
                        {
                            folderpath = Utility.GetUserSpecialFolderPath(fObj.id);
                            if (folderpath == null)
                            {
                                continue;
                            }
                            else if (folderpath.Length <= 0)
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Ordinary folders are kept only if the access check succeeds.
                        if (Utility.IsFolderAccessValid(folderpath) != Utility.FolderAccessError.SUCCESS)
                        {
                            continue;
                        }
                    }
                    searchfolderlist.Add(folderpath);
                }

                return searchfolderlist.ToArray();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Thread entry point; passes any exception to Utility.HandleException so it does not
        /// escape the thread.
        /// </summary>
        public void SearchThreadHandler(Object parameter)
        {
            try {
                DoSearch();
        }
            catch (Exception ex) { Utility.HandleException(ex); }
        }

        /// <summary>
        /// Resets the shared state and then chooses a search method. The index is used when Windows
        /// Search is present and either no folder was given or the folder is in the crawl scope;
        /// for example, an unindexed D:\Local gets the recursive walk instead. Every return path
        /// sets searchEvent and searchComplete so that waiting reply threads stop waiting.
        /// </summary>
        public int DoSearch()
        {
            lock (searchResults)
            {
                searchResults.Clear();
            }
            searchEvent.Reset();
            searchComplete = false;
            requestTime = DateTime.Now;
            Utility.LogMessage("Received search command: " + searchPattern + ", " + searchFolder);

            if (!Utility.IsStringEmpty(searchFolder))
            {
                if (FileHelper.IsShortcutFile(searchFolder))
                {
                    // The search runs inside the shortcut's target folder, not on the .lnk file
                    // itself.
                    searchFolder = FileHelper.GetShortcutTarget(searchFolder);
                    Utility.LogMessage("Shortcut resolved to : " + searchFolder);
                }
                // The service searches only the configured folders, as it lists only those.
                if (applicationType == CommandInfo.AppType.APPTYPE_SERVICE && !WysebCommandHandler.IsFolderConfigured(Path.GetFullPath(searchFolder)))
                {
                    searchEvent.Set();
                    searchComplete = true;
                    return -1;
                }
            }

            // Evaluated even for an empty folder, where it is false; the index is then queried
            // over the configured folders.
            Boolean folderSearch = IsFolderIndexed(searchFolder);
            if (IsWinSearchEnabled() && ((searchFolder == null) || (searchFolder.Length <= 0) || folderSearch))
            {
                indexSearch = true;
                SearchUsingIndexFile(folderSearch, searchFolder);
            }
            else
            {
                indexSearch = false;
                if ((searchFolder == null) || (searchFolder.Length <= 0))
                {
                    try
                    {
                        // A null list makes this loop throw, which the catch below swallows,
                        // leaving the results empty.
                        String[] folderlist = GetConfiguredFolderList();
                        for (int i = 0; i < folderlist.Length; i++)
                        {
                            Utility.LogMessage("Searching using legacy search(root search): " + folderlist[i]);
                            SearchInFolder(folderlist[i], searchPattern, searchFilter);
                        }
                    }
                    catch (Exception) {
                    }
                }
                else
                {
                    Utility.LogMessage("Searching using legacy search in folder: " + searchFolder);
                    SearchInFolder(searchFolder, searchPattern, searchFilter);
                }
            }

            searchEvent.Set();
            searchComplete = true;
            return 0;
        }

        /// <summary>
        /// Waits until either the search finishes or the results reach offset plus entries. Each
        /// wait lasts up to 2 seconds, and the loop breaks when retries goes from 6 to 7, so the
        /// wait is at most 7 waits, about 14 seconds. After that, whatever results exist are sent.
        /// </summary>
        public void SearchResultThreadHandler(Object parameter)
        {
            int retries = 0;
            CommandInfo.SearchReqT request = (CommandInfo.SearchReqT)parameter;

            while (!searchComplete && (searchResults.Count < request.offset + request.entries))
            {
                if (searchEvent.WaitOne(2000, false))
                {
                    break;
                }

                if ((retries++) > 5)
                {
                    break;
                }
            }

            SendChunksToClient(request.offset, request.entries);
        }

        /// <summary>
        /// Updates seqNumber so the reply carries this request's number; since that field is
        /// shared, the latest request's number is used. A MOREDATA request ignores its own offset
        /// and resumes at lastSendIndex. The method returns 0 at once, and the reply is sent from
        /// its own thread.
        /// </summary>
        public int SendSearchResultToClient(CommandInfo.SearchReqT request)
        {
            seqNumber = request.sequenceNumber;
            if (request.fileType == (int)CommandInfo.FileType.MOREDATA)
            {
                request.offset = lastSendIndex;
            }

            Thread handler = new Thread(SearchResultThreadHandler);

            handler.IsBackground = true;
            handler.Start(request);

            return 0;
        }

        private int ExecuteQuery(String query, int chapterDepth)
        {
            OleDbDataReader myDataReader = null;
            // Search.CollatorDSO is the OLE DB provider that runs Windows Search SQL against the
            // system index.
            OleDbConnection myConnection = new OleDbConnection(
                "Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\"");

            OleDbCommand myCommand = new OleDbCommand(query, myConnection);
            try
            {
                Utility.LogMessage("Query=" + query);
                uint count = 0;
                myConnection.Open();
                myDataReader = myCommand.ExecuteReader();
                // No rows gives -1, like an OleDbException. Other exceptions propagate to
                // SearchUsingIndexFile, which catches them and sends an error reply.
                if (!myDataReader.HasRows)
                {
                    Utility.LogMessage("Query returned 0 rows!");
                    return -1;
                }
                else
                {
                    PopulateSearchResult(myDataReader, ref count, 0, chapterDepth);
                    Utility.LogMessage("Rows+Chapters=" + count);
                    return (int)count;
                }                
            }
            catch (OleDbException oleExp)
            {
                Utility.LogMessage(oleExp.ToString());
                return -1;
            }
            finally
            {
                if (myDataReader != null)
                {
                    myDataReader.Close();
                    myDataReader.Dispose();
                }
                if (myConnection.State == ConnectionState.Open)
                    myConnection.Close();
            }
        }

        /// <summary>
        /// Column 0 is System.ItemUrl and column 1 is System.ItemType, in the order set by
        /// QuerySelectColumns. A column of type IDataReader is a chapter. isChapter reflects the
        /// last non-null column in the row, and such rows are counted but not stored. Hidden items
        /// are also counted but not stored.
        /// </summary>
        private void PopulateSearchResult(OleDbDataReader myDataReader, ref uint count, uint alignment, int chapterDepth)
        {
            Boolean isChapter = false;
            try
            {
                while (myDataReader.Read())
                {
                    String filePath = "";
                    String fileType = "";
                    int j = 0;
                    for (j = 0; j < myDataReader.FieldCount; j++)
                    {
                        if (!myDataReader.IsDBNull(j))
                        {
                            if (myDataReader.GetFieldType(j).ToString() != "System.Data.IDataReader")
                            {
                                switch (j)
                                {
                                    case 0:
                                        filePath = (String)myDataReader.GetValue(j);
                                        break;
                                    case 1:
                                        fileType = (String)myDataReader.GetValue(j);
                                        break;
                                }
                                isChapter = false;
                            }
                            else
                            {
                                isChapter = true;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    } // for j

                    if (chapterDepth >= 0)
                    {
                        if (!isChapter)
                        {
                            if (!Utility.IsFileOrDirectoryHidden(filePath))
                            {
                                SearchRecord record = new SearchRecord();
                                record.filePath = filePath;
                                record.fileType = fileType;

                                lock (searchResults)
                                {
                                    searchResults.Add(record);
                                }
                            }
                        }
                        // Counts every row read, including chapters and hidden items, so the
                        // returned total can exceed the number of stored results.
                        count++;
                    }
                } // while
            }
            finally
            {
                myDataReader.Close();
                myDataReader.Dispose();
            }
        }

        /// <summary>
        /// Strips the file: prefix (Replace removes every occurrence) and returns a FileInfo, or
        /// null if the constructor rejects the path.
        /// </summary>
        public FileInfo GetFileInformation(String path) {
            try
            {
                String filePath = path;
                if (path.StartsWith("file:"))
                {
                    filePath = path.Replace("file:", "");
                }
                return new System.IO.FileInfo(filePath);
            }
            catch (System.Exception) { }
            return null;
        }

        /// <summary>
        /// Converts one result into a file node and appends it to the open JSON array. The tag is
        /// the full local path, so the client can use it to refer back to the item.
        /// </summary>
        public int PopulateFileInfo(String path, String filetype)
        {
            CommandInfo.FileExplorerInfoT obj = new CommandInfo.FileExplorerInfoT();

            path = FileHelper.ConvertUriToFilePath(path);

            obj.nFileType = FileHelper.GetFileType(path, advancedSearch);
            obj.nCategoryId = 0;
            obj.FileName = Path.GetFileName(path);
            obj.nFileNameLen = obj.FileName.Length;
            obj.nIconIndex = iconHelper.GetFileIconIndex(path);
            FileInfo fileInfo = GetFileInformation(path);
            obj.nFileSize = WysebCommandHandler.GetFileLength(fileInfo);
            obj.szDateModified = Utility.LastModifiedDate(fileInfo);
            obj.nAttribute = Utility.IsVideoBoostEnabledFile(path);
            obj.szTag = path;
            obj.nTagLen = path.Length;
            AddNodeToJson(obj);

            return 0;
        }

        /// <summary>
        /// Appends a MOREDATA node whose tag is the next offset, for example "65", and saves that
        /// offset as lastSendIndex for the follow-up request. The node is added even when the
        /// search is canceled; only the return value is then -1.
        /// </summary>
        private int AddMoreTag(int offset)
        {
            this.lastSendIndex = offset;
            CommandInfo.FileExplorerInfoT obj = new CommandInfo.FileExplorerInfoT();
            obj.nFileType = (int)CommandInfo.FileType.MOREDATA;
            obj.nCategoryId = 0;
            obj.FileName = "";
            obj.nFileNameLen = 0;
            obj.szTag = offset.ToString();
            obj.nTagLen = obj.szTag.Length;
            AddNodeToJson(obj);
            if (searchIsCanceled)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Starts a fresh builder and writer, which discards any previous reply. It opens the outer
        /// array and writes the header object. The array stays open for AddNodeToJson until
        /// FinalizeJson closes it.
        /// </summary>
        public int InitializeJson(String basefoldername, String machinename, String modifieddate, int totalcount, int chunkcount, int offset, int status)
        {
            searchJsonString = new StringBuilder();
            searchJsonWriter = new JsonWriter(searchJsonString);
            searchJsonWriter.WriteArrayStart();
            searchJsonWriter.WriteObjectStart();
            searchJsonWriter.WritePropertyName("ST");
            searchJsonWriter.Write(status);
            searchJsonWriter.WritePropertyName("EN");
            searchJsonWriter.Write(chunkcount);//endcount normally
            searchJsonWriter.WritePropertyName("TE");
            searchJsonWriter.Write(totalcount);//totalCount
            searchJsonWriter.WritePropertyName("OS");
            searchJsonWriter.Write(offset);//start offset
            searchJsonWriter.WritePropertyName("BL");
            searchJsonWriter.Write(basefoldername.Length);//basefoldername lent
            searchJsonWriter.WritePropertyName("BF");
            searchJsonWriter.Write(basefoldername);//basefoldername
            searchJsonWriter.WritePropertyName("MN");
            searchJsonWriter.Write(machinename); //MachineName
            searchJsonWriter.WritePropertyName("MD");
            searchJsonWriter.Write(modifieddate);//ModifiedDate
            searchJsonWriter.WritePropertyName("IN");
            searchJsonWriter.Write(inField);//InField format as JSON format
            searchJsonWriter.WriteObjectEnd();
            return 0;
        }

        /// <summary>
        /// Needs InitializeJson to have run first, and a non-null FileName. FL repeats the name
        /// length taken straight from FileName.
        /// </summary>
        public int AddNodeToJson(CommandInfo.FileExplorerInfoT node)
        {
            searchJsonWriter.WriteObjectStart();
            searchJsonWriter.WritePropertyName("FL");
            searchJsonWriter.Write(node.FileName.Length);//filenamelen
            searchJsonWriter.WritePropertyName("FT");
            searchJsonWriter.Write(node.nFileType);//filetype
            searchJsonWriter.WritePropertyName("FA");
            searchJsonWriter.Write(node.nAttribute);//attribute else permission
            searchJsonWriter.WritePropertyName("CI");
            searchJsonWriter.Write(node.nCategoryId);//categoryid
            searchJsonWriter.WritePropertyName("II");
            searchJsonWriter.Write(node.nIconIndex);//iconindex
            searchJsonWriter.WritePropertyName("FS");
            searchJsonWriter.Write(node.nFileSize);//filesize
            searchJsonWriter.WritePropertyName("TL");
            searchJsonWriter.Write(node.nTagLen);//taglen
            searchJsonWriter.WritePropertyName("TG");
            searchJsonWriter.Write(node.szTag);//fullpath
            searchJsonWriter.WritePropertyName("DT");
            searchJsonWriter.Write(node.szDateModified);//lastwritemodified
            searchJsonWriter.WritePropertyName("FN");
            searchJsonWriter.Write(node.FileName);
            searchJsonWriter.WriteObjectEnd();
            return 0;
        }

        /// <summary>
        /// When canceled, returns -1 before closing the array or sending anything. Otherwise it
        /// closes the array and UTF-8 encodes the text. nDataSize is the byte count, not the
        /// character count: "é" counts as 2. The result is sent to the app window with the current
        /// seqNumber.
        /// </summary>
        public int FinalizeJson()
        {
            if (searchIsCanceled)
                return -1;

            searchJsonWriter.WriteArrayEnd();
            String searchResult = searchJsonString.ToString();
            Utility.LogMessage("Search result: " + searchResult);
            byte[] searchBuffer = Encoding.UTF8.GetBytes(searchResult);

            Utility.LogMessage("Sending Search Result with length = " + searchBuffer.Length);

            CommandInfo.CommandT sendcommand = new CommandInfo.CommandT();
            sendcommand.nSeqNo = seqNumber;
            sendcommand.nDataSize = searchBuffer.Length;
            sendcommand.nCommandId = (int)CommandInfo.COMMAND_TYPE.SEND_SEARCH_RESULT;
            channelobj.SendVirtualChannelCommand(ref sendcommand, searchBuffer, (int)CommandInfo.Target.TARGET_APPWINDOW);
            return 0;
        }

        /// <summary>
        /// Clears the results and sets the cancel flag.
        /// </summary>
        public void StopSearch()
        {
            CancelSearch();
            searchIsCanceled = true;
            return;
        }

        /// <summary>
        /// Maps Windows Search MAPI item types to fixed indexes, with several types sharing one
        /// value (the note and post types all give 0). Any other string gives -1.
        /// </summary>
        public int GetFileTypeIndex(String filetype)
        {
            switch (filetype)
            {
                case "MAPI/Attachment":
                    return 1;
                case "MAPI/Folder":
                    return 2;
                case "MAPI/IPM.Post":
                case "MAPI/IPM.Note.Read":
                case "MAPI/IPM.Note":
                case "MAPI/IPM.Message":
                    return 0;
                case "MAPI/IPM.Activity":
                    return 5;
                case "MAPI/IPM.DistList":
                case "MAPI/IPM.Contact":
                    return 7;
                case "MAPI/IPM.Post.Rss":
                    return 11;
                case "MAPI/IPM.Schedule.Meeting":
                case "MAPI/IPM.Appointment":
                    return 8;
                case "MAPI/IPM.StickyNote":
                    return 9;
                case "MAPI/IPM.Task":
                    return 6;
            }

            return -1;
        }

        /// <summary>
        /// Result of getEmbeddedIconInfo.
        /// </summary>
        public struct EmbeddedIconInfo
        {
            public String FileName;
            public int IconIndex;
        }

        /// <summary>
        /// Splits "file,index" at the first comma. For example, "app.dll,4" gives IconIndex 5, and
        /// "app.dll,-3" is clamped to 0, giving 1. No comma, or a comma at position 0, keeps the
        /// whole string as the file, with IconIndex 1. Null or empty input returns the default
        /// struct with FileName null and IconIndex 0, and a non-numeric index makes int.Parse throw
        /// to the caller.
        /// </summary>
        public static EmbeddedIconInfo getEmbeddedIconInfo(String fileAndParam)
        {
            EmbeddedIconInfo info = new EmbeddedIconInfo();
            if (String.IsNullOrEmpty(fileAndParam))
            {
                return info;
            }

            String cpl = string.Empty;
            int nIconIndex = 0;
            string sIconIndex = string.Empty;

            int commaIndex = fileAndParam.IndexOf(",");
            if (commaIndex > 0)
            {
                cpl = fileAndParam.Substring(0, commaIndex);
                sIconIndex = fileAndParam.Substring(commaIndex + 1);
            }
            else
            {
                cpl = fileAndParam;
            }

            if (!string.IsNullOrEmpty(sIconIndex))
            {
                nIconIndex = int.Parse(sIconIndex);
                if (nIconIndex < 0)
                {
                    nIconIndex = 0;
                }
            }

            info.FileName = cpl;
            info.IconIndex = nIconIndex + 1;

            return info;
        }
	}
}
