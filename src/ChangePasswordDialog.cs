/*
 * Modal dialog for setting or changing the application's system password, checked through
 * JsonStore.VerifyAppPassword against AppConfig.AppPasswordHash. When a hash exists, the
 * current-password row is shown and must verify before a new password is accepted; otherwise the
 * form starts at the new-password row. The dialog only validates input, and after DialogResult.OK
 * the caller reads NewPassword and the trimmed NewHint and stores them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal sealed class ChangePasswordDialog : Form
    {
        private readonly AppConfig _cfg;
        private readonly bool _hasExisting;
        private readonly TextBox txtOld, txtNew, txtConfirm, txtHint;
        public string NewPassword { get { return txtNew.Text; } }
        public string NewHint { get { return (txtHint.Text ?? "").Trim(); } }

        public ChangePasswordDialog(AppConfig cfg)
        {
            _cfg = cfg;
            _hasExisting = !string.IsNullOrEmpty(cfg.AppPasswordHash);
            this.Text = _hasExisting ? "Change System Password" : "Set System Password";
            // The height stays 320 whether or not the current-password row is shown, so without
            // that row the form has spare space at the bottom.
            this.Width = 440; this.Height = 320;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            int y = 14;
            var lblOld = new Label { Text = "Current Password:", Location = new Point(16, y), AutoSize = true };
            txtOld = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            // The old-password row joins the form only when a password already exists. txtOld is
            // still created, so the show toggle can always set it.
            if (_hasExisting) { Controls.AddRange(new Control[] { lblOld, txtOld }); y += 54; }

            var lblNew = new Label { Text = "New Password (min 4 characters):", Location = new Point(16, y), AutoSize = true };
            txtNew = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            y += 54;

            var lblConf = new Label { Text = "Confirm New Password:", Location = new Point(16, y), AutoSize = true };
            txtConfirm = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            y += 54;

            var lblHint = new Label { Text = "Password Hint (optional):", Location = new Point(16, y), AutoSize = true };
            txtHint = new TextBox { Location = new Point(16, y + 20), Width = 392, Text = cfg.AppPasswordHint ?? "" };
            y += 52;

            var chkShow = new CheckBox { Text = "Show password", Location = new Point(16, y + 4), AutoSize = true };
            // Unmasks the old, new and confirm boxes together; the hint box is never masked.
            chkShow.CheckedChanged += delegate { bool m = !chkShow.Checked; txtOld.UseSystemPasswordChar = m; txtNew.UseSystemPasswordChar = m; txtConfirm.UseSystemPasswordChar = m; };

            Button btnSave = new Button { Text = "Save Password", Location = new Point(208, y), Width = 110, Height = 30, BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Validation runs in order: verify the current password, then check the minimum length
            // of 4 characters without trimming (so four spaces pass), then check that both entries
            // are equal. The dialog closes with OK only when all three checks pass.
            btnSave.Click += delegate
            {
                if (_hasExisting && !JsonStore.VerifyAppPassword(_cfg, txtOld.Text)) { MessageBox.Show("Current password is incorrect.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtOld.Focus(); return; }
                if ((txtNew.Text ?? "").Length < 4) { MessageBox.Show("New password must be at least 4 characters.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtNew.Focus(); return; }
                if (txtNew.Text != txtConfirm.Text) { MessageBox.Show("New passwords do not match.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtConfirm.Focus(); return; }
                DialogResult = DialogResult.OK; Close();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(324, y), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnSave; CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { lblNew, txtNew, lblConf, txtConfirm, lblHint, txtHint, chkShow, btnSave, btnCancel });
        }
    }
}
