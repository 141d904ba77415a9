/*
 * Starts the agent either as a headless Remote Desktop setup or as the install wizard window,
 * depending on the first command-line argument. With "-r", it enables Remote Desktop connections
 * through WMI, grants the current user Remote Desktop access if needed, and exits without showing
 * any window. Otherwise it opens the wizard centered on screen, in diagnose mode when the argument
 * is "-u".
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace PocketCloudAgent
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool DiagnoseMode = false;

            // Only the first argument is checked, as an exact case-sensitive match, and any other
            // value falls through to the normal wizard.
            if (args.Length > 0 && args[0].Equals("-u"))
            {
                DiagnoseMode = true;
            }
            else if (args.Length > 0 && args[0].Equals("-r"))
            {
                ConfigureRemoteDesktop();
                Application.Exit();
                return;
            }

            	Application.Run(new InstallWizardMainForm(DiagnoseMode) { StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, 
                    WindowState = System.Windows.Forms.FormWindowState.Normal });
        }


        /// <summary>
        /// Returns 0 when the OS does not support Remote Desktop or setup succeeds, the WMI result
        /// code when enabling connections fails, and -1 on any exception.
        /// </summary>
        static private int ConfigureRemoteDesktop()
        {
            int ret = 0;
            try
            {
                StringBuilder sb = new StringBuilder(256);
                if (Utility.IsRdpSupportedinCurrentOS(sb))
                {
                    object[] remoteAccessParams = new object[] { 1, 1 };
                    ret = WMIHelper.SetTSSettings("SetAllowTSConnections", remoteAccessParams);
                    // The user is checked and added to the Remote Desktop group only after
                    // connections were enabled without error.
                    if (ret == 0) // no error
                    {
                        string name = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                        if (!WMIHelper.IsUserHasRDPPrivlege(name))
                        {
                            InstallWizardMainForm.AddCurrentUserToRdpGroup();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return ret;
        }
    }
}
