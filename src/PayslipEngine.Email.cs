/*
 * Sends payslip emails and tests sender accounts over three routes. SendEntryEmail picks Outlook
 * Desktop through late-bound COM, the private SmtpSession for implicit TLS on port 465, or a
 * MailMessage sent by SmtpClient with STARTTLS. The choice depends on whether a client was passed,
 * the provider and the port. TestEmailConnection opens an SmtpSession for either kind of TLS and
 * signs in without sending. SmtpSession keeps one connection whose stream becomes an SslStream
 * once TLS starts; every command passes through Expect, which reads the whole reply and throws on
 * an unexpected code.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.VisualBasic;

namespace HospitalPayslipSender
{
    /// <summary>
    /// Email delivery: SMTP with STARTTLS through SmtpClient, implicit TLS (port 465) through a small
    /// SMTP conversation of its own, and Outlook Desktop reached late-bound by its ProgID.
    /// </summary>
    public static partial class PayslipEngine
    {
        private const int SmtpTimeoutMs = 30000;
        private const string OutlookProgId = "Outlook.Application";

        /// <summary>
        /// The returned client is the caller's to dispose. Its EnableSsl does STARTTLS only, which
        /// is why SendEntryEmail sends port 465 through SmtpSession when no client is given. A
        /// blank host throws here through GetSmtpHost.
        /// </summary>
        public static SmtpClient CreateSmtpClient(SenderAccountConfig acc, string plainPassword)
        {
            SmtpClient client = new SmtpClient(GetSmtpHost(acc), acc.SmtpPort);
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            // STARTTLS: the connection is upgraded to TLS before the login is sent.
            client.EnableSsl = true;
            client.UseDefaultCredentials = false;
            // A null password is sent as an empty one.
            client.Credentials = new NetworkCredential(acc.SenderEmail, plainPassword ?? "");
            client.Timeout = SmtpTimeoutMs;
            return client;
        }

        public static void SendEntryEmail(SmtpClient client, AppConfig cfg, SenderAccountConfig acc, string to, string subject, BatchSlipEntry entry)
        {
            // Passes no password, so this overload fits a caller's own client or an Outlook
            // account.
            SendEntryEmail(client, cfg, acc, to, subject, entry, null);
        }

        /// <summary>
        /// Sends the entry's stored message. A null client means Outlook Desktop for an "Outlook"
        /// account and implicit TLS for port 465; otherwise the given client sends it.
        /// </summary>
        public static void SendEntryEmail(SmtpClient client, AppConfig cfg, SenderAccountConfig acc, string to, string subject, BatchSlipEntry entry, string plainPassword)
        {
            // Entries keep the bodies made at import; one without them gets them made now.
            string html = !String.IsNullOrEmpty(entry.MessageHtml) ? entry.MessageHtml : FormatEmailHtml(entry.Payslip, cfg);
            // Fallback bodies are built from the payslip and settings now and are not stored back
            // on the entry.
            string plain = !String.IsNullOrEmpty(entry.MessagePlainText) ? entry.MessagePlainText : FormatEmailPlain(entry.Payslip, cfg);
            // The account's own display name wins; a blank one falls back to the settings' sender
            // name, then to the company name.
            string fromName = !String.IsNullOrWhiteSpace(acc.SenderDisplayName) ? acc.SenderDisplayName.Trim() : cfg.GetDisplaySenderName();

            // Outlook is checked first, so an Outlook account with port 465 still goes through
            // Outlook Desktop. That route gets only the HTML body and uses Outlook's own sender.
            if (client == null && acc.EmailProvider == "Outlook")
            {
                SendViaOutlookDesktop(to, subject, html);
                return;
            }
            // Each message gets a fresh implicit-TLS session: connect, TLS, login, one message,
            // QUIT. The using block closes it even if a step throws.
            if (client == null && acc.SmtpPort == 465)
            {
                using (SmtpSession session = SmtpSession.Open(GetSmtpHost(acc), acc.SmtpPort, true))
                {
                    session.Login(acc.SenderEmail, plainPassword);
                    session.SendMail(acc.SenderEmail, to, BuildMimeMessage(fromName, acc.SenderEmail, to, subject, plain, html));
                    session.Quit();
                }
                return;
            }

            using (MailMessage msg = new MailMessage())
            {
                msg.From = new MailAddress(acc.SenderEmail, fromName, Encoding.UTF8);
                msg.To.Add(to);
                msg.Subject = subject;
                msg.SubjectEncoding = Encoding.UTF8;
                // Plain text is added before HTML, and MIME readers prefer the last alternative
                // they can show, so HTML is displayed and plain text is the fallback. Base64 keeps
                // the UTF-8 text intact on any mail path.
                AlternateView plainView = AlternateView.CreateAlternateViewFromString(plain, Encoding.UTF8, MediaTypeNames.Text.Plain);
                plainView.TransferEncoding = TransferEncoding.Base64;
                AlternateView htmlView = AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, MediaTypeNames.Text.Html);
                htmlView.TransferEncoding = TransferEncoding.Base64;
                msg.AlternateViews.Add(plainView);
                msg.AlternateViews.Add(htmlView);
                // A client passed in stays open for further sends. Otherwise a STARTTLS client is
                // made for this one message and disposed right after it.
                if (client != null) client.Send(msg);
                else using (SmtpClient own = CreateSmtpClient(acc, plainPassword)) own.Send(msg);
            }
        }

        /// <summary>Connects and signs in without sending anything; throws with the reason when that fails.</summary>
        public static string TestEmailConnection(SenderAccountConfig acc, string plainPassword)
        {
            if (acc.EmailProvider == "Outlook")
            {
                // Only proves that Outlook can be started; the object is released at once and
                // nothing is sent.
                ReleaseComObject(CreateOutlookApplication());
                return "Outlook Desktop is installed and can send (" + OutlookProgId + ").";
            }
            if (String.IsNullOrWhiteSpace(acc.SenderEmail)) throw new InvalidOperationException("Sender email address is not set.");
            if (String.IsNullOrEmpty(plainPassword)) throw new InvalidOperationException("App password is not set for " + acc.SenderEmail + ".");
            string host = GetSmtpHost(acc);
            // Port 465 means TLS from the first byte, and any other port must offer STARTTLS or
            // the test fails. Unlike sending, this always uses SmtpSession, so the login is
            // checked without a message.
            bool implicitTls = acc.SmtpPort == 465;
            using (SmtpSession session = SmtpSession.Open(host, acc.SmtpPort, implicitTls))
            {
                session.Login(acc.SenderEmail, plainPassword);
                session.Quit();
            }
            return String.Format("Connected and signed in to {0}:{1} as {2} ({3}).", host, acc.SmtpPort, acc.SenderEmail, implicitTls ? "SSL/TLS" : "STARTTLS");
        }

        /// <summary>True for the server replies that mean "this account may send no more for now".</summary>
        public static bool IsQuotaOrRateLimitError(string message)
        {
            if (String.IsNullOrEmpty(message)) return false;
            // Matching is done on lower case. "Daily user sending Limit Exceeded" contains "limit
            // exceeded" and returns true, while "550 user unknown" returns false.
            string m = message.ToLowerInvariant();
            // 5.4.5: Gmail's daily sending limit; the others are the wording of other providers.
            return m.Contains("5.4.5") || m.Contains("limit exceeded") || m.Contains("quota") || m.Contains("rate limit") || m.Contains("too many messages");
        }

        private static string GetSmtpHost(SenderAccountConfig acc)
        {
            // Both SMTP routes call this, so a blank host fails with the account's label before
            // any connection is made.
            if (String.IsNullOrWhiteSpace(acc.SmtpHost)) throw new InvalidOperationException("SMTP host is not set for " + acc.Label + ".");
            return acc.SmtpHost.Trim();
        }

        // ─── Outlook Desktop (late-bound, so no Outlook assembly is referenced) ───

        private static object CreateOutlookApplication()
        {
            try
            {
                // An empty server name means the local machine. Any failure to start becomes one
                // InvalidOperationException that carries the original exception.
                return Interaction.CreateObject(OutlookProgId, "");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Outlook Desktop is not available on this PC (" + OutlookProgId + " could not be started): " + ex.Message, ex);
            }
        }

        private static void SendViaOutlookDesktop(string to, string subject, string html)
        {
            object app = CreateOutlookApplication();
            object mail = null;
            try
            {
                // Members are called by name at run time: CallType.Let sets a property and
                // CallType.Method calls a method.
                mail = Interaction.CallByName(app, "CreateItem", CallType.Method, 0); // 0 = olMailItem
                Interaction.CallByName(mail, "To", CallType.Let, to);
                Interaction.CallByName(mail, "Subject", CallType.Let, subject);
                Interaction.CallByName(mail, "HTMLBody", CallType.Let, html);
                Interaction.CallByName(mail, "Send", CallType.Method);
            }
            finally
            {
                // Both objects are released in the finally block, item before application, even
                // when a call failed. A null item left by a failed CreateItem is skipped.
                ReleaseComObject(mail);
                ReleaseComObject(app);
            }
        }

        private static void ReleaseComObject(object o)
        {
            // Ignores null and ordinary .NET objects, so it can be called on whatever CreateObject
            // or CallByName returned.
            if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }

        // ─── Implicit TLS (port 465) and connection tests: a small SMTP conversation ───

        private static string BuildMimeMessage(string fromName, string fromEmail, string to, string subject, string plain, string html)
        {
            // The boundary starts with "=_" and continues in hex digits. Neither '_' nor '-'
            // occurs in Base64 output, so the boundary line cannot appear inside the encoded
            // parts.
            string boundary = "=_" + Guid.NewGuid().ToString("N");
            DateTimeOffset now = DateTimeOffset.Now;
            // The text after '@' gives the Message-ID domain. An address without '@' makes IndexOf
            // return -1, and the whole address is used.
            string domain = fromEmail.Substring(fromEmail.IndexOf('@') + 1);
            StringBuilder sb = new StringBuilder();
            sb.Append("From: ").Append(EncodeHeaderWord(fromName)).Append(" <").Append(fromEmail).Append(">\r\n");
            sb.Append("To: <").Append(to).Append(">\r\n");
            sb.Append("Subject: ").Append(EncodeHeaderWord(subject)).Append("\r\n");
            // Builds an RFC 5322 date with the colon removed from the offset, so a zzz value of
            // "+05:30" becomes "+0530".
            sb.Append("Date: ").Append(now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)).Append(now.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "")).Append("\r\n");
            sb.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append('@').Append(domain).Append(">\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/alternative; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
            foreach (string[] part in new[] { new[] { MediaTypeNames.Text.Plain, plain }, new[] { MediaTypeNames.Text.Html, html } })
            {
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Type: ").Append(part[0]).Append("; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
                // InsertLineBreaks wraps Base64 every 76 characters, keeping lines well under
                // SMTP's line-length limit. A null body is sent empty.
                sb.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(part[1] ?? ""), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
            }
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }

        private static string EncodeHeaderWord(string text)
        {
            // The whole text becomes one RFC 2047 encoded-word, so "Ann" gives "=?utf-8?B?QW5u?="
            // and non-ASCII names and subjects pass through the headers.
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")) + "?=";
        }

        private sealed class SmtpSession : IDisposable
        {
            private readonly string _host;
            private TcpClient _tcp;
            /// <summary>
            /// First the network stream, then the SslStream once TLS starts; _reader always wraps
            /// whichever is current.
            /// </summary>
            private Stream _stream;
            private StreamReader _reader;

            private SmtpSession(string host)
            {
                _host = host;
            }

            /// <summary>Connects, greets and has TLS in place (from the start, or by STARTTLS).</summary>
            public static SmtpSession Open(string host, int port, bool implicitTls)
            {
                SmtpSession s = new SmtpSession(host);
                try
                {
                    s._tcp = new TcpClient();
                    try
                    {
                        // The wait gives the connect step the same 30-second limit. A timeout or a
                        // refusal becomes one SmtpException naming the host and port.
                        IAsyncResult ar = s._tcp.BeginConnect(host, port, null, null);
                        if (!ar.AsyncWaitHandle.WaitOne(SmtpTimeoutMs)) throw new TimeoutException("no answer within " + (SmtpTimeoutMs / 1000) + " seconds");
                        s._tcp.EndConnect(ar);
                    }
                    catch (Exception ex)
                    {
                        throw new SmtpException(String.Format("Cannot connect to {0}:{1} - {2}", host, port, ex.Message), ex);
                    }
                    s._tcp.ReceiveTimeout = SmtpTimeoutMs;
                    s._tcp.SendTimeout = SmtpTimeoutMs;
                    s.SetStream(s._tcp.GetStream());
                    // For implicit TLS the handshake comes before anything is read, so even the
                    // 220 greeting arrives encrypted.
                    if (implicitTls) s.StartTls();
                    s.Expect(null, 220, "Server greeting");
                    // The local host name serves as the EHLO client name. The reply lists the
                    // server's extensions, which are checked next for STARTTLS.
                    string ehlo = s.Expect("EHLO " + Dns.GetHostName(), 250, "EHLO");
                    if (!implicitTls)
                    {
                        if (ehlo.IndexOf("STARTTLS", StringComparison.OrdinalIgnoreCase) < 0) throw new SmtpException(host + " does not offer STARTTLS; this account needs a TLS connection.");
                        s.Expect("STARTTLS", 220, "STARTTLS");
                        s.StartTls();
                        // EHLO is sent again because the server discards what it learned before
                        // TLS (RFC 3207).
                        s.Expect("EHLO " + Dns.GetHostName(), 250, "EHLO");
                    }
                    return s;
                }
                catch
                {
                    // Any failure while opening closes whatever was opened and then rethrows, so
                    // callers never get a half-open session.
                    s.Dispose();
                    throw;
                }
            }

            public void Login(string user, string password)
            {
                // AUTH LOGIN: the server prompts twice with 334, answered by the Base64 user name
                // and then the password; 235 means signed in.
                Expect("AUTH LOGIN", 334, "Login");
                Expect(Convert.ToBase64String(Encoding.UTF8.GetBytes(user ?? "")), 334, "Login");
                Expect(Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? "")), 235, "Login as " + user);
            }

            public void SendMail(string from, string to, string mime)
            {
                // Each command must get its expected code before the next is sent, so a refused
                // recipient throws before DATA.
                Expect("MAIL FROM:<" + from + ">", 250, "MAIL FROM");
                Expect("RCPT TO:<" + to + ">", 250, "Recipient " + to);
                // DATA must get 354 before the body is sent. The MIME text already ends with CRLF,
                // so appending "." plus Expect's own CRLF forms the CRLF.CRLF end marker.
                Expect("DATA", 354, "DATA");
                // A line that starts with a dot gets a second one (RFC 5321 4.5.2).
                Expect(mime.Replace("\r\n.", "\r\n..") + ".", 250, "Message");
            }

            public void Quit()
            {
                // Errors on QUIT are ignored because the login or message has already succeeded by
                // then, and Dispose closes the socket anyway.
                try { Expect("QUIT", 221, "QUIT"); } catch { }
            }

            private void StartTls()
            {
                // Passing false means disposing the SslStream also closes the network stream
                // beneath it, which Dispose relies on.
                SslStream ssl = new SslStream(_stream, false, ValidateServerCertificate);
                try
                {
                    // Checks the server's certificate against the host name the session was opened
                    // with.
                    ssl.AuthenticateAsClient(_host);
                }
                catch (Exception ex)
                {
                    // Reports the inner exception's message when there is one, otherwise the
                    // exception's own message.
                    throw new SmtpException("Secure connection (TLS) to " + _host + " failed: " + (ex.InnerException ?? ex).Message, ex);
                }
                SetStream(ssl);
            }

            private void SetStream(Stream stream)
            {
                _stream = stream;
                // Every stream swap needs a new reader, and the old one is dropped. That is
                // possible because the server sends nothing between its 220 and the TLS handshake.
                _reader = new StreamReader(stream, Encoding.ASCII);
            }

            /// <summary>Sends a command (none for the greeting) and returns the reply, or throws with it.</summary>
            private string Expect(string command, int code, string step)
            {
                if (command != null)
                {
                    // Commands go out as UTF-8, while replies are read as ASCII.
                    byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n");
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
                StringBuilder reply = new StringBuilder();
                string line;
                // Reads a multi-line reply: a line whose fourth character is '-' continues it, and
                // any other line ends it. The lines are joined with spaces, so "250-host" and "250
                // STARTTLS" become "250-host 250 STARTTLS".
                do
                {
                    line = _reader.ReadLine();
                    if (line == null) throw new SmtpException(step + " failed: " + _host + " closed the connection.");
                    if (reply.Length > 0) reply.Append(' ');
                    reply.Append(line);
                }
                while (line.Length > 3 && line[3] == '-');
                // Only the leading code is compared. Expecting 250 accepts "250 OK" and rejects a
                // 550 reply, whose full text goes into the exception.
                if (!reply.ToString().StartsWith(code.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    throw new SmtpException(step + " failed: " + reply);
                return reply.ToString();
            }

            public void Dispose()
            {
                // The null checks let Dispose run on a session that failed part way through Open.
                if (_stream != null) _stream.Dispose();
                if (_tcp != null) _tcp.Close();
            }
        }

        /// <summary>
        /// The rule System.Net itself follows: an application-wide callback decides when one is set;
        /// otherwise the server's certificate must be valid for its host name.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // A callback set for the whole application decides alone. Otherwise any name, chain or
            // availability error rejects the server.
            RemoteCertificateValidationCallback app = ServicePointManager.ServerCertificateValidationCallback;
            return app != null ? app(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
        }
    }
}
