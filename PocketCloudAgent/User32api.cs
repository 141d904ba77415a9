/*
 * Declares the user32 imports used to enumerate top-level windows, read their titles, owning
 * process ids and screen rectangles, and bring one to the front.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PocketCloudAgent
{
    /// <summary>
    /// The window calls of user32 that the file channel uses.
    /// </summary>
    public class User32api
    {
        /// <summary>
        /// ShowWindow command that restores a minimized or maximized window to its normal size and
        /// position.
        /// </summary>
        public const int SW_RESTORE = 9;

        /// <summary>
        /// Callback for EnumWindows; returning false stops the enumeration and true moves on to the
        /// next window.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        /// <summary>
        /// Sequential layout follows the Win32 RECT field order, so GetWindowRect fills it in
        /// place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rectangle
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        public static extern int EnumWindows(EnumWindowsProc ewp, int lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref Rectangle lpRect);
    }
}
