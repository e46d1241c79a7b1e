/*
 * Three WinForms dialogs turn stored payroll batches and the staff master into on-screen totals,
 * printable HTML reports and a CSV export. BranchSummaryDialog fills a grid with per-branch
 * totals, either from each profile's latest salary or from one chosen batch. BranchReportsDialog
 * gathers branch, deduction, batch and year choices and passes them to PayslipEngine to build
 * monthly or annual reports. SalaryCertificateDialog collects certificate options for one contact.
 * Every HTML page goes through BranchReportsDialog.ShowHtml, which writes a temp file and opens it
 * with the shell, and an empty filter string always means "no filter".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    /// <summary>Branch totals of one stored batch, or of each profile's latest salary.</summary>
    internal sealed class BranchSummaryDialog : Form
    {
        /// <summary>
        /// Order matters: combo item n (n &gt;= 1) shows this list's entry n - 1, and Reload relies
        /// on that offset.
        /// </summary>
        private readonly List<BatchFile> _batches;
        private readonly Dictionary<string, StaffContact> _master;
        private readonly AppConfig _cfg;

        private ComboBox cmbSource;
        private DataGridView grid;
        private Label lblTotals;

        public BranchSummaryDialog(JsonStore store, AppConfig cfg, List<BatchFile> batches, Dictionary<string, StaffContact> master)
        {
            // A null list becomes empty, so the combo holds only the "latest salary" item and
            // Reload always takes the profile path; master is kept as passed.
            _batches = batches ?? new List<BatchFile>();
            _master = master;
            _cfg = cfg ?? new AppConfig();

            Text = "Branch Salary Summary";
            Width = 980;
            Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            Label lbl = new Label { Text = "Source:", Location = new Point(12, 16), Width = 56 };
            cmbSource = new ComboBox { Location = new Point(70, 12), Width = 420, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbSource.Items.Add("Latest salary of each staff profile");
            // Item n (n >= 1) is _batches[n - 1].
            foreach (BatchFile b in _batches) cmbSource.Items.Add(b.BatchId + " (" + b.PeriodLabel + ")");
            // The handler is attached after the default is set, before grid exists.
            cmbSource.SelectedIndex = _batches.Count > 0 ? 1 : 0;
            cmbSource.SelectedIndexChanged += (s, e) => Reload();
            pnlTop.Controls.AddRange(new Control[] { lbl, cmbSource });

            Panel pnlSum = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            lblTotals = new Label { Location = new Point(12, 10), Width = 940, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            pnlSum.Controls.Add(lblTotals);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Reload adds cells by position, so this column order must match its Rows.Add
            // arguments, and Paid must stay at index 6.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch", FillWeight = 150 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Staff", FillWeight = 45, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            foreach (string h in new[] { "Basic", "Gross", "Deductions", "Net", "Paid" })
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, FillWeight = 80, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            }

            // The grid is added first and then brought to the front, so it is docked last and
            // fills only the space the top and bottom panels leave.
            Controls.Add(grid);
            Controls.Add(pnlTop);
            Controls.Add(pnlSum);
            grid.BringToFront();

            // Needed for the first fill, because the SelectedIndexChanged handler was attached
            // after the default index was set and so never fired for it.
            Reload();
        }

        /// <summary>
        /// Index 0 (or -1) reads profiles; index n reads _batches[n - 1], e.g. with three batches,
        /// index 2 loads the second one. The batch path passes "" for both filters, so every branch
        /// and deduction is counted.
        /// </summary>
        private void Reload()
        {
            int idx = cmbSource.SelectedIndex;
            List<BranchSalarySummary> list = idx <= 0
                ? JsonStore.ComputeLatestBranchSummaries(_master)
                : JsonStore.ComputeBranchSummariesForBatch(_batches[idx - 1], _master, _cfg, "", "");
            // Profiles keep no paid figure, so Paid is shown for batches only.
            grid.Columns[6].Visible = idx > 0;

            // Rows are cleared first so that switching sources replaces the grid rather than
            // appending to it.
            grid.Rows.Clear();
            foreach (BranchSalarySummary s in list)
            {
                grid.Rows.Add(s.BranchName, s.StaffCount, PayslipEngine.FmtMoney(s.TotalBasic), PayslipEngine.FmtMoney(s.TotalGross),
                    PayslipEngine.FmtMoney(s.TotalDeductions), PayslipEngine.FmtMoney(s.TotalNet), PayslipEngine.FmtMoney(s.TotalPaid));
            }
            // Footer totals are summed from the same list as the grid. For example, branches of 10
            // and 5 staff show "2 Branches | 15 Staff", and argument {2} puts the currency before
            // both money figures.
            lblTotals.Text = String.Format("{0} Branches  |  {1} Staff  |  Gross: {2} {3}  |  Net: {2} {4}",
                list.Count, list.Sum(x => x.StaffCount), _cfg.GetDisplayCurrency(),
                PayslipEngine.FmtMoney(list.Sum(x => x.TotalGross)), PayslipEngine.FmtMoney(list.Sum(x => x.TotalNet)));
        }
    }

    /// <summary>Printable monthly branch payroll (with or without staff detail) and the annual summary (HTML / CSV).</summary>
    internal sealed class BranchReportsDialog : Form
    {
        /// <summary>
        /// May be null; LogoPath then yields "" and no company logo is used.
        /// </summary>
        private readonly JsonStore _store;
        private readonly AppConfig _cfg;
        private readonly List<BatchFile> _all;
        private readonly Dictionary<string, StaffContact> _master;

        private ComboBox cmbBranch;
        private ComboBox cmbDed;
        private ComboBox cmbBatch;
        private ComboBox cmbYear;
        private Label lblAnnual;

        /// <summary>
        /// current may be null (the first batch is then chosen). branch and deduction are the main
        /// window's filters ("" = none) and start as this dialog's choices.
        /// </summary>
        public BranchReportsDialog(JsonStore store, AppConfig cfg, List<BatchFile> allBatches, BatchFile current, Dictionary<string, StaffContact> master, string branch, string deduction)
        {
            _store = store;
            _cfg = cfg ?? new AppConfig();
            _all = allBatches ?? new List<BatchFile>();
            _master = master;

            Text = "Monthly / Annual Branch Payroll Reports";
            Width = 720;
            Height = 420;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            Label lblB = new Label { Text = "Branch:", Location = new Point(12, 16), Width = 54 };
            cmbBranch = new ComboBox { Location = new Point(68, 12), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbBranch.Items.Add("All Branches");
            foreach (string b in JsonStore.GetAllKnownBranchNames(_cfg, _master, current)) cmbBranch.Items.Add(b);
            // Runs before any handler is attached, so choosing the main window's filter here does
            // not call UpdateAnnualInfo while lblAnnual is still null.
            SelectOrAdd(cmbBranch, branch);

            Label lblD = new Label { Text = "Deduction:", Location = new Point(330, 16), Width = 72 };
            cmbDed = new ComboBox { Location = new Point(404, 12), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbDed.Items.Add("(No deduction filter)");
            // Deduction heads come from every stored batch, not only the current one, so any head
            // can be filtered in any report.
            foreach (string d in PayslipEngine.GetAllDeductionHeads(_all)) cmbDed.Items.Add(d);
            SelectOrAdd(cmbDed, deduction);
            pnlTop.Controls.AddRange(new Control[] { lblB, cmbBranch, lblD, cmbDed });

            GroupBox grpMonth = new GroupBox { Text = "Monthly Branch Payroll", Location = new Point(12, 64), Width = 680, Height = 120 };
            Label lblM = new Label { Text = "Month batch:", Location = new Point(14, 32), Width = 86 };
            cmbBatch = new ComboBox { Location = new Point(104, 28), Width = 556, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (BatchFile b in _all) cmbBatch.Items.Add(b.BatchId + " (" + b.PeriodLabel + ")");
            // The match is by BatchId; a null current batch, or one not in the list, falls back to
            // the first batch. Combo indexes equal _all indexes, which OpenMonthly relies on.
            int cur = current != null ? _all.FindIndex(b => b.BatchId == current.BatchId) : -1;
            // With no batches the index stays -1, and OpenMonthly then does nothing.
            if (cmbBatch.Items.Count > 0) cmbBatch.SelectedIndex = cur >= 0 ? cur : 0;
            Button btnMonthly = new Button { Text = "Branch Totals (HTML)", Location = new Point(104, 66), Width = 200, Height = 32, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnMonthly.Click += (s, e) => OpenMonthly(false);
            Button btnMonthlyStaff = new Button { Text = "With Staff Detail (HTML)", Location = new Point(312, 66), Width = 210, Height = 32, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnMonthlyStaff.Click += (s, e) => OpenMonthly(true);
            grpMonth.Controls.AddRange(new Control[] { lblM, cmbBatch, btnMonthly, btnMonthlyStaff });

            GroupBox grpYear = new GroupBox { Text = "Annual Payroll && Branch Summary", Location = new Point(12, 196), Width = 680, Height = 130 };
            Label lblY = new Label { Text = "Year:", Location = new Point(14, 32), Width = 86 };
            cmbYear = new ComboBox { Location = new Point(104, 28), Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            // The SortedSet drops duplicate years and Reverse lists them newest first, e.g.
            // periods in 2023 and 2024 give "2024", "2023". Batches whose period label does not
            // parse add no year.
            SortedSet<int> years = new SortedSet<int>();
            foreach (BatchFile b in _all)
            {
                int y, m;
                if (PayslipEngine.TryParseReportPeriod(b.PeriodLabel, out y, out m)) years.Add(y);
            }
            foreach (int y in years.Reverse()) cmbYear.Items.Add(y.ToString(CultureInfo.InvariantCulture));
            int curYear, curMonth;
            // The current batch's year is preselected when its period parses and is listed;
            // otherwise the newest year (index 0) is chosen.
            int yIdx = current != null && PayslipEngine.TryParseReportPeriod(current.PeriodLabel, out curYear, out curMonth) ? cmbYear.Items.IndexOf(curYear.ToString(CultureInfo.InvariantCulture)) : -1;
            if (cmbYear.Items.Count > 0) cmbYear.SelectedIndex = yIdx >= 0 ? yIdx : 0;
            lblAnnual = new Label { Location = new Point(214, 32), Width = 450, ForeColor = Color.FromArgb(15, 76, 129), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Button btnAnnual = new Button { Text = "Annual Report (HTML)", Location = new Point(104, 70), Width = 200, Height = 32, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnAnnual.Click += (s, e) => OpenAnnual();
            Button btnCsv = new Button { Text = "Export Annual CSV", Location = new Point(312, 70), Width = 210, Height = 32, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnCsv.Click += (s, e) => ExportAnnualCsv();
            grpYear.Controls.AddRange(new Control[] { lblY, cmbYear, lblAnnual, btnAnnual, btnCsv });

            // The Cancel result closes the dialog when it is shown modally, and CancelButton also
            // maps Esc to this button.
            Button btnClose = new Button { Text = "Close", Location = new Point(592, 338), Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            CancelButton = btnClose;

            Controls.AddRange(new Control[] { pnlTop, grpMonth, grpYear, btnClose });

            // Attached last, once lblAnnual exists.
            cmbBranch.SelectedIndexChanged += (s, e) => UpdateAnnualInfo();
            cmbDed.SelectedIndexChanged += (s, e) => UpdateAnnualInfo();
            cmbYear.SelectedIndexChanged += (s, e) => UpdateAnnualInfo();
            // Fills the annual label once for the initial choices, since setting them fired no
            // handler.
            UpdateAnnualInfo();
        }

        /// <summary>Selects value (any case) in a combo whose item 0 means "none"; a value not listed is added.</summary>
        private static void SelectOrAdd(ComboBox cmb, string value)
        {
            // Item 0 is the "none" entry, so it is selected first and is never matched in the loop
            // below; a null or blank value leaves it selected.
            cmb.SelectedIndex = 0;
            if (String.IsNullOrWhiteSpace(value)) return;
            for (int i = 1; i < cmb.Items.Count; i++)
            {
                // Matching ignores case and the value's outer spaces, e.g. " hr " selects an item
                // "HR".
                if (String.Equals(cmb.Items[i].ToString(), value.Trim(), StringComparison.OrdinalIgnoreCase)) { cmb.SelectedIndex = i; return; }
            }
            // An unlisted value is added and selected, so a filter from the main window survives
            // even when no source lists it; Add returns the new item's index.
            cmb.SelectedIndex = cmb.Items.Add(value.Trim());
        }

        private string BranchFilter()
        {
            // Index 0 ("All Branches") and -1 both give "", the no-filter value the engine calls
            // receive.
            return cmbBranch.SelectedIndex > 0 ? cmbBranch.SelectedItem.ToString() : "";
        }

        private string DeductionFilter()
        {
            return cmbDed.SelectedIndex > 0 ? cmbDed.SelectedItem.ToString() : "";
        }

        private AnnualReportSummary BuildAnnual()
        {
            // The year combo is empty only when no batch has a parseable period; null then tells
            // every caller to stop.
            if (cmbYear.SelectedItem == null) return null;
            // Items were written with the invariant culture as plain integers, so parsing them
            // back with the same culture is consistent.
            int year = Int32.Parse(cmbYear.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            return PayslipEngine.BuildAnnualReportSummary(_all, _master, _cfg, year, BranchFilter(), DeductionFilter());
        }

        private void UpdateAnnualInfo()
        {
            AnnualReportSummary rep = BuildAnnual();
            lblAnnual.Text = rep == null ? "No batch has a readable period."
                : String.Format("{0} month(s) with data  |  Net: {1} {2}", rep.MonthsIncluded, _cfg.GetDisplayCurrency(), PayslipEngine.FmtMoney(rep.TotalNet));
        }

        private string LogoPath()
        {
            // The configured logo path is resolved through the store, and it is returned only if
            // the file exists; otherwise "" is returned and no logo is used.
            string p = _store != null ? _store.ResolvePath(_cfg.CompanyLogoPath) : "";
            return !String.IsNullOrEmpty(p) && File.Exists(p) ? p : "";
        }

        private void OpenMonthly(bool includeStaff)
        {
            if (cmbBatch.SelectedIndex < 0) return;
            // The selected index is used directly on _all, because cmbBatch was filled in the same
            // order.
            BatchFile b = _all[cmbBatch.SelectedIndex];
            string html = PayslipEngine.GenerateMonthlyBranchReportHtml(_cfg, LogoPath(), Program.LoadFendevelLogoBytes(), b, _master,
                BranchFilter(), DeductionFilter(), includeStaff, DateTime.Now.ToString("yyyy-MM-dd"));
            ShowHtml("Monthly_Branch_Report_", html);
        }

        private void OpenAnnual()
        {
            AnnualReportSummary rep = BuildAnnual();
            if (rep == null) return;
            string html = PayslipEngine.GenerateAnnualSummaryReportHtml(_cfg, LogoPath(), Program.LoadFendevelLogoBytes(), rep, DateTime.Now.ToString("yyyy-MM-dd"));
            ShowHtml("Annual_Payroll_Summary_", html);
        }

        private void ExportAnnualCsv()
        {
            // Rebuilt from the current combo choices, so the export always matches what the label
            // shows.
            AnnualReportSummary rep = BuildAnnual();
            if (rep == null) return;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                // The default name holds only the year, e.g. Annual_Report_2024.csv, placed in the
                // application folder.
                sfd.FileName = "Annual_Report_" + rep.Year.ToString(CultureInfo.InvariantCulture) + ".csv";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Cancelling the save dialog writes nothing and shows no message.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                PayslipEngine.ExportAnnualReportCsv(rep, sfd.FileName);
                MessageBox.Show("Exported annual report to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>Writes the page to a temp file (UTF-8 with BOM, stamped to the second) and opens it, as DeductionScheduleDialog does.</summary>
        internal static void ShowHtml(string namePrefix, string html)
        {
            // Names are stamped only to the second, so two pages with the same prefix written
            // within one second share a path, and the second overwrites the first.
            string f = Path.Combine(Path.GetTempPath(), namePrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            File.WriteAllText(f, html, new UTF8Encoding(true));
            // UseShellExecute hands the .html file to whatever program the system associates with
            // that type, usually the default browser.
            Process.Start(new ProcessStartInfo(f) { UseShellExecute = true });
        }
    }

    /// <summary>Official salary certificate of one employee over the last N stored months.</summary>
    internal sealed class SalaryCertificateDialog : Form
    {
        private readonly AppConfig _cfg;
        private readonly JsonStore _store;
        private readonly StaffContact _contact;
        private readonly List<BatchFile> _batches;

        private NumericUpDown numMonths;
        private TextBox txtTo;
        private TextBox txtRef;
        private DateTimePicker dtIssue;

        public SalaryCertificateDialog(AppConfig cfg, JsonStore store, StaffContact contact, List<BatchFile> batches)
        {
            _cfg = cfg ?? new AppConfig();
            _store = store;
            _contact = contact;
            _batches = batches ?? new List<BatchFile>();

            // contact is dereferenced here without a null check, so the caller must pass a
            // contact.
            Text = "Official Salary Certificate - " + contact.EmpNo;
            Width = 560;
            Height = 340;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Counts batches, not entries, that hold a payslip for this employee number, compared
            // trimmed and case-insensitive with null treated as "". A batch with two matching
            // entries counts once.
            int stored = _batches.Count(b => b.Entries.Any(e => e.Payslip != null && String.Equals((e.Payslip.EmpNo ?? "").Trim(), (contact.EmpNo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));
            Label lblWho = new Label { Text = contact.EmpNo + " - " + contact.Name, Location = new Point(16, 14), Width = 510, Height = 24, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            Label lblInfo = new Label { Text = JsonStore.ResolveBranchForStaff(contact, _cfg) + "  |  stored payslips: " + stored, Location = new Point(16, 40), Width = 510, ForeColor = Color.FromArgb(75, 85, 99) };

            Label lblMonths = new Label { Text = "Last months:", Location = new Point(16, 78), Width = 110 };
            // The month count is limited to 1 to 12 and starts at 3; Generate passes it on as an
            // integer.
            numMonths = new NumericUpDown { Location = new Point(130, 75), Width = 70, Minimum = 1, Maximum = 12, Value = 3 };
            Label lblTo = new Label { Text = "Addressed to:", Location = new Point(16, 112), Width = 110 };
            txtTo = new TextBox { Location = new Point(130, 109), Width = 390, Text = "Whom It May Concern" };
            Label lblRef = new Label { Text = "Reference No:", Location = new Point(16, 146), Width = 110 };
            // The default reference carries the date the dialog was opened, e.g. SAL/E17/ plus
            // yyyyMMdd, and the user may edit it.
            txtRef = new TextBox { Location = new Point(130, 143), Width = 250, Text = "SAL/" + contact.EmpNo + "/" + DateTime.Now.ToString("yyyyMMdd") };
            Label lblIssue = new Label { Text = "Issue date:", Location = new Point(16, 180), Width = 110 };
            dtIssue = new DateTimePicker { Location = new Point(130, 177), Width = 140, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };

            Button btnGen = new Button { Text = "Generate Certificate (HTML)", Location = new Point(130, 230), Width = 240, Height = 34, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnGen.Click += (s, e) => Generate();
            Button btnClose = new Button { Text = "Close", Location = new Point(420, 230), Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
            CancelButton = btnClose;

            Controls.AddRange(new Control[] { lblWho, lblInfo, lblMonths, numMonths, lblTo, txtTo, lblRef, txtRef, lblIssue, dtIssue, btnGen, btnClose });
        }

        private void Generate()
        {
            // The logo and photo paths are resolved through the store; each is kept only if
            // File.Exists confirms the file, and "" otherwise means the image is left out.
            string logo = _store != null ? _store.ResolvePath(_cfg.CompanyLogoPath) : "";
            string photo = _store != null ? _store.ResolvePath(_contact.PhotoPath) : "";
            string html = PayslipEngine.GenerateSalaryCertificateHtml(_cfg, File.Exists(logo) ? logo : "", Program.LoadFendevelLogoBytes(), _contact,
                File.Exists(photo) ? photo : "", _batches, (int)numMonths.Value, txtTo.Text.Trim(), txtRef.Text.Trim(), dtIssue.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Only letters and digits of the employee number reach the file name, e.g. "A-12/3"
            // becomes "A123", so slashes cannot create folders in the temp path.
            BranchReportsDialog.ShowHtml("Salary_Certificate_" + String.Concat((_contact.EmpNo ?? "").Where(Char.IsLetterOrDigit)) + "_", html);
        }
    }
}
