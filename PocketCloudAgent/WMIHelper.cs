/*
 * Reads and changes Remote Desktop settings and checks group membership through WMI.
 * GetWin32ManagementObjects and GetTSManagementObjects both connect with packet-privacy
 * authentication and return every instance of a class, or null after logging an error.
 * GetTSManagementObjects picks its namespace from the NT major version that GetWindowsNTKernel
 * returns. The other methods build on those two calls and turn failures into fixed fallback
 * values: -1, null, 0 or false.
 */
using System;
using System.Management;

namespace PocketCloudAgent
{
    class WMIHelper
    {
        /// <summary>
        /// Major-version threshold that GetTSManagementObjects uses to choose its namespace.
        /// </summary>
        private const int WINDOWS_NT6_KERNEL = 6;
        /// <summary>
        /// Returns the major version only on the Win32NT platform and -1 otherwise; -1 compares
        /// below 6, so callers then use root\CIMV2.
        /// </summary>
        public static int GetWindowsNTKernel()
        {
            OperatingSystem osVersion = System.Environment.OSVersion;
            if (osVersion.Platform == PlatformID.Win32NT)
            {
                return osVersion.Version.Major;
            }
            return -1;
        }

        /// <summary>
        /// Loads the class definition with Get and then returns its instances. On any error it logs
        /// the message and returns null, so a caller's foreach over the result throws inside that
        /// caller's own try block.
        /// </summary>
        public static ManagementObjectCollection GetWin32ManagementObjects(string classname)
        {
            try
            {
                ManagementPath mypath = new ManagementPath();
                // The Win32 classes (Win32_GroupUser ...) are in root\CIMV2 on every Windows.
                mypath.NamespacePath = @"\root\CIMV2";
                mypath.ClassName = classname;
                ConnectionOptions options = new ConnectionOptions();
                // PacketPrivacy makes the WMI connection both sign and encrypt its packets.
                options.Authentication = AuthenticationLevel.PacketPrivacy;
                ManagementScope scope = new ManagementScope(mypath, options);
                ObjectGetOptions optionsObject = new ObjectGetOptions();
                ManagementClass master = new ManagementClass(scope, mypath, optionsObject);
                master.Get();
                return master.GetInstances();
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Works like GetWin32ManagementObjects, but below NT major version 6 (including the -1
        /// non-NT case) it uses root\CIMV2, and from 6 upward it uses root\CIMV2\TerminalServices.
        /// </summary>
        public static ManagementObjectCollection GetTSManagementObjects(string classname)
        {
            try
            {
                ManagementPath mypath = new ManagementPath();
                if (GetWindowsNTKernel() < WINDOWS_NT6_KERNEL)
                {
                    mypath.NamespacePath = @"\root\CIMV2";
                }
                else
                {
                    mypath.NamespacePath = @"\root\CIMV2\TerminalServices";
                }
                mypath.ClassName = classname;
                ConnectionOptions options = new ConnectionOptions();
                options.Authentication = AuthenticationLevel.PacketPrivacy;
                ManagementScope scope = new ManagementScope(mypath, options);
                ObjectGetOptions optionsObject = new ObjectGetOptions();
                ManagementClass master = new ManagementClass(scope, mypath, optionsObject);
                master.Get();
                return master.GetInstances();
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Invokes the method only on the first Win32_TerminalServiceSetting instance and returns
        /// 0. An empty collection, or a null one whose foreach throws, gives -1.
        /// </summary>
        public static int SetTSSettings(string methodname, object[] values)
        {
            try
            {
                ManagementObjectCollection tscollection = WMIHelper.GetTSManagementObjects(@"Win32_TerminalServiceSetting");
                foreach (ManagementObject settings in tscollection)
                {
                    settings.InvokeMethod(methodname, values);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSSettings: " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Scans the instances in order and returns the first property whose name matches paramname
        /// exactly (case-sensitive). It returns null when nothing matches, when that property's
        /// value is null, or on any error.
        /// </summary>
        public static object ReadWMIValue(string classname,string paramname)
        {
            try
            {
                ManagementObjectCollection tscollection = WMIHelper.GetTSManagementObjects(classname);

                foreach (ManagementObject settings in tscollection)
                {
                    foreach (PropertyData prop in settings.Properties)
                    {
                        if (prop.Name.Equals(paramname))
                        {
                            return prop.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSSettings: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Uses the first instance whose TerminalName contains "RDP-Tcp". The uint unboxing
        /// succeeds only if the WMI value is a boxed uint; otherwise the cast throws and the method
        /// returns 0, as it also does when no instance matches.
        /// </summary>
        public static uint ReadParamTSClientSettings(string paramname)
        {
            try
            {
                ManagementObjectCollection tscollection = WMIHelper.GetTSManagementObjects("Win32_TSClientSetting");

                foreach (ManagementObject settings in tscollection)
                {
                    if (settings["TerminalName"].ToString().Contains("RDP-Tcp"))
                    {
                        return (uint)settings[paramname];
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSClientSettings(" + paramname + ") : " + ex.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Walks every Win32_GroupUser association and returns true as soon as a local user account
        /// with the same bare name belongs to a group whose name contains either of the two
        /// strings.
        /// </summary>
        public static bool IsUserHasRDPPrivlege(string username)
        {
            try
            {
                ManagementObjectCollection collection = WMIHelper.GetWin32ManagementObjects("Win32_GroupUser");
                foreach (ManagementObject groupUser in collection)
                {
                    ManagementPath path = new ManagementPath(groupUser["PartComponent"].ToString());
                    if (path.ClassName == "Win32_UserAccount")
                    {
                        //read the logged user name
                        string[] userKeys = path.RelativePath.Split(",".ToCharArray());
                        // For a relative path such as Win32_UserAccount.Domain="DOM",Name="user1",
                        // the comma split gives Name="user1" at index 1; the text after '=' has
                        // its quotes turned to spaces and trimmed, giving user1.
                        string sUser = userKeys[1].Substring(userKeys[1].IndexOf("=") + 1).Replace("\"", " ").Trim();

                        // The whole account name, without the caller's DOMAIN\ part.
                        if (sUser.Equals(username.Substring(username.LastIndexOf('\\') + 1), StringComparison.OrdinalIgnoreCase))
                        {
                            ManagementPath gpath = new ManagementPath(groupUser["GroupComponent"].ToString());
                            string[] groupKeys = gpath.RelativePath.Split(",".ToCharArray());
                            // The same parse on the group path, for example
                            // Win32_Group.Domain="DOM",Name="Administrators", gives
                            // Administrators.
                            string groupName = groupKeys[1].Substring(groupKeys[1].IndexOf("=") + 1).Replace("\"", " ").Trim();
                            // This is a substring match, so "Administrators" passes. The account's
                            // domain is never compared.
                            if (groupName.Contains("Administrator") || groupName.Contains("Remote Desktop Users"))
                            {
                                return true;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Utility.LogMessage("ReadParamTSClientSettings: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the read value is 0. A failed read also returns 0, so it reports
        /// true as well.
        /// </summary>
        public static bool IsDriveMappingEnabled()
        {
            if (0 == ReadParamTSClientSettings("DriveMapping"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule as IsDriveMappingEnabled: any 0, including the fallback from a failed read,
        /// gives true.
        /// </summary>
        public static bool IsPrinterRedirectionEnabled()
        {
            if (0 == ReadParamTSClientSettings("WindowsPrinterMapping"))
            {
                return true;
            }

            return false;
        }
    }
}
