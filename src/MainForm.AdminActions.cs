using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Hides the main window behind the operator unlock prompt until the right password is
        /// typed. With no operator password stored yet, one is set first (as at start-up); that
        /// also turns on the start-up lock. _isLocking keeps the idle timer from locking again
        /// while the prompt is open.
        /// </summary>
        private void LockSystemNow()
        {
            if (_isLocking) return;
            if (string.IsNullOrEmpty(_config.AppPasswordHash))
            {
                using (SetupAppPasswordDialog dlg = new SetupAppPasswordDialog())
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    JsonStore.SetAppPassword(_config, dlg.Password, dlg.Hint);
                    _store.SaveConfig(_config);
                    if (chkCfgLockEnabled != null) chkCfgLockEnabled.Checked = _config.AppLockEnabled;
                    RefreshAboutTab();
                }
            }

            _isLocking = true;
            try
            {
                Hide();
                // Cancel only shows the prompt again: the window comes back only when unlocked.
                while (true)
                {
                    using (UnlockDialog dlg = new UnlockDialog(_store, _config))
                    {
                        if (dlg.ShowDialog() == DialogResult.OK) break;
                    }
                }
            }
            finally
            {
                Show();
                Activate();
                _isLocking = false;
            }
        }

        /// <summary>Sets or changes the operator password; JsonStore.SetAppPassword also turns the start-up lock on.</summary>
        private void ChangeSystemPassword()
        {
            using (ChangePasswordDialog dlg = new ChangePasswordDialog(_config))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                JsonStore.SetAppPassword(_config, dlg.NewPassword, dlg.NewHint);
                _store.SaveConfig(_config);
                if (chkCfgLockEnabled != null) chkCfgLockEnabled.Checked = _config.AppLockEnabled;
                RefreshAboutTab();
                MessageBox.Show("Operator password saved.\nIt is asked for when the app opens and after Lock Now.", "Password Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OpenFendevelAdminSetupAction()
        {
            // With no admin password stored there is nothing to verify yet.
            if (!string.IsNullOrEmpty(_config.AdminPasswordHash))
            {
                using (AdminAuthDialog auth = new AdminAuthDialog(_config))
                {
                    if (auth.ShowDialog(this) != DialogResult.OK) return;
                }
            }
            using (CompanyAdminSetupDialog dlg = new CompanyAdminSetupDialog(_store, _config, false))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            _config = _store.LoadConfig();
            // Also re-applies the branding to the header and the Settings status.
            RefreshAboutTab();
        }

        private void ChangeFendevelAdminPasswordAction()
        {
            using (ChangeAdminPasswordDialog dlg = new ChangeAdminPasswordDialog(_config))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                JsonStore.SetAdminPassword(_config, dlg.NewPassword, dlg.NewHint);
                _store.SaveConfig(_config);
                RefreshAboutTab();
                MessageBox.Show("FENDEVEL Admin Password saved.", "Admin Password", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Saves a backup ZIP where the user chooses. With a transfer passphrase (typed twice) the
        /// Gmail App Passwords travel inside it encrypted, so they work on a new PC.
        /// </summary>
        private void ExportBackupWithOptionsAction()
        {
            string path;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                string backupsDir = Path.Combine(_store.BaseDir, "backups");
                if (!Directory.Exists(backupsDir)) Directory.CreateDirectory(backupsDir);
                sfd.Filter = "Backup ZIP Archive (*.zip)|*.zip";
                sfd.InitialDirectory = backupsDir;
                sfd.FileName = Regex.Replace(_config.GetDisplayCompanyName(), @"[^A-Za-z0-9]+", "_").Trim('_') + "_Backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                path = sfd.FileName;
            }

            DialogResult ask = MessageBox.Show(
                "Protect this backup with a Transfer Passphrase for a NEW PC?\n\nYes: Gmail App Passwords are carried inside the ZIP, encrypted (AES-256) with a passphrase you choose; it is asked for when restoring.\nNo: standard backup; App Passwords must be re-entered on another PC.",
                "Backup Transfer Passphrase", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (ask == DialogResult.Cancel) return;
            string passphrase = null;
            if (ask == DialogResult.Yes)
            {
                string first, second;
                using (PasswordPromptDialog p1 = new PasswordPromptDialog("Backup Transfer Passphrase", "Choose a Backup Transfer Passphrase (keep it safe - the restore needs it):"))
                {
                    if (p1.ShowDialog(this) != DialogResult.OK) return;
                    first = p1.Password;
                }
                using (PasswordPromptDialog p2 = new PasswordPromptDialog("Confirm Transfer Passphrase", "Type the Backup Transfer Passphrase again:"))
                {
                    if (p2.ShowDialog(this) != DialogResult.OK) return;
                    second = p2.Password;
                }
                if (first != second) { MessageBox.Show("The passphrases do not match. No backup was written.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                passphrase = first;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                string zip = _store.CreateBackupZip(_config, path, passphrase);
                // The ZIP carries encrypted secrets only when some account had a password to carry.
                bool carriesSecrets;
                BackupManifest m = JsonStore.InspectBackupZip(zip, out carriesSecrets);
                MessageBox.Show(string.Format(
                    "Backup exported:\n{0}\n\nBatches: {1}  |  Staff Profiles: {2}  |  Photos: {3}\nGmail App Passwords: {4}",
                    zip, m.BatchCount, m.StaffCount, m.PhotoCount,
                    carriesSecrets ? "included, encrypted with your Transfer Passphrase" : "not included (re-enter them on a new PC)"),
                    "Backup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Backup failed:\n" + ex.Message, "Backup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Packs the program and its guide (no payroll data or settings) into a ZIP to give to another organization.</summary>
        private void ExportFreewareCopyAction()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "ZIP Archive (*.zip)|*.zip";
                sfd.FileName = "FENDEVEL_Payslip_Installer_" + DateTime.Now.ToString("yyyyMMdd") + ".zip";
                sfd.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string zip = _store.CreateFreewareDistZip(Application.ExecutablePath, sfd.FileName);
                    MessageBox.Show("Installer package created:\n" + zip + "\n\nIt holds the program and its user guide - no payroll data, settings or passwords.", "Export Installer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not create the installer package:\n" + ex.Message, "Export Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
