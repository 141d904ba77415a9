/*
 * Implements the Channel interface over native functions of ServerNetworkInterface.dll, each
 * addressed by a session id. InitializeServer obtains that id through an out parameter, and every
 * later instance call passes it back, so InitializeServer must run first. The Channel methods are
 * explicit implementations, reachable only through a Channel reference. Sends from all instances
 * are serialized by the static lock_obj. Static helpers expose session-notification registration
 * and a console-session query without needing an instance.
 */
using System;
using System.Runtime.InteropServices;


namespace PocketCloudAgent
{
    /// <summary>
    /// Carries the window handle that ChangeMessageHandler passes to the native SetWindowHandle.
    /// </summary>
    class VirtualChannelHandler : MessageHandler
    {
        public IntPtr handle;
    }

    class VirtualChannel : Channel
    {   
        //When creating a new virtual channal initializes following values.
        public const int WINDOW_MESSAGING = 0x0001;
        /// <summary>
        /// Window message and event codes for session changes; no code 6 is declared.
        /// </summary>
        public const int SessionChangeMessage = 0x02B1;
        public const int SessionConnect = 0x1;
        public const int SessionDisconnect = 0x2;
        public const int SessionRemoteConnect = 0x3;
        public const int SessionRemoteDisconnect = 0x4;
        public const int SessionLogon = 0x5;
        public const int SessionLockParam = 0x7;
        public const int SessionUnlockParam = 0x8;

        //This is Session id of  service.
        private int sessionId;

        /// <summary>
        /// CommandT is passed by ref as its packed header, and each native return code is handed
        /// back to the caller unchanged.
        /// </summary>
        [DllImport("ServerNetworkInterface.dll")] private static extern int SendVCCommand(int session_id, ref CommandInfo.CommandT commandHeader, byte[] pData, int nTimeOut);
        [DllImport("ServerNetworkInterface.dll")] private static extern int InitializeNetworkServer(string vc_name, int nChannelUsage, int port, out int session_id);
        [DllImport("ServerNetworkInterface.dll")] private static extern int DestroyNetworkServer(int session_id);
        [DllImport("ServerNetworkInterface.dll")] private static extern int SetWindowHandle(int session_id, IntPtr hWindow);
        [DllImport("ServerNetworkInterface.dll")] private static extern int IsConsoleSession();
        [DllImport("ServerNetworkInterface.dll")] private static extern int RegisterSessionNotification(IntPtr hWindow);
        [DllImport("ServerNetworkInterface.dll")] private static extern int UnRegisterSessionNotification(IntPtr hWindow);
        [DllImport("ServerNetworkInterface.dll")] private static extern void SetDebugHandler(DebugLog.TalnerelPrintDebug func);

        /// <summary>
        /// Registers the debug callback with the native library each time an instance is created.
        /// </summary>
        public VirtualChannel()
        {
            SetVirtualChannelDebugHandler();
        }

        /// <summary>
        /// The finalizer does nothing; the native session is released only by DestroyServer.
        /// </summary>
        ~VirtualChannel()
        {
        }

        /// <summary>
        /// Must run before the other Channel calls, because it sets sessionId.
        /// </summary>
        int Channel.InitializeServer(string vc_name, int usage, int port)
        {  
            return InitializeNetworkServer(vc_name, usage, port, out sessionId);
        }

        /// <summary>
        /// Any exception from the native call, such as a missing library or entry point, becomes
        /// -1.
        /// </summary>
        int Channel.DestroyServer()
        {
            int nRet = 0;
            try
            {
                nRet = DestroyNetworkServer(sessionId);

            }
            catch (Exception)
            {
                nRet = -1;
            }
            return nRet;
        }

        /// <summary>
        /// Holds the static lock across the native call, so commands from all instances go out one
        /// at a time; the native result is returned.
        /// </summary>
        int Channel.SendVirtualChannelCommand(ref CommandInfo.CommandT command, byte[] data, int timeout)
        {
            int nRet = -1;
            lock (lock_obj)
            {
                 nRet = SendVCCommand(sessionId, ref command, data, timeout);
            }
            return nRet;
        }

        /// <summary>
        /// The cast throws InvalidCastException for any MessageHandler that is not a
        /// VirtualChannelHandler.
        /// </summary>
        int Channel.ChangeMessageHandler(MessageHandler handler)
        {
            VirtualChannelHandler h = (VirtualChannelHandler)handler;

            return SetWindowHandle(sessionId, h.handle);
        }

        public static int GetSessionInfo()
        {
            return IsConsoleSession();
        }

        public static int RegisterSessionInfo(IntPtr hWindow)
        {
            return RegisterSessionNotification(hWindow);
        }
        public static int UnRegisterSessionInfo(IntPtr hWindow)
        {
            return UnRegisterSessionNotification(hWindow);
        }

        public static void SetVirtualChannelDebugHandler()
        {
            SetDebugHandler(TalnerelDebug.GetDebugCallback());
        }

        /// <summary>
        /// Ignores its arguments and returns 0.
        /// </summary>
        int Channel.CommandHandler(string fromaddr, byte[] command, int length)
        {
            return 0;
        }

        /// <summary>
        /// Static, so one lock is shared by every VirtualChannel; it is initialised before first
        /// use of the class.
        /// </summary>
        public static object lock_obj = new Object();
    }
}
