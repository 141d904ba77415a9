using System;
using System.Windows.Forms;

namespace PocketCloudAgent
{
    /// <summary>
    /// Main window of the setup wizard (issue 3: not finished yet).
    /// </summary>
    public class InstallWizardMainForm : Form
    {
        public InstallWizardMainForm(bool DiagnoseMode)
        {
        }

        public static void AddCurrentUserToRdpGroup()
        {
        }
    }
}
