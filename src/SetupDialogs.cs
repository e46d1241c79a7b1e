using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal sealed class SplashForm : Form
    {
        public SplashForm(JsonStore store, AppConfig config) { }
        public void UpdateStatus(string text, int percent) { throw new NotImplementedException(); }
    }

    internal sealed class CompanyAdminSetupDialog : Form
    {
        public CompanyAdminSetupDialog(JsonStore store, AppConfig config, bool firstTime) { throw new NotImplementedException(); }
    }

    internal sealed class SetupAppPasswordDialog : Form
    {
        public string Password { get; private set; }
        public string Hint { get; private set; }
        public SetupAppPasswordDialog() { throw new NotImplementedException(); }
    }

    internal sealed class UnlockDialog : Form
    {
        public UnlockDialog(JsonStore store, AppConfig config) { throw new NotImplementedException(); }
    }

    internal sealed class PasswordPromptDialog : Form
    {
        public string Password { get; private set; }
        public PasswordPromptDialog(string title, string prompt) { throw new NotImplementedException(); }
    }

    internal sealed class BranchManagerDialog : Form
    {
        public string LastEditedBranchName { get; private set; }
        public BranchManagerDialog(JsonStore store, AppConfig config, Dictionary<string, StaffContact> master) { throw new NotImplementedException(); }
    }

    internal sealed class SelectBranchDialog : Form
    {
        public string SelectedBranch { get; private set; }
        public SelectBranchDialog(JsonStore store, AppConfig config, Dictionary<string, StaffContact> master, int selectedCount) { throw new NotImplementedException(); }
    }

    internal sealed class DonateDialog : Form
    {
        public DonateDialog() { throw new NotImplementedException(); }
    }
}
