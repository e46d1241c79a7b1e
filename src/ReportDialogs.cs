using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal sealed class BranchSummaryDialog : Form
    {
        public BranchSummaryDialog(JsonStore store, AppConfig cfg, List<BatchFile> batches, Dictionary<string, StaffContact> master) { throw new NotImplementedException(); }
    }

    internal sealed class BranchReportsDialog : Form
    {
        public BranchReportsDialog(JsonStore store, AppConfig cfg, List<BatchFile> allBatches, BatchFile current, Dictionary<string, StaffContact> master, string branch, string deduction) { throw new NotImplementedException(); }
    }

    internal sealed class SalaryCertificateDialog : Form
    {
        public SalaryCertificateDialog(AppConfig cfg, JsonStore store, StaffContact contact, List<BatchFile> batches) { throw new NotImplementedException(); }
    }
}
