/*
 * Builds and refreshes the About tab, the company branding in the header and About card, and the
 * sender-account grid and connection badge of the settings tab. LoadInitialState loads the config
 * and staff master from the store, then fills every view. Each sender-account action edits the
 * shared _config.SenderAccounts list, saves it through _store.SaveConfig, and then redraws the
 * grid and badge from that list. Grid rows are added in list order, one per account, so a selected
 * row index is also an index into SenderAccounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace HospitalPayslipSender
{
    // ====================================================================
    // UNIVERSAL ORGANIZATION & SECURITY & SENDERS & UPLOAD UNDO UI PARTIAL
    // ====================================================================
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the About tab's fixed layout: a card with a title bar, a brand panel, a
        /// capability list, a live statistics box and a row of action buttons. The logo box, title,
        /// subtitle and stats label are stored in fields so ApplyCompanyBranding and
        /// RefreshAboutTab can update them later.
        /// </summary>
        private void BuildAboutTab(TabPage page)
        {
            Panel root = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(22) };
            page.Controls.Add(root);

            Panel card = new Panel { Location = new Point(28, 14), Width = 960, Height = 592, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            root.Controls.Add(card);

            Panel bar = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.FromArgb(15, 76, 129), Padding = new Padding(18) };
            // Hidden at first; ApplyCompanyBranding shows it only when a company logo file exists.
            picAboutLogo = new PictureBox { Location = new Point(18, 12), Size = new Size(62, 62), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
            // UseMnemonic is off so an ampersand in a company name shows as written instead of
            // becoming an access-key underline. This title and the subtitle below are replaced
            // with the company name and department when ApplyCompanyBranding runs.
            lblAboutBrandTitle = new Label { Text = "FENDEVEL UNIVERSAL PAYSLIP & STAFF SYSTEM", Font = new Font("Segoe UI", 14.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(22, 14), Width = 830, Height = 30, UseMnemonic = false };
            lblAboutBrandSub = new Label { Text = "Universal Community Edition by FENDEVEL — 100% Free to Use (Optional Voluntary Donation Only)", Font = new Font("Segoe UI", 9.8f), ForeColor = Color.FromArgb(219, 234, 254), Location = new Point(22, 48), Width = 830, Height = 22 };
            bar.Controls.AddRange(new Control[] { picAboutLogo, lblAboutBrandTitle, lblAboutBrandSub });
            card.Controls.Add(bar);

            Panel brandPanel = new Panel { Location = new Point(24, 98), Width = 910, Height = 120, BackColor = Color.FromArgb(255, 251, 235), BorderStyle = BorderStyle.FixedSingle };
            picAboutFendevelLogo = new PictureBox { Location = new Point(14, 16), Size = new Size(300, 86), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(255, 255, 0) };
            // The image is assigned only when the loader returns a bitmap; otherwise the box keeps
            // its yellow background.
            System.Drawing.Bitmap brandFallback = Program.LoadFendevelLogoBitmap();
            if (brandFallback != null) picAboutFendevelLogo.Image = brandFallback;
            Label lblCompany = new Label { Text = "Company : FENDEVEL  (Payroll Office Automation Services)", Location = new Point(332, 14), Width = 562, Height = 24, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(13, 71, 161) };
            Label lblDeveloper = new Label { Text = "Design and Developed By : J. Sample", Location = new Point(332, 42), Width = 562, Height = 24, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(17, 24, 39) };
            Label lblHelpdesk = new Label { Text = "Helpdesk : 070 5550100", Location = new Point(332, 68), Width = 562, Height = 22, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(22, 101, 52) };
            Label lblDonate = new Label { Text = "Free to Use | Optional Donate (If You Wish) : Acct No. 0000123456 — BOC, Central Branch", Location = new Point(332, 92), Width = 562, Height = 20, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(146, 64, 14) };
            brandPanel.Controls.AddRange(new Control[] { picAboutFendevelLogo, lblCompany, lblDeveloper, lblHelpdesk, lblDonate });
            card.Controls.Add(brandPanel);

            Label feat = new Label
            {
                Location = new Point(24, 228), Width = 910, Height = 148,
                Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(31, 41, 55),
                Text = "Key Capabilities:\r\n" +
                       "  • Automatic .docx / .txt parsing & validation (arithmetic, Emp ID, tax/loan checks, variable staff/locations)\r\n" +
                       "  • 100% JSON Archive inside application folder — full Payroll Registers, Reports & Statements work WITHOUT source .docx\r\n" +
                       "  • Multi-Gmail App ID Pool (500/day auto-switch for >500 staff) + Per-Account Test + Outlook & Custom SMTP\r\n" +
                       "  • Staff Profiles with Photos, Branch Summaries, Month-to-Month Variance & Audit Alerts, Deduction Schedules & Salary Certificates\r\n" +
                       "  • Portable New-PC Backup Export/Import (AES-256 Transfer Passphrase), Undo Last Upload, Safe Delete Batch & Idle Auto-Lock"
            };
            card.Controls.Add(feat);

            GroupBox grp = new GroupBox
            {
                Text = "Live Organization, License && Storage Information",
                Location = new Point(24, 382), Width = 910, Height = 120, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // Left empty here; RefreshAboutTab writes four monospaced lines into it, so the padded
            // field names line up.
            lblAboutStats = new Label { Location = new Point(16, 22), Width = 878, Height = 90, Font = new Font("Consolas", 9.1f), ForeColor = Color.FromArgb(55, 65, 81) };
            grp.Controls.Add(lblAboutStats);
            card.Controls.Add(grp);

            Button btnAdmin = new Button { Text = "FENDEVEL Admin", Location = new Point(24, 518), Width = 138, Height = 38, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnAdmin.Click += (sender, e) => OpenFendevelAdminSetupAction();
            Button btnFree = new Button { Text = "Export Installer", Location = new Point(168, 518), Width = 134, Height = 38, BackColor = Color.FromArgb(30, 64, 175), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnFree.Click += (sender, e) => ExportFreewareCopyAction();
            Button btnExp = new Button { Text = "Export Backup", Location = new Point(308, 518), Width = 132, Height = 38, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnExp.Click += (sender, e) => ExportBackupWithOptionsAction();
            Button btnImp = new Button { Text = "Restore Backup", Location = new Point(446, 518), Width = 134, Height = 38, BackColor = Color.FromArgb(124, 45, 18), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnImp.Click += (sender, e) => ImportRestoreBackupAction();
            Button btnDonate = new Button { Text = "Donate (BOC)", Location = new Point(586, 518), Width = 132, Height = 38, BackColor = Color.FromArgb(217, 119, 6), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold) };
            btnDonate.Click += (sender, e) => ShowDonateDialog();
            Button btnGuide = new Button { Text = "User Guide", Location = new Point(724, 518), Width = 102, Height = 38 };
            // Opens the guide in the application folder; the helper's name implies it does nothing
            // when the file is absent.
            btnGuide.Click += (sender, e) => OpenFileIfExists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HOW_TO_USE.txt"));
            Button btnOpenDir = new Button { Text = "App Folder", Location = new Point(832, 518), Width = 102, Height = 38 };
            btnOpenDir.Click += (sender, e) => OpenFolder(AppDomain.CurrentDomain.BaseDirectory);
            card.Controls.AddRange(new Control[] { btnAdmin, btnFree, btnExp, btnImp, btnDonate, btnGuide, btnOpenDir });
        }

        /// <summary>
        /// Pushes the configured company name, department and logo into the window title, the
        /// header labels and the About card. It also writes the license and admin summary on the
        /// settings tab. Controls that are still null are skipped, so this can run before every tab
        /// is built.
        /// </summary>
        private void ApplyCompanyBranding()
        {
            if (_config == null) return;

            string name = _config.GetDisplayCompanyName();
            string dept = _config.GetDisplayDepartment();
            Text = name + " - Payslip Email & Staff Archive System (FENDEVEL)";

            if (lblHeaderTitle != null)
                lblHeaderTitle.Text = name.ToUpperInvariant() + " | " + dept.ToUpperInvariant();
            if (lblHeaderSub != null)
                lblHeaderSub.Text = string.IsNullOrWhiteSpace(_config.CompanySubtitle)
                    ? "FENDEVEL — Design & Developed By J. Sample | Helpdesk: 070 5550100"
                    : _config.CompanySubtitle.Trim() + "  |  FENDEVEL (Helpdesk: 070 5550100)";

            // The configured logo path is resolved by the store, and the logo counts only if that
            // file exists.
            string logoPath = _store.ResolvePath(_config.CompanyLogoPath);
            bool hasLogo = !string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath);

            if (picTopLogo != null)
            {
                SetPictureBoxSafe(picTopLogo, hasLogo ? logoPath : null);
                picTopLogo.Visible = hasLogo;
                // Labels shift right to make room for the logo when it is shown and move back when
                // it is hidden.
                if (lblHeaderTitle != null) lblHeaderTitle.Left = hasLogo ? 62 : 14;
                if (lblHeaderSub != null) lblHeaderSub.Left = hasLogo ? 62 : 14;
            }
            if (picAboutLogo != null)
            {
                SetPictureBoxSafe(picAboutLogo, hasLogo ? logoPath : null);
                picAboutLogo.Visible = hasLogo;
                // With the logo, 94 clears the 62-pixel box placed at x = 18, which ends at 80;
                // without it, the labels go back to 22.
                if (lblAboutBrandTitle != null) lblAboutBrandTitle.Left = hasLogo ? 94 : 22;
                if (lblAboutBrandSub != null) lblAboutBrandSub.Left = hasLogo ? 94 : 22;
            }
            if (lblAboutBrandTitle != null) lblAboutBrandTitle.Text = name.ToUpperInvariant();
            if (lblAboutBrandSub != null) lblAboutBrandSub.Text = dept + "  |  Installed Universal Edition by FENDEVEL";
            if (lblCfgAdminStatus != null)
            {
                // Only the presence of an admin password hash is reported, never the hash itself.
                string adminState = string.IsNullOrEmpty(_config.AdminPasswordHash) ? "Not Set" : "Protected";
                string licState; int licDays;
                // IsLicenseValid returns validity and fills the state and days remaining; the days
                // go into the ACTIVE line, and any invalid result shows the expired text.
                bool licValid = _config.IsLicenseValid(out licState, out licDays);
                string licInfo = licValid ? string.Format("ACTIVE ({0}d left, exp {1})", licDays, _config.LicenseExpiresAt) : "⚠\uFE0F EXPIRED (Email Locked)";
                lblCfgAdminStatus.Text = string.Format(
                    "Company : {0}\r\nLicense : {1}\r\nPrimary : {2}  |  Admin: {3}\r\nMachine : {4}",
                    name,
                    licInfo,
                    string.IsNullOrEmpty(_config.LicensePrimaryEmail) ? "Not Bound" : _config.LicensePrimaryEmail,
                    adminState,
                    _config.InstallationId);
            }
        }

        /// <summary>
        /// Replaces a PictureBox image without keeping the file locked. The old image is disposed
        /// first. The file is read fully into memory and then copied into a fresh Bitmap, because
        /// an image made with Image.FromStream needs its stream for as long as it lives. A null
        /// path or missing file just clears the box, and any read or decode error is swallowed,
        /// which also leaves the box empty.
        /// </summary>
        private static void SetPictureBoxSafe(PictureBox pb, string imagePath)
        {
            if (pb == null) return;
            Image old = pb.Image;
            pb.Image = null;
            if (old != null) old.Dispose();
            if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(imagePath);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image src = Image.FromStream(ms))
                    {
                        pb.Image = new Bitmap(src);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reapplies branding and then rewrites the About stats box from the current store, staff
        /// master and config.
        /// </summary>
        private void RefreshAboutTab()
        {
            ApplyCompanyBranding();
            if (lblAboutStats == null) return;

            int batchCount = _store.ListBatchFiles().Count;
            // Counts every file in the photos folder, whatever its type, and gives 0 when the
            // folder does not exist.
            int photoCount = Directory.Exists(_store.PhotosDir) ? Directory.GetFiles(_store.PhotosDir).Length : 0;
            string lockStatus = _config.AppLockEnabled ? "Enabled" : "Disabled";
            // Zero or negative minutes show as Off; for example 15 shows as "15 min".
            string idleStatus = _config.IdleLockMinutes > 0 ? (_config.IdleLockMinutes + " min") : "Off";

            lblAboutStats.Text = string.Format(
                "Installed Organization : {0} ({1})  |  Currency: {2}\r\nApplication Directory  : {3}\r\nStored Archive Data    : {4} Batch(es) | {5} Staff Profile(s) | {6} Photo(s)\r\nSecurity Status        : FENDEVEL Admin Lock: {7}  |  Operator Lock: {8}  |  Idle Lock: {9}",
                _config.GetDisplayCompanyName(),
                _config.GetDisplayDepartment(),
                _config.GetDisplayCurrency(),
                AppDomain.CurrentDomain.BaseDirectory,
                batchCount, _master.Count, photoCount,
                string.IsNullOrEmpty(_config.AdminPasswordHash) ? "Not Set" : "Active",
                lockStatus, idleStatus);
        }

        /// <summary>
        /// Startup sequence. Config and staff master must load first, because every refresh call
        /// below reads them.
        /// </summary>
        private void LoadInitialState()
        {
            _config = _store.LoadConfig();
            _master = _store.LoadStaffMaster();
            string legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staff_contacts.csv");
            // The legacy CSV is imported only when the master is empty, so an existing master is
            // never replaced from the CSV. Any import error is ignored and startup goes on with
            // the empty master.
            if (_master.Count == 0 && File.Exists(legacy))
            {
                try { Dictionary<string, StaffContact> imp = PayslipEngine.LoadContacts(legacy); _store.MergeContactsIntoMaster(_master, imp, false); _store.SaveStaffMaster(_master); }
                catch { }
            }
            // The config is saved only when seeding reports that it changed something.
            if (JsonStore.EnsureBranchesSeededFromMaster(_config, _master)) _store.SaveConfig(_config);
            PopulateSettingsUi();
            RefreshConnectionBadge();
            RefreshBatchDropdown(null);
            PopulateStaffBranchDropdown();
            RefreshStaffGrid();
            RefreshUndoButtonState();
            RefreshAboutTab();
        }

        /// <summary>
        /// Copies stored settings into the settings controls, normalizing sender accounts first so
        /// the grid refresh sees a consistent list.
        /// </summary>
        private void PopulateSettingsUi()
        {
            JsonStore.NormalizeSenderAccounts(_config);
            // Index 1 stands for RoundRobin in any letter case; every other stored value shows as
            // index 0, which SaveMultiAccountOptions writes back as Sequential.
            if (cmbMultiMode != null) cmbMultiMode.SelectedIndex = string.Equals(_config.MultiAccountMode, "RoundRobin", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // A negative stored delay is shown as the 300 ms default rather than as written.
            if (txtCfgDelay != null) txtCfgDelay.Text = (_config.SendDelayMs >= 0 ? _config.SendDelayMs : 300).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (chkCfgLockEnabled != null) chkCfgLockEnabled.Checked = _config.AppLockEnabled;
            if (cmbIdleLock != null)
            {
                int timeout = _config.IdleLockMinutes;
                // Stored minutes are rounded down to the nearest step; for example 12 selects
                // index 2 (the 10 threshold), and 0 or a negative value selects index 0.
                if (timeout >= 30) cmbIdleLock.SelectedIndex = 4;
                else if (timeout >= 15) cmbIdleLock.SelectedIndex = 3;
                else if (timeout >= 10) cmbIdleLock.SelectedIndex = 2;
                else if (timeout >= 5) cmbIdleLock.SelectedIndex = 1;
                else cmbIdleLock.SelectedIndex = 0;
            }
            RefreshAccountsGrid();
            ApplyCompanyBranding();
        }

        /// <summary>
        /// Polled check that locks the app after the configured idle time. It does nothing unless
        /// idle lock is on, the operator lock is enabled with a password set, the form is visible
        /// and no lock is already running. It also waits while the email worker is busy, so a send
        /// run is not interrupted.
        /// </summary>
        private void CheckIdleAutoLock()
        {
            if (_config == null || _config.IdleLockMinutes <= 0) return;
            if (!_config.AppLockEnabled || string.IsNullOrEmpty(_config.AppPasswordHash)) return;
            if (!this.Visible || _isLocking) return;
            if (_emailWorker != null && _emailWorker.IsBusy) return;

            // Minutes are compared to seconds, so for example 5 minutes locks at 300 or more idle
            // seconds.
            if (Program.GetIdleSeconds() >= _config.IdleLockMinutes * 60) LockSystemNow();
        }

        /// <summary>
        /// Rebuilds the accounts grid with one row per SenderAccounts entry, in list order, and
        /// writes the capacity summary. Layout is suspended for the rebuild and always resumed in
        /// finally, even if a row throws.
        /// </summary>
        private void RefreshAccountsGrid()
        {
            if (gridAccounts == null) return;
            JsonStore.NormalizeSenderAccounts(_config);
            gridAccounts.SuspendLayout();
            try
            {
                gridAccounts.Rows.Clear();
                int activeCount = 0, verifiedCount = 0, totalCapacity = 0;
                bool anyUnlimited = false;
                foreach (SenderAccountConfig acc in _config.SenderAccounts)
                {
                    // Outlook accounts send through the desktop client and need no stored
                    // password; every other provider needs a secret that decrypts to a non-empty
                    // string.
                    bool hasPw = acc.EmailProvider == "Outlook" || !string.IsNullOrEmpty(JsonStore.UnprotectSecret(acc.EncryptedPassword));
                    string limitStr = acc.DailyLimit <= 0 ? "Unlimited" : acc.DailyLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string sentStr = acc.SentTodayCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string statusStr;
                    // Status is chosen in order: disabled, missing password, verified with its
                    // timestamp, last test message, then untested.
                    if (!acc.Enabled) statusStr = "Disabled";
                    else if (acc.EmailProvider != "Outlook" && string.IsNullOrEmpty(JsonStore.UnprotectSecret(acc.EncryptedPassword))) statusStr = "Needs App Password";
                    else if (acc.LastConnectionVerified) statusStr = "OK (" + acc.LastVerifiedAt + ")";
                    else if (!string.IsNullOrWhiteSpace(acc.LastTestMessage)) statusStr = acc.LastTestMessage;
                    else statusStr = "Untested";

                    int rowIdx = gridAccounts.Rows.Add(acc.Enabled ? "Yes" : "No", acc.Label, acc.EmailProvider, acc.EmailProvider == "Outlook" ? "(Outlook Desktop)" : acc.SenderEmail, limitStr, sentStr, statusStr);
                    DataGridViewRow row = gridAccounts.Rows[rowIdx];
                    if (!acc.Enabled) row.DefaultCellStyle.BackColor = Color.FromArgb(243, 244, 246);
                    else if (!hasPw) row.DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                    else if (acc.LastConnectionVerified) row.DefaultCellStyle.BackColor = Color.FromArgb(220, 252, 231);

                    // Only enabled accounts with a password count. Remaining capacity is each
                    // limit minus today's sends, floored at 0; for example limits 500/120 sent and
                    // 500/600 sent give 380 + 0 = 380. A limit of 0 or less means unlimited and
                    // overrides the total.
                    if (acc.Enabled && hasPw) { activeCount++; if (acc.LastConnectionVerified) verifiedCount++; if (acc.DailyLimit <= 0) anyUnlimited = true; else totalCapacity += Math.Max(0, acc.DailyLimit - acc.SentTodayCount); }
                }
                if (lblAccountsSummary != null)
                    lblAccountsSummary.Text = activeCount == 0 ? "No active sender account yet. Click '+ Add App ID' to add Gmail App ID #1 (500/day)." : string.Format("Active Accounts: {0} ({1} verified)  |  Remaining Capacity Today: {2}", activeCount, verifiedCount, anyUnlimited ? "Unlimited" : (totalCapacity + " email(s)"));
            }
            finally { gridAccounts.ResumeLayout(); }
        }

        /// <summary>
        /// Returns null when nothing is selected or when the row index falls outside the account
        /// list.
        /// </summary>
        private SenderAccountConfig GetSelectedSenderAccount()
        {
            if (gridAccounts == null || gridAccounts.SelectedRows.Count == 0) return null;
            int idx = gridAccounts.SelectedRows[0].Index;
            return (idx >= 0 && idx < _config.SenderAccounts.Count) ? _config.SenderAccounts[idx] : null;
        }

        /// <summary>
        /// Opens the edit dialog for a new account or the selected one. A new account is added to
        /// the list only after the dialog returns OK, so cancelling leaves the list and file
        /// unchanged.
        /// </summary>
        private void AddOrEditSenderAccount(bool isNew)
        {
            SenderAccountConfig target = isNew ? new SenderAccountConfig() : GetSelectedSenderAccount();
            if (target == null) { MessageBox.Show("Select an App ID / Account row first, or click '+ Add App ID'.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A default label counts from the current list size; with two accounts a new one is
            // "Gmail #3".
            if (isNew) { target.Label = "Gmail #" + (_config.SenderAccounts.Count + 1); target.SenderDisplayName = _config.GetDisplaySenderName(); }
            using (SenderAccountEditDialog dlg = new SenderAccountEditDialog(target, isNew))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (isNew) _config.SenderAccounts.Add(target);
                _store.SaveConfig(_config);
                RefreshAccountsGrid();
                RefreshConnectionBadge(); if (lblCfgStatus != null) { lblCfgStatus.ForeColor = Color.FromArgb(22, 101, 52); lblCfgStatus.Text = "Saved sender account: " + (target.EmailProvider == "Outlook" ? "Outlook Desktop" : target.SenderEmail); }
            }
        }

        /// <summary>
        /// Runs the interactive test on the selected account with a result popup.
        /// </summary>
        private void TestSelectedSenderAccount()
        {
            SenderAccountConfig acc = GetSelectedSenderAccount();
            if (acc == null) { MessageBox.Show("Select an App ID / Account row first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            TestSingleAccountInteractive(acc, true);
        }

        /// <summary>
        /// Tests one account's connection and records the outcome on the account: verified flag,
        /// timestamp and message on success, or the exception text on failure. Either way the
        /// config is saved and the grid and badge are redrawn. It returns whether the test passed,
        /// and shows a popup only when asked.
        /// </summary>
        private bool TestSingleAccountInteractive(SenderAccountConfig acc, bool showPopup)
        {
            string pw = JsonStore.UnprotectSecret(acc.EncryptedPassword);
            try
            {
                Cursor = Cursors.WaitCursor;
                if (lblCfgStatus != null) { lblCfgStatus.ForeColor = Color.FromArgb(55, 65, 81); lblCfgStatus.Text = "Testing " + acc.Label + " (" + acc.SenderEmail + ")..."; }
                // Lets the status label repaint before the blocking connection test starts.
                Application.DoEvents();
                // Any exception thrown here counts as a failed test; the returned message is shown
                // only on success.
                string msg = PayslipEngine.TestEmailConnection(acc, pw);
                acc.LastConnectionVerified = true; acc.LastVerifiedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); acc.LastTestMessage = "Verified OK";
                _store.SaveConfig(_config); RefreshAccountsGrid(); RefreshConnectionBadge(); if (lblCfgStatus != null) { lblCfgStatus.ForeColor = Color.FromArgb(22, 101, 52); lblCfgStatus.Text = acc.Label + ": " + msg; }
                if (showPopup) MessageBox.Show(acc.Label + "\n" + msg, "Connection Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                acc.LastConnectionVerified = false; acc.LastTestMessage = "Failed: " + ex.Message;
                _store.SaveConfig(_config); RefreshAccountsGrid(); RefreshConnectionBadge(); if (lblCfgStatus != null) { lblCfgStatus.ForeColor = Color.FromArgb(185, 28, 28); lblCfgStatus.Text = acc.Label + " failed: " + ex.Message; }
                if (showPopup) MessageBox.Show(acc.Label + " failed:\n" + ex.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Tests every account from GetEffectiveSenderAccounts(true), one after another without
        /// popups, and then shows one summary. Failed lines use the LastTestMessage that the
        /// failing test just stored.
        /// </summary>
        private void TestAllEnabledSenderAccounts()
        {
            List<SenderAccountConfig> actives = _config.GetEffectiveSenderAccounts(true);
            if (actives.Count == 0) { MessageBox.Show("No enabled sender accounts configured. Click '+ Add App ID' first.", "No Accounts", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            int ok = 0, failed = 0; System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (SenderAccountConfig acc in actives) { bool success = TestSingleAccountInteractive(acc, false); if (success) ok++; else failed++; sb.AppendFormat("{0} ({1}): {2}\r\n", acc.Label, acc.EmailProvider == "Outlook" ? "Outlook" : acc.SenderEmail, success ? "OK - Connected" : "FAILED - " + acc.LastTestMessage); }
            MessageBox.Show(string.Format("Connection check complete ({0} OK, {1} Failed):\r\n\r\n{2}", ok, failed, sb.ToString()), "Multi-Account Connection Test", MessageBoxButtons.OK, failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Swaps the selected account with the one above it, saves, and keeps the moved row
        /// selected. The first row or an index outside the list is ignored.
        /// </summary>
        private void MoveSelectedSenderAccountUp()
        {
            if (gridAccounts == null || gridAccounts.SelectedRows.Count == 0) return;
            int idx = gridAccounts.SelectedRows[0].Index;
            if (idx <= 0 || idx >= _config.SenderAccounts.Count) return;
            SenderAccountConfig tmp = _config.SenderAccounts[idx]; _config.SenderAccounts[idx] = _config.SenderAccounts[idx - 1]; _config.SenderAccounts[idx - 1] = tmp;
            // The grid is rebuilt in list order, so the moved account now sits at row idx - 1.
            _store.SaveConfig(_config); RefreshAccountsGrid(); if (idx - 1 < gridAccounts.Rows.Count) { gridAccounts.ClearSelection(); gridAccounts.Rows[idx - 1].Selected = true; }
        }

        /// <summary>
        /// Sets every account's sent-today count to 0 and stamps today's date, whether or not the
        /// account is enabled.
        /// </summary>
        private void ResetDailyAccountCounters()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (SenderAccountConfig acc in _config.SenderAccounts) { acc.SentTodayCount = 0; acc.SentTodayDate = today; }
            _store.SaveConfig(_config); RefreshAccountsGrid(); RefreshConnectionBadge();
        }

        /// <summary>
        /// Asks for confirmation and then removes the selected account from the list.
        /// </summary>
        private void DeleteSelectedSenderAccount()
        {
            SenderAccountConfig acc = GetSelectedSenderAccount();
            if (acc == null) return;
            if (MessageBox.Show("Remove sender account '" + acc.Label + "' (" + acc.SenderEmail + ")?", "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _config.SenderAccounts.Remove(acc); _store.SaveConfig(_config); RefreshAccountsGrid(); RefreshConnectionBadge();
        }

        /// <summary>
        /// Saves the send delay and multi-account mode from the settings controls.
        /// </summary>
        private void SaveMultiAccountOptions()
        {
            int delay = 300;
            // TryParse sets delay to 0 when it fails, so the 300 default is put back; valid
            // negative numbers are then raised to 0.
            if (txtCfgDelay != null && !int.TryParse(txtCfgDelay.Text.Trim(), out delay)) delay = 300;
            _config.SendDelayMs = Math.Max(0, delay);
            if (cmbMultiMode != null) _config.MultiAccountMode = cmbMultiMode.SelectedIndex == 1 ? "RoundRobin" : "Sequential";
            _store.SaveConfig(_config); RefreshConnectionBadge(); if (lblCfgStatus != null) { lblCfgStatus.ForeColor = Color.FromArgb(22, 101, 52); lblCfgStatus.Text = string.Format("Saved: Mode = {0}, Delay = {1} ms.", _config.MultiAccountMode, _config.SendDelayMs); }
        }

        /// <summary>
        /// Sets the header badge to one of three states: no ready account, all ready accounts
        /// verified, or some not yet verified. It returns right after setting the first two states.
        /// </summary>
        private void RefreshConnectionBadge()
        {
            JsonStore.NormalizeSenderAccounts(_config);
            List<SenderAccountConfig> actives = _config.GetEffectiveSenderAccounts(true);
            int readyCount = 0, verifiedCount = 0, totalCapacity = 0; bool anyUnlimited = false;
            SenderAccountConfig firstReady = null;
            foreach (SenderAccountConfig acc in actives)
            {
                // Unlike the grid, the badge also needs a non-blank sender address before a
                // non-Outlook account counts as ready.
                bool isReady = acc.EmailProvider == "Outlook" || (!string.IsNullOrWhiteSpace(acc.SenderEmail) && !string.IsNullOrEmpty(JsonStore.UnprotectSecret(acc.EncryptedPassword)));
                if (isReady) { if (firstReady == null) firstReady = acc; readyCount++; if (acc.LastConnectionVerified) verifiedCount++; if (acc.DailyLimit <= 0) anyUnlimited = true; else totalCapacity += Math.Max(0, acc.DailyLimit - acc.SentTodayCount); }
            }
            if (readyCount == 0) { lblConnBadge.Text = "No Email App ID Configured -> Open Tab 4"; lblConnBadge.ForeColor = Color.FromArgb(254, 202, 202); return; }
            // With one ready account the badge names it and shows its remaining capacity; with
            // several it shows the count and the combined capacity, or Unlimited if any limit is 0
            // or less.
            if (verifiedCount == readyCount) { lblConnBadge.Text = readyCount == 1 ? string.Format("Connected: {0} ({1})", firstReady.EmailProvider == "Outlook" ? "Outlook" : firstReady.SenderEmail, anyUnlimited ? "Unlimited" : (totalCapacity + "/day left")) : string.Format("{0} App IDs Connected ({1} today left)", readyCount, anyUnlimited ? "Unlimited" : totalCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture)); lblConnBadge.ForeColor = Color.FromArgb(187, 247, 208); return; }
            lblConnBadge.Text = string.Format("{0} Account(s) Saved ({1} Verified — Test in Tab 4)", readyCount, verifiedCount); lblConnBadge.ForeColor = Color.FromArgb(254, 240, 138);
        }

        /// <summary>
        /// Enables Undo only while the store holds a pending undo snapshot, and Delete Batch only
        /// while a batch is loaded.
        /// </summary>
        private void RefreshUndoButtonState()
        {
            if (btnUndoUpload == null) return;
            btnUndoUpload.Enabled = _store.GetPendingUndoSnapshot() != null;
            btnDeleteBatch.Enabled = _currentBatch != null;
        }
    }
}
