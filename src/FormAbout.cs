/*
 * A fixed-size About dialog showing the add-in's name and its assembly version; OK or Enter closes
 * it with DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace CryptNSendAddin
{
    public partial class FormAbout : Form
    {
        public FormAbout()
        {
            InitializeComponent();
            labelName.Text = Connect.AddinName + Environment.NewLine + "Version " + typeof(FormAbout).Assembly.GetName().Version;
        }

        private void InitializeComponent()
        {
            labelName = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            buttonOK = new Button { Dock = DockStyle.Bottom, Text = "OK", DialogResult = DialogResult.OK };
            AcceptButton = buttonOK;
            ClientSize = new System.Drawing.Size(280, 110);
            Controls.AddRange(new Control[] { labelName, buttonOK });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "About " + Connect.AddinName;
        }

        private Label labelName;
        private Button buttonOK;
    }
}
