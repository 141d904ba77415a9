/*
 * Drives the running service only through its control port, the peer connection and the
 * companion's /records page. Each test checks what a command stores in PocketCloudConfig.txt,
 * sends to the peer or reports to the companion. Several tests begin with SignIn and Peer.Clear,
 * so later Next calls see only frames the test itself caused. The service and its sign-in state
 * are shared, so each test first sets up the state it needs rather than relying on test order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PocketCloud.Tests
{
    /// <summary>The service, its control port, sign-in and companion registration.</summary>
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Numeric ids of the control protocol, sent as the CommandId element.
        /// </summary>
        const int LOGIN = 1, DESTROY = 3, GETSERVICESTATUS = 4, VCCONNECT = 5, SETVNCPORT = 6, REGISTER_SERVICETYPE = 7,
            SETNOTIFICATIONPORT = 8, FS_SAVEFOLDERDETAILS = 9, SAVEFBENABLESETTINGS = 10, SAVEDEBUGSETTINGS = 11, UPDATE_PRESENCE = 12;
        readonly ServiceFixture svc;

        public ServiceTests(ServiceFixture svc)
        {
            this.svc = svc;
        }

        string State()
        {
            // Data holds the status as XML text, so tests check it with string Contains, e.g.
            // "<LoginState>1</LoginState>".
            return svc.Control(GETSERVICESTATUS).Element("Data").Value;
        }

        /// <summary>
        /// Polls every 200 ms until the deadline, then checks once more, so a condition met right
        /// at the end still counts.
        /// </summary>
        static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return condition();
        }

        int CompanionCount(int cmdId)
        {
            // Counts records by splitting on the exact text "\"cmdId\": " plus the id: n
            // occurrences give n+1 pieces. The spacing must match the companion's JSON output.
            return svc.CompanionRecords().Split(new[] { "\"cmdId\": " + cmdId }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void SignInStoresTheAccountRegistersAndSignOutUnregisters()
        {
            svc.Peer.Clear();
            // Signing out first makes the login below start from LoginState 0, whatever an earlier
            // test left.
            svc.Control(DESTROY);
            Assert.Contains("<LoginState>0</LoginState>", State());
            // Companion records pile up over the whole run, so counts taken now are compared with
            // later counts rather than with fixed numbers.
            int registers = CompanionCount(4104), unregisters = CompanionCount(4105);

            Assert.Equal(0, svc.Result(svc.Control(LOGIN, "Username", ServiceFixture.Account, "Password", ServiceFixture.Password)));
            Assert.Contains("<LoginState>1</LoginState><LoggedUser>anna@gmail.com</LoggedUser>", State());
            Assert.Equal(ServiceFixture.Account, svc.ConfigValue("Username"));
            // The stored connection string must be present and must differ from the plain
            // password.
            string stored = svc.ConfigValue("ConnString");
            Assert.False(string.IsNullOrEmpty(stored));
            Assert.NotEqual(ServiceFixture.Password, stored);
            Assert.True(Eventually(() => CompanionCount(4104) > registers));
            // A null character separates the two parts of the directed presence text.
            Assert.Equal("companion@chat.example\0online", svc.Peer.Next(Peer.SVC_DIRECTED_PRESENCE).Text);

            Assert.Equal(0, svc.Result(svc.Control(DESTROY)));
            Assert.Contains("<LoginState>0</LoginState>", State());
            Assert.NotNull(svc.Peer.Next(Peer.SVC_LOGOUT));
            Assert.Equal("companion@chat.example", svc.Peer.Next(Peer.SVC_DIRECTED_OFFLINE).Text);
            Assert.True(Eventually(() => CompanionCount(4105) > unregisters));
        }

        [Fact]
        public void WrongPasswordIsRejectedAndTheStoredAccountSignsInAgainOnTheTimer()
        {
            svc.SignIn();
            // After sign-out, a wrong password answers Result 2 and leaves LoginState 0. The
            // account stored by the earlier sign-in then logs in again by itself within 25
            // seconds.
            svc.Control(DESTROY);
            Assert.Equal(2, svc.Result(svc.Control(LOGIN, "Username", ServiceFixture.Account, "Password", "wrong")));
            Assert.Contains("<LoginState>0</LoginState>", State());
            Assert.True(Eventually(() => State().Contains("<LoginState>1</LoginState>"), 25));
        }

        [Fact]
        public void RestartSignsInByItselfAndStopSignsOut()
        {
            svc.SignIn();
            Peer peer = svc.Peer;
            peer.Clear();
            // Stop sends SIGTERM, and the service's stop path must send a logout frame to the peer
            // within 5 seconds.
            svc.Stop();
            Assert.NotNull(peer.Next(Peer.SVC_LOGOUT, 5000));
            svc.Start();
            // The restarted service keeps the control port the fixture wrote into its config.
            Assert.Equal(svc.ControlPort.ToString(), svc.ConfigValue("ControlPort"));
            // Reconnects the peer, since the old connection may have closed with the service.
            svc.Peer.ToString();
            Assert.True(Eventually(() => State().Contains("<LoginState>1</LoginState>")));
        }

        [Fact]
        public void UpdatePresenceReachesThePeer()
        {
            svc.SignIn();
            svc.Peer.Clear();
            Assert.Equal(0, svc.Result(svc.Control(UPDATE_PRESENCE)));
            Assert.Equal("online,", svc.Peer.Next(Peer.SVC_PRESENCE).Text);
        }

        [Fact]
        public void SetVncPortStoresItAndAnnouncesPresence()
        {
            svc.SignIn();
            svc.Peer.Clear();
            // VncChoice and PortNumber are stored under VncChoice and VncPort, and a presence
            // update follows.
            Assert.Equal(0, svc.Result(svc.Control(SETVNCPORT, "VncChoice", "1", "PortNumber", "5901")));
            Assert.Equal("1", svc.ConfigValue("VncChoice"));
            Assert.Equal("5901", svc.ConfigValue("VncPort"));
            Assert.Equal("online,", svc.Peer.Next(Peer.SVC_PRESENCE).Text);
        }

        [Fact]
        public void SetNotificationPortStoresIt()
        {
            Assert.Equal(0, svc.Result(svc.Control(SETNOTIFICATIONPORT, "PortNumber", "28123")));
            Assert.Equal("28123", svc.ConfigValue("NotifyPort"));
        }

        [Fact]
        public void SaveFolderDetailsWritesTheFolderList()
        {
            string json = "[{\"enable\":1,\"folderpath\":\"/tmp\",\"id\":\"Normal\"}]";
            Assert.Equal(0, svc.Result(svc.Control(FS_SAVEFOLDERDETAILS, "folderconfig", json)));
            // The folder JSON must be written to FolderListConfig.txt unchanged.
            Assert.Equal(json, File.ReadAllText(Path.Combine(svc.Dir, "FolderListConfig.txt")));
        }

        [Fact]
        public void RegisterServiceTypeSetsTheStartupTypeAndTheRunKey()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            Assert.Equal(0, svc.Result(svc.Control(REGISTER_SERVICETYPE, "StartupType", "0")));
            Assert.Equal("0", svc.ConfigValue("StartupType"));
            // StartupType 0 must remove the Run entry, and 1 must add it with a path ending in the
            // browser executable.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(run))
                Assert.Null(key.GetValue("PocketCloud Location"));

            Assert.Equal(0, svc.Result(svc.Control(REGISTER_SERVICETYPE, "StartupType", "1")));
            Assert.Equal("1", svc.ConfigValue("StartupType"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(run))
                Assert.EndsWith("TalnerelBrowser.exe", (string)key.GetValue("PocketCloud Location"));
        }

        [Fact]
        public void DisablingTheFileBrowserUnregistersAndEnablingRegisters()
        {
            svc.SignIn();
            svc.Peer.Clear();
            int registers = CompanionCount(4104), unregisters = CompanionCount(4105);
            Assert.Equal(0, svc.Result(svc.Control(SAVEFBENABLESETTINGS, "EnableFileBrowser", "0")));
            Assert.Equal("0", svc.ConfigValue("EnableFileBrowser"));
            Assert.True(Eventually(() => CompanionCount(4105) > unregisters));
            Assert.Equal("companion@chat.example", svc.Peer.Next(Peer.SVC_DIRECTED_OFFLINE).Text);

            Assert.Equal(0, svc.Result(svc.Control(SAVEFBENABLESETTINGS, "EnableFileBrowser", "1")));
            Assert.True(Eventually(() => CompanionCount(4104) > registers));
            Assert.NotNull(svc.Peer.Next(Peer.SVC_DIRECTED_PRESENCE));
        }

        [Fact]
        public void DebugSettingsTurnTheServiceLogOnAndOff()
        {
            string log = Path.Combine(Path.GetTempPath(), "TalnerelPocketCloudServiceLog.txt");
            // The log path is set in the registry before debugging is switched on. The old file is
            // deleted so only new writes count.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Talnerel\PocketCloud Windows Companion"))
                key.SetValue("DebugServiceFile", log);
            File.Delete(log);
            Assert.Equal(0, svc.Result(svc.Control(SAVEDEBUGSETTINGS, "DebugEnable", "1")));
            svc.Control(UPDATE_PRESENCE);
            Assert.True(Eventually(() => File.Exists(log) && File.ReadAllText(log).Contains("Updating presence"), 5));

            Assert.Equal(0, svc.Result(svc.Control(SAVEDEBUGSETTINGS, "DebugEnable", "0")));
            // After DebugEnable 0, the log length must stay the same through another presence
            // update and half a second of waiting.
            long length = new FileInfo(log).Length;
            svc.Control(UPDATE_PRESENCE);
            Thread.Sleep(500);
            Assert.Equal(length, new FileInfo(log).Length);
        }

        [Fact]
        public void VcConnectReturnsAPortTheProgramCanConnectTo()
        {
            // The Result of VCCONNECT is a port number, not a status code.
            int port = svc.Result(svc.Control(VCCONNECT));
            Assert.True(port > 0);
            using (TcpClient program = new TcpClient("127.0.0.1", port))
                Assert.True(program.Connected);
        }

        [Fact]
        public void DirectConnectionProxiesBytesToALocalPort()
        {
            svc.SignIn();
            TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            // Background echo server: it writes back whatever it reads until the client closes.
            new Thread(() =>
            {
                using (TcpClient client = echo.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[1024];
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        stream.Write(buffer, 0, n);
                }
            }) { IsBackground = true }.Start();

            Peer peer = svc.Peer;
            // CONNECT_PORT on connection 40 carries the target port as BitConverter bytes. The
            // pause gives the service time to open the local connection before data arrives.
            peer.Send(Peer.CONNECT_PORT, 40, BitConverter.GetBytes(((IPEndPoint)echo.LocalEndpoint).Port));
            Thread.Sleep(500);
            peer.Send(Peer.DATA, 40, Encoding.ASCII.GetBytes("hello over the peer"));
            // The echoed bytes come back as DATA frames on connection 40; 19 is the length of
            // "hello over the peer".
            Assert.Equal("hello over the peer", Encoding.ASCII.GetString(new Channel(peer, 40).TakeBytes(19)));
            echo.Stop();
        }
    }
}
