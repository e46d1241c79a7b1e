/*
 * Builds the Settings tab's controls inside one scrolling white panel, arranged as four group
 * boxes: sender accounts, a Google help section, operator lock and backup, and admin and
 * licensing. Most buttons only forward to handler methods such as AddOrEditSenderAccount or
 * ExportBackupWithOptionsAction. A few handlers work inline: the lock checkbox, the idle-lock list
 * and the three license actions change the shared _config and then persist it through
 * _store.SaveConfig. The method creates and stores controls in form fields such as gridAccounts,
 * cmbMultiMode, txtCfgDelay and cmbIdleLock but puts no values in them, so any code that fills
 * those fields must run after this method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Adds every control to the given page through a single wrap panel. Each call creates new
        /// controls and reassigns the shared fields, so those fields always refer to the controls
        /// from the latest call.
        /// </summary>
        private void BuildSettingsTab(TabPage page)
        {
            // AutoScroll is needed because the groups reach beyond a typical page size. The admin
            // group's right edge is at 780 + 445 = 1225 px and its bottom at 290 + 340 = 630 px,
            // so a smaller page shows scrollbars instead of cutting the groups off.
            Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Color.White, AutoScroll = true };
            page.Controls.Add(wrap);

            // The accounts group covers x 16 to 784 and y 14 to 412 of the panel. The help group
            // starts at y 422, 10 px below it. Child controls use coordinates relative to this
            // group box, not to the panel.
            GroupBox grpAccounts = new GroupBox
            {
                Text = "Multiple Gmail App IDs / SMTP Accounts (500/day Default — Auto-Switch for >500 Staff)",
                Location = new Point(16, 14),
                Width = 768,
                Height = 398,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            wrap.Controls.Add(grpAccounts);

            // A single Font object is shared by many controls below so that each control doesn't
            // need its own instance.
            Font small = new Font("Segoe UI", 9f);

            // The grid is read-only and blocks adding or deleting rows, so every change to an
            // account goes through the buttons and dialogs below. FullRowSelect with MultiSelect
            // off leaves at most one selected row, which the Edit, Test, Move Up and Remove
            // handlers can treat as the current account.
            gridAccounts = new DataGridView
            {
                Location = new Point(14, 26), Width = 740, Height = 200,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White, Font = small
            };
            // The seven columns share the width by FillWeight. The weights total 34 + 68 + 58 +
            // 135 + 56 + 58 + 115 = 524, so the sender column gets 135/524, about a quarter of the
            // width. No Name or DataPropertyName is set, so code that fills rows has to address
            // cells by position in this order.
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "On",
                    FillWeight = 34
                });
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Label",
                    FillWeight = 68
                });
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Provider",
                    FillWeight = 58
                });
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Sender Email / Account",
                    FillWeight = 135
                });
            // The two count columns are right-aligned so that the numbers line up by digit.
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Limit/Day",
                    FillWeight = 56,
                    DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
                });
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Sent Today",
                    FillWeight = 58,
                    DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
                });
            gridAccounts.Columns.Add(
                new DataGridViewTextBoxColumn
                {
                    HeaderText = "Connection Status",
                    FillWeight = 115
                });
            // The handler ignores the event arguments and calls the same edit path as the Edit
            // button, with false meaning edit rather than add.
            gridAccounts.CellDoubleClick += delegate { AddOrEditSenderAccount(false); };
            grpAccounts.Controls.Add(gridAccounts);

            // The button row sits at y 234, 8 px below the grid's bottom edge (26 + 200 = 226).
            // Add and Edit call the same method, told apart only by the boolean argument.
            Button btnAdd = new Button
            {
                Text = "+ Add App ID",
                Location = new Point(14, 234),
                Width = 116,
                Height = 32,
                BackColor = Color.FromArgb(22, 101, 52),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnAdd.Click += delegate { AddOrEditSenderAccount(true); };
            grpAccounts.Controls.Add(btnAdd);

            Button btnEdit = new Button
            {
                Text = "Edit",
                Location = new Point(136, 234),
                Width = 68,
                Height = 32,
                Font = small
            };
            btnEdit.Click += delegate { AddOrEditSenderAccount(false); };
            grpAccounts.Controls.Add(btnEdit);

            // Testing is split into a single-account action and an all-enabled action, each
            // handled by its own method.
            Button btnTestOne = new Button
            {
                Text = "Test Selected",
                Location = new Point(210, 234),
                Width = 108,
                Height = 32,
                BackColor = Color.FromArgb(15, 76, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnTestOne.Click += delegate { TestSelectedSenderAccount(); };
            grpAccounts.Controls.Add(btnTestOne);

            Button btnTestAll = new Button
            {
                Text = "Test ALL Enabled",
                Location = new Point(324, 234),
                Width = 132,
                Height = 32,
                BackColor = Color.FromArgb(29, 78, 216),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnTestAll.Click += delegate { TestAllEnabledSenderAccounts(); };
            grpAccounts.Controls.Add(btnTestAll);

            // Move Up changes the position of the selected account in the list, and that work is
            // left to MoveSelectedSenderAccountUp.
            Button btnMove = new Button
            {
                Text = "Move Up",
                Location = new Point(462, 234),
                Width = 78,
                Height = 32,
                Font = small
            };
            btnMove.Click += delegate { MoveSelectedSenderAccountUp(); };
            grpAccounts.Controls.Add(btnMove);

            // Reset Today calls ResetDailyAccountCounters, which deals with the values shown in
            // the Sent Today column.
            Button btnResetDaily = new Button
            {
                Text = "Reset Today",
                Location = new Point(546, 234),
                Width = 104,
                Height = 32,
                Font = small
            };
            btnResetDaily.Click += delegate { ResetDailyAccountCounters(); };
            grpAccounts.Controls.Add(btnResetDaily);

            Button btnDelete = new Button
            {
                Text = "Remove",
                Location = new Point(656, 234),
                Width = 98,
                Height = 32,
                Font = small,
                ForeColor = Color.Firebrick
            };
            btnDelete.Click += delegate { DeleteSelectedSenderAccount(); };
            grpAccounts.Controls.Add(btnDelete);

            // The options row starts at y 278, below the button row, which ends at 234 + 32 = 266.
            Label lbl = new Label { Text = "Sending Mode:", Location = new Point(14, 282), Width = 102, Font = small };
            grpAccounts.Controls.Add(lbl);
            
            // DropDownList allows only the two listed entries: index 0 is auto-switch and index 1
            // is round-robin. The list has no change handler, so a new choice takes effect only
            // when Save Options is clicked.
            cmbMultiMode = new ComboBox
            {
                Location = new Point(118, 278),
                Width = 335,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = small
            };
            cmbMultiMode.Items.AddRange(new object[]
            {
                "Auto-Switch at Daily Limit (500/day -> Next App ID)",
                "Round-Robin (Spread Evenly Across App IDs)"
            });
            grpAccounts.Controls.Add(cmbMultiMode);

            Label lblDelay = new Label { Text = "Delay (ms):", Location = new Point(464, 282), Width = 76, Font = small };
            grpAccounts.Controls.Add(lblDelay);
            
            // The delay box accepts any text. Nothing is checked here, so reading the value as
            // milliseconds is up to SaveMultiAccountOptions.
            txtCfgDelay = new TextBox { Location = new Point(542, 278), Width = 72, Font = small };
            grpAccounts.Controls.Add(txtCfgDelay);

            Button btnSaveMultiCfg = new Button
            {
                Text = "Save Options",
                Location = new Point(624, 276),
                Width = 130,
                Height = 30,
                Font = small
            };
            // Save Options hands both the sending mode and the delay to a single method, so the
            // two are saved together.
            btnSaveMultiCfg.Click += delegate { SaveMultiAccountOptions(); };
            grpAccounts.Controls.Add(btnSaveMultiCfg);

            // The summary label and the status label start empty here and are filled by other
            // code. The status label is 44 px tall, so it can show two lines of text.
            lblAccountsSummary = new Label
            {
                Location = new Point(14, 318),
                Width = 740,
                Height = 22,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 76, 129)
            };
            grpAccounts.Controls.Add(lblAccountsSummary);

            lblCfgStatus = new Label
            {
                Location = new Point(14, 344),
                Width = 740,
                Height = 44,
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = Color.DimGray
            };
            grpAccounts.Controls.Add(lblCfgStatus);

            // In a GroupBox caption a single & marks a mnemonic, so && is needed to show one
            // literal ampersand.
            GroupBox grpHelp = new GroupBox
            {
                Text = "How Multiple Gmail App IDs Work (>500 Staff Auto-Switch) && Direct Google Links",
                Location = new Point(16, 422),
                Width = 768,
                Height = 178,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // The four help steps are separated by CRLF. The 104 px height leaves space for those
            // lines to wrap within the 736 px width.
            Label lblHelpKey = new Label
            {
                Location = new Point(16, 22),
                Width = 736,
                Height = 104,
                Font = small,
                Text = "1. Click the direct Google button below to create a 16-character 'App password' (2-Step Verification must be ON).\r\n" +
                       "2. Click '+ Add App ID' to add Gmail #1, Gmail #2, Gmail #3... (500 emails/day limit each by default).\r\n" +
                       "3. Click 'Test Selected' or 'Test ALL Enabled' to verify TLS 1.2 SMTP login on every single App ID.\r\n" +
                       "4. For >500 staff, Gmail #1 auto-switches cleanly at 500/day to Gmail #2 -> #3; Export Backup carries all App IDs to a new PC."
            };
            grpHelp.Controls.Add(lblHelpKey);

            Button btnGoogleApp = new Button
            {
                Text = "Open Google App Passwords Page (Get Gmail App ID) ->",
                Location = new Point(16, 134),
                Width = 376,
                Height = 32,
                BackColor = Color.FromArgb(15, 76, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Both help buttons pass a fixed Google account page address to
            // Program.OpenExternalUrl. Neither button reads any configuration.
            btnGoogleApp.Click += delegate { Program.OpenExternalUrl("https://myaccount.google.com/apppasswords"); };
            grpHelp.Controls.Add(btnGoogleApp);

            Button btnGoogle2FA = new Button
            {
                Text = "Open Google 2-Step Verification Setup ->",
                Location = new Point(402, 134),
                Width = 346,
                Height = 32,
                BackColor = Color.FromArgb(55, 65, 81),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnGoogle2FA.Click += delegate { Program.OpenExternalUrl("https://myaccount.google.com/signinoptions/two-step-verification"); };
            grpHelp.Controls.Add(btnGoogle2FA);

            wrap.Controls.Add(grpHelp);

            // The security group starts at x 800, to the right of the accounts group, which ends
            // at 16 + 768 = 784.
            GroupBox grpSecurity = new GroupBox
            {
                Text = "Operator Lock && Backup Export / Restore (New PC)",
                Location = new Point(800, 14),
                Width = 415,
                Height = 276,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            wrap.Controls.Add(grpSecurity);

            chkCfgLockEnabled = new CheckBox
            {
                Text = "Require Operator Password when opening app",
                Location = new Point(16, 28),
                Width = 382,
                Font = small
            };
            // The handler uses Click instead of CheckedChanged. With AutoCheck, Checked already
            // holds the new state when Click fires. Setting Checked from code, as in the cancel
            // branch below, does not raise Click, so the handler does not run again.
            chkCfgLockEnabled.Click += delegate
            {
                // The password dialog appears only when the lock is being turned on and no hash is
                // stored yet. If a hash already exists it is reused, and turning the lock off
                // leaves the hash in place.
                if (chkCfgLockEnabled.Checked && string.IsNullOrEmpty(_config.AppPasswordHash))
                {
                    using (SetupAppPasswordDialog dlg = new SetupAppPasswordDialog())
                    {
                        // If the dialog is cancelled, the checkbox is unchecked and the handler
                        // returns before AppLockEnabled changes or anything is saved.
                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            chkCfgLockEnabled.Checked = false;
                            return;
                        }
                        // The new password and hint are applied to _config in memory. They are
                        // written to disk only by the SaveConfig call below, together with the
                        // lock flag.
                        JsonStore.SetAppPassword(_config, dlg.Password, dlg.Hint);
                    }
                }
                // The lock flag and any new password are saved in one write. The About tab is then
                // refreshed, since it shows lock settings.
                _config.AppLockEnabled = chkCfgLockEnabled.Checked;
                _store.SaveConfig(_config);
                RefreshAboutTab();
            };
            grpSecurity.Controls.Add(chkCfgLockEnabled);

            Button btnChangePwSys = new Button
            {
                Text = "Change Operator Password",
                Location = new Point(16, 60),
                Width = 240,
                Height = 32,
                Font = small
            };
            // Changing the password and locking immediately are handled by ChangeSystemPassword
            // and LockSystemNow.
            btnChangePwSys.Click += delegate { ChangeSystemPassword(); };
            grpSecurity.Controls.Add(btnChangePwSys);

            Button btnLockNow = new Button
            {
                Text = "Lock Now",
                Location = new Point(264, 60),
                Width = 132,
                Height = 32,
                BackColor = Color.FromArgb(185, 28, 28),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = small
            };
            btnLockNow.Click += delegate { LockSystemNow(); };
            grpSecurity.Controls.Add(btnLockNow);

            Label lblDisasterRecoveryInfo = new Label
            {
                Location = new Point(16, 98),
                Width = 380,
                Height = 34,
                Font = new Font("Segoe UI", 8.3f),
                ForeColor = Color.FromArgb(75, 85, 99),
                Text = "Disaster Recovery: Export Backup (.zip) to USB/Cloud; Restore onto a NEW computer if this PC fails."
            };
            grpSecurity.Controls.Add(lblDisasterRecoveryInfo);

            Button btnExportBackup = new Button
            {
                Text = "Export Backup (.zip)...",
                Location = new Point(16, 138),
                Width = 186,
                Height = 38,
                BackColor = Color.FromArgb(22, 101, 52),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold)
            };
            // Export and import each go through a single action method. This tab only provides the
            // buttons.
            btnExportBackup.Click += delegate { ExportBackupWithOptionsAction(); };
            grpSecurity.Controls.Add(btnExportBackup);

            Button btnImportBackup = new Button
            {
                Text = "Import / Restore (.zip)...",
                Location = new Point(210, 138),
                Width = 186,
                Height = 38,
                BackColor = Color.FromArgb(180, 83, 9),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold)
            };
            btnImportBackup.Click += delegate { ImportRestoreBackupAction(); };
            grpSecurity.Controls.Add(btnImportBackup);

            Button btnOpenBackupFolder = new Button
            {
                Text = "Open backups\\ Folder",
                Location = new Point(16, 184),
                Width = 178,
                Height = 30,
                Font = small
            };
            // The backups folder path is built from the application's base directory, so it sits
            // next to the executable and not under the user's profile.
            btnOpenBackupFolder.Click += delegate { OpenFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backups")); };
            grpSecurity.Controls.Add(btnOpenBackupFolder);

            Label lblIdle = new Label { Text = "Idle Lock:", Location = new Point(202, 189), Width = 62, Font = small };
            grpSecurity.Controls.Add(lblIdle);
            
            // The five items must stay in the same order as the minutes array in the handler
            // below, because the handler maps by index.
            cmbIdleLock = new ComboBox
            {
                Location = new Point(266, 186),
                Width = 130,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = small
            };
            cmbIdleLock.Items.AddRange(new object[] { "Off", "5 minutes", "10 minutes", "15 minutes", "30 minutes" });
            // SelectedIndexChanged also fires when code sets the selection. The _config null check
            // skips the case where that happens before the configuration has loaded.
            cmbIdleLock.SelectedIndexChanged += delegate
            {
                if (_config == null) return;
                // Index maps to minutes through this parallel array. For example, "15 minutes" is
                // index 3, which gives mins[3] = 15. No selection (-1) or an index past the end
                // gives 0, meaning Off.
                int[] mins = new int[] { 0, 5, 10, 15, 30 };
                int idx = cmbIdleLock.SelectedIndex;
                int val = (idx >= 0 && idx < mins.Length) ? mins[idx] : 0;
                // The config is saved only when the value really changes. Setting the list to
                // match the loaded config therefore causes no extra write or About-tab refresh.
                if (_config.IdleLockMinutes != val)
                {
                    _config.IdleLockMinutes = val;
                    _store.SaveConfig(_config);
                    RefreshAboutTab();
                }
            };
            grpSecurity.Controls.Add(cmbIdleLock);

            // UseMnemonic is false so that the & in the text shows as written, unlike the group
            // captions, which need &&.
            Label lblDrInfo = new Label
            {
                Location = new Point(16, 222),
                Width = 380,
                Height = 44,
                Font = new Font("Segoe UI", 8.2f),
                ForeColor = Color.FromArgb(75, 85, 99),
                UseMnemonic = false,
                Text = "Saves & restores ALL JSON payslips (works without source .docx), staff profiles, photos, logo & settings (with optional New-PC passphrase)."
            };
            grpSecurity.Controls.Add(lblDrInfo);

            // The admin group sits directly under the security group, whose bottom edge is at 14 +
            // 276 = 290.
            GroupBox grpAdmin = new GroupBox
            {
                Text = "FENDEVEL Admin & Annual License (Free Community Edition)",
                Location = new Point(780, 290),
                Width = 445,
                Height = 340,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 76, 129)
            };
            wrap.Controls.Add(grpAdmin);

            // The admin status label starts empty and has mnemonics turned off, so any & in the
            // status text set elsewhere shows as written.
            lblCfgAdminStatus = new Label
            {
                Location = new Point(16, 24),
                Width = 412,
                Height = 72,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(31, 41, 55),
                UseMnemonic = false
            };
            grpAdmin.Controls.Add(lblCfgAdminStatus);

            Button btnSetupCompany = new Button
            {
                Text = "Company Branding",
                Location = new Point(16, 100),
                Width = 200,
                Height = 32,
                BackColor = Color.FromArgb(15, 76, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // Company branding setup and the admin password change each open through their own
            // action method.
            btnSetupCompany.Click += delegate { OpenFendevelAdminSetupAction(); };
            grpAdmin.Controls.Add(btnSetupCompany);

            Button btnChangeAdminPw = new Button
            {
                Text = "Admin Password",
                Location = new Point(226, 100),
                Width = 200,
                Height = 32,
                Font = small,
                ForeColor = Color.Black
            };
            btnChangeAdminPw.Click += delegate { ChangeFendevelAdminPasswordAction(); };
            grpAdmin.Controls.Add(btnChangeAdminPw);

            Button btnRenewLicense = new Button
            {
                Text = "Renew Free License (+1 Yr)",
                Location = new Point(16, 138),
                Width = 200,
                Height = 34,
                BackColor = Color.FromArgb(22, 101, 52),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // The renewal runs as a synchronous call on the UI thread, so the wait cursor is the
            // only sign of activity until it returns. The finally block puts the default cursor
            // back even if the call throws.
            btnRenewLicense.Click += delegate
            {
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    string resultMsg;
                    // Only on success is _config saved and the branding reapplied. On failure the
                    // returned message is shown and this handler saves nothing.
                    if (JsonStore.RenewOnlineLicense(_config, out resultMsg))
                    {
                        _store.SaveConfig(_config);
                        ApplyCompanyBranding();
                        MessageBox.Show(resultMsg, "License Renewed (Free +1 Year)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("License renewal failed:\n" + resultMsg, "Renewal Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            };
            grpAdmin.Controls.Add(btnRenewLicense);

            Button btnSyncLicense = new Button
            {
                Text = "Sync License Online",
                Location = new Point(226, 138),
                Width = 200,
                Height = 34,
                BackColor = Color.FromArgb(15, 76, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // Sync follows the same pattern as renewal: wait cursor, save and reapply branding
            // only on success, and always restore the cursor.
            btnSyncLicense.Click += delegate
            {
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    string resultMsg;
                    if (JsonStore.SyncOnlineLicense(_config, out resultMsg))
                    {
                        _store.SaveConfig(_config);
                        ApplyCompanyBranding();
                        MessageBox.Show(resultMsg, "License Synchronized", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("License sync failed:\n" + resultMsg, "Sync Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            };
            grpAdmin.Controls.Add(btnSyncLicense);

            Button btnManualKey = new Button
            {
                Text = "Enter Manual Key...",
                Location = new Point(16, 178),
                Width = 200,
                Height = 32,
                Font = small,
                ForeColor = Color.Black
            };
            // The prompt is filled in with the current key, or an empty string if there is none.
            // Cancelling leaves everything unchanged. The entered key is trimmed before it is
            // applied. On success _config is saved and branding reapplied, and on failure a
            // stop-icon message is shown. Unlike renew and sync, this handler does not change the
            // cursor or use try/finally.
            btnManualKey.Click += delegate { using (InputPromptDialog dlg = new InputPromptDialog("Enter FENDEVEL License Key", "Paste your official 1-Year Free License Key:\n(Format: FENDEVEL-P-xxxx-xxxx-xxxx)", _config.LicenseKey ?? "")) { if (dlg.ShowDialog(this) != DialogResult.OK) return; string key = dlg.Value.Trim(); string msg; if (JsonStore.ApplyManualLicenseKey(_config, key, out msg)) { _store.SaveConfig(_config); ApplyCompanyBranding(); MessageBox.Show(msg, "License Applied", MessageBoxButtons.OK, MessageBoxIcon.Information); } else { MessageBox.Show("Failed to apply license key:\n" + msg, "Invalid Key", MessageBoxButtons.OK, MessageBoxIcon.Stop); } } };
            grpAdmin.Controls.Add(btnManualKey);

            Button btnExportFreeware = new Button
            {
                Text = "Export Installer (.zip)",
                Location = new Point(226, 178),
                Width = 200,
                Height = 32,
                BackColor = Color.FromArgb(30, 64, 175),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // Building the installer archive is left entirely to ExportFreewareCopyAction.
            btnExportFreeware.Click += delegate { ExportFreewareCopyAction(); };
            grpAdmin.Controls.Add(btnExportFreeware);

            // The text is fixed and shown as written with mnemonics off. It is 110 px tall, enough
            // for four lines, some of them wrapped.
            Label lblFreewareInfo = new Label
            {
                Location = new Point(16, 218),
                Width = 412,
                Height = 110,
                Font = new Font("Segoe UI", 8.3f),
                ForeColor = Color.FromArgb(75, 85, 99),
                UseMnemonic = false,
                Text = "FENDEVEL Universal Payroll: Free Annual License managed via licensing.example.\r\n" +
                       "• If license expires, ONLY Email Sending pauses until renewed for free.\r\n" +
                       "• Payslip viewing, uploading, variance audits & PDF certificates remain 100% active.\r\n" +
                       "Helpdesk: 000 0000000 | Designed & Developed by J. Doe."
            };
            grpAdmin.Controls.Add(lblFreewareInfo);
        }
    }
}
