/*
 * Holds one shared DebugLog behind static methods. InitDebug reads the DebugEnable registry value
 * and builds the log from it and the app type. LogMessage does nothing until then and never
 * throws. GetDebugCallback and StopDebug call the log directly.
 */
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

                return debugType;
            }
            catch
            {
            }
            // Reached when reading the registry or building the log throws; debugLog keeps its
            // earlier value, which is null if no call has succeeded yet.
            return 0;
        }

        public static DebugLog.TalnerelPrintDebug GetDebugCallback()
        {
            // InitDebug must have succeeded first, since debugLog is not null-checked here.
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
}
