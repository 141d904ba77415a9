using System;
using System.Collections.Generic;

namespace PocketCloudAgent
{
    /// <summary>
    /// Shared-file keys (issue 5: not finished yet).
    /// </summary>
    public class WysebAccessList
    {
        public int AddAccess(string key, string filename, ref List<int> commands)
        {
            return -1;
        }

        public bool IsCommandSupported(string key, int commandId)
        {
            return false;
        }

        public bool IsFileAccessAllowed(string key, string path)
        {
            return false;
        }
    }
}
