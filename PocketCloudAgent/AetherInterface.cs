/*
 * Connects the managed service to a native communication library through P/Invoke and routes that
 * library's callbacks into PocketCloudService. Native login, connect, incoming-connection,
 * terminate and virtual-channel events arrive in ConnectionStatusUpdate, instant messages in
 * MessageUpdate and stream data in ReceiveUpdate. After a failed login, a one-shot System.Timers
 * timer retries the login with a doubling delay. After a successful login, a list of jid/url
 * records is fetched over HTTP, and each url gets a JSON register or unregister POST while each
 * jid gets directed presence. Login changes go to a local application as a small XML document over
 * TCP. Shared static state covers the two login-state fields, the timer (guarded by timer_obj),
 * the record list (passes over it are serialized by registerLockObject) and the host identity
 * cached by the last register.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using LitJson;
using System.Timers;

namespace PocketCloudAgent
{
    /// <summary>
    /// All members are static, so every callback, timer and cached value is shared process-wide and
    /// can be reached from native callback threads, timer threads and the register threads at the
    /// same time.
    /// </summary>
    internal static class AetherInterface
    {
        public delegate void PresenceNotifyProc(int session_id, System.String buddy_uri, string status);
        public delegate void MessageNotifyProc(int session_id, System.String buddy_uri, IntPtr message, int message_len);
        public delegate void ReceiveDataNotifyProc(int connection_id, IntPtr data, int datalength);
        public delegate void ConnectionStatusProc(int sip_sessionid, int connection_id, int control_id, IntPtr data);
        /// <summary>
        /// Unlike the other callbacks, this one returns a value to the native caller, so its bool
        /// result is the answer to the key check.
        /// </summary>
        public delegate bool VerifyAccessProc(string key);
        public delegate void DebugNotifyProc(string message, int message_len);


        public enum AetherErrors
        {
            BUDDYLISTNOTAVAILABLE = -5
        };

        public const int SUCCESS = 0;
        public const int DEFAULT_VC_PORT = 27839;
        public const int DEFAULT_DIST_SEARCH_PORT = 27842;

        /// <summary>
        /// Fallback port when the "NotifyPort" config value is not set; NotifyApplication connects
        /// to this port on localhost.
        /// </summary>
        public static Int32 DEFAULT_NOTIFY_PORT = 27841;

        #region AETHER_COMM_LAYER_INTERFACE_CONST

        /// <summary>
        /// These control ids are the values ConnectionStatusUpdate dispatches on; each one decides
        /// how its IntPtr data is read (Int32, ANSI string or JSON string).
        /// </summary>
        public const int LOGIN_STATUS = 0;
        public const int CONNECT_STATUS = 1;
        public const int RECEIVECONN_STATUS  = 2;
        public const int CONN_TERMINATE  = 3;
        public const int VIRTUAL_CHANNEL = 4;
        public const int VIRTUAL_CHANNEL_KEY = 6;
        /// <summary>
        /// Size of the fixed buffer SendNotification copies the serialized XML into, so one
        /// notification document must fit within 65536 bytes.
        /// </summary>
        public const int DEF_XMLDATA_SIZE = 65536;
        public const string DISTRIBUTED_SEARCH = "WYSED";

        /// <summary>
        /// Pack = 1 with sequential layout lays the two Int32 length fields out back to back, 8
        /// bytes in total, for marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public struct PresenceInfoT
        {
            public Int32 buddyname_len;
            public Int32 status_len;
        };

        /// <summary>
        /// Filled from the JSON string that arrives with a VIRTUAL_CHANNEL_KEY event; the JSON
        /// property names must match vname and key.
        /// </summary>
        public struct VirtualChannelInfoT
        {
            public string vname;
            public string key;
        };

        #endregion

        /// <summary>
        /// Host identity cached by SendRegisterToXacto and reused by SendUnRegisterToXacto; these
        /// stay empty until the first register runs.
        /// </summary>
        private static string uniqueId = "";
        private static string computerName = "";
        private static string osName = "";
        private static string loginFullJid = "";

        // Presence Timer related information //
        public static Int32 nNextTimePeriod = 10;
        /// <summary>
        /// Guarded by timer_obj; it is null whenever no login retry is pending, and the elapsed
        /// handler and StopLoginTimer both reset it to null.
        /// </summary>
        public static System.Timers.Timer g_loginTimer = null;

        // Interface for the Dll Interface

        #region AETHER_INTERFACE
        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int Init_AetherCommLib(string talk_server, Int32 port, Int32 vnc_port);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int Init_AetherCommLibEx(string talk_server, Int32 port, int vnc_port, int vnc_choice);

        [DllImport("AetherCommLib.dll")]
        public static extern int Destroy_AetherCommLib();
  
        // management commands //
        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_initialize(string username, string password, string domain, ConnectionStatusProc connproc, PresenceNotifyProc presenceproc, MessageNotifyProc messageproc, VerifyAccessProc verifyproc, out Int32 session_id);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_destroy(Int32 session_id, Int32 time_out);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_connect(Int32 session_id, string buddy_uri, out Int32 connection_id, Int32 portnumber, string device_name, bool bSecure, bool doCompression, IntPtr connection_events);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_registerpresence(Int32 session_id, PresenceNotifyProc presenceproc);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_subscribepresence(Int32 session_id, string buddy_uri);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_updatepresence(Int32 session_id,  string status);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_sendmessage(Int32 session_id, string buddy_uri,  string message, int length);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_registerimcallback(Int32 session_id, MessageNotifyProc messageproc);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_send(Int32 session_id, int connection_id, byte[] data, int datalength);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_registerrecvdata(Int32 session_id, Int32 connection_id, ReceiveDataNotifyProc recvproc);

        [DllImport("AetherCommLib.dll")]
        public static extern int aether_disconnect(Int32 session_id, Int32 connection_id);

        /* For sending a channel to a client */
        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_createvirtualchannel(Int32 session_id,  string buddy_uri,  string vc_name, out Int32 connection_id,  bool bSecure);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_logdebugmessage(string message);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_setvncport(Int32 portnumber);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_setvncportEx(Int32 portnumber, Int32 vncchoice);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_setdebugcallback(Int32 session_id, DebugNotifyProc debug_proc);

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_checkconnectivity();

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_startmemoryleakdetection();

        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_stopmemoryleakdetection();


        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_senddirectedpresence(Int32 session_id, string toaddr, string data);


        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_senddirectedofflinepresence(Int32 session_id, string toaddr);

        /// <summary>
        /// Writes the login jid into the caller's StringBuilder; SendRegisterToXacto passes one
        /// with capacity 512.
        /// </summary>
        [DllImport("AetherCommLib.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int aether_getloginjid(StringBuilder url);

        #endregion

        /// <summary>
        /// These delegates are held in static fields so they stay reachable for as long as the
        /// native library may call through the function pointers it was given; a delegate that is
        /// only created inline for the call could be collected while native code still holds its
        /// pointer.
        /// </summary>
        public static PresenceNotifyProc     _presenceproc  = new PresenceNotifyProc(PresenceUpdate);
        public static MessageNotifyProc      _messageproc   = new MessageNotifyProc(MessageUpdate);
        public static ReceiveDataNotifyProc  _recvproc      = new ReceiveDataNotifyProc(ReceiveUpdate);
        public static ConnectionStatusProc   _connproc      = new ConnectionStatusProc(ConnectionStatusUpdate);
        public static VerifyAccessProc       _verifyaccess  = new VerifyAccessProc(IsClientKeyValid);
        public static DebugNotifyProc        _debugproc     = new DebugNotifyProc(DebugCallback);

        /// <summary>
        /// One peer entry: userJid receives directed presence, and userUrl receives the HTTP
        /// register and unregister posts. Either field may be null or empty, and every loop checks
        /// each one separately.
        /// </summary>
        public class XactoUserRecord
        {
            public string userJid;
            public string userUrl;
            public bool ack;

            public XactoUserRecord(string jid, string url)
            {
                userJid = jid;
                userUrl = url;
                ack = false;
            }
        }

        /// <summary>
        /// Only LOGEDIN makes NotifyLoginState send NOTIFY_LOGIN, and only LOGEDIN in
        /// currentLoginState lets RegisterWithXacto act.
        /// </summary>
        public enum LoginStates
        {
            AUTO_LOGOFF = 0,
            FORCE_LOGOFF = 1,
            LOGEDIN = 2,
            LOGGINGIN = 3
        };

        //  state of the logged In user //
        public static LoginStates g_LoginState = LoginStates.AUTO_LOGOFF;

        // This is the current login state.
        public static LoginStates currentLoginState = LoginStates.AUTO_LOGOFF;

        /// <summary>
        /// Serializes register and unregister passes over xactoUserNames, so a register pass and an
        /// unregister pass triggered by quick login changes never interleave.
        /// </summary>
        public static System.Object registerLockObject = new object();

        /// <summary>
        /// Lock object for every read and write of g_loginTimer.
        /// </summary>
        public static System.Object timer_obj = new System.Object();


        /// <summary>
        /// Filled by GetXactoUsernameFromServer only while it is empty, and never cleared here, so
        /// the records persist across logins.
        /// </summary>
        public static System.Collections.Generic.List<XactoUserRecord> xactoUserNames = new System.Collections.Generic.List<XactoUserRecord>();


        // Delegate used to pass received messages to the caller
        public delegate void XmppMessageHandler(string jid, byte [] data, int length);
        /// <summary>
        /// Receives every instant message from a valid sender that is not a service command; while
        /// it is null, those messages are dropped.
        /// </summary>
        public static XmppMessageHandler xmppHandler = null;

        public static void SetVirtualChannelHandler(XmppMessageHandler handler)
        {
            xmppHandler = handler;
        }

        public static bool IsClientKeyValid(string key)
        {
            try
            {
                return false;
            }
            catch
            {
            }

            return false;
        }

        private static void DebugCallback(string message, int message_len)
        {
            TalnerelDebug.LogMessage(message);
        }

        public static void AcknowkledgeRegister(string username)
        {
        }

        /// <summary>
        /// Matches case-insensitively on a prefix and then checks the next character. With jid
        /// "user@host": "user@host" matches exactly, "user@host/phone" matches through the '/'
        /// resource separator, and "user@hostx" fails. A bare jid "user" also matches "user@host",
        /// because the next character is '@' and the jid has no '@' of its own.
        /// </summary>
        private static bool JidMatches(string uri, string jid)
        {
            if (uri == null || jid == null || jid.Length == 0)
                return false;

            if (uri.StartsWith(jid, StringComparison.CurrentCultureIgnoreCase) == false)
                return false;

            if (uri.Length == jid.Length)
                return true;

            char next = uri[jid.Length];
            if (next == '/')
                return true;

            return next == '@' && jid.IndexOf('@') < 0;
        }

        /// <summary>
        /// Accepts the logged-in account first, then any jid in xactoUserNames. Any exception,
        /// including one from the list being changed during enumeration, is swallowed, and the
        /// sender is treated as unknown.
        /// </summary>
        public static bool IsUserValid(string username)
        {


            try
            {
                if (JidMatches(username, PocketCloudService.g_LoggedInUser) == true)
                {
                    return true;
                }

            }
            catch (System.Exception)
            {
            }

            try
            {
                foreach (XactoUserRecord x in xactoUserNames)
                {
                    if (JidMatches(username, x.userJid) == true)
                    {
                        return true;
                    }

                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }


        /// <summary>
        /// The directed-presence commands are treated as handled by the service itself, so they
        /// are not passed to the channel handler.
        /// </summary>
        private static bool IsServiceProcessedCommands(int commandid)
        {
            // These two command ids are dropped in ProcessServiceCommands and never reach
            // xmppHandler.
            if (commandid == CommandInfo.CLIENT_START_DIRECTEDPRESENCE || commandid == CommandInfo.CLIENT_STOP_DIRECTEDPRESENCE)
                return true;

            return false;
        }

        /// <summary>
        /// Returns 0 only when the bytes decode as UTF-8 JSON into an XmppCommandT whose cmdId is a
        /// service-handled command. Any other command, and any text that fails to parse, returns
        /// -1, which tells MessageUpdate to forward the message.
        /// </summary>
        private static int ProcessServiceCommands(byte[] message, int length)
        {
            // confirm All Json Message //
            try
            {
                string jsonmessage = Encoding.UTF8.GetString(message, 0, length);

                // Utility.GetObjectFromJson fills the object through a ref parameter, so it starts
                // as a boxed XmppCommandT and is unboxed after the call.
                object o = new CommandInfo.XmppCommandT();
                Utility.GetObjectFromJson(jsonmessage, ref o);
                CommandInfo.XmppCommandT json_data = (CommandInfo.XmppCommandT)o;

                if (IsServiceProcessedCommands(json_data.cmdId))
                    return 0;
            }
            catch (System.Exception )
            {
            }

            return -1;


        }


        /// <summary>
        /// Native instant-message callback. It checks the sender, copies the native buffer into a
        /// managed array, filters out service commands and hands everything else to xmppHandler.
        /// </summary>
        public static void MessageUpdate(Int32 session_id, string buddy_uri, IntPtr message, Int32 message_len)
        {       

            try
            {
                Utility.LogMessage("Received instant message from " + buddy_uri);


                if (IsUserValid(buddy_uri) == true)
                {
                  
                    // Marshal.Copy takes message_len bytes from the native pointer into managed
                    // memory, so the handler gets its own array; a negative length makes the array
                    // allocation throw, which the outer catch logs.
                    byte[] aMessage = new byte[message_len];

                    Marshal.Copy(message, aMessage, 0, message_len);

                    // check service related commands here //

                    if (ProcessServiceCommands(aMessage, message_len)!=0)
                    {
                        // Reached only when ProcessServiceCommands returned nonzero, that is, the
                        // message was not one of the directed-presence commands.
                        if(xmppHandler != null)
                            xmppHandler(buddy_uri, aMessage, message_len);
                    }



                }
                else
                {
                    Utility.LogMessage("Received Message from unknown user:  "+buddy_uri);
                }
       
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("Could not process instant message:  " + e.Message);
            }

        }

        /// <summary>
        /// Records which presence uri belongs to the logged-in account, so
        /// PocketCloudService.g_pingbuddyname tracks that resource's full uri. If g_LoggedInUser is
        /// null, Contains throws ArgumentNullException, which is caught and logged.
        /// </summary>
        private static void PresenceUpdate(Int32 session_id, string buddy_uri, string status)
        {
            try
            {
                if (buddy_uri.Contains(PocketCloudService.g_LoggedInUser))
                {
                    PocketCloudService.g_pingbuddyname = buddy_uri;
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
            }

        }






        /// <summary>
        /// Safe to call when no timer exists; it stops and drops the current retry under timer_obj.
        /// </summary>
        public static void StopLoginTimer()
        {
            try
            {
                LogMessage("Stopping Login timer");
                lock (timer_obj)
                {
                    if (g_loginTimer != null)
                    {
                        g_loginTimer.Stop();
                        g_loginTimer = null;
                    }
                }
            }
            catch (System.Exception )
            {
            }
        }

        /// <summary>
        /// Starts a retry with the current delay, then doubles the delay for the next call while it
        /// is at most 300 seconds. From 10 the delays run 10, 20, 40, 80, 160, 320, after which 320
        /// &gt; 300 stops the doubling and 320 repeats. A successful login resets the delay to 10.
        /// </summary>
        public static void StartLoginTimer()
        {
            StartLoginTimerWithTime(nNextTimePeriod);
            if (nNextTimePeriod <= 300)
                nNextTimePeriod += nNextTimePeriod;
        }

        /// <summary>
        /// Replaces g_loginTimer without stopping the previous one, so the callers here call
        /// StopLoginTimer first. timevalue is in seconds and is multiplied by 1000 for the Interval
        /// in milliseconds.
        /// </summary>
        public static void StartLoginTimerWithTime(Int32 timevalue)
        {
      
            try
            {
                // Marks the service as not logged in while a retry is pending.
                PocketCloudService.g_bUserLoggedIn = 0;
                LogMessage("Setting login timer for elapsed time = " + timevalue.ToString());
                lock (timer_obj)
                {

                    g_loginTimer = new System.Timers.Timer();
                    g_loginTimer.Elapsed += new ElapsedEventHandler(g_loginTimer_Elapsed);
                    g_loginTimer.Interval = timevalue * 1000;
                    g_loginTimer.Start();

                    LogMessage("StartLoginTimer: completed setting timer");
                }
            }
            catch (System.Exception e)
            {
                LogMessage("StartLoginTimer: " + e.Message);
            }
        }



        
        /// <summary>
        /// Native status callback that dispatches on control_id. It records login and connect
        /// results for threads waiting on the PocketCloudService events, and it starts listen
        /// threads and virtual-channel connections for incoming connections.
        /// </summary>
        private static void ConnectionStatusUpdate(Int32 sip_sessionid, Int32 connection_id, Int32 control_id, IntPtr data)
        {
            try
            {
                if (control_id == LOGIN_STATUS)
                {    
                    // For LOGIN_STATUS, data points to an Int32 result; 0 means success and any
                    // other value is a failure code.
                    Int32 login_status = (Int32)Marshal.PtrToStructure(data, typeof(Int32));
                    if (login_status != 0)
                    {
                        // login failed.
                        // disable xacto presence and register in a thread .
                        currentLoginState = LoginStates.AUTO_LOGOFF;

                        // currentLoginState is set before this thread starts, because
                        // UnRegisterWithXacto only sends unregisters when the state is not
                        // LOGEDIN.
                        Thread th = new Thread(new ParameterizedThreadStart(UnRegisterWithXacto));
                        th.Start();

                        LogMessage("ConnectionStatusUpdate(LOGIN_STATUS): AUTO_LOGOFF; status =  "+login_status);

                        // start the login timer only if this is not a force close. //

                        if (g_LoginState != LoginStates.FORCE_LOGOFF && login_status != -2)
                        {
                            LogMessage("This is not a force close. Starting the timer");

                            // Status -2 and a FORCE_LOGOFF state both skip the retry. Otherwise
                            // the old timer is stopped before a new one is started at the current
                            // backoff delay.
                            StopLoginTimer();
                            StartLoginTimer();
                        }
                    }
                    else
                    {
                        // Set before RegisterWithXacto starts, because that thread only registers
                        // while the state is LOGEDIN.
                        currentLoginState = LoginStates.LOGEDIN;
                        LogMessage("ConnectionStatusUpdate(LOGIN_STATUS): LOGIN_SUCCESS; status =  " + login_status);
                        StopLoginTimer();
                        // Resets the backoff so the next failure starts retrying at 10 seconds
                        // again.
                        nNextTimePeriod = 10;
                        NotifyLoginState(LoginStates.LOGEDIN);

                        // register with xacto
                        if (Utility.GetIntegerConfigValue("EnableFileBrowser", 1) > 0)
                        {
                            // Runs on its own thread because it does HTTP requests with retries;
                            // it is started only when the "EnableFileBrowser" config value
                            // (default 1) is above 0.
                            Thread th = new Thread(new ParameterizedThreadStart(RegisterWithXacto));
                            th.Start();
                        }
                    }
                    // The status is stored before the event is set, so a thread woken by
                    // g_LoginEvent reads this login's result.
                    PocketCloudService.g_LoginStatus = login_status;
                    PocketCloudService.g_LoginEvent.Set();

                    LogMessage("ConnectionStatusUpdate(LOGIN_STATUS): Completed");

                }

                // Same pattern for outgoing connections: the Int32 result is stored, then
                // g_ConnectionEvent releases the waiter.
                if (control_id == CONNECT_STATUS)
                {

                    Int32 connect_status = (Int32)Marshal.PtrToStructure(data, typeof(Int32));
                    PocketCloudService.g_ConnectStatus = connect_status;
                    PocketCloudService.g_ConnectionEvent.Set();
                }

                // For an incoming connection, data holds the Int32 local port to connect to, and
                // the listen thread bridges connection_id to that port.
                if (control_id == RECEIVECONN_STATUS)
                {
                    Int32 port_to_connect = (Int32)Marshal.PtrToStructure(data, typeof(Int32));
                    PocketCloudService.StartListenThread(connection_id, port_to_connect);
                }

                // Removes the virtual-channel entry for the ended connection_id.
                if (control_id == CONN_TERMINATE)
                {
                    LogMessage("ConnectionStatusUpdate(): Received CONN_TERMINATE");

                    PocketCloudService.RemoveVirtualChannelEntry(connection_id);

                }
                if (control_id == VIRTUAL_CHANNEL)
                {

                    LogMessage("ConnectionStatusUpdate(): Received Virtual Channel");
                    // For VIRTUAL_CHANNEL, data is a null-terminated ANSI channel name, and the
                    // connection starts with an empty key.
                    string vname = Marshal.PtrToStringAnsi(data);
                    PocketCloudService.StartVirtualChannelConnection(connection_id, vname, "", false);


                }

                // Has its own try so that a malformed JSON payload is logged and the outer
                // handler's other work is not disturbed.
                if (control_id == VIRTUAL_CHANNEL_KEY)
                {

                    LogMessage("ConnectionStatusUpdate(): Received Virtual Channel with Key");

                    try
                    {
                        // get vname and the key.
                        string str = Marshal.PtrToStringAnsi(data);


                        // Parsed through the same boxed-ref pattern as ProcessServiceCommands,
                        // into a VirtualChannelInfoT that carries both the channel name and the
                        // key.
                        object o = new VirtualChannelInfoT();
                        Utility.GetObjectFromJson(str, ref o);
                        VirtualChannelInfoT json_data = (VirtualChannelInfoT)o;

                        PocketCloudService.StartVirtualChannelConnection(connection_id, json_data.vname, json_data.key, false);

                    }
                    catch (System.Exception e)
                    {
                        Utility.LogMessage(e.Message);
                    }
                }

            }
            catch (System.Exception e )
            {
                LogMessage("ConnectionStatusUpdate(): " + e.Message);
            }
        }

        /// <summary>
        /// Fires once per retry: the timer is stopped and cleared before the login attempt, so the
        /// next retry only exists if this handler starts one.
        /// </summary>
        private static void g_loginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            try
            {

                lock (timer_obj)
                {
                    g_loginTimer.Stop();
                    g_loginTimer = null;
                }

                // Credentials come from the config file, and the stored "ConnString" value is
                // decrypted before use. If either the username or the decrypted value is empty, no
                // new timer is started here.
                string username = Utility.GetValueFromConfigFile("Username"); 
                if (username != null && username.Length != 0)
                {
                    string pwd = Utility.GetValueFromConfigFile("ConnString");

                    string strDecryptedPassword = Utility.Decrypt(pwd);
                    if (strDecryptedPassword != null && strDecryptedPassword.Length != 0)
                    {
                        LogMessage("Performing auto logging for " + username + " at:" + e.SignalTime.ToLongDateString() + ":" + e.SignalTime.ToLongTimeString());

                        // A nonzero LoginAccount result tears down session 0 with a 5000 ms
                        // timeout, reports logged off and schedules the next retry at the doubled
                        // delay.
                        if (PocketCloudService.LoginAccount(username, strDecryptedPassword) != 0)
                        {
                            // kill any existing connections or old sessions.
                            aether_destroy(0, 5000);
                            NotifyLoginState(LoginStates.AUTO_LOGOFF);
                            StopLoginTimer();
                            StartLoginTimer();
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                LogMessage("g_loginTimer_Elapsed: " + ex.Message);
            }

        }
        
        /// <summary>
        /// Native data callback for an established connection; it copies the bytes and passes them
        /// to PocketCloudService.WriteData for that connection_id.
        /// </summary>
        static void ReceiveUpdate(Int32 connection_id, IntPtr data, Int32 datalength)
        {
            try 
	        {	        
                // A zero-length delivery carries nothing to forward and returns before allocating.
                if (datalength == 0)
                    return ;

                byte[] aMessage = new byte[datalength];
                Marshal.Copy(data, aMessage, 0, datalength);
                   
                PocketCloudService.WriteData(connection_id, aMessage, datalength);
	        }
	        catch (System.Exception e)
	        {
                Utility.LogMessage("ReceiveUpdate:" + e.Message);
        	}

        }


        // Notify Hostagent of login state Change

        public static void NotifyLoginState(LoginStates state)
        {

            // NOTIFY_LOGIN tells the local app the computer is signed in. Every other state,
            // including LOGGINGIN, is sent as NOTIFY_LOGOUT.
            if (state == LoginStates.LOGEDIN)
            {
                NotifyApplication(ServiceAppComm.NOTIFY_LOGIN, "");
            }
            else
            {
                NotifyApplication(ServiceAppComm.NOTIFY_LOGOUT, "");
            }

            return;
            
          
        }

        // Must use the synchronous async functions to send notification.
        // This will happen rarely and only for login changes .
        public static NetworkStream NotifyApplication(int commandid, string data)
        {
            // Opens a new TCP connection to localhost for each notification, sends one XML
            // document, and returns the open stream, or null after logging if connecting or
            // sending throws.
            try
            {
                // The "NotifyPort" config value overrides DEFAULT_NOTIFY_PORT.
                Int32 notifyPort =Utility.GetIntegerConfigValue("NotifyPort", DEFAULT_NOTIFY_PORT);

                Utility.LogMessage("NotifyApplication: Trying to send notification to port - " + notifyPort);
                TcpClient client = new TcpClient("localhost", notifyPort);
           
                NetworkStream stream = client.GetStream();

                SendNotification(stream, commandid, "", data);

                return stream;
            }
            catch (System.Exception e)
            {
               Utility.LogMessage("NotifyApplication: " + e.Message);

            }

            return null;

        }


        /// <summary>
        /// Serializes one NotificationInfo element with commandid, buddyname and data children as
        /// ASCII XML, then writes it to the stream. It always returns 0, so failures surface only
        /// as exceptions to the caller.
        /// </summary>
        public static int SendNotification(NetworkStream notification_stream, int command_id, string buddy_uri, string data)
        {
            MemoryStream memory_stream = new MemoryStream();

            //create an xml text writer object (passing the memory stream)
            XmlTextWriter xml_writer = new XmlTextWriter(memory_stream,
                                                             Encoding.ASCII);
            //write the XML declaration, root element, and a child element using the XmlTextWriter

            xml_writer.WriteStartDocument();
            xml_writer.WriteStartElement("NotificationInfo");

            xml_writer.WriteStartElement("commandid");
            xml_writer.WriteValue(command_id);
            xml_writer.WriteEndElement();

            xml_writer.WriteStartElement("buddyname");
            xml_writer.WriteValue(buddy_uri);

            xml_writer.WriteEndElement();

            xml_writer.WriteStartElement("data");
            xml_writer.WriteValue(data);

            xml_writer.WriteEndElement();

            xml_writer.WriteEndElement();
            xml_writer.WriteEndDocument();

            xml_writer.Flush();      

            // The writer has already flushed into memory_stream, so rewinding to the start lets
            // the whole document be read back.
            memory_stream.Seek(0, SeekOrigin.Begin);
            
            // Only the first memory_stream.Length bytes of this 65536-byte buffer are filled and
            // written.
            Byte[] buffer = new byte[DEF_XMLDATA_SIZE];           
          
            memory_stream.Read(buffer, 0, (int)memory_stream.Length);

            notification_stream.Write(buffer, 0, (int)memory_stream.Length);

            memory_stream.Close();

             return 0;
        }


        public static void LogMessage(string message)
        {           
            Utility.LogMessage(message);        
        }

        /// <summary>
        /// Fetches the peer list with an HTTP GET to the "TalnerelWebUrl" config value. Each JSON
        /// property name becomes a jid and the token after it becomes a url, and the resulting
        /// records are appended to xactoUserNames. It returns 0 when the GET succeeds, otherwise
        /// -1.
        /// </summary>
        public static int GetXactoUsernameFromServer()
        {
            try
            {
                string response = "";
                string ServiceBaseAddress = Utility.GetStringConfigValue("TalnerelWebUrl", "https://companion-service.example/configuration/NVP_NAME_XACTO_POST_URL");
                if (ServiceBaseAddress == null || ServiceBaseAddress.Length <= 0)
                {
                    Utility.LogMessage("GetXactoUsernameFromServer:  URL is NULL ");

                    return -1;
                }

                if (Utility.HttpGetRequest(ServiceBaseAddress, out response) == 0)
                {
                    // Reads the response token by token. After each PropertyName token, an extra
                    // Read moves to that property's value.
                    JsonReader reader = new JsonReader(response);
                    while (reader.Read())
                    {
                        if (reader.Token == JsonToken.PropertyName)
                        {
                            string key = (string)reader.Value;
                            reader.Read();
                            // A value that is not a string makes this cast throw, which ends
                            // parsing with the records added so far kept and returns -1.
                            string value = (string)reader.Value;
                            if (key != null || value != null)
                            {
                                xactoUserNames.Add(new XactoUserRecord(key, value));
                            }

                        }
                    }


                    return 0;
                }

            }
            catch (System.Exception e)
            {
                Utility.LogMessage("GetXactoUsernameFromServer: " + e.Message);
            }

            return -1;
        }

        /// <summary>
        /// Sends offline presence to every non-empty jid using session id 0; each entry has its own
        /// try, so one failure does not stop the rest.
        /// </summary>
        public static void SendDirectedOffline(Object parameter)
        {
            try
            {
                foreach (XactoUserRecord x in xactoUserNames)
                {
                    try
                    {
                        if (x.userJid != null && x.userJid.Length >0)
                        {
                            Utility.LogMessage("SendDirectedOffline: Sending directed offline " + x.userJid);
                            aether_senddirectedofflinepresence(0, x.userJid);
                       }
                    }
                    catch (System.Exception e)
                    {
                        Utility.LogMessage("SendDirectedOffline: " + e.Message);
                    }
                }
            }
            catch
            {
            }

        }


        /// <summary>
        /// For each record, sends offline presence to the jid and an unregister post to the url. It
        /// uses no login-state check or lock, and because there is one try around the loop, the
        /// first exception ends it.
        /// </summary>
        public static void DisableXactoPresenceAndRegister(Object parameter)
        {
            Utility.LogMessage("DisableXactoPresenceAndRegister Invoked");
            try
            {
                foreach (XactoUserRecord x in xactoUserNames)
                {
                    if (x.userJid != null && x.userJid.Length > 0)
                    {
                        aether_senddirectedofflinepresence(0, x.userJid);
                    }

                    if (x.userUrl != null && x.userUrl.Length > 0)
                    {
                        SendUnRegisterToXacto(x.userUrl);
                    }

                }
            }
            catch (System.Exception)
            {
            }           
        }

        public static void UnRegisterWithXacto(Object parameter)
        {
            try
            {
                lock (registerLockObject)
                {
                    // Unregisters only while not logged in, so a stale unregister thread that runs
                    // after a newer successful login sends nothing.
                    if (currentLoginState != LoginStates.LOGEDIN)
                    {
                        foreach (XactoUserRecord x in xactoUserNames)
                        {
                            if (x.userUrl != null && x.userUrl.Length > 0)
                            {
                                SendUnRegisterToXacto(x.userUrl);
                            }
                        }
                    }

                }
            }
            catch
            {
            }

        }

        // This must be executed in a thread since it could slow down code
        public static void RegisterWithXacto(Object parameter)
        {
            // Thread body that registers every record and sends directed online presence, but only
            // while currentLoginState is LOGEDIN.
            try
            { 
                Utility.LogMessage("RegisterWithXacto: Thread Starting");

                // Fetches the peer list only when it is empty; this happens outside
                // registerLockObject.
                if (xactoUserNames.Count <= 0)
                    GetXactoUsernameFromServer();

                lock (registerLockObject)
                {
                    // Checked under the lock, so a login failure that arrives before the lock is
                    // taken turns this pass into a no-op.
                    if (currentLoginState == LoginStates.LOGEDIN)
                    {
                        foreach (XactoUserRecord x in xactoUserNames)
                        {
                            // The per-record try keeps one failed register or presence send from
                            // skipping the rest of the records.
                            try
                            {
                                if (x.userUrl != null && x.userUrl.Length > 0)
                                {
                                    Utility.LogMessage("RegisterWithXacto: Sending register to " + x.userJid);
                                    SendRegisterToXacto(x.userUrl);
                                }

                                if (x.userJid != null && x.userJid.Length > 0)
                                {
                                    Utility.LogMessage("SendDirectedOnline: Sending directed presence to " + x.userJid);
                                    aether_senddirectedpresence(0, x.userJid, "online");

                                }

                            }
                            catch (System.Exception e)
                            {
                                Utility.LogMessage("RegisterWithXacto: " + e.Message);
                            }
                        }

                    }

                }
            }
            catch (System.Exception )
            {
            }


            Utility.LogMessage("RegisterWithXacto: Thread Exiting");
        }


        /// <summary>
        /// Returns a fresh random GUID string, or an empty string if generation throws.
        /// </summary>
        public static string GetUniqueId()
        {
            try
            {
                return Guid.NewGuid().ToString();
            }
            catch (System.Exception )
            {
            }

            return "";
        }

       

        /// <summary>
        /// Posts a SERVER_UNREGISTER command to the given url; the response is not read, and any
        /// error is only logged.
        /// </summary>
        public static void SendUnRegisterToXacto(string xactourl)
        {
            CommandInfo.RegisterCommandT registerData = new CommandInfo.RegisterCommandT();

            Utility.LogMessage("SendUnRegisterToXacto: Sending unregister to xacto: " + xactourl);

            try
            {
                registerData.companionVersion = "2.5.13";
                registerData.hostName = computerName;
                registerData.mac = uniqueId;
                registerData.os = osName;
                // Only major, minor and build are kept, so the revision is dropped: major 1, minor
                // 2, build 3 gives "1.2.3".
                Version myversion = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build);
                registerData.osVersion = myversion.ToString();
            }
            catch (System.Exception)
            {
            }
           
            try
            {


                string registerJson = JsonMapper.ToJson(registerData);

                // The unregister reuses the host name, id, OS and jid cached by the last register,
                // so before any register it sends empty fields.
                string unregisterCmd = JsonMapper.ToJson(new CommandInfo.XmppCommandT() { cmdId = CommandInfo.SERVER_UNREGISTER, jid = loginFullJid.ToString(), index = "0", data = registerJson });

                byte[] body = Encoding.UTF8.GetBytes(unregisterCmd);

                WebClient webclient = new WebClient();
                webclient.UploadData(new System.Uri(xactourl), "post", body);

                Utility.LogMessage("SendUnRegisterToXacto: Sending unregister to xacto: Success");
          

            }
            catch (System.Exception e)
            {
                Utility.LogMessage("SendUnRegisterToXacto: " + e.Message);

            }

        }

        // This must be executed in a thread
        public static void SendRegisterToXacto(string xactourl)
        {

            // Collects the host identity, caches it in the static fields for later unregisters,
            // and posts a SERVER_REGISTER command with up to three attempts.
            Utility.LogMessage("SendRegisterToXacto: Sending register to xacto: " + xactourl);


            // The host name comes from the IP global properties and is cached in computerName.
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            computerName = properties.HostName;

            int counter = 0;

            // Reads the stored "Id" value up to three times in a row, stopping at the first
            // non-empty result.
            for (counter = 0; counter < 3; counter++)
            {
                uniqueId = Utility.GetStringFromRegistry(Registry.LocalMachine, "SOFTWARE\\Talnerel\\PocketCloud Windows Companion", "Id", "");
                if (Utility.IsStringEmpty(uniqueId) == false)
                {
                    break;
                }
            }
            // did not set the unique id , error

            if (Utility.IsStringEmpty(uniqueId) == true)
            {
                // When no id was stored, a new GUID is written back to the registry under
                // LocalMachine, so later registers from this machine send the same id.
                uniqueId = GetUniqueId();
                Utility.WriteStringValueToRegistry(Registry.LocalMachine, "SOFTWARE\\Talnerel\\PocketCloud Windows Companion", "Id", uniqueId);
            }
       
            // Utility.IsOSHomeEdition fills this builder with the OS name; if it throws, the empty
            // builder is used as the OS name.
            StringBuilder osname = new StringBuilder(512);

            try
            {                
                Utility.IsOSHomeEdition(osname);
            }
            catch (System.Exception )
            {
            }

            osName = osname.ToString();

            StringBuilder fullJidName = new StringBuilder(512);

            // The full login jid is cached in loginFullJid so that SendUnRegisterToXacto can send
            // the same jid later.
            aether_getloginjid(fullJidName);

            loginFullJid = fullJidName.ToString();


            // The register payload is serialized to JSON and embedded as a string in the data
            // field of the XmppCommandT envelope.
            CommandInfo.RegisterCommandT registerData = new CommandInfo.RegisterCommandT();

            try
            {
                registerData.companionVersion = "2.5.13";
                registerData.hostName = computerName;
                registerData.mac = uniqueId;
                registerData.os = osname.ToString();
                Version myversion = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build);
                registerData.osVersion = myversion.ToString();
            }
            catch (System.Exception)
            {
            }

            counter =0;

            // Runs at most three attempts: the loop condition tests counter values 0, 1 and 2, and
            // stops at 2 < 2. The loop exits early on an OK reply, while a non-OK reply or an
            // exception leads to the next attempt.
            do
            {
                try
                {


                    string registerJson = JsonMapper.ToJson(registerData);

                    string registernewCmd = JsonMapper.ToJson(new CommandInfo.XmppCommandT() { cmdId = CommandInfo.SERVER_REGISTER, jid = fullJidName.ToString(), index = "0", data = registerJson });

                    byte[] body = Encoding.UTF8.GetBytes(registernewCmd);

                    WebClient webclient = new WebClient();
                   
                    byte[] responseBytes = webclient.UploadData(new System.Uri(xactourl), "post", body);
                    string xactoresponse = Encoding.UTF8.GetString(responseBytes);

                    // "OK" and "OK\n" are both accepted, case-insensitively; any other reply body
                    // counts as a failed attempt.
                    if (xactoresponse.Equals("OK", StringComparison.CurrentCultureIgnoreCase) == true || xactoresponse.Equals("OK\n", StringComparison.CurrentCultureIgnoreCase) == true)
                    {
                        Utility.LogMessage("SendRegisterToXacto: Received OK response");
                        break;
                    }
                    else
                    {
                        Utility.LogMessage("SendRegisterToXacto: Did not receive OK for register. Retrying");

                    }

                }
                catch (System.Exception e)
                {
                    Utility.LogMessage("SendRegisterToXacto: " + e.Message);

                }

            } while (counter++ < 2);
        }


    }
}
