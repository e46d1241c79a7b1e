/*
 * Implements the main form's top-bar actions: restoring a backup ZIP, exporting a filtered payroll
 * CSV, opening one stored payslip as HTML, launching report and branch dialogs, and the monthly
 * batch tab with its test email send. The methods share the form fields _config, _master,
 * _allBatches, _currentBatch and _filteredBatchEntries, and most actions re-read batches, config
 * or staff from _store before using them. RefreshBatchDropdown fills the batch combo in the same
 * order as _allBatches, so OnBatchDropdownChanged can use the combo's index directly.
 * ApplyBatchFilter rebuilds the grid rows and _filteredBatchEntries together, so grid row i always
 * matches list item i; GetSelectedBatchEntries and UpdateBatchPreview depend on that match.
 * BuildReadySenderPool turns stored sender accounts into runtime slots, and SendTestEmail uses
 * those slots to send one sample payslip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm
    {
        // --- TOP BAR & BRANCH MANAGEMENT ACTIONS ---

        private void ImportRestoreBackupAction()
        {
            string chosenZip;
            int dpapiRebound;
            int clearedSecrets;
            // The wizard returns null when the user cancels any of its dialogs or the restore
            // throws, and it shows its own error. The early return therefore leaves the in-memory
            // config, staff and batches exactly as they were.
            BackupManifest manifest = RunBackupRestoreWizard(this, _store, out chosenZip, out dpapiRebound, out clearedSecrets);
            if (manifest == null) return;

            // The restore has replaced the files on disk, so config and staff master are read
            // again before any UI is redrawn. Branch seeding from the master can change the
            // config, and the config is saved only when that seeding reports a change.
            _config = _store.LoadConfig();
            _master = _store.LoadStaffMaster();
            if (JsonStore.EnsureBranchesSeededFromMaster(_config, _master)) _store.SaveConfig(_config);

            // Each tab that shows config, batches, staff, undo or about data is redrawn.
            // RefreshBatchDropdown(null) reloads _allBatches and selects the first batch, so the
            // batch count shown in the message below comes from the restored data.
            PopulateSettingsUi();
            RefreshConnectionBadge();
            RefreshBatchDropdown(null);
            PopulateStaffBranchDropdown();
            RefreshStaffGrid();
            RefreshUndoButtonState();
            RefreshAboutTab();

            string msg = string.Format(
                "Backup restored successfully!\n\nOrganization: {0}\nBatches: {1}  |  Staff Profiles: {2}\n",
                _config.GetDisplayCompanyName(), _allBatches.Count, _master.Count);

            // Both counts come from the wizard's out parameters, which RestoreBackupZip fills.
            // Each extra line is added to the message only when its count is above zero.
            if (dpapiRebound > 0)
                msg += string.Format("Portable Gmail App IDs decrypted & rebound to this PC: {0}\n", dpapiRebound);
            if (clearedSecrets > 0)
                msg += string.Format("Notice: {0} old-PC Gmail App Password(s) could not be decrypted automatically (no passphrase or different Windows user) — re-enter App Password(s) in Tab 4.\n", clearedSecrets);

            msg += "\nAll monthly payslip data works immediately from JSON even without the original .docx/.txt files.";
            MessageBox.Show(msg, "Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The steps run in a fixed order: pick a ZIP, read its manifest, confirm, ask for a
        /// passphrase when one is needed, then restore. The method returns the restored manifest,
        /// or null on cancel or error. It is static and takes the owner and store as parameters, so
        /// it does not rely on this form's fields.
        /// </summary>
        internal static BackupManifest RunBackupRestoreWizard(Form owner, JsonStore store, out string chosenZip, out int dpapiRebound, out int clearedSecrets)
        {
            // The out parameters are set here first so that every early return below leaves them
            // with defined values.
            chosenZip = "";
            dpapiRebound = 0;
            clearedSecrets = 0;

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Backup ZIP Archive (*.zip)|*.zip";
                // The dialog opens in the store's backups subfolder when that folder exists, and
                // in the store's base folder otherwise.
                string backupsDir = Path.Combine(store.BaseDir, "backups");
                ofd.InitialDirectory = Directory.Exists(backupsDir) ? backupsDir : store.BaseDir;

                if (ofd.ShowDialog(owner) != DialogResult.OK) return null;
                chosenZip = ofd.FileName;
            }

            try
            {
                bool requiresPass;
                // Only the manifest and the passphrase flag are read at this step; no data is
                // restored yet. Any exception thrown here goes to the catch below and produces the
                // error message.
                BackupManifest manifest = JsonStore.InspectBackupZip(chosenZip, out requiresPass);

                string confirmMsg = string.Format(
                    "Restore this backup into the application folder?\n\nBackup Company : {0}\nCreated At     : {1} (PC: {2})\nContents       : {3} Batch(es), {4} Photo(s), {5} Sender Account(s)\nGmail Secrets  : {6}\n\nNote: A safety backup of your current data will be saved automatically into backups\\ before replacing.",
                    manifest.CompanyName,
                    string.IsNullOrEmpty(manifest.CreatedAt) ? "-" : manifest.CreatedAt,
                    string.IsNullOrEmpty(manifest.SourceMachine) ? "-" : manifest.SourceMachine,
                    manifest.BatchCount, manifest.PhotoCount, manifest.SenderAccountCount,
                    requiresPass ? "Encrypted with Transfer Passphrase" : "Standard (No Transfer Passphrase)");

                if (MessageBox.Show(confirmMsg, "Confirm Import / Restore Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return null;

                // pass stays null for backups exported without a transfer passphrase, and in that
                // case it is handed to RestoreBackupZip as null.
                string pass = null;
                if (requiresPass)
                {
                    using (PasswordPromptDialog ppd = new PasswordPromptDialog("Backup Transfer Passphrase", "Enter the Backup Transfer Passphrase used when exporting this ZIP:"))
                    {
                        // Cancelling the passphrase prompt returns null before RestoreBackupZip
                        // runs, so nothing on disk changes.
                        if (ppd.ShowDialog(owner) != DialogResult.OK) return null;
                        pass = ppd.Password;
                    }
                }

                // The wait cursor is set only when an owner form exists. The finally block resets
                // the cursor on success, on error and on each early return inside the try.
                if (owner != null) owner.Cursor = Cursors.WaitCursor;
                // RestoreBackupZip fills the two counters that ImportRestoreBackupAction later
                // reports to the user, and its manifest becomes the wizard's result.
                return store.RestoreBackupZip(chosenZip, pass, out dpapiRebound, out clearedSecrets);
            }
            catch (Exception ex)
            {
                // Failures from inspecting, confirming or restoring all end up here, and each one
                // is shown to the user and turned into a null result.
                MessageBox.Show("Restore failed:\n" + ex.Message, "Restore Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                if (owner != null) owner.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Exports the current batch with whatever branch and deduction filters the grid is showing
        /// at the moment.
        /// </summary>
        private void ExportCurrentBatchCsvAction()
        {
            if (_currentBatch == null)
            {
                MessageBox.Show("Select or upload a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // SelectedIndex > 0 skips the "All Branches" and "All Deductions" entries that
            // PopulateBatchLocations puts at index 0. An empty string means that no filter is
            // applied.
            string locFilter = cmbLocationFilter != null && cmbLocationFilter.SelectedIndex > 0 ? cmbLocationFilter.SelectedItem.ToString() : "";
            string dedFilter = cmbDeductionFilter != null && cmbDeductionFilter.SelectedIndex > 0 ? cmbDeductionFilter.SelectedItem.ToString() : "";

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                // In the branch name, each run of characters other than ASCII letters and digits
                // becomes a single underscore. For example, "North Wing / B" gives
                // "Payroll_Register_<BatchId>_North_Wing_B.csv". The deduction filter does not
                // appear in the file name.
                sfd.FileName = "Payroll_Register_" + _currentBatch.BatchId + (string.IsNullOrEmpty(locFilter) ? "" : "_" + System.Text.RegularExpressions.Regex.Replace(locFilter, @"[^A-Za-z0-9]+", "_")) + ".csv";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;

                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    // The register is built from the in-memory batch, master and config. The
                    // originally uploaded documents are not read.
                    PayslipEngine.ExportBatchRegisterCsv(_currentBatch, _master, _config, locFilter, dedFilter, sfd.FileName);
                    string filterInfo = (!string.IsNullOrEmpty(locFilter) || !string.IsNullOrEmpty(dedFilter)) ? string.Format("\nActive Filters -> Branch: {0} | Deduction: {1}", string.IsNullOrEmpty(locFilter) ? "All" : locFilter, string.IsNullOrEmpty(dedFilter) ? "All" : dedFilter) : "";
                    MessageBox.Show("Exported payroll register CSV directly from JSON archive:\n" + sfd.FileName + filterInfo, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// The payslip is taken from the selected row of the staff months grid, matched to
        /// _staffMonthRows by index, or from the first row when nothing is selected. It is written
        /// as a temporary HTML file and opened.
        /// </summary>
        private void ViewPrintSelectedMonthHtml()
        {
            HistRow row = null;
            if (gridStaffMonths.SelectedRows.Count > 0)
            {
                int idx = gridStaffMonths.SelectedRows[0].Index;
                // A selected index outside _staffMonthRows leaves row null, and that leads to the
                // "none selected" message below.
                if (idx >= 0 && idx < _staffMonthRows.Count) row = _staffMonthRows[idx];
            }
            else if (_staffMonthRows.Count > 0)
            {
                row = _staffMonthRows[0];
            }

            if (row == null)
            {
                MessageBox.Show("No stored monthly payslip selected.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string html = PayslipEngine.FormatEmailHtml(row.Entry.Payslip, _config);
            // The employee number is cut down to its letters and digits, and a timestamp accurate
            // to the second is added. For example, "A-12/3" gives
            // "Payslip_A123_<yyyyMMdd_HHmmss>.html". An empty number gives "Staff", while a number
            // with no letters or digits leaves an empty segment ("Payslip__...").
            string filePath = Path.Combine(Path.GetTempPath(), string.Format("Payslip_{0}_{1}.html", string.IsNullOrEmpty(row.Entry.Payslip.EmpNo) ? "Staff" : String.Concat(row.Entry.Payslip.EmpNo.Where(Char.IsLetterOrDigit)), DateTime.Now.ToString("yyyyMMdd_HHmmss")));
            // UTF8Encoding(true) writes a byte-order mark, so the file is read as UTF-8 when
            // opened.
            File.WriteAllText(filePath, html, new System.Text.UTF8Encoding(true));
            // UseShellExecute opens the file with the program registered for .html files.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }

        private void ShowVarianceAuditDialog()
        {
            if (_currentBatch == null)
            {
                MessageBox.Show("Upload or select a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // All batches are re-read from the store so the variance dialog compares against what
            // is saved now. The deduction schedule dialog below needs only the current batch and
            // does no reload.
            _allBatches = _store.LoadAllBatches();
            using (VarianceAuditDialog vad = new VarianceAuditDialog(_allBatches, _currentBatch, _master, _config))
            {
                vad.ShowDialog(this);
            }
        }

        private void ShowDeductionSchedulesDialog()
        {
            if (_currentBatch == null)
            {
                MessageBox.Show("Upload or select a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (DeductionScheduleDialog dsd = new DeductionScheduleDialog(_currentBatch, _master, _config))
            {
                dsd.ShowDialog(this);
            }
        }

        private void ShowSalaryCertificateDialog()
        {
            // The certificate is driven by the staff list selection rather than by the batch tab,
            // so it works even when no batch is loaded.
            StaffContact contact = GetSelectedStaffContact();
            if (contact == null)
            {
                MessageBox.Show("Please select an employee from the staff list first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _allBatches = _store.LoadAllBatches();
            using (SalaryCertificateDialog scd = new SalaryCertificateDialog(_config, _store, contact, _allBatches))
            {
                scd.ShowDialog(this);
            }
        }

        private void ShowBranchReportsDialog()
        {
            // Batches are reloaded before the count check, so a batch saved since the last refresh
            // is included. The current branch and deduction filter texts are passed to the dialog
            // as well.
            _allBatches = _store.LoadAllBatches();
            if (_allBatches.Count == 0)
            {
                MessageBox.Show("Upload at least one monthly payslip batch first to generate Monthly or Annual Reports.", "No Payroll Batches", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string loc = cmbLocationFilter != null && cmbLocationFilter.SelectedIndex > 0 ? cmbLocationFilter.SelectedItem.ToString() : "";
            string ded = cmbDeductionFilter != null && cmbDeductionFilter.SelectedIndex > 0 ? cmbDeductionFilter.SelectedItem.ToString() : "";
            using (BranchReportsDialog brd = new BranchReportsDialog(_store, _config, _allBatches, _currentBatch, _master, loc, ded))
            {
                brd.ShowDialog(this);
            }
        }

        private void OpenBranchManagerAction()
        {
            using (BranchManagerDialog bmd = new BranchManagerDialog(_store, _config, _master))
            {
                // Config and master are reloaded only when the dialog returns OK. The branch
                // combos are rebuilt before ApplyBatchFilter so that the filter reads the
                // refreshed branch list.
                if (bmd.ShowDialog(this) == DialogResult.OK)
                {
                    _config = _store.LoadConfig();
                    _master = _store.LoadStaffMaster();
                    PopulateBatchLocations();
                    PopulateStaffBranchDropdown();
                    ApplyBatchFilter();
                    RefreshStaffGrid();
                }
            }
        }

        private void ShowDonateDialog()
        {
            using (DonateDialog dd = new DonateDialog())
            {
                dd.ShowDialog(this);
            }
        }

        // --- TAB 1 - MONTHLY BATCH UPLOAD & DELIVERY ---

        private void RefreshBatchDropdown(string selectBatchId)
        {
            // Batches are re-read on every call, and the combo items are added in _allBatches
            // order so that SelectedIndex matches a list position. Each item reads like "<BatchId>
            // (42 staff | <UploadedAt>)".
            _allBatches = _store.LoadAllBatches();
            cmbBatches.Items.Clear();
            int selIdx = -1;
            for (int i = 0; i < _allBatches.Count; i++)
            {
                BatchFile b = _allBatches[i];
                cmbBatches.Items.Add(string.Format("{0} ({1} staff | {2})", b.BatchId, b.TotalStaff, b.UploadedAt));
                // If several batches share the requested id, the last match wins because selIdx is
                // overwritten. If there is no match or the id is null, selIdx stays -1.
                if (!string.IsNullOrEmpty(selectBatchId) && b.BatchId == selectBatchId) selIdx = i;
            }

            if (_allBatches.Count > 0)
            {
                // A missing or unmatched id selects the first batch.
                cmbBatches.SelectedIndex = selIdx >= 0 ? selIdx : 0;
            }
            else
            {
                // With no batches there is no selection to change, so the current batch is cleared
                // and the grid and preview are emptied directly.
                _currentBatch = null;
                ApplyBatchFilter();
            }
        }

        private void OnBatchDropdownChanged()
        {
            int idx = cmbBatches.SelectedIndex;
            // A -1 or out-of-range index, as happens while the combo is cleared, leaves the
            // current batch unchanged.
            if (idx < 0 || idx >= _allBatches.Count) return;
            _currentBatch = _allBatches[idx];
            
            // Recipient emails are copied from the staff master into the batch and the batch is
            // saved at once. The stored batch then reflects the master's current emails as soon as
            // it is selected.
            _store.SyncBatchEmailsFromMaster(_currentBatch, _master);
            _store.SaveBatch(_currentBatch);

            // The subject is replaced only when the batch has a period label; otherwise the
            // previous subject text stays.
            if (!string.IsNullOrEmpty(_currentBatch.PeriodLabel))
                txtSubject.Text = "PAYSLIP - " + _currentBatch.PeriodLabel;

            // The order matters: the filter combos are filled first so the filter reads this
            // batch's branches and deductions, then the banner is set, and ApplyBatchFilter may
            // replace the banner with filtered totals.
            PopulateBatchLocations();
            UpdateBatchSummaryBanner();
            ApplyBatchFilter();
        }

        /// <summary>
        /// Rebuilds both filter combos and keeps the previous selection by its text when that text
        /// is still in the new list. For example, a previous "East" that this batch no longer
        /// contains falls back to index 0 ("All Branches").
        /// </summary>
        private void PopulateBatchLocations()
        {
            // The previous selections are read before Items.Clear, because clearing the items
            // loses the selection.
            string prevLoc = cmbLocationFilter != null && cmbLocationFilter.SelectedIndex > 0 ? cmbLocationFilter.SelectedItem.ToString() : "";
            string prevDed = cmbDeductionFilter != null && cmbDeductionFilter.SelectedIndex > 0 ? cmbDeductionFilter.SelectedItem.ToString() : "";

            cmbLocationFilter.Items.Clear();
            cmbLocationFilter.Items.Add("All Branches");
            if (_currentBatch != null && _currentBatch.Entries != null)
            {
                // Branch names are gathered from config, master and the current batch, and the
                // list is filled only when a batch with entries is loaded.
                foreach (string loc in JsonStore.GetAllKnownBranchNames(_config, _master, _currentBatch)) cmbLocationFilter.Items.Add(loc);
            }
            
            int targetIdx = !string.IsNullOrEmpty(prevLoc) ? cmbLocationFilter.Items.IndexOf(prevLoc) : -1;
            cmbLocationFilter.SelectedIndex = targetIdx >= 0 ? targetIdx : 0;

            if (cmbDeductionFilter != null)
            {
                cmbDeductionFilter.Items.Clear();
                cmbDeductionFilter.Items.Add("All Deductions");
                if (_currentBatch != null)
                {
                    // The deduction heads come from the current batch alone.
                    foreach (string dname in PayslipEngine.GetAllDeductionHeads(new[] { _currentBatch })) cmbDeductionFilter.Items.Add(dname);
                }
                int targetDedIdx = !string.IsNullOrEmpty(prevDed) ? cmbDeductionFilter.Items.IndexOf(prevDed) : -1;
                cmbDeductionFilter.SelectedIndex = targetDedIdx >= 0 ? targetDedIdx : 0;
            }
        }

        /// <summary>
        /// The banner shows whole-batch totals from SummarizeBatch. ApplyBatchFilter replaces this
        /// text with filtered totals whenever a filter is active.
        /// </summary>
        private void UpdateBatchSummaryBanner()
        {
            if (_currentBatch == null)
            {
                lblBatchSummary.Text = "No batch loaded. Click 'Upload Payslip (.docx / .txt / .rpt)' to import and convert to JSON.";
                return;
            }

            PayrollSummary summary = PayslipEngine.SummarizeBatch(_currentBatch);
            lblBatchSummary.Text = string.Format(
                "Period: {0}  |  Staff: {1}  |  Net: {2} {3}  |  Sent: {4}  |  Pending: {5}  |  Failed: {6}  |  Blocked (No ID/Email): {7}  |  Audit Warnings: {8}",
                summary.PeriodLabel, summary.TotalCount, _config.GetDisplayCurrency(), PayslipEngine.FmtMoney(summary.TotalNet),
                summary.SentCount, summary.PendingCount, summary.FailedCount, summary.BlockedCount, summary.WarningCount);
        }

        /// <summary>
        /// Rebuilds the grid and _filteredBatchEntries in step: each entry is added to the list
        /// just before its grid row, so their indexes match. Entries are tested in this order:
        /// branch, deduction amount above zero, delivery status, then search text. The counters add
        /// up only the rows that pass.
        /// </summary>
        private void ApplyBatchFilter()
        {
            _filteredBatchEntries.Clear();
            gridBatch.SuspendLayout();
            int visibleCount = 0;
            decimal sumNet = 0;
            decimal sumDeds = 0;
            // A combo with no selection is treated as "All".
            string stFilter = cmbFilter.SelectedItem != null ? cmbFilter.SelectedItem.ToString() : "All";
            string locFilter = cmbLocationFilter != null && cmbLocationFilter.SelectedIndex > 0 ? cmbLocationFilter.SelectedItem.ToString() : "";
            string dedFilter = cmbDeductionFilter != null && cmbDeductionFilter.SelectedIndex > 0 ? cmbDeductionFilter.SelectedItem.ToString() : "";

            try
            {
                gridBatch.Rows.Clear();
                // The return inside try still runs ResumeLayout in the finally block, but it skips
                // the banner and preview code after the block. That is why both updates are called
                // here first.
                if (_currentBatch == null) { UpdateBatchPreview(); UpdateBatchSummaryBanner(); return; }

                // The search text is trimmed and lowercased with invariant rules, then matched as
                // a substring against employee number, name, recipient email and resolved branch.
                string search = (txtSearch.Text ?? "").Trim().ToLowerInvariant();

                foreach (BatchSlipEntry e in _currentBatch.Entries)
                {
                    // The branch is resolved for each record through master and config, giving the
                    // same names the branch combo lists. The comparison ignores case.
                    string pBranch = JsonStore.ResolveBranchForRecord(e.Payslip, _master, _config);
                    if (!string.IsNullOrEmpty(locFilter) && !string.Equals(pBranch, locFilter, StringComparison.OrdinalIgnoreCase)) continue;

                    decimal amtFilteredDed = 0;
                    if (!string.IsNullOrEmpty(dedFilter))
                    {
                        // The amount is kept for the row note and for the deduction total below.
                        amtFilteredDed = PayslipEngine.GetRecordDeductionAmount(e.Payslip, dedFilter);
                        if (amtFilteredDed == 0) continue; // Only include staff with this deduction
                    }

                    // "Pending / Failed" lets through both of those statuses, "Blocked" also lets
                    // through "Inactive", and "Has Warnings" needs a non-empty warnings list. Any
                    // other filter text, such as "All", removes nothing.
                    if (stFilter == "Pending / Failed" && e.DeliveryStatus != "Pending" && e.DeliveryStatus != "Failed") continue;
                    if (stFilter == "Sent" && e.DeliveryStatus != "Sent") continue;
                    if (stFilter == "Blocked" && e.DeliveryStatus != "Blocked" && e.DeliveryStatus != "Inactive") continue;
                    if (stFilter == "Has Warnings" && (e.Payslip.Warnings == null || e.Payslip.Warnings.Count == 0)) continue;

                    if (search.Length > 0)
                    {
                        bool matchEmp = (e.Payslip.EmpNo ?? "").ToLowerInvariant().Contains(search) || (e.Payslip.Name ?? "").ToLowerInvariant().Contains(search) || (e.RecipientEmail ?? "").ToLowerInvariant().Contains(search) || pBranch.ToLowerInvariant().Contains(search);
                        if (!matchEmp) continue;
                    }

                    _filteredBatchEntries.Add(e);
                    visibleCount++;
                    sumNet += e.Payslip.NetPay;
                    // When a deduction filter is set, the total holds only that deduction. For
                    // example, rows with 500 and 250 of it add to 750 whatever their full
                    // deductions are. Without that filter, the total holds each row's total
                    // deduction.
                    sumDeds += !string.IsNullOrEmpty(dedFilter) ? amtFilteredDed : e.Payslip.TotDeduction;

                    List<string> notesList = new List<string>();
                    if (!string.IsNullOrEmpty(dedFilter)) notesList.Add(dedFilter + ": " + PayslipEngine.FmtMoney(amtFilteredDed));
                    if (!string.IsNullOrEmpty(e.LastError)) notesList.Add(e.LastError);
                    if (e.Payslip.Warnings != null && e.Payslip.Warnings.Count > 0) notesList.Add("WARN: " + string.Join("; ", e.Payslip.Warnings.ToArray()));

                    // A non-blank site section is added in parentheses, for example "East (Ward
                    // 3)".
                    string displayBranch = string.IsNullOrWhiteSpace(e.Payslip.SiteSec) ? pBranch : pBranch + " (" + e.Payslip.SiteSec + ")";

                    // Values are passed in grid column order. An empty employee number is shown as
                    // "(BLANK)", and a row with no notes reads "OK".
                    int rIdx = gridBatch.Rows.Add(
                        string.IsNullOrEmpty(e.Payslip.EmpNo) ? "(BLANK)" : e.Payslip.EmpNo,
                        e.Payslip.Name,
                        displayBranch,
                        PayslipEngine.FmtMoney(e.Payslip.NetPay),
                        e.RecipientEmail,
                        e.DeliveryStatus,
                        e.LastSentAt,
                        notesList.Count > 0 ? string.Join(" | ", notesList.ToArray()) : "OK");

                    DataGridViewRow row = gridBatch.Rows[rIdx];
                    // Row tint follows a fixed order: Sent, then Failed, then Blocked or Inactive,
                    // then warnings. A Pending row without warnings keeps the default colour.
                    if (e.DeliveryStatus == "Sent") row.DefaultCellStyle.BackColor = Color.FromArgb(220, 252, 231);
                    else if (e.DeliveryStatus == "Failed") row.DefaultCellStyle.BackColor = Color.FromArgb(254, 215, 170);
                    else if (e.DeliveryStatus == "Blocked" || e.DeliveryStatus == "Inactive") row.DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                    else if (e.Payslip.Warnings != null && e.Payslip.Warnings.Count > 0) row.DefaultCellStyle.BackColor = Color.FromArgb(254, 249, 195);
                }
            }
            finally
            {
                gridBatch.ResumeLayout();
            }

            if (_currentBatch != null)
            {
                // Any filter, or any search text before trimming, switches the banner to the
                // filtered view, for example "Shown: 12 / 40 staff". Placeholder {3}, the
                // currency, is used for both amounts.
                if (!string.IsNullOrEmpty(locFilter) || !string.IsNullOrEmpty(dedFilter) || stFilter != "All" || !string.IsNullOrEmpty(txtSearch.Text))
                    lblBatchSummary.Text = string.Format("Period: {0}  |  FILTERED VIEW -> Shown: {1} / {2} staff  |  Net Shown: {3} {4}  |  {5}: {3} {6}", _currentBatch.PeriodLabel, visibleCount, _currentBatch.TotalStaff, _config.GetDisplayCurrency(), PayslipEngine.FmtMoney(sumNet), string.IsNullOrEmpty(dedFilter) ? "Deductions Shown" : dedFilter, PayslipEngine.FmtMoney(sumDeds));
                else
                    UpdateBatchSummaryBanner();
            }
            // The preview follows the rebuilt list, so it shows the first visible row when no row
            // is selected.
            UpdateBatchPreview();
        }

        /// <summary>
        /// Turns the selected grid rows into entries by index and skips rows beyond
        /// _filteredBatchEntries. The list is reversed before it is returned, and SendTestEmail
        /// takes its first item as the sample payslip.
        /// </summary>
        private List<BatchSlipEntry> GetSelectedBatchEntries()
        {
            List<BatchSlipEntry> list = new List<BatchSlipEntry>();
            foreach (DataGridViewRow row in gridBatch.SelectedRows)
            {
                if (row.Index >= 0 && row.Index < _filteredBatchEntries.Count) list.Add(_filteredBatchEntries[row.Index]);
            }
            list.Reverse();
            return list;
        }

        private void UpdateBatchPreview()
        {
            BatchSlipEntry e = null;
            if (gridBatch.SelectedRows.Count > 0)
            {
                int idx = gridBatch.SelectedRows[0].Index;
                // The selected row is matched by position, which depends on ApplyBatchFilter
                // keeping the list and the grid in step.
                if (idx >= 0 && idx < _filteredBatchEntries.Count) e = _filteredBatchEntries[idx];
            }
            else if (_filteredBatchEntries.Count > 0)
            {
                e = _filteredBatchEntries[0];
            }

            if (e == null)
            {
                webBatchHtml.DocumentText = "<html><body style='font-family:Segoe UI;color:#666;padding:20px;'>Select a payslip row to preview.</body></html>";
                txtBatchPlain.Text = "";
                if (txtBatchBoxSlip != null) txtBatchBoxSlip.Text = "";
                txtBatchJson.Text = "";
                txtBatchNotes.Text = "";
                return;
            }

            webBatchHtml.DocumentText = PayslipEngine.FormatEmailHtml(e.Payslip, _config);
            // Stored message text is preferred, and the plain text is generated from the payslip
            // only when none is stored.
            txtBatchPlain.Text = string.IsNullOrEmpty(e.MessagePlainText) ? PayslipEngine.FormatEmailPlain(e.Payslip, _config) : e.MessagePlainText;
            // The boxed-slip text box may be absent, so it is written only when it exists.
            if (txtBatchBoxSlip != null) txtBatchBoxSlip.Text = PayslipEngine.ReconstructBoxedSlipText(e.Payslip, _config);
            txtBatchJson.Text = JsonStore.SerializePretty(e.Payslip);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat("Slip #{0} | Emp No: {1} | {2}\r\n", e.Payslip.SlipIndex, string.IsNullOrEmpty(e.Payslip.EmpNo) ? "(MISSING)" : e.Payslip.EmpNo, e.Payslip.Name);
            sb.AppendFormat("Email: {0} | Status: {1}\r\n", e.RecipientEmail, e.DeliveryStatus);
            if (!string.IsNullOrEmpty(e.LastError)) sb.AppendLine("Last Error / Block: " + e.LastError);
            if (e.Payslip.Warnings != null && e.Payslip.Warnings.Count > 0)
            {
                sb.AppendLine("\r\nAudit Warnings:");
                foreach (string w in e.Payslip.Warnings) sb.AppendLine("  * " + w);
            }
            sb.AppendLine("\r\nDelivery Attempts History (" + e.History.Count + "):");
            foreach (DeliveryAttempt a in e.History)
            {
                sb.AppendFormat("  [{0}] {1} -> {2} | {3}\r\n", a.Timestamp, a.Status, a.RecipientEmail, a.Details);
            }
            txtBatchNotes.Text = sb.ToString();
        }

        // --- ROTATING MULTI-SENDER POOL ENGINE ---

        private List<RuntimeSenderSlot> BuildReadySenderPool(bool requireRemainingQuota)
        {
            JsonStore.NormalizeSenderAccounts(_config);
            List<RuntimeSenderSlot> pool = new List<RuntimeSenderSlot>();

            foreach (SenderAccountConfig acc in _config.GetEffectiveSenderAccounts(true))
            {
                if (acc.EmailProvider == "Outlook")
                {
                    // A DailyLimit of zero or less means no limit. For example, with a limit of
                    // 100 an account is kept at 99 sent today and left out at 100.
                    if (!requireRemainingQuota || acc.DailyLimit <= 0 || acc.SentTodayCount < acc.DailyLimit)
                    {
                        pool.Add(new RuntimeSenderSlot { Account = acc, PlainPassword = "", Exhausted = false });
                    }
                }
                else
                {
                    if (!PayslipEngine.IsValidEmail(acc.SenderEmail)) continue;
                    // The decrypted password is kept in the slot's PlainPassword and passed along
                    // when mail is sent.
                    string pass = JsonStore.UnprotectSecret(acc.EncryptedPassword);
                    if (string.IsNullOrEmpty(pass)) continue;
                    // This is the same quota rule as the Outlook branch, written as a skip
                    // condition.
                    if (requireRemainingQuota && acc.DailyLimit > 0 && acc.SentTodayCount >= acc.DailyLimit) continue;
                    pool.Add(new RuntimeSenderSlot { Account = acc, PlainPassword = pass, Exhausted = false });
                }
            }
            return pool;
        }

        private bool EnsureConfigReady(out List<RuntimeSenderSlot> readyPool)
        {
            // The pool is built without the quota check, so an account that has reached today's
            // limit still counts as configured here.
            readyPool = BuildReadySenderPool(false);
            if (readyPool.Count == 0)
            {
                MessageBox.Show("Please add and configure at least one Gmail App ID / Email account in Tab 4 first.", "Email Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void SendTestEmail()
        {
            // The steps run in order: batch check, license check, sender pool, sender choice,
            // sample entry, target address, send. Each failed step shows a message and stops.
            if (_currentBatch == null || _currentBatch.Entries.Count == 0)
            {
                MessageBox.Show("Upload or select a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string licMsg;
            if (!_config.CanSendEmails(out licMsg))
            {
                MessageBox.Show("⚠️ FENDEVEL ANNUAL FREE LICENSE EXPIRED\n\n" + licMsg + "\n\nTo continue sending payslip emails, please renew your 1-Year Free License in Tab 4 (Settings) -> FENDEVEL License.", "Test Email Blocked — License Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<RuntimeSenderSlot> readyPool;
            if (!EnsureConfigReady(out readyPool)) return;

            // The sender choice dialog appears only when more than one slot is ready; with exactly
            // one slot, that slot is used.
            RuntimeSenderSlot testSlot = readyPool[0];
            if (readyPool.Count > 1)
            {
                using (SelectSenderDialog ssd = new SelectSenderDialog(readyPool))
                {
                    if (ssd.ShowDialog(this) != DialogResult.OK) return;
                    testSlot = ssd.SelectedSlot;
                }
            }

            List<BatchSlipEntry> selected = GetSelectedBatchEntries();
            // The first selected grid entry is the sample, and the batch's first entry is used
            // when no row is selected.
            BatchSlipEntry sample = selected.Count > 0 ? selected[0] : _currentBatch.Entries[0];

            // The default test address is the chosen sender's own address, or the config's
            // SenderEmail when the account has none.
            string defaultTest = !string.IsNullOrWhiteSpace(testSlot.Account.SenderEmail) ? testSlot.Account.SenderEmail : _config.SenderEmail;
            using (InputPromptDialog input = new InputPromptDialog("Send 1 Test Email (via " + testSlot.Account.Label + ")", "Enter test email address:", defaultTest))
            {
                if (input.ShowDialog(this) != DialogResult.OK) return;
                string target = input.Value.Trim();
                if (!PayslipEngine.IsValidEmail(target))
                {
                    MessageBox.Show("Please enter a valid email address.", "Invalid Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    // The subject gets a prefix, so "PAYSLIP - <period>" becomes "[TEST] PAYSLIP -
                    // <period>".
                    string subj = "[TEST] " + txtSubject.Text.Trim();
                    if (testSlot.Account.EmailProvider == "Outlook")
                    {
                        // Outlook sends get a null client and no password.
                        PayslipEngine.SendEntryEmail(null, _config, testSlot.Account, target, subj, sample);
                    }
                    else
                    {
                        // For port 465 no SmtpClient is created, and null goes to SendEntryEmail
                        // together with the password. Any other port gets a client built from the
                        // account and password, which the using block disposes. C# allows a using
                        // block over a null value.
                        using (System.Net.Mail.SmtpClient client = (testSlot.Account.SmtpPort == 465) ? null : PayslipEngine.CreateSmtpClient(testSlot.Account, testSlot.PlainPassword))
                        {
                            PayslipEngine.SendEntryEmail(client, _config, testSlot.Account, target, subj, sample, testSlot.PlainPassword);
                        }
                    }
                    MessageBox.Show(string.Format("Test email sent successfully to:\n{0}\n\nSent via: {1} ({2})", target, testSlot.Account.Label, testSlot.Account.SenderEmail), "Test Sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any exception from sending is shown by its message, and the finally block
                    // below restores the cursor.
                    MessageBox.Show("Test email failed:\n" + ex.Message, "Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
        }
    }
}
