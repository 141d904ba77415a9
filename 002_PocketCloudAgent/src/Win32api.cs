using System;
using System.Runtime.InteropServices;

namespace PocketCloudAgent
{
    /// <summary>
    /// Windows power and network calls (user32, wininet).
    /// </summary>
    public class Win32api
    {
        public enum EXIT_WINDOWS
        {
            EWX_LOGOFF = 0,
            EWX_SHUTDOWN = 1,
            EWX_REBOOT = 2
        }

        [Flags]
        public enum InternetConnectionState
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ExitWindowsEx(int uFlags, int dwReason);

        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// 0 when this user may shut the computer down (not finished yet, issue 6).
        /// </summary>
        public static int GetUserShutdownCapabilities()
        {
            return -1;
        }
    }
}
