/*
 * Two modal password dialogs for administrator access, both checking input against the stored
 * admin password through JsonStore.VerifyAdminPassword. AdminAuthDialog is a gate that ends with
 * DialogResult.OK only after a correct entry, and otherwise keeps the user on the form with an
 * error message. ChangeAdminPasswordDialog collects a new admin password and an optional hint, and
 * asks for the current password only when AppConfig already holds an admin hash. It validates the
 * input but stores nothing, so after an OK result the caller reads NewPassword and NewHint and
 * saves them itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    // Secondary password gate used for administrator access.
    internal sealed class AdminAuthDialog : Form
    {
        /// <summary>
        /// Kept for the verify call that runs on each click of the OK button.
        /// </summary>
        private readonly AppConfig _cfg;
        private readonly TextBox txtPass;
        private readonly Label lblErr;

        public AdminAuthDialog(AppConfig cfg)
        {
            _cfg = cfg;
            this.Text = "FENDEVEL Admin Verification";
            this.Width = 430; this.Height = 230;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            var lblTitle = new Label { Text = "FENDEVEL Administrator Authentication", Location = new Point(16, 14), Size = new Size(382, 24), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
            var lblInfo = new Label { Text = "Enter the FENDEVEL Admin Password to configure company details, logo, currency, or reset passwords.", Location = new Point(16, 40), Size = new Size(382, 34), ForeColor = Color.DimGray };
            txtPass = new TextBox { Location = new Point(16, 84), Width = 382, UseSystemPasswordChar = true };
            var chkShow = new CheckBox { Text = "Show", Location = new Point(16, 114), AutoSize = true };
            chkShow.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            // Sits to the right of the Show checkbox and stays blank when no hint is stored, so a
            // bare "Hint:" prefix never appears.
            var lblHint = new Label { Text = string.IsNullOrEmpty(cfg.AdminPasswordHint) ? "" : "Hint: " + cfg.AdminPasswordHint, Location = new Point(88, 116), Size = new Size(310, 20), ForeColor = Color.SlateGray };
            lblErr = new Label { Text = "", Location = new Point(16, 138), Size = new Size(382, 20), ForeColor = Color.Firebrick, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };

            Button btnOk = new Button { Text = "Verify Admin", Location = new Point(204, 160), Width = 104, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // The OK button has no DialogResult of its own, so both Enter (through AcceptButton)
            // and a click run this check. The form closes with OK only on a match; a wrong entry
            // leaves it open, shows the error and selects the typed text for retyping.
            btnOk.Click += delegate
            {
                if (JsonStore.VerifyAdminPassword(_cfg, txtPass.Text)) { DialogResult = DialogResult.OK; Close(); return; }
                lblErr.Text = "Incorrect FENDEVEL Admin Password.";
                txtPass.SelectAll(); txtPass.Focus();
            };
            // Setting DialogResult.Cancel closes the modal form without any check, and Escape
            // reaches this button through CancelButton.
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(314, 160), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { lblTitle, lblInfo, txtPass, chkShow, lblHint, lblErr, btnOk, btnCancel });
        }
    }

    // Change/Set the Admin Password.
    internal sealed class ChangeAdminPasswordDialog : Form
    {
        private readonly AppConfig _cfg;
        /// <summary>
        /// True when an admin hash is already stored. It decides whether the current-password row
        /// is shown and checked, and it also sets the window title and height.
        /// </summary>
        private readonly bool _hasExisting;
        private readonly TextBox txtOld, txtNew, txtConfirm, txtHint;
        /// <summary>
        /// Returns the new password exactly as typed, without trimming. It is only meaningful after
        /// DialogResult.OK, because validation happens in the save handler. NewHint, by contrast,
        /// is trimmed and turns null into an empty string.
        /// </summary>
        public string NewPassword { get { return txtNew.Text; } }
        public string NewHint { get { return (txtHint.Text ?? "").Trim(); } }

        public ChangeAdminPasswordDialog(AppConfig cfg)
        {
            _cfg = cfg;
            _hasExisting = !string.IsNullOrEmpty(cfg.AdminPasswordHash);
            this.Text = _hasExisting ? "Change FENDEVEL Admin Password" : "Set FENDEVEL Admin Password";
            this.Width = 440; this.Height = _hasExisting ? 330 : 280;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            // y is the running top of each label and box pair, and each row moves it down 54
            // pixels. With a stored hash the rows sit at 14, 68, 122 and 176, and the buttons at
            // 228. Without one, every row moves up by 54 and the buttons sit at 174.
            int y = 14;
            var lblOld = new Label { Text = "Current FENDEVEL Admin Password:", Location = new Point(16, y), AutoSize = true };
            // txtOld is built even when it is not added to the form, so the show-password handler
            // can always set it without a null check.
            txtOld = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            if (_hasExisting) { Controls.AddRange(new Control[] { lblOld, txtOld }); y += 54; }

            var lblNew = new Label { Text = "New FENDEVEL Admin Password (min 4 chars):", Location = new Point(16, y), AutoSize = true };
            txtNew = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            y += 54;

            var lblConf = new Label { Text = "Confirm Admin Password:", Location = new Point(16, y), AutoSize = true };
            txtConfirm = new TextBox { Location = new Point(16, y + 20), Width = 392, UseSystemPasswordChar = true };
            y += 54;

            var lblHint = new Label { Text = "Admin Hint (optional):", Location = new Point(16, y), AutoSize = true };
            // Filled with the stored hint, so saving without editing keeps the existing hint.
            txtHint = new TextBox { Location = new Point(16, y + 20), Width = 392, Text = cfg.AdminPasswordHint ?? "" };
            y += 52;

            var chkShow = new CheckBox { Text = "Show password", Location = new Point(16, y + 4), AutoSize = true };
            chkShow.CheckedChanged += delegate { bool m = !chkShow.Checked; txtOld.UseSystemPasswordChar = m; txtNew.UseSystemPasswordChar = m; txtConfirm.UseSystemPasswordChar = m; };

            Button btnSave = new Button { Text = "Save Admin Password", Location = new Point(182, y), Width = 136, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Checks run in this order: current password (only when one exists), then a length of
            // at least 4 characters with spaces counted, then an exact match with the confirm box.
            // The first failure shows a warning, focuses the offending box and keeps the dialog
            // open. For example, "abc" fails the length check, and "abcd" confirmed as "abce"
            // fails the match check.
            btnSave.Click += delegate
            {
                if (_hasExisting && !JsonStore.VerifyAdminPassword(_cfg, txtOld.Text)) { MessageBox.Show("Current FENDEVEL Admin Password is incorrect.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtOld.Focus(); return; }
                if ((txtNew.Text ?? "").Length < 4) { MessageBox.Show("Admin Password must be at least 4 characters.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtNew.Focus(); return; }
                if (txtNew.Text != txtConfirm.Text) { MessageBox.Show("Admin passwords do not match.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtConfirm.Focus(); return; }
                DialogResult = DialogResult.OK; Close();
            };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(324, y), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnSave; CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] { lblNew, txtNew, lblConf, txtConfirm, lblHint, txtHint, chkShow, btnSave, btnCancel });
        }
    }
}
