using System;
using System.Diagnostics;
using System.IO;

namespace HospitalPayslipSender.Tests
{
    /// <summary>Temp folders and runs of the built program (a copy of it, so its data folder is the test's own).</summary>
    internal static class TestPaths
    {
        // Every folder of one test run lies under one root, removed when the run ends, so runs leave nothing in the temp folder.
        private static readonly string Root = MakeRoot();

        private static string MakeRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "PayslipTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            EventHandler remove = (s, e) => { try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
            return root;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A fresh folder holding the program's executable and resources.</summary>
        public static string NewAppDir()
        {
            string dir = NewTempDir();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "HospitalPayslipSender.exe", "HospitalPayslipSender.exe.config", "HOW_TO_USE.txt" })
            {
                string src = Path.Combine(bin, name);
                if (File.Exists(src)) File.Copy(src, Path.Combine(dir, name));
            }
            return dir;
        }
    }

    internal sealed class ProgramRun
    {
        public int ExitCode;
        public string Output;

        /// <summary>Runs the program copied into appDir with mono, under the display the tests run in.</summary>
        public static ProgramRun Start(string appDir, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.Arguments = "\"" + Path.Combine(appDir, "HospitalPayslipSender.exe") + "\"";
            foreach (string a in args) psi.Arguments += " \"" + a + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = appDir;
            using (Process p = Process.Start(psi))
            {
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                // A modal message box would wait forever under Xvfb: the run is ended after two minutes.
                if (!p.WaitForExit(120000)) { p.Kill(); p.WaitForExit(); return new ProgramRun { ExitCode = -1, Output = "timed out" }; }
                return new ProgramRun { ExitCode = p.ExitCode, Output = stdout.Result + stderr.Result };
            }
        }
    }
}
