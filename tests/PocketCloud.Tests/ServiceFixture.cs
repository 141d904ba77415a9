using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PocketCloud.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// The real PocketCloudService.exe under mono-service, run from a private copy of bin/ with a
    /// configuration on free loopback ports, beside the companion web service stand-in.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Account = "anna@gmail.com";
        public const string Password = "secret";
        public static readonly string Top = FindTop();
        public readonly string Dir;
        public readonly int TalkPort = FreePort(), CompanionPort = FreePort();
        public int ControlPort;
        Process service, companion;
        Peer peer;

        public ServiceFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "pc-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(Path.Combine(Top, "bin")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(Top, "stubs", "AetherCommLib", "AetherAccounts.txt"), Path.Combine(Dir, "AetherAccounts.txt"), true);
            WriteConfig(Dir, FreePort());
            Run("mono", Quote(Path.Combine(Top, "bin", "RegistrySetup.exe")) + " " + Quote(Path.Combine(Top, "stubs", "Registry"))).WaitForExit();
            companion = Run("python3", Quote(Path.Combine(Top, "stubs", "Companion", "companion.py")) + " 127.0.0.1 " + CompanionPort);
            Start();
        }

        /// <summary>Writes PocketCloudConfig.txt of a folder: every server and port on 127.0.0.1.</summary>
        public void WriteConfig(string dir, int controlPort)
        {
            File.WriteAllText(Path.Combine(dir, "PocketCloudConfig.txt"),
                "{\"TalkServer\":\"127.0.0.1\",\"TalkPort\":\"" + TalkPort + "\",\"ControlPort\":\"" + controlPort
                + "\",\"NotifyPort\":\"" + FreePort() + "\",\"LoginTimeout\":\"15000\",\"StartupType\":\"1\",\"EnableFileBrowser\":\"1\""
                + ",\"TalnerelWebUrl\":\"http://127.0.0.1:" + CompanionPort + "/configuration\"}");
        }

        public string ConfigValue(string key)
        {
            string text = File.ReadAllText(Path.Combine(Dir, "PocketCloudConfig.txt"));
            var data = LitJson.JsonMapper.ToObject(text);
            return data.Keys.Contains(key) && data[key] != null ? data[key].ToString() : null;
        }

        /// <summary>Starts the service and waits until its control port answers.</summary>
        public void Start()
        {
            File.Delete(Path.Combine(Dir, "service.lock"));
            service = Run("mono-service", Dir, "--no-daemon -l:" + Quote(Path.Combine(Dir, "service.lock")) + " -d:" + Quote(Dir) + " "
                + Quote(Path.Combine(Dir, "PocketCloudService.exe")));
            ControlPort = int.Parse(ConfigValue("ControlPort"));
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    if (Control(4).Element("Result") != null)
                        return;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
            Stop();
            throw new Exception("the service did not answer on its control port");
        }

        /// <summary>Stops the service as the service control manager would (OnStop).</summary>
        public void Stop()
        {
            if (service == null || service.HasExited)
                return;
            Run("kill", "-TERM " + service.Id).WaitForExit();
            if (!service.WaitForExit(15000))
                service.Kill();
            service = null;
        }

        public bool Running { get { return service != null && !service.HasExited; } }

        /// <summary>One control-port command, XML as the user-session program sends it; returns Root of the reply.</summary>
        public XElement Control(int commandId, params string[] fields)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", ControlPort))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 30000;
                XElement root = new XElement("Root", new XElement("CommandId", commandId));
                for (int i = 0; i + 1 < fields.Length; i += 2)
                    root.Add(new XElement(fields[i], fields[i + 1]));
                byte[] request = Encoding.UTF8.GetBytes(root.ToString());
                stream.Write(request, 0, request.Length);
                byte[] buffer = new byte[65536];
                int length = 0, n;
                while ((n = stream.Read(buffer, length, buffer.Length - length)) > 0)
                {
                    length += n;
                    string text = Encoding.ASCII.GetString(buffer, 0, length);
                    int end = text.IndexOf("</Root>");
                    if (end >= 0)
                        return XDocument.Parse(text.Substring(0, end + 7)).Root;
                }
                throw new IOException("no reply");
            }
        }

        public int Result(XElement reply)
        {
            return int.Parse(reply.Element("Result").Value);
        }

        /// <summary>The peer of the AetherCommLib stand-in (the phone / chat network side).</summary>
        public Peer Peer
        {
            get
            {
                if (peer == null || !peer.Connected)
                {
                    peer = new Peer(TalkPort);
                    Thread.Sleep(200);
                }
                return peer;
            }
        }

        /// <summary>Signs the service in with the listed account unless it is signed in already.</summary>
        public void SignIn()
        {
            Peer.ToString();
            string state = Control(4).Element("Data").Value;
            if (!state.Contains("<LoginState>1</LoginState>"))
                Assert.Equal(0, Result(Control(1, "Username", Account, "Password", Password)));
        }

        /// <summary>Makes these folders the ones the phone may use (FS_SAVEFOLDERDETAILS).</summary>
        public void ConfigureFolders(params string[] folders)
        {
            string json = "[" + string.Join(",", folders.Select((f, i) => "{\"enable\":1,\"folderpath\":\"" + f.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                + ",\"id\":\"Normal\"}")) + "]";
            Assert.Equal(0, Result(Control(9, "folderconfig", json)));
        }

        /// <summary>A new folder under the service's folder, for one test's files.</summary>
        public string NewFolder(string name)
        {
            string path = Path.Combine(Dir, "data", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }

        public string CompanionRecords()
        {
            using (WebClient client = new WebClient())
                return client.DownloadString("http://127.0.0.1:" + CompanionPort + "/records");
        }

        public void Dispose()
        {
            Stop();
            if (peer != null)
                peer.Dispose();
            try { companion.Kill(); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Run(string file, string arguments)
        {
            return Run(file, Path.Combine(Top, "bin"), arguments);
        }

        /// <summary>Runs a program as run.sh would: MONO_IOMAP=all, the stand-ins' folder on the library path.</summary>
        public static Process Run(string file, string libraries, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = libraries;
            return Process.Start(info);
        }

        static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        static string FindTop()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "run.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}
