/*
 * Starts a Windows Forms payslip application, or runs a console command and returns an exit code
 * without showing any window. The flags --self-test, --import-contacts and --refresh-batches are
 * checked in that order before any UI setup, and each works on the JSON store in the application's
 * base directory. Normal startup loads the config through JsonStore, shows the splash screen, runs
 * first-time admin setup, sets or checks the app password when the lock is on, and only then runs
 * MainForm. The remaining static helpers supply idle time, the logo image and link opening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Sequential layout matches the Win32 LASTINPUTINFO structure, and GetLastInputInfo fails
        /// unless cbSize holds the structure's size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>Seconds since last keyboard/mouse input (0 if unavailable).</summary>
        internal static int GetIdleSeconds()
        {
            try
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                lii.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                // A failed call is reported as zero idle seconds, not as an error.
                if (!GetLastInputInfo(ref lii)) return 0;
                uint tick = (uint)Environment.TickCount;
                // Unsigned subtraction wraps, so the result stays right when the tick counter
                // rolls over. For example, tick 5 and dwTime 4294967291 give a delta of 10 ms.
                uint delta = tick - lii.dwTime;
                // Integer division truncates, so 1999 ms counts as 1 second.
                return (int)(delta / 1000);
            }
            catch
            {
                return 0;
            }
        }
        [STAThread]
        private static int Main(string[] args)
        {
            // --self-test needs two more arguments; with fewer it falls through to the other
            // modes.
            if (args.Length >= 3 && args[0] == "--self-test")
            {
                return SelfTestRunner.Run(args[1], args[2]);
            }

            if (args.Length >= 2 && args[0] == "--import-contacts")
            {
                string csv = args[1];
                if (!File.Exists(csv)) { Console.WriteLine("File not found: " + csv); return 1; }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                JsonStore store = new JsonStore(baseDir);
                var master = store.LoadStaffMaster();
                var incoming = PayslipEngine.LoadContacts(csv);
                // The merged master is saved before the batches are synced, so every batch gets
                // its emails from the updated list.
                int updated = store.MergeContactsIntoMaster(master, incoming, true);
                store.SaveStaffMaster(master);

                // Each batch file is reloaded, has its emails updated from the master and is saved
                // again; a batch that loads as null is skipped.
                foreach (string file in store.ListBatchFiles())
                {
                    BatchFile b = store.LoadBatch(file);
                    if (b != null) { store.SyncBatchEmailsFromMaster(b, master); store.SaveBatch(b); }
                }
                // A CSV export of the merged master is written to the base directory, replacing
                // staff_contacts.csv.
                PayslipEngine.ExportMasterToCsv(master, Path.Combine(baseDir, "staff_contacts.csv"));
                Console.WriteLine("Successfully imported/updated " + updated + " contacts and synced all batches.");
                return 0;
            }

            if (args.Length >= 1 && args[0] == "--refresh-batches")
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                JsonStore store = new JsonStore(baseDir);
                AppConfig config = store.LoadConfig();
                foreach (string file in store.ListBatchFiles())
                {
                    BatchFile b = store.LoadBatch(file);
                    // A batch that fails to load or has no entries list is neither saved nor
                    // reported.
                    if (b != null && b.Entries != null)
                    {
                        foreach (BatchSlipEntry e in b.Entries)
                        {
                            if (e.Payslip != null)
                            {
                                // The message bodies are rebuilt from the stored payslip with the
                                // current config. An entry without a payslip keeps its old HTML
                                // and text.
                                e.MessageHtml = PayslipEngine.FormatEmailHtml(e.Payslip, config);
                                e.MessagePlainText = PayslipEngine.FormatEmailPlain(e.Payslip, config);
                            }
                        }
                        store.SaveBatch(b);
                        Console.WriteLine("Refreshed HTML with logo for batch: " + b.BatchId);
                    }
                }
                return 0;
            }

            // Enable DPI awareness
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // DPI awareness must be set before any window is created, and any failure is
                // ignored.
                try { SetProcessDPIAware(); } catch { }
            }
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This handler shows errors thrown on the UI thread while forms run. Errors thrown
            // earlier in startup reach the catch block below instead.
            Application.ThreadException += (sender, e) => {
                MessageBox.Show("Unexpected UI error:\n" + e.Exception.Message, "FENDEVEL Payslip System", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            try
            {
                // The smoke test shows the splash with no store and a default config. DoEvents
                // lets each form process pending messages once before it is closed.
                if (args.Length >= 1 && args[0] == "--smoke-gui")
                {
                    using (SplashForm splash = new SplashForm(null, new AppConfig()))
                    {
                        splash.Show();
                        Application.DoEvents();
                        splash.Close();
                    }
                    using (MainForm mf = new MainForm())
                    {
                        mf.Show();
                        Application.DoEvents();
                        mf.Close();
                    }
                    return 0;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                JsonStore store = new JsonStore(baseDir);
                AppConfig config = store.LoadConfig();
                // The migration runs before any window so that the dialogs and MainForm see
                // migrated data.
                store.EnsureExistingInstallMigrated(config);

                // 1. Professional Splash Screen
                using (SplashForm splash = new SplashForm(store, config))
                {
                    splash.Show();
                    splash.UpdateStatus("Checking FENDEVEL configuration & security...", 40);
                    // The status percentages and pauses are fixed; they do not track real loading
                    // work.
                    Thread.Sleep(500);
                    splash.UpdateStatus("Loading organization profile & JSON archive...", 90);
                    Thread.Sleep(450);
                    splash.Close();
                }

                // 2. First-time admin setup (prompted once)
                if (!config.AdminSetupCompleted)
                {
                    using (CompanyAdminSetupDialog setupDlg = new CompanyAdminSetupDialog(store, config, true))
                    {
                        // Cancelling the setup ends the program with exit code 0.
                        if (setupDlg.ShowDialog() != DialogResult.OK) return 0;
                    }
                    // The config is reloaded so that settings saved by the setup dialog are used
                    // by the lock checks below.
                    config = store.LoadConfig();
                }

                // 3. Security Unlock
                if (config.AppLockEnabled)
                {
                    // When the lock is on but no password hash exists, a password must be created
                    // first. Cancelling that dialog exits the program.
                    if (string.IsNullOrEmpty(config.AppPasswordHash))
                    {
                        using (SetupAppPasswordDialog setupDialog = new SetupAppPasswordDialog())
                        {
                            if (setupDialog.ShowDialog() != DialogResult.OK) return 0;
                            JsonStore.SetAppPassword(config, setupDialog.Password, setupDialog.Hint);
                            store.SaveConfig(config);
                        }
                    }

                    using (UnlockDialog unlockDialog = new UnlockDialog(store, config))
                    {
                        if (unlockDialog.ShowDialog() != DialogResult.OK) return 0;
                    }
                }

                Application.Run(new MainForm());
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Startup error:\n" + ex.Message, "FENDEVEL Payslip System", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Candidate files are tried in order: jpg before jpeg, the src subfolder before the base
        /// directory, then the embedded resource named fendevel.jpg. A read error on one path moves
        /// on to the next, and null is returned when nothing is found.
        /// </summary>
        internal static byte[] LoadFendevelLogoBytes()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string path in new[]
            {
                Path.Combine(baseDir, "src", "fendevel.jpg"),
                Path.Combine(baseDir, "src", "fendevel.jpeg"),
                Path.Combine(baseDir, "fendevel.jpg"),
                Path.Combine(baseDir, "fendevel.jpeg")
            })
            {
                try
                {
                    if (File.Exists(path)) return File.ReadAllBytes(path);
                }
                catch { }
            }

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("fendevel.jpg"))
                {
                    if (stream == null) return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { }

            return null;
        }

        internal static Bitmap LoadFendevelLogoBitmap()
        {
            byte[] bytes = LoadFendevelLogoBytes();
            // Null or empty bytes give null, so callers must handle a missing logo.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream open, and both are disposed here.
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image image = Image.FromStream(ms))
                    return new Bitmap(image);
            }
            catch { }
            return null;
        }

        internal static void OpenExternalUrl(string url)
        {
            // A null or blank URL does nothing.
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If the launch fails, the URL is shown in a message box so the user can copy it.
                MessageBox.Show(
                    "Could not open browser automatically.\nCopy this URL manually:\n" + url + "\n\n" + ex.Message,
                    "Open Link",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }
}
