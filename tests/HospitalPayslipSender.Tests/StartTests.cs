/*
 * Starts the program in a fresh app directory with --smoke-gui and fails, showing its output,
 * unless it exits with 0.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    public class StartTests
    {
        [Fact]
        public void SmokeGuiShowsEveryFormAndExitsZero()
        {
            ProgramRun run = ProgramRun.Start(TestPaths.NewAppDir(), "--smoke-gui");
            Assert.True(run.ExitCode == 0, run.Output);
        }
    }
}
