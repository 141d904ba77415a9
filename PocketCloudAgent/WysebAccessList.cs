using System;
using System.Collections.Generic;
using System.IO;

namespace PocketCloudAgent
{
    /// <summary>
    /// Shared-file keys made by WysebCommandHandler.HandleFileShare. A channel opened with such a key
    /// may run only the key's commands, and only on the key's file. One list serves every channel
    /// (PocketCloudService.accessList), so every member locks it.
    /// </summary>
    public class WysebAccessList
    {
        private class AccessRecord
        {
            public string filename;
            public List<int> commands;
        }

        private object syncObj = new object();
        private Dictionary<string, AccessRecord> accessTable = new Dictionary<string, AccessRecord>();

        // 0 (ERR_SUCCESS) when the key now gives access to the file.
        public int AddAccess(string key, string filename, ref List<int> commands)
        {
            if (Utility.IsStringEmpty(key) || Utility.IsStringEmpty(filename) || commands == null)
            {
                return (int)WysebCommandHandler.FileExpErrors.ERR_PATH_INVALID;
            }

            try
            {
                AccessRecord record = new AccessRecord();
                record.filename = GetComparablePath(filename);
                record.commands = new List<int>(commands);

                lock (syncObj)
                {
                    accessTable[key] = record;
                }
                return (int)WysebCommandHandler.FileExpErrors.ERR_SUCCESS;
            }
            catch (Exception ex)
            {
                Utility.LogMessage("AddAccess: " + ex.Message);
            }
            return (int)WysebCommandHandler.FileExpErrors.ERR_PATH_INVALID;
        }

        public bool IsCommandSupported(string key, int commandId)
        {
            lock (syncObj)
            {
                AccessRecord record;
                return key != null && accessTable.TryGetValue(key, out record) && record.commands.Contains(commandId);
            }
        }

        public bool IsFileAccessAllowed(string key, string path)
        {
            string filename;
            lock (syncObj)
            {
                AccessRecord record;
                if (key == null || !accessTable.TryGetValue(key, out record))
                {
                    return false;
                }
                filename = record.filename;
            }

            try
            {
                // Case is ignored as in IsFolderConfigured (Windows paths; MONO_IOMAP=all here).
                return GetComparablePath(path).Equals(filename, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
            }
            return false;
        }

        // The form in which the fetch commands see a path: no "file:" prefix, the target of a
        // shortcut, full and without a trailing separator.
        private static string GetComparablePath(string path)
        {
            string actualpath = Utility.RemoveFilenamePerfix(path);
            if (FileHelper.IsShortcutFile(actualpath))
            {
                actualpath = FileHelper.GetShortcutTarget(actualpath);
            }
            return Path.GetFullPath(actualpath).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
