namespace PocketCloudAgent
{
    partial class CompleteWizardScreen2
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompleteWizardScreen2));
            this.CompleteScreen2FinishButton = new System.Windows.Forms.Button();
            this.BackgroundPanel = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.LearnMore = new System.Windows.Forms.LinkLabel();
            this.WebsiteLabel = new System.Windows.Forms.Label();
            this.PocketCloudBadgePictureBox = new System.Windows.Forms.PictureBox();
            this.GooglePlayBadgePictureBox = new System.Windows.Forms.PictureBox();
            this.IOSBadgePictureBox = new System.Windows.Forms.PictureBox();
            this.AppstoreLabel = new System.Windows.Forms.Label();
            this.CompleteScreen2DescrLabel = new System.Windows.Forms.Label();
            this.AccessHeadingLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.BackgroundPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PocketCloudBadgePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GooglePlayBadgePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.IOSBadgePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // CompleteScreen2FinishButton
            // 
            resources.ApplyResources(this.CompleteScreen2FinishButton, "CompleteScreen2FinishButton");
            this.CompleteScreen2FinishButton.Name = "CompleteScreen2FinishButton";
            this.CompleteScreen2FinishButton.UseVisualStyleBackColor = true;
            this.CompleteScreen2FinishButton.Click += new System.EventHandler(this.CompleteScreen2FinishButton_Click);
            // 
            // BackgroundPanel
            // 
            this.BackgroundPanel.BackgroundImage = global::PocketCloudAgent.Properties.Resources.blue_background;
            resources.ApplyResources(this.BackgroundPanel, "BackgroundPanel");
            this.BackgroundPanel.Controls.Add(this.label3);
            this.BackgroundPanel.Controls.Add(this.LearnMore);
            this.BackgroundPanel.Controls.Add(this.WebsiteLabel);
            this.BackgroundPanel.Controls.Add(this.PocketCloudBadgePictureBox);
            this.BackgroundPanel.Controls.Add(this.GooglePlayBadgePictureBox);
            this.BackgroundPanel.Controls.Add(this.IOSBadgePictureBox);
            this.BackgroundPanel.Controls.Add(this.AppstoreLabel);
            this.BackgroundPanel.Controls.Add(this.CompleteScreen2DescrLabel);
            this.BackgroundPanel.Controls.Add(this.AccessHeadingLabel);
            this.BackgroundPanel.Controls.Add(this.pictureBox1);
            this.BackgroundPanel.Name = "BackgroundPanel";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(42)))), ((int)(((byte)(172)))), ((int)(((byte)(233)))));
            this.label3.Cursor = System.Windows.Forms.Cursors.Hand;
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Name = "label3";
            this.label3.Click += new System.EventHandler(this.WebPortal_Click);
            // 
            // LearnMore
            // 
            resources.ApplyResources(this.LearnMore, "LearnMore");
            this.LearnMore.BackColor = System.Drawing.Color.Transparent;
            this.LearnMore.Cursor = System.Windows.Forms.Cursors.Hand;
            this.LearnMore.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(203)))), ((int)(((byte)(39)))));
            this.LearnMore.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(203)))), ((int)(((byte)(39)))));
            this.LearnMore.Name = "LearnMore";
            this.LearnMore.TabStop = true;
            this.LearnMore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LearnMore_LinkClicked);
            // 
            // WebsiteLabel
            // 
            resources.ApplyResources(this.WebsiteLabel, "WebsiteLabel");
            this.WebsiteLabel.AutoEllipsis = true;
            this.WebsiteLabel.BackColor = System.Drawing.Color.Transparent;
            this.WebsiteLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.WebsiteLabel.Name = "WebsiteLabel";
            // 
            // PocketCloudBadgePictureBox
            // 
            this.PocketCloudBadgePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.PocketCloudBadgePictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.pocketcloud_icon;
            resources.ApplyResources(this.PocketCloudBadgePictureBox, "PocketCloudBadgePictureBox");
            this.PocketCloudBadgePictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.PocketCloudBadgePictureBox.Name = "PocketCloudBadgePictureBox";
            this.PocketCloudBadgePictureBox.TabStop = false;
            this.PocketCloudBadgePictureBox.Click += new System.EventHandler(this.WebPortal_Click);
            // 
            // GooglePlayBadgePictureBox
            // 
            this.GooglePlayBadgePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.GooglePlayBadgePictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.google_play_logo;
            resources.ApplyResources(this.GooglePlayBadgePictureBox, "GooglePlayBadgePictureBox");
            this.GooglePlayBadgePictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.GooglePlayBadgePictureBox.Name = "GooglePlayBadgePictureBox";
            this.GooglePlayBadgePictureBox.TabStop = false;
            this.GooglePlayBadgePictureBox.Click += new System.EventHandler(this.GooglePlayBadgePictureBox_Click);
            // 
            // IOSBadgePictureBox
            // 
            this.IOSBadgePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.IOSBadgePictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.ios_appstore;
            resources.ApplyResources(this.IOSBadgePictureBox, "IOSBadgePictureBox");
            this.IOSBadgePictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.IOSBadgePictureBox.Name = "IOSBadgePictureBox";
            this.IOSBadgePictureBox.TabStop = false;
            this.IOSBadgePictureBox.Click += new System.EventHandler(this.IOSBadgePictureBox_Click);
            // 
            // AppstoreLabel
            // 
            resources.ApplyResources(this.AppstoreLabel, "AppstoreLabel");
            this.AppstoreLabel.AutoEllipsis = true;
            this.AppstoreLabel.BackColor = System.Drawing.Color.Transparent;
            this.AppstoreLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.AppstoreLabel.Name = "AppstoreLabel";
            // 
            // CompleteScreen2DescrLabel
            // 
            resources.ApplyResources(this.CompleteScreen2DescrLabel, "CompleteScreen2DescrLabel");
            this.CompleteScreen2DescrLabel.AutoEllipsis = true;
            this.CompleteScreen2DescrLabel.BackColor = System.Drawing.Color.Transparent;
            this.CompleteScreen2DescrLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.CompleteScreen2DescrLabel.Name = "CompleteScreen2DescrLabel";
            // 
            // AccessHeadingLabel
            // 
            resources.ApplyResources(this.AccessHeadingLabel, "AccessHeadingLabel");
            this.AccessHeadingLabel.BackColor = System.Drawing.Color.Transparent;
            this.AccessHeadingLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.AccessHeadingLabel.Name = "AccessHeadingLabel";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = global::PocketCloudAgent.Properties.Resources.big_logo_last_screen;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // CompleteWizardScreen2
            // 
            this.AcceptButton = this.CompleteScreen2FinishButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.CompleteScreen2FinishButton);
            this.Controls.Add(this.BackgroundPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompleteWizardScreen2";
            this.Load += new System.EventHandler(this.CompleteWizardScreen2_Load);
            this.Shown += new System.EventHandler(this.CompleteWizardScreen2_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CompleteWizardScreen2_FormClosing);
            this.BackgroundPanel.ResumeLayout(false);
            this.BackgroundPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PocketCloudBadgePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GooglePlayBadgePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.IOSBadgePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel BackgroundPanel;
        private System.Windows.Forms.Button CompleteScreen2FinishButton;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label AccessHeadingLabel;
        private System.Windows.Forms.Label CompleteScreen2DescrLabel;
        private System.Windows.Forms.Label AppstoreLabel;
        private System.Windows.Forms.PictureBox IOSBadgePictureBox;
        private System.Windows.Forms.PictureBox GooglePlayBadgePictureBox;
        private System.Windows.Forms.PictureBox PocketCloudBadgePictureBox;
        private System.Windows.Forms.Label WebsiteLabel;
        private System.Windows.Forms.LinkLabel LearnMore;
        private System.Windows.Forms.Label label3;
        public ServiceCommandHandler serviceCommandHandler;
    }
}
