using System;
using System.Collections.Generic;

namespace HospitalPayslipSender
{
    /// <summary>Reads payslip reports, formats messages and writes the CSV files.</summary>
    public static partial class PayslipEngine
    {
        public static List<PayslipRecord> ParsePayslipDocx(string path) { throw new NotImplementedException(); }
        public static List<PayslipRecord> ParsePayslipFile(string path) { throw new NotImplementedException(); }
        public static string ReconstructBoxedSlipText(PayslipRecord r, AppConfig cfg) { throw new NotImplementedException(); }
        public static string FormatEmailHtml(PayslipRecord r, AppConfig cfg) { throw new NotImplementedException(); }
        public static string FormatEmailPlain(PayslipRecord r, AppConfig cfg) { throw new NotImplementedException(); }
        public static string FmtMoney(decimal v) { throw new NotImplementedException(); }
        public static bool IsValidEmail(string email) { throw new NotImplementedException(); }
        public static string NormalizeSlPhone(string raw) { throw new NotImplementedException(); }
        public static decimal GetRecordDeductionAmount(PayslipRecord r, string head) { throw new NotImplementedException(); }
        public static List<string> GetAllDeductionHeads(IEnumerable<BatchFile> batches) { throw new NotImplementedException(); }
        public static PayrollSummary SummarizeBatch(BatchFile batch) { throw new NotImplementedException(); }
        public static Dictionary<string, StaffContact> LoadContacts(string path) { throw new NotImplementedException(); }
        public static void ExportMasterToCsv(Dictionary<string, StaffContact> master, string path) { throw new NotImplementedException(); }
        public static void ExportStaffHistoryToCsv(StaffContact sc, List<BatchFile> batches, string path) { throw new NotImplementedException(); }
        public static void ExportBatchRegisterCsv(BatchFile batch, Dictionary<string, StaffContact> master, string path) { throw new NotImplementedException(); }
        public static void ExportBatchRegisterCsv(BatchFile batch, Dictionary<string, StaffContact> master, AppConfig cfg, string branchFilter, string deductionFilter, string path) { throw new NotImplementedException(); }
        public static void AppendAuditLogCsv(string logsDir, string batchId, string empNo, string name, string recipient, decimal net, string status, string details, string sender) { throw new NotImplementedException(); }
    }
}
