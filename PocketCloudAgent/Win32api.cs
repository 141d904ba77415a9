/*
 * Declares the Windows calls for ending the session and reading the connection state, and enables
 * the process's shutdown privilege, which ExitWindowsEx needs to shut down or reboot.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    /// <summary>
    /// Windows power and network calls (user32, wininet, advapi32).
    /// </summary>
    public class Win32api
    {
        /// <summary>
        /// Values for the uFlags argument of ExitWindowsEx; the reason is passed separately.
        /// </summary>
        public enum EXIT_WINDOWS
        {
            EWX_LOGOFF = 0,
            EWX_SHUTDOWN = 1,
            EWX_REBOOT = 2
        }

        /// <summary>
        /// Several of these flags can be set at once, for example LAN together with CONFIGURED, so
        /// test each one with a bitwise AND.
        /// </summary>
        [Flags]
        public enum InternetConnectionState
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x8;
        private const int SE_PRIVILEGE_ENABLED = 0x2;

        /// <summary>
        /// Pack = 4 lays out a single privilege entry as Win32 expects: the count at offset 0, the
        /// 64-bit LUID at 4 and the attributes at 12, 16 bytes in all. Default alignment would put
        /// the LUID at 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ExitWindowsEx(int uFlags, int dwReason);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// 0 when this user may shut the computer down: the process token holds SeShutdownPrivilege,
        /// which is left enabled, as ExitWindowsEx needs it. Otherwise the Windows error, e.g.
        /// ERROR_NOT_ALL_ASSIGNED (1300) when the privilege is not held.
        /// </summary>
        public static int GetUserShutdownCapabilities()
        {
            IntPtr token;
            // The Process object is disposed right after the token is opened; the token handle
            // stays open until CloseHandle.
            using (Process process = Process.GetCurrentProcess())
            {
                if (!OpenProcessToken(process.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    return Marshal.GetLastWin32Error();
                }
            }
            try
            {
                TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                privileges.PrivilegeCount = 1;
                privileges.Attributes = SE_PRIVILEGE_ENABLED;
                // If the lookup fails, short-circuiting skips AdjustTokenPrivileges and the
                // lookup's error is returned.
                if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid)
                    || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    return Marshal.GetLastWin32Error();
                }
                // AdjustTokenPrivileges succeeds also when the privilege is not held; the last error tells
                return Marshal.GetLastWin32Error();
            }
            finally
            {
                // Runs on every path after a successful open, including the early error return.
                CloseHandle(token);
            }
        }
    }
}
