/*
 * Runs as a Windows service that logs into an XMPP account through the native aether library and
 * takes XML commands from a companion application on a local control port. It also bridges aether
 * peer connections either to local sockets or to channel handlers inside the service. OnStart
 * hands off to ServiceInitializationThread, which reads configuration and initializes aether. It
 * then starts two threads: the command listener, which gives each accepted connection a thread
 * looping ProcessCommands, and the service thread, which builds the web server and the XMPP
 * channel and can log in at once. Peer sessions are tracked by conn_id, both in the fixed info
 * array and in VirtualChannelTable. ProxyListenThread pumps a slot's stream into aether_send, and
 * WriteData pushes inbound aether data onto that same stream. Static events, status fields and
 * lock objects are shared by all of these threads and by the static callbacks.
 */
using System;
using System.ServiceProcess;
using System.Threading;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.Runtime.InteropServices;

// Read/Write and Stream related imports
using System.IO;
using System.Net;

// Text,Event,Registry,Xml imports
using System.Text;
using System.Diagnostics;
using System.Xml;


using System.Collections.Generic;
using System.Collections;

using System.Timers;
using System.ComponentModel;


using Microsoft.Win32;



namespace PocketCloudAgent
{
    /// <summary>
    /// Nearly all state is static, so the static aether handlers, timer callbacks and proxy threads
    /// can reach it without an instance. The service instance itself owns only serviceCommObj and
    /// components.
    /// </summary>
    public class PocketCloudService : ServiceBase
    {
        // Class visible static variables
        public const int DEF_INPUT_SIZE = 1048576;
        /// <summary>
        /// SendResponse serializes into a fixed array of this size and always writes exactly this
        /// many bytes to the socket. The response XML has to fit, because a MemoryStream over a
        /// fixed array cannot grow and throws NotSupportedException when written past its end.
        /// </summary>
        public const int DEF_CMD_SIZE = 1024;
        /// <summary>
        /// ProcessCommands issues one Read of up to this many bytes per command and parses only
        /// what that single read returned, so a command must arrive within one read.
        /// </summary>
        public const int DEF_XMLDATA_SIZE = 65536;
        /// <summary>
        /// Length of the info array. Every conn_id coming from aether indexes info directly, so it
        /// must lie in 0..63; any other value throws IndexOutOfRangeException in the method using
        /// it.
        /// </summary>
        public const int MAX_SESSIONS = 64;
        /// <summary>
        /// Returned by ProcessCommands and SendResponse when the control socket read or write fails
        /// or the peer closes. CommandHandlerThread stops looping only on this value; a plain -1
        /// keeps it reading the next command.
        /// </summary>
        public const int ERR_APP_COMM_TERMINATE = -5;
        /// <summary>
        /// Both helpers are passed by ref into XmppHttpVirtualChannel and every
        /// WysebCommandHandler, so all channels work with these same two instances.
        /// </summary>
        public static IconHelper iconHelper = new IconHelper();
        public static WysebAccessList accessList = new WysebAccessList();

        // Private variables
        public static Thread g_ServiceThread = null;
        /// <summary>
        /// Assigned in StartPocketCloudService and aborted and cleared by StopPocketCloudService
        /// through CloseThreadHandler.
        /// </summary>
        public static Thread g_CommandConnThread = null;

        // Public variables
        public static int g_bUserLoggedIn = 0;
        /// <summary>
        /// Set together with g_bUserLoggedIn after a successful LoginAccount and cleared by the
        /// destroy command; GetServiceState reports both values.
        /// </summary>
        public static string g_LoggedInUser = "";
        /// <summary>
        /// LoginAccount reads this right after g_LoginEvent fires and treats 0 as success. On
        /// failure it is overwritten with an aether status or a GetNetworkStatus result, and the
        /// login command returns it to the application.
        /// </summary>
        public static int g_LoginStatus = 0;
        /// <summary>
        /// Starts at -1; PingThread reads it after waiting on g_ConnectionEvent and proceeds only
        /// when it is 0.
        /// </summary>
        public static int g_ConnectStatus = -1;

        /// <summary>
        /// Created fresh by InitInternalObjects on every start. As an AutoResetEvent, a single
        /// WaitOne consumes a signal; LoginAccount resets it before each attempt so that a signal
        /// left over from an earlier attempt cannot satisfy the new wait.
        /// </summary>
        public static AutoResetEvent g_LoginEvent;
        public static AutoResetEvent g_ConnectionEvent;

        /// <summary>
        /// Serializes LoginAccount, so only one aether_initialize-and-wait sequence runs at a time;
        /// IsUserLoginPending takes the same lock.
        /// </summary>
        public static System.Object g_LoginCritSecion = new System.Object();
        /// <summary>
        /// Held both by CloseStream while closing and nulling a slot's stream and by
        /// AetherAsyncWriteCallBack around EndWrite, so those two never overlap on a stream.
        /// </summary>
        public static System.Object g_WriteCritSecion = new System.Object();

        /// <summary>
        /// Milliseconds LoginAccount waits for the login signal; replaced at startup by the
        /// LoginTimeout configuration value, with 60000 as the fallback.
        /// </summary>
        public static int g_LoginTimeout = 60000;

        // Other Global Variables
        public static System.Timers.Timer rdpservice_checker = null;
        /// <summary>
        /// CommandServerConnectionThread keeps accepting while this is true; StopPocketCloudService
        /// clears it before calling StopComm, so the loop ends once AcceptConnection returns.
        /// </summary>
        public static bool bServiceRunning = true;
        /// <summary>
        /// PingThread sets the flag and repeats its accept loop while it stays true;
        /// g_pingbuddyname is the peer it connects to through aether_connect.
        /// </summary>
        public static bool g_bPingRunning = false;
        public static string g_pingbuddyname = "";
        /// <summary>
        /// Stays null until the application connects to a port handed out by
        /// StartVCListenFromApplication; VerifyAppVirtualChannel checks both null and
        /// IsChannelValid.
        /// </summary>
        private static ApplicationVirtualChannel appVirtualChannel = null;

        /// <summary>
        /// Filled by InitWebServer. The port and path are copied into every channel built
        /// afterwards, so InitWebServer must run before CreateXmppVirtualChannel and before any
        /// service-side channel is created; otherwise those channels get 0 and an empty path.
        /// </summary>
        private static TalnerelWebServerHelper webserver = null;
        private static int webServerPort = 0;
        private static string webServerPath = "";

        /// <summary>
        /// Target of ServiceXmppHandler; created by CreateXmppVirtualChannel on the service thread.
        /// </summary>
        public static Channel xmppChannel = null;

        /// <summary>
        /// Control-port listener created by CommandServerConnectionThread; StopPocketCloudService
        /// calls StopComm on it to release the blocking AcceptConnection.
        /// </summary>
        private ServiceAppComm serviceCommObj = null;

        // Connection Queue
        public static Queue<NetworkStream> connStreamQueue = new Queue<NetworkStream>();
        public static Hashtable videoBoostMappingTable = new Hashtable();

        /// <summary>
        /// Taken by both Start*VirtualChannel methods, so replacing info[conn_id].stream and
        /// building the channel over it never interleave between two creations.
        /// </summary>
        private static System.Object channelCreationLock = new System.Object();

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// One slot per conn_id. WriteData writes inbound aether bytes to stream, and
        /// ProxyListenThread reads stream and forwards its bytes to aether_send, so the same stream
        /// carries both directions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionInfo
        {
            public int conn_id;
            public Stream stream;
        }

        /// <summary>
        /// CHANNEL_NONE is set when an entry is built; CHANNEL_APPCONNECTED means the session is
        /// proxied to a socket handed out by the application, and CHANNEL_SERVICECONNECTED means it
        /// is handled by a channel object inside the service.
        /// </summary>
        public enum VirtualChannelState
        {
            CHANNEL_NONE = 0,
            CHANNEL_SERVICECONNECTED,
            CHANNEL_APPCONNECTED
        };

        /// <summary>
        /// Value stored in VirtualChannelTable under its connId. vcName and key are kept so that
        /// ReconnectExistingVirtualChannels and ProxyListenThread can rebuild the channel later
        /// with StartVirtualChannelConnection.
        /// </summary>
        public class VirtualChannelInfo
        {
            public int connId;
            public VirtualChannelState channelState;
            public string vcName;
            public string key;

            // Either wysebCommandHandler or vidbstChannel(Channel class) could be present
            public CommandHandlerIntf wysebCommandHandler;
            public Channel wysebChannel;

            public Channel vidbstChannel;
        }


