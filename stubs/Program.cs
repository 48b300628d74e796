// The example host: plays Outlook's part and no more. OutlookHost.exe ACCOUNT... makes the Outlook
// stand-in with those accounts, loads the add-in by its ProgId from CryptNSendAddin.dll beside it and
// shows a compose window with the add-in's ribbon. The SMTP server stand-in listens on 127.0.0.1:2525.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using static Microsoft.Office.Interop.Outlook.OlDefaultFolders;

namespace OutlookHost
{
    class RibbonUI : IRibbonUI { }

    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
    }

    class Program : Form
    {
        readonly Outlook.Application _outlook;
        readonly object _addIn;
        Outlook.MailItem _draft;
        readonly TableLayoutPanel _fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        readonly ComboBox _from = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
        readonly TextBox _to, _cc, _subject, _body = new TextBox { Multiline = true, Dock = DockStyle.Fill };

        [STAThread]
        static void Main(string[] args)
        {
            new SmtpServer(2525).Received += m => Console.WriteLine("SMTP stand-in: from {0} to {1}, user {2}, TLS {3}\n{4}", m.From, string.Join(", ", m.Recipients), m.UserName, m.Secure, m.Text);
            Application.Run(new Program(args));
        }

        Program(string[] accounts)
        {
            Size = new System.Drawing.Size(640, 480);
            _outlook = new Outlook.Application(accounts);
            _from.Items.AddRange(accounts);
            _from.SelectedIndex = 0;
            _fields.Controls.AddRange(new Control[] { new Label { Text = "From" }, _from });
            _to = Field("To");
            _cc = Field("Cc");
            _subject = Field("Subject");

            Assembly addIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CryptNSendAddin.dll"));
            _addIn = Activator.CreateInstance(addIn.GetTypes().First(t => t.GetCustomAttributes<ProgIdAttribute>().Any(p => p.Value == "CryptNSendAddin.Connect")));
            // Only OnConnection and, when the window closes, OnDisconnection are called. Office
            // also calls OnStartupComplete and OnBeginShutdown, which this host never does.
            Array custom = new object[0];
            ((IDTExtensibility2)_addIn).OnConnection(_outlook, ext_ConnectMode.ext_cm_Startup, _addIn, ref custom);
            FormClosed += (s, e) => ((IDTExtensibility2)_addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

            // The ribbon, built as Office builds it from the add-in's XML, calling its callbacks by name.
            FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true }, bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            XElement ui = XElement.Parse(((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            // The IRibbonUI passed to onLoad has no members here, so the add-in cannot call
            // Invalidate or InvalidateControl on it as it can in Office.
            Call((string)ui.Attribute("onLoad"), new RibbonUI());
            // Only button elements become controls, each with just its label, while Office also
            // lays out tabs, groups and other control types from the XML.
            foreach (XElement element in ui.Descendants().Where(e => e.Name.LocalName == "button"))
            {
                RibbonControl control = new RibbonControl { Id = (string)element.Attribute("id") };
                // The value getImage returns is dropped, so no icon is shown; Office puts the
                // returned image on the button.
                Call((string)element.Attribute("getImage"), control);
                ribbon.Controls.Add(Button((string)element.Attribute("label"), () => Call((string)element.Attribute("onAction"), control)));
            }
            Label status = new Label { AutoSize = true };
            bottom.Controls.AddRange(new Control[] { Button("Send", () => _draft.Send()), Button("Attach...", () =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                    if (dialog.ShowDialog() == DialogResult.OK)
                        _draft.Attachments.Add(dialog.FileName, Outlook.OlAttachmentType.olByValue, Missing.Value, Path.GetFileName(dialog.FileName));
            }), status });
            Controls.AddRange(new Control[] { _body, bottom, _fields, ribbon });

            // A new draft starts whenever the draft's window has closed.
            Timer timer = new Timer { Interval = 250, Enabled = true };
            timer.Tick += (s, e) =>
            {
                if (_outlook.ActiveInspector() == null)
                    NewDraft();
                status.Text = string.Join(", ", _draft.Attachments.Select(a => a.DisplayName).Concat(new[] { olFolderDrafts, olFolderSentMail, olFolderDeletedItems }
                    .Select(f => f.ToString().Substring(8) + ": " + _outlook.Session.GetDefaultFolder(f).Items.Count)));
            };
            NewDraft();
        }

        TextBox Field(string strLabel)
        {
            TextBox textBox = new TextBox { Width = 400 };
            _fields.Controls.AddRange(new Control[] { new Label { Text = strLabel }, textBox });
            return textBox;
        }

        // Before each action the fields are copied into the draft.
        Button Button(string strText, Action action)
        {
            Button button = new Button { Text = strText, AutoSize = true };
            button.Click += (s, e) =>
            {
                _draft.SendUsingAccount = _outlook.Session.Accounts[_from.SelectedIndex];
                _draft.Subject = _subject.Text;
                _draft.Body = _body.Text;
                _draft.Recipients.Clear();
                foreach (TextBox textBox in new[] { _to, _cc })
                    foreach (string strAddress in textBox.Text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        _draft.Recipients.Add(strAddress.Trim()).Type = (int)(textBox == _to ? Outlook.OlMailRecipientType.olTo : Outlook.OlMailRecipientType.olCC);
                action();
            };
            return button;
        }

        void Call(string strMethod, object objControl)
        {
            if (strMethod != null)
                _addIn.GetType().GetMethod(strMethod).Invoke(_addIn, new[] { objControl });
        }

        void NewDraft()
        {
            _draft = (Outlook.MailItem)_outlook.CreateItem(Outlook.OlItemType.olMailItem);
            _draft.Display();
            _to.Text = _cc.Text = _subject.Text = _body.Text = "";
        }
    }
}
