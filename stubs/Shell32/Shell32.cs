// STAND-IN for the Shell32 COM interop assembly (Windows shell automation). There is no COM
// here: only what FileHelper calls, a shortcut's target. Shortcuts are read from the .lnk file
// itself (Shell Link Binary File Format, MS-SHLLINK): the header, the LinkTargetIDList (skipped:
// its shell items need the Windows shell namespace), LinkInfo (LocalBasePath + CommonPathSuffix)
// and StringData (RELATIVE_PATH, resolved against the shortcut's folder).
using System;
using System.IO;
using System.Text;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object dir);
    }

    public class ShellClass : Shell
    {
        // A folder given by its path; null when there is no such folder, as the shell answers.
        public Folder NameSpace(object dir)
        {
            string path = dir as string;
            if (path == null || !Directory.Exists(path))
            {
                return null;
            }
            return new ShellFolder(path);
        }
    }

    public interface Folder
    {
        FolderItem ParseName(string name);
    }

    public interface FolderItem
    {
        bool IsLink { get; }
        object GetLink { get; }
    }

    public interface ShellLinkObject
    {
        string Path { get; }
    }

    class ShellFolder : Folder
    {
        string folderPath;

        public ShellFolder(string path)
        {
            folderPath = path;
        }

        // An item of this folder; null when it has none of that name.
        public FolderItem ParseName(string name)
        {
            string path = System.IO.Path.Combine(folderPath, name);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return null;
            }
            return new ShellFolderItem(path);
        }
    }

    class ShellFolderItem : FolderItem
    {
        string itemPath;

        public ShellFolderItem(string path)
        {
            itemPath = path;
        }

        public bool IsLink
        {
            get { return File.Exists(itemPath) && ShellLink.IsLinkFile(File.ReadAllBytes(itemPath)); }
        }

        public object GetLink
        {
            get
            {
                if (!IsLink)
                {
                    throw new InvalidOperationException(itemPath + " is not a shortcut");
                }
                return new ShellLink(itemPath);
            }
        }
    }

    class ShellLink : ShellLinkObject
    {
        // ShellLinkHeader: HeaderSize 0x4C and the LinkCLSID 00021401-0000-0000-C000-000000000046.
        const int HeaderSize = 0x4C;
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        // LinkFlags
        const uint HasLinkTargetIDList = 0x1;
        const uint HasLinkInfo = 0x2;
        const uint HasName = 0x4;
        const uint HasRelativePath = 0x8;
        const uint HasWorkingDir = 0x10;
        const uint HasArguments = 0x20;
        const uint HasIconLocation = 0x40;
        const uint IsUnicode = 0x80;
        const uint ForceNoLinkInfo = 0x100;

        // LinkInfoFlags
        const uint VolumeIDAndLocalBasePath = 0x1;

        string linkPath;

        public ShellLink(string path)
        {
            linkPath = path;
        }

        public static bool IsLinkFile(byte[] data)
        {
            if (data.Length < HeaderSize || BitConverter.ToInt32(data, 0) != HeaderSize)
            {
                return false;
            }
            byte[] clsid = new byte[16];
            Array.Copy(data, 4, clsid, 0, 16);
            return new Guid(clsid) == LinkClsid;
        }

        // The target's path: LinkInfo's local path, else the relative path; "" when neither is there.
        public string Path
        {
            get
            {
                byte[] data = File.ReadAllBytes(linkPath);
                uint flags = BitConverter.ToUInt32(data, 20);
                int pos = HeaderSize;
                string target = null;

                if ((flags & HasLinkTargetIDList) != 0)
                {
                    pos += 2 + BitConverter.ToUInt16(data, pos);
                }
                if ((flags & HasLinkInfo) != 0)
                {
                    if ((flags & ForceNoLinkInfo) == 0)
                    {
                        target = ReadLocalPath(data, pos);
                    }
                    pos += BitConverter.ToInt32(data, pos);
                }

                // StringData: each present string is a character count, then the characters.
                uint[] strings = { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation };
                foreach (uint flag in strings)
                {
                    if ((flags & flag) == 0)
                    {
                        continue;
                    }
                    int count = BitConverter.ToUInt16(data, pos);
                    pos += 2;
                    int length = (flags & IsUnicode) != 0 ? count * 2 : count;
                    string value = (flags & IsUnicode) != 0 ? Encoding.Unicode.GetString(data, pos, length) : Encoding.Default.GetString(data, pos, length);
                    pos += length;

                    if (flag == HasRelativePath && target == null)
                    {
                        string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(linkPath));
                        string relative = value.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                        target = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, relative));
                    }
                }
                return target ?? "";
            }
        }

        // LinkInfo at start: LocalBasePath followed by CommonPathSuffix, the Unicode forms when the
        // header carries their offsets (LinkInfoHeaderSize >= 0x24); null without a local path.
        static string ReadLocalPath(byte[] data, int start)
        {
            int headerSize = BitConverter.ToInt32(data, start + 4);
            uint infoFlags = BitConverter.ToUInt32(data, start + 8);

            if ((infoFlags & VolumeIDAndLocalBasePath) == 0)
            {
                return null;
            }
            if (headerSize >= 0x24)
            {
                return ReadString(data, start + BitConverter.ToInt32(data, start + 28), true) +
                       ReadString(data, start + BitConverter.ToInt32(data, start + 32), true);
            }
            return ReadString(data, start + BitConverter.ToInt32(data, start + 16), false) +
                   ReadString(data, start + BitConverter.ToInt32(data, start + 24), false);
        }

        // A NULL-terminated string: UTF-16LE, or the system code page.
        static string ReadString(byte[] data, int offset, bool unicode)
        {
            int end = offset;
            if (unicode)
            {
                while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                {
                    end += 2;
                }
                return Encoding.Unicode.GetString(data, offset, end - offset);
            }
            while (end < data.Length && data[end] != 0)
            {
                end++;
            }
            return Encoding.Default.GetString(data, offset, end - offset);
        }
    }
}
