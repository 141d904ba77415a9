using System;
using System.IO;
using Shell32;

namespace PocketCloudAgent
{
    /// <summary>
    /// File types of the explorer and search nodes sent to the phone, and shortcut (.lnk) targets
    /// read through the shell.
    /// </summary>
    public static class FileHelper
    {
        const string LINK_EXTENSION = ".lnk";

        // An existing file with the .lnk extension, as the shell knows its shortcuts.
        public static bool IsShortcutFile(string path)
        {
            try
            {
                return !Utility.IsStringEmpty(path) &&
                       Path.GetExtension(path).Equals(LINK_EXTENSION, StringComparison.OrdinalIgnoreCase) &&
                       File.Exists(path);
            }
            catch (Exception)
            {
            }
            return false;
        }

        // The path the shortcut points to; the path itself when it has none that can be read.
        public static string GetShortcutTarget(string path)
        {
            try
            {
                string fullpath = Path.GetFullPath(path);

                Shell shell = new ShellClass();
                Folder folder = shell.NameSpace(Path.GetDirectoryName(fullpath));
                FolderItem item = folder.ParseName(Path.GetFileName(fullpath));

                if (item != null && item.IsLink)
                {
                    ShellLinkObject link = (ShellLinkObject)item.GetLink;
                    if (!Utility.IsStringEmpty(link.Path))
                    {
                        return link.Path;
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessage("GetShortcutTarget(" + path + "): " + ex.Message);
            }
            return path;
        }

        // Windows Search gives items as "file:C:/dir/name" (or file:///...); the legacy search
        // gives plain paths, which stay as they are.
        public static string ConvertUriToFilePath(string uri)
        {
            if (uri == null || !uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return uri;
            }

            string path = uri.Substring("file:".Length);
            if (path.StartsWith("//"))
            {
                try
                {
                    return new Uri(uri).LocalPath;
                }
                catch (UriFormatException)
                {
                }
            }
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        // The node type (CommandInfo.FileType) of an explorer or search entry. Older clients
        // (advanced false) know folders and files only; a shortcut has the type of its target.
        public static int GetFileType(string path, bool advanced)
        {
            string actualpath = path;
            if (IsShortcutFile(path))
            {
                actualpath = GetShortcutTarget(path);
            }

            if (advanced)
            {
                return (int)GetExtendedFileType(actualpath);
            }
            return (int)Utility.IsFileOrDirectory(actualpath);
        }

        // FOLDER, AUDIOFILES, VIDEOFILES, IMAGEFILES by Utility.IsOfFileType (case as Windows:
        // ignored), otherwise RAWFILE.
        public static CommandInfo.FileType GetExtendedFileType(string path)
        {
            if (Utility.IsFileOrDirectory(path) == CommandInfo.FileType.FOLDER)
            {
                return CommandInfo.FileType.FOLDER;
            }

            CommandInfo.FileType[] types = { CommandInfo.FileType.AUDIOFILES, CommandInfo.FileType.VIDEOFILES, CommandInfo.FileType.IMAGEFILES };
            foreach (CommandInfo.FileType type in types)
            {
                if (Utility.IsOfFileType(path, type))
                {
                    return type;
                }
            }
            return CommandInfo.FileType.RAWFILE;
        }
    }
}
