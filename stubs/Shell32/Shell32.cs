// STAND-IN for the Shell32 COM interop assembly (Windows shell automation). There is no COM
// here: only what FileHelper calls, a shortcut's target (issue 5: not finished yet).
using System;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object dir);
    }

    public class ShellClass : Shell
    {
        public Folder NameSpace(object dir)
        {
            return null;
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
}
