// Stand-in for the user's own SMTP server: on 127.0.0.1, STARTTLS (certificate smtp.pfx), AUTH PLAIN,
// MAIL, RCPT, DATA, QUIT. It keeps each message with what it was sent with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace OutlookHost
{
    public class SmtpMessage
    {
        public string From, UserName, Password, Text;
        public bool Secure;
        public readonly List<string> Recipients = new List<string>();
    }

    public class SmtpServer
    {
        readonly TcpListener _listener;
        readonly X509Certificate2 _certificate;

        public readonly List<SmtpMessage> Messages = new List<SmtpMessage>();
        public event Action<SmtpMessage> Received;

        public SmtpServer(int port)
        {
            using (Stream pfx = typeof(SmtpServer).Assembly.GetManifestResourceStream("smtp.pfx"))
            using (MemoryStream bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                _certificate = new X509Certificate2(bytes.ToArray(), "");
            }
            // This process trusts this server's own certificate, and only that one, beside the usual ones.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate.GetCertHashString() == _certificate.GetCertHashString();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Stop() { _listener.Stop(); }

        void Run()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                // Clients are served one at a time on this thread, so another connection waits in
                // the listen backlog until the current one ends.
                using (client)
                    try { Serve(client.GetStream()); }
                    catch (IOException) { }
            }
        }

        void Serve(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            SmtpMessage message = null;
            string strUserName = null, strPassword = null;
            bool bSecure = false;

            writer.WriteLine("220 localhost SMTP stand-in");
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] words = line.Split(' ');
                // A command that no case below matches still gets 250 OK, where a real server
                // answers 500 for an unrecognized command.
                string strReply = "250 OK";
                switch (words[0].ToUpperInvariant())
                {
                    case "EHLO":
                        strReply = bSecure ? "250-localhost\r\n250 AUTH PLAIN" : "250-localhost\r\n250 STARTTLS";
                        break;
                    case "STARTTLS":
                        writer.WriteLine("220 Go ahead");
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        bSecure = true;
                        reader = new StreamReader(ssl);
                        writer = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\r\n" };
                        continue;
                    // Any credentials are accepted with 235, and only AUTH PLAIN with its data on
                    // the same line is read, whereas a real server checks them.
                    case "AUTH":
                        string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(words[2])).Split('\0');
                        strUserName = parts[1];
                        strPassword = parts[2];
                        strReply = "235 Authenticated";
                        break;
                    case "MAIL":
                        message = new SmtpMessage { From = line.Split('<', '>')[1], UserName = strUserName, Password = strPassword, Secure = bSecure };
                        break;
                    case "RCPT":
                        message.Recipients.Add(line.Split('<', '>')[1]);
                        break;
                    case "DATA":
                        writer.WriteLine("354 End with <CR><LF>.<CR><LF>");
                        StringBuilder text = new StringBuilder();
                        for (string data; (data = reader.ReadLine()) != ".";)
                            text.AppendLine(data.StartsWith(".") ? data.Substring(1) : data);
                        message.Text = text.ToString();
                        Messages.Add(message);
                        Received?.Invoke(message);
                        break;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                }
                writer.WriteLine(strReply);
            }
        }
    }
}
