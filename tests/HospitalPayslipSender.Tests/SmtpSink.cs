/*
 * Runs a loopback SMTP server for tests on a background thread and keeps every delivered message
 * as a SinkMessage. The constructor makes the shared certificate on first use, installs a
 * process-wide certificate callback that accepts it, binds the listener and starts the accept
 * loop. Serve walks one connection through greeting, EHLO, an optional STARTTLS upgrade, AUTH,
 * MAIL FROM, RCPT TO and DATA, and each step needs the one before it. Tests read Messages and
 * LoggedInUser, and may set MailFromReply to refuse senders. Dispose stops the listener, which
 * ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HospitalPayslipSender.Tests
{
    /// <summary>
    /// The tests' SMTP server on 127.0.0.1: plain with STARTTLS, or TLS from the start; AUTH LOGIN
    /// and PLAIN after TLS only; records each message. Its certificate is made with openssl and
    /// trusted by this test process alone (ServicePointManager's callback, by certificate hash).
    /// </summary>
    internal sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Lazy, so openssl runs at most once per process and every sink, in either mode, presents
        /// the same certificate.
        /// </summary>
        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(MakeCertificate);
        private readonly TcpListener _listener;
        private readonly bool _implicitTls;
        private readonly string _user, _password;

        public readonly int Port;
        public readonly List<SinkMessage> Messages = new List<SinkMessage>();
        /// <summary>The user of the last accepted login (null when none was).</summary>
        public string LoggedInUser;
        /// <summary>When set, MAIL FROM gets this reply instead of 250 (e.g. a quota refusal).</summary>
        public string MailFromReply;

        public SmtpSink(int port, bool implicitTls, string user, string password)
        {
            _implicitTls = implicitTls;
            _user = user;
            _password = password;
            X509Certificate2 cert = Certificate.Value;
            // This replaces any callback set before, for the whole process; because all sinks
            // share one certificate, the hash comparison still matches after another sink is
            // built.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) =>
                errors == SslPolicyErrors.None || (c != null && c.GetCertHashString() == cert.GetCertHashString());
            _listener = new TcpListener(IPAddress.Loopback, port);
            // A fixed port (465) may be held for a moment by another test run on this machine.
            for (int wait = 0; ; wait++)
            {
                // With port 0 the system picks a free port, so a failure is rethrown at once; a
                // fixed port is retried up to 40 times, 500 ms apart, about 20 seconds.
                try { _listener.Start(); break; }
                catch (SocketException) { if (port == 0 || wait == 40) throw; Thread.Sleep(500); }
            }
            // Reads the bound port, which differs from the argument when 0 was passed.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // A background thread does not keep the test process alive after the tests end.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // The blocked AcceptTcpClient then throws, and AcceptLoop returns.
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                using (client)
                {
                    // Connections are served one after another on this thread, so a second client
                    // waits until the first one closes; an I/O or handshake failure drops only
                    // that connection.
                    try { Serve(client.GetStream()); }
                    catch (IOException) { }
                    catch (AuthenticationException) { }
                }
            }
        }

        private void Serve(Stream s)
        {
            bool tls = false;
            // With implicit TLS the handshake comes before the 220 greeting.
            if (_implicitTls) { s = StartTls(s); tls = true; }
            StreamReader r = new StreamReader(s, Encoding.ASCII);
            Reply(s, "220 127.0.0.1 ESMTP test sink");
            SinkMessage m = null;
            bool authed = false;
            string line;
            while ((line = r.ReadLine()) != null)
            {
                // The upper-case copy is used only for matching; the original line keeps the case
                // of addresses and credentials.
                string cmd = line.ToUpperInvariant();
                // STARTTLS is offered only before the upgrade and AUTH only after it, so clients
                // see AUTH only on an encrypted link.
                if (cmd.StartsWith("EHLO") || cmd.StartsWith("HELO"))
                    Reply(s, tls ? "250-127.0.0.1\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME" : "250-127.0.0.1\r\n250-STARTTLS\r\n250 8BITMIME");
                else if (cmd == "STARTTLS" && !tls)
                {
                    Reply(s, "220 2.0.0 Ready to start TLS");
                    s = StartTls(s);
                    // The old reader wraps the plain stream and may hold buffered bytes, so a new
                    // reader over the TLS stream is required.
                    r = new StreamReader(s, Encoding.ASCII);
                    tls = true;
                }
                else if (cmd.StartsWith("AUTH "))
                {
                    if (!tls) { Reply(s, "530 5.7.0 Must issue a STARTTLS command first"); continue; }
                    // Assigned, not or-ed: a failed AUTH after a successful one leaves the session
                    // unauthenticated.
                    authed = Authenticate(line, r, s);
                }
                else if (cmd.StartsWith("MAIL FROM:"))
                {
                    // When MailFromReply is set no message is started, so a following RCPT TO or
                    // DATA gets 502.
                    if (!authed) Reply(s, "530 5.7.0 Authentication Required");
                    else if (MailFromReply != null) Reply(s, MailFromReply);
                    else { m = new SinkMessage { From = Address(line) }; Reply(s, "250 2.1.0 OK"); }
                }
                else if (cmd.StartsWith("RCPT TO:") && m != null) { m.To.Add(Address(line)); Reply(s, "250 2.1.5 OK"); }
                else if (cmd == "DATA" && m != null && m.To.Count > 0)
                {
                    Reply(s, "354 Go ahead");
                    StringBuilder data = new StringBuilder();
                    while ((line = r.ReadLine()) != null && line != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    m.Data = data.ToString();
                    // Locked because tests read the list from their own thread.
                    lock (Messages) Messages.Add(m);
                    // The next message needs a new MAIL FROM.
                    m = null;
                    Reply(s, "250 2.0.0 OK queued");
                }
                else if (cmd == "QUIT") { Reply(s, "221 2.0.0 Bye"); return; }
                else if (cmd == "RSET" || cmd == "NOOP") { m = null; Reply(s, "250 2.0.0 OK"); }
                else Reply(s, "502 5.5.1 Unrecognized command");
            }
        }

        private bool Authenticate(string line, StreamReader r, Stream s)
        {
            string[] parts = line.Split(' ');
            string user, pass;
            if (parts[1].ToUpperInvariant() == "PLAIN")
            {
                if (parts.Length < 3) Reply(s, "334 ");
                // The PLAIN response comes inline or after an empty 334 challenge and splits on
                // NUL as authzid, user, password; "\0u\0p" gives ["", "u", "p"], so user is u.
                string[] plain = FromB64(parts.Length > 2 ? parts[2] : r.ReadLine()).Split('\0');
                user = plain.Length > 1 ? plain[1] : "";
                pass = plain.Length > 2 ? plain[2] : "";
            }
            else
            {
                // Every mechanism other than PLAIN is handled as LOGIN: username inline or after a
                // challenge, then password after a second challenge.
                if (parts.Length > 2) user = FromB64(parts[2]);
                else { Reply(s, "334 VXNlcm5hbWU6"); user = FromB64(r.ReadLine()); }
                Reply(s, "334 UGFzc3dvcmQ6");
                pass = FromB64(r.ReadLine());
            }
            if (user != _user || pass != _password) { Reply(s, "535-5.7.8 Username and Password not accepted.\r\n535 5.7.8 Check the App password"); return false; }
            LoggedInUser = user;
            Reply(s, "235 2.7.0 Accepted");
            return true;
        }

        private static Stream StartTls(Stream s)
        {
            SslStream ssl = new SslStream(s, false);
            // Mono's SmtpClient offers TLS 1.0 only (.NET Framework's offers what the system allows).
            ssl.AuthenticateAsServer(Certificate.Value, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            return ssl;
        }

        private static void Reply(Stream s, string text)
        {
            // Each reply gets one CRLF; multi-line replies carry their inner CRLFs in the text.
            byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        private static string Address(string line)
        {
            Match m = Regex.Match(line, "<([^>]*)>");
            // "MAIL FROM:<a@b> SIZE=9" gives a@b; without brackets, "RCPT TO: a@b" gives the
            // trimmed text after the first colon.
            return m.Success ? m.Groups[1].Value : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        private static string FromB64(string b64)
        {
            // A null line, from a closed connection, becomes an empty string and decodes to "".
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? ""));
        }

        private static X509Certificate2 MakeCertificate()
        {
            // A fresh directory per process keeps parallel runs from overwriting each other's key
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "smtp_sink_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
            // Mono's PKCS#12 reader knows the older SHA1/3DES protection only.
            OpenSsl(dir, "pkcs12 -export -in cert.pem -inkey key.pem -out sink.pfx -passout pass:sink -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            X509Certificate2 cert = new X509Certificate2(Path.Combine(dir, "sink.pfx"), "sink");
            // The certificate and key are already loaded in memory, so the files are no longer
            // needed.
            Directory.Delete(dir, true);
            return cert;
        }

        private static void OpenSsl(string dir, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // stall openssl.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + ": " + err);
            }
        }
    }

    internal sealed class SinkMessage
    {
        public string From;
        public readonly List<string> To = new List<string>();
        public string Data;

        /// <summary>A header's value, unfolded, with UTF-8 encoded words (B or Q) decoded.</summary>
        public string Header(string name)
        {
            // Matches the header at the start of a line and captures its continuation lines that
            // start with space or tab; when the header is absent the group is empty and "" is
            // returned.
            Match m = Regex.Match(Data, "^" + name + ":[ \t]*([^\r\n]*(?:\r\n[ \t][^\r\n]*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string v = Regex.Replace(m.Groups[1].Value, "\r\n[ \t]+", " ");
            // Whitespace between two adjacent encoded words is dropped, so a value split over
            // several words joins without spaces.
            v = Regex.Replace(v, @"\?=\s+=\?", "?==?");
            // For Q, underscores become spaces and each =XX becomes one byte, then the bytes are
            // read as UTF-8; "=C3=A9" gives bytes C3 A9, that is "é".
            return Regex.Replace(v, @"=\?utf-8\?([BQ])\?([^?]*)\?=", w => w.Groups[1].Value.ToUpperInvariant() == "B"
                ? Encoding.UTF8.GetString(Convert.FromBase64String(w.Groups[2].Value))
                : Encoding.UTF8.GetString(Regex.Replace(w.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})", q => ((char)Convert.ToByte(q.Groups[1].Value, 16)).ToString()).Select(c => (byte)c).ToArray()), RegexOptions.IgnoreCase);
        }

        /// <summary>The text of every base64 body part, decoded and joined.</summary>
        public string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Each match is one part: its base64 header line, any further header lines, a
                // blank line, then the base64 lines, whose CRLFs are removed before decoding; each
                // decoded part is followed by "\n".
                foreach (Match m in Regex.Matches(Data, "Content-Transfer-Encoding: base64\r\n(?:[^\r\n]+\r\n)*\r\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase))
                    sb.Append(Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value.Replace("\r\n", "")))).Append("\n");
                return sb.ToString();
            }
        }
    }
}
