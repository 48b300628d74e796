/*
 * Shows the settings dialog. The constructor fills the fields from Settings.Default and unprotects
 * the stored password for display. The OK handler writes all four values back, saves them and
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CryptNSendAddin.Properties;

namespace CryptNSendAddin
{
    /// <summary>
    /// The account (one of Outlook's, or typed), its password and the SMTP server. OK stores them, the
    /// password protected, and saves; Cancel changes nothing.
    /// </summary>
    public partial class FormConfiguration : Form
    {
        /// <summary>
        /// The account list only fills the drop-down. The box's text is then set to the saved user
        /// name, so a name that is not in the list still shows and can be edited.
        /// </summary>
        public FormConfiguration(List<string> lstAccounts)
        {
            InitializeComponent();
            comboBoxAccount.Items.AddRange(lstAccounts.ToArray());
            comboBoxAccount.Text = Settings.Default.UserName;
            textBoxPassword.Text = Helper.UnprotectString(Settings.Default.Password);
            textBoxSmtpServer.Text = Settings.Default.SmtpServer;
            // NumericUpDown throws ArgumentOutOfRangeException if the saved port lies outside the
            // 1 to 65535 range that InitializeComponent sets.
            numericUpDownPort.Value = Settings.Default.SmtpPort;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            Settings.Default.UserName = comboBoxAccount.Text;
            Settings.Default.Password = Helper.ProtectString(textBoxPassword.Text);
            Settings.Default.SmtpServer = textBoxSmtpServer.Text;
            Settings.Default.SmtpPort = (int)numericUpDownPort.Value;
            Settings.Default.Save();
            // OK has no DialogResult of its own, so the dialog closes only here, after the
            // settings are saved.
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            tableLayoutPanel = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill };
            comboBoxAccount = new ComboBox { Width = 240 };
            textBoxPassword = new TextBox { Width = 240, UseSystemPasswordChar = true };
            textBoxSmtpServer = new TextBox { Width = 240 };
            numericUpDownPort = new NumericUpDown { Minimum = 1, Maximum = 65535 };
            buttonOK = new Button { Text = "OK" };
            buttonOK.Click += new EventHandler(buttonOK_Click);
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            tableLayoutPanel.Controls.AddRange(new Control[] {
                new Label { Text = "Account" }, comboBoxAccount,
                new Label { Text = "Password" }, textBoxPassword,
                new Label { Text = "SMTP server" }, textBoxSmtpServer,
                new Label { Text = "Port" }, numericUpDownPort,
                buttonOK, buttonCancel });
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(360, 160);
            Controls.Add(tableLayoutPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = Connect.AddinName + " - Configuration";
        }

        private TableLayoutPanel tableLayoutPanel;
        private ComboBox comboBoxAccount;
        private TextBox textBoxPassword;
        private TextBox textBoxSmtpServer;
        private NumericUpDown numericUpDownPort;
        private Button buttonOK;
        private Button buttonCancel;
    }
}
