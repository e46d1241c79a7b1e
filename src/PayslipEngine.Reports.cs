using System;
using System.Collections.Generic;

namespace HospitalPayslipSender
{
    public static partial class PayslipEngine
    {
        public static List<VarianceAuditRow> BuildVarianceAndAuditReport(BatchFile curr, BatchFile prev, Dictionary<string, StaffContact> master, decimal thresholdPct) { throw new NotImplementedException(); }
        public static List<VarianceAuditRow> BuildVarianceAndAuditReport(BatchFile curr, BatchFile prev, Dictionary<string, StaffContact> master, decimal thresholdPct, AppConfig cfg) { throw new NotImplementedException(); }
        public static void ExportVarianceAuditCsv(List<VarianceAuditRow> rows, string currLabel, string prevLabel, string path) { throw new NotImplementedException(); }
        public static List<DeductionScheduleSummary> BuildDeductionSchedules(BatchFile batch, Dictionary<string, StaffContact> master) { throw new NotImplementedException(); }
        public static List<DeductionScheduleSummary> BuildDeductionSchedules(BatchFile batch, Dictionary<string, StaffContact> master, string branchFilter, AppConfig cfg) { throw new NotImplementedException(); }
        public static void ExportDeductionScheduleCsv(DeductionScheduleSummary sch, string period, string path) { throw new NotImplementedException(); }
        public static void ExportAllDeductionsSummaryCsv(List<DeductionScheduleSummary> list, string period, string path) { throw new NotImplementedException(); }
        public static string GeneratePrintableDeductionHtml(AppConfig cfg, string logoPath, byte[] makerLogo, DeductionScheduleSummary sch, string period, string branchFilter, string date) { throw new NotImplementedException(); }
        public static AnnualReportSummary BuildAnnualReportSummary(List<BatchFile> batches, Dictionary<string, StaffContact> master, AppConfig cfg, int year, string branchFilter, string deductionFilter) { throw new NotImplementedException(); }
        public static void ExportAnnualReportCsv(AnnualReportSummary report, string path) { throw new NotImplementedException(); }
        public static string GenerateAnnualSummaryReportHtml(AppConfig cfg, string logoPath, byte[] makerLogo, AnnualReportSummary report, string date) { throw new NotImplementedException(); }
        public static string GenerateMonthlyBranchReportHtml(AppConfig cfg, string logoPath, byte[] makerLogo, BatchFile batch, Dictionary<string, StaffContact> master, string branchFilter, string deductionFilter, bool includeStaff, string date) { throw new NotImplementedException(); }
        public static string GenerateSalaryCertificateHtml(AppConfig cfg, string companyLogoPath, byte[] makerLogo, StaffContact sc, string photoPath, List<BatchFile> batches, int months, string addressedTo, string refNo, string issueDate) { throw new NotImplementedException(); }
    }
}
