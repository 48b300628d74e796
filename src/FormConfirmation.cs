/*
 * Builds the confirmation dialog for one of two modes. After it closes, the caller reads the
 * pressed button from DialogResult and the check box from SkipConfirmation.
 */
using System.Windows.Forms;

namespace CryptNSendAddin
{
    public enum ConfirmationMode { SendEncrypted, SendPlain }

    /// <summary>
    /// Asks before an encrypted send (Send or Cancel), or warns before a plain one (Send unencrypted,
    /// Encrypt, which answers Yes, or Cancel). The check box is SkipConfirmation.
    /// </summary>
    public partial class FormConfirmation : Form
    {
        public FormConfirmation(ConfirmationMode mode)
        {
            InitializeComponent();
            if (mode == ConfirmationMode.SendPlain)
            {
                labelMessage.Text = "This message is about to be sent unencrypted.";
                buttonOK.Text = "Send unencrypted";
            }
            else
            {
                labelMessage.Text = "Send this message encrypted?";
                // In this mode only Send and Cancel show, so DialogResult comes back as OK or
                // Cancel, never Yes.
                buttonEncrypt.Visible = false;
            }
        }

        public bool SkipConfirmation { get { return checkBoxSkip.Checked; } }

        private void InitializeComponent()
        {
            labelMessage = new Label { Dock = DockStyle.Fill };
            checkBoxSkip = new CheckBox { Dock = DockStyle.Bottom, Text = "Don't ask me again" };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            buttonEncrypt = new Button { Text = "Encrypt", DialogResult = DialogResult.Yes };
            buttonOK = new Button { Text = "Send", AutoSize = true, DialogResult = DialogResult.OK };
            panelButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            panelButtons.Controls.AddRange(new Control[] { buttonCancel, buttonEncrypt, buttonOK });
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(360, 120);
            Controls.AddRange(new Control[] { labelMessage, checkBoxSkip, panelButtons });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = Connect.AddinName;
        }

        private Label labelMessage;
        private CheckBox checkBoxSkip;
        private FlowLayoutPanel panelButtons;
        private Button buttonCancel;
        private Button buttonEncrypt;
        private Button buttonOK;
    }
}
