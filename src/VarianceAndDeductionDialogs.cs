/*
 * Two Windows Forms dialogs that display payroll reports which PayslipEngine computes for a batch.
 * The variance dialog asks the engine for alert rows comparing the current batch with an optional
 * earlier batch at a chosen percentage threshold. It then filters those rows by branch and
 * category into a colour-coded grid, and its CSV export writes exactly the rows shown. The
 * deduction dialog asks the engine for per-head deduction schedules for one branch or all
 * branches, lists the heads on the left and the selected head's staff lines on the right, and
 * exports or prints them through the engine's CSV and HTML generators. In both dialogs the backing
 * lists are kept in the same order as the grid rows, so a row index or the filtered list maps
 * straight back to its data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal sealed class VarianceAuditDialog : Form
    {
        /// <summary>
        /// Every batch the user can compare against; a null list becomes empty, and its order
        /// defines the numbering of the Compare combo.
        /// </summary>
        private readonly List<BatchFile> _allBatches;
        /// <summary>
        /// The batch being audited; it must be non-null, because the constructor reads its BatchId
        /// and PeriodLabel immediately.
        /// </summary>
        private readonly BatchFile _currBatch;
        /// <summary>
        /// Staff master keyed by string, passed unchanged to the engine and to the branch-name
        /// lookup.
        /// </summary>
        private readonly Dictionary<string, StaffContact> _master;
        private readonly AppConfig _cfg;

        /// <summary>
        /// Every alert row from the last engine run; rebuilt only by Recompute.
        /// </summary>
        private List<VarianceAuditRow> _allRows = new List<VarianceAuditRow>();
        /// <summary>
        /// The subset of _allRows currently shown, in the same order as the grid rows; ExportCsv
        /// writes this list, so the file matches the screen.
        /// </summary>
        private List<VarianceAuditRow> _filteredRows = new List<VarianceAuditRow>();

        private ComboBox cmbPrev;
        private ComboBox cmbPct;
        private ComboBox cmbBranch;
        private ComboBox cmbCat;
        private DataGridView grid;
        private Label lblSummary;

        /// <summary>
        /// Builds the header filters, the summary bar and the grid, then runs one Recompute so the
        /// dialog opens already populated.
        /// </summary>
        public VarianceAuditDialog(List<BatchFile> allBatches, BatchFile currBatch, Dictionary<string, StaffContact> master, AppConfig cfg)
        {
            _allBatches = allBatches ?? new List<BatchFile>();
            _currBatch = currBatch;
            _master = master;
            _cfg = cfg ?? new AppConfig();

            Text = "Month-to-Month Variance & Audit Alert Report - " + _currBatch.PeriodLabel;
            Width = 1140;
            Height = 620;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            Panel pnlHead = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            Controls.Add(pnlHead);

            Label lblPrev = new Label { Text = "Compare:", Location = new Point(10, 16), Width = 66 };
            cmbPrev = new ComboBox { Location = new Point(78, 12), Width = 205, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPrev.Items.Add("(None — Current Batch Audits Only)");
            // Stays 0 ("None") unless another batch exists; in that case it becomes 1, which is
            // the first non-current batch in list order.
            int defIdx = 0;
            for (int i = 0; i < _allBatches.Count; i++)
            {
                BatchFile bf = _allBatches[i];
                // The current batch is skipped so it cannot be compared with itself;
                // GetSelectedPrevBatch must apply the same skip to map indexes back.
                if (bf.BatchId == _currBatch.BatchId) continue;
                cmbPrev.Items.Add(bf.BatchId + " (" + bf.PeriodLabel + ")");
                // Example: batches [A, B(current), C] give items None, A, C; defIdx is set once to
                // 1, so A is preselected.
                if (defIdx == 0) defIdx = cmbPrev.Items.Count - 1;
            }
            // The index is set before the handler is attached, so no Recompute runs while cmbPct,
            // cmbBranch and the grid are still unbuilt.
            cmbPrev.SelectedIndex = defIdx;
            cmbPrev.SelectedIndexChanged += (s, e) => Recompute();

            Label lblPct = new Label { Text = "Var >=:", Location = new Point(290, 16), Width = 52 };
            cmbPct = new ComboBox { Location = new Point(344, 12), Width = 68, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPct.Items.AddRange(new object[] { "10%", "15%", "20%", "30%", "50%" });
            // Index 1 is "15%", which matches the 15 fallback that Recompute uses when nothing is
            // selected.
            cmbPct.SelectedIndex = 1;
            cmbPct.SelectedIndexChanged += (s, e) => Recompute();

            Label lblBrn = new Label { Text = "Branch:", Location = new Point(420, 16), Width = 50 };
            cmbBranch = new ComboBox { Location = new Point(472, 12), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbBranch.Items.Add("All Branches");
            cmbBranch.SelectedIndex = 0;
            // Branch and category changes only re-filter the existing rows, while the compare
            // batch and threshold changes rerun the engine through Recompute.
            cmbBranch.SelectedIndexChanged += (s, e) => ApplyFilter();

            Label lblCat = new Label { Text = "Category:", Location = new Point(650, 16), Width = 64 };
            cmbCat = new ComboBox { Location = new Point(716, 12), Width = 155, DropDownStyle = ComboBoxStyle.DropDownList };
            // These texts are compared verbatim with VarianceAuditRow.Category in ApplyFilter, so
            // they must match the category strings the engine produces.
            cmbCat.Items.AddRange(new object[] { "All Alerts", "Error (Blocked)", "Net Variance", "Missing vs Prev", "New Staff", "Audit Warning" });
            cmbCat.SelectedIndex = 0;
            cmbCat.SelectedIndexChanged += (s, e) => ApplyFilter();

            Button btnExp = new Button
            {
                Text = "Export Report CSV",
                Location = new Point(885, 10),
                Width = 155,
                Height = 30,
                BackColor = Color.FromArgb(22, 101, 52),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            btnExp.Click += (s, e) => ExportCsv();

            pnlHead.Controls.AddRange(new Control[] { lblPrev, cmbPrev, lblPct, cmbPct, lblBrn, cmbBranch, lblCat, cmbCat, btnExp });

            Panel pnlSum = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            lblSummary = new Label { Location = new Point(12, 10), Width = 990, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            pnlSum.Controls.Add(lblSummary);
            Controls.Add(pnlSum);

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
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Severity", FillWeight = 46 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Category", FillWeight = 76 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emp No", FillWeight = 50 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 115 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch", FillWeight = 68 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Prev Net", FillWeight = 65, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Curr Net", FillWeight = 65, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Diff", FillWeight = 62, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "% Chg", FillWeight = 48, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Details", FillWeight = 190 });

            Controls.Add(grid);
            // Docked controls are laid out from the back of the z-order, so the Fill grid is
            // brought to the front to take only the space left between the top and bottom panels.
            grid.BringToFront();

            Recompute();
        }

        /// <summary>
        /// Turns the Compare combo index back into a batch by counting the non-current batches in
        /// the same order the constructor added them. Example: with [A, B(current), C], index 2
        /// counts A=1, skips B, then reaches C=2 and returns C. Index 0 ("None") or an index beyond
        /// the list gives null.
        /// </summary>
        private BatchFile GetSelectedPrevBatch()
        {
            if (cmbPrev.SelectedIndex <= 0) return null;
            int count = 0;
            for (int i = 0; i < _allBatches.Count; i++)
            {
                if (_allBatches[i].BatchId == _currBatch.BatchId) continue;
                count++;
                if (count == cmbPrev.SelectedIndex) return _allBatches[i];
            }
            return null;
        }

        /// <summary>
        /// Reruns the engine for the chosen previous batch and threshold, rebuilds the branch list
        /// from the new rows, and then refreshes the grid.
        /// </summary>
        private void Recompute()
        {
            decimal thrPct = 15m;
            if (cmbPct.SelectedItem != null)
            {
                // "20%" becomes "20" and parses to 20 using the invariant culture; if parsing
                // fails, TryParse leaves 0 in thrPct.
                decimal.TryParse(cmbPct.SelectedItem.ToString().Replace("%", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out thrPct);
            }

            _allRows = PayslipEngine.BuildVarianceAndAuditReport(_currBatch, GetSelectedPrevBatch(), _master, thrPct, _cfg);

            // Preserve selected branch if possible
            string preservedBranch = (cmbBranch.SelectedIndex > 0) ? cmbBranch.SelectedItem.ToString() : "";
            // Clearing and refilling the combo can raise SelectedIndexChanged, which calls
            // ApplyFilter on the new rows; the explicit call at the end still guarantees one
            // refresh.
            cmbBranch.Items.Clear();
            cmbBranch.Items.Add("All Branches");
            // The case-insensitive set merges branch names that differ only in case, keeping the
            // first spelling added, and it yields them in sorted order.
            SortedSet<string> branches = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VarianceAuditRow r in _allRows)
            {
                if (!String.IsNullOrWhiteSpace(r.Branch)) branches.Add(r.Branch.Trim());
            }
            foreach (string b in JsonStore.GetAllKnownBranchNames(_cfg, _master, _currBatch))
            {
                if (!String.IsNullOrWhiteSpace(b)) branches.Add(b);
            }
            foreach (string brn in branches) cmbBranch.Items.Add(brn);
            // IndexOf looks for the previously selected text among the new items; when that branch
            // no longer appears, the selection falls back to All Branches.
            int restoreIdx = !String.IsNullOrEmpty(preservedBranch) ? cmbBranch.Items.IndexOf(preservedBranch) : -1;
            cmbBranch.SelectedIndex = (restoreIdx >= 0) ? restoreIdx : 0;

            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds _filteredRows and the grid together from _allRows, applying the branch and
        /// category filters, then tallies the severities for the summary bar.
        /// </summary>
        private void ApplyFilter()
        {
            _filteredRows.Clear();
            grid.Rows.Clear();

            string fBranch = (cmbBranch.SelectedIndex > 0) ? cmbBranch.SelectedItem.ToString() : "";
            string fCat = (cmbCat.SelectedItem != null) ? cmbCat.SelectedItem.ToString() : "All Alerts";

            int hiCount = 0, medCount = 0, infoCount = 0;

            foreach (VarianceAuditRow r in _allRows)
            {
                // The branch match ignores case, but the category match is an exact string
                // comparison.
                if (!String.IsNullOrEmpty(fBranch) && !String.Equals(r.Branch, fBranch, StringComparison.OrdinalIgnoreCase)) continue;
                if (fCat != "All Alerts" && r.Category != fCat) continue;

                _filteredRows.Add(r);
                int rowIdx = grid.Rows.Add(
                    r.Severity,
                    r.Category,
                    r.EmpNo,
                    r.Name,
                    r.Branch,
                    PayslipEngine.FmtMoney(r.PrevNetPay),
                    PayslipEngine.FmtMoney(r.CurrNetPay),
                    (r.NetDiff >= 0 ? "+" : "") + PayslipEngine.FmtMoney(r.NetDiff),
                    r.ChangePercent.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                    r.Details
                );

                // HIGH rows are tinted red and MEDIUM rows yellow; any other severity text, not
                // only "INFO", is tinted blue and counted in the INFO total.
                if (r.Severity == "HIGH") { grid.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226); hiCount++; }
                else if (r.Severity == "MEDIUM") { grid.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(254, 249, 195); medCount++; }
                else { grid.Rows[rowIdx].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255); infoCount++; }
            }

            lblSummary.Text = String.Format(
                "Total Alerts Shown: {0}  |  HIGH: {1}  |  MEDIUM: {2}  |  INFO: {3}  |  Currency: {4}",
                _filteredRows.Count, hiCount, medCount, infoCount, _cfg.GetDisplayCurrency());
        }

        /// <summary>
        /// Exports the rows currently visible, not all computed alerts, and labels the file with
        /// both period names.
        /// </summary>
        private void ExportCsv()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                sfd.FileName = "Variance_Audit_" + _currBatch.BatchId + ".csv";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                // The previous batch is read again at export time, so the label follows the
                // current Compare selection; "(None)" is written when no comparison is chosen.
                BatchFile prevB = GetSelectedPrevBatch();
                PayslipEngine.ExportVarianceAuditCsv(_filteredRows, _currBatch.PeriodLabel, prevB != null ? prevB.PeriodLabel : "(None)", sfd.FileName);
                MessageBox.Show("Exported Audit & Variance Report to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    internal sealed class DeductionScheduleDialog : Form
    {
        /// <summary>
        /// The single batch whose deductions are scheduled.
        /// </summary>
        private readonly BatchFile _batch;
        private readonly Dictionary<string, StaffContact> _master;
        private readonly AppConfig _cfg;

        /// <summary>
        /// Schedules for the current branch filter, in the same order as the gridHeads rows;
        /// GetSelectedHead depends on that order to map a row index to a schedule.
        /// </summary>
        private List<DeductionScheduleSummary> _schedules = new List<DeductionScheduleSummary>();

        private ComboBox cmbBranch;
        private DataGridView gridHeads;
        private DataGridView gridStaff;
        private Label lblHeadInfo;

        /// <summary>
        /// Builds the branch filter, the export and print buttons and a split view of heads and
        /// staff lines, then loads the schedules for All Branches.
        /// </summary>
        public DeductionScheduleDialog(BatchFile batch, Dictionary<string, StaffContact> master, AppConfig cfg)
        {
            _batch = batch;
            _master = master;
            _cfg = cfg ?? new AppConfig();

            Text = "Monthly Deduction Schedules (W&OP / APIT / Loans / Unions) - " + _batch.PeriodLabel;
            Width = 1080;
            Height = 610;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 80, Padding = new Padding(10), BackColor = Color.FromArgb(245, 248, 252) };
            Label lbl = new Label { Text = "Branch Filter:", Location = new Point(12, 13), Width = 88 };
            cmbBranch = new ComboBox { Location = new Point(104, 9), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbBranch.Items.Add("All Branches");
            // The branch names are added in the order JsonStore returns them, without the sorting
            // and merging that the variance dialog applies.
            foreach (string b in JsonStore.GetAllKnownBranchNames(_cfg, _master, _batch)) cmbBranch.Items.Add(b);
            cmbBranch.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so no reload runs before the
            // grids exist; ReloadSchedules at the end performs the first load.
            cmbBranch.SelectedIndexChanged += (s, e) => ReloadSchedules();

            lblHeadInfo = new Label { Location = new Point(368, 13), Width = 680, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };

            Button btnCsvSel = new Button { Text = "Export Selected Schedule CSV", Location = new Point(12, 42), Width = 220, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnCsvSel.Click += (s, e) => ExportSelectedCsv();

            Button btnCsvAll = new Button { Text = "Export Summary CSV", Location = new Point(240, 42), Width = 195, Height = 30, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnCsvAll.Click += (s, e) => ExportSummaryCsv();

            Button btnPdfSel = new Button { Text = "Print Selected Schedule (PDF)", Location = new Point(443, 42), Width = 225, Height = 30, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnPdfSel.Click += (s, e) => PrintSelectedSchedule();

            pnlTop.Controls.AddRange(new Control[] { lbl, cmbBranch, lblHeadInfo, btnCsvSel, btnCsvAll, btnPdfSel });

            // The width the split fills comes before the distance: on the default 150 px width the
            // distance would be cut down, and then scaled up with the width when docked.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Width = ClientSize.Width, SplitterDistance = 400, Padding = new Padding(8) };

            gridHeads = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            gridHeads.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Deduction Head", FillWeight = 135 });
            gridHeads.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", FillWeight = 52 });
            gridHeads.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Staff", FillWeight = 42, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridHeads.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total (" + _cfg.GetDisplayCurrency() + ")", FillWeight = 85, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            // Changing the head selection, including the selection changes raised while rows are
            // added, refills the staff grid for that head.
            gridHeads.SelectionChanged += (s, e) => PopulateDetailGrid();
            // Mono's grid clears its selection while it is disposed, which would refill the
            // already disposed detail grid: the heads go first when the dialog closes.
            FormClosed += (s, e) => gridHeads.Rows.Clear();

            gridStaff = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emp No", FillWeight = 50 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 125 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch", FillWeight = 70 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "NIC", FillWeight = 75 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount", FillWeight = 72, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Basic", FillWeight = 72, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });

            split.Panel1.Controls.Add(gridHeads);
            split.Panel2.Controls.Add(gridStaff);

            Controls.Add(split);
            // The top panel is added after the split; BringToFront then puts the Fill split in
            // front so the top panel is laid out first.
            Controls.Add(pnlTop);

            split.BringToFront();

            ReloadSchedules();
        }

        /// <summary>
        /// Returns an empty string for "All Branches" (index 0) or for no selection, and the branch
        /// text otherwise; the engine and the HTML receive this value.
        /// </summary>
        private string SelectedBranchFilter()
        {
            if (cmbBranch == null || cmbBranch.SelectedIndex <= 0) return "";
            return cmbBranch.SelectedItem.ToString();
        }

        /// <summary>
        /// Asks the engine for schedules under the current filter and refills the heads grid. It
        /// then sums the totals of the non-memo heads into the grand total shown in the header
        /// label.
        /// </summary>
        private void ReloadSchedules()
        {
            string filter = SelectedBranchFilter();
            _schedules = PayslipEngine.BuildDeductionSchedules(_batch, _master, filter, _cfg);

            gridHeads.Rows.Clear();
            gridStaff.Rows.Clear();

            decimal grandTotal = 0;
            foreach (DeductionScheduleSummary sch in _schedules)
            {
                int idx = gridHeads.Rows.Add(
                    sch.DeductionName,
                    sch.IsMemoItem ? "Memo" : "Ded",
                    sch.StaffCount,
                    PayslipEngine.FmtMoney(sch.TotalAmount)
                );
                // Memo heads are tinted yellow and left out of the grand total, so the label only
                // adds up real deductions.
                if (sch.IsMemoItem) gridHeads.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(254, 249, 195);
                else grandTotal += sch.TotalAmount;
            }

            lblHeadInfo.Text = String.Format(
                "Branch: {0}  |  {1} Heads  |  Total Deductions: {2} {3}",
                String.IsNullOrEmpty(filter) ? "All Branches" : filter,
                _schedules.Count,
                _cfg.GetDisplayCurrency(),
                PayslipEngine.FmtMoney(grandTotal)
            );

            // The staff grid is refilled explicitly so it shows the first head even when adding
            // rows raised no selection change; with no heads it stays empty after the earlier
            // clear.
            if (_schedules.Count > 0) PopulateDetailGrid();
        }

        /// <summary>
        /// Writes a printable HTML schedule for the selected head to a timestamped temp file and
        /// opens it with the shell's default handler, where the user can print it or save it as
        /// PDF.
        /// </summary>
        private void PrintSelectedSchedule()
        {
            DeductionScheduleSummary sch = GetSelectedHead();
            if (sch == null) return;

            // CompanyLogoPath is resolved against the application folder; Path.Combine returns the
            // configured path unchanged if it is already rooted. When no such file exists, an
            // empty logo path is passed.
            string logo = (!String.IsNullOrWhiteSpace(_cfg.CompanyLogoPath) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _cfg.CompanyLogoPath)))
                          ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _cfg.CompanyLogoPath) : "";

            string html = PayslipEngine.GeneratePrintableDeductionHtml(
                _cfg, logo, Program.LoadFendevelLogoBytes(), sch, _batch.PeriodLabel, SelectedBranchFilter(), DateTime.Now.ToString("yyyy-MM-dd"));

            // The name is stamped to the second, so two prints within the same second write to the
            // same file.
            string f = Path.Combine(Path.GetTempPath(), "Deduction_Schedule_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            // The HTML is written as UTF-8 with a byte-order mark.
            File.WriteAllText(f, html, new UTF8Encoding(true));
            Process.Start(new ProcessStartInfo(f) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns the head for the selected row. With no selection it falls back to the first
        /// schedule, so the export and print buttons act on the first head; it returns null when
        /// there are no schedules or the index falls outside the list.
        /// </summary>
        private DeductionScheduleSummary GetSelectedHead()
        {
            if (gridHeads.SelectedRows.Count == 0)
            {
                if (_schedules.Count > 0) return _schedules[0];
                return null;
            }
            int idx = gridHeads.SelectedRows[0].Index;
            if (idx >= 0 && idx < _schedules.Count) return _schedules[idx];
            return null;
        }

        /// <summary>
        /// Clears the staff grid first, so it ends up empty whenever no head can be resolved.
        /// </summary>
        private void PopulateDetailGrid()
        {
            gridStaff.Rows.Clear();
            DeductionScheduleSummary sch = GetSelectedHead();
            if (sch == null) return;
            foreach (DeductionScheduleRow r in sch.Rows)
            {
                gridStaff.Rows.Add(r.EmpNo, r.Name, r.Branch, r.Nic, PayslipEngine.FmtMoney(r.Amount), PayslipEngine.FmtMoney(r.Basic));
            }
        }

        private void ExportSelectedCsv()
        {
            DeductionScheduleSummary sch = GetSelectedHead();
            if (sch == null) return;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                // Each run of characters other than letters and digits becomes one underscore, and
                // leading or trailing underscores are trimmed. For example, "APIT (Tax)" becomes
                // "APIT_Tax", and a name made only of symbols becomes "" and falls back to
                // "Deduction".
                string fname = Regex.Replace(sch.DeductionName, "[^A-Za-z0-9]+", "_").Trim('_');
                sfd.FileName = string.Format("Schedule_{0}_{1}.csv", String.IsNullOrEmpty(fname) ? "Deduction" : fname, _batch.BatchId);
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                PayslipEngine.ExportDeductionScheduleCsv(sch, _batch.PeriodLabel, sfd.FileName);
                MessageBox.Show("Exported schedule to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Exports every head currently loaded, so the summary follows the active branch filter and
        /// includes memo items alongside deductions.
        /// </summary>
        private void ExportSummaryCsv()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                sfd.FileName = "Deductions_Summary_" + _batch.BatchId + ".csv";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                PayslipEngine.ExportAllDeductionsSummaryCsv(_schedules, _batch.PeriodLabel, sfd.FileName);
                MessageBox.Show("Exported all deductions summary to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
