/*
 * Drives the payslip e-mail paths against an in-process SMTP sink on loopback, on a plain port and
 * on implicit-TLS port 465, and also covers the desktop outbox route, connection tests, quota
 * detection and licence locking. Each SMTP test opens its own SmtpSink and sends through
 * PayslipEngine. It then inspects what the sink recorded: the login, the envelope, the headers and
 * the raw text. A fixed sender, password and HTML body are shared so that assertions can match
 * them verbatim.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    public class EmailTests
    {
        private const string User = "payroll@example.org";
        private const string Password = "abcdefghijklmnop";
        private const string Html = "<html><body><b>NET PAY LKR 92,000.00</b> Emp 9001</body></html>";

        private static SenderAccountConfig Account(string provider, int port)
        {
            return new SenderAccountConfig { Label = "Test #1", EmailProvider = provider, SenderEmail = User, SenderDisplayName = "Payroll Office", SmtpHost = "127.0.0.1", SmtpPort = port, Enabled = true };
        }

        /// <summary>
        /// The HTML and plain-text bodies differ, so a test can confirm that both parts reach the
        /// wire.
        /// </summary>
        private static BatchSlipEntry Entry()
        {
            return new BatchSlipEntry
            {
                Payslip = new PayslipRecord { EmpNo = "9001", Name = "DR. TEST OFFICER. A.", NetPay = 92000m },
                RecipientEmail = "staff@example.org",
                MessageHtml = Html,
                MessagePlainText = "NET PAY LKR 92,000.00 (plain)"
            };
        }

        /// <summary>Sends as the program's send paths do: no client for port 465, else CreateSmtpClient.</summary>
        private static void Send(SenderAccountConfig acc, string subject)
        {
            // A C# using block accepts null and then skips Dispose, so on port 465 SendEntryEmail
            // gets no client and must open the connection itself.
            using (SmtpClient client = acc.SmtpPort == 465 ? null : PayslipEngine.CreateSmtpClient(acc, Password))
            {
                PayslipEngine.SendEntryEmail(client, new AppConfig(), acc, "staff@example.org", subject, Entry(), Password);
            }
        }

        // Port 465 is implicit TLS; the tests run as root, so the sink can listen there.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendEntryEmailDeliversSubjectRecipientAndBothBodies(bool implicitTls)
        {
            // Port 0 lets the sink take any free port, read back through sink.Port; implicit TLS
            // must use 465 because Send skips SmtpClient only on that exact port.
            using (SmtpSink sink = new SmtpSink(implicitTls ? 465 : 0, implicitTls, User, Password))
            {
                Send(Account("Custom SMTP", sink.Port), "PAYSLIP - OCTOBER 2026");

                // Exactly one message must arrive; the display name appears only in the From
                // header, while the envelope sender is the bare address.
                SinkMessage m = Assert.Single(sink.Messages);
                Assert.Equal(User, sink.LoggedInUser);
                Assert.Equal(User, m.From);
                Assert.Equal(new[] { "staff@example.org" }, m.To);
                Assert.Equal("PAYSLIP - OCTOBER 2026", m.Header("Subject"));
                Assert.Contains("Payroll Office", m.Header("From"));
                Assert.Contains(Html, m.Text);
                Assert.Contains("NET PAY LKR 92,000.00 (plain)", m.Text);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QuotaRefusalReachesTheMessageTheSendWorkerChecks(bool implicitTls)
        {
            using (SmtpSink sink = new SmtpSink(implicitTls ? 465 : 0, implicitTls, User, Password))
            {
                sink.MailFromReply = "550-5.4.5 Daily user sending limit exceeded. For more information\r\n550 5.4.5 see your provider's sending limits";
                Exception ex = Assert.ThrowsAny<Exception>(() => Send(Account("Gmail", sink.Port), "PAYSLIP"));
                Assert.True(PayslipEngine.IsQuotaOrRateLimitError(ex.Message), ex.Message);
                Assert.Empty(sink.Messages);
            }
        }

        [Fact]
        public void OutlookAccountSendsThroughOutlookDesktop()
        {
            // Items are written as files in OutboxDir, so a fresh directory lets Assert.Single
            // find exactly this send.
            string outbox = TestPaths.NewTempDir();
            OutlookStandIn.Application.OutboxDir = outbox;
            SenderAccountConfig acc = Account("Outlook", 587);

            // An empty password is accepted on the desktop route, which reports back naming the
            // provider instead of signing in.
            Assert.Contains("Outlook", PayslipEngine.TestEmailConnection(acc, ""));
            PayslipEngine.SendEntryEmail(null, new AppConfig(), acc, "staff@example.org", "PAYSLIP - OCTOBER 2026", Entry());

            string item = File.ReadAllText(Assert.Single(Directory.GetFiles(outbox)));
            Assert.Contains("To: staff@example.org", item);
            Assert.Contains("Subject: PAYSLIP - OCTOBER 2026", item);
            Assert.Contains(Html, item);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TestEmailConnectionSignsInAndSendsNothing(bool implicitTls)
        {
            using (SmtpSink sink = new SmtpSink(implicitTls ? 465 : 0, implicitTls, User, Password))
            {
                // LoggedInUser proves the AUTH succeeded and an empty Messages list proves nothing
                // was sent.
                string msg = PayslipEngine.TestEmailConnection(Account("Custom SMTP", sink.Port), Password);

                Assert.Contains("signed in", msg);
                Assert.Equal(User, sink.LoggedInUser);
                Assert.Empty(sink.Messages);
            }
        }

        [Fact]
        public void TestEmailConnectionRefusalsSayWhy()
        {
            using (SmtpSink sink = new SmtpSink(0, false, User, Password))
            {
                // The sink answers a wrong password with 535, which must reach the message and
                // leave no recorded login.
                Exception wrong = Assert.ThrowsAny<Exception>(() => PayslipEngine.TestEmailConnection(Account("Gmail", sink.Port), "wrong-password"));
                Assert.Contains("535", wrong.Message);
                Assert.Null(sink.LoggedInUser);
            }

            // Binding to port 0 and stopping at once yields a port that was just free, so a
            // connection to it is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Exception closed = Assert.ThrowsAny<Exception>(() => PayslipEngine.TestEmailConnection(Account("Gmail", closedPort), Password));
            Assert.Contains("Cannot connect to 127.0.0.1:" + closedPort, closed.Message);

            // On the same closed port the blank-password error comes back instead of the connect
            // error, so the password check runs before any connection attempt.
            Exception blank = Assert.ThrowsAny<Exception>(() => PayslipEngine.TestEmailConnection(Account("Gmail", closedPort), ""));
            Assert.Contains("App password is not set", blank.Message);
        }

        [Theory]
        [InlineData("550-5.4.5 Daily user sending limit exceeded", true)]
        [InlineData("Transaction failed. The server response was: Daily user sending limit exceeded.", true)]
        [InlineData("554 5.2.0 STOREDRV.Submission.Exception:SubmissionQuotaExceededException", true)]
        [InlineData("421 4.7.0 Rate limit reached, try again later", true)]
        [InlineData("450 4.2.1 Too many messages from this account", true)]
        [InlineData("535 5.7.8 Username and Password not accepted", false)]
        [InlineData(null, false)]
        public void IsQuotaOrRateLimitErrorTellsQuotaFromOtherFailures(string message, bool expected)
        {
            // Quota wording is recognised under codes 550, 554, 421 and 450 and in the wrapped
            // "Transaction failed" form; a 535 sign-in refusal and null both give false.
            Assert.Equal(expected, PayslipEngine.IsQuotaOrRateLimitError(message));
        }

        // daysFromNow null = no expiry stored.
        [Theory]
        [InlineData(null, "active", 30, false, "NOT REGISTERED")]
        [InlineData("TEST-KEY", "active", null, false, "NO EXPIRY DATE")]
        [InlineData("TEST-KEY", "active", -1, false, "EXPIRED")]
        [InlineData("TEST-KEY", "expired", 30, false, "EXPIRED")]
        [InlineData("TEST-KEY", "suspended", 30, false, "SUSPENDED")]
        [InlineData("TEST-KEY", "active", 30, true, "ACTIVE")]
        public void EmailIsLockedWithoutACurrentLicence(string key, string status, int? daysFromNow, bool expected, string expectedState)
        {
            // Expiry is stored as local "yyyy-MM-dd HH:mm:ss" text relative to now, so the active
            // case reports 30 days left.
            AppConfig cfg = new AppConfig
            {
                LicenseKey = key,
                LicenseStatus = status,
                LicenseExpiresAt = daysFromNow.HasValue ? DateTime.Now.AddDays(daysFromNow.Value).ToString("yyyy-MM-dd HH:mm:ss") : null
            };
            string state, reason;
            int daysLeft;

            // IsLicenseValid and CanSendEmails must agree: a valid licence gives an empty reason,
            // and every other state gives a reason mentioning "locked".
            Assert.Equal(expected, cfg.IsLicenseValid(out state, out daysLeft));
            Assert.Equal(expectedState, state);
            if (expected) Assert.Equal(30, daysLeft);
            Assert.Equal(expected, cfg.CanSendEmails(out reason));
            Assert.Equal(expected, reason == "");
            if (!expected) Assert.Contains("locked", reason);
        }
    }
}
