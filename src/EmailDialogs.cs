/*
 * Two modal dialogs for sender accounts. SenderAccountEditDialog fills its boxes from a
 * SenderAccountConfig. Only its Save button writes them back, through ApplyToTarget, which checks
 * every field first and leaves the object alone when any check fails. The caller learns the
 * outcome from a DialogResult of OK. SelectSenderDialog lists the given runtime slots in list
 * order and exposes the chosen one as SelectedSlot, so a caller reads SelectedSlot only after an
 * OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    /// <summary>
    /// Adds or edits one sender account. The target is changed only when Save passes its checks;
    /// the password is stored with ProtectSecret, and a blank box on edit keeps the saved one.
    /// </summary>
    internal sealed class SenderAccountEditDialog : Form
    {
        private const string CustomSmtp = "Custom SMTP";
        /// <summary>
        /// The object is edited in place and never copied, so the caller sees the saved values as
        /// soon as the dialog returns OK.
        /// </summary>
        private readonly SenderAccountConfig _target;
        /// <summary>
        /// True for an account being added. The connection then always counts as changed, the
        /// password note differs, and the daily limit and Enabled start at 500 and checked.
        /// </summary>
        private readonly bool _isNew;
        private readonly TextBox txtLabel, txtEmail, txtDisplay, txtPassword, txtHost, txtPort;
        private readonly ComboBox cmbProvider;
        private readonly CheckBox chkEnabled;
        private readonly NumericUpDown numLimit;

        public SenderAccountEditDialog(SenderAccountConfig target, bool isNew)
        {
            _target = target;
            _isNew = isNew;
            Text = isNew ? "Add Sender Account (App ID)" : "Edit Sender Account — " + target.Label;
            Width = 500; Height = 440;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            Label lblLabel = new Label { Text = "Label:", Location = new Point(16, 18), Width = 130 };
            txtLabel = new TextBox { Location = new Point(150, 15), Width = 310, Text = target.Label ?? "" };
            Label lblProvider = new Label { Text = "Provider:", Location = new Point(16, 52), Width = 130 };
            cmbProvider = new ComboBox { Location = new Point(150, 49), Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbProvider.Items.AddRange(new object[] { "Gmail", "Outlook", CustomSmtp });
            // A provider name saved by hand (e.g. "Office365") stays selectable as a custom SMTP one.
            string provider = String.IsNullOrWhiteSpace(target.EmailProvider) ? "Gmail" : target.EmailProvider.Trim();
            // Adds the saved name as an extra item so that setting SelectedItem below finds it.
            // Without it the DropDownList would have no selection, and SelectedItem.ToString() in
            // the handler and on Save would have nothing to call on.
            if (!cmbProvider.Items.Contains(provider)) cmbProvider.Items.Add(provider);
            Label lblEmail = new Label { Text = "Sender Email:", Location = new Point(16, 86), Width = 130 };
            txtEmail = new TextBox { Location = new Point(150, 83), Width = 310, Text = target.SenderEmail ?? "" };
            Label lblDisplay = new Label { Text = "Display Name:", Location = new Point(16, 120), Width = 130 };
            txtDisplay = new TextBox { Location = new Point(150, 117), Width = 310, Text = target.SenderDisplayName ?? "" };
            Label lblPassword = new Label { Text = "App Password:", Location = new Point(16, 154), Width = 130 };
            txtPassword = new TextBox { Location = new Point(150, 151), Width = 220, UseSystemPasswordChar = true };
            CheckBox chkShow = new CheckBox { Text = "Show", Location = new Point(380, 152), AutoSize = true };
            chkShow.CheckedChanged += delegate { txtPassword.UseSystemPasswordChar = !chkShow.Checked; };
            Label lblPwNote = new Label { Text = isNew ? "Gmail: the 16-character App password." : "Leave blank to keep the saved password.", Location = new Point(150, 176), Width = 310, Height = 18, Font = new Font("Segoe UI", 8.3f), ForeColor = Color.DimGray };
            Label lblHost = new Label { Text = "SMTP Host / Port:", Location = new Point(16, 204), Width = 130 };
            txtHost = new TextBox { Location = new Point(150, 201), Width = 230, Text = target.SmtpHost ?? "" };
            // A port of 0 or less shows as an empty box, so a new account starts blank until the
            // Gmail branch of the handler fills it.
            txtPort = new TextBox { Location = new Point(390, 201), Width = 70, Text = target.SmtpPort > 0 ? target.SmtpPort.ToString(System.Globalization.CultureInfo.InvariantCulture) : "" };
            Label lblLimit = new Label { Text = "Daily Limit:", Location = new Point(16, 238), Width = 130 };
            // The stored limit is clamped into the control's range of 0 to 100000 because
            // NumericUpDown rejects an out-of-range Value. For example, -5 shows as 0 and 250000
            // shows as 100000.
            numLimit = new NumericUpDown { Location = new Point(150, 235), Width = 90, Minimum = 0, Maximum = 100000, Value = isNew ? 500 : Math.Max(0, Math.Min(100000, target.DailyLimit)) };
            Label lblLimitNote = new Label { Text = "emails/day (0 = unlimited)", Location = new Point(248, 238), Width = 210, ForeColor = Color.DimGray };
            // A new account starts enabled whatever the target holds.
            chkEnabled = new CheckBox { Text = "Enabled (use this account for sending)", Location = new Point(150, 268), Width = 310, Checked = isNew || target.Enabled };
            Label lblOutlook = new Label { Location = new Point(16, 296), Width = 444, Height = 40, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(15, 76, 129) };

            // Gmail fills its server; Outlook Desktop sends through its own profile, so it needs
            // no password, host or port. The handler is attached before the first selection so
            // a new account starts with Gmail's server filled in.
            cmbProvider.SelectedIndexChanged += delegate
            {
                // Gmail fills host and port only when the host box is blank, so a hand-entered
                // host survives switching providers. Outlook only disables the three boxes; their
                // text stays and is ignored on Save.
                string p = cmbProvider.SelectedItem.ToString();
                bool outlook = p == "Outlook";
                if (p == "Gmail" && String.IsNullOrWhiteSpace(txtHost.Text)) { txtHost.Text = "smtp.gmail.com"; txtPort.Text = "587"; }
                txtPassword.Enabled = !outlook; txtHost.Enabled = !outlook; txtPort.Enabled = !outlook;
                lblOutlook.Text = outlook ? "Outlook Desktop must be installed and signed in on this PC; mail goes out from its default account." : "Port 587 uses STARTTLS; port 465 uses SSL/TLS from the start.";
            };
            // Setting the selection fires the handler once. For a new Gmail account with no host,
            // this fills in smtp.gmail.com and 587.
            cmbProvider.SelectedItem = provider;

            Button btnSave = new Button { Text = "Save Account", Location = new Point(254, 350), Width = 110, Height = 32, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // The dialog closes only when ApplyToTarget returns true. After a failed check it
            // stays open with focus on the field at fault.
            btnSave.Click += delegate { if (ApplyToTarget()) { DialogResult = DialogResult.OK; Close(); } };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(370, 350), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            AcceptButton = btnSave; CancelButton = btnCancel;

            Controls.AddRange(new Control[] {
                lblLabel, txtLabel, lblProvider, cmbProvider, lblEmail, txtEmail, lblDisplay, txtDisplay,
                lblPassword, txtPassword, chkShow, lblPwNote, lblHost, txtHost, txtPort,
                lblLimit, numLimit, lblLimitNote, chkEnabled, lblOutlook, btnSave, btnCancel
            });
        }

        /// <summary>Checks the fields and writes them to the target; false (target untouched) when one is wrong.</summary>
        private bool ApplyToTarget()
        {
            // Only "Outlook" and "Gmail" get special handling, so a hand-saved provider name is
            // validated and stored like any other SMTP one.
            string provider = cmbProvider.SelectedItem.ToString();
            bool outlook = provider == "Outlook";
            string email = txtEmail.Text.Trim();
            string host = txtHost.Text.Trim();
            // Google shows App passwords in groups of four; the spaces are not part of it.
            string password = provider == "Gmail" ? txtPassword.Text.Replace(" ", "") : txtPassword.Text.Trim();
            int port = 0;
            if (String.IsNullOrWhiteSpace(txtLabel.Text)) return Invalid("Enter a label for this account.", txtLabel);
            // Email is optional for Outlook, which sends from its own default account, but a typed
            // address must still be valid. Every other provider needs one.
            if (!outlook || email.Length > 0)
            {
                if (!PayslipEngine.IsValidEmail(email)) return Invalid("Enter a valid sender email address.", txtEmail);
            }
            if (!outlook)
            {
                if (host.Length == 0) return Invalid("Enter the SMTP host (e.g. smtp.gmail.com).", txtHost);
                // The port is parsed with the invariant culture after trimming, so " 587 " passes
                // while 0, 70000 or "abc" fail. For Outlook the port stays 0 and is never written.
                if (!int.TryParse(txtPort.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) return Invalid("Enter an SMTP port between 1 and 65535 (587 or 465).", txtPort);
                // A blank box is allowed only when the saved secret already unprotects to
                // something. An account with no usable stored password must get one here.
                if (password.Length == 0 && String.IsNullOrEmpty(JsonStore.UnprotectSecret(_target.EncryptedPassword))) return Invalid("Enter the App password for this account.", txtPassword);
            }

            // A change to anything the connection depends on makes the last test void.
            bool connectionChanged = _isNew || provider != _target.EmailProvider || email != (_target.SenderEmail ?? "") || password.Length > 0
                || (!outlook && (host != (_target.SmtpHost ?? "") || port != _target.SmtpPort));
            // For example, editing only the label or the daily limit keeps a passed test, while
            // changing 587 to 465 or typing any password clears it. Host and port are compared
            // only for SMTP providers, since Outlook keeps its old ones.
            _target.Label = txtLabel.Text.Trim();
            _target.EmailProvider = provider;
            _target.SenderEmail = email;
            _target.SenderDisplayName = txtDisplay.Text.Trim();
            // For Outlook the stored host, port and password are left as they were, so switching
            // back to SMTP later finds them again.
            if (!outlook)
            {
                _target.SmtpHost = host;
                _target.SmtpPort = port;
                // Only a typed password replaces the stored secret; a blank box keeps the old one.
                if (password.Length > 0) _target.EncryptedPassword = JsonStore.ProtectSecret(password);
            }
            _target.DailyLimit = (int)numLimit.Value;
            _target.Enabled = chkEnabled.Checked;
            // The flag and the message are cleared together, so no old test result is shown
            // against new settings.
            if (connectionChanged) { _target.LastConnectionVerified = false; _target.LastTestMessage = ""; }
            return true;
        }

        /// <summary>
        /// Shows the message, moves focus to the field at fault and returns false, so every check
        /// can end with return Invalid(...).
        /// </summary>
        private bool Invalid(string message, Control focus)
        {
            MessageBox.Show(message, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus.Focus();
            return false;
        }
    }

    /// <summary>Picks the account a test email goes out from; SelectedSlot is set on OK.</summary>
    internal sealed class SelectSenderDialog : Form
    {
        /// <summary>
        /// Kept in the same order as the list box items, so a selected index maps straight to a
        /// slot.
        /// </summary>
        private readonly List<MainForm.RuntimeSenderSlot> _slots;
        private readonly ListBox lstSlots;
        public MainForm.RuntimeSenderSlot SelectedSlot { get; private set; }

        public SelectSenderDialog(List<MainForm.RuntimeSenderSlot> slots)
        {
            _slots = slots;
            Text = "Choose Sender Account";
            Width = 520; Height = 300;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);

            Label lbl = new Label { Text = "Send the test email through:", Location = new Point(14, 12), Width = 470 };
            lstSlots = new ListBox { Location = new Point(14, 36), Width = 476, Height = 170 };
            foreach (MainForm.RuntimeSenderSlot s in slots)
            {
                SenderAccountConfig a = s.Account;
                // Outlook accounts show "Outlook Desktop" in place of an address. A limit of 0 or
                // less shows as unlimited; otherwise the line ends like "(sent today 12 / 500)".
                lstSlots.Items.Add(String.Format("{0}  —  {1}  (sent today {2} / {3})", a.Label, a.EmailProvider == "Outlook" ? "Outlook Desktop" : a.SenderEmail, a.SentTodayCount, a.DailyLimit <= 0 ? "unlimited" : a.DailyLimit.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            // Preselects the first account so Enter or OK works at once. With no slots nothing is
            // selected, and OK does nothing.
            if (lstSlots.Items.Count > 0) lstSlots.SelectedIndex = 0;

            Button btnOk = new Button { Text = "Use Selected", Location = new Point(290, 218), Width = 110, Height = 30 };
            btnOk.Click += delegate { Choose(); };
            lstSlots.DoubleClick += delegate { Choose(); };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(406, 218), Width = 84, Height = 30, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lbl, lstSlots, btnOk, btnCancel });
        }

        private void Choose()
        {
            // Without a selection the dialog stays open and SelectedSlot stays null.
            if (lstSlots.SelectedIndex < 0) return;
            SelectedSlot = _slots[lstSlots.SelectedIndex];
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
