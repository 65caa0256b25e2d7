/*
 * Shows a top-most dialog that asks for an activation key. Each edit to the key box runs
 * TestFields, which enables OK only for acceptable text. Clicking OK stores the raw key and four
 * server paths built from it in SettingsManager.Settings, then disposes the form.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Priridex.Controller;
using Priridex.Settings;

#endregion

namespace Priridex
{
    public class LoginDetails : Form
    {
        private IContainer components;
        private Button InfoOK;
        private TextBox InstallationText;
        private Label label4;
        private Label label5;

        public LoginDetails()
        {
            InitializeComponent();

            // OK stays disabled until TestFields accepts the text, and every edit to the key box
            // runs TestFields again.
            InfoOK.Enabled = false;

            // Reading Handle here forces the window handle to be created, so SetWindowUppermost
            // can act on it before the form is shown.
            BringToFront();
            TopMost = true;
            FileStructManager.Instance.SetWindowUppermost(Handle);
        }

        private void InstallationText_TextChanged(object sender, EventArgs e)
        {
            TestFields();
        }

        private void InfoOK_Click(object sender, EventArgs e)
        {
            var generatedPath = InstallationText.Text;
            // The key is stored exactly as typed, and generatedPath is then reused for each
            // derived path.
            SettingsManager.Settings.SetProperty(ConfigProperties.ActivationKey, generatedPath);


            // Each server path is a fixed prefix plus the raw key; for key "abc" this gives
            // "installations/play/abc". The paths are later appended to the server URL, which is
            // why TestFields rejects keys containing spaces.
            generatedPath = "installations/play/" + InstallationText.Text;
            SettingsManager.Settings.SetProperty(ConfigProperties.XMLDownloadURI, generatedPath);

            generatedPath = "installations/update/" + InstallationText.Text;
            SettingsManager.Settings.SetProperty(ConfigProperties.XMLUploadURI, generatedPath);

            generatedPath = "installations/installed/" + InstallationText.Text;
            SettingsManager.Settings.SetProperty(ConfigProperties.InstallURI, generatedPath);

            generatedPath = "installations/uninstalled/" + InstallationText.Text;
            SettingsManager.Settings.SetProperty(ConfigProperties.UnInstallURI, generatedPath);

            // Disposing closes the dialog, and this happens only after all five properties are
            // set.
            Dispose();
        }

        /// <summary>
        /// Enables OK only for a non-empty key with no space character. Tabs and other whitespace
        /// are not checked.
        /// </summary>
        private void TestFields()
        {
            // For example, "ab c" and "" leave OK disabled, while "abc" enables it, and clearing
            // the box disables it again.
            if (string.IsNullOrEmpty(InstallationText.Text) || InstallationText.Text.IndexOf(" ") != -1)
            {
                InfoOK.Enabled = false;

                return;
            }

            InfoOK.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose releases the child controls, while this releases only the designer
            // container.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ControlBox is false, so the window has no close button and OK is the only dismissal the
        /// form itself offers.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(LoginDetails));
            InfoOK = new Button();
            InstallationText = new TextBox();
            label4 = new Label();
            label5 = new Label();
            SuspendLayout();
            // 
            // InfoOK
            // 
            InfoOK.Font = new Font("Calibri", 12F);
            InfoOK.Location = new Point(389, 164);
            InfoOK.Margin = new Padding(4);
            InfoOK.Name = "InfoOK";
            InfoOK.Size = new Size(51, 33);
            InfoOK.TabIndex = 6;
            InfoOK.Text = "OK";
            InfoOK.UseVisualStyleBackColor = true;
            InfoOK.Click += InfoOK_Click;
            // 
            // InstallationText
            // 
            InstallationText.Font = new Font("Calibri", 12F);
            InstallationText.Location = new Point(13, 129);
            InstallationText.Margin = new Padding(4);
            InstallationText.Name = "InstallationText";
            InstallationText.Size = new Size(427, 27);
            InstallationText.TabIndex = 5;
            InstallationText.WordWrap = false;
            InstallationText.TextChanged += InstallationText_TextChanged;
            // 
            // label4
            // 
            label4.CausesValidation = false;
            label4.Font = new Font("Calibri", 14.25F, FontStyle.Bold);
            label4.Location = new Point(16, 29);
            label4.Name = "label4";
            label4.Size = new Size(427, 53);
            label4.TabIndex = 7;
            label4.Text = "This is the first time you have used the i-Vue application.";
            label4.TextAlign = ContentAlignment.TopCenter;
            label4.UseCompatibleTextRendering = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Calibri", 12F);
            label5.Location = new Point(9, 106);
            label5.Name = "label5";
            label5.Size = new Size(262, 19);
            label5.TabIndex = 8;
            label5.Text = "Please enter your activation key below:";
            // 
            // LoginDetails
            // 
            AutoScaleDimensions = new SizeF(9F, 19F);
            AutoScaleMode = AutoScaleMode.Font;
            CausesValidation = false;
            ClientSize = new Size(453, 210);
            ControlBox = false;
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(InstallationText);
            Controls.Add(InfoOK);
            Font = new Font("Times New Roman", 12F);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LoginDetails";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "i-Vue Login Details";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
