/*
 * Resends one saved payslip entry through the configured sender accounts and provides two dialogs:
 * a one-field text prompt and a staff profile editor. A resend passes a license check, a config
 * readiness check and a blocked-slip check, then asks for the recipient. It tries sender slots in
 * order and moves to the next slot only on quota or rate-limit errors. On success it updates the
 * entry, its history and the per-account counters, then saves the batch and config and appends an
 * audit CSV row. The staff editor changes the passed StaffContact in place on Save Profile and
 * does not itself store the contact record, apart from the photo calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Stops silently when the prompt is cancelled; every other early exit shows a message box
        /// first, except a failed EnsureConfigReady, which returns without one here.
        /// </summary>
        private void ExecuteResendSingleHistRow(HistRow hr)
        {
            string licenseReason;
            // The license gate comes before any other check or prompt, so nothing is sent or shown
            // beyond the warning when it fails.
            if (!_config.CanSendEmails(out licenseReason))
            {
                MessageBox.Show("⚠️ FENDEVEL ANNUAL FREE LICENSE EXPIRED\n\n" + licenseReason + "\n\nTo continue sending payslip emails, please renew your 1-Year Free License in Tab 4 (Settings) -> FENDEVEL License.",
                    "Email Resend Blocked — License Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<RuntimeSenderSlot> slots;
            if (!EnsureConfigReady(out slots))
                return;

            // Prefers the ready pool, but if it is empty it falls back to every slot from
            // EnsureConfigReady, so a send is still attempted with the full list.
            List<RuntimeSenderSlot> readySlots = BuildReadySenderPool(true);
            if (readySlots.Count == 0)
                readySlots = slots;

            if (hr.Entry.Payslip.IsBlocked)
            {
                MessageBox.Show("Cannot send blocked slip with errors.", "Blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string recipient = hr.Entry.RecipientEmail;
            StaffContact sc;
            // The master contact's email replaces the entry's stored recipient only when the Emp
            // No is non-empty, found in _master and valid. For example, an entry holding an old
            // address with a valid new one in the master list opens the prompt prefilled with the
            // new address.
            if (!string.IsNullOrEmpty(hr.Entry.Payslip.EmpNo) && _master.TryGetValue(hr.Entry.Payslip.EmpNo, out sc) && PayslipEngine.IsValidEmail(sc.Email))
                recipient = sc.Email;

            using (var dlg = new InputPromptDialog("Resend Payslip Email",
                string.Format("Resend {0} payslip for Emp {1} ({2}) to:", hr.Batch.PeriodLabel, hr.Entry.Payslip.EmpNo, hr.Entry.Payslip.Name),
                recipient))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string newRecipient = dlg.Value.Trim();
                if (!PayslipEngine.IsValidEmail(newRecipient))
                {
                    MessageBox.Show("Please enter a valid email address.", "Invalid Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The entry's recipient is changed in memory before any send is tried, but it
                // reaches disk only on the success path through SaveBatch.
                hr.Entry.RecipientEmail = newRecipient;

                string subject = "PAYSLIP - " + hr.Batch.PeriodLabel;
                // currentSlot tracks the last slot tried, and after the loop it supplies the
                // sender label for history, audit and the confirmation text.
                RuntimeSenderSlot currentSlot = readySlots[0];
                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    bool sentSuccessfully = false;
                    Exception lastError = null;

                    foreach (var slot in readySlots)
                    {
                        currentSlot = slot;
                        try
                        {
                            // Outlook accounts go through SendEntryEmail with no SmtpClient and no
                            // password.
                            if (slot.Account.EmailProvider == "Outlook")
                            {
                                PayslipEngine.SendEntryEmail(null, _config, slot.Account, newRecipient, subject, hr.Entry);
                            }
                            else
                            {
                                // For port 465 no SmtpClient is built and null is passed together
                                // with the password, so SendEntryEmail handles that port itself.
                                // For other ports a client is created from the account and
                                // disposed after this single message; disposing a null in a using
                                // block is a no-op.
                                using (SmtpClient singleClient = slot.Account.SmtpPort == 465
                                    ? null
                                    : PayslipEngine.CreateSmtpClient(slot.Account, slot.PlainPassword))
                                {
                                    PayslipEngine.SendEntryEmail(singleClient, _config, slot.Account, newRecipient, subject, hr.Entry, slot.PlainPassword);
                                }
                            }
                            // The daily counter and date are stamped only after a successful send,
                            // and they persist through the later SaveConfig call.
                            slot.Account.SentTodayCount += 1;
                            slot.Account.SentTodayDate = DateTime.Now.ToString("yyyy-MM-dd");
                            sentSuccessfully = true;
                            break;
                        }
                        catch (Exception slotEx)
                        {
                            lastError = slotEx;
                            // Only quota or rate-limit failures move on to the next slot. Any
                            // other error ends the whole resend, with the inner message appended,
                            // e.g. "Failure sending mail. (Unable to connect)".
                            if (PayslipEngine.IsQuotaOrRateLimitError(slotEx.Message))
                                continue;

                            string fullMsg = slotEx.InnerException != null ? slotEx.Message + " (" + slotEx.InnerException.Message + ")" : slotEx.Message;
                            throw new InvalidOperationException(fullMsg, slotEx);
                        }
                    }

                    // This is reached without a send only when every slot failed with a quota or
                    // rate-limit error; the last such error is rethrown to the outer catch.
                    if (!sentSuccessfully && lastError != null)
                        throw lastError;

                    // Uses the account's SenderEmail when set, otherwise its Label.
                    string senderLabel = string.IsNullOrWhiteSpace(currentSlot.Account.SenderEmail)
                        ? currentSlot.Account.Label
                        : currentSlot.Account.SenderEmail;
                    string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // The entry status and a new history attempt are set before SaveBatch, so the
                    // saved batch file holds the resend. SaveConfig follows so the incremented
                    // counters are kept.
                    hr.Entry.DeliveryStatus = "Sent";
                    hr.Entry.LastSentAt = ts;
                    hr.Entry.LastSubject = subject;
                    hr.Entry.LastError = "";
                    hr.Entry.History.Add(new DeliveryAttempt{Timestamp = ts, RecipientEmail = newRecipient, Subject = subject, Status = "Sent", SenderAccount = senderLabel, Details = "Resent via " + senderLabel});
                    _store.SaveBatch(hr.Batch);

                    _store.SaveConfig(_config);
                    RefreshAccountsGrid();
                    RefreshConnectionBadge();

                    PayslipEngine.AppendAuditLogCsv(_store.LogsDir, hr.Batch.BatchId, hr.Entry.Payslip.EmpNo, hr.Entry.Payslip.Name, newRecipient, hr.Entry.Payslip.NetPay, "Sent", "Resent from Profile/History", senderLabel);
                    MessageBox.Show("Payslip resent to:\n" + newRecipient + "\n\nSent via: " + senderLabel, "Resent Successfully", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Wrapped send errors, the rethrown quota error and failures while saving or
                    // logging all end up in this single message box.
                    MessageBox.Show("Resend failed:\n" + ex.Message, "Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Restores the cursor on both the success and the failure path.
                    this.Cursor = Cursors.Default;
                }
            }
        }

        // ─── File / Folder Helpers ─────────────────────────────────────

        private void OpenCurrentBatchJson()
        {
            // Does nothing when no batch is loaded.
            if (_currentBatch == null) return;
            OpenFileIfExists(_store.GetBatchPath(_currentBatch.BatchId));
        }

        private void OpenFileIfExists(string path)
        {
            // A missing file produces an information box instead of launching Notepad. The path is
            // quoted so that a path containing spaces reaches Notepad as one argument.
            if (!File.Exists(path))
            {
                MessageBox.Show("File not created yet:\n" + path, "Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
        }

        private static void OpenFolder(string path)
        {
            // Creates the folder first so the shell always has an existing folder to open.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        // ─── Historical Cross-Batch Row Model ────────────────────────

        private sealed class HistRow
        {
            /// <summary>
            /// Pairs an entry with its owning batch, so a resend can use the batch's period label
            /// and id and save the whole batch file.
            /// </summary>
            public BatchFile Batch;
            public BatchSlipEntry Entry;
        }

        // ─── Sender sending slot ──────────────────────────────────────────

        internal sealed class RuntimeSenderSlot
        {
            public SenderAccountConfig Account;
            /// <summary>
            /// The password in the form passed to CreateSmtpClient and SendEntryEmail for
            /// non-Outlook accounts.
            /// </summary>
            public string PlainPassword;
            public bool Exhausted;
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Input Prompt Dialog
    // ═══════════════════════════════════════════════════════════

    internal sealed class InputPromptDialog : Form
    {
        private TextBox txtVal;
        /// <summary>
        /// Reads the text box live, so callers read it after ShowDialog returns and before the
        /// dialog is disposed.
        /// </summary>
        public string Value { get { return txtVal.Text; } }

        public InputPromptDialog(string title, string prompt, string defaultVal)
        {
            Text = title;
            Width = 460; Height = 175;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            Label lbl = new Label { Text = prompt, Location = new Point(14, 14), Width = 420, Height = 36 };
            // A null default becomes an empty box.
            txtVal = new TextBox { Location = new Point(14, 54), Width = 415, Text = defaultVal ?? "" };
            Button btnOk = new Button { Text = "OK", Location = new Point(242, 92), Width = 90, Height = 30, DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(338, 92), Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            // Enter and Escape map to OK and Cancel, and each button's DialogResult closes the
            // dialog with that result.
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lbl, txtVal, btnOk, btnCancel });
        }
    }

    // ═══════════════════════════════════════════════════════════
    // Staff Profile Edit Dialog
    // ═══════════════════════════════════════════════════════════

    internal sealed class StaffEditDialog : Form
    {
        private readonly JsonStore _store;
        private readonly AppConfig _cfg;
        private readonly Dictionary<string, StaffContact> _master;
        private readonly StaffContact _sc;
        /// <summary>
        /// A newly chosen photo and a pending removal cancel each other out; neither one touches
        /// storage until Save Profile.
        /// </summary>
        private string _pendingPhotoSource;
        private bool _removePhoto;
        private TextBox txtEmp, txtName, txtDesig, txtSite, txtNic, txtPhone, txtEmail, txtNotes;
        private ComboBox cmbBranch;
        private CheckBox chkActive;
        private PictureBox pbAvatar;

        public StaffEditDialog(JsonStore store, AppConfig cfg, Dictionary<string, StaffContact> master, StaffContact sc, bool isNew)
        {
            _store = store;
            // A null config is replaced with an empty AppConfig, so later branch lookups and
            // reloads always have an object to work with.
            _cfg = cfg ?? new AppConfig();
            _master = master; _sc = sc;
            Text = isNew ? "Add Staff Profile" : "Edit Staff Profile — Emp " + sc.EmpNo;
            Width = 650; Height = 440;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            pbAvatar = new PictureBox { Location = new Point(492, 20), Width = 124, Height = 124,SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            // The stored photo path is resolved through the store before loading; a missing or
            // unreadable file shows the placeholder.
            LoadDialogPhoto(_store.ResolvePath(sc.PhotoPath));

            Button btnPhoto = new Button { Text = "Choose Photo...", Location = new Point(492, 152), Width = 124, Height = 28 };
            btnPhoto.Click += delegate
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        // Choosing a file only previews it; the copy into storage happens on save
                        // using the final Emp No.
                        _pendingPhotoSource = ofd.FileName;
                        _removePhoto = false;
                        LoadDialogPhoto(_pendingPhotoSource);
                    }
                }
            };
            Button btnRemPhoto = new Button { Text = "Remove Photo", Location = new Point(492, 184), Width = 124, Height = 26 };
            // An empty path makes LoadDialogPhoto draw the "No Photo" placeholder.
            btnRemPhoto.Click += delegate { _pendingPhotoSource = null; _removePhoto = true; LoadDialogPhoto(""); };

            Label lblEmp = new Label { Text = "Emp No:", Location = new Point(16, 20), Width = 110 };
            // Emp No is editable only when adding a new profile.
            txtEmp = new TextBox { Location = new Point(132, 17), Width = 140, Text = sc.EmpNo, ReadOnly = !isNew };
            Label lblName = new Label { Text = "Staff Name:", Location = new Point(16, 54), Width = 110 };
            txtName = new TextBox { Location = new Point(132, 51), Width = 340, Text = sc.Name };
            Label lblDesig = new Label { Text = "Designation:", Location = new Point(16, 88), Width = 110 };
            txtDesig = new TextBox { Location = new Point(132, 85), Width = 340, Text = sc.Designation };
            Label lblBranch = new Label { Text = "Branch (Select):", Location = new Point(16, 122), Width = 112 };
            cmbBranch = new ComboBox { Location = new Point(132, 119), Width = 148, DropDownStyle = ComboBoxStyle.DropDownList };
            Button btnManageBranches = new Button { Text = "+/-", Location = new Point(284, 118), Width = 44, Height = 25 };
            Label lblSite = new Label { Text = "Site/Sec:", Location = new Point(334, 122), Width = 62 };
            txtSite = new TextBox { Location = new Point(398, 119), Width = 74, Text = sc.SiteSec };

            // Uses the contact's own branch, trimmed, when it has one; otherwise the branch is
            // resolved from config.
            string initialBranch = !string.IsNullOrWhiteSpace(sc.Branch) ? sc.Branch.Trim() : JsonStore.ResolveBranchForStaff(sc, _cfg);
            PopulateBranchCombo(initialBranch);

            // This handler is attached after the first populate, so it does not fire during
            // construction. It does fire when the combo is repopulated after branch management. It
            // fills Site/Sec only when that box is empty, using the first comma-separated code of
            // the first branch whose name matches case-insensitively, e.g. "A1, A2" gives "A1".
            cmbBranch.SelectedIndexChanged += delegate
            {
                if (cmbBranch.SelectedItem != null)
                {
                    string selName = cmbBranch.SelectedItem.ToString();
                    if (_cfg.Branches != null && string.IsNullOrWhiteSpace(txtSite.Text))
                    {
                        foreach (BranchDefinition b in _cfg.Branches)
                        {
                            if (b != null && string.Equals(b.Name, selName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(b.SiteSecCode))
                            {
                                txtSite.Text = b.SiteSecCode.Split(',')[0].Trim();
                                break;
                            }
                        }
                    }
                }
            };

            btnManageBranches.Click += delegate
            {
                string currentSelection = cmbBranch.SelectedItem != null ? cmbBranch.SelectedItem.ToString() : initialBranch;
                // On OK the branch list is reloaded from the stored config into this dialog's
                // _cfg. The combo is rebuilt to select the branch last edited in the manager, or
                // else the previous selection.
                using (BranchManagerDialog mgrDlg = new BranchManagerDialog(_store, _cfg, _master))
                {
                    if (mgrDlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _cfg.Branches = _store.LoadConfig().Branches;
                        PopulateBranchCombo(!string.IsNullOrWhiteSpace(mgrDlg.LastEditedBranchName) ? mgrDlg.LastEditedBranchName : currentSelection);
                    }
                }
            };

            Label lblNic = new Label { Text = "NIC Number:", Location = new Point(16, 156), Width = 110 };
            txtNic = new TextBox { Location = new Point(132, 153), Width = 160, Text = sc.Nic };
            Label lblPhone = new Label { Text = "Phone:", Location = new Point(302, 156), Width = 50 };
            // Falls back to the WhatsApp number when Phone is empty.
            txtPhone = new TextBox { Location = new Point(356, 153), Width = 116, Text = !string.IsNullOrEmpty(sc.Phone) ? sc.Phone : sc.WhatsApp };
            Label lblEmail = new Label { Text = "Email Address:", Location = new Point(16, 190), Width = 110 };
            txtEmail = new TextBox { Location = new Point(132, 187), Width = 340, Text = sc.Email };
            Label lblNotes = new Label { Text = "Notes:", Location = new Point(16, 224), Width = 110 };
            txtNotes = new TextBox { Location = new Point(132, 221), Width = 340, Height = 56, Multiline = true, Text = sc.Notes };
            chkActive = new CheckBox { Text = "Active (include in email delivery)", Location = new Point(132, 286), Width = 320, Checked = sc.Active };

            Button btnOk = new Button { Text = "Save Profile", Location = new Point(406, 350), Width = 105, Height = 34, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(520, 350), Width = 96, Height = 34, DialogResult = DialogResult.Cancel };

            // Validation failures set DialogResult to None, because the button's OK result would
            // otherwise close the dialog and discard the input.
            btnOk.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(txtEmp.Text)) { MessageBox.Show("Emp No cannot be empty.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
                string em = txtEmail.Text.Trim();
                // An empty email is allowed; only a non-empty value is format-checked.
                if (!string.IsNullOrEmpty(em) && !PayslipEngine.IsValidEmail(em)) { MessageBox.Show("Email format looks invalid.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
                _sc.EmpNo = txtEmp.Text.Trim(); _sc.Name = txtName.Text.Trim(); _sc.Designation = txtDesig.Text.Trim();
                _sc.Branch = cmbBranch.SelectedItem != null ? cmbBranch.SelectedItem.ToString().Trim() : "";
                _sc.SiteSec = txtSite.Text.Trim(); _sc.Nic = txtNic.Text.Trim();
                // WhatsApp is always derived from the phone field, so any separate WhatsApp value
                // is overwritten on every save.
                _sc.Phone = txtPhone.Text.Trim(); _sc.WhatsApp = PayslipEngine.NormalizeSlPhone(_sc.Phone);
                _sc.Email = em; _sc.Notes = txtNotes.Text.Trim(); _sc.Active = chkActive.Checked;
                // Removal takes precedence over a chosen photo. The photo is copied under the Emp
                // No as trimmed on this save.
                if (_removePhoto) _store.RemoveStaffPhoto(_sc);
                else if (!string.IsNullOrEmpty(_pendingPhotoSource)) _sc.PhotoPath = _store.SaveStaffPhoto(_sc.EmpNo, _pendingPhotoSource);
                _sc.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            };
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] {
                pbAvatar, btnPhoto, btnRemPhoto,
                lblEmp, txtEmp, lblName, txtName, lblDesig, txtDesig,
                lblBranch, cmbBranch, btnManageBranches, lblSite, txtSite,
                lblNic, txtNic, lblPhone, txtPhone, lblEmail, txtEmail, lblNotes, txtNotes, chkActive,
                btnOk, btnCancel
            });
        }

        /// <summary>
        /// Builds the list from every known branch name and adds the requested name if it is
        /// absent. If the list is still empty it adds "Main Branch". It selects the requested name,
        /// or the first item otherwise. The Contains and IndexOf checks are case-sensitive, so a
        /// requested "north" next to a known "North" is added as a separate entry.
        /// </summary>
        private void PopulateBranchCombo(string selectName)
        {
            cmbBranch.Items.Clear();
            List<string> branches = JsonStore.GetAllKnownBranchNames(_cfg, _master, null);
            if (!string.IsNullOrWhiteSpace(selectName) && !branches.Contains(selectName)) branches.Add(selectName);
            if (branches.Count == 0) branches.Add("Main Branch");
            foreach (string b in branches) cmbBranch.Items.Add(b);
            int idx = !string.IsNullOrWhiteSpace(selectName) ? cmbBranch.Items.IndexOf(selectName) : -1;
            cmbBranch.SelectedIndex = idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// The previous image is detached and disposed before a new one is assigned. The file is
        /// read into memory and copied into a new Bitmap, so neither the file nor the stream has to
        /// stay open while the image is shown.
        /// </summary>
        private void LoadDialogPhoto(string fullPath)
        {
            Image old = pbAvatar.Image; pbAvatar.Image = null;
            if (old != null) { try { old.Dispose(); } catch { } }
            if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
            {
                try { byte[] bytes = File.ReadAllBytes(fullPath);
                    using (MemoryStream ms = new MemoryStream(bytes)) using (Image img = Image.FromStream(ms)) { pbAvatar.Image = new Bitmap(img); return; }
                } catch { }
            }
            // A missing path, an empty path or any load failure ends here with a 124 by 124 grey
            // bitmap labelled "No Photo".
            pbAvatar.Image = new Bitmap(124, 124);
            using (Graphics g = Graphics.FromImage(pbAvatar.Image)) { g.Clear(Color.FromArgb(226, 232, 240));
                using (Font f = new Font("Segoe UI", 9f)) using (Brush b = new SolidBrush(Color.FromArgb(71, 85, 105)))
                { StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }; g.DrawString("No Photo", f, b, new RectangleF(0, 0, 124, 124), sf); }
            }
        }
    }
}
