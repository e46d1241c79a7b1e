/*
 * Runs an end-to-end check of the payroll storage, import and reporting layer against a throwaway
 * data folder in the system temp directory. A failed expectation is recorded and the run carries
 * on. One JsonStore rooted in that folder handles config persistence, report import, contact
 * mapping, slip append and delete, undo, backup and restore, and report generation. Later steps
 * read the batches, staff master and config that earlier steps leave on disk, so the steps must
 * run in the order written. A UTF-8 text report is written, and the return value is 0 when all
 * checks pass, 1 when any fail, and 2 when an exception stops the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    /// <summary>
    /// Holds no state between runs: each call to Run builds its own failure list and its own
    /// GUID-named temp folder, so repeated or parallel runs do not share data.
    /// </summary>
    internal static class SelfTestRunner
    {
        /// <summary>
        /// Adds the message with a "FAIL: " prefix instead of throwing, so one broken expectation
        /// does not hide the checks after it; a true condition adds nothing.
        /// </summary>
        private static void Assert(bool cond, string msg, List<string> failures)
        {
            if (!cond) failures.Add("FAIL: " + msg);
        }

        /// <summary>
        /// reportPath is the payroll report to import and may be replaced by a generated file.
        /// reportOutPath receives the summary. The return value is 0 for no failures, 1 for one or
        /// more failed checks, and 2 when an exception ends the run early.
        /// </summary>
        public static int Run(string reportPath, string reportOutPath)
        {
            List<string> report = new List<string>();
            List<string> failures = new List<string>();
            // The "N" format gives 32 hex digits with no hyphens, so every run gets its own folder
            // name and cannot reuse files from an earlier run.
            string tempDir = Path.Combine(Path.GetTempPath(), "HospitalPayslipJsonTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                // 1) Config save/load, then OCTOBER batch parse from .docx OR fallback .txt
                JsonStore store = new JsonStore(tempDir);
                // The password is stored only in protected form; the assertions after the save and
                // reload check that it decrypts back to the same text.
                AppConfig cfg = new AppConfig
                {
                    EmailProvider = "Gmail",
                    SenderEmail = "accounts@payroll.example",
                    EncryptedPassword = JsonStore.ProtectSecret("abcd efgh ijkl mnop"),
                    LastConnectionVerified = true,
                    LastVerifiedAt = "2026-11-11 09:55:00"
                };
                store.SaveConfig(cfg);
                AppConfig cfg2 = store.LoadConfig();
                Assert(File.Exists(store.ConfigPath), "config.json not saved", failures);
                Assert(cfg2.SenderEmail == "accounts@payroll.example", "config SenderEmail mismatch", failures);
                string plainPass = JsonStore.UnprotectSecret(cfg2.EncryptedPassword);
                Assert(plainPass == "abcd efgh ijkl mnop", "DPAPI decrypt failed", failures);
                BatchFile expectedBatch = null;
                // When the given report file is absent, a reference batch JSON beside the
                // executable stands in for it. Its stored totals become the expected values, and a
                // report text is rebuilt from its slips.
                if (!File.Exists(reportPath))
                {
                    string jsonTest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "batches", "OCTOBER_2026__PAYSLIP_OCT_2026.json");
                    if (File.Exists(jsonTest))
                    {
                        expectedBatch = store.LoadBatch(jsonTest);
                        string syntheticTxt = Path.Combine(tempDir, "SYNTH_OCT_2026.txt");
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // Each stored payslip is rendered back into boxed slip text and appended
                        // in order. Parsing that text must then reproduce the reference batch's
                        // own totals.
                        foreach (BatchSlipEntry e in expectedBatch.Entries)
                        {
                            sb.AppendLine(PayslipEngine.ReconstructBoxedSlipText(e.Payslip, cfg2));
                        }
                        // UTF8Encoding(false) writes no byte order mark, so the first line of the
                        // file starts directly with the slip border; every file this method writes
                        // uses the same setting.
                        File.WriteAllText(syntheticTxt, sb.ToString(), new System.Text.UTF8Encoding(false));
                        reportPath = syntheticTxt;
                    }
                }
                // The checks below expect ImportReportAsBatch to write both the batch JSON and
                // staff_master.json, and to add newly seen staff to the dictionary passed in,
                // which later steps keep using.
                Dictionary<string, StaffContact> master = store.LoadStaffMaster();
                BatchFile batch = store.ImportReportAsBatch(reportPath, master);
                string batchFile = store.GetBatchPath(batch.BatchId);
                Assert(File.Exists(batchFile), "Batch JSON file not created: " + batchFile, failures);
                Assert(File.Exists(store.StaffMasterPath), "staff_master.json not created", failures);
                // With a reference batch, its own counts and totals are the targets; otherwise
                // fixed totals for the default report apply. Decimal equality is exact, so a
                // rounding difference of one cent fails the check.
                int expectedParsedCount = expectedBatch != null ? expectedBatch.TotalStaff : 161;
                decimal expectedGross = expectedBatch != null ? expectedBatch.TotalGross : 22044294.21m;
                decimal expectedDeductions = expectedBatch != null ? expectedBatch.TotalDeductions : 2750989.12m;
                decimal expectedNet = expectedBatch != null ? expectedBatch.TotalNet : 19293305.09m;

                Assert(batch.TotalStaff == expectedParsedCount, "Expected " + expectedParsedCount + " slips, got " + batch.TotalStaff, failures);
                Assert(batch.TotalGross == expectedGross, "Gross mismatch: " + batch.TotalGross, failures);
                Assert(batch.TotalDeductions == expectedDeductions, "Deduction mismatch: " + batch.TotalDeductions, failures);
                Assert(batch.TotalNet == expectedNet, "Net mismatch: " + batch.TotalNet, failures);
                // Reload JSON independently
                BatchFile reloaded = store.LoadBatch(batchFile);
                Assert(reloaded.Entries.Count == expectedParsedCount, "Reloaded JSON entry count mismatch", failures);
                // The message states the expectation: a slip parsed without an employee number is
                // stored with DeliveryStatus "Blocked" rather than dropped, so it still counts in
                // the totals.
                BatchSlipEntry missingEmpSlip = reloaded.Entries.Find(e => e.Payslip.SlipIndex == 149);
                Assert(missingEmpSlip != null && missingEmpSlip.DeliveryStatus == "Blocked" && missingEmpSlip.Payslip.Name == "MRS. SAMPLE PERSON. A.", "Slip 149 missing Emp No should be Blocked", failures);
                BatchSlipEntry slip150 = reloaded.Entries.Find(e => e.Payslip.EmpNo == "5105");
                Assert(slip150 != null && slip150.Payslip.Warnings.Exists(w => w.Contains("APIT Tax")), "Emp 5105 APIT warning missing", failures);
                BatchSlipEntry slip151 = reloaded.Entries.Find(e => e.Payslip.EmpNo == "4863");
                // The stored HTML and plain-text message bodies are checked separately, because
                // each must carry the slip's amounts and deduction names on its own.
                Assert(slip151 != null && slip151.MessageHtml.Contains("143,426.32") && slip151.MessagePlainText.Contains("PROP.LOAN"), "Emp 4863 stored email message missing key details", failures);

                // 2) Import email mapping from Excel (inline XML inside .xlsx)
                string xlsx = Path.Combine(tempDir, "import.xlsx");
                // Builds a minimal spreadsheet package by hand. Row 1 holds header cells that
                // point at shared strings 0 and 1. Rows 2 and 3 hold employee numbers as plain
                // numeric values in column A and shared-string indexes 2 and 3 in column B, so
                // LoadContacts must resolve both cell kinds.
                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(xlsx, System.IO.Compression.ZipArchiveMode.Create))
                {
                    WriteZipText(archive, "[Content_Types].xml", @"<?xml version=""1.0"" encoding=""UTF-8""?><Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""xml"" ContentType=""application/xml""/><Override PartName=""/xl/workbook.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml""/><Override PartName=""/xl/worksheets/sheet1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml""/><Override PartName=""/xl/sharedStrings.xml"" ContentType=""application/vnd.openxmlformats-officedocument.sharedStrings+xml""/></Types>");
                    WriteZipText(archive, "xl/sharedStrings.xml", @"<?xml version=""1.0"" encoding=""UTF-8""?><sst xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main"" count=""4"" uniqueCount=""4""><si><t>Emp No</t></si><si><t>Email</t></si><si><t>staff.one@hospital.example</t></si><si><t>staff.two@hospital.example</t></si></sst>");
                    WriteZipText(archive, "xl/worksheets/sheet1.xml", @"<?xml version=""1.0"" encoding=""UTF-8""?><worksheet xmlns=""http://schemas.openxmlformats.org/spreadsheetml/2006/main""><sheetData><row r=""1""><c r=""A1"" t=""s""><v>0</v></c><c r=""B1"" t=""s""><v>1</v></c></row><row r=""2""><c r=""A2""><v>4523</v></c><c r=""B2"" t=""s""><v>2</v></c></row><row r=""3""><c r=""A3""><v>4863</v></c><c r=""B3"" t=""s""><v>3</v></c></row></sheetData></worksheet>");
                }
                Dictionary<string, StaffContact> mapped = PayslipEngine.LoadContacts(xlsx);
                // The merged master is saved at once, so the later reload after UndoLastUpload has
                // these emails available as its baseline.
                store.MergeContactsIntoMaster(master, mapped, true);
                store.SaveStaffMaster(master);
                // Apply mapping to batch entries and re-save batch
                store.SyncBatchEmailsFromMaster(reloaded, master);
                BatchSlipEntry e1 = reloaded.Entries.Find(e => e.Payslip.EmpNo == "4523");
                BatchSlipEntry e2 = reloaded.Entries.Find(e => e.Payslip.EmpNo == "4863");
                Assert(e1.DeliveryStatus == "Pending" && e1.RecipientEmail == "staff.one@hospital.example", "4523 should be Pending after email import", failures);
                Assert(e2.DeliveryStatus == "Pending" && e2.RecipientEmail == "staff.two@hospital.example", "4863 should be Pending after email import", failures);
                // Marking one entry as sent with a single history record, then saving, sets up the
                // re-import check below. The re-import must keep this delivery state and not reset
                // the entry from the report.
                e1.DeliveryStatus = "Sent";
                e1.LastSentAt = "2026-11-11 09:56:00";
                e1.History.Add(new DeliveryAttempt { Timestamp = e1.LastSentAt, RecipientEmail = e1.RecipientEmail, Subject = "PAYSLIP - OCTOBER 2026", Status = "Sent", Details = "OK" });
                store.SaveBatch(reloaded);
                // Importing the same file again must resolve to the same batch. reimported is
                // reused by the branch, deduction, variance and annual checks further down.
                BatchFile reimported = store.ImportReportAsBatch(reportPath, master);
                BatchSlipEntry e1b = reimported.Entries.Find(e => e.Payslip.EmpNo == "4523");
                Assert(e1b.DeliveryStatus == "Sent" && e1b.History.Count == 1, "Re-importing same .docx must preserve existing Sent history", failures);

                // 2b) Second location/batch import test: .TXT and .RPT variants
                string txtBatch = Path.Combine(tempDir, "WARD_B_OCT2026.txt");
                // One boxed slip joined with CRLF. Several later checks derive variants from it by
                // string replacement, so its exact amounts and tokens matter to those
                // replacements.
                string oneSlipText = string.Join("\r\n", new[] {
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
                    "*------------------------------------*"
                });
                File.WriteAllText(txtBatch, oneSlipText, new System.Text.UTF8Encoding(false));
                // The Site/Sec value is expected verbatim, including the space inside "2/ 05",
                // because it is compared as text later.
                BatchFile bWard = store.ImportReportAsBatch(txtBatch, master);
                Assert(bWard.TotalStaff == 1 && bWard.Entries[0].Payslip.SiteSec == "2/ 05", "TXT multi-location batch failed", failures);
                string rptBatch = Path.Combine(tempDir, "WARD_C_OCT2026.rpt");
                // The same slip with another employee number, saved with a .rpt extension. It must
                // parse like .txt and becomes a second, separate batch.
                File.WriteAllText(rptBatch, oneSlipText.Replace("9001", "9002"), new System.Text.UTF8Encoding(false));
                BatchFile bWardRpt = store.ImportReportAsBatch(rptBatch, master);
                Assert(bWardRpt.TotalStaff == 1 && bWardRpt.Entries[0].Payslip.EmpNo == "9002", ".RPT report import failed", failures);

                // Gross becomes 80,000.00 while the 8,000.00 deduction is left alone, so the net
                // of 72,000.00 stays consistent: 80,000 − 8,000 = 72,000.
                string oneSlipText2 = oneSlipText.Replace("9001", "9005").Replace("100,000.00", "80,000.00").
                    Replace("92,000.00", "72,000.00").Replace(" 92000.00 ", " 72000.00 ");
                string missing9005File = Path.Combine(tempDir, "MISSING_9005.txt");
                File.WriteAllText(missing9005File, oneSlipText2, new System.Text.UTF8Encoding(false));
                // The return value is the number of slips added. The batch is then reloaded from
                // disk so the check sees the saved total: one existing slip plus one appended
                // makes 2.
                int appendedCount = store.AppendPayslipsToBatch(bWardRpt.BatchId, missing9005File, master, cfg2);
                BatchFile mergedWardRpt = store.LoadBatch(store.GetBatchPath(bWardRpt.BatchId));
                Assert(appendedCount == 1 && mergedWardRpt.TotalStaff == 2 && mergedWardRpt.Entries.Exists(e => e.Payslip.EmpNo == "9005"), "AppendPayslipsToBatch failed to merge missing staff slip", failures);
                // Removing the appended employee must return true and leave the saved batch back
                // at one slip.
                bool deletedOK = store.DeletePersonPayslipFromBatch(bWardRpt.BatchId, "9005", -1, master);
                BatchFile cleanWardRpt = store.LoadBatch(store.GetBatchPath(bWardRpt.BatchId));
                Assert(deletedOK && cleanWardRpt.TotalStaff == 1 && !cleanWardRpt.Entries.Exists(e => e.Payslip.EmpNo == "9005"), "DeletePersonPayslipFromBatch failed to remove single staff payslip", failures);

                // 2c) INDEPENDENT JSON-ONLY BATCH HISTORY VERIFICATION
                List<BatchFile> allBatches = store.LoadAllBatches();
                // Exactly three batch files are expected: the main report, the .txt batch and the
                // .rpt batch. The re-import must have reused its batch, and the append and delete
                // must have changed the .rpt batch in place.
                Assert(allBatches.Count == 3, "Expected 3 separate location batches in History, got " + allBatches.Count, failures);
                Assert(allBatches.Exists(b => b.BatchId == batch.BatchId), "Expected batch in History: " + batch.BatchId, failures);

                // 3) Staff profile auto-creation + photo save/load test
                StaffContact person = master["4523"];
                // The import is expected to fill the profile from the slip: the branch label built
                // from the Site/Sec field, and the latest net and basic pay.
                Assert(person.Branch == "Site 1/ 10" && person.LatestNetPay == 251553.30m && person.LatestBasic == 131065.00m, "Staff profile auto-created from payslip missing branch or latest salary", failures);
                string testImgPath = Path.Combine(tempDir, "test_avatar.png");
                // A 4×4 PNG is enough to check that the file gets copied; the same image is reused
                // later as the company logo.
                using (System.Drawing.Bitmap img = new System.Drawing.Bitmap(4, 4)) { img.Save(testImgPath, System.Drawing.Imaging.ImageFormat.Png); }
                string savedRel = store.SaveStaffPhoto("4523", testImgPath);
                person.PhotoPath = savedRel;
                store.SaveStaffMaster(master);
                // The photo is stored under a path relative to the store, named after the employee
                // number. ResolvePath must turn it back into an existing absolute file.
                Assert(savedRel == Path.Combine("data", "photos", "4523.png") && File.Exists(store.ResolvePath(person.PhotoPath)), "SaveStaffPhoto failed", failures);

                // 4) Branch summaries & history import test
                List<BranchSalarySummary> branchSummaries = JsonStore.ComputeBranchSummariesForBatch(reimported, master);
                // With a reference batch, the expected branch count comes from running the same
                // function on it; otherwise 2 is expected.
                int expectedBranchCount = expectedBatch != null ? JsonStore.ComputeBranchSummariesForBatch(expectedBatch, master).Count : 2;
                Assert(branchSummaries.Count == expectedBranchCount, "Expected " + expectedBranchCount + " branches in Oct batch, got " + branchSummaries.Count, failures);
                decimal branchSumTotalNet = 0m;
                foreach (BranchSalarySummary s in branchSummaries) branchSumTotalNet += s.TotalNet;
                Assert(branchSumTotalNet == expectedNet, "Branch net sum mismatch: " + branchSumTotalNet, failures);
                string stmtPath = Path.Combine(tempDir, "stmt_4523.csv");
                // The statement is built from every stored batch, and the check expects amounts
                // written with thousands separators.
                PayslipEngine.ExportStaffHistoryToCsv(person, allBatches, stmtPath);
                Assert(File.Exists(stmtPath) && File.ReadAllText(stmtPath).Contains("251,553.30"), "ExportStaffHistoryToCsv failed", failures);

                // 5) Duplicate upload detection (SHA256)
                string fileHash = JsonStore.ComputeFileSha256(reportPath);
                BatchFile dupMatch = store.FindExistingBatchByHash(fileHash);
                Assert(dupMatch != null && dupMatch.BatchId == batch.BatchId, "Duplicate file hash lookup failed", failures);

                // 6) Undo / Delete wrong batch recovery test
                string wrongMonthTxt = Path.Combine(tempDir, "WRONG_NOV_2026.txt");
                // A slip for an unknown employee with doubled amounts and a different month label.
                // Importing it adds that employee to the master, and the undo must then remove
                // both.
                string wrongMonthContent = oneSlipText.Replace("OCTOBER 2026", "NOVEMBER 2026").Replace("9001", "9999").
                    Replace("100,000.00", "200,000.00").Replace("8,000.00", "16,000.00").
                    Replace("92,000.00", "184,000.00").Replace(" 92000.00 ", "184000.00 ");
                File.WriteAllText(wrongMonthTxt, wrongMonthContent, new System.Text.UTF8Encoding(false));
                BatchFile wrongBatch = store.ImportReportAsBatch(wrongMonthTxt, master);
                Assert(master.ContainsKey("9999") && File.Exists(store.GetBatchPath(wrongBatch.BatchId)), "Wrong batch import setup failed", failures);
                // Undo is expected to delete the newest batch file and restore staff_master.json
                // from its snapshot. The master is reloaded from disk because the in-memory
                // dictionary still holds the removed employee.
                store.UndoLastUpload();
                Dictionary<string, StaffContact> masterAfterUndo = store.LoadStaffMaster();
                Assert(!File.Exists(store.GetBatchPath(wrongBatch.BatchId)), "UndoLastUpload did not remove wrong batch", failures);
                Assert(!masterAfterUndo.ContainsKey("9999") && masterAfterUndo.ContainsKey("4523"), "UndoLastUpload did not restore staff_master", failures);

                // A fresh import creates a new pending undo snapshot. The email edited and saved
                // afterwards makes the master differ from that snapshot, which the check must
                // detect.
                BatchFile wrongBatch2 = store.ImportReportAsBatch(wrongMonthTxt, masterAfterUndo);
                masterAfterUndo["4523"].Email = "keep_me@hospital.example";
                store.SaveStaffMaster(masterAfterUndo);
                Assert(store.WasStaffMasterModifiedSinceSnapshot(store.GetPendingUndoSnapshot()), "WasStaffMasterModifiedSinceSnapshot failed to detect post-upload edit", failures);
                // Deleting this batch must leave the email edited after the upload in place, so it
                // cannot simply restore the snapshot the way UndoLastUpload does.
                store.DeleteBatchSafely(wrongBatch2.BatchId, masterAfterUndo);
                Dictionary<string, StaffContact> finalMaster = store.LoadStaffMaster();
                Assert(!File.Exists(store.GetBatchPath(wrongBatch2.BatchId)), "DeleteBatchSafely did not remove batch", failures);
                Assert(finalMaster["4523"].Email == "keep_me@hospital.example", "DeleteBatchSafely lost edited email", failures);
                // Verify Latest* fields were recalculated from the only remaining batch (October)
                Assert(finalMaster["4523"].LatestPeriod == "OCTOBER 2026" && finalMaster["4523"].LatestNetPay == 251553.30m, "DeleteBatchSafely failed to recalculate Latest* from remaining batches", failures);

                // 7) Universal Company Identity (live config in memory & disk)
                AppConfig cfgUniv = new AppConfig();
                cfgUniv.CompanyName = "Acme Logistics (Pvt) Ltd";
                cfgUniv.DepartmentName = "Payroll Division";
                cfgUniv.CurrencySymbol = "LKR";
                cfgUniv.EmailFooterNote = "ACME Confidential Slip";
                // Two-password model: operator (clerk) + admin (master)
                cfgUniv.AdminSetupCompleted = true;
                JsonStore.SetAppPassword(cfgUniv, "Clerk#2026", "Operator");
                JsonStore.SetAdminPassword(cfgUniv, "Fendevel#Admin99", "FENDEVEL Master");
                Assert(JsonStore.VerifyAppPassword(cfgUniv, "Clerk#2026"), "VerifyAppPassword failed on correct password", failures);
                // Each role checks only its own stored credential, so the admin password must not
                // open the operator check.
                Assert(!JsonStore.VerifyAppPassword(cfgUniv, "Fendevel#Admin99"), "Operator check accepted Admin password", failures);
                Assert(JsonStore.VerifyAdminPassword(cfgUniv, "Fendevel#Admin99"), "VerifyAdminPassword failed on correct password", failures);
                Assert(!JsonStore.VerifyAdminPassword(cfgUniv, "WrongPass"), "VerifyAdminPassword accepted wrong password", failures);
                // The 4×4 test image is copied into the store as the logo, and the returned
                // relative path is saved with the config.
                cfgUniv.CompanyLogoPath = store.SaveCompanyLogo(testImgPath);
                store.SaveConfig(cfgUniv);
                AppConfig loadedUniv = store.LoadConfig();
                Assert(loadedUniv.CompanyName == "Acme Logistics (Pvt) Ltd" && loadedUniv.CurrencySymbol == "LKR" && File.Exists(store.ResolvePath(loadedUniv.CompanyLogoPath)), "Universal company config or logo persistence failed", failures);

                // 8) Universal Company Payslip TXT Parsing
                string acmeTxt = Path.Combine(tempDir, "ACME_NOV_2026.txt");
                // A slip in a different layout: '+' corners, "SALARY SLIP", "Staff ID", "Dept/Sec"
                // and unspaced section headings. The parser must accept these variants and keep an
                // alphanumeric staff ID.
                string acmeContent = string.Join("\r\n", new[] {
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
                    "+------------------------------------+"
                });
                File.WriteAllText(acmeTxt, acmeContent, new System.Text.UTF8Encoding(false));
                // Passing the loaded config lets the message builder use its currency symbol and
                // footer note. The HTML check expects the symbol, a space, then the formatted
                // amount.
                BatchFile acmeBatch = store.ImportReportAsBatch(acmeTxt, finalMaster, loadedUniv);
                Assert(acmeBatch.TotalStaff == 1 && acmeBatch.Entries[0].Payslip.EmpNo == "ST-10" && acmeBatch.Entries[0].Payslip.SiteSec == "HQ-FIN", "Universal company payslip pattern parse failed", failures);
                Assert(acmeBatch.Entries[0].MessageHtml.Contains("LKR 45,000.00") && acmeBatch.Entries[0].MessageHtml.Contains("ACME Confidential Slip"), "Universal currency/footer missing from formatted HTML", failures);

                // 9) Backup ZIP with live config test
                string backupPath = store.CreateBackupZip(loadedUniv);
                Assert(File.Exists(backupPath) && Path.GetFileName(backupPath).StartsWith("Acme_Logistics_Pvt_Ltd_Backup_") && new FileInfo(backupPath).Length > 1000, "CreateBackupZip(cfg) failed", failures);

                // 10) Freeware distribution ZIP packaging test
                string dummyExe = Path.Combine(tempDir, "AppSim.exe");
                // A few bytes of text stand in for the executable. The archive is expected to hold
                // it under a fixed entry name, not under the source file's name.
                File.WriteAllText(dummyExe, "EXE_STUB", new System.Text.UTF8Encoding(false));
                string distZip = Path.Combine(tempDir, "FENDEVEL_Dist.zip");
                store.CreateFreewareDistZip(dummyExe, distZip);
                using (System.IO.Compression.ZipArchive zDist = System.IO.Compression.ZipFile.OpenRead(distZip))
                {
                    Assert(zDist.GetEntry("MinoLix.exe") != null, "Distribution ZIP missing executable", failures);
                }

                // 11) FENDEVEL logo embedded resource check
                byte[] logoBytes = Program.LoadFendevelLogoBytes();
                Assert(logoBytes != null && logoBytes.Length > 1000, "FENDEVEL logo (src/fendevel.jpg) could not be loaded", failures);

                // 12) Idle timeout configuration
                loadedUniv.IdleLockMinutes = 10;

                // ============ DEDUCTION SCHEDULE & REPORTS ============
                List<DeductionScheduleSummary> deductionSchedules = PayslipEngine.BuildDeductionSchedules(reimported, master);
                Assert(deductionSchedules.Count > 5, "BuildDeductionSchedules returned too few deduction heads", failures);

                // Export standard CSV test
                string csvOne = Path.Combine(tempDir, "ded_one.csv");
                string csvSummary = Path.Combine(tempDir, "ded_sum.csv");
                // Only the first schedule is exported on its own. The summary file across all
                // heads must contain a "TOTAL DEDUCTIONS" line.
                PayslipEngine.ExportDeductionScheduleCsv(deductionSchedules[0], reimported.PeriodLabel, csvOne);
                PayslipEngine.ExportAllDeductionsSummaryCsv(deductionSchedules, reimported.PeriodLabel, csvSummary);
                Assert(File.Exists(csvOne) && File.Exists(csvSummary) && File.ReadAllText(csvSummary).Contains("TOTAL DEDUCTIONS"), "Deduction schedule CSV exports failed", failures);

                // ============ VARIANCE & LOGIC AUDIT ============
                BatchFile prevMonth = new BatchFile { BatchId = "NOV_2026", PeriodLabel = "NOVEMBER 2026" };
                BatchSlipEntry prevEnt1 = new BatchSlipEntry { Payslip = new PayslipRecord { EmpNo = "4523", Name = person.Name, NetPay = Math.Round(person.LatestNetPay * 1.50m, 2) } };
                BatchSlipEntry prevEnt2 = new BatchSlipEntry { Payslip = new PayslipRecord { EmpNo = "9998", Name = "NEW JOINER", NetPay = 75000.00m } };
                prevMonth.Entries.Add(prevEnt1);
                prevMonth.Entries.Add(prevEnt2);

                // With 15 as the last argument, the 50% difference on employee 4523 is expected to
                // be rated HIGH. 9998 exists only in prevMonth and is expected as "New Staff";
                // 4863 exists only in the main batch and is expected as "Missing vs Prev".
                List<VarianceAuditRow> varianceRows = PayslipEngine.BuildVarianceAndAuditReport(prevMonth, reimported, master, 15m);
                Assert(varianceRows.Exists(r => r.EmpNo == "4523" && r.Category == "Net Variance" && r.Severity == "HIGH"), "Variance report missed 50% Net jump on Emp 4523", failures);
                Assert(varianceRows.Exists(r => r.EmpNo == "9998" && r.Category == "New Staff"), "Variance report missed New Staff 9998", failures);
                Assert(varianceRows.Exists(r => r.EmpNo == "4863" && r.Category == "Missing vs Prev"), "Variance report missed Missing staff 4863", failures);

                string varCsv = Path.Combine(tempDir, "variance_audit.csv");
                PayslipEngine.ExportVarianceAuditCsv(varianceRows, prevMonth.PeriodLabel, reimported.PeriodLabel, varCsv);
                Assert(File.Exists(varCsv) && File.ReadAllText(varCsv).Contains("Net Variance"), "ExportVarianceAuditCsv failed", failures);

                // ============ OFFICIAL SALARY CERTIFICATE ============
                string certHtml = PayslipEngine.GenerateSalaryCertificateHtml(
                    loadedUniv, store.ResolvePath(loadedUniv.CompanyLogoPath), logoBytes, person, store.ResolvePath(person.PhotoPath), allBatches, 3, "Bank Manager", "REF/2026/01", "2026-11-11");
                Assert(certHtml.Contains("OFFICIAL SALARY CERTIFICATE") && certHtml.Contains("011 5550100") && certHtml.Contains("251,553.30"), "Official Salary Certificate HTML missing required sections", failures);

                // ============ MULTI SENDER ROTATION & QUOTA MANAGEMENT ============
                SenderAccountConfig acc1 = new SenderAccountConfig { Id = "acc1", Label = "Gmail #1", EmailProvider = "Gmail", SenderEmail = "hr1@sender.example", EncryptedPassword = JsonStore.ProtectSecret("app_pass_one"), DailyLimit = 500, SentTodayCount = 500, SentTodayDate = DateTime.Now.ToString("yyyy-MM-dd"), Enabled = true, LastConnectionVerified = true };
                SenderAccountConfig acc2 = new SenderAccountConfig { Id = "acc2", Label = "Gmail #2", EmailProvider = "Gmail", SenderEmail = "hr2@sender.example", EncryptedPassword = JsonStore.ProtectSecret("app_pass_two"), DailyLimit = 500, SentTodayCount = 12, SentTodayDate = "2020-01-01", Enabled = true, LastConnectionVerified = true };
                loadedUniv.SenderAccounts = new List<SenderAccountConfig> { acc1, acc2 };
                loadedUniv.MultiAccountMode = "Sequential";
                store.SaveConfig(loadedUniv);
                AppConfig cfgMulti = store.LoadConfig();
                Assert(cfgMulti.SenderAccounts.Count == 2 && cfgMulti.MultiAccountMode == "Sequential", "Multi-account save/load failed", failures);
                Assert(cfgMulti.SenderAccounts[1].SentTodayCount == 0 && cfgMulti.SenderAccounts[1].SentTodayDate == DateTime.Now.ToString("yyyy-MM-dd"), "Stale date SentTodayCount did not reset", failures);
                // 550 5.4.5 is the SMTP reply for an exceeded daily sending limit; the check
                // expects it to be classed as a quota error.
                Assert(PayslipEngine.IsQuotaOrRateLimitError("550-5.4.5 Daily user sending limit exceeded"), "IsQuotaOrRateLimitError detection failed", failures);

                // ============ INDEPENDENT JSON-ONLY OPERATION (NO ORIGINAL PAYSLIP TXT) ============
                File.Delete(acmeTxt);
                string reg2 = Path.Combine(tempDir, "register_from_json.csv");
                PayslipEngine.ExportBatchRegisterCsv(acmeBatch, finalMaster, reg2);
                string reconstructedAcme = PayslipEngine.ReconstructBoxedSlipText(acmeBatch.Entries[0].Payslip, cfgMulti);
                Assert(File.Exists(reg2) && File.ReadAllText(reg2).Contains("45,000.00") && reconstructedAcme.Contains("ACME LOGISTICS") && reconstructedAcme.Contains("45,000.00"), "JSON-only operation without original payslip failed", failures);

                // ============ PORTABLE NEW-PC BACKUP & RESTORE ACROSS COUNTRIES ============
                string backupPortableZip = Path.Combine(tempDir, "portable_backup.zip");
                // With a passphrase, the backup must carry the sender passwords in a form that can
                // be moved to another machine. The manifest must report this, the passphrase
                // requirement and both sender accounts.
                store.CreateBackupZip(cfgMulti, backupPortableZip, "Move#PC2026");
                bool requiresPassphrase;
                BackupManifest portManifest = JsonStore.InspectBackupZip(backupPortableZip, out requiresPassphrase);
                Assert(requiresPassphrase && portManifest.HasPortableSecrets && portManifest.BatchCount >= 2 && portManifest.SenderAccountCount == 2, "InspectBackupZip portable manifest mismatch", failures);

                string restoreTargetDir = Path.Combine(tempDir, "NewPC_WithPass");
                JsonStore storeNewPc = new JsonStore(restoreTargetDir);
                bool wrongPassRejected = false;
                // Any exception counts as a rejection; the out values are discarded because only
                // the failure matters here.
                try { storeNewPc.RestoreBackupZip(backupPortableZip, "WrongPass", true, out _, out _); }
                catch { wrongPassRejected = true; }
                Assert(wrongPassRejected, "Wrong backup transfer passphrase was not rejected", failures);

                int restoredKeyed, restoredCleared;
                // restoredKeyed must be 2, with both sender passwords re-protected for the target
                // store, and restoredCleared 0, with none lost.
                storeNewPc.RestoreBackupZip(backupPortableZip, "Move#PC2026", true, out restoredKeyed, out restoredCleared);
                AppConfig cfgNewPc = storeNewPc.LoadConfig();
                Assert(restoredKeyed == 2 && restoredCleared == 0 && cfgNewPc.SenderAccounts.Count == 2, "Portable restore DPAPI rebind count mismatch", failures);
                Assert(JsonStore.UnprotectSecret(cfgNewPc.SenderAccounts[0].EncryptedPassword) == "app_pass_one" && JsonStore.UnprotectSecret(cfgNewPc.SenderAccounts[1].EncryptedPassword) == "app_pass_two", "Portable restored Gmail App Passwords mismatch", failures);
                Assert(storeNewPc.LoadAllBatches().Count == store.LoadAllBatches().Count && File.Exists(storeNewPc.ResolvePath(cfgNewPc.CompanyLogoPath)), "Portable restore did not copy all JSON batches & logo", failures);

                // New PC without passphrase (unreadable DPAPI passwords stripped, JSON batches preserved)
                string backupPlainZip = Path.Combine(tempDir, "plain_backup.zip");
                // Without a passphrase, the protected passwords cannot be carried over. The
                // restore must blank both to "" and report 2 cleared, while still copying every
                // batch.
                store.CreateBackupZip(cfgMulti, backupPlainZip, null);
                string restoreNoPassDir = Path.Combine(tempDir, "NewPC_NoPass");
                JsonStore storeNoPass = new JsonStore(restoreNoPassDir);
                storeNoPass.RestoreBackupZip(backupPlainZip, null, true, out int keyedNoPass, out int clearedNoPass);
                AppConfig cfgNoPass = storeNoPass.LoadConfig();
                Assert(keyedNoPass == 0 && clearedNoPass == 2 && cfgNoPass.SenderAccounts[0].EncryptedPassword == "" && storeNoPass.LoadAllBatches().Count == store.LoadAllBatches().Count, "New-PC restore without passphrase did not safely clear unreadable DPAPI passwords while preserving batches", failures);

                // ============ === REGIONAL BRANCH DEFINITIONS (NAME + DETAILS) === ============
                BranchDefinition defOpd = new BranchDefinition { Code = "BR-01", Name = "Out Patient Department (OPD)", Details = "Ground Floor Block A | In-Charge: Dr. Example | Ext: 204", SiteSecCode = "HQ-FIN" };
                cfgMulti.Branches = new List<BranchDefinition> { defOpd };
                store.SaveConfig(cfgMulti);
                AppConfig cfgBr = store.LoadConfig();
                Assert(cfgBr.Branches.Count == 1 && cfgBr.Branches[0].Details.Contains("Block A"), "BranchDefinition save/load failed", failures);
                BranchDefinition foundOpd = JsonStore.FindBranchBySiteSec(cfgBr, "HQ-FIN");
                Assert(foundOpd != null && foundOpd.Name == "Out Patient Department (OPD)", "FindBranchBySiteSec lookup failed", failures);

                // Filter deduction schedules by branch
                List<DeductionScheduleSummary> schedAll = PayslipEngine.BuildDeductionSchedules(reimported, master, "", cfgBr);
                string octoberBranch = JsonStore.ResolveBranchForRecord(reimported.Entries[0].Payslip, master, cfgBr);
                List<DeductionScheduleSummary> schedFiltered = PayslipEngine.BuildDeductionSchedules(reimported, master, octoberBranch, cfgBr);
                List<DeductionScheduleSummary> schedNonExist = PayslipEngine.BuildDeductionSchedules(reimported, master, "NON_EXISTENT_BRANCH_XYZ", cfgBr);
                Assert(schedAll.Count > 0 && schedFiltered.Count > 0 && schedNonExist.Count == 0, "Branch-filtered BuildDeductionSchedules failed", failures);

                // Test Rename branch propagates to staff_master
                Dictionary<string, StaffContact> renameMaster = store.LoadStaffMaster();
                // The universal slip's staff member must already be in the master on disk, having
                // been written during its import. The rename only changes this in-memory copy, and
                // the count of 1 means no other record had that branch.
                string oldBranch = renameMaster["ST-10"].Branch;
                int renamedCount = JsonStore.RenameBranchInMaster(renameMaster, oldBranch, "Finance HQ Renamed");
                Assert(renamedCount == 1 && renameMaster["ST-10"].Branch == "Finance HQ Renamed", "RenameBranchInMaster failed", failures);

                // ============ === ANNUAL & DETAILED MONTHLY BRANCH REPORTS (HTML/PDF) === ============
                List<BatchFile> annualBatches = new List<BatchFile> { prevMonth, reimported };
                AnnualReportSummary annReport = PayslipEngine.BuildAnnualReportSummary(annualBatches, master, cfgBr, 2026, "", "");
                decimal expectedAnnualNet = prevEnt1.Payslip.NetPay + prevEnt2.Payslip.NetPay;
                Assert(annReport.MonthsIncluded == 2 && annReport.Months[0].MonthOrder == 10 && annReport.Months[1].MonthOrder == 11 && annReport.TotalNet == reimported.TotalNet + expectedAnnualNet, "BuildAnnualReportSummary 2026 chronological aggregation mismatch", failures);
                
                // Branch-specific annual summary
                AnnualReportSummary annReportBranch = PayslipEngine.BuildAnnualReportSummary(annualBatches, master, cfgBr, 2026, octoberBranch, "");
                // Filtering to one branch must leave exactly one branch row, named as requested.
                Assert(annReportBranch.MonthsIncluded >= 1 && annReportBranch.Branches.Count == 1 && annReportBranch.Branches[0].BranchName == octoberBranch, "Branch-filtered BuildAnnualReportSummary failed", failures);
                
                // Export & Generate Printable HTML Reports
                string monthlyHtmlAcme = PayslipEngine.GenerateMonthlyBranchReportHtml(cfgBr, "", null, acmeBatch, finalMaster, "", "", true, "2026-11-11");
                cfgMulti.Branches.Add(new BranchDefinition { Code = "B9", Name = octoberBranch, Details = "Main Clinical Wing | Ext 101" });
                string monthlyHtmlBr = PayslipEngine.GenerateMonthlyBranchReportHtml(cfgMulti, "", null, reimported, master, octoberBranch, "", false, "2026-11-11");
                string annualHtmlStr = PayslipEngine.GenerateAnnualSummaryReportHtml(cfgMulti, "", null, annReport, "2026-11-11");
                // The annual title is accepted with the ampersand either HTML-encoded or literal.
                Assert(monthlyHtmlAcme.Contains("MONTHLY BRANCH PAYROLL") && monthlyHtmlBr.Contains("Main Clinical Wing") && monthlyHtmlBr.Contains("011 5550100") && (annualHtmlStr.Contains("ANNUAL PAYROLL &amp; BRANCH SUMMARY") || annualHtmlStr.Contains("ANNUAL PAYROLL & BRANCH SUMMARY")), "Printable Monthly / Annual HTML report missing expected content", failures);

                string annualCsvOut = Path.Combine(tempDir, "annual_summary.csv");
                PayslipEngine.ExportAnnualReportCsv(annReport, annualCsvOut);
                Assert(File.Exists(annualCsvOut) && File.ReadAllText(annualCsvOut).Contains("ANNUAL REPORT SUMMARY"), "ExportAnnualReportCsv failed", failures);

                // The summary lines are only added once every check has run: the parsed count, the
                // batch file name and size, the totals formatted by FmtMoney, then each failure
                // message.
                report.Add("Parsed slips: " + batch.TotalStaff);
                report.Add("Batch JSON path: " + Path.GetFileName(batchFile) + " (" + new FileInfo(batchFile).Length + " bytes)");
                report.Add(string.Format("Totals -> Gross: {0} | Ded: {1} | Net: {2}", PayslipEngine.FmtMoney(batch.TotalGross), PayslipEngine.FmtMoney(batch.TotalDeductions), PayslipEngine.FmtMoney(batch.TotalNet)));
                report.Add("Failures: " + failures.Count);
                foreach (string f in failures) report.Add(f);
                File.WriteAllLines(reportOutPath, report.ToArray(), new System.Text.UTF8Encoding(false));
                return failures.Count == 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Nothing has been added to report before the final summary, so after an exception
                // the output file usually holds only the exception text, and failures collected
                // earlier are not written.
                report.Add("EXCEPTION: " + ex.ToString());
                File.WriteAllLines(reportOutPath, report.ToArray(), new System.Text.UTF8Encoding(false));
                return 2;
            }
            finally
            {
                // Cleanup errors are ignored, so a locked file cannot replace the return value
                // already chosen in the try or catch.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Disposing the writer closes the entry stream before the caller creates the next entry; a
        /// ZipArchive in Create mode allows only one open entry at a time. The text is written as
        /// UTF-8 with no byte order mark.
        /// </summary>
        private static void WriteZipText(System.IO.Compression.ZipArchive z, string entryName, string xml)
        {
            System.IO.Compression.ZipArchiveEntry e = z.CreateEntry(entryName);
            using (StreamWriter sw = new StreamWriter(e.Open(), new System.Text.UTF8Encoding(false)))
            {
                sw.Write(xml);
            }
        }
    }
}
