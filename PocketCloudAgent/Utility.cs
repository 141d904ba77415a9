/*
 * Gathers the static helpers the agent shares: the JSON settings file beside the executable,
 * choosing VNC and RDP ports, probing local TCP ports, marshalling structures for native calls,
 * registry access, DES string encryption, and path and file-type checks for the file browser.
 * Settings follow one route. ReadConfigFile loads the whole text, GetObjectFromJson copies
 * matching JSON keys onto ConfigClass fields by reflection, and GetValueFromConfigFile reads one
 * field while SetValueToConfigurationFile changes one and writes the whole object back. Nothing is
 * cached, so every lookup rereads and reparses the file. Most methods catch their own exceptions
 * and answer with a default value or a negative code instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Reflection;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using LitJson;

namespace PocketCloudAgent
{

    /// <summary>
    /// In-memory form of the settings file. GetObjectFromJson fills it by matching each JSON key to
    /// a public field of exactly the same name, so renaming a field stops that key from loading.
    /// Every field is a string, so numbers such as ports are stored as text and parsed by the
    /// callers.
    /// </summary>
    public class ConfigClass
    {
        public string Username;
        public string ConnString;
        public string TalkServer;
        public string TalkPort;
        public string DialogHook;
        public string VideoWidth;
        public string VideoHeight;
        public string VideoBitrate;
        public string AudioBitrate;
        public string ControlPort;
        public string NotifyPort;
        public string LoginTimeout;
        /// <summary>
        /// GetInitialRightVncPort reads "0" as the built-in server's registry port and any other
        /// value as the third-party port in VncPort.
        /// </summary>
        public string VncChoice;
        public string VncPort;
        /// <summary>
        /// Read by IsTalnerelVncInstalled and GetTalnerelRemoteAccessPortFromConfig, which fall
        /// back to 28790 when it is empty.
        /// </summary>
        public string TalnerelRemoteAccessPort;
        public string DownloadChunkSize;
        public string ConnectMeUrl;
        public string StartupType;
        public string MapiSearch;
        public string UpgradeUrl;
        public string EnableFileBrowser;
        public string TalnerelWebUrl;
        public string EnableSoftwareUpdate;
        public string VideoUrl;
        public string IconCache;
    }

    /// <summary>
    /// Apart from the two empty instance methods, every member is static and keeps no state between
    /// calls.
    /// </summary>
    class Utility
    {
        /// <summary>
        /// Entry point in the native ServerNetworkInterface.dll, reached only through
        /// IsHomeEdition; IsRdpSupportedinCurrentOS treats any result above zero as a home edition.
        /// </summary>
        [DllImport("ServerNetworkInterface.dll", EntryPoint = "IsOSHomeEdition")]
        public static extern int IsOSHomeEdition(StringBuilder osname);


        // handler for printing exceptions
        public static void HandleException(Exception exc)
        {
            // Source, stack trace and message are joined with no separator into a single log
            // entry.
            LogMessage(exc.Source + exc.StackTrace + exc.Message);
        }

        public static void PrintMemoryUsage(String keyword)
        {
        }

        public static void LogMessage(string message)
        {
            // Every log line written by this class passes through here.
            TalnerelDebug.LogMessage(message);
        }

        /// <summary>
        /// Returns the port a VNC server is listening on, or 0 if nothing listens there or the
        /// setting cannot be read. Example: VncPort "5901" with a server bound to it gives 5901,
        /// and an empty or missing VncPort probes 5900.
        /// </summary>
        public static int IsVncInstalled()
        {
            int vnc_port = 5900; // default vnc port
            try
            {
                // First get the port from the config file.
                String value = GetValueFromConfigFile("VncPort");
                if (value != null && value.Length > 0)
                {
                    // Text that is not a number, such as "59a0", makes int.Parse throw, and the
                    // catch turns that into 0.
                    vnc_port = int.Parse(value);
                }
                // TestPortIsListening reports true when this process cannot bind the port, which
                // is taken to mean another program already owns it.
                if (TestPortIsListening(vnc_port))
                {
                    return vnc_port;
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return 0;
        }
        /// <summary>
        /// Same probe as IsVncInstalled, but it reads TalnerelRemoteAccessPort and falls back to
        /// 28790.
        /// </summary>
        public static int IsTalnerelVncInstalled()
        {
            int vnc_port = 28790; // default vnc port
            try
            {
                // First get the port from the config file.
                String value = GetValueFromConfigFile("TalnerelRemoteAccessPort");
                if (value != null && value.Length > 0)
                {
                    vnc_port = int.Parse(value);
                }
                if (TestPortIsListening(vnc_port))
                {
                    return vnc_port;
                }
            }
            catch
            {
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Returns true only when the product key exists and holds a non-empty VncVersion. A
        /// missing key makes OpenSubKey return null, and the NullReferenceException from GetValue
        /// ends in the catch as false.
        /// </summary>
        public static bool IsVncUpgrade()
        {
            try
            {
                RegistryKey subkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Talnerel\\PocketCloud Windows Companion", false);

                String value = (String)subkey.GetValue("VncVersion", "");
                if (String.IsNullOrEmpty(value))
                {
                    return false;
                }
                return true;

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads RfbPort under the RemoteAccess key. A missing key (null subkey) or a value that is
        /// not a DWORD (the int cast fails) both fall to the catch and give 28790.
        /// </summary>
        public static int GetwyseRfbPortFromRegistry()
        {
            try
            {
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey
                           ("SOFTWARE\\Talnerel\\PocketCloud Windows Companion\\RemoteAccess", false))
                    return (int)subkey.GetValue("RfbPort", 28790);
            }
            catch
            {
                return 28790;
            }
        }
        /// <summary>
        /// Normalises VncChoice to "0" or "1": empty gives "0", "1" gives "1", and any other number
        /// such as "2" gives "0". This method has no try block, so non-numeric text makes
        /// Int16.Parse throw to the caller.
        /// </summary>
        public static String GetVncChoiceFromConfigFile()
        {
            string Value = GetValueFromConfigFile("VncChoice");
            if (String.IsNullOrEmpty(Value))
                return "0";
            else
            {
                if (Int16.Parse(Value) == 1)
                    return "1";
                else
                    return "0";
            }
        }

        /// <summary>
        /// Chooses the VNC port to connect to. Without VncChoice, an explicit VncPort is used, then
        /// 5900 if the VncVersion registry value exists, then the registry RfbPort. With VncChoice
        /// "0" the registry RfbPort is used, and with any other value VncPort or 5900. Example: no
        /// VncChoice and VncPort "5901" gives "5901"; VncChoice "0" gives the RfbPort value or
        /// 28790.
        /// </summary>
        public static String GetInitialRightVncPort()
        {
            LogMessage("[+] From GetInitialRightVncPort...");
            string Value = GetValueFromConfigFile("VncChoice");
            // not found
            if (String.IsNullOrEmpty(Value))
            {
                LogMessage("[+] vncchoice **not** found in config file.");
                string VncPort = GetValueFromConfigFile("VncPort");
                if (!String.IsNullOrEmpty(VncPort))
                {
                    LogMessage("[+] vncPort from config file: " + VncPort);
                    return VncPort;
                }

                else
                {
                    LogMessage("[+] vncPort not found in config file.");
                    // Check if it was an upgrade from 2.4.19
                    if (Utility.IsVncUpgrade())
                    {
                        LogMessage("[+] It was an upgrade from 2.4.19. Hence using: 5900");
                        return "5900";
                    }
                    else
                    {
                        int wysevnc_port = GetwyseRfbPortFromRegistry();
                        LogMessage("[+] Using wysevnc port from registry value: " + wysevnc_port);
                        return wysevnc_port.ToString();
                    }

                }
            }
            else // found in config
            {
                LogMessage("[+] vncchoice **found** in config file.");
                // vnc choice 0 (talnerel vnc)
                if (Value == "0")
                {
                    LogMessage("[+] vncchoice is: " + Value);
                    int talnerelVncport = GetwyseRfbPortFromRegistry();
                    LogMessage("[+] talnerelVncport is used: " + talnerelVncport);
                    return talnerelVncport.ToString();
                }
                else // vnc choice 1 3rd party vnc
                {
                    LogMessage("[+] vncchoice is: " + Value);
                    string VncPort = GetValueFromConfigFile("VncPort");
                    if (String.IsNullOrEmpty(VncPort))
                    {
                        VncPort = "5900";
                    }
                    LogMessage("[+] vncPort is: " + VncPort);
                    return VncPort;
                }

            }
        } // end of GetInitialRightVncPort

        /// <summary>
        /// Returns VncPort as written, without checking that it is numeric, or "5900" when it is
        /// empty or missing.
        /// </summary>
        public static String GetVncPortFromConfig()
        {
            try
            {
                // First get the port from the config file.
                String value = GetValueFromConfigFile("VncPort");
                if (!String.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            catch
            {
            }
            return "5900";
        }
        /// <summary>
        /// Returns TalnerelRemoteAccessPort as written, or "28790" when it is empty or missing.
        /// </summary>
        public static String GetTalnerelRemoteAccessPortFromConfig()
        {
            try
            {
                // First get the port from the config file.
                String value = GetValueFromConfigFile("TalnerelRemoteAccessPort");
                if (!String.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            catch
            {
            }
            return "28790";
        }


        /// <summary>
        /// Reads the RDP-Tcp PortNumber DWORD. It returns -1 when the value is absent, and also
        /// when the key is missing, because the null subkey throws inside the try.
        /// </summary>
        public static int GetRDPListeningPort()
        {
            try
            {
                RegistryKey subkey = Registry.LocalMachine;
                subkey = subkey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp", false);
                return (Int32)subkey.GetValue("PortNumber", -1);
            }
            catch (Exception)
            {
            }
            return -1;
        }
        /// <summary>
        /// Binds a listener to the loopback address and releases it at once. A successful bind
        /// means the port was free, so it returns false. Any exception counts as listening,
        /// including one for a port number outside 0 to 65535.
        /// </summary>
        public static bool TestPortIsListening(int port)
        {
            try
            {
                TcpListener my_listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                my_listener.Start();
                my_listener.Stop();
                return false;
            }
            catch (Exception exc)
            {
                LogMessage("TestPortIsListening:" + exc.Message);
            }
            return true;
        } // end of TestPortIsListening

        /// <summary>
        /// Scans upward from start_port and returns the first port that can be bound on loopback,
        /// or -1 when every port below 49152 fails. Example: start_port 5900 with 5900 taken and
        /// 5901 free returns 5901. A start_port of 49152 or more returns -1 without probing. The
        /// probe listener is stopped before the port is returned.
        /// </summary>
        public static int GetFreePortNumber(int start_port)
        {
            int port;
            for (port = start_port; port < 49152; port++)
            {
                TcpListener my_listener;
                try
                {
                    my_listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);

                    my_listener.Start();
                    my_listener.Stop();

                }
                catch (Exception exc)
                {
                    LogMessage("GetFreePortNumber:" + exc.Message);
                    continue;
                }

                return port;
            }
            LogMessage("Failed to obtain a valid free port. See logs.");
            return -1;
        } // end of GetFreePortNumber

        /// <summary>
        /// Returns false on a home edition and also when the native call throws, for example when
        /// the DLL cannot be loaded. Otherwise it returns true.
        /// </summary>
        public static bool IsRdpSupportedinCurrentOS(StringBuilder os_name)
        {
            try
            {
                if (IsHomeEdition(os_name) > 0)
                    return false;

                return true;
            }
            catch (Exception exc)
            {
                Utility.LogMessage("IsRdpSupportedinCurrentOS:" + exc.Message);
            }
            return false;
        }

        // Convert a structure to a array of bytes required for IPC
        public static byte[] StructureToByteArray(ref Object Structure)
        {
            // Get the size of the structure
            int Size = Marshal.SizeOf(Structure);
            // Declare a destination array of the correct size
            byte[] bytes = new byte[Size];
            // allocate some unmanaged memory
            IntPtr AllocatedMemory = Marshal.AllocHGlobal(Size);
            // copy the contents of the structure to the memory
            Marshal.StructureToPtr(Structure, AllocatedMemory, false);
            // copy the contents of the memory to the array
            Marshal.Copy(AllocatedMemory, bytes, 0, Size);
            // free the allocated memeory
            Marshal.FreeHGlobal(AllocatedMemory);

            // Structure arrives boxed, so SizeOf and StructureToPtr use the layout of its runtime
            // type. The returned array is exactly SizeOf bytes, and the unmanaged copy is already
            // freed.
            return bytes;
        }

        // convert a string to Intptr
        public static IntPtr StringToIntPtr(ref String data)
        {
            // No terminating zero is appended. The block holds exactly the UTF-8 bytes, so "ab"
            // gives 2 bytes and the receiver must get the length some other way.
            byte[] buf = Encoding.UTF8.GetBytes(data);

            IntPtr AllocatedMemory = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, AllocatedMemory, buf.Length);
            // The caller owns this block and must release it with Marshal.FreeHGlobal.
            return AllocatedMemory;
        }

        // Convert a structure to unmanaged memory required for IPC
        public static IntPtr StructureToIntPtr(ref Object Structure)
        {
            // Get the size of the structure
            int Size = Marshal.SizeOf(Structure);
            // allocate some unmanaged memory
            IntPtr AllocatedMemory = Marshal.AllocHGlobal(Size);
            // copy the contents of the structure to the memory
            Marshal.StructureToPtr(Structure, AllocatedMemory, false);

            // The caller owns this block and must release it with Marshal.FreeHGlobal. The false
            // argument is correct because the fresh block holds no old structure to destroy.
            return AllocatedMemory;
        }

        // Convert an array of bytes to a structure
        //
        public static object ByteArrayToStructure(ref byte[] buffer, Type type)
        {
            // Pinning stops the garbage collector from moving the array while PtrToStructure reads
            // from its address. The buffer must hold at least Marshal.SizeOf(type) bytes.
            GCHandle Handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            object structure = Marshal.PtrToStructure(Handle.AddrOfPinnedObject(), type);
            // PtrToStructure has already copied the data into a new object, so the pin can be
            // released and the result does not depend on buffer.
            Handle.Free();
            return structure;
        }

        //path is the full path where video or audio is played
        public static int IsVideoBoostEnabledFile(string path)
        {
            // Classifies a path by the Content Type registered for its extension under
            // HKLM\Software\Classes. Example: ".mp4" registered as "video/mp4" gives 1, and an
            // "audio/..." type gives 2. Other types give 0, and so do an unregistered extension or
            // a path with no extension, where the null key throws and the catch logs it.
            try
            {
                // find the extension name of the video file, such as .mp4, .mpg
                string extension_name = Path.GetExtension(path);
                //look up the registry to find the content type of the file
                string path_of_extension = "Software\\Classes\\" + extension_name;
                RegistryKey regkey = Registry.LocalMachine;
                regkey = regkey.OpenSubKey(path_of_extension, false);
                string content_type = (string)regkey.GetValue("Content Type", "");
                regkey.Close();

                if (content_type.StartsWith("video"))
                    return 1; // video content
                else if (content_type.StartsWith("audio"))
                    return 2; // audio content
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
            }
            return 0;
        }
        /* Read Configuration - BEGIN */

        // read the config file

        public static String ReadConfigFile()
        {
            // Loads PocketCloudConfig.txt from the folder of the running assembly. It returns ""
            // when the file is missing or unreadable, and SetValueToConfigurationFile treats that
            // as "start from empty settings".
            try
            {
                string path = System.IO.Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);

                TextReader txtReader = new StreamReader(path + @"\PocketCloudConfig.txt");
                string fstring = txtReader.ReadToEnd();
                txtReader.Close();
                return fstring;
            }
            catch (Exception ex)
            {
                LogMessage(ex.Source + ";" + ex.Message);
            }

            return "";
        }

        // write data to config file
        public static void WriteConfigFile(String data)
        {
            try
            {
                // Replaces the whole file with data. The rethrow in the catch lets the caller turn
                // a write failure into an error code.
                string path = System.IO.Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
                TextWriter txtWriter = new StreamWriter(path + @"\PocketCloudConfig.txt");
                txtWriter.Write(data);
                txtWriter.Close();
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
                throw; // SetValueToConfigurationFile reports the failure
            }

        }

        /// <summary>
        /// Copies JSON properties onto public fields of obj and returns 0. It returns -1 for null
        /// or empty text and -2 for a null target. Keys with no matching field are ignored, and a
        /// failed assignment is skipped, so that field keeps its previous value.
        /// </summary>
        public static int GetObjectFromJson(string json_data, ref Object obj)
        {
            if (json_data == null || json_data.Length == 0)
                return -1;

            if (obj == null)
                return -2;

            // Malformed JSON throws here without being caught; GetValueFromConfigFile and
            // SetValueToConfigurationFile catch it.
            Dictionary<string, object> jdata = JsonMapper.ToObject<Dictionary<string, object>>(json_data);
            foreach (KeyValuePair<string, object> kvp in jdata)
            {
                try
                {
                    Type type = obj.GetType();
                    // GetField matches the public field name exactly and is case-sensitive, so
                    // "vncport" would not fill VncPort.
                    FieldInfo fieldInfo = type.GetField(kvp.Key);
                    if (fieldInfo != null)
                        fieldInfo.SetValue(obj, kvp.Value);
                }
                catch (Exception)
                {

                }
            }
            return 0;
        }

        //try to get the value from the config file
        //if the key is unknown or reading fails, an empty string is returned
        public static String GetValueFromConfigFile(string key)
        {

            try
            {
                // The file is read and parsed again on every lookup. An unreadable file yields "",
                // which GetObjectFromJson refuses, so every field stays null.
                string json_data = ReadConfigFile();
                Object obj = new ConfigClass();
                GetObjectFromJson(json_data, ref obj);
                ConfigClass config = (ConfigClass)obj;
                // A known key that is absent from the JSON returns null rather than "", which is
                // why callers test for both. Key matching is case-sensitive, so an unlisted
                // spelling reaches the final return "".
                switch (key)
                {
                    case "Username":
                        return config.Username;
                    case "ConnString":
                        return config.ConnString;
                    case "TalkServer":
                        return config.TalkServer;
                    case "TalkPort":
                        return config.TalkPort;
                    case "DialogHook":
                        return config.DialogHook;
                    case "VideoWidth":
                        return config.VideoWidth;
                    case "VideoHeight":
                        return config.VideoHeight;
                    case "VideoBitrate":
                        return config.VideoBitrate;
                    case "AudioBitrate":
                        return config.AudioBitrate;
                    case "ControlPort":
                        return config.ControlPort;
                    case "NotifyPort":
                        return config.NotifyPort;
                    case "LoginTimeout":
                        return config.LoginTimeout;
                    case "VncChoice":
                        return config.VncChoice;
                    case "VncPort":
                        return config.VncPort;
                    case "TalnerelRemoteAccessPort":
                        return config.TalnerelRemoteAccessPort;
                    case "DownloadChunkSize":
                        return config.DownloadChunkSize;
                    case "ConnectMeUrl":
                        return config.ConnectMeUrl;
                    case "StartupType":
                        return config.StartupType;
                    case "MapiSearch":
                        return config.MapiSearch;
                    case "UpgradeUrl":
                        return config.UpgradeUrl;
                    case "EnableFileBrowser":
                        return config.EnableFileBrowser;
                    case "TalnerelWebUrl":
                        return config.TalnerelWebUrl;
                    case "EnableSoftwareUpdate":
                        return config.EnableSoftwareUpdate;
                    case "VideoUrl":
                        return config.VideoUrl;
                    case "IconCache":
                        return config.IconCache;
                }
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Read the specified configuration from the configuration file
        /// and convert it to integer value and return it.
        /// </summary>
        /// <param name="key">configuration key as string</param>
        /// <param name="default_value">default_value to return if configuration is not valid</param>
        /// <returns>integer value for specified configuration.</returns>
        public static int GetIntegerConfigValue(String key, int default_value)
        {
            // With key null the default is returned without reading the file.
            if (key == null)
                return default_value;

            try
            {
                String value = GetValueFromConfigFile(key);
                // Int32.Parse throws on null, "" and text such as "8080x", so a missing value and
                // a malformed value both give default_value. " 8080 " parses to 8080 because
                // surrounding whitespace is allowed.
                return Int32.Parse(value);
            }
            catch (Exception)
            {
                // nothing to do we return default value
            }
            return default_value;
        }

        /// <summary>
        /// Read the specified configuration from the configuration file
        /// and return it as string.
        /// </summary>
        /// <param name="key">configuration key as string</param>
        /// <param name="default_value">default_value to return if configuration is not valid</param>
        /// <returns>string value for specified configuration.</returns>
        public static string GetStringConfigValue(String key, String default_value)
        {
            if (key == null)
                return default_value;

            try
            {
                String value = GetValueFromConfigFile(key);
                // Null and "" both count as unset here, so a key written with an empty value still
                // yields default_value.
                if (!Utility.IsStringEmpty(value))
                    return value;
            }
            catch (Exception)
            {
                // nothing to do we return default value
            }
            return default_value;
        }

        /// <summary>
        /// Read-modify-write of a single setting. It returns 0 on success and -1 when reading,
        /// parsing or writing throws.
        /// </summary>
        public static int SetValueToConfigurationFile(string key, string value)
        {
            try
            {
                string json_data = ReadConfigFile();
                ConfigClass config = null;
                // A missing or unreadable file starts from a blank ConfigClass, so the first write
                // creates the file holding just this value and empty fields.
                if (json_data.Length == 0)
                    config = new ConfigClass();
                else
                {
                    config = new ConfigClass();
                    Object obj = config;
                    // The result code is ignored: if nothing loads, the other fields stay null and
                    // are written back that way.
                    GetObjectFromJson(json_data, ref obj);
                }
                // Only these keys can be written. A key such as TalkServer or VideoWidth matches
                // no case, yet the file is still rewritten unchanged and 0 is returned.
                switch (key)
                {
                    case "Username":
                        config.Username = value;
                        break;
                    case "ConnString":
                        config.ConnString = value;
                        break;
                    case "VncChoice":
                        config.VncChoice = value;
                        break;
                    case "VncPort":
                        config.VncPort = value;
                        break;
                    case "TalnerelRemoteAccessPort":
                        config.TalnerelRemoteAccessPort = value;
                        break;
                    case "ControlPort":
                        config.ControlPort = value;
                        break;
                    case "NotifyPort":
                        config.NotifyPort = value;
                        break;
                    case "StartupType":
                        config.StartupType = value;
                        break;
                    case "MapiSearch":
                        config.MapiSearch = value;
                        break;
                    case "UpgradeUrl":
                        config.UpgradeUrl = value;
                        break;
                    case "EnableFileBrowser":
                        config.EnableFileBrowser = value;
                        break;
                    case "EnableSoftwareUpdate":
                        config.EnableSoftwareUpdate = value;
                        break;
                    case "IconCache":
                        config.IconCache = value;
                        break;
                }

                // The whole ConfigClass is serialized, not only the changed field, so the new file
                // holds every field that loaded plus the new value.
                json_data = JsonMapper.ToJson(config);
                WriteConfigFile(json_data);
            }
            catch (Exception exc) { LogMessage(exc.Source + ";" + exc.Message); return -1; }
            return 0;
        }

        /* Read Configuration - END */
        private static byte[] key_bytes = Encoding.ASCII.GetBytes("CHANGEME");

        /// <summary>
        /// Returns the Base64 DES ciphertext of the string's UTF-8 bytes. It returns "" for null or
        /// empty input and on any failure, so "" alone cannot tell those cases apart.
        /// </summary>
        public static string Encrypt(string originalString)
        {
            try
            {

                // This throw lands in this method's own catch, so the caller never sees the
                // exception, only the "" return.
                if (String.IsNullOrEmpty(originalString))
                {
                    throw new ArgumentNullException
                       ("The string which needs to be encrypted can not be null.");
                }
                DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
                MemoryStream memoryStream = new MemoryStream();
                // The same eight bytes of key_bytes serve as both key and IV. DES requires exactly
                // eight bytes for each, so changing the length makes CreateEncryptor throw.
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    cryptoProvider.CreateEncryptor(key_bytes, key_bytes), CryptoStreamMode.Write);
                StreamWriter writer = new StreamWriter(cryptoStream);
                writer.Write(originalString);
                // The writer must be flushed before FlushFinalBlock so all of the text reaches the
                // crypto stream. FlushFinalBlock then pads and emits the last block, and without
                // it the output would be cut short.
                writer.Flush();
                cryptoStream.FlushFinalBlock();
                writer.Flush();
                // GetBuffer can return an array longer than the data written, so only Length bytes
                // are encoded. Example: "abcde" gives 5 UTF-8 bytes, padded to one 8-byte block,
                // which is 12 Base64 characters.
                return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);

            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Reverses Encrypt using the same key_bytes as key and IV. Empty input, text that is not
        /// Base64 (FormatException) and ciphertext with bad padding (CryptographicException) all
        /// return "".
        /// </summary>
        public static string Decrypt(string cryptedString)
        {
            try
            {
                if (String.IsNullOrEmpty(cryptedString))
                {
                    throw new ArgumentNullException
                       ("The string which needs to be decrypted can not be null.");
                }
                DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
                MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
                CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    cryptoProvider.CreateDecryptor(key_bytes, key_bytes), CryptoStreamMode.Read);
                StreamReader reader = new StreamReader(cryptoStream);
                return reader.ReadToEnd();
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
            }
            return "";
        }

        /// <summary>
        /// Calls the native check directly, so a load or call failure throws to the caller;
        /// IsRdpSupportedinCurrentOS catches it.
        /// </summary>
        public static int IsHomeEdition(StringBuilder os_name)
        {
            int retval = IsOSHomeEdition(os_name);
            return retval;
        }


        // ------------------------- Registry Functions - BEGIN

        // get DWORD value from the registry, given the parent registry key and sub key name
        // If there is no such subkey present or the value is invalid, def_value will be returned as result.
        public static int GetDWORDFromRegistry(RegistryKey regkey, String keyname, String name,
                                        int def_value)
        {
            try
            {
                // The parameter is reassigned to the opened subkey, so the caller's own key is not
                // closed here. A missing subkey gives null, and the next line throws into the
                // catch.
                regkey = regkey.OpenSubKey(keyname);
                // A value that is not a DWORD fails the int cast and leaves def_value unchanged
                // for the final return.
                def_value = (Int32)regkey.GetValue(name, def_value);
                regkey.Close();
                return def_value;
            }
            catch (Exception)
            {
            }
            return def_value;
        }

        // set DWORD value to the registry, given the parent registry key and sub key name
        public static int SetDWORDToRegistry(RegistryKey regkey, String keyname, String name,
                                        int value)
        {
            // writable registry need to be enabled
            try
            {
                // Opens the subkey writable. A missing subkey or a permission error throws and
                // ends in the general handler as -2, while -1 is kept for
                // AccessViolationException.
                regkey = regkey.OpenSubKey(keyname, RegistryKeyPermissionCheck.ReadWriteSubTree);
                regkey.SetValue(name, value);
                regkey.Close();
                return 0;
            }
            catch (System.AccessViolationException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -2;
            }
        }

        // get STRING value from the registry, given the parent registry key and sub key name
        // If there is no such subkey present or the value is invalid, def_value will be returned as result.
        public static String GetStringFromRegistry(RegistryKey regkey, String keyname, String name,
                                        string def_value)
        {
            try
            {
                // A missing subkey throws on the next line, and a value that is not a string fails
                // the cast; both return def_value.
                regkey = regkey.OpenSubKey(keyname);
                String value = (String)regkey.GetValue(name, def_value);
                regkey.Close();
                return value;
            }
            catch (Exception)
            {
            }
            return def_value;
        }

        // delete STRING value Entry from the registry
        public static int DeleteEntryFromRegistry(RegistryKey key, String subkey, string valuename)
        {
            try
            {
                // Returns -1 when the subkey is missing, cannot be opened for writing, or has no
                // value with that name, because DeleteValue throws in that case.
                RegistryKey rkey = key.OpenSubKey(subkey, true);
                rkey.DeleteValue(valuename);
                rkey.Close();
                return 0;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        // write STRING value to the registry with specified sub_registry_key
        public static int WriteStringValueToRegistry(RegistryKey key, String subkey,
                string valuename, String value)
        {
            // writable registry needs to be enabled
            try
            {
                // Same return codes as SetDWORDToRegistry: 0 success, -1 AccessViolationException,
                // -2 any other failure, including a missing subkey.
                RegistryKey regkey = key.OpenSubKey(subkey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                regkey.SetValue(valuename, value);
                regkey.Close();
                return 0;
            }
            catch (System.AccessViolationException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -2;
            }
        }
        // ------------------------- Registry Functions - END

        // used to convert unicode string to utf8 for sending to web side
        public static string UnicodeToUTF8(string unicode_string)
        {
            // Encodes the string to UTF-16 bytes, converts those to UTF-8 bytes, and decodes them
            // back into a .NET string. A null argument throws, since this method has no try block.
            System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
            System.Text.Encoding unicode = System.Text.Encoding.Unicode;


            byte[] unicodeBytes = unicode.GetBytes(unicode_string);
            byte[] utf8Bytes = System.Text.Encoding.Convert(unicode, utf8, unicodeBytes);

            char[] utf8Chars = new char[utf8.GetCharCount(utf8Bytes, 0, utf8Bytes.Length)];
            utf8.GetChars(utf8Bytes, 0, utf8Bytes.Length, utf8Chars, 0);
            return new String(utf8Chars);
        }

        //------------- file manager related ----------------

        // determine file or directory is hidden, such as .htaccess
        public static bool IsFileOrDirectoryHidden(string filepath)
        {
            // remove the first file: from the filepath
            try
            {
                // A leading "file:" is stripped first, so "file:C:\a.txt" checks "C:\a.txt".
                string new_filepath = filepath;
                if (filepath.StartsWith("file:"))
                {
                    new_filepath = filepath.Remove(0, "file:".Length);
                }
                // Returns true only when the Hidden attribute is set. A path that is neither a
                // file nor a folder returns false, but an exception such as a denied attribute
                // read returns true.
                if (File.Exists(new_filepath))
                {

                    if ((File.GetAttributes(new_filepath) & FileAttributes.Hidden) != FileAttributes.Hidden)
                        return false;
                    else
                        return true;
                }
                else if (Directory.Exists(new_filepath))
                {
                    DirectoryInfo fileinfo = new DirectoryInfo(new_filepath);
                    if ((fileinfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        return false;
                    else
                        return true;
                }
            }
            catch (Exception)
            {
                return true; // something wrong, set hidden flag true
            }
            return false;
        }

        public static string RemoveFilenamePerfix(string filepath)
        {
            string new_filepath = filepath;
            if (filepath.StartsWith("file:"))
            {
                new_filepath = filepath.Remove(0, "file:".Length);
            }
            return new_filepath;
        }
        /// <summary>
        /// A path that exists neither as file nor folder, or that throws, is reported as RAWFILE,
        /// so only an existing directory gives FOLDER.
        /// </summary>
        public static CommandInfo.FileType IsFileOrDirectory(string filepath)
        {

            try
            {
                string new_filepath = RemoveFilenamePerfix(filepath);
                if (File.Exists(new_filepath))
                    return CommandInfo.FileType.RAWFILE;
                else if (Directory.Exists(new_filepath))
                    return CommandInfo.FileType.FOLDER;
                else // cannot replace old code, return raw file.
                    return CommandInfo.FileType.RAWFILE;
            }
            catch (Exception)
            {
                // return raw file;
                return CommandInfo.FileType.RAWFILE;
            }

        }

        #region MemLeak
        public void StartMemoryLeak()
        {
        }

        public void StopMemoryLeak()
        {
        }
        #endregion
        /// <summary>
        /// Folder of the running assembly, with a leading "file:\" removed if present. It returns
        /// "" on failure.
        /// </summary>
        public static string GetApplicationPath()
        {
            try
            {
                string exe_path = System.IO.Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);

                if (exe_path.StartsWith("file:\\"))
                    exe_path = exe_path.Remove(0, "file:\\".Length);
                return exe_path;
            }
            catch (Exception)
            {
            }
            return "";
        }

        #region folderlist
        /// <summary>
        /// Reads FolderListConfig.txt beside the assembly and returns "" when it is missing or
        /// unreadable.
        /// </summary>
        public static string ReadFolderConfigFile()
        {
            try
            {
                string path = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FolderListConfig.txt");

                TextReader txtReader = new StreamReader(path);
                string fstring = txtReader.ReadToEnd();
                txtReader.Close();
                return fstring;
            }
            catch (Exception ex)
            {
                LogMessage(ex.Source + ";" + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Overwrites FolderListConfig.txt. Unlike WriteConfigFile it does not rethrow, and reports
        /// failure as -1.
        /// </summary>
        public static int WriteFolderConfigFile(string json)
        {
            try
            {
                string path = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FolderListConfig.txt");
                TextWriter txtWriter = new StreamWriter(path);
                txtWriter.Write(json);
                txtWriter.Close();
                return 0;
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + ";" + exc.Message);
            }
            return -1;
        }
        /// <summary>
        /// Walks the JSON tokens and builds one objecttype instance per object. Example:
        /// [{"Name":"a"},{"Name":"b"}] appends two instances whose Name fields are "a" and "b".
        /// objecttype needs a public parameterless constructor, and objList must not be null. It
        /// returns -1 on a parse or assignment error, and objects appended before the error stay in
        /// objList.
        /// </summary>
        public static int ConvertJsonToArrayObjects(ref string json, ref ArrayList objList, Type objecttype)
        {
            try
            {

                object obj = null;
                JsonReader reader = new JsonReader(json);
                while (reader.Read())
                {
                    switch (reader.Token)
                    {
                        case JsonToken.ObjectStart:
                            // A new instance starts at every opening brace and is appended at the
                            // matching closing brace; array tokens are ignored.
                            obj = Activator.CreateInstance(objecttype);
                            break;
                        case JsonToken.ObjectEnd:
                            objList.Add(obj);
                            break;
                        case JsonToken.PropertyName:
                            string key = (string)reader.Value;
                            // Advancing once moves the reader from the property name to its value,
                            // which must be a scalar whose type fits the field; a type mismatch
                            // throws and returns -1.
                            reader.Read();
                            FieldInfo fieldInfo = obj.GetType().GetField(key);
                            if (fieldInfo != null)
                            {
                                fieldInfo.SetValue(obj, reader.Value);
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Prefixes the last path segment with "Copy of ", so "C:\a\b" becomes "C:\a\Copy of b". It
        /// does not check whether that name exists and returns the input if a path call throws.
        /// </summary>
        public static string GetDuplicateDirectoryname(string filename)
        {
            string dirname = filename;
            try
            {

                string base_path = Path.GetDirectoryName(filename);

                dirname = Path.Combine(base_path, "Copy of " + Path.GetFileName(filename));

            }
            catch (Exception) { }
            return dirname;
        }

        /// <summary>
        /// Adds "(n)" before the extension until the name is free. Example: with C:\x\r.txt and
        /// r(1).txt both present, the result is C:\x\r(2).txt. name_format is built from the
        /// original name, so suffixes replace each other instead of piling up.
        /// </summary>
        public static string GetDuplicateFilename(string filename)
        {
            try
            {

                int copy_no = 1;
                string base_path = Path.GetDirectoryName(filename);

                string name_format = Path.GetFileNameWithoutExtension(filename) + "{0}";
                string extension = Path.GetExtension(filename);
                while (File.Exists(filename))
                {
                    filename = Path.Combine(base_path, string.Format(name_format, "(" + (copy_no++) + ")") + extension);
                }
            }
            catch (Exception) { }
            return filename;
        }

        /// <summary>
        /// Ordinal, case-sensitive equality in which two nulls are equal and a single null is
        /// unequal.
        /// </summary>
        public static bool CompareString(string val1, string val2)
        {
            try
            {
                if (val1 == null && val2 == null)
                    return true;
                else if (val1 == null || val2 == null)
                    return false;
                else
                    return val1.Equals(val2);
            }
            catch (Exception)
            {
            }
            return false;
        }

        // given the string id get the appropriate path
        public static string GetUserSpecialFolderPath(string id)
        {
            // Maps an id to a special folder of the current user. The video folder comes from the
            // "My Video" value under Explorer Shell Folders, and is "" if that value is missing.
            // An unknown id returns "".
            if (Utility.CompareString(id, CommandInfo.DESKTOP_ID))
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            else if (Utility.CompareString(id, CommandInfo.MYDOCUMENT_ID))
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            else if (Utility.CompareString(id, CommandInfo.MYMUSIC_ID))
                return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            else if (Utility.CompareString(id, CommandInfo.MYVIDEO_ID))
                return Utility.GetStringFromRegistry(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "My Video", "");
            else if (Utility.CompareString(id, CommandInfo.MYPICTURE_ID))
                return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            else
                return "";
        }

        /// <summary>
        /// Returns SUCCESS for an existing directory, DIRNOTEXIST when it is absent,
        /// UNAUTHORIZED_ACCESS when access is denied, and UNKNOWN_ERROR for any other exception,
        /// such as an invalid path.
        /// </summary>
        public static FolderAccessError IsFolderAccessValid(String folderpath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(folderpath);
                if (dir.Exists)
                {
                    bool isFile = (dir.Attributes &
                                   FileAttributes.Directory) != FileAttributes.Directory;
                    if (isFile)
                        return FolderAccessError.NOTFOLDER;

                    return FolderAccessError.SUCCESS;
                }
                else
                {
                    return FolderAccessError.DIRNOTEXIST;
                }
            }
            catch (UnauthorizedAccessException )
            {
                return FolderAccessError.UNAUTHORIZED_ACCESS;
            }
            catch (Exception )
            {
            }
            return FolderAccessError.UNKNOWN_ERROR;
        }
        /// <summary>
        /// Success is 0 and every error is negative, so callers can test for a result below zero.
        /// </summary>
        public enum FolderAccessError { SUCCESS = 0, UNKNOWN_ERROR = -1, NOTFOLDER = -2, UNAUTHORIZED_ACCESS = -3, DIRNOTEXIST = -4 };

        // create the web server root folder if it doesn't exist
        public static String GetWebServerRootPath(CommandInfo.AppType type)
        {
            // A service uses a folder under the temp path and any other app type a folder under
            // the roaming application data folder.
            String rootPath = "";
            if (type == CommandInfo.AppType.APPTYPE_SERVICE)
                rootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalnerelPocketCloud");
            else
                rootPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalnerelPocketCloud");

            // The folder is created on first use. This method has no try block, so a failure to
            // create it throws to the caller.
            if (!Directory.Exists(rootPath))
                Directory.CreateDirectory(rootPath);

            return rootPath;
        }
        #endregion
        /// <summary>
        /// Builds a non-negative decimal token from the path joined with the current local long
        /// date and long time strings. Two calls for the same path give the same token whenever
        /// those formatted strings are equal.
        /// </summary>
        public static string GetFilePathHashValue(string filename)
        {
            try
            {
                FileInfo file_info = new FileInfo(filename);
                DateTime cur_time;
                cur_time = DateTime.Now;
                string ovar = filename + cur_time.ToLongDateString() + cur_time.ToLongTimeString();
                // The cast to uint turns a negative hash into a positive number, so the token
                // never has a minus sign.
                uint output_hash = (uint)ovar.GetHashCode();
                return (output_hash.ToString());
            }
            catch (Exception)
            {
                // nothing to do
            }
            return "";
        }

        /// <summary>
        /// Aborts a running thread and then waits in Join until it has ended. Exceptions are
        /// swallowed, and a null or finished thread is left alone.
        /// </summary>
        public static void KillThread(System.Threading.Thread thread)
        {
            try
            {
                if (thread != null)
                {
                    if (thread.IsAlive)
                    {
                        thread.Abort();
                        thread.Join();
                        thread = null;
                    }
                }
            }
            catch (Exception)
            {
                // nothing to do
            }

        }

        public static bool IsStringEmpty(String value)
        {
            if (value != null && value.Length > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Formats the last write time with the en-US general short date and time pattern, so the
        /// output does not depend on the machine's culture. On failure it returns the literal text
        /// "null".
        /// </summary>
        public static String LastModifiedDate(FileSystemInfo fi)
        {
            try
            {
                return fi.LastWriteTime.ToString("g", new CultureInfo("en-US"));
            }
            catch (Exception)
            {
            }
            return "null";
        }

        // returns the last modified date time of a file in DateTime format
        public static DateTime LastModifiedDateTime(String filepath)
        {
            try
            {
                // The prefix is stripped first. A path that does not exist follows the file
                // branch, because IsFileOrDirectory reports it as RAWFILE. DateTime.MinValue comes
                // back only when an exception is thrown.
                filepath = RemoveFilenamePerfix(filepath);
                if (IsFileOrDirectory(filepath) == CommandInfo.FileType.FOLDER)
                {
                    DirectoryInfo fi = new DirectoryInfo(filepath);
                    return fi.LastWriteTime;
                }
                if (IsFileOrDirectory(filepath) == CommandInfo.FileType.RAWFILE)
                {
                    FileInfo fi = new FileInfo(filepath);
                    return fi.LastWriteTime;
                }
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Whole seconds between the Unix epoch and time, truncated: 90.7 s after the epoch gives
        /// "90". time is not converted between local and UTC, so a local time counts from the
        /// local-clock epoch. It returns "" on failure.
        /// </summary>
        public static String SecondsElapsed(DateTime time)
        {
            try
            {
                System.DateTime Dt1970 = new DateTime(1970, 1, 1);
                TimeSpan ts = time - Dt1970;
                return ((Int64)ts.TotalSeconds).ToString();
            }
            catch (Exception)
            {
            }
            return "";
        }
        // giveen the type (audio, video, image) return the list of extensions
        // strings.
        public static String[] GetFileTypeExtensionList(CommandInfo.FileType type)
        {
            // Returns the extension list for AUDIOFILES, IMAGEFILES or VIDEOFILES, each entry
            // lower case with a leading dot. Any other type returns null.
            if (type == CommandInfo.FileType.AUDIOFILES)
            {
                String[] audio_extensions = {".mp3", ".wma", ".wav", ".ra", ".aif", ".iff",
								".m4a", ".mpa"};

                return audio_extensions;
            }
            else if (type == CommandInfo.FileType.IMAGEFILES)
            {
                String[] image_extensions = {".bmp", ".jpg", ".gif", ".tif", ".png",
								".psd", ".pspimage", ".thm", ".yuv"};

                return image_extensions;

            }
            else if (type == CommandInfo.FileType.VIDEOFILES)
            {
                String[] video_extensions = {".wmv", ".vob", ".swf", ".rm", ".mpg", ".mp4", ".mov", ".flv",
								".avi", ".asx", ".asf", ".3gp", ".3g2"};
                return video_extensions;

            }
            else
                return null;
        }

        /// <summary>
        /// Compares the extension case-insensitively, so "clip.MP4" matches VIDEOFILES. For a type
        /// with no list, the loop over null throws, the error is logged and false is returned.
        /// </summary>
        public static bool IsOfFileType(string filepath, CommandInfo.FileType type)
        {
            try
            {
                String[] extensions = GetFileTypeExtensionList(type);
                String ext = Path.GetExtension(filepath);

                foreach (String item in extensions)
                {
                    if (ext.Equals(item, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception exc)
            {
                LogMessage(exc.Source + exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Performs a GET and puts the body in res_string. It returns 0 on success and -1
        /// otherwise, leaving res_string "". Error statuses usually surface as a WebException from
        /// GetResponse, and a URL that is not HTTP fails the HttpWebResponse cast; both are caught.
        /// </summary>
        public static int HttpGetRequest(string url, out string res_string)
        {
            res_string = "";
            try
            {

                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";
                WebResponse response = request.GetResponse();
                // Any status other than 200 is a failure, including other 2xx codes such as 204.
                if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK)
                {
                    response.Close();
                    return -1;
                }
                Stream s = response.GetResponseStream();
                StreamReader sr = new StreamReader(s);
                res_string = sr.ReadToEnd();
                sr.Close();
                s.Close();
                response.Close();
            }
            catch (Exception)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Only rooted paths lose their trailing separators: "C:\data\" becomes "C:\data" and "C:\"
        /// becomes "C:". Relative paths come back unchanged.
        /// </summary>
        public static string GetNormalizedFolderName(string foldername)
        {
            try
            {
                if (Path.IsPathRooted(foldername))
                {
                    return foldername.TrimEnd(Path.DirectorySeparatorChar);
                }
            }
            catch (Exception)
            {
            }
            return foldername;
        }
    }
}
