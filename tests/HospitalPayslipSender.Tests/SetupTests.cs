/*
 * Checks start-up and administration. One test launches the built program under Mono and polls for
 * its first window by title. The rest drive dialogs in-process, setting private controls through
 * Field and pressing buttons with Click, then reload what the JsonStore saved. NewStore gives each
 * test a fresh temp folder with a finished setup, and Staff builds a master keyed by Emp No from
 * pairs of Emp No and branch. Backup tests create a zip from one store and restore it into
 * another, proving that data, passwords and failure handling carry over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HospitalPayslipSender.Tests
{
    /// <summary>Start-up, setup dialogs, passwords, branches, backups and the installer zip.</summary>
    public class SetupTests
    {
        private static T Field<T>(object owner, string name)
        {
            // Reflection reaches a dialog's private controls by field name.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Click(Form form, string buttonText)
        {
            // Searches only the form's direct child buttons for the first one with exactly that
            // text.
            form.Controls.OfType<Button>().First(b => b.Text == buttonText).PerformClick();
        }

        private static JsonStore NewStore(string company, out AppConfig cfg)
        {
            JsonStore store = new JsonStore(TestPaths.NewTempDir());
            // The config is marked as set up and saved at once, so the store holds a finished
            // setup before any dialog opens.
            cfg = new AppConfig { CompanyName = company, AdminSetupCompleted = true };
            store.SaveConfig(cfg);
            return store;
        }

        private static Dictionary<string, StaffContact> Staff(params string[] empAndBranch)
        {
            var master = new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);
            // Arguments are read in pairs, Emp No then branch, into a master whose keys ignore
            // case.
            for (int i = 0; i < empAndBranch.Length; i += 2)
                master[empAndBranch[i]] = new StaffContact { EmpNo = empAndBranch[i], Name = "Staff " + empAndBranch[i], Branch = empAndBranch[i + 1] };
            return master;
        }

        [Theory]
        [InlineData(false, false, "FENDEVEL First-Time Setup")]
        [InlineData(true, true, "System Locked - Acme Hospital")]
        [InlineData(true, false, "Acme Hospital - Payslip Email")]
        public void BuiltProgramOpensTheRightFirstWindow(bool setupDone, bool locked, string title)
        {
            string appDir = TestPaths.NewAppDir();
            // Without setup no config is saved, so first-time setup is expected; an operator
            // password makes the program open locked.
            if (setupDone)
            {
                AppConfig cfg = new AppConfig { CompanyName = "Acme Hospital", AdminSetupCompleted = true };
                if (locked) JsonStore.SetAppPassword(cfg, "op-1234", "");
                new JsonStore(appDir).SaveConfig(cfg);
            }
            // Runs the built exe under mono from its own folder, where the config above was saved.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(appDir, "HospitalPayslipSender.exe") + "\"") { UseShellExecute = false, WorkingDirectory = appDir };
            using (Process app = Process.Start(psi))
            {
                try
                {
                    bool found = false;
                    // Polls once a second for up to 60 tries, stopping early when the window
                    // appears or the program exits.
                    for (int i = 0; i < 60 && !found && !app.HasExited; i++)
                    {
                        Thread.Sleep(1000);
                        // xdotool prints the ids of windows whose name matches, so any output
                        // means the window exists.
                        using (Process x = Process.Start(new ProcessStartInfo("xdotool", "search --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                        {
                            found = x.StandardOutput.ReadToEnd().Trim().Length > 0;
                            x.WaitForExit();
                        }
                    }
                    // On failure the message adds the exit code if the program ended by itself.
                    Assert.True(found, "no window named " + title + (app.HasExited ? " (exited " + app.ExitCode + ")" : ""));
                }
                finally
                {
                    // The program is killed in any case, so no window outlives the test.
                    if (!app.HasExited) { app.Kill(); app.WaitForExit(); }
                }
            }
        }

        [Fact]
        public void CompanySetupSavesBrandingLogoAndKeepsAdminApartFromOperatorPassword()
        {
            AppConfig cfg;
            JsonStore store = NewStore("Old Name", out cfg);
            // Only the operator password is set beforehand; the admin password is chosen in the
            // dialog.
            JsonStore.SetAppPassword(cfg, "op-1234", "");
            store.SaveConfig(cfg);
            string png = Path.Combine(TestPaths.NewTempDir(), "logo.png");
            // A small PNG is written to disk as the chosen logo file.
            using (Bitmap bmp = new Bitmap(8, 8)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);

            using (CompanyAdminSetupDialog dlg = new CompanyAdminSetupDialog(store, cfg, false))
            {
                dlg.Show();
                Field<TextBox>(dlg, "txtCompany").Text = "Acme Hospital";
                Field<TextBox>(dlg, "txtCurrency").Text = "USD";
                Field<TextBox>(dlg, "txtPass").Text = "adm-9999";
                Field<TextBox>(dlg, "txtConfirm").Text = "adm-9999";
                // The logo path goes straight into the pending field, bypassing the file picker.
                dlg.GetType().GetField("_pendingLogo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dlg, png);
                Click(dlg, "Save");
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
            }

            AppConfig saved = store.LoadConfig();
            Assert.Equal("Acme Hospital", saved.CompanyName);
            Assert.Equal("USD", saved.CurrencySymbol);
            // The saved logo path resolves through the store to a file that exists.
            Assert.True(File.Exists(store.ResolvePath(saved.CompanyLogoPath)));
            // Each password passes only its own check, keeping admin and operator apart.
            Assert.True(JsonStore.VerifyAdminPassword(saved, "adm-9999"));
            Assert.False(JsonStore.VerifyAdminPassword(saved, "op-1234"));
            Assert.True(JsonStore.VerifyAppPassword(saved, "op-1234"));
            Assert.False(JsonStore.VerifyAppPassword(saved, "adm-9999"));
        }

        [Theory]
        [InlineData("op-1234", DialogResult.OK)]
        [InlineData("adm-9999", DialogResult.None)]
        public void UnlockOpensOnlyForTheOperatorPassword(string typed, DialogResult expected)
        {
            AppConfig cfg;
            JsonStore store = NewStore("Acme", out cfg);
            // Both passwords are set, and the test expects only the operator one to unlock.
            JsonStore.SetAppPassword(cfg, "op-1234", "");
            JsonStore.SetAdminPassword(cfg, "adm-9999", "");
            using (UnlockDialog dlg = new UnlockDialog(store, cfg))
            {
                dlg.Show();
                dlg.Controls.OfType<TextBox>().First().Text = typed;
                Click(dlg, "Unlock");
                // A refused password leaves DialogResult at None, with the dialog still open.
                Assert.Equal(expected, dlg.DialogResult);
            }
        }

        [Fact]
        public void BranchRenameMovesItsStaffAndIsSaved()
        {
            AppConfig cfg;
            JsonStore store = NewStore("Acme", out cfg);
            cfg.Branches.Add(new BranchDefinition { Name = "North" });
            cfg.Branches.Add(new BranchDefinition { Name = "South" });
            // Staff 2's branch is north in lowercase and still follows the rename.
            var master = Staff("1", "North", "2", "north", "3", "South");
            store.SaveStaffMaster(master);

            using (BranchManagerDialog dlg = new BranchManagerDialog(store, cfg, master))
            {
                dlg.Show();
                DataGridView grid = Field<DataGridView>(dlg, "grid");
                // Selecting the first row picks North for editing.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Field<TextBox>(dlg, "txtName").Text = "North Wing";
                Click(dlg, "Save Branch");
                Assert.Equal("North Wing", dlg.LastEditedBranchName);
                dlg.Close();
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
            }

            var saved = store.LoadStaffMaster();
            // Both the staff master and the branch list were written back to the store.
            Assert.Equal(new[] { "North Wing", "North Wing", "South" }, new[] { saved["1"].Branch, saved["2"].Branch, saved["3"].Branch });
            Assert.Equal(new[] { "North Wing", "South" }, store.LoadConfig().Branches.Select(b => b.Name).ToArray());
        }

        [Theory]
        [InlineData("east annex", "east annex", 3)]
        [InlineData("NORTH", "North", 2)]
        public void SelectBranchReturnsKnownNameOrSavesNewOne(string typed, string expected, int branchCount)
        {
            AppConfig cfg;
            JsonStore store = NewStore("Acme", out cfg);
            cfg.Branches.Add(new BranchDefinition { Name = "North" });
            cfg.Branches.Add(new BranchDefinition { Name = "South" });
            store.SaveConfig(cfg);
            using (SelectBranchDialog dlg = new SelectBranchDialog(store, cfg, Staff("1", "North"), 2))
            {
                dlg.Show();
                dlg.Controls.OfType<ComboBox>().First().Text = typed;
                Click(dlg, "Assign");
                Assert.Equal(expected, dlg.SelectedBranch);
            }
            Assert.Equal(branchCount, store.LoadConfig().Branches.Count);
        }

        [Fact]
        public void PlainBackupRestoresDataOnAnotherFolder()
        {
            AppConfig cfg;
            JsonStore source = NewStore("Acme Hospital", out cfg);
            source.SaveStaffMaster(Staff("4523", "North"));
            source.SaveBatch(new BatchFile { BatchId = "2026_10", PeriodLabel = "OCTOBER 2026" });
            // A null passphrase gives a plain zip.
            string zip = source.CreateBackupZip(cfg, Path.Combine(TestPaths.NewTempDir(), "b.zip"), null);

            bool needsPass;
            // InspectBackupZip reports whether a passphrase is needed before any restore.
            JsonStore.InspectBackupZip(zip, out needsPass);
            Assert.False(needsPass);
            JsonStore target = new JsonStore(TestPaths.NewTempDir());
            int rebound, cleared;
            // Restoring into another, empty folder brings back the config, the staff and the one
            // batch.
            target.RestoreBackupZip(zip, null, out rebound, out cleared);
            Assert.Equal("Acme Hospital", target.LoadConfig().CompanyName);
            Assert.Equal("North", target.LoadStaffMaster()["4523"].Branch);
            Assert.Single(target.ListBatchFiles());

            // Where the safety copy of the data already there cannot be written (a file stands
            // where backups\ goes), that data stays and nothing is restored.
            JsonStore blocked = new JsonStore(TestPaths.NewTempDir());
            blocked.SaveBatch(new BatchFile { BatchId = "2026_09", PeriodLabel = "SEPTEMBER 2026" });
            // A plain file named backups stands where the backups folder would go.
            File.WriteAllText(Path.Combine(blocked.BaseDir, "backups"), "");
            // The restore throws instead of overwriting, and the next assert shows the September
            // batch survived.
            Assert.Throws<IOException>(() => blocked.RestoreBackupZip(zip, null, out _, out _));
            Assert.Equal("SEPTEMBER 2026", blocked.LoadAllBatches().Single().PeriodLabel);
        }

        [Fact]
        public void PassphraseBackupRefusesWrongPassphraseAndCarriesAppPasswords()
        {
            AppConfig cfg;
            JsonStore source = NewStore("Acme Hospital", out cfg);
            // The sender account's app password is stored protected, and the backup has to carry
            // it across.
            cfg.SenderAccounts.Add(new SenderAccountConfig { Id = "a1", SenderEmail = "pay@acme.test", EncryptedPassword = JsonStore.ProtectSecret("app-secret"), Enabled = true });
            source.SaveConfig(cfg);
            string zip = source.CreateBackupZip(cfg, Path.Combine(TestPaths.NewTempDir(), "p.zip"), "transfer-pass");

            bool needsPass;
            JsonStore.InspectBackupZip(zip, out needsPass);
            Assert.True(needsPass);
            JsonStore target = new JsonStore(TestPaths.NewTempDir());
            // The target holds its own staff, to show that a failed restore leaves it intact.
            target.SaveStaffMaster(Staff("1", "Kept"));
            int rebound, cleared;
            // Any exception type is accepted for the wrong passphrase.
            Assert.ThrowsAny<Exception>(() => target.RestoreBackupZip(zip, "wrong", out rebound, out cleared));
            Assert.Equal("Kept", target.LoadStaffMaster()["1"].Branch);

            target.RestoreBackupZip(zip, "transfer-pass", out rebound, out cleared);
            // One sender account password is reported as rebound, and it decrypts to its original
            // text.
            Assert.Equal(1, rebound);
            Assert.Equal("app-secret", JsonStore.UnprotectSecret(target.LoadConfig().SenderAccounts[0].EncryptedPassword));
            // The source had no staff, so the restore replaces the kept staff with an empty
            // master.
            Assert.Empty(target.LoadStaffMaster());
        }

        [Fact]
        public void InstallerZipHoldsProgramAndGuideButNoData()
        {
            string appDir = TestPaths.NewAppDir();
            JsonStore store = new JsonStore(appDir);
            store.SaveConfig(new AppConfig { CompanyName = "Acme" });
            string exe = Path.Combine(appDir, "HospitalPayslipSender.exe");
            // Built from the exe in the app folder, which also holds a saved config.
            string zip = store.CreateFreewareDistZip(exe, Path.Combine(TestPaths.NewTempDir(), "setup.zip"));
            using (ZipArchive z = ZipFile.OpenRead(zip))
            {
                Assert.Contains(z.Entries, e => e.FullName == "HOW_TO_USE.txt");
                Assert.Contains(z.Entries, e => e.FullName.EndsWith(".exe") && e.Length == new FileInfo(exe).Length);
                // No entry may come from the data folder.
                Assert.DoesNotContain(z.Entries, e => e.FullName.StartsWith("data"));
            }
        }
    }
}
