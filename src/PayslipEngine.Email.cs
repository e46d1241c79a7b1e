using System;
using System.Net.Mail;

namespace HospitalPayslipSender
{
    public static partial class PayslipEngine
    {
        public static SmtpClient CreateSmtpClient(SenderAccountConfig acc, string plainPassword) { throw new NotImplementedException(); }
        public static void SendEntryEmail(SmtpClient client, AppConfig cfg, SenderAccountConfig acc, string to, string subject, BatchSlipEntry entry) { throw new NotImplementedException(); }
        public static void SendEntryEmail(SmtpClient client, AppConfig cfg, SenderAccountConfig acc, string to, string subject, BatchSlipEntry entry, string plainPassword) { throw new NotImplementedException(); }
        public static string TestEmailConnection(SenderAccountConfig acc, string plainPassword) { throw new NotImplementedException(); }
        public static bool IsQuotaOrRateLimitError(string message) { throw new NotImplementedException(); }
    }
}
