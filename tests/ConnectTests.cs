/*
 * Tests the Connect add-in by driving it inside a scripted Outlook session and checking what it
 * sends, files and stores. Each test gets a new Outlook.Application with two account addresses, a
 * Connect already connected at startup, a local SmtpServer, reset Settings.Default values and one
 * displayed draft. Run performs an action while a WinForms timer answers each dialog the add-in
 * opens, so the tests can script confirmation, configuration and error dialogs. Results are read
 * back from the server's Messages, the default folders and Settings.Default. Parallel runs are
 * disabled because Settings.Default and Application.OpenForms are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CryptNSendAddin.Properties;
using Extensibility;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;
using static Microsoft.Office.Interop.Outlook.OlDefaultFolders;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CryptNSendAddin.Tests
{
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// The two addresses become the session's accounts; the Configure test shows the dialog
        /// listing them in this order.
        /// </summary>
        readonly Outlook.Application _outlook = new Outlook.Application("me@example.org", "other@example.org");
        readonly Connect _connect = new Connect();
        /// <summary>
        /// The settings use the server's reported Port, not the constructor argument.
        /// </summary>
        readonly SmtpServer _server = new SmtpServer(0);
        readonly Outlook.MailItem _draft;

        /// <summary>
        /// xUnit builds a new instance for every test, so these shared Settings.Default values are
        /// reset before each one; the password is stored protected, and both skip flags are false
        /// so every confirmation dialog appears.
        /// </summary>
        public ConnectTests()
        {
            Settings.Default.UserName = "me@example.org";
            Settings.Default.Password = Helper.ProtectString("secret");
            Settings.Default.SmtpServer = "localhost";
            Settings.Default.SmtpPort = _server.Port;
            Settings.Default.SkipEncryptedConfirmation = Settings.Default.SkipPlainConfirmation = false;
            Array custom = null;
            _connect.OnConnection(_outlook, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            _draft = Draft();
        }

        /// <summary>
        /// Stops this test's server; one test stops it earlier to simulate an unreachable server.
        /// </summary>
        public void Dispose() { _server.Stop(); }

        /// <summary>
        /// Display makes the draft the open item that the Crypt-N-Send button acts on; the
        /// cancel/skip test calls this again so its third click has a new draft to send.
        /// </summary>
        Outlook.MailItem Draft()
        {
            Outlook.MailItem draft = (Outlook.MailItem)_outlook.CreateItem(Outlook.OlItemType.olMailItem);
            draft.Display();
            draft.Subject = "Hello";
            draft.Recipients.Add("to@example.org");
            return draft;
        }

        Outlook.Items Folder(Outlook.OlDefaultFolders folder) { return _outlook.Session.GetDefaultFolder(folder).Items; }

        void CryptNSendClicked() { _connect.On_Outlook_Ribbon_Button_CryptNSend_Clicked(null); }

        /// <summary>
        /// Sends a new draft through Outlook's own Send, from the account at index nAccount, so
        /// only the add-in's send hook can intervene; returns the dialogs it opened.
        /// </summary>
        List<Form> SendPlain(int nAccount, params Action<Form>[] answers)
        {
            Outlook.MailItem draft = Draft();
            draft.SendUsingAccount = _outlook.Session.Accounts[nAccount];
            return Run(() => draft.Send(), answers);
        }

        /// <summary>
        /// Pre-order walk: each child is followed by its descendants; the root control itself is
        /// left out.
        /// </summary>
        static IEnumerable<Control> All(Control control) { return control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c)); }

        /// <summary>
        /// Sets every checkbox to bSkip, so the default unchecks any skip box, then clicks the
        /// first button with the given text; First throws if no button has that text.
        /// </summary>
        static Action<Form> Answer(string strButton, bool bSkip = false)
        {
            return form =>
            {
                foreach (CheckBox checkBox in All(form).OfType<CheckBox>())
                    checkBox.Checked = bSkip;
                All(form).OfType<Button>().First(b => b.Text == strButton).PerformClick();
            };
        }

        // Runs the action, answering the dialogs it opens in turn (one with no answer left is closed),
        // then lets the add-in's timer run; returns the dialogs.
        static List<Form> Run(Action action, params Action<Form>[] answers)
        {
            List<Form> forms = new List<Form>();
            // The timer also ticks inside a modal dialog's message loop, so a dialog shown by the
            // action is answered before the action returns.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            timer.Tick += (s, e) =>
            {
                // Progress forms are neither counted nor answered; ToList snapshots OpenForms
                // because answering or closing a form changes that collection.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is FormProgress) && !forms.Contains(f)).ToList())
                {
                    forms.Add(form);
                    // With one answer, the first new dialog gets it and a second dialog is closed
                    // unanswered.
                    if (forms.Count <= answers.Length) answers[forms.Count - 1](form); else form.Close();
                }
            };
            action();
            // Pumps messages for one second after the action returns, so work queued by the add-in
            // still runs and its dialogs are caught.
            for (DateTime until = DateTime.Now.AddSeconds(1); DateTime.Now < until; Thread.Sleep(10))
                Application.DoEvents();
            timer.Dispose();
            return forms;
        }

        [Fact]
        public void OnConnection_HooksItemSend_OnDisconnection_ShowsNoError()
        {
            // A single confirmation appears and Cancel leaves Sent empty, which shows the send
            // hook is attached.
            Assert.IsType<FormConfirmation>(SendPlain(1, Answer("Cancel")).Single());
            Assert.Empty(Folder(olFolderSentMail));
            Array custom = null;
            // Disconnecting at host shutdown must open no dialog at all.
            Assert.Empty(Run(() => _connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom)));
        }

        [Fact]
        public void GetCustomUI_NamesCallbacksOfConnect_ForComposeOnly()
        {
            XElement ui = XElement.Parse(_connect.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            // Collects callback attribute values such as onAction or getImage; there must be six,
            // and each must name a public method of Connect.
            string[] callbacks = ui.DescendantsAndSelf().Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Select(a => a.Value).ToArray();
            Assert.Equal(6, callbacks.Length);
            Assert.All(callbacks, callback => Assert.NotNull(typeof(Connect).GetMethod(callback)));
            // Other ribbon types get an empty string.
            Assert.Equal("", _connect.GetCustomUI("Microsoft.Outlook.Mail.Read"));
        }

        [Fact]
        public void GetImage_OfAnotherControl_IsNull_WithNoMessage()
        {
            // The image callback for a control other than the Crypt-N-Send button returns null and
            // opens no dialog.
            Assert.Empty(Run(() => Assert.Null(_connect.On_Ribbon_Button_GetImage(new RibbonControl { Id = "Outlook_Ribbon_Button_About" }))));
        }

        [Fact]
        public void Configure_ListsAccounts_OkStoresProtectedPassword_CancelChangesNothing()
        {
            object[] accounts = null;
            Run(() => _connect.On_Outlook_Ribbon_Button_Configure_Clicked(null), form =>
            {
                ComboBox comboBox = All(form).OfType<ComboBox>().Single();
                accounts = comboBox.Items.Cast<object>().ToArray();
                comboBox.Text = "other@example.org";
                // The password box is the text box that masks its input.
                All(form).OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = "new secret";
                Answer("OK")(form);
            });
            Assert.Equal(new[] { "me@example.org", "other@example.org" }, accounts);
            Assert.Equal("other@example.org", Settings.Default.UserName);
            string strPassword = Settings.Default.Password;
            // The stored value is the protected form, and it unprotects back to the typed text.
            Assert.NotEqual("new secret", strPassword);
            Assert.Equal("new secret", Helper.UnprotectString(strPassword));

            // Cancel must leave both the account and the stored password unchanged.
            Run(() => _connect.On_Outlook_Ribbon_Button_Configure_Clicked(null), form =>
            {
                All(form).OfType<ComboBox>().Single().Text = "me@example.org";
                Answer("Cancel")(form);
            });
            Assert.Equal("other@example.org", Settings.Default.UserName);
            Assert.Equal(strPassword, Settings.Default.Password);
        }

        [Fact]
        public void About_ShowsTheAddinName()
        {
            string strText = null;
            // Joins the text of every control, so the name may be in any label.
            Run(() => _connect.On_Outlook_Ribbon_Button_About_Clicked(null), form => { strText = string.Concat(All(form).Select(c => c.Text)); Answer("OK")(form); });
            Assert.Contains(Connect.AddinName, strText);
        }

        [Fact]
        public void CryptNSend_SendsOverTls_AndFilesTheCopyInSentItems()
        {
            string strPath = Path.Combine(Path.GetTempPath(), "note.txt");
            File.WriteAllText(strPath, "attached text");
            // The slash in the display name is replaced by an underscore in the SMTP message but
            // kept on the filed copy.
            _draft.Attachments.Add(strPath, Outlook.OlAttachmentType.olByValue, null, "Q1/Q2 note.txt");
            // The CC recipient has an Exchange-style address, so its SMTP address must come from
            // the ExchangeUser's PrimarySmtpAddress.
            _draft.Recipients.Add(new Outlook.Recipient { Name = "cc@example.org", Address = "/o=Example/cn=Recipients/cn=cc", Type = (int)Outlook.OlMailRecipientType.olCC, AddressEntry = new Outlook.ExchangeUser { PrimarySmtpAddress = "cc@example.org" } });
            _draft.Recipients.Add("bcc@example.org").Type = (int)Outlook.OlMailRecipientType.olBCC;
            _draft.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
            _draft.HTMLBody = "<p>Hi</p>";

            Assert.IsType<FormConfirmation>(Run(CryptNSendClicked, Answer("Send")).Single());
            SmtpMessage message = _server.Messages.Single();
            string[] recipients = { "to@example.org", "cc@example.org", "bcc@example.org" };
            // The send uses TLS and the credentials from Settings, with the password unprotected.
            Assert.Equal(new object[] { true, "me@example.org", "secret" }, new object[] { message.Secure, message.UserName, message.Password });
            Assert.Equal(recipients, message.Recipients);
            Assert.All(new[] { "Subject: Hello", "<p>Hi</p>", "Q1_Q2 note.txt" }, text => Assert.Contains(text, message.Text));
            // The draft must not remain in Drafts or go to Deleted Items.
            Assert.Empty(Folder(olFolderDrafts).Concat(Folder(olFolderDeletedItems)));
            Outlook.MailItem sent = (Outlook.MailItem)Folder(olFolderSentMail).Single();
            Assert.Equal(recipients, sent.Recipients.Select(r => r.Name));
            // This MAPI tag is the sender e-mail address property, which must be the configured
            // user.
            Assert.Equal("me@example.org", sent.PropertyAccessor["http://schemas.microsoft.com/mapi/proptag/0x0C1F001E"]);
            Assert.Equal("Q1/Q2 note.txt", sent.Attachments.Single().DisplayName);
        }

        [Fact]
        public void CryptNSend_WithNoPasswordOrNoServer_SendsNothing()
        {
            Settings.Default.Password = "";
            // With an empty password, confirming opens the configuration dialog; cancelling it
            // sends nothing.
            Assert.IsType<FormConfiguration>(Run(CryptNSendClicked, Answer("Send"), Answer("Cancel")).Last());
            Assert.Empty(_server.Messages);

            Settings.Default.Password = Helper.ProtectString("secret");
            _server.Stop();
            // With the server stopped, the last dialog is the error message box.
            Assert.Equal("MessageBoxForm", Run(CryptNSendClicked, Answer("Send"), Answer("OK")).Last().GetType().Name);
            Assert.Empty(Folder(olFolderSentMail));
            // After the failure, nothing is filed in Sent and the draft remains open in the active
            // inspector.
            Assert.Same(_draft, _outlook.ActiveInspector().CurrentItem);
        }

        [Fact]
        public void CryptNSend_CancelSendsNothing_SkipIsStored_NextClickAsksNothing()
        {
            Run(CryptNSendClicked, Answer("Cancel"));
            Assert.Empty(_server.Messages);
            // Checking the skip box while choosing Send stores the encrypted-send skip flag.
            Run(CryptNSendClicked, Answer("Send", true));
            Assert.True(Settings.Default.SkipEncryptedConfirmation);
            Draft();
            // The third click asks nothing and sends, giving two messages: one from the second
            // click and one from this click.
            Assert.Empty(Run(CryptNSendClicked));
            Assert.Equal(2, _server.Messages.Count);
        }

        [Fact]
        public void PlainSend_AsksOnlyFromAnotherAccount_AndDoesAsAnswered()
        {
            // Sending from the account at index 0 opens no dialog and files the plain copy in
            // Sent.
            Assert.Empty(SendPlain(0));
            Assert.Single(Folder(olFolderSentMail));

            // From the other account, Encrypt sends through SMTP and files a copy in Sent.
            SendPlain(1, Answer("Encrypt"));
            Assert.Single(_server.Messages);
            Assert.Equal(2, Folder(olFolderSentMail).Count);

            // Sending unencrypted with skip checked adds no SMTP message but stores the plain-send
            // skip flag.
            SendPlain(1, Answer("Send unencrypted", true));
            Assert.Equal(3, Folder(olFolderSentMail).Count);
            Assert.Single(_server.Messages);
            Assert.True(Settings.Default.SkipPlainConfirmation);
        }
    }
}
