/*
 * Exercises the payroll reports end to end. Most tests write boxed slip text with Slip and load it
 * with Import the way the program's upload does. They then check the engine's variance audit,
 * deduction schedules, annual and monthly branch reports and salary certificate, including their
 * CSV and HTML output. Smaller cases skip parsing and build batches directly with Rec and Batch.
 * Each test gets its own temporary JsonStore, and Import fills the shared _master with the staff
 * it reads, which later steps index and edit; dialog tests read private controls through Field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    /// <summary>Variance audit, deduction schedules, annual / monthly branch reports, salary certificate and their dialogs.</summary>
    public class ReportTests
    {
        /// <summary>
        /// xUnit creates a fresh instance for every test, so every test imports into its own empty
        /// store folder.
        /// </summary>
        private readonly JsonStore _store = new JsonStore(TestPaths.NewTempDir());
        /// <summary>
        /// Only the company name is set; tests that need branches add them to this config
        /// themselves.
        /// </summary>
        private readonly AppConfig _cfg = new AppConfig { CompanyName = "Test Hospital" };
        /// <summary>
        /// Starts empty and is filled by Import; keys ignore case.
        /// </summary>
        private readonly Dictionary<string, StaffContact> _master = new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One boxed slip. Deductions are "LABEL:amount"; "memo LABEL:amount" is printed after
        /// TOT.DEDUCTION. emp null leaves the Emp No line out.
        /// </summary>
        private static string Slip(string period, string emp, string site, decimal basic, params string[] deds)
        {
            List<string> l = new List<string> { "*------------------------------------*", "|  TEST HOSPITAL  |", "|PAY REPORT FOR MON :   " + period + " |" };
            if (emp != null) l.Add("| Emp No.  :   " + emp + " |");
            // With emp null the name line still appears, reading just STAFF MEMBER, so the import
            // gets a named slip that has no Emp No.
            l.Add("| STAFF MEMBER " + emp + " |");
            l.Add("| NURSING OFFICER  Site/Sec:   " + site + " |");
            l.Add("| E A R N I N G S |");
            l.Add("|   BASIC           :  " + PayslipEngine.FmtMoney(basic) + " |");
            l.Add("|SUB TOTAL        :    " + PayslipEngine.FmtMoney(basic) + " |");
            l.Add("| GROSS PAY        :   " + PayslipEngine.FmtMoney(basic) + " |");
            l.Add("| D E D U C T I O N S |");
            // Worked example: basic 100000 with W.& 0.P.:8000 and memo UNION:250 gives
            // TOT.DEDUCTION 8,000.00, then the UNION line, then net 92,000.00.
            decimal tot = 0m;
            List<string> memo = new List<string>();
            foreach (string d in deds)
            {
                // The last colon splits the label from the amount, so a label may itself contain
                // colons; the invariant culture makes the decimal point parse under any system
                // locale.
                int c = d.LastIndexOf(':');
                decimal amt = Decimal.Parse(d.Substring(c + 1), System.Globalization.CultureInfo.InvariantCulture);
                string line = "|   " + d.Substring(0, c).Replace("memo ", "") + " :  " + PayslipEngine.FmtMoney(amt) + " |";
                // Memo lines are held back and never added to tot, so they print after
                // TOT.DEDUCTION and leave the net unchanged.
                if (d.StartsWith("memo ")) memo.Add(line);
                else { l.Add(line); tot += amt; }
            }
            l.Add("|   TOT.DEDUCTION   :    " + PayslipEngine.FmtMoney(tot) + " |");
            l.AddRange(memo);
            // Net is basic minus the counted deductions only.
            l.Add("| N E T  P A Y     :    " + PayslipEngine.FmtMoney(basic - tot) + " |");
            // The PAID figure uses a plain two-decimal format without thousands separators, unlike
            // the FmtMoney lines above.
            l.Add("| B/F:0.00 PAID: " + (basic - tot).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " C/R:0.00 |");
            l.Add("*------------------------------------*");
            // Lines are joined with CRLF, and Import joins whole slips the same way.
            return String.Join("\r\n", l);
        }

        /// <summary>A report file of the slips, imported as the program's upload does.</summary>
        private BatchFile Import(string fileName, params string[] slips)
        {
            // Each import writes to its own temp folder, so tests can reuse file names such as
            // OCT.txt.
            string path = Path.Combine(TestPaths.NewTempDir(), fileName);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(path, String.Join("\r\n", slips), new UTF8Encoding(false));
            // Besides returning the batch, this adds the slips' staff to _master, which later
            // asserts index by Emp No.
            return _store.ImportReportAsBatch(path, _master, _cfg);
        }

        private static PayslipRecord Rec(string emp, decimal net)
        {
            // Gross equals net and the site is 1/ 10, so the reported branch is Site 1/ 10 unless
            // a test changes SiteSec afterwards.
            return new PayslipRecord { EmpNo = emp, Name = "Staff " + emp, NetPay = net, GrossPay = net, SiteSec = "1/ 10" };
        }

        private static BatchFile Batch(string period, params PayslipRecord[] recs)
        {
            // BatchId is the period with spaces turned into underscores; nothing is written to
            // disk.
            BatchFile b = new BatchFile { BatchId = period.Replace(' ', '_'), PeriodLabel = period };
            foreach (PayslipRecord r in recs) b.Entries.Add(new BatchSlipEntry { Payslip = r });
            return b;
        }

        private static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name through reflection, letting tests reach
            // dialog controls.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // ─── Variance & audit ────────────────────────────────────────

        [Fact]
        public void VarianceAuditComparesTwoImportedMonthsAndExportsCsv()
        {
            // September: 101 nets 100000 - 8000 = 92000, 102 nets 50000, and 103 appears only
            // here.
            BatchFile sep = Import("SEP.txt",
                Slip("SEPTEMBER 2026", "101", "2/ 05", 100000m, "W.& 0.P.:8000"),
                Slip("SEPTEMBER 2026", "102", "2/ 05", 50000m),
                Slip("SEPTEMBER 2026", "103", "1/ 10", 60000m));
            // October: 101 nets 142000 - 4000 = 138000, 102 is unchanged, 104 is new and the last
            // slip has no Emp No.
            BatchFile oct = Import("OCT.txt",
                Slip("OCTOBER 2026", "101", "2/ 05", 142000m, "W.& 0.P.:4000"),
                Slip("OCTOBER 2026", "102", "2/ 05", 50000m),
                Slip("OCTOBER 2026", "104", "1/ 10", 70000m),
                Slip("OCTOBER 2026", null, "1/ 10", 40000m));

            // October is the current batch and September the previous one; 15 is the percent
            // threshold.
            List<VarianceAuditRow> rows = PayslipEngine.BuildVarianceAndAuditReport(oct, sep, _master, 15m, _cfg);

            VarianceAuditRow up = rows.Single(r => r.EmpNo == "101");
            // 138000 - 92000 = 46000, which is 50.0 percent of 92000 and so beyond twice the 15
            // percent threshold, hence HIGH.
            Assert.Equal(new object[] { "HIGH", "Net Variance", 92000m, 138000m, 46000m, 50.0m, "Site 2/ 05" },
                new object[] { up.Severity, up.Category, up.PrevNetPay, up.CurrNetPay, up.NetDiff, up.ChangePercent, up.Branch });
            // Unchanged staff yield no row at all.
            Assert.DoesNotContain(rows, r => r.EmpNo == "102");
            Assert.Equal("Missing vs Prev", rows.Single(r => r.EmpNo == "103").Category);
            Assert.Equal("New Staff", rows.Single(r => r.EmpNo == "104").Category);
            // The slip without an Emp No comes through with an empty Emp No and is reported as
            // blocked.
            VarianceAuditRow blocked = rows.Single(r => r.EmpNo == "");
            Assert.Equal("HIGH", blocked.Severity);
            Assert.Equal("Error (Blocked)", blocked.Category);
            // HIGH rows come first.
            Assert.Equal(new[] { "HIGH", "HIGH" }, rows.Take(2).Select(r => r.Severity));

            string csv = Path.Combine(TestPaths.NewTempDir(), "v.csv");
            // The CSV names the compared period, and its money columns carry thousands separators,
            // so those fields are quoted.
            PayslipEngine.ExportVarianceAuditCsv(rows, oct.PeriodLabel, sep.PeriodLabel, csv);
            string text = File.ReadAllText(csv);
            Assert.Contains("Compared With,SEPTEMBER 2026", text);
            Assert.Contains("HIGH,Net Variance,101,STAFF MEMBER 101,Site 2/ 05,\"92,000.00\",\"138,000.00\",\"46,000.00\",50.0,", text);
        }

        /// <summary>
        /// Change is measured against the previous net: 130 is +30 percent, exactly twice 15, so
        /// HIGH; 129 stays MEDIUM; 115 sits exactly on the threshold; 86 is -14 percent, under it,
        /// so no row; 60 is -40 percent, HIGH in either direction; a previous net of 0 also gives
        /// HIGH.
        /// </summary>
        [Theory]
        [InlineData(100, 130, "HIGH")]
        [InlineData(100, 129, "MEDIUM")]
        [InlineData(100, 115, "MEDIUM")]
        [InlineData(100, 86, null)]
        [InlineData(100, 60, "HIGH")]
        [InlineData(0, 100, "HIGH")]
        public void NetVarianceIsMediumFromTheThresholdAndHighFromTwiceIt(int prevNet, int currNet, string severity)
        {
            // The master is passed as null and the config is left out, so the engine is run
            // without either.
            List<VarianceAuditRow> rows = PayslipEngine.BuildVarianceAndAuditReport(
                Batch("OCTOBER 2026", Rec("7", currNet)), Batch("SEPTEMBER 2026", Rec("7", prevNet)), null, 15m);
            // SingleOrDefault yields null when no Net Variance row exists, matching the null case.
            Assert.Equal(severity, rows.Where(r => r.Category == "Net Variance").Select(r => r.Severity).SingleOrDefault());
        }

        [Fact]
        public void WithoutPreviousBatchOnlyBlockedSlipsAndWarningsAreListed()
        {
            // A warning alone does not block the slip; it yields a MEDIUM Audit Warning row.
            PayslipRecord warned = Rec("8", 500m);
            warned.Warnings.Add("Deductions add up to 1.00 but TOT.DEDUCTION is 2.00");
            // An entry in Errors marks the slip as blocked.
            PayslipRecord blocked = Rec("", 300m);
            blocked.Errors.Add("Missing Emp No");
            // Without a previous batch no variance is worked out, and staff 9, being clean, is not
            // listed.
            List<VarianceAuditRow> rows = PayslipEngine.BuildVarianceAndAuditReport(Batch("OCTOBER 2026", Rec("9", 100m), warned, blocked), null, null, 15m);
            // HIGH is listed before MEDIUM; the blocked row's Emp No is empty, hence the trailing
            // space in its text.
            Assert.Equal(new[] { "HIGH Error (Blocked) ", "MEDIUM Audit Warning 8" }, rows.Select(r => r.Severity + " " + r.Category + " " + r.EmpNo));
        }

        // ─── Deduction schedules ─────────────────────────────────────

        [Fact]
        public void DeductionSchedulesOfAnImportedBatchAreFilteredExportedAndPrinted()
        {
            // Three W.& 0.P. lines (8000 + 4000 + 4800 = 16800), one APIT of 1500 and two memo
            // UNION lines of 250.
            BatchFile oct = Import("OCT.txt",
                Slip("OCTOBER 2026", "101", "2/ 05", 100000m, "W.& 0.P.:8000", "APIT:1500", "memo UNION:250"),
                Slip("OCTOBER 2026", "102", "2/ 05", 50000m, "W.& 0.P.:4000", "memo UNION:250"),
                Slip("OCTOBER 2026", "103", "1/ 10", 60000m, "W.& 0.P.:4800"));
            // Set after the import, so the NIC in the schedule row is seen to come from the
            // master.
            _master["101"].Nic = "199012345678";

            List<DeductionScheduleSummary> all = PayslipEngine.BuildDeductionSchedules(oct, _master);
            // Memo heads carry IsMemoItem true, and the UNION memo total is 2 x 250 = 500.
            Assert.Equal(new[] { "W.& 0.P. False 3 16800", "APIT False 1 1500", "UNION True 2 500" },
                all.Select(s => s.DeductionName + " " + s.IsMemoItem + " " + s.StaffCount + " " + s.TotalAmount.ToString("0")));
            // Rows carry the slip's basic pay beside the deducted amount.
            DeductionScheduleRow row = all[0].Rows[0];
            Assert.Equal(new object[] { "101", "STAFF MEMBER 101", "Site 2/ 05", "199012345678", 8000m, 100000m },
                new object[] { row.EmpNo, row.Name, row.Branch, row.Nic, row.Amount, row.Basic });

            // The branch filter matches regardless of case and leaves only 103's W.& 0.P. row;
            // heads with no rows in that branch disappear.
            List<DeductionScheduleSummary> site = PayslipEngine.BuildDeductionSchedules(oct, _master, "site 1/ 10", _cfg);
            Assert.Equal("W.& 0.P. 103", String.Join(";", site.Select(s => s.DeductionName + " " + String.Join(",", s.Rows.Select(r => r.EmpNo)))));
            // An unknown branch gives an empty list rather than an error.
            Assert.Empty(PayslipEngine.BuildDeductionSchedules(oct, _master, "NO SUCH BRANCH", _cfg));

            string dir = TestPaths.NewTempDir();
            PayslipEngine.ExportAllDeductionsSummaryCsv(all, oct.PeriodLabel, Path.Combine(dir, "sum.csv"));
            string sum = File.ReadAllText(Path.Combine(dir, "sum.csv"));
            // Memo heads are labelled as not counted, and the total below is 16800 + 1500 = 18300,
            // without the 500.
            Assert.Contains("UNION,Memo (not counted),2,500.00", sum);
            // Memo heads stay out of the total, as out of TOT.DEDUCTION.
            Assert.Contains("TOTAL DEDUCTIONS,,,\"18,300.00\"", sum);
            PayslipEngine.ExportDeductionScheduleCsv(all[0], oct.PeriodLabel, Path.Combine(dir, "one.csv"));
            // Each schedule row begins with a running number and lists basic pay before the
            // amount.
            Assert.Contains("1,101,STAFF MEMBER 101,Site 2/ 05,199012345678,\"100,000.00\",\"8,000.00\"", File.ReadAllText(Path.Combine(dir, "one.csv")));

            string html = PayslipEngine.GeneratePrintableDeductionHtml(_cfg, "", new byte[] { 1, 2 }, all[0], oct.PeriodLabel, "", "2026-11-01");
            // The ampersand in the head name comes out HTML-escaped, and with no branch chosen the
            // page reads All Branches.
            Assert.Contains("DEDUCTION SCHEDULE - W.&amp; 0.P.", html);
            Assert.Contains("<td class='n'>16,800.00</td>", html);
            Assert.Contains("All Branches", html);

            using (DeductionScheduleDialog dlg = new DeductionScheduleDialog(oct, _master, _cfg))
            {
                // The dialog is shown so that its layout runs before the splitter distance is
                // read.
                dlg.Show();
                Assert.Equal(400, dlg.Controls.OfType<SplitContainer>().Single().SplitterDistance);
                // Closing it raises no UI error (the program shows those in its error box).
                Exception uiError = null;
                // The handler is attached only around Close and removed straight after, so it
                // cannot outlive this test.
                System.Threading.ThreadExceptionEventHandler onError = (s, e) => uiError = e.Exception;
                Application.ThreadException += onError;
                dlg.Close();
                Application.ThreadException -= onError;
                Assert.Null(uiError);
            }
        }

        [Fact]
        public void SlipLinesOfOneHeadAddUpZeroLinesAreLeftOutAndMemoHeadsStayApart()
        {
            PayslipRecord r = Rec("5", 1000m);
            // The two LOAN lines differ in case and a trailing space yet merge into one row of 100
            // + 50 = 150; the zero STAMP line makes no head; the memo LOAN of 70 forms a separate
            // memo head.
            r.Deductions.Add(new MoneyItem { Label = "LOAN", Amount = 100m });
            r.Deductions.Add(new MoneyItem { Label = "loan ", Amount = 50m });
            r.Deductions.Add(new MoneyItem { Label = "STAMP", Amount = 0m });
            r.MemoItems.Add(new MoneyItem { Label = "LOAN", Amount = 70m });
            // A null master still yields schedules.
            List<DeductionScheduleSummary> s = PayslipEngine.BuildDeductionSchedules(Batch("OCTOBER 2026", r), null);
            Assert.Equal(new[] { "LOAN False 1 150", "LOAN True 1 70" }, s.Select(x => x.DeductionName + " " + x.IsMemoItem + " " + x.Rows.Count + " " + x.TotalAmount.ToString("0")));
        }

        // ─── Annual & monthly reports ────────────────────────────────

        [Fact]
        public void AnnualReportAddsUpImportedMonthsInCalendarOrderAndIsExported()
        {
            // October is split over two files: 101 nets 99000 and 102 nets 50000 in one, 103 nets
            // 30000 in the other, 179000 together.
            BatchFile oct = Import("OCT_A.txt", Slip("OCTOBER 2026", "101", "2/ 05", 100000m, "APIT:1000"), Slip("OCTOBER 2026", "102", "1/ 10", 50000m));
            BatchFile octB = Import("OCT_B.txt", Slip("OCTOBER 2026", "103", "1/ 10", 30000m));
            // September adds 101 at 90000 - 900 = 89100.
            BatchFile sep = Import("SEP.txt", Slip("SEPTEMBER 2026", "101", "2/ 05", 90000m, "APIT:900"));
            // From another year, so the report for 2026 leaves it out.
            BatchFile old = Import("OCT_2025.txt", Slip("OCTOBER 2025", "101", "2/ 05", 80000m));
            // Listed out of order to show months are sorted by calendar month, not by list
            // position.
            List<BatchFile> all = new List<BatchFile> { oct, old, octB, sep };

            // Empty branch and deduction filters mean all branches and all heads.
            AnnualReportSummary rep = PayslipEngine.BuildAnnualReportSummary(all, _master, _cfg, 2026, "", "");
            Assert.Equal(new[] { "9 SEPTEMBER 2026 1 89100", "10 OCTOBER 2026 3 179000" },
                rep.Months.Select(m => m.MonthOrder + " " + m.PeriodLabel + " " + m.StaffCount + " " + m.TotalNet.ToString("0")));
            Assert.Equal(2, rep.MonthsIncluded);
            // 89100 + 179000 = 268100 net; deductions are 900 + 1000 = 1900.
            Assert.Equal(268100m, rep.TotalNet);
            Assert.Equal(1900m, rep.TotalDeductions);
            // Branch staff counts count slips, not people: Site 2/ 05 has 101 twice (99000 + 89100
            // = 188100), and Site 1/ 10 has 102 and 103 (50000 + 30000).
            Assert.Equal(new[] { "Site 1/ 10 2 80000", "Site 2/ 05 2 188100" }, rep.Branches.Select(b => b.BranchName + " " + b.StaffCount + " " + b.TotalNet.ToString("0")));

            string csv = Path.Combine(TestPaths.NewTempDir(), "annual.csv");
            PayslipEngine.ExportAnnualReportCsv(rep, csv);
            string text = File.ReadAllText(csv);
            Assert.Contains("ANNUAL REPORT SUMMARY,2026", text);
            // Columns are staff, gross, deductions and net; October's gross is 100000 + 50000 +
            // 30000 = 180000, and the total gross adds September's 90000.
            Assert.Contains("OCTOBER 2026,3,\"180,000.00\",\"1,000.00\",\"179,000.00\"", text);
            Assert.Contains("TOTAL,,\"270,000.00\",\"1,900.00\",\"268,100.00\"", text);

            string html = PayslipEngine.GenerateAnnualSummaryReportHtml(_cfg, "", null, rep, "2026-12-31");
            Assert.Contains("ANNUAL PAYROLL &amp; BRANCH SUMMARY - 2026", html);
            Assert.Contains("<td>Site 1/ 10</td><td class='n'>2</td>", html);
        }

        [Fact]
        public void AnnualReportFollowsBranchAndDeductionFilters()
        {
            PayslipRecord a = Rec("1", 1000m);
            a.Deductions.Add(new MoneyItem { Label = "APIT", Amount = 40m });
            // a stays at the default site with a 40 APIT line; b moves to 2/ 05 and appears in
            // both months.
            PayslipRecord b = Rec("2", 2000m);
            b.SiteSec = "2/ 05";
            List<BatchFile> all = new List<BatchFile> { Batch("NOVEMBER 2026", a, b), Batch("DECEMBER 2026", b) };

            // Only b's branch survives, and its two months give 2000 + 2000 = 4000.
            AnnualReportSummary byBranch = PayslipEngine.BuildAnnualReportSummary(all, null, null, 2026, "Site 2/ 05", "");
            Assert.Equal(new[] { "Site 2/ 05" }, byBranch.Branches.Select(x => x.BranchName));
            Assert.Equal(4000m, byBranch.TotalNet);

            // The lowercase filter still matches APIT, and only slips carrying that head count, so
            // the net is a's 1000 alone.
            AnnualReportSummary byDed = PayslipEngine.BuildAnnualReportSummary(all, null, null, 2026, "", "apit");
            // December has no APIT line, so it drops out.
            Assert.Equal(new[] { 11 }, byDed.Months.Select(m => m.MonthOrder));
            Assert.Equal(40m, byDed.TotalSelectedDeduction);
            Assert.Equal(1000m, byDed.TotalNet);
        }

        [Fact]
        public void MonthlyBranchReportShowsBranchDetailsAndStaffOnlyWhenAsked()
        {
            // 101 sits at 2/ 05 with APIT, and 102 at 1/ 10.
            BatchFile oct = Import("OCT.txt",
                Slip("OCTOBER 2026", "101", "2/ 05", 100000m, "APIT:1000"),
                Slip("OCTOBER 2026", "102", "1/ 10", 50000m));
            // The branch definition ties site code 2/ 05 to Ward Two, with details text shown
            // under the name.
            _cfg.Branches.Add(new BranchDefinition { Code = "W2", Name = "Ward Two", Details = "Block B | Ext 204", SiteSecCode = "2/ 05" });
            // Clearing 101's master branch leaves the site code as its only link to Ward Two.
            _master["101"].Branch = "";

            // The false flag leaves staff lines out, so no staff name appears.
            string brief = PayslipEngine.GenerateMonthlyBranchReportHtml(_cfg, "", null, oct, _master, "", "", false, "2026-11-01");
            Assert.Contains("MONTHLY BRANCH PAYROLL - OCTOBER 2026", brief);
            Assert.Contains("<b>Ward Two</b><div class='det'>Block B | Ext 204</div>", brief);
            Assert.Contains("011 5550100", brief);
            Assert.DoesNotContain("STAFF MEMBER 101", brief);

            // A lowercase branch name still selects Ward Two; the APIT filter adds an APIT column,
            // and the true flag lists staff with their designation.
            string detail = PayslipEngine.GenerateMonthlyBranchReportHtml(_cfg, "", null, oct, _master, "ward two", "APIT", true, "2026-11-01");
            Assert.Contains("<td>101</td><td>STAFF MEMBER 101</td><td>NURSING OFFICER</td>", detail);
            Assert.Contains("<th class='n'>APIT</th>", detail);
            // 102 is at another site and is filtered out.
            Assert.DoesNotContain("STAFF MEMBER 102", detail);
        }

        // ─── Salary certificate ──────────────────────────────────────

        [Fact]
        public void SalaryCertificateListsTheLastMonthsOldestFirstWithTheAverage()
        {
            List<BatchFile> batches = new List<BatchFile>();
            // Months are imported out of order, and each basic pay grows with the month name's
            // length: JULY 104000, AUGUST 106000, OCTOBER 107000, SEPTEMBER 109000.
            foreach (string m in new[] { "SEPTEMBER", "JULY", "OCTOBER", "AUGUST" })
            {
                batches.Add(Import(m + ".txt", Slip(m + " 2026", "101", "2/ 05", 100000m + m.Length * 1000m)));
            }
            StaffContact sc = _master["101"];
            sc.Nic = "NIC-101";

            // Asking for 3 months out of four leaves JULY, the oldest, out.
            string html = PayslipEngine.GenerateSalaryCertificateHtml(_cfg, "", null, sc, "", batches, 3, "Bank Manager", "REF/7", "2026-11-11");
            Assert.Contains("OFFICIAL SALARY CERTIFICATE", html);
            Assert.Contains("011 5550100", html);
            Assert.Contains("To: <b>Bank Manager</b>", html);
            Assert.Contains("NIC: <b>NIC-101</b>", html);
            Assert.DoesNotContain("JULY 2026", html);
            // Oldest first: AUGUST precedes SEPTEMBER, which precedes OCTOBER, in the page.
            int aug = html.IndexOf("<td>AUGUST 2026</td>"), sep = html.IndexOf("<td>SEPTEMBER 2026</td>"), oct = html.IndexOf("<td>OCTOBER 2026</td>");
            Assert.True(aug > 0 && aug < sep && sep < oct, "months out of order");
            // (106,000 + 109,000 + 107,000) / 3
            Assert.Contains("<td class='n'>107,333.33</td></tr>", html);

            // A staff member with no slips in any batch still gets a page, which says none was
            // found.
            string none = PayslipEngine.GenerateSalaryCertificateHtml(_cfg, "", null, new StaffContact { EmpNo = "999", Name = "Nobody" }, "", batches, 3, "", "R", "2026-11-11");
            Assert.Contains("No stored payslip was found", none);
        }

        // ─── Dialogs ─────────────────────────────────────────────────

        [Fact]
        public void BranchSummaryDialogShowsTheChosenBatchOrTheLatestProfiles()
        {
            // Site 2/ 05 holds 101 and 102, with 150000 net between them; 103 is at 1/ 10.
            BatchFile oct = Import("OCT.txt", Slip("OCTOBER 2026", "101", "2/ 05", 100000m), Slip("OCTOBER 2026", "102", "2/ 05", 50000m), Slip("OCTOBER 2026", "103", "1/ 10", 10000m));
            using (BranchSummaryDialog dlg = new BranchSummaryDialog(_store, _cfg, new List<BatchFile> { oct }, _master))
            {
                // The grid is read without showing the dialog, so it is filled when the dialog is
                // built.
                DataGridView grid = Field<DataGridView>(dlg, "grid");
                // Reads the second row's first, second and sixth cells, expecting the Site 2/ 05
                // name, its two staff and their net total.
                Assert.Equal("Site 2/ 05 2 150,000.00", grid.Rows[1].Cells[0].Value + " " + grid.Rows[1].Cells[1].Value + " " + grid.Rows[1].Cells[5].Value);
                // Source index 0 switches to the staff profiles: column 6 hides, and the two
                // branches remain as rows.
                Field<ComboBox>(dlg, "cmbSource").SelectedIndex = 0;
                Assert.False(grid.Columns[6].Visible);
                Assert.Equal(2, grid.Rows.Count);
            }
        }

        [Fact]
        public void BranchReportsDialogStartsFromTheMainWindowFiltersAndWritesTheAnnualReport()
        {
            BatchFile sep = Import("SEP.txt", Slip("SEPTEMBER 2026", "101", "2/ 05", 100000m, "APIT:1000"), Slip("SEPTEMBER 2026", "102", "1/ 10", 50000m, "APIT:500"));
            BatchFile old = Import("OLD.txt", Slip("MARCH 2025", "101", "2/ 05", 100000m, "APIT:1000"));
            // The last two arguments carry the main window's branch and deduction filters, typed
            // in lowercase.
            using (BranchReportsDialog dlg = new BranchReportsDialog(_store, _cfg, new List<BatchFile> { old, sep }, sep, _master, "site 1/ 10", "apit"))
            {
                // Lowercase inputs are matched to the listed spellings.
                Assert.Equal("Site 1/ 10", Field<ComboBox>(dlg, "cmbBranch").SelectedItem);
                Assert.Equal("APIT", Field<ComboBox>(dlg, "cmbDed").SelectedItem);
                // The year shown is 2026, so the 2025 batch adds nothing to the annual line.
                Assert.Equal("2026", Field<ComboBox>(dlg, "cmbYear").SelectedItem);
                // sep, the batch handed in as current, is expected at index 1 of the batch list.
                Assert.Equal(1, Field<ComboBox>(dlg, "cmbBatch").SelectedIndex);
                // Only 102 is at Site 1/ 10 with APIT: 50000 - 500 = 49500, in one month.
                Assert.Equal("1 month(s) with data  |  Net: LKR 49,500.00", Field<Label>(dlg, "lblAnnual").Text);
            }
        }

        [Fact]
        public void SalaryCertificateDialogWritesTheCertificateWithTheChosenFields()
        {
            // The file lands in the shared temp folder: an Emp No of this run alone keeps other runs' files apart.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The Emp No holds a slash and this run's id, and the import adds that staff member to
            // _master for the lookup below.
            BatchFile sep = Import("SEP.txt", Slip("SEPTEMBER 2026", "A/" + id, "2/ 05", 100000m), Slip("SEPTEMBER 2026", "102", "1/ 10", 50000m));
            using (SalaryCertificateDialog dlg = new SalaryCertificateDialog(_cfg, _store, _master["A/" + id], new List<BatchFile> { sep }))
            {
                // The private text boxes are filled directly before the private Generate method is
                // called through reflection.
                Field<TextBox>(dlg, "txtTo").Text = "The Bank Manager";
                Field<TextBox>(dlg, "txtRef").Text = "REF/99";
                // Opening the page fails where no program opens .html (as under Mono here); the
                // file is written before that.
                try { dlg.GetType().GetMethod("Generate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, null); }
                catch (TargetInvocationException) { }
                // The file name drops the slash of A/ and ends in a suffix that the wildcard
                // matches; exactly one such file is expected.
                string file = Assert.Single(Directory.GetFiles(Path.GetTempPath(), "Salary_Certificate_A" + id + "_*.html"));
                byte[] bytes = File.ReadAllBytes(file);
                string html = Encoding.UTF8.GetString(bytes);
                // Deleted once read, so the shared temp folder does not gather certificates.
                File.Delete(file);
                // The page starts with the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                Assert.Contains("To: <b>The Bank Manager</b>", html);
                Assert.Contains("Ref No: <b>REF/99</b>", html);
                Assert.Contains("<td class='n'>100,000.00</td>", html);
            }
        }
    }
}
