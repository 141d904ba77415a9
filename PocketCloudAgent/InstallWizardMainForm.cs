using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PocketCloudAgent
{
    /// <summary>
    /// Main window of the setup wizard. It is not seen itself: where it would appear, the first
    /// wizard page (GoogleLoginScreen) opens, and when that page closes (each page closes the one
    /// before it), this window closes and the program ends.
    /// </summary>
    public class InstallWizardMainForm : Form
    {
        private GoogleLoginScreen loginScreen = null;

        /// <summary>
        /// DiagnoseMode (-u): the wizard also writes what it does to the application debug log.
        /// </summary>
        public InstallWizardMainForm(bool DiagnoseMode)
        {
            if (DiagnoseMode)
            {
                StartDiagnoseLog();
            }
            Utility.LogMessage("InstallWizardMainForm: wizard started, diagnose mode " + DiagnoseMode);
        }

        /// <summary>
        /// The application debug log writes only when DebugEnable is set in the registry. It is
        /// set while the log opens and then put back, so the service's own setting stays as it was.
        /// </summary>
        private static void StartDiagnoseLog()
        {
            const string keyName = @"Software\Talnerel\PocketCloud Windows Companion";
            int debugEnable = Utility.GetDWORDFromRegistry(Registry.LocalMachine, keyName, "DebugEnable", 0);
            Utility.SetDWORDToRegistry(Registry.LocalMachine, keyName, "DebugEnable", 1);
            TalnerelDebug.InitDebug(CommandInfo.AppType.APPTYPE_APPLICATION);
            Utility.SetDWORDToRegistry(Registry.LocalMachine, keyName, "DebugEnable", debugEnable);
        }

        /// <summary>
        /// Application.Run makes this window visible: it is hidden again at once, before it can
        /// paint, and the first page is shown in its place.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            if (value && loginScreen == null)
            {
                base.SetVisibleCore(false);
                loginScreen = new GoogleLoginScreen();
                loginScreen.StartPosition = StartPosition;
                loginScreen.FormClosed += new FormClosedEventHandler(loginScreen_FormClosed);
                Utility.LogMessage("InstallWizardMainForm: showing the sign-in page");
                loginScreen.Show();
            }
        }

        private void loginScreen_FormClosed(object sender, FormClosedEventArgs e)
        {
            Utility.LogMessage("InstallWizardMainForm: the wizard's pages are closed, exiting");
            Close();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            public string lgrmi3_domainandname;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAddMembers(string servername, string groupname, int level,
                                                          ref LOCALGROUP_MEMBERS_INFO_3 buf, int totalentries);

        private const int ERROR_MEMBER_IN_ALIAS = 1378;

        /// <summary>
        /// Adds the current Windows user (DOMAIN\name) to the local "Remote Desktop Users"
        /// group (already being a member is no error).
        /// </summary>
        public static void AddCurrentUserToRdpGroup()
        {
            try
            {
                LOCALGROUP_MEMBERS_INFO_3 member = new LOCALGROUP_MEMBERS_INFO_3();
                member.lgrmi3_domainandname = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                int status = NetLocalGroupAddMembers(null, "Remote Desktop Users", 3, ref member, 1);
                if (status != 0 && status != ERROR_MEMBER_IN_ALIAS)
                {
                    Utility.LogMessage("AddCurrentUserToRdpGroup: " + member.lgrmi3_domainandname + " not added, error " + status);
                }
            }
            catch (Exception exp)
            {
                Utility.LogMessage("AddCurrentUserToRdpGroup: " + exp.Message);
            }
        }
    }
}
