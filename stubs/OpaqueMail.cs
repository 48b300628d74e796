// Stand-in for the OpaqueMail library, which no registry here serves: the members CryptNSend calls. The
// message types are System.Net.Mail's; the sending is handed on to MailKit.
using System.Net;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace OpaqueMail
{
    public class MailAddress : System.Net.Mail.MailAddress
    {
        public MailAddress(string address) : base(address) { }
    }

    public class Attachment : System.Net.Mail.Attachment
    {
        public Attachment(string fileName) : base(fileName) { }
    }
}

namespace OpaqueMail.Net
{
    public class MailMessage : System.Net.Mail.MailMessage { }

    public class SmtpClient
    {
        readonly string _host;
        readonly int _port;

        public SmtpClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public ICredentials Credentials { get; set; }
        public bool EnableSsl { get; set; }

        // With EnableSsl the connection is encrypted or fails: SSL on connect for port 465, STARTTLS
        // otherwise. The credentials are used when the server offers AUTH.
        public void Send(MailMessage message)
        {
            using (MailKit.Net.Smtp.SmtpClient client = new MailKit.Net.Smtp.SmtpClient())
            {
                client.Connect(_host, _port, !EnableSsl ? SecureSocketOptions.None : _port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
                if (Credentials != null && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    client.Authenticate(Credentials);
                client.Send(MimeMessage.CreateFromMailMessage(message));
                client.Disconnect(true);
            }
        }
    }
}
