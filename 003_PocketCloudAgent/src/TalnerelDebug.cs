using System;
using System.IO;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    public class TalnerelDebug
    {
        static private DebugLog debugLog;

        public static void LogMessage(string message)
        {
            // swallow any exception
            try
            {
                // logging not initialized , nothing to do
                if (debugLog == null)
                    return;

                debugLog.LogMessage(message);
            }
            catch (Exception)
            {
                // swallow any exceptions
            }
        }

        // should be called by the service , before doing anything else
        public static int InitDebug(CommandInfo.AppType appType)
        {
            try
            {
                int debugType = Utility.GetDWORDFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud Windows Companion", "DebugEnable", 0);

                debugLog = new DebugLog(appType, debugType);

                // The raw registry value is returned to the caller even when DebugLog setup fell
                // back to the null printer.
                return debugType;
            }
            catch
            {
            }
            return 0;
        }

        public static DebugLog.TalnerelPrintDebug GetDebugCallback()
        {
            // This throws if InitDebug has not run yet, since debugLog is still null; unlike
            // LogMessage, it has no guard.
            return debugLog.GetDebugCallBack();
        }

        public static void StopDebug()
        {
            try
            {
                debugLog.StopDebug();
            }
            catch
            {
            }
        }
    }

    public class DebugLog
    {
        // 50MB maximum allowed file size
        private const long MAX_FILE_SIZE = 52428800;
        private string _debugFilePath = "";
        public TalnerelPrintDebug _wysedebugcallback;

        public DebugLog(CommandInfo.AppType app_type, int debugType)
        {
            try
            {
                // Only the values 0 and 1 set a callback. Any other DebugEnable value leaves
                // _wysedebugcallback null, and LogMessage then throws and swallows on every call.
                if (debugType == 0)
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
                }

                if (debugType == 1)
                {
                    // debug to file
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintFile);

                    // When the app type is neither service nor application, _debugFilePath stays
                    // empty and every file write fails inside its catch.
                    if (app_type == CommandInfo.AppType.APPTYPE_SERVICE)
                    {
                        string def_path = Path.Combine(Path.GetTempPath(), "TalnerelPocketCloudServiceLog.txt");
                        _debugFilePath = Utility.GetStringFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud Windows Companion", "DebugServiceFile", def_path);
                        // write it back just in case not there
                        Utility.WriteStringValueToRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud Windows Companion", "DebugServiceFile", _debugFilePath);
                    }

                    // The application path is only read; unlike the service branch, it is not
                    // written back to the registry.
                    if (app_type == CommandInfo.AppType.APPTYPE_APPLICATION)
                    {
                        string def_path = Path.Combine(Path.GetTempPath(), "TalnerelPocketCloudAppLog.txt");
                        _debugFilePath = Utility.GetStringFromRegistry(Registry.LocalMachine, @"Software\Talnerel\PocketCloud Windows Companion", "DebugAppFile", def_path);
                    }
                }
            }
            catch (Exception)
            {
	          	// Any failure while reading or writing the registry turns logging off rather than
	          	// leaving a half-set callback.
	          	_wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
            }
        }

        public TalnerelPrintDebug GetDebugCallBack()
        {
            return _wysedebugcallback;
        }

        public void TalnerelPrintNull(string message)
        {
            // do nothing
        }

        public void TalnerelPrintConsole(string message)
        {
        }

        public void TalnerelPrintFile(string message)
        {
            // Locks on this, the same object StopDebug locks, so swapping the callback and an
            // in-progress file write never overlap within this process.
            lock (this)
            {
                bool appendFlag = true;

                // If the file does not exist yet, reading Length throws; the catch leaves
                // appendFlag true, and the StreamWriter then creates the file.
                try
                {
                    // check the file size
                    FileInfo fileInfo = new FileInfo(_debugFilePath);

                    // lets keep maximum of 50MB of log file
                    if (fileInfo.Length > MAX_FILE_SIZE)
                    {
                        // Only the next write truncates: once the file exceeds MAX_FILE_SIZE
                        // (52428800 bytes, 50 * 1024 * 1024), the StreamWriter opens with append
                        // false, so the file restarts holding just this one message.
                        appendFlag = false;
                    }
                }
                catch
                {
                }

                try
                {
                    DateTime now = System.DateTime.Now;
                    string preamble;
                    preamble = now.ToLocalTime().ToString();
                    // A new writer is opened and closed for every message, so the file is never
                    // held open between calls.
                    TextWriter tw = new StreamWriter(_debugFilePath, appendFlag);
                    tw.WriteLine(preamble + " : " + message);
                    tw.Flush();
                    tw.Close();
                    tw = null;
                }
                catch (Exception)
                {
                }
            }
        }

        public void LogMessage(string message)
        {
            // note that the callback set for service and Notifier application , both of which
            // are separate processes, can be of different kind
            try
            {
                _wysedebugcallback(message);
            }
            catch (Exception)
            {
                // swallow all exceptions
            }
        }

        // we will reset our callback to null function , since it appears that we are not
        // able to do the callback after the AppDomain is unloaded.
        public void StopDebug()
        {
            try
            {
                lock (this)
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
                }
            }
            catch (Exception)
            {
                // swallow all exceptions
            }
        }

        public delegate void TalnerelPrintDebug(string message);
    }
}
