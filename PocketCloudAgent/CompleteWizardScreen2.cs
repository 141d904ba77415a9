/*
 * Shows the wizard's last screen. The constructor that takes a bool also starts one background
 * update of presence through a new ServiceCommandHandler. Clicks on the badges, the link and the
 * portal text open web pages in the default browser and ignore any failure. When the form is first
 * shown, it sizes the portal badge from label3 and brings itself to the front.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PocketCloudAgent;
using System.Diagnostics;
using System.Threading;

namespace PocketCloudAgent
{
    public partial class CompleteWizardScreen2 : Form
    {
        public CompleteWizardScreen2()
        {
            InitializeComponent();
        }

        public CompleteWizardScreen2(bool updatepresence)
        {
            InitializeComponent();
            // The handler must exist before the thread starts, because the thread calls through it
            // straight away.
            serviceCommandHandler = new ServiceCommandHandler(null, null, null, null);
            Thread updatethread = new Thread(parameter => PresenceUpdateThread(parameter));
            // The form itself is passed as the thread parameter, and PresenceUpdateThread casts it
            // back.
            updatethread.Start(this);
        }

        private void UpdatePresence()
        {
            try
            {
                // This runs on the worker thread, and any exception is swallowed so a failed
                // update never escapes the thread.
                serviceCommandHandler.UpdatePresence();
            }
            catch { }
        }

        public static void PresenceUpdateThread(object parameter)
        {
            try
            {
                // A parameter of any other type throws InvalidCastException here, which the empty
                // catch absorbs.
                CompleteWizardScreen2 screen = (CompleteWizardScreen2)parameter;
                screen.UpdatePresence();
            }
            catch { }
        }


        private void CompleteScreen2FinishButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void LearnMore_Click(object sender, EventArgs e)
        {
            
        }

        private void IOSBadgePictureBox_Click(object sender, EventArgs e)
        {
            try
            {
                // Process.Start hands the URL to the shell, so it opens in the default browser.
                System.Diagnostics.Process.Start("http://itunes.apple.com/us/app/remote-desktop/idYOUR_APP_STORE_ID?mt=8");
            }
            catch { }
        }

        private void PocketCloudBadgePictureBox_Click(object sender, EventArgs e)
        {
            
        }

        private void GooglePlayBadgePictureBox_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://play.google.com/store/apps/details?id=YOUR_ANDROID_APP_ID&hl=en");
            }
            catch { }
        }

        private void LearnMore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://companion-portal.example");
            }
            catch { }
        }

        private void CompleteWizardScreen2_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The designer wires both label3 and the portal badge to this handler.
        /// </summary>
        private void WebPortal_Click(object sender, EventArgs e)
        {
            // Clicking on the portal text opens the web portal.
            try
            {
                System.Diagnostics.Process.Start("http://my.companion-portal.example");
            }
            catch { }
        }

        private void CompleteWizardScreen2_Shown(object sender, EventArgs e)
        {
        	// The badge is label3's size plus padding; for example, a 100x20 label gives a 125x35
        	// badge.
        	PocketCloudBadgePictureBox.Size = new Size(label3.Size.Width + 25, label3.Size.Height + 15);
        	BringToFront();
        	Activate();
        }

        private void CompleteWizardScreen2_FormClosing(object sender, FormClosingEventArgs e)
        {
        }
    }
}