        // Key string is different for each buddy/windows account
        // We key the hashmap entry with connect-id that is unique across login session and store the key along with it
        // Proxy, channel and web server threads add, remove and look up entries: the writers are
        // synchronized, and an enumeration holds SyncRoot.
        public static Hashtable VirtualChannelTable = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Indexed by conn_id. A slot keeps its stream until CloseStream closes it and sets it to
        /// null.
        /// </summary>
        public static SessionInfo[] info = new SessionInfo[MAX_SESSIONS];


        public PocketCloudService()
        {
            InitializeComponent();
        }

        // Start of PocketCloudService.exe: the service control manager (mono-service here) runs it.
        static void Main()
        {
            // ServiceBase.Run blocks and dispatches start and stop requests to OnStart and OnStop.
            ServiceBase.Run(new PocketCloudService());
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once and initialization continues on a background thread, so
            // reading configuration and initializing aether do not hold up the start request.
            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(ServiceInitializationThread);
            Thread newThread = new Thread(threadStart);
            newThread.IsBackground = true;
            newThread.Start();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
           string lpszUsername,
           string lpszDomain,
           string lpszPassword,
           int dwLogonType,
           int dwLogonProvider,
           ref IntPtr phToken);

        /// <summary>
        /// Boxed into Thread.Start for ProxyListenThread. bDisconnectAetherChannel decides whether
        /// the session is torn down or rebuilt inside the service once the local stream ends.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ProxyListenThreadParamT
        {
            public int connId;
            public Boolean bDisconnectAetherChannel;
        }


        public void ServiceInitializationThread(object parameter)
        {
            // Asks for 20000 ms of extra start time while initialization runs.
            try { RequestAdditionalTime(20000); }
            catch (NotImplementedException) { } // mono-service has no start timeout to extend

            StartPocketCloudService();

        }

        public void InitInternalObjects()
        {
            // New event objects on every start, so signals left from a previous run in the same
            // process are dropped.
            g_LoginEvent = new AutoResetEvent(false);
            g_ConnectionEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Registers the event source under the System log the first time it is needed, then writes
        /// an entry with only an event id. Any failure, such as creating a source without
        /// administrator rights, is swallowed so logging never throws into its callers.
        /// </summary>
        public void LogEvent(EventLogEntryType logtype, int eventid)
        {
            try
            {
                const string EventSource = "Talnerel PocketCloud Service";
                const string srclog = "System";

                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, srclog);
                }

                EventLog.WriteEntry(EventSource, srclog, logtype, eventid);
            }
            catch (Exception)
            {
                return;
            }
        }

        public void StartPocketCloudService()
        {
            try
            {
                // Debug setup sits in its own try block, so a failure here does not stop the rest
                // of startup.
                if (TalnerelDebug.InitDebug(CommandInfo.AppType.APPTYPE_SERVICE) > 0)
                {
                    AetherInterface.aether_setdebugcallback(0, AetherInterface._debugproc);
                }
                AetherInterface.LogMessage("Starting PocketCloud Service v2.5.13");
                // Subscribes to network availability changes; the handler may restart the login
                // timer.
                NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            }
            catch (Exception)
            {
            }

            try
            {
                InitInternalObjects();
                bServiceRunning = true; // Service running once again after restart

                AetherInterface.LogMessage("Reading configuration values");
                // Each configuration value falls back to a default when it is missing or empty.
                string talkserver = Utility.GetValueFromConfigFile("TalkServer");
                if (talkserver == null || talkserver.Length == 0)
                {
                    talkserver = "talk.google.com";
                }
                AetherInterface.LogMessage("talkserver=" + talkserver);

                string talkport = Utility.GetValueFromConfigFile("TalkPort");
                if (talkport == null || talkport.Length == 0)
                {
                    talkport = "5222";
                }
                AetherInterface.LogMessage("talkport=" + talkport);

                string login_timeout = Utility.GetValueFromConfigFile("LoginTimeout");
                if (login_timeout == null || login_timeout.Length == 0)
                {
                    login_timeout = "60000";
                }
                
                // As aether doesn't have any call similar to aether_registVncHandler(),
                //  we can't notify the status of listening-port and hence using registry to a read a fixed port
                string talnerelRfbPort = Utility.GetInitialRightVncPort();

                string vncChoiceString = Utility.GetVncChoiceFromConfigFile();


                // int.Parse throws on a non-numeric value. That lands in the outer catch, which
                // writes the PocketCloudInitialization event, and neither worker thread is
                // started.
                g_LoginTimeout = int.Parse(login_timeout);
                AetherInterface.LogMessage("LoginTimeout=" + g_LoginTimeout);

                AetherInterface.LogMessage("StartPocketCloudService : Initializing aether");
                // A nonzero status returns before any thread starts; that path logs a message but
                // writes no event log entry.
                int status = AetherInterface.Init_AetherCommLibEx(talkserver, int.Parse(talkport), int.Parse(talnerelRfbPort), int.Parse(vncChoiceString));
                if (status != 0)
                {
                    AetherInterface.LogMessage("Init_AetherCommLib failed;error=" + status);
                    return;
                }

                // The command listener is started before the service thread. Both are background
                // threads, so neither keeps the process alive after the service ends.
                g_CommandConnThread = new Thread(this.CommandServerConnectionThread);
                g_CommandConnThread.IsBackground = true;
                g_CommandConnThread.Start();

                g_ServiceThread = new Thread(this.ServiceThreadHandler);
                g_ServiceThread.IsBackground = true;
                g_ServiceThread.Start();
            }
            catch (Exception)
            {
                LogEvent(EventLogEntryType.Error, (int)TalnerelPocketCloudStatus.PocketCloudInitialization);
            }
        }


        protected override void OnStop()
        {
            StopPocketCloudService();
            // Runs after the full stop sequence, once aether has been destroyed.
            AetherInterface.aether_stopmemoryleakdetection();
            AetherInterface.LogMessage("Service Stop Complete()");
        }

        /// <summary>
        /// The order matters. The running flag is cleared first so the accept loop exits when
        /// StopComm releases it. The login state is forced off before aether_destroy, then the
        /// application is notified, and only then are the threads aborted, the queued control
        /// streams closed and the web server stopped. Each step has its own try so that one failure
        /// does not skip the rest.
        /// </summary>
        public void StopPocketCloudService()
        {
            bServiceRunning = false;
            AetherInterface.LogMessage("StopPocketCloudService()");


            try
            {
                // FORCE_LOGOFF must be set before destroy, because
                // NetworkChange_NetworkAvailabilityChanged will not restart the login timer in
                // this state.
                AetherInterface.g_LoginState = AetherInterface.LoginStates.FORCE_LOGOFF;
                AetherInterface.DisableXactoPresenceAndRegister(null);

                AetherInterface.LogMessage("Invoking aether_destroy()");
                AetherInterface.aether_destroy(0, 5000);

                AetherInterface.LogMessage("Notifying application");
                g_bUserLoggedIn = 0; // User is no longer logged in
                AetherInterface.NotifyLoginState(AetherInterface.LoginStates.FORCE_LOGOFF);

                AetherInterface.LogMessage("Sending Service Stop notification");

                AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTOP, "");
                serviceCommObj.StopComm();  // This will make AcceptConnection to fall of
            }
            catch (Exception)
            {
                // No harm as we are stopping the service
            }

            AetherInterface.LogMessage("Closing service thread handler");
            // Aborts the listener thread if it is still alive; exceptions are logged inside
            // CloseThreadHandler, and the outer catch covers anything else.
            try { CloseThreadHandler(g_CommandConnThread); g_CommandConnThread = null; }
            catch { } //no harm

            try { CloseThreadHandler(g_ServiceThread); g_ServiceThread = null; }
            catch { } //no harm

            // Holds every accepted control stream, including ones CommandHandlerThread has already
            // closed; the per-stream catch keeps the loop going past those.
            foreach (NetworkStream netStream in connStreamQueue)
            {
                try { netStream.Close(); }
                catch { } //no harm
            }

