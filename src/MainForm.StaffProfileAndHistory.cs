/*
 * Drives the main form's staff profile panel, its payslip history tab and its single-payslip
 * resend and WhatsApp actions. The profile and history views scan every stored batch for matching
 * payslip entries. Each view fills a grid and, in the same order, a parallel HistRow list
 * (_staffMonthRows or _filteredHistRows), so a selected row index maps straight back to its batch
 * and entry. Staff edits (photo, branch, add/edit, import, WhatsApp number) update _master in
 * memory, persist it through _store.SaveStaffMaster and then rebuild the affected grids. Several
 * of these edits also rewrite staff_contacts.csv in the application folder. Resends go through
 * ExecuteResendSingleHistRow, after which the view they came from is rebuilt so the new delivery
 * status shows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the whole profile panel from scratch for the currently selected staff contact
        /// and ends by refreshing the month preview. Both the HistRow list and the grid are cleared
        /// up front so they stay index-aligned even when no contact is selected.
        /// </summary>
        private void UpdateSelectedStaffProfile()
        {
            var s = GetSelectedStaffContact();
            _staffMonthRows.Clear();
            gridStaffMonths.Rows.Clear();

            // With no selection the panel is reset to placeholders and the month list is left
            // empty, so later row lookups find nothing.
            if (s == null)
            {
                LoadAvatarIntoPictureBox(picStaffAvatar, "", "");
                lblProfTitle.Text = "Select a staff member";
                lblProfMeta.Text = "";
                lblProfSalary.Text = "";
                lblStaffCareerSummary.Text = "All Months Salary Details";
                webStaffMonthHtml.DocumentText = "<html><body style='font-family:Segoe UI;color:#666;padding:16px;'>Select a staff member to view their profile and salary history.</body></html>";
                txtStaffMonthPlain.Text = "";
                return;
            }

            // A blank Branch falls back to a default derived from SiteSec. This one value is also
            // shown on every month row below, so rows show the contact's current branch, paired
            // with the SiteSec stored in each payslip.
            string displayBranch = !string.IsNullOrWhiteSpace(s.Branch) ? s.Branch : JsonStore.DefaultBranchName(s.SiteSec);
            LoadAvatarIntoPictureBox(picStaffAvatar, s.PhotoPath, s.Name);
            lblProfTitle.Text = string.Format("Emp {0} — {1}", s.EmpNo, s.Name);
            // Phone falls back to the WhatsApp number with a "+" prefix, then to "-". The Notes
            // segment is appended only when Notes is not blank.
            lblProfMeta.Text = string.Format("Designation: {0}   |   Branch: {1} (Site/Sec: {2})\r\nEmail: {3}   |   Phone: {4}   |   NIC: {5}\r\nActive: {6}{7}",
                s.Designation,
                displayBranch,
                s.SiteSec,
                string.IsNullOrEmpty(s.Email) ? "(Not Set)" : s.Email,
                string.IsNullOrEmpty(s.Phone) ? (string.IsNullOrEmpty(s.WhatsApp) ? "-" : "+" + s.WhatsApp) : s.Phone,
                string.IsNullOrEmpty(s.Nic) ? "-" : s.Nic,
                s.Active ? "Yes" : "No",
                string.IsNullOrWhiteSpace(s.Notes) ? "" : "   |   Notes: " + s.Notes);
            string dispCurrency = _config.GetDisplayCurrency();
            // An empty LatestPeriod is treated as "no payslip yet". Otherwise format slot {1}, the
            // display currency, is reused before each of the three amounts.
            lblProfSalary.Text = string.IsNullOrEmpty(s.LatestPeriod) ? "Latest Salary: No payslip uploaded yet" :
                string.Format("Latest ({0}) -> Basic: {1} {2}  |  Gross: {1} {3}  |  Net: {1} {4}",
                s.LatestPeriod, dispCurrency,
                PayslipEngine.FmtMoney(s.LatestBasic),
                PayslipEngine.FmtMoney(s.LatestGrossPay),
                PayslipEngine.FmtMoney(s.LatestNetPay));

            // Running totals over every matching month, shown in the career summary line after the
            // loop.
            decimal totalGross = 0m, totalDed = 0m, totalNet = 0m;
            // The finally block makes sure layout resumes even if adding a row throws partway
            // through.
            gridStaffMonths.SuspendLayout();
            try
            {
                foreach (var batch in _allBatches)
                {
                    if (batch.Entries == null) continue;
                    foreach (var e in batch.Entries)
                    {
                        // The employee number is matched ignoring case, and entries with no
                        // Payslip are skipped. The same employee appearing in several batches
                        // gives one row per batch entry.
                        if (e.Payslip != null && string.Equals(e.Payslip.EmpNo, s.EmpNo, StringComparison.OrdinalIgnoreCase))
                        {
                            decimal basic = 0m, ot = 0m, hp = 0m;
                            // Labels must match exactly and case-sensitively, and repeated labels
                            // are summed. For example, two BASIC items of 30,000 and 5,000 show as
                            // 35,000, while an item labelled "BASIC SALARY" adds nothing here.
                            foreach (var it in e.Payslip.Earnings) { if (it.Label == "BASIC") basic += it.Amount; }
                            foreach (var it in e.Payslip.PostSub)
                            {
                                if (it.Label == "OVER TIME") ot += it.Amount;
                                else if (it.Label == "HOLIDAY PAY") hp += it.Amount;
                            }

                            // Adding the HistRow just before its grid row keeps index i of
                            // _staffMonthRows as the pair behind grid row i. The preview, resend
                            // and WhatsApp handlers for this grid rely on that alignment.
                            _staffMonthRows.Add(new HistRow { Batch = batch, Entry = e });
                            gridStaffMonths.Rows.Add(
                                batch.PeriodLabel,
                                displayBranch + " (" + e.Payslip.SiteSec + ")",
                                PayslipEngine.FmtMoney(basic),
                                PayslipEngine.FmtMoney(ot),
                                PayslipEngine.FmtMoney(hp),
                                PayslipEngine.FmtMoney(e.Payslip.GrossPay),
                                PayslipEngine.FmtMoney(e.Payslip.TotDeduction),
                                PayslipEngine.FmtMoney(e.Payslip.NetPay),
                                e.DeliveryStatus);

                            totalGross += e.Payslip.GrossPay;
                            totalDed += e.Payslip.TotDeduction;
                            totalNet += e.Payslip.NetPay;
                        }
                    }
                }
            }
            finally { gridStaffMonths.ResumeLayout(); }

            // The month count is the number of rows listed, and each total uses the same currency
            // prefix as the latest-salary line.
            lblStaffCareerSummary.Text = string.Format("All Months Salary Details ({0} month(s))  |  Total Gross: {1} {2}  |  Total Ded: {1} {3}  |  Total Net: {1} {4}",
                _staffMonthRows.Count, dispCurrency, PayslipEngine.FmtMoney(totalGross), PayslipEngine.FmtMoney(totalDed), PayslipEngine.FmtMoney(totalNet));

            UpdateStaffMonthPreview();
        }

        /// <summary>
        /// Chooses the month to preview: the selected grid row if its index falls inside
        /// _staffMonthRows, otherwise the first month when nothing is selected. A selected row
        /// whose index is out of range leaves pick null and shows the placeholder.
        /// </summary>
        private void UpdateStaffMonthPreview()
        {
            HistRow pick = null;
            if (gridStaffMonths.SelectedRows.Count > 0)
            {
                int rowIdx = gridStaffMonths.SelectedRows[0].Index;
                if (rowIdx >= 0 && rowIdx < _staffMonthRows.Count) pick = _staffMonthRows[rowIdx];
            }
            else if (_staffMonthRows.Count > 0) pick = _staffMonthRows[0];

            if (pick == null)
            {
                webStaffMonthHtml.DocumentText = "<html><body style='font-family:Segoe UI;color:#666;padding:16px;'>No stored monthly payslips for this employee yet.</body></html>";
                txtStaffMonthPlain.Text = "";
                return;
            }

            // The HTML is always regenerated from the payslip and config. The plain text prefers
            // the MessagePlainText stored on the entry and is formatted fresh only when that is
            // empty.
            webStaffMonthHtml.DocumentText = PayslipEngine.FormatEmailHtml(pick.Entry.Payslip, _config);
            txtStaffMonthPlain.Text = !string.IsNullOrEmpty(pick.Entry.MessagePlainText) ? pick.Entry.MessagePlainText : PayslipEngine.FormatEmailPlain(pick.Entry.Payslip, _config);
        }

        /// <summary>
        /// Copies the chosen image through _store.SaveStaffPhoto, keyed by EmpNo, and stores the
        /// returned path on the contact. It then stamps UpdatedAt, writes the whole master and
        /// refreshes the staff grid. Any exception from these steps is reported in a message box
        /// instead of propagating.
        /// </summary>
        private void UploadSelectedStaffPhoto()
        {
            var s = GetSelectedStaffContact();
            if (s == null) return;
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Image Files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
                if (ofd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    s.PhotoPath = _store.SaveStaffPhoto(s.EmpNo, ofd.FileName);
                    // Local time in the sortable "yyyy-MM-dd HH:mm:ss" form used for every
                    // UpdatedAt stamp in this file.
                    s.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    _master[s.EmpNo] = s;
                    _store.SaveStaffMaster(_master);
                    RefreshStaffGrid();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not save profile photo:\n" + ex.Message, "Photo Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Does nothing when no contact is selected or it has no photo path. Otherwise the photo is
        /// removed through the store and the contact is re-saved with a fresh timestamp.
        /// </summary>
        private void RemoveSelectedStaffPhoto()
        {
            var s = GetSelectedStaffContact();
            if (s == null || string.IsNullOrWhiteSpace(s.PhotoPath)) return;
            _store.RemoveStaffPhoto(s);
            s.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _master[s.EmpNo] = s;
            _store.SaveStaffMaster(_master);
            RefreshStaffGrid();
        }

        /// <summary>
        /// Assigns one branch to every staff row selected in gridStaff. The dialog receives the
        /// selection count, and on OK the form reloads _config from the store before reading the
        /// chosen branch. An empty branch choice aborts without changing anything.
        /// </summary>
        private void BulkAssignBranch()
        {
            if (gridStaff.SelectedRows.Count == 0)
            {
                MessageBox.Show("Select one or more staff rows in the left list first (use Shift+Click or Ctrl+Click).", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new SelectBranchDialog(_store, _config, _master, gridStaff.SelectedRows.Count))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _config = _store.LoadConfig();
                string targetBranch = dlg.SelectedBranch;
                if (string.IsNullOrEmpty(targetBranch)) return;

                string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Grid row indexes map into _filteredStaff, the list behind gridStaff, and
                // out-of-range indexes are skipped. Every updated contact gets the same nowStr
                // timestamp.
                foreach (DataGridViewRow r in gridStaff.SelectedRows)
                {
                    if (r.Index >= 0 && r.Index < _filteredStaff.Count)
                    {
                        var s = _filteredStaff[r.Index];
                        s.Branch = targetBranch;
                        s.UpdatedAt = nowStr;
                        _master[s.EmpNo] = s;
                    }
                }

                // After saving, the CSV copy is rewritten and the batch location list, batch
                // filter, branch dropdown and staff grid are repopulated, so a newly used branch
                // appears in each of them.
                _store.SaveStaffMaster(_master);
                PayslipEngine.ExportMasterToCsv(_master, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff_contacts.csv"));
                PopulateBatchLocations();
                ApplyBatchFilter();
                PopulateStaffBranchDropdown();
                RefreshStaffGrid();
            }
        }

        /// <summary>
        /// Reloads all batches from storage into _allBatches before opening the summary. This also
        /// replaces the list that the profile and statement export read.
        /// </summary>
        private void ShowBranchSummaryDialog()
        {
            _allBatches = _store.LoadAllBatches();
            using (var dlg = new BranchSummaryDialog(_store, _config, _allBatches, _master))
            {
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Writes the selected contact's salary history across _allBatches as currently loaded. The
        /// list is not reloaded here, so the statement matches what the profile grid was built
        /// from.
        /// </summary>
        private void ExportSelectedStaffStatement()
        {
            var s = GetSelectedStaffContact();
            if (s == null) return;
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                sfd.FileName = string.Format("Salary_History_Emp_{0}.csv", s.EmpNo);
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog() != DialogResult.OK) return;
                PayslipEngine.ExportStaffHistoryToCsv(s, _allBatches, sfd.FileName);
                MessageBox.Show("Exported all-months salary statement to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Uses the same row-picking rule as the preview, falling back to the first month when
        /// nothing is selected. After the resend the profile is rebuilt, which refreshes delivery
        /// statuses and clears the grid selection.
        /// </summary>
        private void ResendStaffMonthPayslip()
        {
            HistRow pick = null;
            if (gridStaffMonths.SelectedRows.Count > 0)
            {
                int rowIdx = gridStaffMonths.SelectedRows[0].Index;
                if (rowIdx >= 0 && rowIdx < _staffMonthRows.Count) pick = _staffMonthRows[rowIdx];
            }
            else if (_staffMonthRows.Count > 0) pick = _staffMonthRows[0];

            if (pick == null)
            {
                MessageBox.Show("No monthly payslip selected.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ExecuteResendSingleHistRow(pick);
            UpdateSelectedStaffProfile();
        }

        /// <summary>
        /// Creates an empty contact for a new entry, or edits the selected one in place. After OK,
        /// the contact is stored under whatever EmpNo it then has and the master and CSV are
        /// rewritten.
        /// </summary>
        private void AddOrEditStaff(bool isNew)
        {
            StaffContact s;
            if (isNew)
            {
                s = new StaffContact();
            }
            else
            {
                s = GetSelectedStaffContact();
                if (s == null) return;
            }

            using (var dlg = new StaffEditDialog(_store, _config, _master, s, isNew))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _config = _store.LoadConfig();

                _master[s.EmpNo] = s;
                _store.SaveStaffMaster(_master);
                PayslipEngine.ExportMasterToCsv(_master, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff_contacts.csv"));

                // When a batch is open, its recipient emails are synced from the updated master
                // and the batch is saved. This lets a corrected address apply to the open batch
                // without re-uploading it.
                if (_currentBatch != null)
                {
                    _store.SyncBatchEmailsFromMaster(_currentBatch, _master);
                    _store.SaveBatch(_currentBatch);
                    UpdateBatchSummaryBanner();
                    ApplyBatchFilter();
                }
                PopulateStaffBranchDropdown();
                RefreshStaffGrid();
            }
        }

        /// <summary>
        /// Loads contacts from a CSV or XLSX sheet and merges them into _master, and the returned
        /// count is shown to the user. The master is saved and the open batch re-synced in the same
        /// way as after a manual edit. Any exception is reported instead of propagating.
        /// </summary>
        private void ImportContactsFile()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Contacts Sheet (*.csv;*.xlsx)|*.csv;*.xlsx";
                ofd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (ofd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var imported = PayslipEngine.LoadContacts(ofd.FileName);
                    int count = _store.MergeContactsIntoMaster(_master, imported, true);
                    _store.SaveStaffMaster(_master);
                    if (_currentBatch != null)
                    {
                        _store.SyncBatchEmailsFromMaster(_currentBatch, _master);
                        _store.SaveBatch(_currentBatch);
                        UpdateBatchSummaryBanner();
                        ApplyBatchFilter();
                    }
                    PopulateStaffBranchDropdown();
                    RefreshStaffGrid();
                    MessageBox.Show(string.Format("Imported/updated {0} staff profiles into data\\staff_master.json!", count), "Import Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("Import failed:\n" + ex.Message, "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void ExportStaffCsv()
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV File (*.csv)|*.csv";
                sfd.FileName = "staff_contacts.csv";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog() != DialogResult.OK) return;
                PayslipEngine.ExportMasterToCsv(_master, sfd.FileName);
                MessageBox.Show("Exported staff directory to:\n" + sfd.FileName, "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reloads every stored batch and rebuilds the batch combo. Index 0 means all months, and
        /// index i selects _allBatches[i - 1], the mapping ApplyHistoryFilter relies on. The filter
        /// is then applied explicitly.
        /// </summary>
        private void RefreshHistoryTab()
        {
            _allBatches = _store.LoadAllBatches();
            cmbHistBatch.Items.Clear();
            cmbHistBatch.Items.Add("All Stored Months (" + _allBatches.Count + ")");
            foreach (var b in _allBatches) cmbHistBatch.Items.Add(b.BatchId + " (" + b.PeriodLabel + ")");
            cmbHistBatch.SelectedIndex = 0;
            ApplyHistoryFilter();
        }

        /// <summary>
        /// Rebuilds the history grid and its aligned _filteredHistRows list from _allBatches, using
        /// the combo choice and a search text that is trimmed and lowercased.
        /// </summary>
        private void ApplyHistoryFilter()
        {
            _filteredHistRows.Clear();
            gridHistory.Rows.Clear();
            int historyIdxSel = cmbHistBatch.SelectedIndex;
            string q = (txtHistSearch.Text ?? "").Trim().ToLowerInvariant();

            for (int bi = 0; bi < _allBatches.Count; bi++)
            {
                // With combo index 3, only _allBatches[2] passes. Index 0 keeps every batch.
                if (historyIdxSel > 0 && bi != historyIdxSel - 1) continue;
                var b = _allBatches[bi];
                // As in the profile code, a batch with no entry list and entries with no Payslip
                // are skipped.
                if (b.Entries == null) continue;
                foreach (var e in b.Entries)
                {
                    if (e.Payslip == null) continue;
                    // An empty search keeps every entry. Otherwise the lowercased text must occur
                    // inside EmpNo, Name or RecipientEmail, with nulls treated as empty. For
                    // example, "105" matches EmpNo "1052".
                    if (q.Length > 0)
                    {
                        bool hit = (e.Payslip.EmpNo ?? "").ToLowerInvariant().Contains(q) ||
                                   (e.Payslip.Name ?? "").ToLowerInvariant().Contains(q) ||
                                   (e.RecipientEmail ?? "").ToLowerInvariant().Contains(q);
                        if (!hit) continue;
                    }
                    _filteredHistRows.Add(new HistRow { Batch = b, Entry = e });
                    // A blank employee number is shown as "(BLANK)" so the row stays identifiable
                    // in the grid.
                    gridHistory.Rows.Add(
                        b.PeriodLabel,
                        string.IsNullOrEmpty(e.Payslip.EmpNo) ? "(BLANK)" : e.Payslip.EmpNo,
                        e.Payslip.Name,
                        PayslipEngine.FmtMoney(e.Payslip.GrossPay),
                        PayslipEngine.FmtMoney(e.Payslip.NetPay),
                        e.RecipientEmail,
                        e.DeliveryStatus,
                        e.LastSentAt);
                }
            }
            UpdateHistoryPreview();
        }

        /// <summary>
        /// Shows the selected history row, or the first row when nothing is selected, in three
        /// views: the regenerated HTML payslip, a text report, and the entry serialized as indented
        /// JSON.
        /// </summary>
        private void UpdateHistoryPreview()
        {
            HistRow pick = null;
            if (gridHistory.SelectedRows.Count > 0)
            {
                int rowIdx = gridHistory.SelectedRows[0].Index;
                if (rowIdx >= 0 && rowIdx < _filteredHistRows.Count) pick = _filteredHistRows[rowIdx];
            }
            else if (_filteredHistRows.Count > 0) pick = _filteredHistRows[0];

            if (pick == null)
            {
                webHistHtml.DocumentText = "<html><body style='font-family:Segoe UI;color:#666;padding:20px;'>No historical record selected.</body></html>";
                txtHistDetails.Text = "";
                txtHistJson.Text = "";
                return;
            }

            webHistHtml.DocumentText = PayslipEngine.FormatEmailHtml(pick.Entry.Payslip, _config);

            // The report lists the batch id, upload time and source file, then the message text
            // (stored text first, formatted text as fallback), then one line per recorded delivery
            // attempt.
            var sb = new StringBuilder();
            sb.AppendLine("Batch: " + pick.Batch.BatchId + " (Uploaded: " + pick.Batch.UploadedAt + ")");
            sb.AppendLine("Source File: " + pick.Batch.SourceFileName);
            sb.AppendLine("==========================================");
            sb.AppendLine(!string.IsNullOrEmpty(pick.Entry.MessagePlainText) ?
                pick.Entry.MessagePlainText : PayslipEngine.FormatEmailPlain(pick.Entry.Payslip, _config));
            sb.AppendLine("\r\n==========================================");
            sb.AppendLine("Delivery Attempts (" + pick.Entry.History.Count + "):");
            foreach (var a in pick.Entry.History)
            {
                sb.AppendFormat("  [{0}] {1} -> {2} (Subj: {3}) | {4}\r\n", a.Timestamp, a.Status, a.RecipientEmail, a.Subject, a.Details);
            }

            txtHistDetails.Text = sb.ToString();
            txtHistJson.Text = JsonStore.SerializePretty(pick.Entry);
        }

        /// <summary>
        /// Unlike the profile resend, this requires an explicit row selection and does not fall
        /// back to the first row. The filter is re-run afterwards so the grid shows the updated
        /// status.
        /// </summary>
        private void ResendPastPayslip()
        {
            if (gridHistory.SelectedRows.Count == 0) { MessageBox.Show("Select a historical payslip row first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int hIdx = gridHistory.SelectedRows[0].Index;
            if (hIdx < 0 || hIdx >= _filteredHistRows.Count) return;

            ExecuteResendSingleHistRow(_filteredHistRows[hIdx]);
            ApplyHistoryFilter();
        }

        /// <summary>
        /// Emails only the first of the selected entries in the open batch, wrapped as a HistRow
        /// with _currentBatch. The banner, batch grid and staff grid are then refreshed.
        /// </summary>
        private void SendSingleSelectedSlipCustomEmail()
        {
            if (_currentBatch == null) { MessageBox.Show("Upload or select a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var targets = GetSelectedBatchEntries();
            if (targets.Count == 0) { MessageBox.Show("Please select 1 staff row in the table first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            ExecuteResendSingleHistRow(new HistRow { Batch = _currentBatch, Entry = targets[0] });
            UpdateBatchSummaryBanner();
            ApplyBatchFilter();
            RefreshStaffGrid();
        }

        /// <summary>
        /// Looks up the staff contact by the payslip's EmpNo. A blank EmpNo or a missing contact
        /// leaves sc null, and the send still proceeds, prompting for a number.
        /// </summary>
        private void SendSelectedPersonSlipWhatsApp()
        {
            if (_currentBatch == null) { MessageBox.Show("Upload or select a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var targets = GetSelectedBatchEntries();
            if (targets.Count == 0) { MessageBox.Show("Please select 1 staff row in the table first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            var e = targets[0];
            StaffContact sc = null;
            if (!string.IsNullOrEmpty(e.Payslip.EmpNo)) _master.TryGetValue(e.Payslip.EmpNo, out sc);
            OpenWhatsAppSlipForEntry(_currentBatch, e, sc);
        }

        /// <summary>
        /// Picks the month row with the same rule as the profile preview and sends that month's
        /// payslip. The contact is looked up from the payslip's EmpNo, not from the profile
        /// selection.
        /// </summary>
        private void SendSelectedStaffProfileWhatsApp()
        {
            HistRow pick = null;
            if (gridStaffMonths.SelectedRows.Count > 0)
            {
                int rowIdx = gridStaffMonths.SelectedRows[0].Index;
                if (rowIdx >= 0 && rowIdx < _staffMonthRows.Count) pick = _staffMonthRows[rowIdx];
            }
            else if (_staffMonthRows.Count > 0) pick = _staffMonthRows[0];

            if (pick == null)
            {
                MessageBox.Show("Please select a monthly payslip row in the table below first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            StaffContact sc = null;
            if (!string.IsNullOrEmpty(pick.Entry.Payslip.EmpNo)) _master.TryGetValue(pick.Entry.Payslip.EmpNo, out sc);
            OpenWhatsAppSlipForEntry(pick.Batch, pick.Entry, sc);
        }

        /// <summary>
        /// Builds a short text payslip for one entry and, after confirmation, opens a wa.me chat
        /// link with the text pre-filled. The number comes from the contact's WhatsApp field, or
        /// Phone when WhatsApp is blank. It is normalized by NormalizeSlPhone, and an empty result
        /// prompts the user.
        /// </summary>
        private void OpenWhatsAppSlipForEntry(BatchFile batch, BatchSlipEntry e, StaffContact sc)
        {
            if (e == null || e.Payslip == null) return;
            string raw = "";
            if (sc != null)
            {
                raw = !string.IsNullOrWhiteSpace(sc.WhatsApp) ? sc.WhatsApp : sc.Phone;
            }

            string ph = PayslipEngine.NormalizeSlPhone(raw);
            if (string.IsNullOrEmpty(ph))
            {
                using (var ip = new InputPromptDialog("WhatsApp Number Missing",
                    string.Format("Enter WhatsApp/Mobile number for Emp {0} ({1}):\n(e.g. 077xxxxxxx or +9477xxxxxxx)", e.Payslip.EmpNo, e.Payslip.Name), raw))
                {
                    if (ip.ShowDialog(this) != DialogResult.OK) return;
                    raw = ip.Value.Trim();
                    ph = PayslipEngine.NormalizeSlPhone(raw);
                    if (string.IsNullOrEmpty(ph)) { MessageBox.Show("Please enter a valid phone number.", "Invalid Phone", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                    // An entered number is saved only when a contact exists. Phone keeps the text
                    // as typed, WhatsApp keeps the normalized form, and the master, CSV, staff
                    // grid and profile are all refreshed.
                    if (sc != null)
                    {
                        sc.Phone = raw;
                        sc.WhatsApp = ph;
                        sc.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        _store.SaveStaffMaster(_master);
                        PayslipEngine.ExportMasterToCsv(_master, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff_contacts.csv"));
                        RefreshStaffGrid();
                        UpdateSelectedStaffProfile();
                    }
                }
            }

            string branch = JsonStore.ResolveBranchForRecord(e.Payslip, _master, _config);
            string dispCurrency = _config.GetDisplayCurrency();
            // Name and designation come from the payslip first and fall back to the contact, or to
            // empty when there is no contact.
            string eName = string.IsNullOrEmpty(e.Payslip.Name) ? (sc != null ? sc.Name : "") : e.Payslip.Name;
            string eDesig = string.IsNullOrEmpty(e.Payslip.Designation) ? (sc != null ? sc.Designation : "") : e.Payslip.Designation;
            
            // Takes the first earning whose label contains "BASIC" in any case, not a sum. So
            // "Basic Salary" counts here even though the profile grid ignores it. When nothing is
            // found, the contact's LatestBasic is used, and the basic line is omitted unless the
            // amount is positive.
            decimal basic = 0m;
            if (e.Payslip.Earnings != null)
            {
                foreach (var it in e.Payslip.Earnings)
                {
                    if (it.Label != null && it.Label.IndexOf("BASIC", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        basic = it.Amount;
                        break;
                    }
                }
            }
            if (basic == 0m && sc != null) basic = sc.LatestBasic;

            var sb = new StringBuilder();
            // Text wrapped in asterisks is shown bold by WhatsApp, so headings and the net pay
            // line are wrapped that way.
            sb.AppendLine("*" + _config.CompanyName + "*");
            sb.AppendLine("*SALARY PAYSLIP - " + batch.PeriodLabel + "*");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("Employee: " + e.Payslip.EmpNo + " - " + eName);
            if (!string.IsNullOrEmpty(eDesig)) sb.AppendLine("Designation: " + eDesig);
            if (!string.IsNullOrEmpty(branch)) sb.AppendLine("Branch / Ward: " + branch);
            sb.AppendLine("--------------------------------");
            sb.AppendLine("*EARNINGS:*");
            if (basic > 0m) sb.AppendLine("Basic Salary: " + dispCurrency + " " + PayslipEngine.FmtMoney(basic));
            sb.AppendLine("Gross Pay: " + dispCurrency + " " + PayslipEngine.FmtMoney(e.Payslip.GrossPay));
            sb.AppendLine("");
            sb.AppendLine("*DEDUCTIONS:*");
            sb.AppendLine("Total Deductions: " + dispCurrency + " " + PayslipEngine.FmtMoney(e.Payslip.TotDeduction));
            sb.AppendLine("");
            sb.AppendLine("*NET PAY: " + dispCurrency + " " + PayslipEngine.FmtMoney(e.Payslip.NetPay) + "*");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("Accounts / Helpdesk: 071 5550100");
            sb.AppendLine("FENDEVEL Universal Payslip System");

            string msg = sb.ToString();
            // The link carries the normalized number without a plus sign, which is why the
            // confirmation adds "+" in front of ph. EscapeDataString percent-encodes the line
            // breaks, spaces and asterisks in the message.
            string url = "https://wa.me/" + ph + "?text=" + Uri.EscapeDataString(msg);
            var res = MessageBox.Show(
                string.Format("Open WhatsApp chat for Emp {0} ({1})?\n\nWhatsApp Number: +{2}\nPeriod: {3}\nNet Pay: {4} {5}\n\n(WhatsApp Web / Desktop will open with this message pre-filled. You can review and click Send.)",
                e.Payslip.EmpNo, eName, ph, batch.PeriodLabel, dispCurrency, PayslipEngine.FmtMoney(e.Payslip.NetPay)),
                "Send via WhatsApp", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // Only a Yes answer opens the link and writes the audit row. The status logged is
            // "WhatsAppReady" because the chat is only opened, and the user still presses Send in
            // WhatsApp.
            if (res == DialogResult.Yes)
            {
                Program.OpenExternalUrl(url);
                PayslipEngine.AppendAuditLogCsv(_store.LogsDir, batch.BatchId, e.Payslip.EmpNo, eName, "+" + ph, e.Payslip.NetPay, "WhatsAppReady", "Opened WhatsApp chat", "Operator");
            }
        }
    }
}
