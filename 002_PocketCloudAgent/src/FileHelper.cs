using System;

namespace PocketCloudAgent
{
    /// <summary>
    /// File type and shortcut helpers (issue 5: not finished yet).
    /// </summary>
    public static class FileHelper
    {
        public static bool IsShortcutFile(string path)
        {
            return false;
        }

        public static string GetShortcutTarget(string path)
        {
            return path;
        }

        public static string ConvertUriToFilePath(string uri)
        {
            return uri;
        }

        public static int GetFileType(string path, bool advanced)
        {
            return (int)CommandInfo.FileType.RAWFILE;
        }

        public static CommandInfo.FileType GetExtendedFileType(string path)
        {
            return CommandInfo.FileType.RAWFILE;
        }
    }
}
