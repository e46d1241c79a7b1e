using System;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        private void LockSystemNow() { throw new NotImplementedException(); }
        private void ChangeSystemPassword() { throw new NotImplementedException(); }
        private void OpenFendeVeldminSetupAction() { throw new NotImplementedException(); }
        private void ChangeFendeVeldminPasswordAction() { throw new NotImplementedException(); }
        private void ExportBackupWithOptionsAction() { throw new NotImplementedException(); }
        private void ExportFreewareCopyAction() { throw new NotImplementedException(); }
    }
}
