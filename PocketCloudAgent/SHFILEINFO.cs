/*
 * Mirrors the Win32 SHFILEINFO structure for native shell calls, so field order, sequential layout
 * and buffer sizes must stay as declared.
 */
using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    public partial class ShellHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint   dwAttributes;
    
            /// <summary>
            /// ByValTStr embeds fixed character arrays inline; CharSet.Auto chooses the character
            /// width used to marshal both buffers.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260 )]
            public string  szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=80 )]
            public string szTypeName;
        }; 
    }
}
