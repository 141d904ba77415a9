/*
 * Declares the shell32 SHGetFileInfo import, which fills a caller's SHFILEINFO passed by
 * reference, together with the flag and attribute values that callers combine with bitwise OR for
 * its uFlags and dwFileAttributes arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    /// <summary>
    /// SHGetFileInfo of shell32; its SHFILEINFO stands in SHFILEINFO.cs.
    /// </summary>
    public partial class ShellHelper
    {
        public const uint SHGFI_ICON = 0x100;
        public const uint SHGFI_LARGEICON = 0x0;
        public const uint SHGFI_SMALLICON = 0x1;
        public const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        public const uint SHGFI_LINKOVERLAY = 0x8000;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    }
}
