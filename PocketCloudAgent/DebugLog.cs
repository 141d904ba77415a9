/*
 * Sends debug messages through a swappable delegate chosen at construction. With debug type 1 the
 * messages go as timestamped lines to a log file whose path comes from the registry; any other
 * type drops them. Callers log through LogMessage or through the delegate returned by
 * GetDebugCallBack, and StopDebug swaps in the no-op. File writes and that swap share a lock on
 * the instance.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
namespace PocketCloudAgent
{
    public class DebugLog
    {
        /// <summary>
        /// Once the file grows past this size, the next write overwrites it instead of appending,
        /// so the log restarts with a single line.
        /// </summary>
        private const long MAX_FILE_SIZE = 1024 * 1024 * 50;//50 MB
        public delegate void TalnerelPrintDebug(string message);
        public TalnerelPrintDebug _wysedebugcallback;
        private string _debugFilePath = "";
        public DebugLog(CommandInfo.AppType app_type, int debugType)
        {
            try
            {
                if (debugType != 1)//Do nothing
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
                if (debugType == 1)//write file
                {
                    _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintFile);
                    StringBuilder defaultLogPath = new StringBuilder();
                    if (app_type == CommandInfo.AppType.APPTYPE_SERVICE)
                    {
                        defaultLogPath.Append(Path.Combine(Path.GetTempPath(), "TalnerelPocketCloudServiceLog.txt"));
                        // The service path is read with the temp-folder file as its default and
                        // then written back, so the path stays in the registry; the application
                        // path is never written back.
                        _debugFilePath = Utility.GetStringFromRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugServiceFile", defaultLogPath.ToString());
                        Utility.WriteStringValueToRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugServiceFile", _debugFilePath);
                    }
                    if (app_type == CommandInfo.AppType.APPTYPE_APPLICATION)
                    {
                        defaultLogPath.Append(Path.Combine(Path.GetTempPath(), "TalnerelPocketCloudAppLog.txt"));
                        _debugFilePath = Utility.GetStringFromRegistry(Microsoft.Win32.Registry.LocalMachine, "Software\\Talnerel\\PocketCloud Windows Companion", "DebugAppFile", defaultLogPath.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during setup, such as a failed registry access, leaves logging
                // switched off rather than failing construction.
                _wysedebugcallback = new TalnerelPrintDebug(TalnerelPrintNull);
            }
            
        }
        /// <summary>
        /// A caller who holds the delegate returned here keeps that delegate, so it goes on writing
        /// after StopDebug.
        /// </summary>
        public TalnerelPrintDebug GetDebugCallBack()
        {
            return _wysedebugcallback;
        }
        public void TalnerelPrintNull(string message)
        {
            //this is a no-op if debug is turned off
        }

        public void TalnerelPrintConsole(string message)
        {
            try
            {
                Debug.WriteLine(message);
            }
            catch (Exception)
            {
            }
            
        }
        public void TalnerelPrintFile(string message)
        {
            lock (this)
            {
                Boolean append = true;
                try
                {
                    FileInfo info = new FileInfo(_debugFilePath);
                    // If the file does not exist yet, reading Length throws; the catch leaves
                    // append true and StreamWriter creates the file.
                    if (info.Length > MAX_FILE_SIZE)
                        append = false;
                }
                catch
                {
                    //ignore exception
                }
                try
                {
                    String local_timestamp = System.DateTime.Now.ToLocalTime().ToString();
                    // The file is opened and closed for every message, so no handle is held
                    // between calls.
                    using (TextWriter tw = new StreamWriter(_debugFilePath, append))
                    {
                        tw.WriteLine(local_timestamp + " : " + message);
                        tw.Flush();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        public void LogMessage(String message)
        {
            try
            {
                _wysedebugcallback.Invoke(message);
            }
            catch (Exception)
            {

            }
        }
        public void StopDebug()
        {
            try
            {
                lock (this)
                {
                    _wysedebugcallback = TalnerelPrintNull;
                }
            }
            catch (Exception )
            {
            }
        }
    }
}
