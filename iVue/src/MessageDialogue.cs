/*
 * Shows one message in a fixed layout with an OK button. Subclasses pass their text to the
 * constructor. OK, or Enter through AcceptButton, sets DialogResult.OK and closes the form, which
 * has no control box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Priridex
{
    /// <summary>
    /// A plain message box in LoginDetails' style: one message and an OK button that closes it.
    /// </summary>
    public class MessageDialogue : Form
    {
        private Button InfoOK;
        private Label MessageLabel;

        public MessageDialogue(string message)
        {
            InitializeComponent();
            MessageLabel.Text = message;
        }

        private void InfoOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            InfoOK = new Button();
            MessageLabel = new Label();
            SuspendLayout();
            // 
            // InfoOK
            // 
            InfoOK.Font = new Font("Calibri", 12F);
            InfoOK.Location = new Point(389, 164);
            InfoOK.Margin = new Padding(4);
            InfoOK.Name = "InfoOK";
            InfoOK.Size = new Size(51, 33);
            InfoOK.TabIndex = 0;
            InfoOK.Text = "OK";
            InfoOK.UseVisualStyleBackColor = true;
            InfoOK.Click += InfoOK_Click;
            // 
            // MessageLabel
            // 
            MessageLabel.Font = new Font("Calibri", 14.25F, FontStyle.Bold);
            MessageLabel.Location = new Point(16, 29);
            MessageLabel.Name = "MessageLabel";
            MessageLabel.Size = new Size(427, 120);
            MessageLabel.TabIndex = 1;
            MessageLabel.TextAlign = ContentAlignment.TopCenter;
            // 
            // MessageDialogue
            // 
            AcceptButton = InfoOK;
            ClientSize = new Size(453, 210);
            ControlBox = false;
            Controls.Add(MessageLabel);
            Controls.Add(InfoOK);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MessageDialogue";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "i-Vue Content Driven Digital Signage";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
