/*
 * The caller shows this dialog modally and, once it closes, reads Succeeded and SentMailItem. They
 * stay false and null when the send threw.
 */
using System;
using System.Windows.Forms;
using CryptNSendAddin.Properties;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CryptNSendAddin
{
    /// <summary>
    /// Once shown, sends the message encrypted on this dialog's own thread (Outlook's objects are not to
    /// be used from another one), shows an error if there is one, and closes.
    /// </summary>
    public partial class FormProgress : Form
    {
        public FormProgress(Outlook.MailItem objMailItem)
        {
            _objMailItem = objMailItem;
            InitializeComponent();
        }

        public bool Succeeded { get; private set; }
        public Outlook.MailItem SentMailItem { get; private set; }

        private void FormProgress_Shown(object sender, EventArgs e)
        {
            // Refresh paints the label and bar before the blocking send, which would otherwise
            // leave the window unpainted until it ends.
            Refresh();
            try
            {
                Settings settings = Settings.Default;
                // The saved account name serves both as the SMTP login and as the sender address.
                SentMailItem = CryptNSend.SendEncryptedMessage(settings.SmtpServer, settings.SmtpPort, settings.UserName, Helper.UnprotectString(settings.Password), settings.UserName, _objMailItem);
                Succeeded = true;
            }
            catch (Exception ex)
            {
                Helper.ShowExceptionMessage(ex);
            }
            // Close runs after success and after failure alike, so ShowDialog returns either way.
            Close();
        }

        private void InitializeComponent()
        {
            labelMessage = new Label { Dock = DockStyle.Fill, Text = "Sending encrypted message..." };
            progressBar = new ProgressBar { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee };
            ClientSize = new System.Drawing.Size(300, 70);
            ControlBox = false;
            Controls.AddRange(new Control[] { labelMessage, progressBar });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = Connect.AddinName;
            Shown += new EventHandler(FormProgress_Shown);
        }

        private Outlook.MailItem _objMailItem;
        private Label labelMessage;
        private ProgressBar progressBar;
    }
}
