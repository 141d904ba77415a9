/*
 * Shows a wizard page with a background panel of images and labels and one next button. The button
 * is also the form's accept button, so pressing Enter triggers it. Clicking it hides this form and
 * opens CompleteWizardScreen2 at the same screen position. When that second form closes, this one
 * closes too. Layout and text come from resources applied in InitializeComponent.
 */
using System;
using System.Net.Sockets;
using System.Drawing;

using System.Xml.Serialization;

using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace PocketCloudAgent
{
    /// <summary>
    /// Completion page shown after a login or a skip.
    /// </summary>
    public class CompleteWizardScreen1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Never assigned in InitializeComponent, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel BackgroundPanel;
        private System.Windows.Forms.Button CompleteScreen1NextButton;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label InstallationCompleteLabel;
        private System.Windows.Forms.Label InstallationCompleteDescrLabel;
        private System.Windows.Forms.Label TaskbarLabel;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox strokePictureBox;
        private System.Windows.Forms.PictureBox LogoPictureBox;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompleteWizardScreen1));
            this.CompleteScreen1NextButton = new System.Windows.Forms.Button();
            this.BackgroundPanel = new System.Windows.Forms.Panel();
            this.LogoPictureBox = new System.Windows.Forms.PictureBox();
            this.strokePictureBox = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.TaskbarLabel = new System.Windows.Forms.Label();
            this.InstallationCompleteDescrLabel = new System.Windows.Forms.Label();
            this.InstallationCompleteLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.BackgroundPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.strokePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // CompleteScreen1NextButton
            // 
            this.CompleteScreen1NextButton.AccessibleDescription = null;
            this.CompleteScreen1NextButton.AccessibleName = null;
            resources.ApplyResources(this.CompleteScreen1NextButton, "CompleteScreen1NextButton");
            this.CompleteScreen1NextButton.BackgroundImage = null;
            this.CompleteScreen1NextButton.Font = null;
            this.CompleteScreen1NextButton.Name = "CompleteScreen1NextButton";
            this.CompleteScreen1NextButton.UseVisualStyleBackColor = true;
            this.CompleteScreen1NextButton.Click += new System.EventHandler(this.CompleteScreen1NextButton_Click);
            // 
            // BackgroundPanel
            // 
            this.BackgroundPanel.AccessibleDescription = null;
            this.BackgroundPanel.AccessibleName = null;
            resources.ApplyResources(this.BackgroundPanel, "BackgroundPanel");
            this.BackgroundPanel.BackgroundImage = global::PocketCloudAgent.Properties.Resources.blue_background;
            this.BackgroundPanel.Controls.Add(this.LogoPictureBox);
            this.BackgroundPanel.Controls.Add(this.strokePictureBox);
            this.BackgroundPanel.Controls.Add(this.pictureBox2);
            this.BackgroundPanel.Controls.Add(this.TaskbarLabel);
            this.BackgroundPanel.Controls.Add(this.InstallationCompleteDescrLabel);
            this.BackgroundPanel.Controls.Add(this.InstallationCompleteLabel);
            this.BackgroundPanel.Controls.Add(this.pictureBox1);
            this.BackgroundPanel.Font = null;
            this.BackgroundPanel.Name = "BackgroundPanel";
            // 
            // LogoPictureBox
            // 
            this.LogoPictureBox.AccessibleDescription = null;
            this.LogoPictureBox.AccessibleName = null;
            resources.ApplyResources(this.LogoPictureBox, "LogoPictureBox");
            this.LogoPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.LogoPictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.pocketcloud_logo;
            this.LogoPictureBox.Font = null;
            this.LogoPictureBox.ImageLocation = null;
            this.LogoPictureBox.Name = "LogoPictureBox";
            this.LogoPictureBox.TabStop = false;
            // 
            // strokePictureBox
            // 
            this.strokePictureBox.AccessibleDescription = null;
            this.strokePictureBox.AccessibleName = null;
            resources.ApplyResources(this.strokePictureBox, "strokePictureBox");
            this.strokePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.strokePictureBox.BackgroundImage = global::PocketCloudAgent.Properties.Resources.stroke;
            this.strokePictureBox.Font = null;
            this.strokePictureBox.ImageLocation = null;
            this.strokePictureBox.Name = "strokePictureBox";
            this.strokePictureBox.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.AccessibleDescription = null;
            this.pictureBox2.AccessibleName = null;
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.BackgroundImage = global::PocketCloudAgent.Properties.Resources.finish_companion;
            this.pictureBox2.Font = null;
            this.pictureBox2.ImageLocation = null;
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            // 
            // TaskbarLabel
            // 
            this.TaskbarLabel.AccessibleDescription = null;
            this.TaskbarLabel.AccessibleName = null;
            resources.ApplyResources(this.TaskbarLabel, "TaskbarLabel");
            this.TaskbarLabel.AutoEllipsis = true;
            this.TaskbarLabel.BackColor = System.Drawing.Color.Transparent;
            this.TaskbarLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.TaskbarLabel.Name = "TaskbarLabel";
            // 
            // InstallationCompleteDescrLabel
            // 
            this.InstallationCompleteDescrLabel.AccessibleDescription = null;
            this.InstallationCompleteDescrLabel.AccessibleName = null;
            resources.ApplyResources(this.InstallationCompleteDescrLabel, "InstallationCompleteDescrLabel");
            this.InstallationCompleteDescrLabel.AutoEllipsis = true;
            this.InstallationCompleteDescrLabel.BackColor = System.Drawing.Color.Transparent;
            this.InstallationCompleteDescrLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.InstallationCompleteDescrLabel.Name = "InstallationCompleteDescrLabel";
            // 
            // InstallationCompleteLabel
            // 
            this.InstallationCompleteLabel.AccessibleDescription = null;
            this.InstallationCompleteLabel.AccessibleName = null;
            resources.ApplyResources(this.InstallationCompleteLabel, "InstallationCompleteLabel");
            this.InstallationCompleteLabel.BackColor = System.Drawing.Color.Transparent;
            this.InstallationCompleteLabel.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.InstallationCompleteLabel.Name = "InstallationCompleteLabel";
            // 
            // pictureBox1
            // 
            this.pictureBox1.AccessibleDescription = null;
            this.pictureBox1.AccessibleName = null;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = global::PocketCloudAgent.Properties.Resources.computer_diagram;
            this.pictureBox1.Font = null;
            this.pictureBox1.ImageLocation = null;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // CompleteWizardScreen1
            // 
            this.AcceptButton = this.CompleteScreen1NextButton;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.CompleteScreen1NextButton);
            this.Controls.Add(this.BackgroundPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompleteWizardScreen1";
            this.BackgroundPanel.ResumeLayout(false);
            this.BackgroundPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.strokePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public CompleteWizardScreen1()
        {
            // Creates the controls and wires the button's Click handler; until this runs, every
            // control field is null.
            InitializeComponent();
        }

        private void CompleteScreen1NextButton_Click(object sender, EventArgs e)
        {
            // This page stays alive hidden until screen 2 closes.
            Hide();
            CompleteWizardScreen2 wizardScreen2 = new CompleteWizardScreen2(true);
            wizardScreen2.FormClosed += new FormClosedEventHandler(wizardScreen2_FormClosed);
            // Manual placement makes Windows honour the Location set next, so the second page
            // appears exactly over this hidden one.
            wizardScreen2.StartPosition = FormStartPosition.Manual;
            wizardScreen2.Location = this.Location;
            wizardScreen2.Show();
        }

        /// <summary>
        /// Closing here also fires the handler the login page attached, so the whole wizard closes
        /// back to the first page.
        /// </summary>
        private void wizardScreen2_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Any exception from Close is caught and discarded here.
                Close();
            }
            catch { }
        }

    }
}
