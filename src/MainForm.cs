/*
 * Builds the application's main window and wires its lifetime. The constructor opens a JsonStore
 * in the executable's folder, sets the window size and font, builds a header bar and five tab
 * pages, loads the starting state, and then starts a timer that calls CheckIdleAutoLock every 15
 * seconds. Choosing a tab reloads data only for the staff, history and about pages. Closing the
 * form stops and disposes the timer and empties the staff grid before the base close runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        #region UI Controls
        private PictureBox picTopLogo;
        private Label lblHeaderTitle;
        private Label lblHeaderSub;
        private Label lblConnBadge;

        // Tab 1 Controls
        private ComboBox cmbBatches;
        private Label lblBatchSummary;
        private ComboBox cmbFilter;
        private ComboBox cmbLocationFilter;
        private ComboBox cmbDeductionFilter;
        private TextBox txtSearch;
        private DataGridView gridBatch;
        private WebBrowser webBatchHtml;
        private TextBox txtBatchPlain;
        private TextBox txtBatchJson;
        private TextBox txtBatchNotes;
        private TextBox txtBatchBoxSlip;
        private TextBox txtSubject;
        private Button btnUploadReport;
        private Button btnUndoUpload;
        private Button btnDeleteBatch;
        private Button btnTestSend;
        private Button btnSendBulk;
        private Button btnResendSelected;
        private Button btnEditBatchEmail;
        private Button btnStopSend;
        private ProgressBar progressBar;
        private Label lblProgress;
        private BackgroundWorker _emailWorker;

        // Tab 2 Controls (Staff)
        private ComboBox cmbStaffBranch;
        private ComboBox cmbStaffFilter;
        private TextBox txtStaffSearch;
        private DataGridView gridStaff;
        private PictureBox picStaffAvatar;
        private Label lblProfTitle;
        private Label lblProfMeta;
        private Label lblProfSalary;
        private Label lblStaffCareerSummary;
        private DataGridView gridStaffMonths;
        private WebBrowser webStaffMonthHtml;
        private TextBox txtStaffMonthPlain;

        // Tab 3 Controls (History)
        private ComboBox cmbHistBatch;
        private TextBox txtHistSearch;
        private DataGridView gridHistory;
        private WebBrowser webHistHtml;
        private TextBox txtHistDetails;
        private TextBox txtHistJson;

        // Tab 4 Controls (Settings)
        private DataGridView gridAccounts;
        private ComboBox cmbMultiMode;
        private TextBox txtCfgDelay;
        private Label lblAccountsSummary;
        private Label lblCfgStatus;
        private CheckBox chkCfgLockEnabled;
        private ComboBox cmbIdleLock;
        private Label lblCfgAdminStatus;

        // Tab 5 Controls (About)
        private PictureBox picAboutLogo;
        private PictureBox picAboutFendevelLogo;
        private Label lblAboutBrandTitle;
        private Label lblAboutBrandSub;
        private Label lblAboutStats;
        #endregion

        #region Core Application Fields
        private readonly JsonStore _store;
        private AppConfig _config;
        /// <summary>
        /// Keys compare without regard to case, so "ABC12" and "abc12" refer to the same entry and
        /// a second add under either spelling collides with the first.
        /// </summary>
        private Dictionary<string, StaffContact> _master = new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);
        private BatchFile _currentBatch;
        private List<BatchFile> _allBatches = new List<BatchFile>();
        private List<BatchSlipEntry> _filteredBatchEntries = new List<BatchSlipEntry>();
        private List<StaffContact> _filteredStaff = new List<StaffContact>();
        private List<HistRow> _staffMonthRows = new List<HistRow>();
        private List<HistRow> _filteredHistRows = new List<HistRow>();

        /// <summary>
        /// Only System.Windows.Forms is imported for a Timer type, so this is the Forms timer and
        /// its Tick runs on the UI thread, where the idle check can touch controls directly.
        /// </summary>
        private Timer _idleTimer;
        private bool _isLocking = false;

        /// <summary>
        /// The tab pages' width at the window's starting size. A tab's split gets it before its
        /// distance: on the default 150 px width the distance would be cut down, and then scaled
        /// up with the width when docked.
        /// </summary>
        private const int StartPageWidth = 1245;
        #endregion

        public MainForm()
        {
            // The store's root is the application's base directory, not the current working
            // directory, so the data location doesn't change with how the program is launched.
            _store = new JsonStore(AppDomain.CurrentDomain.BaseDirectory);
            this.Text = "FENDEVEL Universal Payslip & Staff Archive System";
            this.Width = 1260;
            this.Height = 820;
            this.MinimumSize = new Size(1060, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9.5f);
            // Font scaling is set after the form's font, so the window is laid out against Segoe
            // UI 9.5.
            this.AutoScaleMode = AutoScaleMode.Font;

            // BuildUi assigns every control field, so code that runs after this call can use them.
            // The timer starts only after both setup calls, so no idle check can run before the UI
            // and state exist.
            BuildUi();
            LoadInitialState();

            _idleTimer = new Timer();
            // At 15000 ms, an idle lock can fire up to about 15 seconds after its limit is
            // reached.
            _idleTimer.Interval = 15000;
            _idleTimer.Tick += delegate { CheckIdleAutoLock(); };
            _idleTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped, disposed and set to null, so a second call here skips it
            // instead of disposing it twice.
            if (_idleTimer != null)
            {
                _idleTimer.Stop();
                _idleTimer.Dispose();
                _idleTimer = null;
            }
            // Mono's DataGridView clears its selection while it is disposed, which would refresh
            // the staff profile into the already disposed months grid: the staff rows go first.
            if (gridStaff != null) gridStaff.Rows.Clear();
            base.OnFormClosed(e);
        }

        private void BuildUi()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(15, 76, 129), Padding = new Padding(12, 6, 12, 6) };
            this.Controls.Add(header);

            // The logo starts hidden, which is why the title labels can sit at x = 14, in the
            // space the logo would otherwise take.
            picTopLogo = new PictureBox { Location = new Point(12, 8), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Visible = false };
            lblHeaderTitle = new Label { Text = "FENDEVEL UNIVERSAL PAYSLIP & STAFF SYSTEM", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.White, Location = new Point(14, 7), Width = 710, Height = 22, UseMnemonic = false };
            lblHeaderSub = new Label { Text = "Universal Community Edition by FENDEVEL — Open for All Organizations", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(191, 219, 254), Location = new Point(14, 30), Width = 710, Height = 18, UseMnemonic = false };
            // Anchoring to the top and right keeps the badge at the right edge of the header when
            // the window is resized. The lock button below is anchored the same way.
            lblConnBadge = new Label { Text = "Email Not Connected", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(254, 240, 138), Location = new Point(730, 17), Width = 370, TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            
            // The lock button is kept only as a local variable: its click handler is its only link
            // to the rest of the form.
            Button btnTopLock = new Button { Text = "Lock Now", Location = new Point(1110, 13), Width = 115, Height = 30, BackColor = Color.FromArgb(185, 28, 28), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnTopLock.Click += delegate { LockSystemNow(); };

            header.Controls.AddRange(new Control[] { picTopLogo, lblHeaderTitle, lblHeaderSub, lblConnBadge, btnTopLock });

            // The tab control fills whatever space the header leaves.
            TabControl mainTabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
            this.Controls.Add(mainTabs);
            // Docked controls lay out from the back of the z-order to the front. Bringing the fill
            // control to the front makes it lay out last, so it takes the area below the 56 px
            // header instead of sliding under it.
            mainTabs.BringToFront();

            TabPage tabBatch = new TabPage("1. Monthly Payroll && Email Send");
            TabPage tabStaff = new TabPage("2. Staff Profiles && Branch Salaries");
            TabPage tabHistory = new TabPage("3. History && Recheck");
            TabPage tabSettings = new TabPage("4. Email (Multi-ID), Backup && Admin");
            TabPage tabAbout = new TabPage("5. About Us");

            BuildBatchTab(tabBatch);
            BuildStaffTab(tabStaff);
            BuildHistoryTab(tabHistory);
            BuildSettingsTab(tabSettings);
            BuildAboutTab(tabAbout);

            // Each page is filled by its builder before the pages are added, so all five arrive
            // complete and the first page is the one selected when the window opens.
            mainTabs.TabPages.AddRange(new TabPage[] { tabBatch, tabStaff, tabHistory, tabSettings, tabAbout });

            // The batch and settings pages get no reload here; they show whatever state they were
            // last given.
            mainTabs.SelectedIndexChanged += delegate
            {
                if (mainTabs.SelectedTab == tabStaff)
                {
                    // All batches are read from the store again on every visit to the staff tab,
                    // before the branch dropdown and staff grid are refreshed. This way batches
                    // saved on the first tab show up without restarting the program.
                    _allBatches = _store.LoadAllBatches();
                    PopulateStaffBranchDropdown();
                    RefreshStaffGrid();
                }
                else if (mainTabs.SelectedTab == tabHistory)
                {
                    RefreshHistoryTab();
                }
                else if (mainTabs.SelectedTab == tabAbout)
                {
                    RefreshAboutTab();
                }
            };
        }
    }
}
