/*
 * Exercises payslip import from end to end. Boxed slip text from .txt, .rpt and .docx files is
 * parsed into PayslipRecord lists and stored as batches through JsonStore, and the staff master is
 * kept in step on append, undo and delete. Contact import from CSV and XLSX, the CSV exports,
 * message refresh through the command-line program, arithmetic and APIT warnings, and reparsing of
 * reconstructed slip text are checked as well, along with phone normalising and the audit log.
 * Every test works in its own temporary directory, so batches, master and config never carry over
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    /// <summary>
    /// The fixture slips are varied by plain string replacement, so each replaced fragment must
    /// occur only where a variant intends. For example, "9001" occurs only on the Emp No line and
    /// "OCTOBER" only in the period heading.
    /// </summary>
    public class ImportTests
    {
        // The self-test's one-slip report (first layout): 100,000.00 - 8,000.00 = 92,000.00.
        private static readonly string OneSlip = String.Join("\r\n", new[] {
            "*------------------------------------*",
            "|  DISTRICT GENERAL HOSPITAL-ELNETRO  |",
            "|PAY REPORT FOR MON :   OCTOBER 2026 |",
            "| Emp No.  :   9001                  |",
            "| DR. TEST OFFICER. A.               |",
            "| MEDICAL OFFICER  Site/Sec:   2/ 05 |",
            "|------------------------------------|",
            "| E A R N I N G S                    |",
            "|   BASIC           :  100,000.00    |",
            "|SUB TOTAL        :    100,000.00    |",
            "|------------------------------------|",
            "| GROSS PAY        :   100,000.00    |",
            "|------------------------------------|",
            "| D E D U C T I O N S                |",
            "|   W.& 0.P.        :    8,000.00    |",
            "|   TOT.DEDUCTION   :    8,000.00    |",
            "|------------------------------------|",
            "| N E T  P A Y     :    92,000.00    |",
            "| B/F:0.00 PAID: 92000.00 C/R:0.00   |",
            "*------------------------------------*" });

        // The self-test's second layout.
        private static readonly string AcmeSlip = String.Join("\r\n", new[] {
            "+------------------------------------+",
            "|  ACME LOGISTICS (PVT) LTD          |",
            "|SALARY SLIP FOR MON : NOVEMBER 2026 |",
            "| Staff ID : ST-10                   |",
            "| MR. UNIVERSAL USER. K.             |",
            "| ACCOUNTANT         Dept/Sec: HQ-FIN|",
            "|------------------------------------|",
            "| EARNINGS                           |",
            "|   BASIC           :   50,000.00    |",
            "|SUB TOTAL        :     50,000.00    |",
            "|------------------------------------|",
            "| GROSS PAY        :    50,000.00    |",
            "|------------------------------------|",
            "| DEDUCTIONS                         |",
            "|   EPF 8%          :    5,000.00    |",
            "|   TOT.DEDUCTION   :    5,000.00    |",
            "|------------------------------------|",
            "| NET PAY          :    45,000.00    |",
            "| B/F:0.00 PAID: 45000.00 C/R:0.00   |",
            "+------------------------------------+" });

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the given text;
        /// the full path is returned for the import calls.
        /// </summary>
        private static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        [Theory]
        [InlineData(".txt")]
        [InlineData(".docx")]
        public void OctoberReportImportsWithTheReportsFigures(string ext)
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();

            // The same report is imported once as text and once as a Word document, and every
            // figure asserted afterwards must match in both.
            BatchFile b = store.ImportReportAsBatch(ext == ".txt" ? OctoberReport.WriteTxt(dir) : OctoberReport.WriteDocx(dir), master);

            Assert.Equal("OCTOBER_2026__PAYSLIP_OCT_2026", b.BatchId);
            Assert.Equal(161, b.TotalStaff);
            Assert.Equal(new[] { OctoberReport.TotalGross, OctoberReport.TotalDeductions, OctoberReport.TotalNet }, new[] { b.TotalGross, b.TotalDeductions, b.TotalNet });
            // ComputeBranchSummariesForBatch groups the 161 slips into two branches.
            Assert.Equal(2, JsonStore.ComputeBranchSummariesForBatch(b, master).Count);
            // Index 148 is the 149th slip; having no employee number, it is kept in the batch but
            // marked Blocked instead of being dropped.
            BatchSlipEntry noId = b.Entries[148];
            Assert.Equal(new object[] { 149, "MRS. SAMPLE PERSON. A.", "Blocked" }, new object[] { noId.Payslip.SlipIndex, noId.Payslip.Name, noId.DeliveryStatus });
            // The import also fills the master; 4523 gets "Site 1/ 10" as Branch, with basic
            // 131,065.00 and net 251,553.30 from this slip.
            StaffContact p4523 = master["4523"];
            Assert.Equal(new object[] { "Site 1/ 10", 131065.00m, 251553.30m }, new object[] { p4523.Branch, p4523.LatestBasic, p4523.LatestNetPay });
            // Only 5105 draws a warning, an APIT one, so the batch summary counts exactly one.
            Assert.Contains(b.Entries.Find(e => e.Payslip.EmpNo == "5105").Payslip.Warnings, w => w.Contains("APIT Tax"));
            Assert.Equal(1, PayslipEngine.SummarizeBatch(b).WarningCount);

            // PROP.LOAN is a deduction, PROP.LOAN BAL a memo line after TOT.DEDUCTION (not counted in it).
            PayslipRecord loan = b.Entries.Find(e => e.Payslip.EmpNo == "4863").Payslip;
            // The message bodies at index 150 carry the loan figures in HTML and the PROP.LOAN
            // label in plain text.
            Assert.Contains("143,426.32", b.Entries[150].MessageHtml);
            Assert.Contains("PROP.LOAN", b.Entries[150].MessagePlainText);
            // The deduction lookup ignores case ("prop.loan" finds PROP.LOAN) and keeps it apart
            // from the longer PROP.LOAN BAL label.
            Assert.Equal(new[] { 21573.68m, 6901.68m, 285000.00m }, new[] { loan.TotDeduction, PayslipEngine.GetRecordDeductionAmount(loan, "prop.loan"), PayslipEngine.GetRecordDeductionAmount(loan, "PROP.LOAN BAL") });
            // Heads are gathered across the given batches, memo heads such as PROP.LOAN BAL
            // included.
            List<string> heads = PayslipEngine.GetAllDeductionHeads(new[] { b });
            Assert.True(heads.Count > 5 && heads.Contains("PROP.LOAN BAL"), String.Join(",", heads));

            string statement = Path.Combine(dir, "stmt.csv");
            // The statement is built from every stored batch, and net pay appears with thousands
            // separators.
            PayslipEngine.ExportStaffHistoryToCsv(p4523, store.LoadAllBatches(), statement);
            Assert.Contains("251,553.30", File.ReadAllText(statement));
        }

        [Fact]
        public void RptImportReadsTheSecondLayout()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            // Two slips in one .rpt file, the second differing only in Staff ID, so both must be
            // found and numbered.
            BatchFile b = store.ImportReportAsBatch(Write(dir, "ACME_NOV_2026.rpt", AcmeSlip + "\r\n" + AcmeSlip.Replace("ST-10", "ST-11")), store.LoadStaffMaster());

            PayslipRecord p = b.Entries[0].Payslip;
            // The batch id is the period with its space turned into an underscore, then a double
            // underscore, then the file name without its extension.
            Assert.Equal("NOVEMBER_2026__ACME_NOV_2026", b.BatchId);
            // The second layout uses "SALARY SLIP", "Staff ID", "Dept/Sec" and unspaced section
            // titles, yet fills the same fields; SiteSec takes the Dept/Sec value.
            Assert.Equal(new[] { "ACME LOGISTICS (PVT) LTD", "NOVEMBER 2026", "ST-10", "MR. UNIVERSAL USER. K.", "ACCOUNTANT", "HQ-FIN", "EPF 8%" },
                new[] { p.Hospital, p.PayPeriodLabel, p.EmpNo, p.Name, p.Designation, p.SiteSec, p.Deductions[0].Label });
            Assert.Equal(new[] { 50000m, 5000m, 45000m, 45000m }, new[] { p.GrossPay, p.TotDeduction, p.NetPay, p.Paid });
            // SlipIndex is the 1-based position in the file, so the second slip is 2.
            Assert.Equal(new[] { 2, 2 }, new[] { b.TotalStaff, b.Entries[1].Payslip.SlipIndex });
        }

        [Fact]
        public void AppendAddsTheFilesSlipsToTheBatch()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            BatchFile b = store.ImportReportAsBatch(Write(dir, "WARD_B_OCT2026.txt", OneSlip), master);
            // A later month stored first: the append's recalculation then saves the master again (9001's latest pay).
            store.ImportReportAsBatch(Write(dir, "WARD_B_NOV2026.txt", OneSlip.Replace("OCTOBER", "NOVEMBER").Replace("92,000.00", "91,000.00")), master);

            // 9005 and 9006 join October; together with 9001 that makes three slips of 92,000.00
            // each, a total of 276,000.00.
            int added = store.AppendPayslipsToBatch(b.BatchId, Write(dir, "late.txt", OneSlip.Replace("9001", "9005") + "\r\n" + OneSlip.Replace("9001", "9006")), master, store.LoadConfig());

            // Reloaded from disk, so the totals checked are the saved ones.
            BatchFile after = store.LoadBatch(store.GetBatchPath(b.BatchId));
            Assert.Equal(new object[] { 2, 3, 276000.00m }, new object[] { added, after.TotalStaff, after.TotalNet });
            // The master the append saves must not count as a change made after the pending undo
            // snapshot.
            Assert.False(store.WasStaffMasterModifiedSinceSnapshot(store.GetPendingUndoSnapshot()));
        }

        [Fact]
        public void UndoLastUploadRemovesTheBatchAndItsStaff()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            store.ImportReportAsBatch(Write(dir, "WARD_B_OCT2026.txt", OneSlip), master);
            BatchFile wrong = store.ImportReportAsBatch(Write(dir, "WRONG_NOV_2026.txt", OneSlip.Replace("OCTOBER", "NOVEMBER").Replace("9001", "9999")), master);

            // Only the latest import is reversed: the November batch file goes, and the master
            // loses 9999 while keeping 9001 from October.
            store.UndoLastUpload();

            Dictionary<string, StaffContact> restored = store.LoadStaffMaster();
            Assert.False(File.Exists(store.GetBatchPath(wrong.BatchId)));
            Assert.False(restored.ContainsKey("9999"));
            Assert.True(restored.ContainsKey("9001"));
        }

        [Fact]
        public void DeleteBatchTakesLatestPayFromTheBatchesLeft()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            store.ImportReportAsBatch(Write(dir, "WARD_B_OCT2026.txt", OneSlip), master);
            BatchFile nov = store.ImportReportAsBatch(Write(dir, "WARD_B_NOV2026.txt", OneSlip.Replace("OCTOBER", "NOVEMBER").Replace("92,000.00", "91,000.00")), master);
            // After both imports the master shows the later November net of 91,000.00.
            Assert.Equal(91000m, master["9001"].LatestNetPay);

            // Deleting recomputes the latest figures from the batches still on disk, so 9001 falls
            // back to October.
            store.DeleteBatchSafely(nov.BatchId, master);

            Assert.False(File.Exists(store.GetBatchPath(nov.BatchId)));
            Assert.Equal(new object[] { "OCTOBER 2026", 92000m }, new object[] { master["9001"].LatestPeriod, master["9001"].LatestNetPay });
        }

        [Fact]
        public void HistoryTabListsStoredSlipsAndSkipsBatchesAndEntriesWithoutThem()
        {
            JsonStore store = new JsonStore(TestPaths.NewTempDir());
            store.ImportReportAsBatch(Write(TestPaths.NewTempDir(), "WARD_B_OCT2026.txt", OneSlip), store.LoadStaffMaster());
            // Hand-written batch files: NOV has null Entries and DEC has an entry with no Payslip,
            // and the history refresh must skip both.
            Write(store.BatchesDir, "NOV.json", "{\"BatchId\":\"NOV\",\"PeriodLabel\":\"NOVEMBER 2026\",\"Entries\":null}");
            Write(store.BatchesDir, "DEC.json", "{\"BatchId\":\"DEC\",\"PeriodLabel\":\"DECEMBER 2026\",\"Entries\":[{\"RecipientEmail\":\"a@b.lk\"}]}");
            using (MainForm mf = new MainForm())
            {
                // _store, RefreshHistoryTab and gridHistory are private, so the test reaches them
                // by reflection on a form that is never shown.
                const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                typeof(MainForm).GetField("_store", flags).SetValue(mf, store);
                typeof(MainForm).GetMethod("RefreshHistoryTab", flags).Invoke(mf, null);
                DataGridView grid = (DataGridView)typeof(MainForm).GetField("gridHistory", flags).GetValue(mf);
                // Column 0 holds the period and column 1 the employee number; only the imported
                // October slip is listed.
                Assert.Equal("OCTOBER 2026 9001", String.Join(";", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value)));
            }
        }

        [Fact]
        public void SlipWithoutEmpNoIsBlockedAndCanBeDeletedByItsPosition()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            // The second slip has its Emp No blanked, so parsing sets IsBlocked and the entry's
            // status becomes Blocked.
            BatchFile b = store.ImportReportAsBatch(Write(dir, "WARD_B_OCT2026.txt", OneSlip + "\r\n" + OneSlip.Replace("9001", "")), master);
            Assert.True(b.Entries[1].Payslip.IsBlocked);
            Assert.Equal("Blocked", b.Entries[1].DeliveryStatus);

            // With no employee number, the slip is picked by an empty EmpNo plus its 1-based
            // position, 2.
            Assert.True(store.DeletePersonPayslipFromBatch(b.BatchId, "", 2, master));

            BatchFile after = store.LoadBatch(store.GetBatchPath(b.BatchId));
            // The totals are recomputed after the removal: one staff member and 92,000.00 net.
            Assert.Equal(new object[] { 1, "9001", 92000m }, new object[] { after.TotalStaff, after.Entries[0].Payslip.EmpNo, after.TotalNet });
        }

        /// <summary>
        /// Joins every contact field that the CSV round trip must keep, so one string comparison
        /// covers them all.
        /// </summary>
        private static string ContactText(StaffContact c)
        {
            return String.Join("|", c.EmpNo, c.Name, c.Designation, c.SiteSec, c.Branch, c.Nic, c.Phone, c.WhatsApp, c.Email, c.Notes, c.Channel, c.Active);
        }

        [Fact]
        public void ContactsCsvGivesEntriesTheirEmailAndTheExportReadsBackUnchanged()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            BatchFile b = store.ImportReportAsBatch(Write(dir, "WARD_B_OCT2026.txt", OneSlip), master);
            // The header names the email column "E-mail Address" and leaves out some master
            // columns; the fields use a quoted comma and doubled quotes, and Active is given as
            // "yes" and "No".
            string csv = Write(dir, "contacts.csv", "Emp No,Name,Phone,E-mail Address,Notes,Active\r\n" +
                "9001,\"OFFICER, TEST A.\",0771234567,test.officer@hospital.example,\"says \"\"hi\"\"\",yes\r\n9002,LEFT STAFF,,,,No\r\n");

            Dictionary<string, StaffContact> loaded = PayslipEngine.LoadContacts(csv);
            Assert.Equal(new object[] { "OFFICER, TEST A.", "says \"hi\"", true, false }, new object[] { loaded["9001"].Name, loaded["9001"].Notes, loaded["9001"].Active, loaded["9002"].Active });
            // Merging gives 9001 an email; syncing then copies it onto the batch entry and sets
            // the entry to Pending.
            store.MergeContactsIntoMaster(master, loaded, true);
            store.SyncBatchEmailsFromMaster(b, master);
            Assert.Equal(new[] { "Pending", "test.officer@hospital.example" }, new[] { b.Entries[0].DeliveryStatus, b.Entries[0].RecipientEmail });

            string back = Path.Combine(dir, "staff_contacts.csv");
            PayslipEngine.ExportMasterToCsv(master, back);
            // Reading the export back must give the same count and the same value in every field
            // of every contact.
            Dictionary<string, StaffContact> again = PayslipEngine.LoadContacts(back);
            Assert.Equal(master.Count, again.Count);
            foreach (StaffContact c in master.Values) Assert.Equal(ContactText(c), ContactText(again[c.EmpNo]));
        }

        [Fact]
        public void ContactsFromAnXlsxWithNumericEmpNoCellsAndNoActiveColumn()
        {
            string xlsx = Path.Combine(TestPaths.NewTempDir(), "import.xlsx");
            // A minimal workbook holding only sharedStrings and one worksheet: the header and
            // email cells are shared-string indices (t="s"), while A2 and A3 are plain numbers.
            using (ZipArchive z = ZipFile.Open(xlsx, ZipArchiveMode.Create))
            {
                foreach (string[] part in new[] {
                    new[] { "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Emp No</t></si><si><t>Email</t></si><si><t>staff.one@hospital.example</t></si><si><t>staff.two@hospital.example</t></si></sst>" },
                    new[] { "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row><row r=\"2\"><c r=\"A2\"><v>4523</v></c><c r=\"B2\" t=\"s\"><v>2</v></c></row><row r=\"3\"><c r=\"A3\"><v>4863</v></c><c r=\"B3\" t=\"s\"><v>3</v></c></row></sheetData></worksheet>" } })
                {
                    using (StreamWriter sw = new StreamWriter(z.CreateEntry(part[0]).Open())) sw.Write(part[1]);
                }
            }

            // The numeric cells 4523 and 4863 become text keys; the header row adds no contact,
            // and with no Active column each contact defaults to active.
            Dictionary<string, StaffContact> c = PayslipEngine.LoadContacts(xlsx);

            Assert.Equal(2, c.Count);
            Assert.Equal(new object[] { "staff.one@hospital.example", "staff.two@hospital.example", true }, new object[] { c["4523"].Email, c["4863"].Email, c["4863"].Active });
        }

        [Fact]
        public void PayrollRegisterKeepsOnlyTheChosenBranchAndDeduction()
        {
            string dir = TestPaths.NewTempDir();
            JsonStore store = new JsonStore(dir);
            Dictionary<string, StaffContact> master = store.LoadStaffMaster();
            BatchFile b = store.ImportReportAsBatch(OctoberReport.WriteTxt(dir), master);
            string all = Path.Combine(dir, "all.csv"), some = Path.Combine(dir, "some.csv");

            // Without config or filters every slip is written; the second overload keeps only one
            // branch and adds a column for the chosen deduction head.
            PayslipEngine.ExportBatchRegisterCsv(b, master, all);
            PayslipEngine.ExportBatchRegisterCsv(b, master, store.LoadConfig(), "Site 1/ 10", "PROP.LOAN", some);

            string[] allLines = File.ReadAllLines(all);
            // 163 lines are a header, 161 staff rows and the TOTAL row, whose net sum is quoted
            // because of its thousands separators.
            Assert.Equal(163, allLines.Length);
            Assert.StartsWith("TOTAL,161 staff", allLines[162]);
            Assert.Contains("\"19,293,305.09\"", allLines[162]);
            // Slips 39, 78, 117 and 156 are on Site/Sec 1/ 10 with a PROP.LOAN of 8,750.00.
            string[] lines = File.ReadAllLines(some);
            // A header, 4 matching rows and TOTAL make 6 lines; 4 × 8,750.00 gives the 35,000.00
            // total.
            Assert.Equal(6, lines.Length);
            Assert.Contains("PROP.LOAN", lines[0]);
            Assert.StartsWith("TOTAL,4 staff", lines[5]);
            Assert.Contains("\"35,000.00\"", lines[5]);
        }

        [Fact]
        public void ImportContactsCommandUpdatesBatchesAndWritesContactsCsv()
        {
            string app = TestPaths.NewAppDir();
            JsonStore store = new JsonStore(app);
            BatchFile b = store.ImportReportAsBatch(Write(app, "WARD_B_OCT2026.txt", OneSlip), store.LoadStaffMaster());
            // With no contact email yet, the imported entry starts as Blocked.
            Assert.Equal("Blocked", b.Entries[0].DeliveryStatus);

            // Runs the program with --import-contacts on this data folder; it must exit 0, update
            // the stored batch and write staff_contacts.csv there.
            ProgramRun run = ProgramRun.Start(app, "--import-contacts", Write(app, "in.csv", "Emp No,Email\r\n9001,test.officer@hospital.example\r\n"));

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Equal("Pending", store.LoadBatch(store.GetBatchPath(b.BatchId)).Entries[0].DeliveryStatus);
            Assert.Equal("test.officer@hospital.example", PayslipEngine.LoadContacts(Path.Combine(app, "staff_contacts.csv"))["9001"].Email);
        }

        [Fact]
        public void RefreshBatchesCommandPutsLogoCurrencyAndFooterIntoMessages()
        {
            string app = TestPaths.NewAppDir();
            JsonStore store = new JsonStore(app);
            // Imported under a default AppConfig, so the message has no embedded logo yet.
            BatchFile b = store.ImportReportAsBatch(Write(app, "WARD_B_OCT2026.txt", OneSlip), store.LoadStaffMaster(), new AppConfig());
            Assert.DoesNotContain("data:image", b.Entries[0].MessageHtml);
            string png = Path.Combine(app, "logo.png");
            using (Bitmap bmp = new Bitmap(4, 4)) bmp.Save(png, ImageFormat.Png);
            AppConfig cfg = store.LoadConfig();
            // SaveCompanyLogo returns the stored logo path that config keeps; --refresh-batches
            // then rebuilds every stored message from the saved config.
            cfg.CompanyLogoPath = store.SaveCompanyLogo(png);
            cfg.CurrencySymbol = "USD";
            cfg.EmailFooterNote = "Ward B confidential";
            store.SaveConfig(cfg);

            ProgramRun run = ProgramRun.Start(app, "--refresh-batches");

            Assert.True(run.ExitCode == 0, run.Output);
            BatchSlipEntry e = store.LoadBatch(store.GetBatchPath(b.BatchId)).Entries[0];
            // The logo is embedded as a base64 data URI and money uses the configured symbol; the
            // HTML escapes & as &amp; while the plain text keeps it as is.
            Assert.Contains("src=\"data:image/png;base64,", e.MessageHtml);
            Assert.Contains("USD 92,000.00", e.MessageHtml);
            Assert.Contains("Ward B confidential", e.MessageHtml);
            Assert.Contains("W.&amp; 0.P.", e.MessageHtml);
            Assert.Contains("W.& 0.P.", e.MessagePlainText);
            Assert.Contains("USD 92,000.00", e.MessagePlainText);
        }

        [Theory]
        [InlineData("", "", "")]
        [InlineData("|SUB TOTAL        :    100,000.00    |", "|SUB TOTAL        :    100,500.00    |", "SUB TOTAL is 100,500.00")]
        [InlineData("| GROSS PAY        :   100,000.00    |", "| GROSS PAY        :   101,000.00    |", "GROSS PAY is 101,000.00")]
        [InlineData("|   TOT.DEDUCTION   :    8,000.00    |", "|   TOT.DEDUCTION   :    8,500.00    |", "TOT.DEDUCTION is 8,500.00")]
        [InlineData("| N E T  P A Y     :    92,000.00    |", "| N E T  P A Y     :    92,500.00    |", "NET PAY is 92,500.00")]
        public void ArithmeticMismatchIsAWarningNotAnError(string from, string to, string expected)
        {
            // The empty row leaves the slip untouched and expects no warnings; every other row
            // changes one figure so it no longer adds up with the rest.
            string text = from.Length == 0 ? OneSlip : OneSlip.Replace(from, to);
            PayslipRecord r = PayslipEngine.ParsePayslipFile(Write(TestPaths.NewTempDir(), "slip.txt", text))[0];

            // A mismatch is only warned about: the slip is not blocked, and the warning names the
            // line and the value read from it.
            Assert.False(r.IsBlocked);
            if (expected.Length == 0) Assert.Empty(r.Warnings);
            else Assert.Contains(r.Warnings, w => w.Contains(expected));
        }

        // APIT rule: GROSS PAY above 150,000.00 a month needs a deduction line whose label holds "APIT".
        [Theory]
        [InlineData("150,000.00", "W.& 0.P.", false)]
        [InlineData("150,000.01", "W.& 0.P.", true)]
        [InlineData("200,000.00", "APIT", false)]
        public void GrossAboveTheApitThresholdWithoutApitLineIsWarned(string gross, string deduction, bool warned)
        {
            decimal g = Decimal.Parse(gross.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture);
            // Replacing "100,000.00" changes BASIC, SUB TOTAL and GROSS PAY together and the net
            // is recomputed, so that only the APIT rule can warn; for example, 150,000.01 −
            // 8,000.00 = 142,000.01.
            string text = OneSlip.Replace("100,000.00", gross).Replace("92,000.00", PayslipEngine.FmtMoney(g - 8000m)).Replace("W.& 0.P.", deduction);
            PayslipRecord r = PayslipEngine.ParsePayslipFile(Write(TestPaths.NewTempDir(), "slip.txt", text))[0];

            Assert.Equal(warned, r.Warnings.Exists(w => w.Contains("APIT Tax")));
            // Exactly 150,000.00 draws no warning, and an APIT deduction line clears the warning
            // at 200,000.00.
            Assert.Equal(warned ? 1 : 0, r.Warnings.Count);
        }

        [Fact]
        public void ReconstructedBoxParsesBackToTheSameRecords()
        {
            string dir = TestPaths.NewTempDir();
            List<PayslipRecord> records = PayslipEngine.ParsePayslipFile(OctoberReport.WriteTxt(dir));
            // The altered slip carries two warnings, so the round trip also checks that warnings
            // survive.
            PayslipRecord odd = PayslipEngine.ParsePayslipFile(Write(dir, "odd.rpt", AcmeSlip.Replace("SUB TOTAL        :     50,000.00", "SUB TOTAL        :     50,500.00")))[0];
            Assert.Equal(2, odd.Warnings.Count);
            // The index is set to the slip's position in the combined list, so the reparsed index
            // matches.
            odd.SlipIndex = records.Count + 1;
            records.Add(odd);
            StringBuilder sb = new StringBuilder();
            // Each record is rendered back to boxed text under a default config, and all of them
            // go into one file.
            foreach (PayslipRecord r in records) sb.AppendLine(PayslipEngine.ReconstructBoxedSlipText(r, new AppConfig()));

            List<PayslipRecord> again = PayslipEngine.ParsePayslipFile(Write(dir, "rebuilt.txt", sb.ToString()));

            // Comparing pretty JSON checks every field, warnings and indexes included, in a single
            // assertion.
            Assert.Equal(JsonStore.SerializePretty(records), JsonStore.SerializePretty(again));
        }

        [Theory]
        [InlineData("0771234567", "94771234567")]
        [InlineData("+94 77 123 4567", "94771234567")]
        [InlineData("0094 77 123 4567", "94771234567")]
        [InlineData("771234567", "94771234567")]
        [InlineData("+44 20 7946 0958", "442079460958")]
        [InlineData("12345", "")]
        [InlineData("call me", "")]
        [InlineData("", "")]
        public void PhoneBecomesWaMeDigits(string raw, string expected)
        {
            // Local numbers starting 0 and bare nine-digit numbers get 94; + and 00 prefixes are
            // stripped; other country codes keep their digits; too few digits, or none, give "".
            Assert.Equal(expected, PayslipEngine.NormalizeSlPhone(raw));
        }

        [Fact]
        public void AuditLogWritesItsHeaderOnce()
        {
            string logs = Path.Combine(TestPaths.NewTempDir(), "logs");
            // Each call appends one row; the call that creates the file also writes the header.
            PayslipEngine.AppendAuditLogCsv(logs, "B1", "9001", "OFFICER, TEST", "a@hospital.example", 92000m, "Sent", "OK", "hr1");
            PayslipEngine.AppendAuditLogCsv(logs, "B1", "9002", "SECOND", "b@hospital.example", 1m, "Failed", "550 refused", "hr1");

            // Both rows land in one CSV after a single header; the name containing a comma and the
            // formatted money are quoted, and plain text is left bare.
            string[] lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(logs, "*.csv")));
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Timestamp,", lines[0]);
            Assert.Contains(",\"OFFICER, TEST\",a@hospital.example,\"92,000.00\",Sent,", lines[1]);
            Assert.Contains(",Failed,550 refused,", lines[2]);
        }
    }
}
