/*
 * Plain data objects for settings, staff, payslips, batches, backups and reports, most of them
 * bags of properties with no behaviour. Constructors give every list an empty instance and set
 * defaults, so new objects can be filled without null checks. AppConfig is the exception. It turns
 * blank settings into display defaults, lists sender accounts, and mirrors the first enabled
 * account into its single-account fields. It also decides from the stored licence whether email
 * may be sent, with CanSendEmails building on IsLicenseValid. A PayslipRecord's Errors decide
 * whether that slip is blocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HospitalPayslipSender
{
    /// <summary>
    /// The sender fields near the end describe a single account and are filled from SenderAccounts
    /// by SyncLegacyFromPrimary. The licence fields are what IsLicenseValid checks.
    /// </summary>
    public sealed class AppConfig
    {
        public string AdminContactPerson { get; set; }
        public string AdminPasswordHash { get; set; }
        public string AdminPasswordSalt { get; set; }
        public string AdminPasswordHint { get; set; }
        public bool AdminSetupCompleted { get; set; }
        public bool AppLockEnabled { get; set; }
        public string AppPasswordHash { get; set; }
        public string AppPasswordSalt { get; set; }
        public string AppPasswordHint { get; set; }
        public List<BranchDefinition> Branches { get; set; }
        public string CompanyLogoPath { get; set; }
        public string CompanyName { get; set; }
        public string CompanySubtitle { get; set; }
        public string CurrencySymbol { get; set; }
        public string DepartmentName { get; set; }
        public string EmailFooterNote { get; set; }
        public string EmailProvider { get; set; }
        public string EncryptedPassword { get; set; }
        public int IdleLockMinutes { get; set; }
        public string InstallationId { get; set; }
        public bool LastConnectionVerified { get; set; }
        public string LastVerifiedAt { get; set; }
        public string LicenseExpiresAt { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseLastSyncAt { get; set; }
        public string LicensePrimaryEmail { get; set; }
        public string LicenseStatus { get; set; }
        /// <summary>
        /// Defaults to "Sequential" in the constructor; this class only stores it.
        /// </summary>
        public string MultiAccountMode { get; set; }
        public int SendDelayMs { get; set; }
        public List<SenderAccountConfig> SenderAccounts { get; set; }
        public string SenderDisplayName { get; set; }
        public string SenderEmail { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }

        public AppConfig()
        {
            // Every list starts empty rather than null, and the mode and delay get their defaults
            // of "Sequential" and 300.
            Branches = new List<BranchDefinition>();
            SenderAccounts = new List<SenderAccountConfig>();
            MultiAccountMode = "Sequential";
            SendDelayMs = 300;
        }

        public string GetDisplayCompanyName()
        {
            // Each GetDisplay method trims the stored value and falls back to a fixed text when it
            // is null, empty or only spaces. For example, "  Main Office  " becomes "Main Office",
            // and "   " becomes "Organization Payroll System".
            return String.IsNullOrWhiteSpace(CompanyName) ? "Organization Payroll System" : CompanyName.Trim();
        }

        public string GetDisplayDepartment()
        {
            return String.IsNullOrWhiteSpace(DepartmentName) ? "Payroll Department" : DepartmentName.Trim();
        }

        public string GetDisplayCurrency()
        {
            // The currency falls back to "LKR" in the same way.
            return String.IsNullOrWhiteSpace(CurrencySymbol) ? "LKR" : CurrencySymbol.Trim();
        }

        public string GetDisplaySenderName()
        {
            // The sender name chains two fallbacks: a blank SenderDisplayName gives the company
            // name, and a blank company name gives the fixed default.
            return String.IsNullOrWhiteSpace(SenderDisplayName) ? GetDisplayCompanyName() : SenderDisplayName.Trim();
        }

        public List<SenderAccountConfig> GetEffectiveSenderAccounts(bool enabledOnly)
        {
            // Always returns a new list, even when SenderAccounts is null. Callers may add or
            // remove items without touching the stored list, but the account objects themselves
            // are shared.
            List<SenderAccountConfig> list = new List<SenderAccountConfig>();
            if (SenderAccounts == null) return list;
            foreach (SenderAccountConfig s in SenderAccounts)
            {
                // Null entries are skipped in both modes. With enabledOnly false, every non-null
                // account is returned in stored order.
                if (s != null && (!enabledOnly || s.Enabled)) list.Add(s);
            }
            return list;
        }

        /// <summary>Copies the first enabled account into the legacy single-account fields.</summary>
        public void SyncLegacyFromPrimary()
        {
            List<SenderAccountConfig> enabled = GetEffectiveSenderAccounts(true);
            // With no enabled account, the single-account fields keep whatever they held before.
            if (enabled.Count == 0) return;
            // The first enabled account in list order is the primary. With A disabled and B and C
            // enabled, B's values are copied.
            SenderAccountConfig p = enabled[0];
            EmailProvider = p.EmailProvider;
            SenderEmail = p.SenderEmail;
            SenderDisplayName = p.SenderDisplayName;
            // The protected password text is copied as it is, so both fields hold the same secret
            // text.
            EncryptedPassword = p.EncryptedPassword;
            SmtpHost = p.SmtpHost;
            SmtpPort = p.SmtpPort;
            LastConnectionVerified = p.LastConnectionVerified;
            LastVerifiedAt = p.LastVerifiedAt;
        }

        /// <summary>
        /// Valid while a licence key is stored, its status is "active" and its expiry lies ahead.
        /// state is "ACTIVE", "NOT REGISTERED", "NO EXPIRY DATE", "EXPIRED" or the stored status in
        /// capitals; daysLeft counts part days as whole ones and is 0 once expired.
        /// </summary>
        public bool IsLicenseValid(out string state, out int daysLeft)
        {
            daysLeft = 0;
            if (String.IsNullOrWhiteSpace(LicenseKey)) { state = "NOT REGISTERED"; return false; }
            DateTime expiry;
            // A missing or unparsable expiry fails before the status is looked at, and daysLeft
            // stays 0.
            if (!DateTime.TryParse(LicenseExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)) { state = "NO EXPIRY DATE"; return false; }
            // Computed before the status check, so an inactive licence still reports its days.
            // Part days round up: 2.3 days ahead gives 3, and 1.5 days past gives -1, which is
            // clamped to 0.
            daysLeft = Math.Max(0, (int)Math.Ceiling((expiry - DateTime.Now).TotalDays));
            string status = (LicenseStatus ?? "").Trim();
            // A status other than "active", in any letter case, wins over the expiry. An expired
            // licence marked suspended reports "SUSPENDED", and a blank status reports "INACTIVE".
            if (!String.Equals(status, "active", StringComparison.OrdinalIgnoreCase)) { state = status.Length == 0 ? "INACTIVE" : status.ToUpperInvariant(); return false; }
            // Reached only for an active status. An expiry equal to the current time already
            // counts as expired, and daysLeft is then 0.
            if (expiry <= DateTime.Now) { state = "EXPIRED"; return false; }
            state = "ACTIVE";
            return true;
        }

        /// <summary>Email sending needs a valid licence; reason tells why it is locked (blank when not).</summary>
        public bool CanSendEmails(out string reason)
        {
            string state; int daysLeft;
            reason = "";
            // Only the state is needed here; daysLeft is discarded.
            if (IsLicenseValid(out state, out daysLeft)) return true;
            // Each known state gets its own text, and any other state, such as INACTIVE or a
            // stored status, falls to the last branch. The expired text quotes LicenseExpiresAt
            // exactly as stored.
            if (state == "NOT REGISTERED") reason = "No license is registered on this installation. Email sending is locked.";
            else if (state == "NO EXPIRY DATE") reason = "The stored license has no valid expiry date. Email sending is locked.";
            else if (state == "EXPIRED") reason = "The license expired on " + LicenseExpiresAt + ". Email sending is locked.";
            else reason = "License status is " + state + ". Email sending is locked.";
            return false;
        }
    }

    public sealed class SenderAccountConfig
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string EmailProvider { get; set; }
        public string SenderEmail { get; set; }
        public string SenderDisplayName { get; set; }
        public string EncryptedPassword { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// When choosing a sender for a test, a value of 0 or less is shown as unlimited.
        /// </summary>
        public int DailyLimit { get; set; }
        public int SentTodayCount { get; set; }
        public string SentTodayDate { get; set; }
        /// <summary>
        /// The edit dialog clears this, together with LastTestMessage, whenever a connection
        /// setting changes.
        /// </summary>
        public bool LastConnectionVerified { get; set; }
        public string LastVerifiedAt { get; set; }
        public string LastTestMessage { get; set; }
    }

    public sealed class BranchDefinition
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Details { get; set; }
        public string SiteSecCode { get; set; }
        public string UpdatedAt { get; set; }
    }

    public sealed class StaffContact
    {
        public string EmpNo { get; set; }
        public string Name { get; set; }
        public string Designation { get; set; }
        public string SiteSec { get; set; }
        public string Branch { get; set; }
        public string Nic { get; set; }
        public string Phone { get; set; }
        public string WhatsApp { get; set; }
        public string Email { get; set; }
        public string Notes { get; set; }
        public string Channel { get; set; }
        public bool Active { get; set; }
        public string PhotoPath { get; set; }
        public string LatestPeriod { get; set; }
        public decimal LatestBasic { get; set; }
        public decimal LatestGrossPay { get; set; }
        public decimal LatestNetPay { get; set; }
        public string UpdatedAt { get; set; }

        public StaffContact()
        {
            // New contacts start active.
            Active = true;
        }
    }

    public sealed class StaffMasterFile
    {
        public string UpdatedAt { get; set; }
        public List<StaffContact> Staff { get; set; }

        public StaffMasterFile()
        {
            Staff = new List<StaffContact>();
        }
    }

    public sealed class MoneyItem
    {
        public string Label { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class PayslipRecord
    {
        public int SlipIndex { get; set; }
        public string Hospital { get; set; }
        public string PayPeriodLabel { get; set; }
        public string EmpNo { get; set; }
        public string Name { get; set; }
        public string Designation { get; set; }
        public string SiteSec { get; set; }
        public List<MoneyItem> Earnings { get; set; }
        public List<MoneyItem> PostSub { get; set; }
        public List<MoneyItem> Deductions { get; set; }
        /// <summary>Deduction lines printed after TOT.DEDUCTION: shown on the slip, not counted in it.</summary>
        public List<MoneyItem> MemoItems { get; set; }
        /// <summary>The SUB TOTAL line (the earnings sum when the slip prints none).</summary>
        public decimal SubTotal { get; set; }
        public decimal GrossPay { get; set; }
        public decimal TotDeduction { get; set; }
        public decimal NetPay { get; set; }
        public decimal BroughtForward { get; set; }
        public decimal Paid { get; set; }
        public decimal CarriedForward { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>
        /// A record with any error is blocked; warnings alone never block it.
        /// </summary>
        public bool IsBlocked { get { return Errors.Count > 0; } }

        /// <summary>
        /// All six lists start empty, which IsBlocked relies on to count errors.
        /// </summary>
        public PayslipRecord()
        {
            Earnings = new List<MoneyItem>();
            PostSub = new List<MoneyItem>();
            Deductions = new List<MoneyItem>();
            MemoItems = new List<MoneyItem>();
            Errors = new List<string>();
            Warnings = new List<string>();
        }
    }

    public sealed class BatchFile
    {
        public string BatchId { get; set; }
        public string PeriodLabel { get; set; }
        public string Hospital { get; set; }
        public string SourceFileName { get; set; }
        public string SourceFileHash { get; set; }
        public string UploadedAt { get; set; }
        public int TotalStaff { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalNet { get; set; }
        public List<BatchSlipEntry> Entries { get; set; }

        public BatchFile()
        {
            Entries = new List<BatchSlipEntry>();
        }
    }

    public sealed class BatchSlipEntry
    {
        public PayslipRecord Payslip { get; set; }
        public string RecipientEmail { get; set; }
        public string DeliveryStatus { get; set; }
        public string LastError { get; set; }
        public string LastSentAt { get; set; }
        public string LastSubject { get; set; }
        public string MessageHtml { get; set; }
        public string MessagePlainText { get; set; }
        public List<DeliveryAttempt> History { get; set; }

        public BatchSlipEntry()
        {
            // New entries start as "Pending" with an empty delivery history.
            DeliveryStatus = "Pending";
            History = new List<DeliveryAttempt>();
        }
    }

    public sealed class DeliveryAttempt
    {
        public string Timestamp { get; set; }
        public string RecipientEmail { get; set; }
        public string Subject { get; set; }
        public string Status { get; set; }
        public string SenderAccount { get; set; }
        public string Details { get; set; }
    }

    public sealed class UploadSnapshot
    {
        public string CreatedAt { get; set; }
        public string ActionDescription { get; set; }
        public string BatchId { get; set; }
        /// <summary>
        /// Tells a batch that this upload created apart from one whose earlier state
        /// PreviousBatchJson holds.
        /// </summary>
        public bool BatchExistedBefore { get; set; }
        public string PreviousBatchJson { get; set; }
        public string PreviousStaffMasterJson { get; set; }
        public string StaffMasterHashAfterUpload { get; set; }
    }

    public sealed class BackupManifest
    {
        public int FormatVersion { get; set; }
        public string CreatedAt { get; set; }
        public string SourceMachine { get; set; }
        public string CompanyName { get; set; }
        public int BatchCount { get; set; }
        public int StaffCount { get; set; }
        public int PhotoCount { get; set; }
        public int SenderAccountCount { get; set; }
        public bool HasPortableSecrets { get; set; }
    }

    public sealed class PortableSecretEntry
    {
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string PlainPassword { get; set; }
    }

    public sealed class PortableSecretsEnvelope
    {
        /// <summary>
        /// Each part is kept as Base64 text, so the envelope holds only strings.
        /// </summary>
        public string SaltBase64 { get; set; }
        public string IvBase64 { get; set; }
        public string CipherBase64 { get; set; }
        public string HmacBase64 { get; set; }
    }

    public sealed class BranchSalarySummary
    {
        public string BranchName { get; set; }
        public int StaffCount { get; set; }
        public decimal TotalBasic { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal SelectedDeductionAmount { get; set; }
        public int SelectedDeductionCount { get; set; }
    }

    public sealed class PayrollSummary
    {
        public string PeriodLabel { get; set; }
        public int TotalCount { get; set; }
        public decimal TotalNet { get; set; }
        public int SentCount { get; set; }
        public int PendingCount { get; set; }
        public int FailedCount { get; set; }
        public int BlockedCount { get; set; }
        public int WarningCount { get; set; }
    }

    public sealed class VarianceAuditRow
    {
        public string Severity { get; set; }
        public string Category { get; set; }
        public string EmpNo { get; set; }
        public string Name { get; set; }
        public string Branch { get; set; }
        public decimal PrevNetPay { get; set; }
        public decimal CurrNetPay { get; set; }
        public decimal NetDiff { get; set; }
        public decimal ChangePercent { get; set; }
        public string Details { get; set; }
    }

    public sealed class DeductionScheduleSummary
    {
        public string DeductionName { get; set; }
        public bool IsMemoItem { get; set; }
        public int StaffCount { get; set; }
        public decimal TotalAmount { get; set; }
        public List<DeductionScheduleRow> Rows { get; set; }

        public DeductionScheduleSummary()
        {
            Rows = new List<DeductionScheduleRow>();
        }
    }

    public sealed class DeductionScheduleRow
    {
        public string EmpNo { get; set; }
        public string Name { get; set; }
        public string Branch { get; set; }
        public string Nic { get; set; }
        public decimal Amount { get; set; }
        public decimal Basic { get; set; }
    }

    public sealed class AnnualMonthSummary
    {
        public int MonthOrder { get; set; }
        public string PeriodLabel { get; set; }
        public int StaffCount { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalNet { get; set; }
        public decimal SelectedDeductionAmount { get; set; }
    }

    public sealed class AnnualReportSummary
    {
        public int Year { get; set; }
        public string BranchFilter { get; set; }
        public string DeductionFilter { get; set; }
        public List<AnnualMonthSummary> Months { get; set; }
        public int MonthsIncluded { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalSelectedDeduction { get; set; }
        public List<BranchSalarySummary> Branches { get; set; }

        public AnnualReportSummary()
        {
            Months = new List<AnnualMonthSummary>();
            Branches = new List<BranchSalarySummary>();
        }
    }
}
