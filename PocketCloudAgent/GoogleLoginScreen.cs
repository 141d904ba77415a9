/*
 * Runs the sign-in page of a setup wizard. It takes a user name and password and checks them
 * through ServiceCommandHandler.Login on a worker thread. It moves on to CompleteWizardScreen1 on
 * success, on Skip, or when both fields are empty. The worker touches controls only through
 * Invoke, so reading the fields, reporting success and reporting failure all run on the form's
 * thread. After moving on, the page stays hidden and closes itself when the next page closes, and
 * the user name box fills in a domain after an "@" or when focus leaves a name without one.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Drawing;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Threading;



namespace PocketCloudAgent
{
    /// <summary>
    /// First wizard page. The user either signs in with a Gmail address or skips, and both paths
    /// lead to CompleteWizardScreen1.
    /// </summary>
    public class GoogleLoginScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel BackgroundPanel;
        private System.Windows.Forms.Button GoogleNextButton;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label GoogleLoginHeadingLabel;
        private System.Windows.Forms.Label GoogleLoginDescrLabel;
        private System.Windows.Forms.TextBox PasswordTextBox;
        private System.Windows.Forms.TextBox UserNameTextBox;
        private System.Windows.Forms.Label PasswordLabel;
        private System.Windows.Forms.Label EmailLabel;
        private System.Windows.Forms.LinkLabel CreateGmailLabel;
        private System.Windows.Forms.Label LoginStatusLabel;
        private System.Windows.Forms.PictureBox LoginSpinnerPictureBox;
        private System.Windows.Forms.Label SigninLabel2;
        private System.Windows.Forms.PictureBox strokePictureBox;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button GoogleSkipButton;
        /// <summary>
        /// Created in the constructor with all four arguments null. Login closes it and sets it to
        /// null after a successful sign-in.
        /// </summary>
        public ServiceCommandHandler serviceCommandHandler = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GoogleLoginScreen));
            this.GoogleNextButton = new System.Windows.Forms.Button();
            this.BackgroundPanel = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.strokePictureBox = new System.Windows.Forms.PictureBox();
            this.SigninLabel2 = new System.Windows.Forms.Label();
            this.LoginSpinnerPictureBox = new System.Windows.Forms.PictureBox();
            this.LoginStatusLabel = new System.Windows.Forms.Label();
            this.CreateGmailLabel = new System.Windows.Forms.LinkLabel();
            this.PasswordTextBox = new System.Windows.Forms.TextBox();
            this.UserNameTextBox = new System.Windows.Forms.TextBox();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.EmailLabel = new System.Windows.Forms.Label();
            this.GoogleLoginDescrLabel = new System.Windows.Forms.Label();
            this.GoogleLoginHeadingLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.GoogleSkipButton = new System.Windows.Forms.Button();
            this.BackgroundPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.strokePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LoginSpinnerPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // GoogleNextButton
            // 
            resources.ApplyResources(this.GoogleNextButton, "GoogleNextButton");
            this.GoogleNextButton.Name = "GoogleNextButton";
            this.GoogleNextButton.UseVisualStyleBackColor = true;
            this.GoogleNextButton.Click += new System.EventHandler(this.GoogleNextButton_Click);
            // 
            // BackgroundPanel
            // 
            this.BackgroundPanel.BackgroundImage = global::PocketCloudAgent.Properties.Resources.blue_background;
            resources.ApplyResources(this.BackgroundPanel, "BackgroundPanel");
            this.BackgroundPanel.Controls.Add(this.label1);
            this.BackgroundPanel.Controls.Add(this.strokePictureBox);
            this.BackgroundPanel.Controls.Add(this.SigninLabel2);
            this.BackgroundPanel.Controls.Add(this.LoginSpinnerPictureBox);
            this.BackgroundPanel.Controls.Add(this.LoginStatusLabel);
            this.BackgroundPanel.Controls.Add(this.CreateGmailLabel);
            this.BackgroundPanel.Controls.Add(this.PasswordTextBox);
            this.BackgroundPanel.Controls.Add(this.UserNameTextBox);
            this.BackgroundPanel.Controls.Add(this.PasswordLabel);
            this.BackgroundPanel.Controls.Add(this.EmailLabel);
            this.BackgroundPanel.Controls.Add(this.GoogleLoginDescrLabel);
            this.BackgroundPanel.Controls.Add(this.GoogleLoginHeadingLabel);
            this.BackgroundPanel.Controls.Add(this.pictureBox1);
            this.BackgroundPanel.Controls.Add(this.pictureBox2);
            this.BackgroundPanel.Name = "BackgroundPanel";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.AutoEllipsis = true;
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.ForeColor = System.Drawing.Color.Gray;
            this.label1.Name = "label1";
            // 
            // strokePictureBox
            // 
            this.strokePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.strokePictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.stroke;
            resources.ApplyResources(this.strokePictureBox, "strokePictureBox");
            this.strokePictureBox.Name = "strokePictureBox";
            this.strokePictureBox.TabStop = false;
            // 
            // SigninLabel2
            // 
            resources.ApplyResources(this.SigninLabel2, "SigninLabel2");
            this.SigninLabel2.AutoEllipsis = true;
            this.SigninLabel2.BackColor = System.Drawing.Color.White;
            this.SigninLabel2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(172)))), ((int)(((byte)(233)))));
            this.SigninLabel2.Name = "SigninLabel2";
            // 
            // LoginSpinnerPictureBox
            // 
            this.LoginSpinnerPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.LoginSpinnerPictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.spinner;
            resources.ApplyResources(this.LoginSpinnerPictureBox, "LoginSpinnerPictureBox");
            this.LoginSpinnerPictureBox.Name = "LoginSpinnerPictureBox";
            this.LoginSpinnerPictureBox.TabStop = false;
            // 
            // LoginStatusLabel
            // 
            resources.ApplyResources(this.LoginStatusLabel, "LoginStatusLabel");
            this.LoginStatusLabel.AutoEllipsis = true;
            this.LoginStatusLabel.BackColor = System.Drawing.Color.Transparent;
            this.LoginStatusLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.LoginStatusLabel.Name = "LoginStatusLabel";
            // 
            // CreateGmailLabel
            // 
            this.CreateGmailLabel.ActiveLinkColor = System.Drawing.SystemColors.ButtonHighlight;
            resources.ApplyResources(this.CreateGmailLabel, "CreateGmailLabel");
            this.CreateGmailLabel.BackColor = System.Drawing.Color.White;
            this.CreateGmailLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.CreateGmailLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.CreateGmailLabel.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(172)))), ((int)(((byte)(233)))));
            this.CreateGmailLabel.Name = "CreateGmailLabel";
            this.CreateGmailLabel.TabStop = true;
            this.CreateGmailLabel.VisitedLinkColor = System.Drawing.SystemColors.ButtonHighlight;
            this.CreateGmailLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CreateGmailLabel_LinkClicked);
            // 
            // PasswordTextBox
            // 
            resources.ApplyResources(this.PasswordTextBox, "PasswordTextBox");
            this.PasswordTextBox.Name = "PasswordTextBox";
            this.PasswordTextBox.UseSystemPasswordChar = true;
            // 
            // UserNameTextBox
            // 
            this.UserNameTextBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            resources.ApplyResources(this.UserNameTextBox, "UserNameTextBox");
            this.UserNameTextBox.Name = "UserNameTextBox";
            this.UserNameTextBox.TextChanged += new System.EventHandler(this.UserNameTextBox_TextChanged);
            this.UserNameTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.UserNameTextBox_Validating);
            // 
            // PasswordLabel
            // 
            resources.ApplyResources(this.PasswordLabel, "PasswordLabel");
            this.PasswordLabel.AutoEllipsis = true;
            this.PasswordLabel.BackColor = System.Drawing.Color.White;
            this.PasswordLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(172)))), ((int)(((byte)(233)))));
            this.PasswordLabel.Name = "PasswordLabel";
            // 
            // EmailLabel
            // 
            resources.ApplyResources(this.EmailLabel, "EmailLabel");
            this.EmailLabel.AutoEllipsis = true;
            this.EmailLabel.BackColor = System.Drawing.Color.White;
            this.EmailLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(172)))), ((int)(((byte)(233)))));
            this.EmailLabel.Name = "EmailLabel";
            // 
            // GoogleLoginDescrLabel
            // 
            resources.ApplyResources(this.GoogleLoginDescrLabel, "GoogleLoginDescrLabel");
            this.GoogleLoginDescrLabel.AutoEllipsis = true;
            this.GoogleLoginDescrLabel.BackColor = System.Drawing.Color.Transparent;
            this.GoogleLoginDescrLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.GoogleLoginDescrLabel.Name = "GoogleLoginDescrLabel";
            // 
            // GoogleLoginHeadingLabel
            // 
            resources.ApplyResources(this.GoogleLoginHeadingLabel, "GoogleLoginHeadingLabel");
            this.GoogleLoginHeadingLabel.BackColor = System.Drawing.Color.Transparent;
            this.GoogleLoginHeadingLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.GoogleLoginHeadingLabel.Name = "GoogleLoginHeadingLabel";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = global::PocketCloudAgent.Properties.Resources.auto_discovery_icon;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.BackgroundImage = global::PocketCloudAgent.Properties.Resources.google_background;
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.Image = global::PocketCloudAgent.Properties.Resources.google_background;
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            // 
            // GoogleSkipButton
            // 
            resources.ApplyResources(this.GoogleSkipButton, "GoogleSkipButton");
            this.GoogleSkipButton.Name = "GoogleSkipButton";
            this.GoogleSkipButton.UseVisualStyleBackColor = true;
            this.GoogleSkipButton.Click += new System.EventHandler(this.GoogleSkipButton_Click);
            // 
            // GoogleLoginScreen
            // 
            this.AcceptButton = this.GoogleNextButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.GoogleSkipButton);
            this.Controls.Add(this.GoogleNextButton);
            this.Controls.Add(this.BackgroundPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GoogleLoginScreen";
            this.BackgroundPanel.ResumeLayout(false);
            this.BackgroundPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.strokePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LoginSpinnerPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public GoogleLoginScreen()
        {
            InitializeComponent();
            // The spinner and status text appear only while a login is running.
            LoginSpinnerPictureBox.Visible = false;
            LoginStatusLabel.Text = "";
            serviceCommandHandler = new ServiceCommandHandler(null, null, null, null);
        }

        private void GoogleNextButton_Click(object sender, EventArgs e)
        {
            // With both fields empty, the page moves on as Skip does and never contacts the
            // service.
            if (Utility.IsStringEmpty(UserNameTextBox.Text) && Utility.IsStringEmpty(PasswordTextBox.Text))
            {
                OnLoginSuccessfull();
                return;
            }
            // Next stays disabled while the worker runs. OnLoginFailure turns it back on, and on
            // success the form is hidden.
            GoogleNextButton.Enabled = false;
            LoginStatusLabel.ForeColor = Color.White;
            LoginStatusLabel.Text = Properties.Resources.WINCOMPWIZ_STRING1;
            LoginSpinnerPictureBox.Image = PocketCloudAgent.Properties.Resources.spinner;
            LoginSpinnerPictureBox.Visible = true;
            // Login runs on its own thread so the form keeps painting. A new Thread is foreground
            // by default.
            Thread worker = new Thread(LoginThread);
            // LoginThread is static, so the form itself goes in as the thread parameter.
            worker.Start(this);
        }

        /// <summary>
        /// Called only from LoginThread. It returns after either OnLoginSuccessfull or
        /// OnLoginFailure has run on the form's thread, or it throws to LoginThread if the login
        /// call or an Invoke fails.
        /// </summary>
        public void Login()
        {
            // The worker reads the fields on the thread that created them.
            string username = null, password = null;
            this.Invoke((MethodInvoker)delegate
            {
                username = UserNameTextBox.Text;
                password = PasswordTextBox.Text;
            });
            // Both username and password are set by the Invoke above, which returns only after its
            // delegate has run, so neither is still null here.
            Int32 login_status = serviceCommandHandler.Login(username, password);

            // A status of 0 means success. Any other value is passed to OnLoginFailure as the
            // error code.
            if (login_status == 0)
            {
                // The handler is dropped only on success, so a failed attempt keeps it for a
                // retry.
                serviceCommandHandler.CloseServiceLink();
                serviceCommandHandler = null;

                // Controls may only be touched on the thread that created them. Invoke runs this
                // there and blocks the worker until it finishes.
                this.Invoke((MethodInvoker)delegate
                {
                    OnLoginSuccessfull();
                });
            }
            else
            {
                this.Invoke((MethodInvoker)delegate
                {
                    // The status goes to ShowLoginError unchanged as the error code.
                    OnLoginFailure(login_status);
                });
                return;
            }
        }

        /// <summary>
        /// Catching everything keeps an exception from ending the process, which is what an
        /// unhandled exception on a thread does in .NET.
        /// </summary>
        public static void LoginThread(object parameter)
        {
            GoogleLoginScreen loginScreen = (GoogleLoginScreen)parameter;
            try
            {
                loginScreen.Login();
            }
            catch (Exception e)
            {
                // The spinner stops, Next works again and the generic login error is shown; a
                // page that is gone has nothing left to show it on.
                Utility.LogMessage("GoogleLoginScreen- LoginThread: " + e.Message);
                try
                {
                    loginScreen.Invoke((MethodInvoker)delegate
                    {
                        loginScreen.OnLoginFailure(-1);
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Passing this as the owner makes the dialog modal to this page, and Show returns only
        /// when the user dismisses it.
        /// </summary>
        public void ShowErrorMessage(string message)
        {
            MessageBox.Show(this, message,
                            Properties.Resources.WINCOMP_STRING21,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
        }

        /// <summary>
        /// Codes not listed here get only the generic login-failed text.
        /// </summary>
        public void ShowLoginError(int retErrorCode)
        {
            // Each case builds its text from resource strings joined by spaces and line breaks;
            // the device-limit case joins five of them.
            switch (retErrorCode)
            {
                case (int)StatusCode.AGENT_URL_CONNECTION_FAILED_ERROR:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING65);
                    break;

                case (int)StatusCode.AGENT_LOGIN_REJECTED_ERROR:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING4 + " \n" + Properties.Resources.WINCOMP_STRING66);
                    break;
                case (int)StatusCode.AGENT_UNREGISTERED_USER_ERROR:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING4 + " \n" + Properties.Resources.WINCOMP_STRING67);
                    break;

                case (int)StatusCode.AGENT_DEVICE_LIMIT_REACHED_ERROR:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING7 + " " + Properties.Resources.WINCOMP_STRING8 + " \n" + Properties.Resources.WINCOMP_STRING9 + " \n" + Properties.Resources.WINCOMP_STRING10 + " \n" + Properties.Resources.WINCOMP_STRING11);
                    break;
                case (int)StatusCode.AGENT_USERNAME_UPDATE_EMAIL_REQUIRED_ERROR:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING4 + " \n" + Properties.Resources.WINCOMP_STRING69 + " \n" + Properties.Resources.WINCOMP_STRING70);
                    break;

                // The -1 from LoginThread, and any code without a case, lands here.
                default:
                    ShowErrorMessage(Properties.Resources.WINCOMP_STRING4);
                    break;
            }
        }

        /// <summary>
        /// Runs on the form's thread. Because MessageBox.Show blocks, the spinner is hidden before
        /// the error dialog appears, and Next is enabled again only after the user closes it.
        /// </summary>
        private void OnLoginFailure(int errorcode)
        {
            LoginSpinnerPictureBox.Visible = false;
            LoginStatusLabel.Text = "";
            ShowLoginError(errorcode);
            GoogleNextButton.Enabled = true;
        }

        /// <summary>
        /// The page is only hidden. It closes when the completion screen closes, so closing the
        /// last page closes the whole chain.
        /// </summary>
        public void OnLoginSuccessfull()
        {
            Hide();
            CompleteWizardScreen1 completeScreen1 = new CompleteWizardScreen1();
            completeScreen1.FormClosed += new FormClosedEventHandler(completeScreen1_FormClosed);
            completeScreen1.StartPosition = FormStartPosition.Manual;
            // The next page opens where this one stood, so the wizard appears to change pages in
            // place.
            completeScreen1.Location = this.Location;
            // Show is not modal, so this returns at once, which lets the login worker's Invoke
            // finish.
            completeScreen1.Show();
        }

        private void completeScreen1_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                Close();
            }
            catch { }
        }

        /// <summary>
        /// This is static, so every instance of the form shares it. It holds the text length seen
        /// on the previous change.
        /// </summary>
        static int lastUserNameLength = -1;

        private void UserNameTextBox_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // A shrinking text only records its new length. Example: with "bob@" plus the
                // selected domain (13 characters), Backspace removes the selection and leaves
                // "bob@" at 4 characters, which is shorter, so the domain is not added again.
                if (lastUserNameLength > UserNameTextBox.Text.Length)
                {
                    lastUserNameLength = UserNameTextBox.Text.Length;
                    return;
                }
                // Because the field starts at -1, the first change is always treated as growth.
                lastUserNameLength = UserNameTextBox.Text.Length;
                // Only a first "@" typed at the end adds the domain. Setting Text re-enters this
                // handler, but the length grows from 4 to 13 and the text no longer ends with "@",
                // so it stops there.
                if (UserNameTextBox.Text.EndsWith("@") && !UserNameTextBox.Text.Substring(0, UserNameTextBox.Text.Length - 1).Contains("@"))
                {
                    // The caret is read before Text is reassigned and put back afterwards, so it
                    // stays right after the "@".
                    int selectionstart = UserNameTextBox.SelectionStart;
                    UserNameTextBox.Text += "gmail.com";
                    // The added "gmail.com" is left selected, so typing another domain replaces
                    // it.
                    UserNameTextBox.SelectionStart = selectionstart;
                    UserNameTextBox.SelectionLength = "gmail.com".Length;
                }
            }
            catch { }
        }

        /// <summary>
        /// e.Cancel is never set, so focus always leaves. Example: "bob" becomes "bob@" with the
        /// domain appended. The resulting TextChanged sees growth, but the text no longer ends with
        /// "@", so nothing more is added.
        /// </summary>
        private void UserNameTextBox_Validating(object sender, CancelEventArgs e)
        {
            // A bare name gets "@gmail.com" when focus leaves. Empty text is left alone, so the
            // skip path at Next still applies.
            if (UserNameTextBox.Text.Length > 0 && !UserNameTextBox.Text.Contains("@"))
            {
                UserNameTextBox.Text += "@gmail.com";
            }
        }

        private void CreateGmailLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // Process.Start with a web address opens it in the default browser. The link is
                // marked visited only if that call did not throw, and any failure is ignored.
                Process.Start("http://mail.google.com/mail/signup");
                CreateGmailLabel.LinkVisited = true;

            }
            catch { }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// This makes the same transition as a successful login, without contacting the service.
        /// </summary>
        private void GoogleSkipButton_Click(object sender, EventArgs e)
        {
            // Shows the next page exactly as OnLoginSuccessfull does. The two bodies are copies,
            // so a change to one needs the same change in the other.
            Hide();
            CompleteWizardScreen1 completeScreen1 = new CompleteWizardScreen1();
            completeScreen1.FormClosed += new FormClosedEventHandler(completeScreen1_FormClosed);
            completeScreen1.StartPosition = FormStartPosition.Manual;
            completeScreen1.Location = this.Location;
            completeScreen1.Show();
            
        }

    }
}
