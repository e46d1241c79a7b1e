/*
 * Builds the program's start-up and setup windows. These are a splash screen that reports progress
 * while the caller works, the company and admin setup form, the operator-password prompts, the
 * branch editors and a donation notice. Dialogs that change settings edit the AppConfig they are
 * given and write it through JsonStore.SaveConfig. The setup form holds every write until Save
 * passes its checks; the branch dialogs save on each action. Images are always loaded through
 * SplashForm.LoadImageFile, so a logo file is never held open. Password dialogs either check the
 * text through JsonStore or return it in properties for the caller to store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    /// <summary>
    /// Borderless start-up window: company name and logo, the maker's logo, a status line and a
    /// progress bar. The store may be null (--smoke-gui); then no company logo is looked for.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// Set once in the constructor and changed only by UpdateStatus.
        /// </summary>
        private readonly Label lblStatus;
        private readonly ProgressBar progress;

        public SplashForm(JsonStore store, AppConfig config)
        {
            // A null config becomes a default AppConfig, so the display-name getters below always
            // have an object to read.
            AppConfig cfg = config ?? new AppConfig();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            // The labels in the bar are sized from this width: each is 560 minus its left edge,
            // which leaves room inside the 580 px window.
            Width = 580; Height = 300;
            Font = new Font("Segoe UI", 9.5f);
            // The 1 px padding over a dark back colour draws the window's border.
            BackColor = Color.FromArgb(15, 76, 129);
            Padding = new Padding(1);

            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(body);

            Panel bar = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(15, 76, 129) };
            body.Controls.Add(bar);

            // With no store the path is empty, so LoadImageFile returns null at its blank-path
            // check and the layout uses the no-logo position.
            string logoPath = store != null ? store.ResolvePath(cfg.CompanyLogoPath) : "";
            Bitmap companyLogo = LoadImageFile(logoPath);
            // The name moves right only when there is a company logo to show beside it.
            int textLeft = companyLogo != null ? 96 : 22;
            if (companyLogo != null)
            {
                // The 64 px box at top 16 ends at 80, inside the 96 px bar.
                bar.Controls.Add(new PictureBox { Location = new Point(18, 16), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Image = companyLogo });
            }
            // UseMnemonic is false so an "&" in the company name appears as itself. Width example:
            // with a logo the text starts at 96 and the label is 464 wide; without one it starts
            // at 22 and is 538 wide.
            bar.Controls.Add(new Label { Text = cfg.GetDisplayCompanyName().ToUpperInvariant(), Location = new Point(textLeft, 18), Size = new Size(560 - textLeft, 30), Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.White, UseMnemonic = false });
            bar.Controls.Add(new Label { Text = cfg.GetDisplayDepartment() + "  |  Payslip Email & Staff Archive System", Location = new Point(textLeft, 54), Size = new Size(560 - textLeft, 22), ForeColor = Color.FromArgb(219, 234, 254), UseMnemonic = false });

            // The box keeps its yellow back colour even when no image is assigned.
            PictureBox picMaker = new PictureBox { Location = new Point(22, 112), Size = new Size(210, 64), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(255, 255, 0) };
            // The maker's logo may be missing; the box then shows only its colour.
            Bitmap maker = Program.LoadFendevelLogoBitmap();
            if (maker != null) picMaker.Image = maker;
            // Placed to the right of the logo box: 22 + 210 plus a 16 px gap gives 248.
            Label lblMaker = new Label { Text = "FENDEVEL Universal Payslip & Staff System\r\nDesign and Developed By : J. Sample\r\nHelpdesk : 070 5550100", Location = new Point(248, 112), Size = new Size(310, 64), ForeColor = Color.FromArgb(31, 41, 55), UseMnemonic = false };

            // The status texts contain "&", shown as it is rather than as a mnemonic.
            lblStatus = new Label { Text = "Starting...", Location = new Point(22, 196), Size = new Size(534, 22), ForeColor = Color.DimGray, UseMnemonic = false };
            // The 0 to 100 range is the range UpdateStatus clamps to.
            progress = new ProgressBar { Location = new Point(22, 224), Size = new Size(534, 18), Minimum = 0, Maximum = 100 };
            // These controls go into the white body under the bar, which is docked to the top and
            // covers the first 96 px.
            body.Controls.AddRange(new Control[] { picMaker, lblMaker, lblStatus, progress });
        }

        /// <summary>
        /// Shows the step and its percentage (clamped to 0-100) and repaints at once, because the
        /// caller blocks the UI thread between steps.
        /// </summary>
        public void UpdateStatus(string text, int percent)
        {
            lblStatus.Text = text ?? "";
            // A ProgressBar throws when Value is outside its range, so the percentage is clamped
            // first. For example, 130 becomes 100 and -5 becomes 0.
            progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, percent));
            Refresh();
            // DoEvents handles queued window messages so the splash stays responsive. Those
            // messages can also run other event handlers before this method returns.
            Application.DoEvents();
        }

        /// <summary>
        /// A copy of the image file in memory, so the file stays unlocked; null when the path is
        /// blank, missing or not an image.
        /// </summary>
        internal static Bitmap LoadImageFile(string path)
        {
            // A blank, missing or non-existent path returns null without any file access.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // The bytes are read and the file is closed before decoding. An Image made from a
                // stream depends on that stream, so the result is copied into a new Bitmap and
                // both the stream and the temporary Image are disposed.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch
            {
                // Any failure, such as an unreadable file, denied access or data that is not an
                // image, returns null. Callers treat null as "no logo".
                return null;
            }
        }
    }

    /// <summary>
    /// Company branding and the FENDEVEL Admin password. On first-time setup it also collects the
    /// licence contact, tries the online registration (a refusal is reported and setup still
    /// completes) and offers a restore from a backup for a new PC. Nothing is written until Save
    /// passes its checks; then the config is changed in place and saved to the store.
    /// </summary>
    internal sealed class CompanyAdminSetupDialog : Form
    {
        /// <summary>
        /// Must not be null: the constructor calls ResolvePath on it, and Save stores the logo
        /// through it.
        /// </summary>
        private readonly JsonStore _store;
        private readonly bool _firstTime;
        /// <summary>
        /// Not readonly because RestoreFromBackup replaces it with the config loaded from the
        /// store.
        /// </summary>
        private AppConfig _cfg;
        /// <summary>
        /// These text boxes are always created. The licence boxes on the next lines exist only on
        /// first-time setup and stay null otherwise.
        /// </summary>
        private readonly TextBox txtCompany, txtDept, txtSubtitle, txtCurrency, txtFooter;
        private readonly TextBox txtPass, txtConfirm, txtHint;
        private readonly TextBox txtAdminName, txtEmail, txtPhone, txtAddress;
        private readonly PictureBox picLogo;
        /// <summary>
        /// Source path of a newly chosen logo. It is copied into the store only when Save succeeds,
        /// and it is never set at the same time as _removeLogo.
        /// </summary>
        private string _pendingLogo;
        private bool _removeLogo;

        /// <summary>
        /// config must not be null: its AdminPasswordHash is read straight away.
        /// </summary>
        public CompanyAdminSetupDialog(JsonStore store, AppConfig config, bool firstTime)
        {
            _store = store;
            _cfg = config;
            _firstTime = firstTime;
            // Used only to pick the caption of the password group.
            bool hasAdmin = !string.IsNullOrEmpty(config.AdminPasswordHash);
            Text = firstTime ? "FENDEVEL First-Time Setup" : "FENDEVEL Company Branding & Admin";
            Width = 640;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            // First-time setup has no owner window, so it is centred on the screen.
            StartPosition = firstTime ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            // The doubled "&&" makes the label show a single "&" instead of underlining the next
            // letter.
            Label lblTitle = new Label { Text = firstTime ? "Welcome - Set Up Your Organization" : "Company Branding && FENDEVEL Admin", Location = new Point(16, 12), Size = new Size(592, 26), Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            Label lblInfo = new Label { Text = firstTime ? "These details brand the payslip emails, reports and certificates. Moving from another PC? Use 'Restore from Backup' instead." : "Changes show at once in the header, Settings and About, and in payslips formatted from now on.", Location = new Point(16, 40), Size = new Size(592, 36), ForeColor = Color.DimGray };
            Controls.AddRange(new Control[] { lblTitle, lblInfo });

            GroupBox grpOrg = new GroupBox { Text = "Organization", Location = new Point(16, 80), Size = new Size(592, 272), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            Font normal = new Font("Segoe UI", 9.5f);
            // AddField rows are 32 px apart: 26, 58, 90, 122 and 154 within the group.
            txtCompany = AddField(grpOrg, "Company Name *:", 26, config.CompanyName, normal);
            txtDept = AddField(grpOrg, "Department:", 58, config.DepartmentName, normal);
            txtSubtitle = AddField(grpOrg, "Header Subtitle:", 90, config.CompanySubtitle, normal);
            // The box shows GetDisplayCurrency rather than the raw symbol, so Save writes that
            // displayed value back even when it is not edited.
            txtCurrency = AddField(grpOrg, "Currency Symbol:", 122, config.GetDisplayCurrency(), normal);
            txtCurrency.Width = 100;
            txtFooter = AddField(grpOrg, "Email Footer Note:", 154, config.EmailFooterNote, normal);
            // The multi-line footer is 40 px tall and ends at 194, just above the logo row at 202.
            txtFooter.Multiline = true; txtFooter.Height = 40;

            grpOrg.Controls.Add(new Label { Text = "Company Logo:", Location = new Point(14, 206), Size = new Size(130, 22), Font = normal });
            picLogo = new PictureBox { Location = new Point(150, 202), Size = new Size(60, 60), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            // Shows the currently stored logo, or an empty box when there is none or it cannot be
            // read.
            picLogo.Image = SplashForm.LoadImageFile(store.ResolvePath(config.CompanyLogoPath));
            Button btnLogo = new Button { Text = "Choose Logo...", Location = new Point(222, 204), Size = new Size(120, 28), Font = normal };
            // Choosing a file only updates the preview and _pendingLogo. The file is copied into
            // the store later, in SaveSetup.
            btnLogo.Click += delegate
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    // The image is checked before it is accepted, so an unreadable file keeps both
                    // the earlier choice and the preview.
                    Bitmap img = SplashForm.LoadImageFile(ofd.FileName);
                    if (img == null) { MessageBox.Show("The selected file could not be read as an image.", "Logo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // Choosing a logo cancels a pending removal, and the other way round.
                    _pendingLogo = ofd.FileName; _removeLogo = false;
                    SetLogoPreview(img);
                }
            };
            Button btnNoLogo = new Button { Text = "Remove Logo", Location = new Point(348, 204), Size = new Size(110, 28), Font = normal };
            // Removal is only flagged here. The stored logo is removed in SaveSetup, and only if
            // Save gets past validation.
            btnNoLogo.Click += delegate { _pendingLogo = null; _removeLogo = true; SetLogoPreview(null); };
            grpOrg.Controls.AddRange(new Control[] { picLogo, btnLogo, btnNoLogo });
            Controls.Add(grpOrg);

            // y tracks the top of the next block. Each group adds its height plus a 10 px gap: 96
            // + 10 = 106 for the admin group and 128 + 10 = 138 for the licence group.
            int y = 362;
            GroupBox grpAdmin = new GroupBox { Text = firstTime || !hasAdmin ? "FENDEVEL Admin Password (protects these settings)" : "FENDEVEL Admin Password (leave blank to keep the current one)", Location = new Point(16, y), Size = new Size(592, 96), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            // The asterisk marks the password as required only on first-time setup, which matches
            // the check in SaveSetup.
            grpAdmin.Controls.Add(new Label { Text = "Password" + (firstTime ? " *:" : ":"), Location = new Point(14, 28), Size = new Size(130, 22), Font = normal });
            txtPass = new TextBox { Location = new Point(150, 25), Width = 170, UseSystemPasswordChar = true, Font = normal };
            grpAdmin.Controls.Add(new Label { Text = "Confirm:", Location = new Point(332, 28), Size = new Size(64, 22), Font = normal });
            txtConfirm = new TextBox { Location = new Point(398, 25), Width = 176, UseSystemPasswordChar = true, Font = normal };
            grpAdmin.Controls.Add(new Label { Text = "Hint (optional):", Location = new Point(14, 60), Size = new Size(130, 22), Font = normal });
            // The hint is filled from the config and saved on every Save, whether or not the
            // password changes.
            txtHint = new TextBox { Location = new Point(150, 57), Width = 424, Text = config.AdminPasswordHint ?? "", Font = normal };
            grpAdmin.Controls.AddRange(new Control[] { txtPass, txtConfirm, txtHint });
            Controls.Add(grpAdmin);
            y += 106;

            if (firstTime)
            {
                GroupBox grpLic = new GroupBox { Text = "Free Annual License Registration (only email sending needs it)", Location = new Point(16, y), Size = new Size(592, 128), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                txtAdminName = AddField(grpLic, "Admin / Contact *:", 26, config.AdminContactPerson, normal);
                txtEmail = AddField(grpLic, "Primary Email *:", 58, config.LicensePrimaryEmail, normal);
                // The phone box always starts empty; it is not filled from the config.
                txtPhone = AddField(grpLic, "Phone:", 90, "", normal);
                txtPhone.Width = 150;
                grpLic.Controls.Add(new Label { Text = "Address:", Location = new Point(312, 93), Size = new Size(64, 22), Font = normal });
                txtAddress = new TextBox { Location = new Point(378, 90), Width = 196, Font = normal };
                grpLic.Controls.Add(txtAddress);
                Controls.Add(grpLic);
                y += 138;

                Button btnRestore = new Button { Text = "Restore from Backup (.zip)...", Location = new Point(16, y + 4), Size = new Size(220, 32), BackColor = Color.FromArgb(180, 83, 9), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                btnRestore.Click += delegate { RestoreFromBackup(); };
                Controls.Add(btnRestore);
            }

            // The Save button shares its row with the restore button; it sits at y + 4 below the
            // last group.
            Button btnSave = new Button { Text = firstTime ? "Save && Continue" : "Save", Location = new Point(388, y + 4), Size = new Size(130, 32), BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnSave.Click += delegate { SaveSetup(); };
            // Cancelling first-time setup makes the caller end the app.
            Button btnCancel = new Button { Text = firstTime ? "Exit" : "Cancel", Location = new Point(524, y + 4), Size = new Size(84, 32), DialogResult = DialogResult.Cancel };
            // Escape closes the dialog through the Cancel button with DialogResult.Cancel, and
            // SaveSetup never runs.
            AcceptButton = btnSave; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { btnSave, btnCancel });
            // Example: first-time setup gives y = 362 + 106 + 138 = 606, so the height is 656.
            // Otherwise y = 468 and the height is 518.
            ClientSize = new Size(624, y + 50);
        }

        /// <summary>
        /// The label sits 3 px lower than its box to line up the text. A null value shows as empty.
        /// The box is returned so the caller can change its width or height.
        /// </summary>
        private static TextBox AddField(GroupBox grp, string label, int top, string value, Font font)
        {
            grp.Controls.Add(new Label { Text = label, Location = new Point(14, top + 3), Size = new Size(134, 22), Font = font });
            TextBox tb = new TextBox { Location = new Point(150, top), Width = 424, Text = value ?? "", Font = font };
            grp.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// The new image is shown before the old one is disposed, so the box never paints a
        /// disposed image. Passing null clears the preview.
        /// </summary>
        private void SetLogoPreview(Image img)
        {
            Image old = picLogo.Image;
            picLogo.Image = img;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Steps run in a fixed order: validation, then the logo, then the config fields and
        /// password, then online registration on first-time setup, then a single SaveConfig. Any
        /// failed check returns before the config or the store is changed.
        /// </summary>
        private void SaveSetup()
        {
            string company = txtCompany.Text.Trim();
            if (company.Length == 0) { MessageBox.Show("Company Name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCompany.Focus(); return; }
            // The password is required on first-time setup; later a blank one keeps the stored
            // password. Length and match follow ChangeAdminPasswordDialog.
            bool setPassword = _firstTime || txtPass.Text.Length > 0;
            // The length counts every character and the text is not trimmed. For example, "abc" is
            // rejected and "ab c" is accepted.
            if (setPassword && txtPass.Text.Length < 4) { MessageBox.Show("Admin Password must be at least 4 characters.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtPass.Focus(); return; }
            if (setPassword && txtPass.Text != txtConfirm.Text) { MessageBox.Show("Admin passwords do not match.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtConfirm.Focus(); return; }
            // Only first-time setup has licence boxes, so they are read only here.
            if (_firstTime)
            {
                if (txtAdminName.Text.Trim().Length == 0) { MessageBox.Show("Enter the admin / contact person for the license.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtAdminName.Focus(); return; }
                if (!PayslipEngine.IsValidEmail(txtEmail.Text.Trim())) { MessageBox.Show("Enter a valid primary email for the license.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtEmail.Focus(); return; }
            }

            // The logo is handled before any config field is set. If it fails, the method returns
            // with the fields unchanged and SaveConfig not called.
            try
            {
                // SaveCompanyLogo returns the path that is then stored in the config. When
                // _removeLogo is set, _pendingLogo is always null.
                if (_removeLogo) _store.RemoveCompanyLogo(_cfg);
                else if (!string.IsNullOrEmpty(_pendingLogo)) _cfg.CompanyLogoPath = _store.SaveCompanyLogo(_pendingLogo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save the logo:\n" + ex.Message, "Logo Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Every field except the company name may be saved blank after trimming.
            _cfg.CompanyName = company;
            _cfg.DepartmentName = txtDept.Text.Trim();
            _cfg.CompanySubtitle = txtSubtitle.Text.Trim();
            _cfg.CurrencySymbol = txtCurrency.Text.Trim();
            _cfg.EmailFooterNote = txtFooter.Text.Trim();
            // A new password goes to SetAdminPassword together with the hint. Otherwise only the
            // trimmed hint changes and the stored password is kept.
            if (setPassword) JsonStore.SetAdminPassword(_cfg, txtPass.Text, txtHint.Text);
            else _cfg.AdminPasswordHint = txtHint.Text.Trim();
            // RestoreFromBackup reads this flag on a restored config to decide whether setup is
            // already finished.
            _cfg.AdminSetupCompleted = true;

            string licenseMsg = null;
            bool registered = false;
            if (_firstTime)
            {
                _cfg.AdminContactPerson = txtAdminName.Text.Trim();
                string generated;
                // The wait cursor covers the blocking registration call. The finally block
                // restores it whether the call returns or throws.
                Cursor = Cursors.WaitCursor;
                try
                {
                    // The call receives _cfg, and the config is saved after it returns, so
                    // whatever it sets on _cfg is stored too.
                    registered = JsonStore.RegisterOnlineLicense(_cfg, company, _cfg.DepartmentName, _cfg.AdminContactPerson, txtEmail.Text.Trim(), txtPhone.Text.Trim(), txtAddress.Text.Trim(), txtPass.Text, out licenseMsg, out generated);
                }
                finally { Cursor = Cursors.Default; }
            }
            // The config is saved whether or not registration succeeded, so a refused registration
            // still completes setup.
            _store.SaveConfig(_cfg);

            if (_firstTime)
            {
                // licenseMsg comes from the registration call and is shown in both the success and
                // the failure message.
                if (registered) MessageBox.Show("Setup complete.\n\n" + licenseMsg, "License Registered", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("Setup is saved and the system is ready.\n\nThe free license could not be registered now:\n" + licenseMsg + "\n\nEverything except email sending works. Register later with 'Sync License Online' or 'Enter Manual Key' in Tab 4.", "License Not Registered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // DialogResult is set before Close so the caller sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// First-time setup on a new PC: the backup brings the organization with it. A backup that
        /// had finished setup ends this dialog; an older one fills the form to be completed.
        /// </summary>
        private void RestoreFromBackup()
        {
            string zip;
            int rebound, cleared;
            // The wizard returns null when nothing was restored. cleared is the number of stored
            // email passwords that could not be carried over.
            BackupManifest manifest = MainForm.RunBackupRestoreWizard(this, _store, out zip, out rebound, out cleared);
            if (manifest == null) return;
            // _cfg now refers to the reloaded object, so a later Save edits and saves that object,
            // not the one passed to the constructor.
            _cfg = _store.LoadConfig();
            // Example: a backup with 3 batches and 40 profiles gives "(3 batch(es), 40 staff
            // profile(s))".
            string msg = "Backup restored: " + _cfg.GetDisplayCompanyName() + " (" + manifest.BatchCount + " batch(es), " + _store.LoadStaffMaster().Count + " staff profile(s)).";
            if (cleared > 0) msg += "\n" + cleared + " Gmail App Password(s) could not be carried over; re-enter them in Tab 4.";
            // A restored config that had finished setup closes the dialog with OK straight away,
            // without the checks in SaveSetup.
            if (_cfg.AdminSetupCompleted)
            {
                MessageBox.Show(msg, "Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // The password boxes are left empty, so Save still asks for a new admin password.
            txtCompany.Text = _cfg.CompanyName ?? "";
            txtDept.Text = _cfg.DepartmentName ?? "";
            txtSubtitle.Text = _cfg.CompanySubtitle ?? "";
            txtCurrency.Text = _cfg.GetDisplayCurrency();
            txtFooter.Text = _cfg.EmailFooterNote ?? "";
            txtAdminName.Text = _cfg.AdminContactPerson ?? "";
            // Pending logo choices made before the restore are discarded, so Save keeps the
            // restored logo path.
            _pendingLogo = null; _removeLogo = false;
            SetLogoPreview(SplashForm.LoadImageFile(_store.ResolvePath(_cfg.CompanyLogoPath)));
            MessageBox.Show(msg + "\n\nComplete the remaining setup details and click Save.", "Restore Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Asks for a new operator password (with confirmation) and an optional hint. Stores nothing;
    /// the caller reads Password and Hint after OK.
    /// </summary>
    internal sealed class SetupAppPasswordDialog : Form
    {
        /// <summary>
        /// Null until OK is clicked; a cancelled dialog leaves both properties null.
        /// </summary>
        public string Password { get; private set; }
        public string Hint { get; private set; }

        public SetupAppPasswordDialog()
        {
            Text = "Set Operator Password";
            Width = 440; Height = 300;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            var lblInfo = new Label { Text = "The app will ask for this password when it opens and after Lock Now.", Location = new Point(16, 12), Size = new Size(392, 36), ForeColor = Color.DimGray };
            var lblNew = new Label { Text = "Operator Password (min 4 characters):", Location = new Point(16, 50), AutoSize = true };
            var txtNew = new TextBox { Location = new Point(16, 70), Width = 392, UseSystemPasswordChar = true };
            var lblConf = new Label { Text = "Confirm Password:", Location = new Point(16, 102), AutoSize = true };
            var txtConfirm = new TextBox { Location = new Point(16, 122), Width = 392, UseSystemPasswordChar = true };
            var lblHint = new Label { Text = "Password Hint (optional):", Location = new Point(16, 154), AutoSize = true };
            var txtHint = new TextBox { Location = new Point(16, 174), Width = 392 };

            Button btnSave = new Button { Text = "Set Password", Location = new Point(208, 214), Width = 110, Height = 30, BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnSave.Click += delegate
            {
                // Spaces count toward the four characters and are kept; only the hint is trimmed.
                if (txtNew.Text.Length < 4) { MessageBox.Show("Password must be at least 4 characters.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtNew.Focus(); return; }
                if (txtNew.Text != txtConfirm.Text) { MessageBox.Show("Passwords do not match.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtConfirm.Focus(); return; }
                Password = txtNew.Text;
                Hint = txtHint.Text.Trim();
                // DialogResult is set before Close so the caller sees OK.
                DialogResult = DialogResult.OK; Close();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(324, 214), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnSave; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblInfo, lblNew, txtNew, lblConf, txtConfirm, lblHint, txtHint, btnSave, btnCancel });
        }
    }

    /// <summary>
    /// The operator lock screen. OK comes only after JsonStore.VerifyAppPassword accepts the text;
    /// a wrong password keeps it open with an inline error.
    /// </summary>
    internal sealed class UnlockDialog : Form
    {
        /// <summary>
        /// config must not be null: its display name and hint are read while the window is built.
        /// </summary>
        public UnlockDialog(JsonStore store, AppConfig config)
        {
            Text = "System Locked - " + config.GetDisplayCompanyName();
            Width = 430; Height = 236;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            // The main window is hidden or not yet shown while this is open.
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true; Font = new Font("Segoe UI", 9.5f);

            var lblTitle = new Label { Text = "Operator Password Required", Location = new Point(16, 14), Size = new Size(382, 24), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(185, 28, 28) };
            var lblInfo = new Label { Text = "Enter the operator password to open " + config.GetDisplayCompanyName() + ".", Location = new Point(16, 40), Size = new Size(382, 34), ForeColor = Color.DimGray, UseMnemonic = false };
            var txtPass = new TextBox { Location = new Point(16, 80), Width = 382, UseSystemPasswordChar = true };
            var chkShow = new CheckBox { Text = "Show", Location = new Point(16, 110), AutoSize = true };
            // Ticking Show turns off masking so the typed text is visible.
            chkShow.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            // The hint line stays blank when no hint is stored.
            var lblHint = new Label { Text = string.IsNullOrEmpty(config.AppPasswordHint) ? "" : "Hint: " + config.AppPasswordHint, Location = new Point(88, 112), Size = new Size(310, 20), ForeColor = Color.SlateGray };
            var lblErr = new Label { Text = "", Location = new Point(16, 134), Size = new Size(382, 20), ForeColor = Color.Firebrick, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };

            Button btnOk = new Button { Text = "Unlock", Location = new Point(224, 158), Width = 84, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOk.Click += delegate
            {
                // Each failed try only updates the error label. The dialog stays open until the
                // text matches or Cancel is clicked.
                if (JsonStore.VerifyAppPassword(config, txtPass.Text)) { DialogResult = DialogResult.OK; Close(); return; }
                lblErr.Text = "Incorrect operator password.";
                // Selecting the text lets the next attempt replace it by typing.
                txtPass.SelectAll(); txtPass.Focus();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(314, 158), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblTitle, lblInfo, txtPass, chkShow, lblHint, lblErr, btnOk, btnCancel });
        }
    }

    /// <summary>One masked text line; OK needs a non-empty entry.</summary>
    internal sealed class PasswordPromptDialog : Form
    {
        /// <summary>
        /// Null unless OK was accepted.
        /// </summary>
        public string Password { get; private set; }

        public PasswordPromptDialog(string title, string prompt)
        {
            Text = title;
            Width = 460; Height = 196;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            Label lbl = new Label { Text = prompt, Location = new Point(14, 14), Width = 420, Height = 36 };
            TextBox txt = new TextBox { Location = new Point(14, 54), Width = 415, UseSystemPasswordChar = true };
            CheckBox chkShow = new CheckBox { Text = "Show", Location = new Point(14, 84), AutoSize = true };
            chkShow.CheckedChanged += delegate { txt.UseSystemPasswordChar = !chkShow.Checked; };
            Button btnOk = new Button { Text = "OK", Location = new Point(242, 114), Width = 90, Height = 30 };
            btnOk.Click += delegate
            {
                // Empty input is ignored without a message. Whitespace-only text has a length
                // above zero and is accepted as it is.
                if (txt.Text.Length == 0) { txt.Focus(); return; }
                Password = txt.Text;
                DialogResult = DialogResult.OK; Close();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(338, 114), Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lbl, txt, chkShow, btnOk, btnCancel });
        }
    }

    /// <summary>
    /// Adds, edits, renames and removes the configured branches. A rename moves every staff
    /// profile on the old name to the new one. Each save is written at once (config, and the
    /// staff master when staff moved); the dialog returns OK when anything was saved.
    /// </summary>
    internal sealed class BranchManagerDialog : Form
    {
        /// <summary>
        /// These references are set once in the constructor. _master is the same dictionary object
        /// the caller passed, so renames change the caller's profiles.
        /// </summary>
        private readonly JsonStore _store;
        private readonly AppConfig _cfg;
        private readonly Dictionary<string, StaffContact> _master;
        private readonly DataGridView grid;
        private readonly TextBox txtCode, txtName, txtSite, txtDetails;
        private readonly Label lblStatus;
        /// <summary>
        /// Kept index-for-index with the grid rows. Null branches are skipped in both, so a grid
        /// index points into this list and not into _cfg.Branches.
        /// </summary>
        private readonly List<BranchDefinition> _rows = new List<BranchDefinition>();
        /// <summary>
        /// The branch being edited, or null when the fields describe a new branch.
        /// </summary>
        private BranchDefinition _editing;
        /// <summary>
        /// Set after any save; it makes the dialog return OK when it closes.
        /// </summary>
        private bool _changed;
        public string LastEditedBranchName { get; private set; }

        public BranchManagerDialog(JsonStore store, AppConfig config, Dictionary<string, StaffContact> master)
        {
            _store = store;
            _cfg = config;
            // A null master becomes an empty case-insensitive dictionary, so staff counts are 0
            // and renames move nobody.
            _master = master ?? new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);
            // Creating the list here lets the rest of the dialog add to and loop over it without
            // null checks.
            if (_cfg.Branches == null) _cfg.Branches = new List<BranchDefinition>();
            Text = "Manage Branches / Locations";
            Width = 900; Height = 500;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            Label lblTitle = new Label { Text = "Branches / Locations", Location = new Point(16, 12), Size = new Size(400, 24), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            grid = new DataGridView
            {
                Location = new Point(16, 42), Size = new Size(540, 370),
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Code", FillWeight = 50 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch Name", FillWeight = 130 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Site/Sec Codes", FillWeight = 90 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Staff", FillWeight = 45 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Details", FillWeight = 130 });
            // This also fires during RefreshGrid's clearing and selecting, so the fields keep
            // following the selection.
            grid.SelectionChanged += delegate { LoadSelected(); };

            int x = 572;
            Label lblCode = new Label { Text = "Code:", Location = new Point(x, 44), AutoSize = true };
            txtCode = new TextBox { Location = new Point(x, 64), Width = 296 };
            Label lblName = new Label { Text = "Branch Name *:", Location = new Point(x, 94), AutoSize = true };
            txtName = new TextBox { Location = new Point(x, 114), Width = 296 };
            Label lblSite = new Label { Text = "Site/Sec Codes (e.g. 1/ 10, 2/ 05):", Location = new Point(x, 144), Size = new Size(296, 20) };
            txtSite = new TextBox { Location = new Point(x, 164), Width = 296 };
            Label lblDetails = new Label { Text = "Details (address, phone - printed on reports):", Location = new Point(x, 194), Size = new Size(296, 20) };
            txtDetails = new TextBox { Location = new Point(x, 214), Width = 296, Height = 60, Multiline = true };

            Button btnNew = new Button { Text = "New Branch", Location = new Point(x, 286), Width = 94, Height = 30 };
            // With no row selected, LoadSelected sets _editing to null and blanks the fields, so
            // the next Save adds a branch.
            btnNew.Click += delegate { grid.ClearSelection(); LoadSelected(); txtName.Focus(); };
            Button btnSave = new Button { Text = "Save Branch", Location = new Point(x + 100, 286), Width = 100, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnSave.Click += delegate { SaveBranch(); };
            Button btnRemove = new Button { Text = "Remove", Location = new Point(x + 206, 286), Width = 90, Height = 30, ForeColor = Color.Firebrick };
            btnRemove.Click += delegate { RemoveBranch(); };
            lblStatus = new Label { Location = new Point(x, 324), Size = new Size(296, 80), ForeColor = Color.FromArgb(22, 101, 52) };

            Button btnClose = new Button { Text = "Close", Location = new Point(784, 420), Width = 84, Height = 30 };
            btnClose.Click += delegate { Close(); };
            CancelButton = btnClose;
            // Every way of closing returns OK once something was saved, so the caller reloads.
            FormClosing += delegate { if (_changed && DialogResult != DialogResult.OK) DialogResult = DialogResult.OK; };

            Controls.AddRange(new Control[] { lblTitle, grid, lblCode, txtCode, lblName, txtName, lblSite, txtSite, lblDetails, txtDetails, btnNew, btnSave, btnRemove, lblStatus, btnClose });
            // Branch names that staff carry but the config lacks (e.g. from an import) are listed
            // too, so they can be renamed; start-up seeds them the same way.
            if (JsonStore.EnsureBranchesSeededFromMaster(_cfg, _master)) { _store.SaveConfig(_cfg); _changed = true; }
            // The first fill selects no row, so the fields start empty for a new branch.
            RefreshGrid(null);
        }

        /// <summary>Profiles whose own Branch field names this branch (case-insensitive).</summary>
        private int CountStaff(string branchName)
        {
            // The profile's branch is trimmed and the argument is not. A profile on "North "
            // matches the name "North".
            int n = 0;
            foreach (StaffContact sc in _master.Values)
            {
                if (sc != null && string.Equals((sc.Branch ?? "").Trim(), branchName, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }

        /// <summary>
        /// Both lists are rebuilt from the config, then select is looked up in the new _rows to
        /// restore the selection after a save.
        /// </summary>
        private void RefreshGrid(BranchDefinition select)
        {
            _rows.Clear();
            grid.Rows.Clear();
            foreach (BranchDefinition b in _cfg.Branches)
            {
                if (b == null) continue;
                _rows.Add(b);
                grid.Rows.Add(b.Code, b.Name, b.SiteSecCode, CountStaff(b.Name ?? ""), b.Details);
            }
            // Clearing the selection stops the grid's default first row from being loaded. Setting
            // CurrentCell then selects the wanted row, because selection is by full row.
            grid.ClearSelection();
            int idx = select != null ? _rows.IndexOf(select) : -1;
            if (idx >= 0) grid.CurrentCell = grid.Rows[idx].Cells[0];
            // Loads the restored row, or blank fields when nothing is selected.
            LoadSelected();
        }

        /// <summary>Fills the fields from the selected row; with none selected they are cleared for a new branch.</summary>
        private void LoadSelected()
        {
            // The bounds check keeps a stale grid index from reading past _rows.
            int idx = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Index : -1;
            _editing = idx >= 0 && idx < _rows.Count ? _rows[idx] : null;
            txtCode.Text = _editing != null ? _editing.Code : "";
            txtName.Text = _editing != null ? _editing.Name : "";
            txtSite.Text = _editing != null ? _editing.SiteSecCode : "";
            txtDetails.Text = _editing != null ? _editing.Details : "";
        }

        /// <summary>
        /// The duplicate check skips the branch being edited, so a change of case alone, such as
        /// "north" to "North", passes.
        /// </summary>
        private void SaveBranch()
        {
            string name = txtName.Text.Trim();
            if (name.Length == 0) { MessageBox.Show("Branch Name cannot be empty.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtName.Focus(); return; }
            foreach (BranchDefinition b in _cfg.Branches)
            {
                if (b != _editing && b != null && string.Equals((b.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("A branch named '" + name + "' already exists.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtName.Focus(); return;
                }
            }

            int moved = 0;
            // A new branch is added to the config before its fields are set. It has no old name,
            // so no staff are moved.
            if (_editing == null)
            {
                _editing = new BranchDefinition();
                _cfg.Branches.Add(_editing);
            }
            else
            {
                // Staff follow a rename (a change of case included).
                moved = JsonStore.RenameBranchInMaster(_master, _editing.Name, name);
            }
            _editing.Code = txtCode.Text.Trim();
            _editing.Name = name;
            _editing.SiteSecCode = txtSite.Text.Trim();
            _editing.Details = txtDetails.Text.Trim();
            // The time stamp is local time in the shown text format.
            _editing.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The config is always saved. The staff master is saved only when the rename moved at
            // least one profile.
            _store.SaveConfig(_cfg);
            if (moved > 0) _store.SaveStaffMaster(_master);
            _changed = true;
            LastEditedBranchName = name;
            // Passing _editing keeps the saved branch selected, so a second Save edits it again
            // instead of adding a copy.
            RefreshGrid(_editing);
            lblStatus.Text = "Saved branch '" + name + "'." + (moved > 0 ? " " + moved + " staff profile(s) moved to the new name." : "");
        }

        private void RemoveBranch()
        {
            if (_editing == null) { MessageBox.Show("Select a branch row first.", "None Selected", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string name = _editing.Name ?? "";
            // Staff still on the name would bring the branch back (it is seeded from the staff
            // master at start-up), so they must be moved first.
            int staff = CountStaff(name);
            // Nothing is removed or saved when profiles still use the name.
            if (staff > 0) { MessageBox.Show(staff + " staff profile(s) are assigned to '" + name + "'.\nAssign them to another branch first (Tab 2: Assign Branch), or rename this branch instead.", "Branch In Use", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (MessageBox.Show("Remove branch '" + name + "'?", "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The selected object itself is removed from the config's list.
            _cfg.Branches.Remove(_editing);
            _store.SaveConfig(_cfg);
            _changed = true;
            // Cleared because the last edited branch no longer exists.
            LastEditedBranchName = null;
            RefreshGrid(null);
            lblStatus.Text = "Removed branch '" + name + "'.";
        }
    }

    /// <summary>
    /// Picks the branch for the staff rows selected in Tab 2: a known name or a new one typed in.
    /// A new name is added to the configured branches and saved before OK.
    /// </summary>
    internal sealed class SelectBranchDialog : Form
    {
        public string SelectedBranch { get; private set; }

        /// <summary>
        /// selectedCount appears only in the prompt text.
        /// </summary>
        public SelectBranchDialog(JsonStore store, AppConfig config, Dictionary<string, StaffContact> master, int selectedCount)
        {
            Text = "Assign Branch";
            Width = 440; Height = 190;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            Label lbl = new Label { Text = "Assign " + selectedCount + " selected staff profile(s) to branch (choose or type a new name):", Location = new Point(16, 14), Size = new Size(392, 40) };
            ComboBox cmb = new ComboBox { Location = new Point(16, 60), Width = 392, DropDownStyle = ComboBoxStyle.DropDown };
            // The list only offers suggestions; the DropDown style still lets a new name be typed.
            foreach (string n in JsonStore.GetAllKnownBranchNames(config, master, null)) cmb.Items.Add(n);
            // The first name is preselected, so Assign works without a choice being made.
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;

            Button btnOk = new Button { Text = "Assign", Location = new Point(228, 104), Width = 90, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnOk.Click += delegate
            {
                // Text holds either the chosen item or the typed name.
                string name = (cmb.Text ?? "").Trim();
                if (name.Length == 0) { MessageBox.Show("Choose or type a branch name.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); cmb.Focus(); return; }
                if (config.Branches == null) config.Branches = new List<BranchDefinition>();
                bool known = false;
                foreach (BranchDefinition b in config.Branches)
                {
                    // A case-insensitive match uses the stored spelling. Typing "north" when
                    // "North" exists gives "North". b.Name cannot be null here, because a null
                    // name compares as "" and the typed name is not empty.
                    if (b != null && string.Equals((b.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)) { known = true; name = b.Name.Trim(); break; }
                }
                if (!known)
                {
                    // A new branch gets only a name and a time stamp; code, site and details stay
                    // empty until it is edited in the branch manager.
                    config.Branches.Add(new BranchDefinition { Name = name, UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                    // The config is saved before the dialog closes, so the new branch is stored
                    // even if the caller does nothing further.
                    store.SaveConfig(config);
                }
                SelectedBranch = name;
                DialogResult = DialogResult.OK; Close();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(324, 104), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lbl, cmb, btnOk, btnCancel });
        }
    }

    /// <summary>The optional donation details, as the About tab shows them.</summary>
    internal sealed class DonateDialog : Form
    {
        public DonateDialog()
        {
            Text = "Donate (Optional)";
            Width = 520; Height = 330;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            PictureBox pic = new PictureBox { Location = new Point(16, 16), Size = new Size(472, 70), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(255, 255, 0) };
            // The same shared loader as the splash. When it returns null, the box shows only its
            // back colour.
            Bitmap maker = Program.LoadFendevelLogoBitmap();
            if (maker != null) pic.Image = maker;
            Label lblTitle = new Label { Text = "Free to Use | Optional Donate (If You Wish)", Location = new Point(16, 96), Size = new Size(472, 24), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(146, 64, 14) };
            Label lblInfo = new Label
            {
                Location = new Point(16, 124), Size = new Size(472, 100), ForeColor = Color.FromArgb(31, 41, 55),
                Text = "This system is free for every organization. A donation is voluntary and does not change any feature.\r\n\r\n" +
                       "Bank : BOC, Central Branch\r\n" +
                       "Acct No. : 0000123456\r\n" +
                       "Helpdesk : 070 5550100  |  Design and Developed By : J. Sample"
            };
            // The Close button is both the accept and the cancel button, so Enter and Escape both
            // close the dialog with Cancel.
            Button btnClose = new Button { Text = "Close", Location = new Point(404, 238), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnClose; CancelButton = btnClose;
            Controls.AddRange(new Control[] { pic, lblTitle, lblInfo, btnClose });
        }
    }
}