            try { StopWebServer(); }
            catch { } //no harm
        }

        /// <summary>
        /// Closes a stream and logs any exception instead of throwing it.
        /// </summary>
        public static void CloseStreamHandler(NetworkStream streamhandler)
        {
            try
            {
                streamhandler.Close();
            }
            catch (Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
            }
        }

        /// <summary>
        /// Aborts the thread only if it is non-null and still alive; finished threads and null are
        /// ignored, and exceptions are logged.
        /// </summary>
        public static void CloseThreadHandler(Thread threadhandler)
        {
            try
            {
                if (threadhandler != null)
                {
                    {
                        if (threadhandler.IsAlive)
                        {
                            threadhandler.Abort();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
            }
        }

        /// <summary>
        /// Stops a TcpListener and logs any exception instead of throwing it.
        /// </summary>
        public static void CloseListenerSocket(TcpListener socket)
        {
            try
            {
                socket.Stop();
            }
            catch (Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
            }
        }

        /// <summary>
        /// Acts only when the network becomes available and aether_checkconnectivity returns 0.
        /// Unless the user was forced off, any pending login timer is stopped and a new one is
        /// started with 2 seconds, so only one retry is scheduled.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                AetherInterface.LogMessage("NetworkChanged: available[" + e.IsAvailable + "]");

                if (e.IsAvailable)
                {
                    int connectStatus = AetherInterface.aether_checkconnectivity();
                    if (connectStatus == 0)
                    {
                        AetherInterface.LogMessage("NetworkChanged: No connectivity to google");
                        if (AetherInterface.g_LoginState != AetherInterface.LoginStates.FORCE_LOGOFF)
                        {
                            AetherInterface.LogMessage("NetworkChanged: Stopping any preset Login timer");
                            AetherInterface.StopLoginTimer();

                            AetherInterface.LogMessage("NetworkChanged: Trying to Login as we have network available");
                            AetherInterface.StartLoginTimerWithTime(2 /*2 seconds*/);
                        }
                        else
                        {
                            AetherInterface.LogMessage("NetworkChanged: Login state is FORCE_LOGOFF");
                        }

                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs in with the stored credentials. An empty Username returns without scheduling a
        /// retry, and so does an empty result from Utility.Decrypt of ConnString. Any nonzero
        /// LoginAccount result, whether -2, -1 or a failure status, starts the retry timer. On
        /// success VerifyAppVirtualChannel runs, which tells the application the service started if
        /// it has no valid channel yet.
        /// </summary>
        public static void DoAetherLogin()
        {
            try
            {
                String username = Utility.GetValueFromConfigFile("Username");

                /* There is no need to retry login if username is not provided */
                if (username == null || username.Length == 0)
                {
                    return;
                }

                String encPassword = Utility.GetValueFromConfigFile("ConnString");
                String password = Utility.Decrypt(encPassword);

                if (password == null || password.Length <= 0)
                {
                    AetherInterface.LogMessage("google login: Invalid password length");
                    return;
                }

                int loginStatus = LoginAccount(username, password);
                if (loginStatus != 0)
                {
                    // Login failed; try again after some delay
                    AetherInterface.StartLoginTimer();
                    return;
                }

                VerifyAppVirtualChannel();
            }
            catch (Exception exp)
            {
                AetherInterface.LogMessage("DoAetherLogin: " + exp.Source + ";" + exp.Message);
            }
        }
        /// <summary>
        /// The control port comes from GetFreePortNumber, starting at the ControlPort configuration
        /// value, and is written back so the application can find it. If the listener cannot be set
        /// up, the thread returns and the service has no command channel for the rest of its run.
        /// </summary>
        public void CommandServerConnectionThread(object parameter)
        {
            try
            {
                // Get the port, start listening from there
                int controlPort = Utility.GetFreePortNumber(Utility.GetIntegerConfigValue("ControlPort", 27840));

                AetherInterface.LogMessage("Trying to listen on port " + controlPort + " for commands from app");

                serviceCommObj = new ServiceAppComm();
                if (serviceCommObj.InitServAppCommStream(controlPort) != 0)
                {
                    AetherInterface.LogMessage("FAILED TO ESTABLISH A LISTENING PORT FOR APP COMMANDS. EXITING");
                    return;
                }

                // Store the port in configuration file
                Utility.SetValueToConfigurationFile("ControlPort", controlPort.ToString());

                
// WebServer Invoked from ServiceThreadHandler


                AetherInterface.LogMessage("Sending Service Start notification to application");
                AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTART, "");
                while (bServiceRunning == true)
                {
                    AetherInterface.LogMessage("CommandServerConnectionThread : Listening for connection(commands) from application");
                    // Blocks until the application connects. Each connection is queued for
                    // StopPocketCloudService to close and served by its own CommandHandlerThread,
                    // so several clients can send commands at once.
                    NetworkStream stream = serviceCommObj.AcceptConnection();

                    // Handle the happy fact that service was stopped, as we made AcceptConnection to fall off from stop
                    if (stream != null)
                    {
                        connStreamQueue.Enqueue(stream);
                        ParameterizedThreadStart threadStart = new ParameterizedThreadStart(CommandHandlerThread);
                        Thread newthread = new Thread(threadStart);
                        newthread.IsBackground = true;
                        newthread.Start(stream);
                    }
                }
            }
            catch (Exception e)
            {
                AetherInterface.LogMessage("CommandServerConnectionThread : " + e.Message);
            }
        }

        /// <summary>
        /// The order matters. First the RDP check, then the file-browser status lookup, then the
        /// web server, then the XMPP channel, which needs the web server's port and path. Last, a
        /// login if StartupType is LOGIN_ON_STARTUP, which is also the default when the value is
        /// missing.
        /// </summary>
        public void ServiceThreadHandler(object parameter)
        {
            try
            {
                // Start RDPListener
                StringBuilder osName = new StringBuilder(256);
                if (Utility.IsRdpSupportedinCurrentOS(osName))
                {
                    int rdpport = Utility.GetRDPListeningPort();
                    // If nothing is listening on the RDP port yet, a timer rechecks every 30000
                    // ms; rdpservice_checker_Elapsed stops it once the port answers.
                    if (Utility.TestPortIsListening(rdpport) == false)
                    {
                        // Start a timer to check and inform clients once service is up
                        rdpservice_checker = new System.Timers.Timer();
                        rdpservice_checker.Elapsed += new ElapsedEventHandler(rdpservice_checker_Elapsed);
                        rdpservice_checker.Interval = 30000;
                        rdpservice_checker.Start();
                    }
                }

                // This call is made to fetch the status of file browser access via this laptop
                AetherInterface.GetXactoUsernameFromServer(); // on service restart we need not to log again.

                InitWebServer();

                CreateXmppVirtualChannel();


                // If person is already logged in, we can try google login right away
                int startupType = Utility.GetIntegerConfigValue("StartupType", (int)CommandInfo.PCCStartupSettings.LOGIN_ON_STARTUP);
                if (startupType == (int)CommandInfo.PCCStartupSettings.LOGIN_ON_STARTUP)
                {
                    DoAetherLogin();
                }
            }
            catch (Exception e)
            {
                AetherInterface.LogMessage("ServiceThreadHandler : " + e.Message);
            }
        }

        /// <summary>
        /// If InitWebServer failed and left webserver null, the resulting exception is caught and
        /// logged here.
        /// </summary>
        public void StopWebServer()
        {
            try { webserver.stop_webserver(); }
            catch (Exception e)
            {
                Utility.LogMessage("StopWebServer: " + e.Message);
            }
        }

        /// <summary>
        /// Picks a free port by searching from 27000 and builds the root path with a trailing
        /// separator, so file names can be appended directly. Any failure is swallowed, which can
        /// leave webserver null and the port at 0.
        /// </summary>
        public void InitWebServer()
        {
            try
            {
                // Get a free port where webserver will run
                webServerPort = Utility.GetFreePortNumber(27000);

                // Get the path from where webserver will
                // serve the requested icons
                webServerPath = Utility.GetWebServerRootPath(CommandInfo.AppType.APPTYPE_SERVICE);
                webServerPath = webServerPath + Path.DirectorySeparatorChar;

                webserver = new TalnerelWebServerHelper(SeekVideoBoostDelegate, webServerPort, webServerPath);

                Utility.LogMessage("Starting WebServer : " + webServerPath + ": " + webServerPort);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Expects a uri of the form /streamId/fileN.ext. For example, "/abc/file42.ts" splits on
        /// '/' into "", "abc" and "file42.ts". TrimStart removes every leading 'f', 'i', 'l' or 'e'
        /// character to give "42.ts", and the part before '.' gives a seek of 42. The method always
        /// returns 0; a parse error or a stream id with no matching handler ends in the catch
        /// without seeking.
        /// </summary>
        public int SeekVideoBoostDelegate(string uri)
        {
            // Parse the uri to extract the amount of seek in %
            try
            {
                string[] uriParts = uri.Split(new Char[] { '/' });

                string streamId = uriParts[1];

                string[] fileNameParts = uriParts[2].TrimStart("file".ToCharArray()).Split(new Char[] { '.' });
                int seekValue = int.Parse(fileNameParts[0]);

                // find the channel Object and call Seek
                WysebCommandHandler wysebHandler = null;
                
                // A synchronized Hashtable takes SyncRoot for its writes, so holding it here keeps
                // entries from changing during the enumeration.
                lock (PocketCloudService.VirtualChannelTable.SyncRoot)
                {
                    foreach (DictionaryEntry entry in PocketCloudService.VirtualChannelTable)
                    {
                        VirtualChannelInfo vcInfo = (VirtualChannelInfo)entry.Value;
                        try
                        {
                            if (vcInfo.wysebCommandHandler != null)
                            {
                                if ((vcInfo.wysebCommandHandler as WysebCommandHandler).streamId == streamId)
                                {
                                    wysebHandler = vcInfo.wysebCommandHandler as WysebCommandHandler;
                                    break;
                                }
                            }

                        }
                        catch
                        { }
                    }
                }

                wysebHandler.SeekVideoStream(seekValue);
            }
            catch
            {
            }
            return 0;
        }


        /// <summary>
        /// Sends on aether session 0 and returns its status, or -1 if the call throws; passed to
        /// XmppHttpVirtualChannel as its send delegate.
        /// </summary>
        public static int SendXmppMessage(string addr, string data, int datalength)
        {
            try
            {
                return AetherInterface.aether_sendmessage(0, addr, data, datalength);
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Registered as the aether virtual-channel handler whenever no application channel is
        /// active; routes incoming XMPP data to xmppChannel.
        /// </summary>
        public static void ServiceXmppHandler(string jid, byte[] data, int datalength)
        {
            xmppChannel.CommandHandler(jid, data, datalength);
        }

        /// <summary>
        /// Uses the web server port and path current at call time, so it runs after InitWebServer
        /// in ServiceThreadHandler.
        /// </summary>
        public static void CreateXmppVirtualChannel()
        {
            try
            {
                xmppChannel = new XmppHttpVirtualChannel(ref iconHelper,
                                                         ref accessList,
                                                         SendXmppMessage,
                                                         webServerPath,
                                                         webServerPort);

                Utility.LogMessage("CreateXmppVirtualChannel: Setting Service XMPP Handler");
                AetherInterface.SetVirtualChannelHandler(ServiceXmppHandler);
            }
            catch (Exception e)
            {
                Utility.LogMessage("CreateXmppVirtualChannel: " + e.Message);
            }
        }

        /// <summary>
        /// Handler used while the application channel is active; SwitchServiceCommandHandler puts
        /// ServiceXmppHandler back.
        /// </summary>
        public static void AppXmppHandler(string jid, byte[] data, int datalength)
        {
            ((Channel)appVirtualChannel).CommandHandler(jid, data, datalength);
        }

        /// <summary>
        /// Waits for a single connection on the port StartVCListenFromApplication opened. It wraps
        /// the connection with SwitchServiceCommandHandler as the callback, routes XMPP data to the
        /// application, and then moves existing sessions over with
        /// ReconnectExistingVirtualChannels.
        /// </summary>
        public void AppVirtualChannelSetupThread(object parameter)
        {
            try
            {
                ServiceAppComm servAppObj = (ServiceAppComm)parameter;
                AetherInterface.LogMessage("AppVirtualChannelSetupThread : Waiting for connection from application");
                NetworkStream stream = servAppObj.AcceptConnection();
                AetherInterface.LogMessage("AppVirtualChannelSetupThread : Conenction accepted, creating channel object");
                ApplicationStreamHandler appStreamObj = new ApplicationStreamHandler(
                                                                                     stream,
                                                                                     SwitchServiceCommandHandler);
                appVirtualChannel = new ApplicationVirtualChannel(appStreamObj);

                Utility.LogMessage("CreateXmppVirtualChannel: Setting Application XMPP Handler");
                AetherInterface.SetVirtualChannelHandler(AppXmppHandler);
                ReconnectExistingVirtualChannels();
            }
            catch (Exception e)
            {
                Utility.LogMessage("AppVirtualChannelSetupThread: " + e.Message);
            }
        }

        /// <summary>
        /// Enumerates a clone because StartVirtualChannelConnection writes back into the live table
        /// during the loop. Each session's stream is closed and the channel restarted with
        /// forceservice false, so the application is offered the session first. The per-entry try
        /// keeps one failure from stopping the others.
        /// </summary>
        public static void ReconnectExistingVirtualChannels()
        {
            Utility.LogMessage("ReconnectExistingVirtualChannels: Entry " + VirtualChannelTable.Count);
            Hashtable localClone = (Hashtable)VirtualChannelTable.Clone();
            foreach (DictionaryEntry entry in localClone)
            {
                try
                {
                    VirtualChannelInfo vcInfo = (VirtualChannelInfo)entry.Value;
                    Utility.LogMessage("ReconnectExistingVirtualChannels: " + vcInfo.vcName);

                    /* Old stream can be closed now */
                    CloseStream(vcInfo.connId);

                    StartVirtualChannelConnection(vcInfo.connId, vcInfo.vcName, vcInfo.key, false);
                }
                catch (Exception e)
                {
                    Utility.LogMessage("ReconnectExistingVirtualChannels: " + e.Message);
                }
            }
            Utility.LogMessage("ReconnectExistingVirtualChannels: Exit ");
        }

        /// <summary>
        /// Restores ServiceXmppHandler, so XMPP data goes to the service channel again.
        /// </summary>
        public static void SwitchServiceCommandHandler()
        {
            Utility.LogMessage("SwitchServiceCommandHandler: Setting Service XMPP Handler");
            AetherInterface.SetVirtualChannelHandler(ServiceXmppHandler);
        }

        /// <summary>
        /// Opens a fresh listener on a free port searched from 27840 and returns 0 with the port in
        /// portnumber. A setup thread then waits for the application on that port. On failure it
        /// returns -1 and portnumber stays -1.
        /// </summary>
        public int StartVCListenFromApplication(out int portnumber)
        {
            portnumber = -1;
            try
            {
                int freeport = Utility.GetFreePortNumber(27840);
                AetherInterface.LogMessage("StartVCListenFromApplication : Trying to listen on port: " + freeport);
                ServiceAppComm servAppObj = new ServiceAppComm();
                if (servAppObj.InitServAppCommStream(freeport) != 0)
                {
                    AetherInterface.LogMessage("StartVCListenFromApplication: Connection initalization failed");
                    return -1;
                }
                portnumber = freeport;

                ParameterizedThreadStart threadStart = new ParameterizedThreadStart(AppVirtualChannelSetupThread);

                Thread newthread = new Thread(threadStart);
                newthread.IsBackground = true;
                newthread.Start(servAppObj);

                return 0;
            }
            catch (Exception e)
            {
                AetherInterface.LogMessage("StartVCListenFromApplication: " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 s. Once the RDP port listens, presence is
        /// republished as "online," and the timer is stopped; until then each tick only logs.
        /// </summary>
        private static void rdpservice_checker_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                StringBuilder osName = new StringBuilder(256);
                if (Utility.IsRdpSupportedinCurrentOS(osName))
                {
                    // check that service is listening, send status d to active xacto-presence
                    int rdpport = Utility.GetRDPListeningPort();
                    if (Utility.TestPortIsListening(rdpport) == true)
                    {
                        AetherInterface.LogMessage("RDP Service started. Inform all clients");
                        AetherInterface.aether_updatepresence(0, "online,");

                        // Stop the timer
                        if (rdpservice_checker != null)
                        {
                            rdpservice_checker.Stop();
                        }
                    }
                    else
                    {
                        AetherInterface.LogMessage("RDP Service still not started, will retry after 30 second");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serves one control connection, handling commands until ProcessCommands returns
        /// ERR_APP_COMM_TERMINATE. A -1 from a command that threw does not end the loop. The stream
        /// is closed after the loop in every case, including when an exception escapes.
        /// </summary>
        public void CommandHandlerThread(object parameter)
        {
            NetworkStream stream = null;

            try
            {
                AetherInterface.LogMessage("CommandHandlerThread : Initializing CommandHandlerThread - Waiting for commands");
                stream = (NetworkStream)parameter;

                do
                {
                }
                while (ProcessCommands(stream) != ERR_APP_COMM_TERMINATE);
            }
            catch (Exception e)
            {
                AetherInterface.LogMessage("CommandHandlerThread: " + e.Message);
            }

            try
            {
                AetherInterface.LogMessage("CommandHandlerThread: Thread exiting(ERR_APP_COMM_TERMINATE occured) freeing resources");
                stream.Close();
            }
            catch (Exception e)
            {
                AetherInterface.LogMessage("CommandHandlerThread: " + e.Message);
            }
        }

        /// <summary>
        /// Serializes the response for querying the status
        /// </summary>
        /// <returns>Serialized dataset</returns>
        public static string GetServiceState()
        {
            // Produces XML without a declaration, for example
            // <ServiceState><LoginState>1</LoginState><LoggedUser>name</LoggedUser></ServiceState>,
            // in a fixed 512-byte buffer.
            byte[] readData = new byte[512];
            Stream DataStream = new MemoryStream(readData);
            XmlTextWriter Writer = new XmlTextWriter(DataStream, Encoding.ASCII);

            // Write the beginning of the request  
            Writer.WriteStartElement("ServiceState");

            // Write the login state; whether google login was successful 
            Writer.WriteStartElement("LoginState");
            Writer.WriteValue(g_bUserLoggedIn);
            Writer.WriteEndElement();

            Writer.WriteStartElement("LoggedUser");
            Writer.WriteValue(g_LoggedInUser);
            Writer.WriteEndElement();

            Writer.WriteEndElement();
            Writer.Flush();
            // After Flush, Position equals the number of bytes written, so only that prefix is
            // copied out and the zero bytes left in the 512-byte array are dropped.
            int length = (int)DataStream.Position;
            DataStream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] inData = new byte[length];
            DataStream.Read(inData, 0, length);

            return Encoding.UTF8.GetString(inData);

        }

        /// <summary>
        /// Writes an XML declaration followed by Root with CommandId, Result and Data children.
        /// Text placed in Data, such as the GetServiceState XML, is escaped as element content. It
        /// returns ERR_APP_COMM_TERMINATE if the socket write fails, otherwise 0.
        /// </summary>
        public static int SendResponse(NetworkStream stream, String command_id, int nStatus, String data)
        {
            byte[] readData = new byte[DEF_CMD_SIZE];
            Stream DataStream = new MemoryStream(readData);
            XmlTextWriter Writer = new XmlTextWriter(DataStream, Encoding.ASCII);

            // Write the beginning of the request  
            Writer.WriteStartDocument();
            Writer.WriteStartElement("Root");

            Writer.WriteStartElement("CommandId");
            Writer.WriteValue(command_id);
            Writer.WriteEndElement();

            Writer.WriteStartElement("Result");
            Writer.WriteValue(nStatus.ToString());
            Writer.WriteEndElement();

            Writer.WriteStartElement("Data");
            Writer.WriteValue(data);
            Writer.WriteEndElement();

            Writer.WriteEndElement();
            Writer.WriteEndDocument();

            Writer.Flush();
            DataStream.Seek(0, System.IO.SeekOrigin.Begin);
            try
            {
                byte[] inData = new byte[DEF_CMD_SIZE];
                // A MemoryStream built over an array reports the array's length, so exactly
                // DEF_CMD_SIZE bytes are sent: the XML followed by zero bytes.
                DataStream.Read(inData, 0, (int)DataStream.Length);
                stream.Write(inData, 0, (int)DataStream.Length);
            }
            catch (Exception e)
            {
                Utility.LogMessage(e.Source + ";" + e.Message);
                return ERR_APP_COMM_TERMINATE;
            }

            DataStream.Close();
            return 0;
        }

        /// <summary>
        /// Classifies a failed login. If InternetGetConnectedState reports no connection, the
        /// result is AETHER_LOGIN_NONETWORK. If the TCP connect to the talk server throws,
        /// I_AETHER_LOGIN_RETRY is kept. If both succeed, the result is -1, meaning no network
        /// cause was found. An exception before the first assignment also leaves -1.
        /// </summary>
        public static int GetNetworkStatus()
        {
            int errorStatus = -1;
            try
            {
                AetherInterface.LogMessage("Reading configuration values");
                string talkserver = Utility.GetValueFromConfigFile("TalkServer");
                if (talkserver == null || talkserver.Length == 0)
                {
                    talkserver = "talk.google.com";
                }
                AetherInterface.LogMessage("talkserver=" + talkserver);

                string talkport = Utility.GetValueFromConfigFile("TalkPort");
                if (talkport == null || talkport.Length == 0)
                {
                    talkport = "5222";
                }

                // Check network availability
                errorStatus = (int)AetherLoginState.AETHER_LOGIN_NONETWORK;

                Win32api.InternetConnectionState flags = 0;
                if (Win32api.InternetGetConnectedState(ref flags, 0) == false)
                {
                    return errorStatus;
                }

                // Check if minimum network requirements are in place
                errorStatus = (int)AetherLoginState.I_AETHER_LOGIN_RETRY;

                // Opens and closes a plain TCP connection to the configured talk server and port,
                // only to test reachability.
                TcpClient testClient = new TcpClient(talkserver, int.Parse(talkport));  // Equivalent to telnet talk.google.com 5222
                testClient.Close();
                errorStatus = -1;
            }
            catch (Exception)
            {
            }

            return errorStatus;
        }

        /// <summary>
        /// Always returns false. Because it takes the login lock, a caller waits for any login
        /// already in progress to finish before going on.
        /// </summary>
        public static Boolean IsUserLoginPending(string username)
        {
            lock (g_LoginCritSecion)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns -2 when aether_initialize fails or the wait times out, with g_LoginStatus
        /// updated in both cases; -1 on an exception; otherwise g_LoginStatus as delivered with the
        /// login signal, where 0 is success. For example, if aether_initialize returns -1 with no
        /// network, g_LoginStatus becomes AETHER_LOGIN_NONETWORK and the method returns -2.
        /// </summary>
        public static int LoginAccount(string username, string password)
        {
            int sessionId = 0;

            try
            {
                lock (g_LoginCritSecion)
                {
                    g_LoginEvent.Reset();
                    AetherInterface.g_LoginState = AetherInterface.LoginStates.LOGGINGIN;
                    int status = AetherInterface.aether_initialize(username, password, null, AetherInterface._connproc, AetherInterface._presenceproc, AetherInterface._messageproc, AetherInterface._verifyaccess, out sessionId);
                    if (status != 0)
                    {
                        if (status == -1)
                        {
                            status = GetNetworkStatus();
                        }
                        g_LoginStatus = status;
                        AetherInterface.LogMessage("Login failed;error=" + status);
                        AetherInterface.g_LoginState = AetherInterface.LoginStates.AUTO_LOGOFF;
                        return -2;
                    }

                    // Waits up to g_LoginTimeout while still holding the login lock, so other
                    // logins and IsUserLoginPending block for that whole time.
                    if (g_LoginEvent.WaitOne(g_LoginTimeout, false) == false)
                    {
                        AetherInterface.LogMessage("Login failed;Wait timeout=" + g_LoginTimeout);
                        AetherInterface.g_LoginState = AetherInterface.LoginStates.AUTO_LOGOFF;
                        g_LoginStatus = GetNetworkStatus();
                        return -2;
                    }

                    AetherInterface.LogMessage("Login status received with value - " + g_LoginStatus);
                    if (g_LoginStatus == 0)
                    {
                        g_LoggedInUser = username;
                        g_bUserLoggedIn = 1;

                        // The receive callback is registered only after a successful login, on
                        // session 0.
                        AetherInterface.aether_registerrecvdata(0, 0, AetherInterface._recvproc);
                        AetherInterface.g_LoginState = AetherInterface.LoginStates.LOGEDIN;
                    }
                }
                return g_LoginStatus;
            }
            catch (Exception exception)
            {
                Utility.LogMessage("LoginAccount():" + exception.Source + ";" + exception.Message);
            }

            return -1;
        }

        /// <summary>
        /// Reads one command and parses its elements by name: after each matching start tag, one
        /// more Read moves to the text node whose Value is taken. Unknown elements are ignored, and
        /// a repeated element keeps its last value. Every command block is tested independently
        /// against Command_Id, and an unmatched id still gets a response with status 0 and empty
        /// data.
        /// </summary>
        public int ProcessCommands(NetworkStream stream)
        {
            try
            {
                string data = "";

                Byte[] readData = new Byte[DEF_XMLDATA_SIZE];
                int numBytes;

                try
                {
                    numBytes = stream.Read(readData, 0, DEF_XMLDATA_SIZE);
                    // A read of 0 bytes means the application closed the connection.
                    if (numBytes <= 0)
                    {
                        AetherInterface.LogMessage("ProcessCommands: Received data with 0 bytes");
                        return ERR_APP_COMM_TERMINATE;
                    }
                }
                catch (Exception e)
                {
                    Utility.LogMessage("ProcessCommands: Error in socket; " + e.Source + ";" + e.Message);
                    return ERR_APP_COMM_TERMINATE;
                }

                Stream DataStream = new MemoryStream(readData);
                XmlTextReader ReadData = new XmlTextReader(DataStream);
                // With no resolver, any external resources a document's DTD refers to are not
                // fetched.
                ReadData.XmlResolver = null;

                string Command_Id = "";
                string Username = "";
                string Password = "";
                string Buddyname = "";
                string VNCChoice = "";
                string portnumber = "";
                string vcname = "";
                string startupType = "";
                string fileBrowserEnable = "";
                string folderConfig = "";
                string debugStatus = "";              

                while (ReadData.Read())
                {
                    XmlNodeType nType = ReadData.NodeType;
                    if (nType == XmlNodeType.Element)
                    {
                        if (ReadData.Name.ToString().Equals("CommandId"))
                        {
                            ReadData.Read();
                            Command_Id = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("Username"))
                        {
                            ReadData.Read();
                            Username = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("Password"))
                        {
                            ReadData.Read();
                            Password = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("Buddyname"))
                        {
                            ReadData.Read();
                            Buddyname = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("VncChoice"))
                        {
                            ReadData.Read();
                            VNCChoice = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("PortNumber"))
                        {
                            ReadData.Read();
                            portnumber = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("VCName"))
                        {
                            ReadData.Read();
                            vcname = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("StartupType"))
                        {
                            ReadData.Read();
                            startupType = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("EnableFileBrowser"))
                        {
                            ReadData.Read();
                            fileBrowserEnable = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("folderconfig"))
                        {
                            ReadData.Read();
                            folderConfig = ReadData.Value;
                        }
                        if (ReadData.Name.ToString().Equals("DebugEnable"))
                        {
                            ReadData.Read();
                            debugStatus = ReadData.Value;
                        }
                    }
                }
                DataStream.Close();
                int retStatus = 0;

                // Check if Service State is requested
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_GETSERVICESTATUS).ToString()))
                {
                    data = GetServiceState();
                    retStatus = 0;
                }

                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_UPDATE_PRESENCE).ToString()))
                {
                    Utility.LogMessage("Updating presence");

                    AetherInterface.aether_updatepresence(0, "online,");
                    retStatus = 0;
                }


                // Login if command is of login
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_LOGIN).ToString()))
                {
                    Utility.LogMessage("Command[Login]");
                    if (IsUserLoginPending(Username) == false)
                    {
                        retStatus = LoginAccount(Username, Password);
                    }
                    if (g_LoginStatus == 0)
                    {
                        Utility.SetValueToConfigurationFile("Username", Username);

                        string passkey = Utility.Encrypt(Password);
                        Utility.SetValueToConfigurationFile("ConnString", passkey);
                        retStatus = 0;
                    }
                    retStatus = g_LoginStatus;

                    Utility.LogMessage("Command[Login] - returning with status: " + retStatus);
                }

                // Try virtual channel connetion
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_VCCONNECT).ToString()))
                {
                    Utility.LogMessage("Command[Virtual Channel]");
                    int vcportnumber = 0;
                    if (StartVCListenFromApplication(out vcportnumber) != 0)
                    {
                        retStatus = -1;
                    }
                    retStatus = vcportnumber;

                }

                // Change the service start setting
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_REGISTER_SERVICETYPE).ToString()))
                {
                    retStatus = 0;
                    Utility.SetValueToConfigurationFile("StartupType", startupType);
                    int iservicestart = Int32.Parse(startupType);  // Set/Modify registry entry
                    RemoveApplicationFromStartup();
                    if (iservicestart == (int)CommandInfo.PCCStartupSettings.LOGIN_ON_STARTUP)
                    {
                        if (AddApplicationToStartup() != 0)
                        {
                            retStatus = -1;
                        }
                    }
                }

                // Save the file browser enable settings on the service
                // and start/stop the xacto user presence 
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_SAVEFBENABLESETTINGS).ToString()))
                {
                    retStatus = 0;
                    Utility.SetValueToConfigurationFile("EnableFileBrowser", fileBrowserEnable);
                    try
                    {
                        int filebrowserenable = Int32.Parse(fileBrowserEnable);
                        if (filebrowserenable > 0)
                        {
                            // Enable the xacto user presence registration 
                            Thread restartXactoPresenceThread = new Thread(AetherInterface.RegisterWithXacto);
                            restartXactoPresenceThread.Start();
                        }
                        else
                        {
                            // disable the xacto user presence registration
                            Thread restartXactoPresenceThread = new Thread(AetherInterface.DisableXactoPresenceAndRegister);
                            restartXactoPresenceThread.Start();
                        }
                    }
                    catch (Exception e)
                    {
                        Utility.LogMessage("CMD_SAVEFBENABLESETTINGS : " + e.Message);
                    }
                }

                // Stores DebugEnable as a DWORD under the local machine key, and the response
                // carries that write's result. A positive value starts debug output and registers
                // the aether callback; anything else stops it and clears the callback. A parse
                // failure gives -1.
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_SAVEDEBUGSETTINGS).ToString()))
                {
                    retStatus = 0;
                    try
                    {
                        int debugStatusInt = Int32.Parse(debugStatus);
                        retStatus = Utility.SetDWORDToRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugEnable", debugStatusInt);
                        if (debugStatusInt > 0)
                        {
                            if (TalnerelDebug.InitDebug(CommandInfo.AppType.APPTYPE_SERVICE) > 0) 
                            {
                                AetherInterface.aether_setdebugcallback(0, AetherInterface._debugproc);
                            }
                        }
                        else
                        {
                            TalnerelDebug.StopDebug();
                            AetherInterface.aether_setdebugcallback(0, null);
                        }
                    }
                    catch { retStatus = -1; }
                }

                // If Command Id is port request
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_SETVNCPORT).ToString()))
                {
                    Utility.LogMessage("[+]Command[Set VNC port]");
                    Utility.LogMessage("[+]Received command SetVNC choice- " + VNCChoice.ToString());
                    Utility.LogMessage("[+]Received command SetVNC port- " + portnumber.ToString());
                    Utility.SetValueToConfigurationFile("VncChoice", VNCChoice);
                    // Choice "0" takes the RFB port from the registry and leaves VncPort in the
                    // configuration untouched. Any other choice saves and uses the supplied port.
                    // Both paths republish presence so peers see the change.
                    if (VNCChoice == "0")
                    {
                        int rfbPort = Utility.GetwyseRfbPortFromRegistry();
                        AetherInterface.aether_setvncportEx(rfbPort, Int32.Parse(VNCChoice));
                        AetherInterface.aether_updatepresence(0, "online,");
                        retStatus = 0;
                    }
                    else
                    {
                        Utility.SetValueToConfigurationFile("VncPort", portnumber.ToString());
                        AetherInterface.aether_setvncportEx(Int32.Parse(portnumber), Int32.Parse(VNCChoice));
                        AetherInterface.aether_updatepresence(0, "online,");
                        retStatus = 0;
                    }
                }

                // If Command is destroy
                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_DESTROY).ToString()))
                {
                    Utility.LogMessage("Command[Destroy] Entry");

                    // Resetting here keeps a late login signal from satisfying the next
                    // LoginAccount wait.
                    g_LoginEvent.Reset();

                    g_bUserLoggedIn = 0;
                    g_LoggedInUser = "";

                    // Inform our buddies that we are going off
                    AetherInterface.SendDirectedOffline(null);

                    AetherInterface.g_LoginState = AetherInterface.LoginStates.FORCE_LOGOFF;
                    // Directed offline is sent before the state becomes FORCE_LOGOFF and before
                    // destroy, which here gets 30000 against the 5000 used at service stop.
                    AetherInterface.aether_destroy(0, 30000);

                    Utility.LogMessage("Command[Destroy] Exit");
                    retStatus = 0;
                }


                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_SETNOTIFICATIONPORT).ToString()))
                {
                    AetherInterface.LogMessage("Setting notification port " + portnumber + " in config file");
                    Utility.SetValueToConfigurationFile("NotifyPort", portnumber.ToString());
                    retStatus = 0;
                }

                if (Command_Id.Equals(((int)CommandInfo.COMMAND_ID.CMD_FS_SAVEFOLDERDETAILS).ToString()))
                {
                    AetherInterface.LogMessage("Saving folder details to config file");
                    retStatus = Utility.WriteFolderConfigFile(folderConfig);
                }
                // The SendResponse result becomes CommandHandlerThread's loop control, so a failed
                // write ends that connection.
                return SendResponse(stream, Command_Id, retStatus, data);
            }
            catch (Exception exp)
            {
                Utility.LogMessage(exp.Source + ";" + exp.Message);
                AetherInterface.LogMessage("ProcessCommand exception returning;error=" + exp.Source + exp.ToString());
                // No response is sent on this path, and CommandHandlerThread goes on to read the
                // next command.
                return -1;
            }
        }

        public static void VerifyAppVirtualChannel()
        {
            try
            {
                // The application is notified only when it has no valid channel, which prompts it
                // to reconnect.
                if (appVirtualChannel == null || appVirtualChannel.IsChannelValid() == false)
                {
                    AetherInterface.LogMessage("VerifyAppVirtualChannel : Sending ServiceAppComm.NOTIFY_SERVICESTART to app");
                    AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_SERVICESTART, "");
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Deletes the value from both the native and the Wow6432Node Run keys under the local
        /// machine hive; always returns 0.
        /// </summary>
        public static int RemoveApplicationFromStartup()
        {
            string keyname = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            string keyvalue = "PocketCloud Location";

            Utility.DeleteEntryFromRegistry(Microsoft.Win32.Registry.LocalMachine, keyname, keyvalue);

            string keyname64 = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
            string keyvalue64 = "PocketCloud Location";

            Utility.DeleteEntryFromRegistry(Microsoft.Win32.Registry.LocalMachine, keyname64, keyvalue64);
            return 0;
        }


        /// <summary>
        /// Writes the Run value only in the native view, pointing at the browser executable in the
        /// application directory, and returns the registry write's status.
        /// </summary>
        public static int AddApplicationToStartup()
        {
            string keyname = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            string keyvalue = "PocketCloud Location";
            string path = Utility.GetApplicationPath();
            string device_path = Path.Combine(path, "TalnerelBrowser.exe");
            return Utility.WriteStringValueToRegistry(Microsoft.Win32.Registry.LocalMachine, keyname, keyvalue, device_path);
        }

        /// <summary>
        /// Listens on loopback at port_gen, starting at 3454. For each local client it calls
        /// aether_connect with the current port_gen and then increments it, so the first connect
        /// passes 3454, the next 3455, and so on, while the listener stays on 3454. On success the
        /// client stream is proxied with disconnect set; otherwise the client and listener are
        /// closed and the thread ends.
        /// </summary>
        public static void PingThread(object parameter)
        {
            Utility.LogMessage("Ping Thread started");
            int port_gen = 3454;
            g_bPingRunning = true; // Service running once again after restart
            TcpListener tcplistener = new TcpListener(IPAddress.Parse("127.0.0.1"), port_gen);
            tcplistener.Start();

            do
            {
                TcpClient vncclient = tcplistener.AcceptTcpClient();
                int connid = 0;
                AetherInterface.aether_connect(0, g_pingbuddyname, out connid, port_gen++, "WPC Test Client", false, false, IntPtr.Zero);

                g_ConnectionEvent.WaitOne(20000, false); // On Service start this event is already set
                // The wait result is not checked; the branch depends only on whatever
                // g_ConnectStatus holds after at most 20000 ms.
                if (g_ConnectStatus == 0)
                {
                    Utility.LogMessage("PeerThread: aether_connect() success.");
                    info[connid].stream = vncclient.GetStream();

                    Thread newthread = new Thread(ProxyListenThread);
                    newthread.IsBackground = true;
                    ProxyListenThreadParamT param = new ProxyListenThreadParamT() { connId = connid, bDisconnectAetherChannel = true };
                    newthread.Start(param);
                }
                else
                {
                    Utility.LogMessage("PeerThread: aether_connect() failed.");
                    vncclient.Close();
                    tcplistener.Stop();
                    return;
                }
            }
            while (g_bPingRunning == true);
        }

        /// <summary>
        /// Under channelCreationLock, it replaces the slot's stream with a 1 MB
        /// CircularBufferStream and builds a stream channel over it. It then creates a command
        /// handler with the key and web server settings, attaches it through a message handler, and
        /// starts the channel server. Returns 0, or -1 after logging an exception.
        /// </summary>
        public static int StartServiceWysebVirtualChannel(int conn_id, ref VirtualChannelInfo vinfo, string vc_name, string key)
        {
            try
            {
                lock (channelCreationLock)
                {
                    Utility.LogMessage("StartServiceWysebVirtualChannel: " + conn_id);
                    info[conn_id].stream = new CircularBufferStream(DEF_INPUT_SIZE);

                    // Create an aether to ginger stream channel
                    vinfo.wysebChannel = new WysebStreamChannel(conn_id, info[conn_id].stream);

                    // Create a new talnerelB command handler with the channel
                    vinfo.wysebCommandHandler = new WysebCommandHandler(vinfo.wysebChannel, ref iconHelper, ref accessList, key, webServerPath, webServerPort, CommandInfo.AppType.APPTYPE_SERVICE);

                    // Set the message handler for the ginger stream; message handler will call commandscan
                    WysebMessageHandler messageHandler = new WysebMessageHandler();
                    messageHandler.handler = vinfo.wysebCommandHandler;
                    vinfo.wysebChannel.ChangeMessageHandler(messageHandler);
                    vinfo.wysebChannel.InitializeServer(vc_name, 0, 0);
                }
                return 0;
            }
            catch (Exception exp)
            {
                Utility.LogMessage("StartServiceWysebVirtualChannel: Failed with exception " + exp.Message);
            }
            return -1;
        }

        /// <summary>
        /// Same as the WYSEB case but with a VidbstStreamChannel; the slot field is passed by ref
        /// and the web server port goes to InitializeServer. Returns 0, or -1 after logging an
        /// exception.
        /// </summary>
        public static int StartServiceVidbstVirtualChannel(int conn_id, ref VirtualChannelInfo vinfo, string vc_name)
        {
            try
            {
                lock (channelCreationLock)
                {
                    Utility.LogMessage("StartServiceVidbstVirtualChannel: " + conn_id);
                    info[conn_id].stream = new CircularBufferStream(DEF_INPUT_SIZE);

                    // Create an aether to ginger stream channel
                    vinfo.vidbstChannel = new VidbstStreamChannel(ref info[conn_id].stream, conn_id, null);
                    vinfo.vidbstChannel.InitializeServer(vc_name, 0, webServerPort);

                }
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("StartServiceVidbstVirtualChannel: Failed with exception " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Puts the given stream into the slot and starts ProxyListenThread over it. The disconnect
        /// flag decides whether the session is torn down or rebuilt in the service when that stream
        /// ends. Returns 0, or -1 if the thread could not start.
        /// </summary>
        public static int StartVirtualChannelProxy(int conn_id, NetworkStream stream, Boolean disconnect)
        {
            try
            {
                info[conn_id].stream = stream;
                Thread newthread = new Thread(ProxyListenThread);
                newthread.IsBackground = true;

                ProxyListenThreadParamT param = new ProxyListenThreadParamT() { connId = conn_id, bDisconnectAetherChannel = disconnect };

                newthread.Start(param);
                return 0;
            }
            catch (Exception e)
            {
                Utility.LogMessage("StartVirtualChannelProxy: Failed with exception " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Inserts or replaces the entry for connid, so calling it again for the same connection
        /// just updates the stored state.
        /// </summary>
        public static void AddVirtualChannelToHashMap(int connid, VirtualChannelInfo vinfo)
        {
            try
            {
                Utility.LogMessage("AddVirtualChannelToHashMap: " + vinfo.vcName + ", " + vinfo.channelState + ", " + vinfo.connId);
                if (VirtualChannelTable.ContainsKey(connid))
                {
                    VirtualChannelTable[connid] = vinfo;
                }
                else
                {
                    VirtualChannelTable.Add(connid, vinfo);
                }
                
            }
            catch (Exception e)
            {
                Utility.LogMessage("AddVirtualChannelToHashMap: Failed with exception " + e.Message);
            }
        }

        /// <summary>
        /// Chooses where a session runs. For "WYSEB" or "VIDBST" with forceservice false, the
        /// application is offered the session first; if it returns a stream, the session is proxied
        /// there as CHANNEL_APPCONNECTED. Otherwise, or when forced, a channel is built inside the
        /// service as CHANNEL_SERVICECONNECTED. Any other name, or a failed build, only logs an
        /// error and adds no entry.
        /// </summary>
        public static void StartVirtualChannelConnection(int conn_id, string vc_name, string key, Boolean forceservice)
        {
            AetherInterface.LogMessage("StartVirtualChannelConnection Invoked: " + vc_name + " : " + conn_id);
            // Records the id in its slot before either path replaces the slot's stream.
            info[conn_id].conn_id = conn_id;

            VirtualChannelInfo vinfo = new VirtualChannelInfo();
            vinfo.connId = conn_id;
            vinfo.vcName = vc_name;
            vinfo.key = key;
            vinfo.channelState = VirtualChannelState.CHANNEL_NONE;

            if (vc_name.Equals("WYSEB"))
            {
                if (forceservice == false)
                {
                    // Try to notify application if its running right now
                    NetworkStream appstream = AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_VIRTUAL_CHANNEL, vc_name);
                    if (appstream != null)
                    {
                        // Start PocketCloudService virtual channel
                        int status = StartVirtualChannelProxy(conn_id, appstream, false);
                        if (status == 0)
                        {
                            // Update hashmap entry about whether session is inside application
                            vinfo.channelState = VirtualChannelState.CHANNEL_APPCONNECTED;
                            AddVirtualChannelToHashMap(conn_id, vinfo);

                            // Do nothing else in this case
                            return;
                        }
                    }
                }

                // Start TalnerelBrowser virtual channel
                if (StartServiceWysebVirtualChannel(conn_id, ref vinfo, vc_name, key) == 0)
                {
                    // Update hashmap entry about whether session is inside service
                    vinfo.channelState = VirtualChannelState.CHANNEL_SERVICECONNECTED;
                    AddVirtualChannelToHashMap(conn_id, vinfo);
                    return;
                }
            }
            else if (vc_name.Equals("VIDBST"))
            {
                if (forceservice == false)
                {
                    // Try to notify application if its running right now
                    NetworkStream appstream = AetherInterface.NotifyApplication(ServiceAppComm.NOTIFY_VIRTUAL_CHANNEL, vc_name);
                    if (appstream != null)
                    {
                        // Start PocketCloudService virtual channel
                        int status = StartVirtualChannelProxy(conn_id, appstream, false);
                        if (status == 0)
                        {
                            // Update hashmap entry about whether session is inside application
                            vinfo.channelState = VirtualChannelState.CHANNEL_APPCONNECTED;
                            AddVirtualChannelToHashMap(conn_id, vinfo);

                            // Do nothing else in this case
                            return;
                        }
                    }
                }

                // Start VidbST virtual channel
                if (StartServiceVidbstVirtualChannel(conn_id, ref vinfo, vc_name) == 0)
                {
                    // Update hashmap entry about whether session is inside service
                    vinfo.channelState = VirtualChannelState.CHANNEL_SERVICECONNECTED;
                    AddVirtualChannelToHashMap(conn_id, vinfo);
                    return;
                }
            }

            Utility.LogMessage("CriticalError: Virtual channel cannot be created: " + vc_name);
        }

        /// <summary>
        /// Connects to the local service on port_num and proxies it with disconnect set, so the
        /// session ends when that socket closes. If nothing is listening, it logs and returns
        /// without a session.
        /// </summary>
        public static void StartListenThread(int conn_id, int port_num)
        {
            try
            {
                TcpClient vncclient = new TcpClient("localhost", port_num);  // Connect to VNC
                StartVirtualChannelProxy(conn_id, vncclient.GetStream(), true);
            }
            catch (Exception exp)
            {
                Utility.LogMessage(exp.Source + ";" + exp.Message);
                Utility.LogMessage("VNC/RDP is not listening on port=" + port_num.ToString() + "; exiting the session");
            }
        }

        /// <summary>
        /// Closing under g_WriteCritSecion keeps it from overlapping EndWrite. Nulling the slot
        /// makes later calls for the same id do nothing. Closing also ends a ProxyListenThread
        /// blocked reading that stream.
        /// </summary>
        public static void CloseStream(int connid)
        {
            lock (g_WriteCritSecion)
            {
                try
                {
                    if (info[connid].stream != null)
                    {
                        info[connid].stream.Close();
                        info[connid].stream = null;
                    }
                }
                catch (Exception exp)
                {
                    Utility.LogMessage(exp.Source + ";" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Removes the first entry with this connId while holding SyncRoot, then closes the slot's
        /// stream. aether_disconnect runs on its own background thread so the caller, often
        /// ProxyListenThread, does not wait on it.
        /// </summary>
        public static void RemoveVirtualChannelEntry(int conn_id)
        {
            AetherInterface.LogMessage("RemoveVirtualChannelEntry Invoked; conn_id " + conn_id);
            lock (VirtualChannelTable.SyncRoot)
            {
                foreach (DictionaryEntry entry in VirtualChannelTable)
                {
                    VirtualChannelInfo vcInfo = (VirtualChannelInfo) entry.Value;
                    if (vcInfo.connId == conn_id)
                    {
                        VirtualChannelTable.Remove(entry.Key);
                        // Breaking right after Remove matters, because continuing to enumerate a
                        // Hashtable after changing it throws InvalidOperationException.
                        break;
                    }
                }
            }

            // Close the existing dummy stream; this will lead to initiation of a new thread
            CloseStream(conn_id);

            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(DiconnectSession);
            Thread disconnectthread = new Thread(threadStart);
            disconnectthread.IsBackground = true;

            // Start a thread and Aether_disconnect that corresponding connection
            disconnectthread.Start(conn_id);
        }

        /// <summary>
        /// The boxed conn_id is unboxed and disconnected on session 0; exceptions are ignored.
        /// </summary>
        public static void DiconnectSession(object parameter)
        {
            try
            {
                int connid = (int)parameter;
                AetherInterface.aether_disconnect(0, connid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the slot's stream in chunks of up to DEF_INPUT_SIZE and sends each chunk to
        /// aether. The loop ends when a read returns 0 or throws, for example after CloseStream. A
        /// failed aether_send forces teardown. Afterwards, teardown removes the entry and
        /// disconnects; otherwise the session is rebuilt inside the service with forceservice true.
        /// </summary>
        public static void ProxyListenThread(object parameter)
        {
            Boolean bDisconnect = false;

            ProxyListenThreadParamT param = (ProxyListenThreadParamT)parameter;

            int connid = param.connId;
            bDisconnect = param.bDisconnectAetherChannel;

            AetherInterface.LogMessage("ProxyListenThread invoked with conn_id = " + connid);
            // Checked once before the loop; an unreadable stream goes straight to the teardown or
            // rebuild step.
            if (info[connid].stream.CanRead == true)
            {
                try
                {
                    int bytes = 0;
                    Byte[] readData = new Byte[DEF_INPUT_SIZE];

                    do
                    {
                        bytes = info[connid].stream.Read(readData, 0, DEF_INPUT_SIZE);
                        if (bytes > 0)
                        {
                            if (AetherInterface.aether_send(0, connid, readData, bytes) != 0)
                            {
                                bDisconnect = true;
                                break;
                            }
                        }
                    } while (bytes > 0);
                }
                catch (Exception exp)
                {
                    AetherInterface.LogMessage("ProxyListenThread exception returning;error=" + exp.Source + exp.ToString());
                }
            }
            else
            {
                AetherInterface.LogMessage("ProxyListenThread: Error - g_networkStream cannot read");
            }

            if (bDisconnect == true)
            {
                AetherInterface.LogMessage("ProxyListenThread: aether_disconnect " + connid);
                try
                {
                    RemoveVirtualChannelEntry(connid);
                }
                catch { }
            }
            else
            {
                try
                {
                    AetherInterface.LogMessage("ProxyListenThread: StartVirtualChannelConnection " + connid);
                    CloseStream(connid); // the application's socket, before the channel gets a new stream
                    VirtualChannelInfo vinfo = (VirtualChannelInfo)VirtualChannelTable[connid];
                    StartVirtualChannelConnection(connid, vinfo.vcName, vinfo.key, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Finishes a BeginWrite started by WriteData. AsyncState holds the stream captured at
        /// BeginWrite time, so EndWrite targets that stream even if the slot has since been
        /// replaced. If the lock is not acquired within 5000 ms, EndWrite is not called.
        /// </summary>
        public static void AetherAsyncWriteCallBack(IAsyncResult ar)
        {
            if (Monitor.TryEnter(g_WriteCritSecion, 5000))
            {
                try
                {
                    Stream networkStream = (Stream)ar.AsyncState;
                    networkStream.EndWrite(ar);
                }
                catch (Exception)
                {
                }
                finally { Monitor.Exit(g_WriteCritSecion); }
            }
        }


        /// <summary>
        /// Starts an asynchronous write of inbound aether data into the slot's stream, completed by
        /// AetherAsyncWriteCallBack. A null or closed stream throws here, and the exception is
        /// logged.
        /// </summary>
        public static void WriteData(int conn_id, byte[] buffer, int datalength)
        {
            try
            {
                info[conn_id].stream.BeginWrite(buffer, 0, datalength, AetherAsyncWriteCallBack, info[conn_id].stream);
            }
            catch (Exception exp)
            {
                AetherInterface.LogMessage(exp.Message);
            }
        }

        public static void LaunchVCTestApp()
        {
            // Process.Start throws when the executable is not present, and nothing in this method
            // catches it.
            System.Diagnostics.Process.Start(@"C:\Project\PocketCloud\ServerSideCode\sandbox\devuser\connectme_branch\VCTestClientApp\VCTestClientApp.exe");
        }


        public static void LaunchMstsc()
        {
            // Starts the Remote Desktop client against a fixed loopback port.
            System.Diagnostics.Process.Start(@"C:\windows\system32\mstsc.exe", " /v:127.0.0.1:" + 27839.ToString());
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components only on an explicit dispose, then lets ServiceBase
            // release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "PocketCloudService";
        }

        #endregion
    }
}
