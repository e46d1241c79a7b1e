/*
 * Runs payslip email sending for the loaded batch and keeps the staff contact grid in step with
 * the staff master. StartEmailSend checks the batch, the licence, the configuration and the
 * remaining daily quota, and builds the recipient queue. It asks for confirmation and then calls
 * ExecuteBatchSendWorker, which sends on a BackgroundWorker and uses PickNextSenderSlot to choose
 * an account for each attempt. The worker changes the shared entries and account counters while it
 * runs; the batch is saved during and after the run, and the config is saved on completion.
 * EditSelectedBatchStaffEmail writes an edited contact back to the master and the current batch.
 * RefreshStaffGrid rebuilds the grid and keeps _filteredStaff parallel to its rows, and
 * GetSelectedStaffContact relies on that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;

namespace HospitalPayslipSender {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Has two modes. With selectedOnly true, it sends to the selected grid rows whatever their
        /// status, and one bad row stops everything. With selectedOnly false, it sends to every
        /// Pending or Failed entry that matches the filters and has a valid email, and silently
        /// skips all other entries.
        /// </summary>
        private void StartEmailSend(bool selectedOnly) {
            // A second click while a run is in progress does nothing, because _emailWorker is
            // replaced on each run and must not be overwritten mid-send.
            if (_emailWorker != null && _emailWorker.IsBusy) {
                return;
            }

            if (_currentBatch == null) {
                MessageBox.Show("Upload or load a payslip batch first.", "No Batch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string licenseBlockReason;
            // Only sending is blocked here; the message lists the features that still work without
            // a valid licence.
            if (!_config.CanSendEmails(out licenseBlockReason)) {
                MessageBox.Show(
                    "⚠️ FENDEVEL ANNUAL FREE LICENSE EXPIRED\n\n" +
                    licenseBlockReason + "\n\n" +
                    "Notice: Payslip uploads, viewing, audit variance reports, and salary certificate PDF exports remain 100% active.\n\n" +
                    "To continue sending payslip emails, please renew your 1-Year Free License in Tab 4 (Settings) -> FENDEVEL License.",
                    "Email Sending Blocked — License Expired",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            List<RuntimeSenderSlot> sendPool;
            // Returns quietly when configuration is not ready; the pool actually handed to the
            // worker is the snapshot built next.
            if (!EnsureConfigReady(out sendPool)) {
                return;
            }

            // Runtime daily quota snapshot for multi-account pool
            List<RuntimeSenderSlot> poolSnapshot = BuildReadySenderPool(true);
            // An empty snapshot means no account can send today, so no queue is built at all.
            if (poolSnapshot.Count == 0) {
                MessageBox.Show(
                    "All enabled Gmail App IDs have already reached their daily limit today!\n\n" +
                    "Open Tab 4 to add another Gmail App ID (500/day each) or reset daily counters if needed.",
                    "Daily Quota Reached",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Collect target list
            List<BatchSlipEntry> queue = new List<BatchSlipEntry>();
            if (selectedOnly) {
                List<BatchSlipEntry> selectedEntries = GetSelectedBatchEntries();
                if (selectedEntries.Count == 0) {
                    MessageBox.Show("Please select one or more staff rows in the table first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Checks each selected row before anything is queued, so a blocked slip or invalid
                // address aborts the whole selection rather than sending part of it.
                foreach (BatchSlipEntry e in selectedEntries) {
                    if (e.Payslip.IsBlocked) {
                        MessageBox.Show(
                            string.Format("Cannot send Emp '{0}' ({1}) because slip has errors:\n{2}", e.Payslip.EmpNo, e.Payslip.Name, string.Join("; ", e.Payslip.Errors.ToArray())),
                            "Blocked Slip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return; // stop all
                    }
                    if (!PayslipEngine.IsValidEmail(e.RecipientEmail)) {
                        MessageBox.Show(
                            string.Format("Emp {0} ({1}) has no valid email address.\nClick 'Edit Selected Staff Email' first.", e.Payslip.EmpNo, e.Payslip.Name),
                            "Missing Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    queue.Add(e);
                }
            }
            else {
                // Index 0 is treated as no filter; an empty string switches the branch check off
                // below.
                string locFilter = cmbLocationFilter.SelectedIndex > 0 ? cmbLocationFilter.SelectedItem.ToString() : "";
                string deductFilter = (cmbDeductionFilter != null && cmbDeductionFilter.SelectedIndex > 0) ? cmbDeductionFilter.SelectedItem.ToString() : "";

                foreach (BatchSlipEntry e in _currentBatch.Entries) {
                    if (!string.IsNullOrEmpty(locFilter)) {
                        // The branch is resolved per record from the master and config and
                        // compared case-insensitively with the chosen location.
                        string empBranch = JsonStore.ResolveBranchForRecord(e.Payslip, _master, _config);
                        if (!string.Equals(empBranch, locFilter, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    if (!string.IsNullOrEmpty(deductFilter)) {
                        // With a deduction filter set, only staff whose amount for that deduction
                        // is non-zero are kept.
                        decimal amt = PayslipEngine.GetRecordDeductionAmount(e.Payslip, deductFilter);
                        if (amt == 0m) continue;
                    }
                    // Sent and other statuses are skipped, and invalid addresses are dropped
                    // without a message, unlike the selected path.
                    if (e.DeliveryStatus == "Pending" || e.DeliveryStatus == "Failed") {
                        if (PayslipEngine.IsValidEmail(e.RecipientEmail)) {
                            queue.Add(e);
                        }
                    }
                }

                if (queue.Count == 0) {
                    MessageBox.Show("No Pending or Failed recipients with valid emails match the current filters.\n(Use 'Send Single / Selected Person(s)' to send or resend to 1 specific person.)",
                        "Nothing Pending", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Accounts with DailyLimit <= 0 count as unlimited and suppress the warning. For
            // example, limits 500/500 with 480 and 0 sent give 20 + 500 = 520 capacity, so a
            // 600-person queue shows the warning.
            int totalCapacity = 0;
            bool hasUnlimited = false;
            foreach (var slot in poolSnapshot) {
                if (slot.Account.DailyLimit <= 0) {
                    hasUnlimited = true;
                    continue;
                }
                // Math.Max keeps an account whose sent count is already over its limit from
                // reducing the total.
                totalCapacity += Math.Max(0, slot.Account.DailyLimit - slot.Account.SentTodayCount);
            }

            // Build a short text list of configured senders for confirmation
            StringBuilder senderList = new StringBuilder();
            foreach (var s in poolSnapshot) {
                // Outlook accounts show the provider name instead of a sender address.
                senderList.AppendFormat("  • {0} ({1}) — Limit: {2}, Sent Today: {3}\n",
                    s.Account.Label,
                    s.Account.EmailProvider == "Outlook" ? "Outlook" : s.Account.SenderEmail,
                    s.Account.DailyLimit > 0 ? s.Account.DailyLimit.ToString(CultureInfo.InvariantCulture) : "Unlimited",
                    s.Account.SentTodayCount);
            }

            // This is only a warning; the run still starts and stops once PickNextSenderSlot finds
            // no slot with room.
            string warn = (!hasUnlimited && queue.Count > totalCapacity)
                ? string.Format("\nWARNING: Queue has {0} staff, remaining capacity today is {1}. After {1} sends, remaining staff will stay Pending until another App ID is added or tomorrow.\n", queue.Count, totalCapacity)
                : "";

            string locInfo = (cmbLocationFilter.SelectedIndex > 0) ? "Location: " + cmbLocationFilter.SelectedItem + "\n" : "";
            
            string msg = selectedOnly
                ? string.Format("Send / Resend payslip email to {0} selected staff member(s)?\nSubject: {1}\n\nActive Accounts:\n{2}{3}",
                                queue.Count, txtSubject.Text.Trim(), senderList.ToString(), warn)
                : string.Format("Send bulk payslip emails to {0} Pending/Failed staff?\n{1}(Already-Sent and Blocked staff will be skipped.)\n\nSubject: {2}\n\nActive App ID Pool ({3} account(s), auto-switching enabled):\n{4}{5}",
                                queue.Count, locInfo, txtSubject.Text.Trim(), poolSnapshot.Count, senderList.ToString(), warn);

            if (MessageBox.Show(msg, "Confirm Email Send", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }

            // The same slot objects are passed on, so the worker's Exhausted flags and
            // SentTodayCount updates land on these accounts.
            ExecuteBatchSendWorker(_currentBatch, queue, txtSubject.Text.Trim(), poolSnapshot);
        }

        /// <summary>
        /// Pick the next sender slot that still has remaining daily capacity.
        /// RoundRobin distributes recipients evenly across all accounts with capacity.
        /// Failover uses all capacity in priority order before moving to the next account
        /// (e.g. 600 staff = 500 on slot 0 + 100 on slot 1, not 300 + 300).
        /// </summary>
        private static RuntimeSenderSlot PickNextSenderSlot(List<RuntimeSenderSlot> pool, bool roundRobin, ref int rrCursor) {
            if (pool == null || pool.Count == 0) {
                return null;
            }

            // Failover scans from index 0 on every call, so the earliest slot with room always
            // wins until it is exhausted.
            if (!roundRobin) {
                for (int i = 0; i < pool.Count; i++) {
                    RuntimeSenderSlot s = pool[i];
                    if (s.Exhausted) {
                        continue;
                    }
                    // The exhausted state is set lazily here so later calls skip the slot cheaply;
                    // a limit of 0 or less never exhausts by count.
                    if (s.Account.DailyLimit > 0 && s.Account.SentTodayCount >= s.Account.DailyLimit) {
                        s.Exhausted = true;
                        continue;
                    }
                    return s;
                }
                return null;
            }

            // The scan starts at the cursor and wraps. For example, with n = 3 and rrCursor = 2,
            // the order is 2, 0, 1; if slot 0 is returned, the cursor becomes 1 for the next call.
            int n = pool.Count;
            for (int attempt = 0; attempt < n; attempt++) {
                int idx = (rrCursor + attempt) % n;
                RuntimeSenderSlot s = pool[idx];
                if (s.Exhausted) {
                    continue;
                }
                if (s.Account.DailyLimit > 0 && s.Account.SentTodayCount >= s.Account.DailyLimit) {
                    s.Exhausted = true;
                    continue;
                }
                rrCursor = (idx + 1) % n;
                return s;
            }
            // Null means every slot is exhausted; the worker treats this as the end of the whole
            // run.
            return null;
        }

        /// <summary>
        /// Locks the send-related buttons and leaves only Stop enabled. It then processes the queue
        /// in order on a BackgroundWorker, and the completion handler restores the UI.
        /// </summary>
        private void ExecuteBatchSendWorker(BatchFile targetBatch, List<BatchSlipEntry> queue, string subject, List<RuntimeSenderSlot> pool) {
            btnSendBulk.Enabled = false;
            btnResendSelected.Enabled = false;
            btnTestSend.Enabled = false;
            btnUploadReport.Enabled = false;
            btnEditBatchEmail.Enabled = false;
            btnStopSend.Enabled = true;

            // The worker reports the item index as its progress value rather than a percentage,
            // which is why Maximum is the queue length.
            progressBar.Maximum = queue.Count;
            progressBar.Value = 0;
            lblProgress.Text = "Connecting & sending...";

            // The mode is read once, so changing it during a run has no effect until the next run.
            bool useRoundRobin = string.Equals(_config.MultiAccountMode, "RoundRobin", StringComparison.OrdinalIgnoreCase);

            _emailWorker = new BackgroundWorker();
            _emailWorker.WorkerReportsProgress = true;
            _emailWorker.WorkerSupportsCancellation = true;

            // Runs off the UI thread; the counters are local and are handed back through e.Result.
            _emailWorker.DoWork += (s, e) => {
                int sentCount = 0;
                int failCount = 0;
                int switchCount = 0;
                int rrCursor = 0;
                string lastSlotId = null;
                bool allExhausted = false;

                // Cache SmtpClient per slot so one connection is reused per App ID
                Dictionary<string, SmtpClient> clientBySlotId = new Dictionary<string, SmtpClient>(StringComparer.OrdinalIgnoreCase);
                // The finally block runs on normal end, cancellation and exceptions, so the batch
                // is always saved and the cached clients are always disposed.
                try {
                    for (int i = 0; i < queue.Count; i++) {
                        // Cancellation is checked only between entries, so an entry already being
                        // sent finishes first.
                        if (_emailWorker.CancellationPending) {
                            e.Cancel = true;
                            break;
                        }

                        BatchSlipEntry entry = queue[i];
                        // The SlipIndex fallback is used only for the progress text when EmpNo is
                        // empty.
                        string emp = string.IsNullOrEmpty(entry.Payslip.EmpNo) ? entry.Payslip.SlipIndex.ToString(CultureInfo.InvariantCulture) : entry.Payslip.EmpNo;
                        string nm = string.IsNullOrEmpty(entry.Payslip.Name) ? "Staff" : entry.Payslip.Name;
                        string curMsg = string.Format("[{0}/{1}] Sending: {2} (ID: {3}) -> {4}...", i + 1, queue.Count, nm, emp, entry.RecipientEmail);
                        _emailWorker.ReportProgress(i, curMsg);

                        bool entrySent = false;
                        string finalErr = "";
                        string usedSenderDisplay = "";

                        // Each pass picks a slot. A quota or rate-limit error marks that slot
                        // exhausted and retries the same entry on another slot. Any other error
                        // ends with the entry failed, and a null slot ends the whole run.
                        while (true) {
                            RuntimeSenderSlot slot = PickNextSenderSlot(pool, useRoundRobin, ref rrCursor);
                            if (slot == null) {
                                allExhausted = true;
                                break;
                            }

                            // Every change of account between consecutive attempts counts,
                            // including failover retries; in RoundRobin mode with two accounts
                            // almost every send counts as a switch.
                            if (lastSlotId != null && lastSlotId != slot.Account.Id) {
                                switchCount++;
                            }
                            lastSlotId = slot.Account.Id;
                            usedSenderDisplay = string.IsNullOrWhiteSpace(slot.Account.SenderEmail) ? slot.Account.Label : slot.Account.SenderEmail;
                            string attemptTs = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                            try {
                                SmtpClient client = null;
                                // Only accounts other than Outlook or port 465 get a cached
                                // SmtpClient; for those two cases SendEntryEmail receives a null
                                // client.
                                if (slot.Account.EmailProvider != "Outlook" && slot.Account.SmtpPort != 465) {
                                    if (!clientBySlotId.TryGetValue(slot.Account.Id, out client)) {
                                        client = PayslipEngine.CreateSmtpClient(slot.Account, slot.PlainPassword);
                                        clientBySlotId[slot.Account.Id] = client;
                                    }
                                }

                                PayslipEngine.SendEntryEmail(client, _config, slot.Account, entry.RecipientEmail, subject, entry, slot.PlainPassword);

                                // Count against this account's daily quota
                                slot.Account.SentTodayCount += 1;
                                // The updated count exists only in memory until RunWorkerCompleted
                                // saves the config.
                                slot.Account.SentTodayDate = DateTime.Now.ToString("yyyy-MM-dd");
                                // Marking the slot exhausted right at the limit makes the next
                                // pick skip it without another send.
                                if (slot.Account.DailyLimit > 0 && slot.Account.SentTodayCount >= slot.Account.DailyLimit) {
                                    slot.Exhausted = true;
                                }

                                entry.DeliveryStatus = "Sent";
                                entry.LastSentAt = attemptTs;
                                entry.LastSubject = subject;
                                entry.LastError = "";

                                DeliveryAttempt history = new DeliveryAttempt {
                                    Timestamp = attemptTs,
                                    RecipientEmail = entry.RecipientEmail,
                                    Subject = subject,
                                    Status = "Sent",
                                    SenderAccount = usedSenderDisplay,
                                    Details = "OK (via " + usedSenderDisplay + ")"
                                };
                                entry.History.Add(history);

                                // One audit CSV row is written per successful send, alongside the
                                // entry's own history.
                                PayslipEngine.AppendAuditLogCsv(_store.LogsDir, targetBatch.BatchId, entry.Payslip.EmpNo, entry.Payslip.Name, entry.RecipientEmail, entry.Payslip.NetPay, "Sent", "OK", usedSenderDisplay);

                                sentCount++;
                                entrySent = true;

                                // Extra delay between sends for non-Outlook accounts
                                if (slot.Account.EmailProvider != "Outlook" && _config.SendDelayMs > 0 && i + 1 < queue.Count) {
                                    // No delay is added after the last entry or for Outlook
                                    // accounts.
                                    Thread.Sleep(_config.SendDelayMs);
                                }
                                break;
                            }
                            catch (Exception ex) {
                                // The inner exception message is appended because SMTP failures
                                // often carry the useful detail there.
                                finalErr = ex.InnerException != null ? ex.Message + " (" + ex.InnerException.Message + ")" : ex.Message;

                                // Quota detection works on the message text alone. The slot's
                                // cached client is disposed and removed, since the slot is skipped
                                // for the rest of the run.
                                if (PayslipEngine.IsQuotaOrRateLimitError(ex.Message)) {
                                    slot.Exhausted = true;
                                    if (clientBySlotId.ContainsKey(slot.Account.Id)) {
                                        try { clientBySlotId[slot.Account.Id].Dispose(); } catch { }
                                        clientBySlotId.Remove(slot.Account.Id);
                                    }
                                    // failover: try next App ID automatically
                                    continue;
                                }
                                // Any non-quota error fails this entry immediately without trying
                                // the other accounts.
                                break;
                            }
                        }

                        // When the pool runs out, the current entry keeps its previous status and
                        // is not counted as failed, so a later run picks it up again.
                        if (allExhausted) {
                            break;
                        }

                        // The failure records the last error and the last sender tried;
                        // usedSenderDisplay stays empty if no slot was ever picked.
                        if (!entrySent) {
                            string failTs = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            entry.DeliveryStatus = "Failed";
                            entry.LastError = finalErr;
                            DeliveryAttempt fHistory = new DeliveryAttempt {
                                Timestamp = failTs,
                                RecipientEmail = entry.RecipientEmail,
                                Subject = subject,
                                Status = "Failed",
                                SenderAccount = usedSenderDisplay,
                                Details = finalErr
                            };
                            entry.History.Add(fHistory);

                            PayslipEngine.AppendAuditLogCsv(_store.LogsDir, targetBatch.BatchId, entry.Payslip.EmpNo, entry.Payslip.Name, entry.RecipientEmail, entry.Payslip.NetPay, "Failed", finalErr, usedSenderDisplay);
                            failCount++;
                        }

                        // Save batch file occasionally to preserve live statuses (every 10 emails).
                        // On process crash/force stop, statuses up to the last checkpoint are kept;
                        // click Send Bulk again later to resume Pending/Failed rows.
                        if ((i + 1) % 10 == 0 || i + 1 == queue.Count) {
                            // For example, with 25 entries the batch is saved after entries 10, 20
                            // and 25.
                            _store.SaveBatch(targetBatch);
                        }

                        string resultMsg = entrySent
                            ? string.Format("[{0}/{1}] Sent OK: {2} (ID: {3}) | Sent: {4}, Failed: {5}", i + 1, queue.Count, nm, emp, sentCount, failCount)
                            : string.Format("[{0}/{1}] Failed: {2} (ID: {3}) - {4} | Sent: {5}, Failed: {6}", i + 1, queue.Count, nm, emp, finalErr, sentCount, failCount);
                        // Reporting i + 1 lets the bar reach Maximum after the last entry.
                        _emailWorker.ReportProgress(i + 1, resultMsg);
                    }
                }
                finally {
                    // Final disk save so Stop/complete always persists the batch
                    Exception saveError = null;
                    try {
                        // An exception from this save is held until the cached clients below are
                        // disposed, then thrown, so the run ends in the error message.
                        _store.SaveBatch(targetBatch);
                    }
                    catch (Exception ex) {
                        saveError = ex;
                    }

                    // Disposal errors are ignored so every client gets disposed and a held save
                    // error is still rethrown.
                    foreach (var kv in clientBySlotId) {
                        try { kv.Value.Dispose(); } catch { }
                    }
                    if (saveError != null) throw saveError;
                }

                // Layout of the result: sent count, failed count, account switches, and 1 if the
                // pool ran out.
                e.Result = new int[] { sentCount, failCount, switchCount, allExhausted ? 1 : 0 };
            };

            _emailWorker.ProgressChanged += (s, e) => {
                // Math.Min guards against a reported value above Maximum, which would throw.
                progressBar.Value = Math.Min(progressBar.Maximum, e.ProgressPercentage);
                lblProgress.Text = e.UserState as string ?? "";
            };

            _emailWorker.RunWorkerCompleted += (s, e) => {
                // Runs for success, cancellation and error alike, so daily sent counts persist
                // even when the run stopped early.
                _store.SaveConfig(_config); // Save updated daily sent counts
                RefreshAccountsGrid();
                RefreshConnectionBadge();

                btnSendBulk.Enabled = true;
                btnResendSelected.Enabled = true;
                btnTestSend.Enabled = true;
                btnUploadReport.Enabled = true;
                btnEditBatchEmail.Enabled = true;
                btnStopSend.Enabled = false;

                UpdateBatchSummaryBanner();
                ApplyBatchFilter();

                if (e.Error != null) {
                    lblProgress.Text = "Error during sending: " + e.Error.Message;
                    MessageBox.Show("Email sending error:\n" + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (e.Cancelled) {
                    lblProgress.Text = "Sending stopped by user.";
                    MessageBox.Show("Sending stopped. Progress & daily App ID counts have been saved cleanly — click 'Send Bulk' later for remaining Pending/Failed staff.", "Stopped", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else {
                    // Completed is sent plus failed. For example, 600 queued with 520 capacity and
                    // no failures shows Completed 520/600, because entries left after the pool ran
                    // out are not counted.
                    int[] res = (int[])e.Result;
                    lblProgress.Text = string.Format("Completed {0}/{1} | Total Sent: {2} | Failed: {3}", res[0] + res[1], queue.Count, res[0], res[1]);

                    // The pool-exhausted flag also switches the dialog title and icon below.
                    string quotaNote = (res.Length > 3 && res[3] == 1)
                        ? "\n\nNOTICE: All configured Gmail App IDs reached their daily limit today. Add another App ID in Tab 4 (500/day each) or continue tomorrow for remaining Pending staff."
                        : "";

                    string summary = string.Format(
                        "Completed!\n\nSent: {0}\nFailed: {1}\nAccount Switches: {2}\n\nBatch JSON, daily App ID counts & audit CSV updated.{3}",
                        res[0], res[1], res[2], quotaNote);

                    MessageBox.Show(summary, (res.Length > 3 && res[3] == 1) ? "Stopped at Daily Quota" : "Send Complete", MessageBoxButtons.OK, (res.Length > 3 && res[3] == 1) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            };

            _emailWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Only the first selected row is edited, even when several are selected.
        /// </summary>
        private void EditSelectedBatchStaffEmail() {
            List<BatchSlipEntry> sel = GetSelectedBatchEntries();
            if (sel.Count == 0) {
                MessageBox.Show("Select a staff row first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            BatchSlipEntry entry = sel[0];
            if (string.IsNullOrEmpty(entry.Payslip.EmpNo)) {
                MessageBox.Show("This slip has a missing Emp No. Please fix the Emp No. in the payroll .docx and re-upload.", "Missing Emp No", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            StaffContact staff;
            // A contact not yet in the master is seeded from the payslip's fields, so the dialog
            // starts with the employee's known details.
            if (!_master.TryGetValue(entry.Payslip.EmpNo, out staff)) {
                staff = new StaffContact {
                    EmpNo = entry.Payslip.EmpNo,
                    Name = entry.Payslip.Name,
                    Designation = entry.Payslip.Designation,
                    SiteSec = entry.Payslip.SiteSec
                };
            }

            // After OK, this same staff object is stored in the master under its EmpNo and its
            // Email is copied into the batch entry.
            using (StaffEditDialog d = new StaffEditDialog(_store, _config, _master, staff, false)) {
                if (d.ShowDialog(this) != DialogResult.OK) {
                    return;
                }

                // Config is reloaded from the store so _config matches what is on disk after the
                // dialog, which was given the store and config.
                _config = _store.LoadConfig();

                _master[staff.EmpNo] = staff;
                _store.SaveStaffMaster(_master);

                // The CSV copy is written next to the executable each time the master changes.
                PayslipEngine.ExportMasterToCsv(_master, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff_contacts.csv"));

                // Update batch entry immediately in-memory and on disk
                entry.RecipientEmail = staff.Email;

                // If it was sent already, offer to reset it to Pending
                if (entry.DeliveryStatus == "Sent") {
                    // Yes resets the entry to Pending so a bulk send will include it; No keeps
                    // Sent and only changes the address.
                    DialogResult r = MessageBox.Show("Email updated. Reset this person's status from 'Sent' to 'Pending' or click 'Send / Resend to Selected Person(s)' now?", "Email Updated", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes) {
                        entry.DeliveryStatus = "Pending";
                    }
                }
                else {
                    // For entries not yet sent, the status is derived again from the updated
                    // contact.
                    JsonStore.RefreshEntryStatusFromMaster(entry, staff);
                }

                // Saves _currentBatch, the batch the selected entry came from, so the new address
                // survives a reload.
                _store.SaveBatch(_currentBatch);
                UpdateBatchSummaryBanner();
                ApplyBatchFilter();
                PopulateStaffBranchDropdown();
                RefreshStaffGrid();
            }
        }


        /// <summary>
        /// The list is rebuilt from config, master and batch; the previous choice is restored by
        /// text, falling back to All Branches if that branch no longer appears.
        /// </summary>
        private void PopulateStaffBranchDropdown() {
            string prev = cmbStaffBranch.SelectedItem != null ? cmbStaffBranch.SelectedItem.ToString() : "All Branches";
            cmbStaffBranch.Items.Clear();
            cmbStaffBranch.Items.Add("All Branches");
            foreach (string b in JsonStore.GetAllKnownBranchNames(_config, _master, _currentBatch)) {
                cmbStaffBranch.Items.Add(b);
            }
            int idx = cmbStaffBranch.Items.IndexOf(prev);
            cmbStaffBranch.SelectedIndex = idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Rows are added in the same order as _filteredStaff, so a row index is also an index into
        /// that list.
        /// </summary>
        private void RefreshStaffGrid() {
            string prevSelected = null;
            // The selection is remembered by EmpNo before clearing, because row positions change
            // after filtering and sorting.
            if (gridStaff.SelectedRows.Count > 0 && gridStaff.SelectedRows[0].Index < _filteredStaff.Count) {
                prevSelected = _filteredStaff[gridStaff.SelectedRows[0].Index].EmpNo;
            }

            _filteredStaff.Clear();

            gridStaff.SuspendLayout();
            try {
                gridStaff.Rows.Clear();

                List<StaffContact> sorted = new List<StaffContact>(_master.Values);
                // When both EmpNos are numeric they sort by value, so 9 comes before 10; otherwise
                // they are compared as case-insensitive ordinal text.
                sorted.Sort((a, b) => {
                    int nA, nB;
                    if (int.TryParse(a.EmpNo, out nA) && int.TryParse(b.EmpNo, out nB)) {
                        return nA.CompareTo(nB);
                    }
                    return string.Compare(a.EmpNo, b.EmpNo, StringComparison.OrdinalIgnoreCase);
                });

                // Index 0 is treated as no branch filter.
                string branchFilter = cmbStaffBranch.SelectedIndex > 0 ? cmbStaffBranch.SelectedItem.ToString() : "";
                // Mode values not tested below, such as All Staff, let every contact through.
                string mode = cmbStaffFilter.SelectedItem != null ? cmbStaffFilter.SelectedItem.ToString() : "All Staff";
                string q = (txtStaffSearch.Text ?? "").Trim().ToLowerInvariant();

                int targetRowIndex = -1;

                foreach (StaffContact sc in sorted) {
                    string branch = JsonStore.ResolveBranchForStaff(sc, _config);
                    if (!string.IsNullOrEmpty(branchFilter) && !string.Equals(branch, branchFilter, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    bool validEmail = PayslipEngine.IsValidEmail(sc.Email);
                    // A photo counts only when the path is set and the resolved file exists on
                    // disk.
                    bool hasPhoto = !string.IsNullOrWhiteSpace(sc.PhotoPath)
                        && File.Exists(_store.ResolvePath(sc.PhotoPath));

                    if (mode == "Missing Email" && validEmail) continue;
                    if (mode == "Has Email" && !validEmail) continue;
                    if (mode == "Has Photo" && !hasPhoto) continue;
                    if (mode == "Missing Photo" && hasPhoto) continue;
                    if (mode == "Inactive" && sc.Active) continue;

                    if (q.Length > 0) {
                        // The search is a case-insensitive substring match over EmpNo, name, Nic,
                        // email and resolved branch; null fields are treated as empty.
                        bool match = (sc.EmpNo ?? "").ToLowerInvariant().Contains(q)
                            || (sc.Name ?? "").ToLowerInvariant().Contains(q)
                            || (sc.Nic ?? "").ToLowerInvariant().Contains(q)
                            || (sc.Email ?? "").ToLowerInvariant().Contains(q)
                            || branch.ToLowerInvariant().Contains(q);
                        if (!match) {
                            continue;
                        }
                    }

                    _filteredStaff.Add(sc);
                    int rIdx = gridStaff.Rows.Add(
                        sc.EmpNo,
                        sc.Name,
                        branch,
                        sc.Email,
                        sc.LatestNetPay > 0m ? PayslipEngine.FmtMoney(sc.LatestNetPay) : "-",
                        hasPhoto ? "Yes" : "-");

                    if (!validEmail) {
                        // Rows without a valid email get a light red background.
                        gridStaff.Rows[rIdx].DefaultCellStyle.BackColor = Color.FromArgb(254, 242, 242);
                    }

                    if (prevSelected != null && sc.EmpNo == prevSelected) {
                        targetRowIndex = rIdx;
                    }
                }

                // Reselects the remembered contact when it is still visible; otherwise the grid
                // keeps its default selection.
                if (targetRowIndex >= 0 && targetRowIndex < gridStaff.Rows.Count) {
                    gridStaff.ClearSelection();
                    gridStaff.Rows[targetRowIndex].Selected = true;
                }
            } finally {
                gridStaff.ResumeLayout();
            }

            // Runs after the rebuild so the profile panel reflects the row now selected.
            UpdateSelectedStaffProfile();
        }

        /// <summary>
        /// Falls back to the first filtered contact when no row is selected, and returns null only
        /// when the filter shows nobody.
        /// </summary>
        private StaffContact GetSelectedStaffContact() {
            if (gridStaff.SelectedRows.Count > 0) {
                int idx = gridStaff.SelectedRows[0].Index;
                if (idx >= 0 && idx < _filteredStaff.Count) {
                    return _filteredStaff[idx];
                }
            }
            if (_filteredStaff.Count > 0) {
                return _filteredStaff[0];
            }
            return null;
        }

        /// <summary>
        /// Draws up to two initials on a 112x112 square; the caller owns the returned bitmap and
        /// must dispose it.
        /// </summary>
        private static Bitmap BuildPlaceholderAvatar(string name) {
            Bitmap bmp = new Bitmap(112, 112);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.FromArgb(226, 232, 240)); // slate-200
                string initials = "?";
                if (!string.IsNullOrWhiteSpace(name)) {
                    // Titles are removed as case-sensitive substrings, with MRS. before MR. so it
                    // is not left as S. For example, MR. K. SENA becomes K. SENA, splits into K
                    // and SENA, and gives KS.
                    string n = name.Replace("MRS.", "").Replace("MR.", "").Replace("MS.", "").Replace("MISS.", "").Replace("DR.", "").Trim();
                    string[] parts = n.Split(new[] { ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2) {
                        initials = (parts[0][0].ToString() + parts[1][0].ToString()).ToUpperInvariant();
                    }
                    else if (parts.Length == 1) {
                        initials = parts[0][0].ToString().ToUpperInvariant();
                    }
                }
                using (Font f = new Font("Segoe UI", 26f, FontStyle.Bold)) {
                    using (Brush b = new SolidBrush(Color.FromArgb(51, 65, 85))) { // slate-700
                        using (StringFormat sf = new StringFormat()) {
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            g.DrawString(initials, f, b, new RectangleF(0, 0, 112, 112), sf);
                        }
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Disposes the previous image first so repeated profile changes do not leak GDI handles.
        /// </summary>
        private void LoadAvatarIntoPictureBox(PictureBox pb, string relOrAbsPath, string fallbackName) {
            Image oldImg = pb.Image;
            pb.Image = null;
            if (oldImg != null) {
                try { oldImg.Dispose(); } catch { }
            }

            string full = _store.ResolvePath(relOrAbsPath);
            if (!string.IsNullOrEmpty(full) && File.Exists(full)) {
                try {
                    // The bytes are read first and the image is copied into a new Bitmap, so
                    // neither the file nor the stream stays in use after loading.
                    byte[] bytes = File.ReadAllBytes(full);
                    using (MemoryStream ms = new MemoryStream(bytes)) {
                        using (Image loaded = Image.FromStream(ms)) {
                            pb.Image = new Bitmap(loaded); // clone to release file handle
                            return;
                        }
                    }
                } catch { }
            }

            // The initials placeholder is used when the path is empty, the file is missing, or the
            // image cannot be read.
            pb.Image = BuildPlaceholderAvatar(fallbackName);
        }
    }
}
