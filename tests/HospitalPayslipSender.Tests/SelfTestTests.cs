/*
 * Runs the built program with --self-test and requires exit code 0 and a report showing Failures:
 * 0, either on a generated October .docx or, with the report path missing, on a batch already
 * imported into the app folder's JSON store.
 */
using System.IO;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    public class SelfTestTests
    {
        private static void AssertSelfTestPasses(string appDir, string reportPath)
        {
            string outPath = Path.Combine(appDir, "self_test_report.txt");
            ProgramRun run = ProgramRun.Start(appDir, "--self-test", reportPath, outPath);
            // Without the report file the process output is shown instead, so a failed run still
            // explains itself.
            string report = File.Exists(outPath) ? File.ReadAllText(outPath) : "(no report) " + run.Output;
            Assert.True(run.ExitCode == 0 && report.Contains("Failures: 0"), "exit " + run.ExitCode + "\n" + report);
        }

        [Fact]
        public void SelfTestOnTheOctoberDocxPasses()
        {
            AssertSelfTestPasses(TestPaths.NewAppDir(), OctoberReport.WriteDocx(TestPaths.NewTempDir()));
        }

        [Fact]
        public void SelfTestWithoutTheReportRebuildsItFromTheStoredBatchJson()
        {
            string appDir = TestPaths.NewAppDir();
            JsonStore store = new JsonStore(appDir);
            store.ImportReportAsBatch(OctoberReport.WriteTxt(TestPaths.NewTempDir()), store.LoadStaffMaster());
            Assert.True(File.Exists(Path.Combine(appDir, "data", "batches", "OCTOBER_2026__PAYSLIP_OCT_2026.json")));

            AssertSelfTestPasses(appDir, Path.Combine(appDir, "no_such_report.docx"));
        }
    }
}
