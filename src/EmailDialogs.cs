using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal sealed class SenderAccountEditDialog : Form
    {
        public SenderAccountEditDialog(SenderAccountConfig target, bool isNew) { throw new NotImplementedException(); }
    }

    internal sealed class SelectSenderDialog : Form
    {
        public MainForm.RuntimeSenderSlot SelectedSlot { get; private set; }
        public SelectSenderDialog(List<MainForm.RuntimeSenderSlot> slots) { throw new NotImplementedException(); }
    }
}
