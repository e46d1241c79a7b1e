/*
 * Builds, in code, the controls of two tabs of the main form: a staff tab and a send-history tab.
 * Each builder docks a toolbar above a split view, stores the controls it needs later in form
 * fields, and wires each button, combo box, text box and grid event to a form method through a
 * lambda. The filtering, previewing, sending and editing happen in those methods, not here. On the
 * staff tab, the staff grid's selection feeds the profile card, and the month grid's selection
 * feeds the HTML and text previews beneath it. The order in which docked controls are added, and
 * the calls to BringToFront, decide how the panes share space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HospitalPayslipSender
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Fills the given tab page and assigns the staff-tab fields: the two combo boxes, the
        /// search box, both grids, the avatar, the profile and summary labels, and the two month
        /// preview controls. Each call replaces whatever those fields held before.
        /// </summary>
        private void BuildStaffTab(TabPage page)
        {
            // Toolbar
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(8) };
            // The toolbar is 82 pixels tall to hold two rows: the combo boxes and search box at y
            // 9, and the buttons at y 44, which with a height of 30 end at 74.
            page.Controls.Add(toolbar);

            Label lblBranch = new Label { Text = "Branch:", Location = new Point(10, 12), Width = 54 };
            cmbStaffBranch = new ComboBox { Location = new Point(66, 9), Width = 175, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStaffBranch.Items.Add("All Branches");
            // Index 0 is selected before the handler on the next line is attached, so setting it
            // does not call RefreshStaffGrid before this method has created gridStaff.
            cmbStaffBranch.SelectedIndex = 0;
            cmbStaffBranch.SelectedIndexChanged += (s, e) => RefreshStaffGrid();

            Label lblFilter = new Label { Text = "Filter:", Location = new Point(252, 12), Width = 44 };
            cmbStaffFilter = new ComboBox { Location = new Point(298, 9), Width = 145, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStaffFilter.Items.AddRange(new object[] { "All Staff", "Missing Email", "Has Email", "Has Photo", "Missing Photo", "Inactive" });
            // All Staff, at index 0, is the default, and it is also set before the handler is
            // attached.
            cmbStaffFilter.SelectedIndex = 0;
            cmbStaffFilter.SelectedIndexChanged += (s, e) => RefreshStaffGrid();

            Label lblSearch = new Label { Text = "Search (Emp No / Name / NIC):", Location = new Point(454, 12), Width = 195 };
            // Anchored on both sides, the search box runs from x 652 with width 560 to 1212 and
            // keeps its right margin as the window is resized.
            txtStaffSearch = new TextBox { Location = new Point(652, 9), Width = 560, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // TextChanged fires on every keystroke, so the staff grid is refreshed once per
            // character typed or deleted.
            txtStaffSearch.TextChanged += (s, e) => RefreshStaffGrid();

            Button btnAdd = new Button { Text = "+ Add Staff", Location = new Point(10, 44), Width = 96, Height = 30 };
            // Add passes true. Edit passes false, as do the card's Edit Profile button and a
            // double-click on a staff row, so all three open the same AddOrEditStaff path.
            btnAdd.Click += (s, e) => AddOrEditStaff(true);
            Button btnEdit = new Button { Text = "Edit Profile", Location = new Point(112, 44), Width = 96, Height = 30 };
            btnEdit.Click += (s, e) => AddOrEditStaff(false);
            Button btnAssign = new Button { Text = "Assign Branch (Sel)", Location = new Point(214, 44), Width = 148, Height = 30 };
            btnAssign.Click += (s, e) => BulkAssignBranch();
            Button btnBranchManager = new Button { Text = "Manage Branches", Location = new Point(368, 44), Width = 138, Height = 30, BackColor = Color.FromArgb(180, 83, 9), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnBranchManager.Click += (s, e) => OpenBranchManagerAction();
            Button btnBranchSummary = new Button { Text = "Branch Summary", Location = new Point(512, 44), Width = 128, Height = 30, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnBranchSummary.Click += (s, e) => ShowBranchSummaryDialog();
            Button btnBranchReports = new Button { Text = "Monthly / Annual Reports", Location = new Point(646, 44), Width = 184, Height = 30, BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnBranchReports.Click += (s, e) => ShowBranchReportsDialog();
            Button btnImport = new Button { Text = "Import CSV / Excel", Location = new Point(836, 44), Width = 132, Height = 30 };
            btnImport.Click += (s, e) => ImportContactsFile();
            Button btnExport = new Button { Text = "Export CSV", Location = new Point(974, 44), Width = 102, Height = 30 };
            btnExport.Click += (s, e) => ExportStaffCsv();
            Button btnOpenMaster = new Button { Text = "Open staff_master.json", Location = new Point(1082, 44), Width = 134, Height = 30 };
            // The button caption is fixed text, while the file opened is whatever path the store
            // reports.
            btnOpenMaster.Click += (s, e) => OpenFileIfExists(_store.StaffMasterPath);

            // None of these toolbar children are docked, so the order of this array sets only
            // their z-order, not their layout.
            toolbar.Controls.AddRange(new Control[] { lblBranch, cmbStaffBranch, lblFilter, cmbStaffFilter, lblSearch, txtStaffSearch, btnAdd, btnEdit, btnAssign, btnBranchManager, btnBranchSummary, btnBranchReports, btnImport, btnExport, btnOpenMaster });

            // Split Container
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Width = StartPageWidth, SplitterDistance = 540, Padding = new Padding(6) };
            // Width is assigned before SplitterDistance in the initializer above, because the
            // setter rejects a distance of 540 that does not fit within the container's current
            // width less its panel minimum sizes.
            page.Controls.Add(split);
            // Docked controls are laid out from the back of the z-order to the front. Bringing the
            // Fill split to the front makes it take only the space left below the Top toolbar.
            // Left at the back, it would be laid out first, claim the whole page and sit partly
            // under the toolbar.
            split.BringToFront();

            // Left Pane: Staff List
            gridStaff = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Columns get header text but no Name, so they are told apart by index: Emp No 0, Name
            // 1, Branch 2, Email 3, Latest Net 4, Photo 5. Fill weights share the width in
            // proportion, so Name at 130 gets 2.5 times the width of Emp No at 52.
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emp No", FillWeight = 52 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 130 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch", FillWeight = 75 });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Email", FillWeight = 120 });
            // Latest Net is right-aligned, as are the money columns in the month and history
            // grids.
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Latest Net", FillWeight = 72, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaff.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Photo", FillWeight = 42 });
            // Every selection change updates the profile card, including a change caused when the
            // rows are reloaded.
            gridStaff.SelectionChanged += (s, e) => UpdateSelectedStaffProfile();
            gridStaff.CellDoubleClick += (s, e) => AddOrEditStaff(false);
            // Unlike the month and history grids, this grid has MultiSelect on, so several staff
            // rows can be selected at once.
            split.Panel1.Controls.Add(gridStaff);

            // Right Pane Top: Details Card Panel
            Panel pDetails = new Panel { Dock = DockStyle.Top, Height = 186, BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            // At 186 pixels, the card fits its lowest buttons, which sit at y 144 with a height of
            // 32 and end at 176.
            split.Panel2.Controls.Add(pDetails);
            // Zoom scales a photo to fit the 112-pixel square while keeping its aspect ratio.
            picStaffAvatar = new PictureBox { Location = new Point(12, 12), Width = 112, Height = 112, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            Button btnUpload = new Button { Text = "Upload Photo", Location = new Point(12, 128), Width = 112, Height = 26 };
            btnUpload.Click += (s, e) => UploadSelectedStaffPhoto();
            Button btnRemove = new Button { Text = "Remove Photo", Location = new Point(12, 156), Width = 112, Height = 24 };
            btnRemove.Click += (s, e) => RemoveSelectedStaffPhoto();

            // The labels start at x 136, just right of the avatar, which ends at 124. They are
            // anchored right, so they widen with the pane.
            lblProfTitle = new Label { Location = new Point(136, 10), Width = 500, Height = 24, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            lblProfMeta = new Label { Location = new Point(136, 36), Width = 500, Height = 76, Font = new Font("Segoe UI", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            lblProfSalary = new Label { Location = new Point(136, 114), Width = 500, Height = 24, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(22, 101, 52), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

            Button btnEditProfile = new Button { Text = "Edit Profile", Location = new Point(136, 144), Width = 100, Height = 32 };
            // This calls the same AddOrEditStaff(false) as the toolbar's Edit Profile button.
            btnEditProfile.Click += (s, e) => AddOrEditStaff(false);
            Button btnStatement = new Button { Text = "All-Months CSV", Location = new Point(242, 144), Width = 118, Height = 32 };
            btnStatement.Click += (s, e) => ExportSelectedStaffStatement();
            Button btnPrintMonth = new Button { Text = "Print Month Slip", Location = new Point(366, 144), Width = 122, Height = 32, BackColor = Color.FromArgb(15, 76, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnPrintMonth.Click += (s, e) => ViewPrintSelectedMonthHtml();
            Button btnOfficialCert = new Button { Text = "Official Salary Certificate", Location = new Point(494, 144), Width = 185, Height = 32, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            btnOfficialCert.Click += (s, e) => ShowSalaryCertificateDialog();

            // None of the card's children are docked, so their fixed locations decide where each
            // one sits.
            pDetails.Controls.AddRange(new Control[] { picStaffAvatar, btnUpload, btnRemove, lblProfTitle, lblProfMeta, lblProfSalary, btnEditProfile, btnStatement, btnPrintMonth, btnOfficialCert });

            // Right Pane Bottom: Career & Month-by-Month ledger
            // Given its starting height before the distance, as the outer split is given
            // StartPageWidth.
            SplitContainer splitMonths = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Height = 437, SplitterDistance = 210 };
            // splitMonths is added after pDetails and so sits at the back. As with the outer
            // split, BringToFront lets it fill only the space under the 186-pixel card.
            split.Panel2.Controls.Add(splitMonths);
            splitMonths.BringToFront();

            // The header's width of 820 is the base that its Right-anchored buttons measure from.
            // Delete Month Slip, at x 670 with width 145, ends at 815. The Right anchor keeps that
            // 5-pixel gap as the Top dock widens the header.
            Panel pSummaryHeader = new Panel { Dock = DockStyle.Top, Height = 32, Width = 820, BackColor = Color.White };
            // At width 330 the label ends at x 334, just left of the WhatsApp button at 340.
            lblStaffCareerSummary = new Label { Text = "All Months Salary Details", Location = new Point(4, 7), Width = 330, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(31, 41, 55), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Button btnStaffWhatsApp = new Button { Text = "Send via WhatsApp", Location = new Point(340, 3), Width = 145, Height = 26, BackColor = Color.FromArgb(22, 101, 52), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnStaffWhatsApp.Click += (s, e) => SendSelectedStaffProfileWhatsApp();
            Button btnStaffResend = new Button { Text = "Resend Selected Month", Location = new Point(490, 3), Width = 175, Height = 26, BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnStaffResend.Click += (s, e) => ResendStaffMonthPayslip();
            Button btnStaffDeleteMonth = new Button { Text = "Delete Month Slip", Location = new Point(670, 3), Width = 145, Height = 26, BackColor = Color.FromArgb(185, 28, 28), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnStaffDeleteMonth.Click += (s, e) => DeleteSelectedStaffMonthPayslip();
            pSummaryHeader.Controls.AddRange(new Control[] { lblStaffCareerSummary, btnStaffWhatsApp, btnStaffResend, btnStaffDeleteMonth });

            // MultiSelect is off, so only one month row can be selected at a time.
            gridStaffMonths = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // As in the staff grid, columns have no Name and are reached by index, from Month at 0
            // to Email Status at 8.
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Month", FillWeight = 85 });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Branch / Sec", FillWeight = 70 });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Basic", FillWeight = 70, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "OT Pay", FillWeight = 65, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "PH Pay", FillWeight = 65, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Gross", FillWeight = 75, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ded.", FillWeight = 65, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Net Pay", FillWeight = 75, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridStaffMonths.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Email Status", FillWeight = 70 });
            // Each change of the selected month row calls UpdateStaffMonthPreview.
            gridStaffMonths.SelectionChanged += (s, e) => UpdateStaffMonthPreview();

            // Row-level context menu (right-click on any month row)
            var monthRowMenu = new ContextMenuStrip();
            // Each menu entry calls the same method as the matching header button or card button,
            // so both routes behave alike.
            monthRowMenu.Items.Add("Resend Selected Month Email", null, (s, e) => ResendStaffMonthPayslip());
            monthRowMenu.Items.Add("Send via WhatsApp", null, (s, e) => SendSelectedStaffProfileWhatsApp());
            monthRowMenu.Items.Add("Print Month Slip", null, (s, e) => ViewPrintSelectedMonthHtml());
            monthRowMenu.Items.Add(new ToolStripSeparator());
            var deleteItem = new ToolStripMenuItem("Delete Selected Month Payslip...", null, (s, e) => DeleteSelectedStaffMonthPayslip());
            // The red text uses the same color, (185, 28, 28), as the Delete Month Slip button in
            // the header.
            deleteItem.ForeColor = Color.FromArgb(185, 28, 28);
            monthRowMenu.Items.Add(deleteItem);
            // A right-click in a DataGridView does not by itself move the selection, so the menu
            // opens for whichever row was last selected.
            gridStaffMonths.ContextMenuStrip = monthRowMenu;
            // The grid is added first, so it stays in front with Fill, while the header added next
            // is laid out first at the Top. The grid then takes the space below the header without
            // a BringToFront. Swapping these two adds would put the top of the grid under the
            // header.
            splitMonths.Panel1.Controls.Add(gridStaffMonths);
            splitMonths.Panel1.Controls.Add(pSummaryHeader);

            TabControl tcMonthView = new TabControl { Dock = DockStyle.Fill };
            TabPage tpMonthHtml = new TabPage("Month Payslip (HTML)");
            // With drops disabled, a file dragged onto the preview cannot navigate the control
            // away from the page shown.
            webStaffMonthHtml = new WebBrowser { Dock = DockStyle.Fill, AllowWebBrowserDrop = false };
            tpMonthHtml.Controls.Add(webStaffMonthHtml);
            TabPage tpMonthPlain = new TabPage("Message Text");
            // Read-only with a fixed-width font, it shows the message text with its line layout
            // intact.
            txtStaffMonthPlain = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5F), BackColor = Color.White };
            tpMonthPlain.Controls.Add(txtStaffMonthPlain);
            tcMonthView.TabPages.AddRange(new[] { tpMonthHtml, tpMonthPlain });
            splitMonths.Panel2.Controls.Add(tcMonthView);
        }

        /// <summary>
        /// Fills the history tab and assigns cmbHistBatch, txtHistSearch, gridHistory, webHistHtml,
        /// txtHistDetails and txtHistJson. It uses the same toolbar-over-split layout as the staff
        /// tab.
        /// </summary>
        private void BuildHistoryTab(TabPage page)
        {
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(10) };
            page.Controls.Add(toolbar);

            Label lblBatch = new Label { Text = "Month / Batch:", Location = new Point(12, 16), Width = 96 };
            cmbHistBatch = new ComboBox { Location = new Point(112, 12), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            // No items or selected index are set here, so ApplyHistoryFilter does not run while
            // this tab is being built.
            cmbHistBatch.SelectedIndexChanged += (s, e) => ApplyHistoryFilter();

            Label lblSearch = new Label { Text = "Recheck Staff (Emp No / Name):", Location = new Point(358, 16), Width = 205 };
            txtHistSearch = new TextBox { Location = new Point(566, 12), Width = 260 };
            // Like the staff search, this re-filters on every keystroke.
            txtHistSearch.TextChanged += (s, e) => ApplyHistoryFilter();

            Button btnResend = new Button { Text = "Resend Selected Past Payslip", Location = new Point(844, 10), Width = 225, Height = 30, BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnResend.Click += (s, e) => ResendPastPayslip();

            Button btnRefresh = new Button { Text = "Refresh", Location = new Point(1078, 10), Width = 90, Height = 30 };
            // Refresh calls RefreshHistoryTab.
            btnRefresh.Click += (s, e) => RefreshHistoryTab();

            toolbar.Controls.AddRange(new Control[] { lblBatch, cmbHistBatch, lblSearch, txtHistSearch, btnResend, btnRefresh });

            // As with the staff split, Width is assigned before SplitterDistance so that a
            // distance of 690 fits the current width.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Width = StartPageWidth, SplitterDistance = 690, Padding = new Padding(8, 2, 8, 2) };
            page.Controls.Add(split);
            // Bringing the Fill split to the front lets it take only the space under the 52-pixel
            // toolbar.
            split.BringToFront();

            gridHistory = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Columns are reached by index: Month 0, Emp No 1, Name 2, Gross 3, Net Pay 4, Email
            // Used 5, Status 6, Sent Time 7.
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Month", FillWeight = 90 });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emp No", FillWeight = 55 });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 135 });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Gross", FillWeight = 75, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Net Pay", FillWeight = 75, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Email Used", FillWeight = 120 });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", FillWeight = 60 });
            gridHistory.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sent Time", FillWeight = 95 });
            // Each selection change calls UpdateHistoryPreview.
            gridHistory.SelectionChanged += (s, e) => UpdateHistoryPreview();
            split.Panel1.Controls.Add(gridHistory);

            TabControl tcHist = new TabControl { Dock = DockStyle.Fill };
            TabPage tpHtml = new TabPage("Sent Email Preview");
            // Drops are disabled here for the same reason as on the month preview.
            webHistHtml = new WebBrowser { Dock = DockStyle.Fill, AllowWebBrowserDrop = false };
            tpHtml.Controls.Add(webHistHtml);

            TabPage tpLog = new TabPage("Message && Delivery History");
            txtHistDetails = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5F), BackColor = Color.White };
            tpLog.Controls.Add(txtHistDetails);

            TabPage tpJson = new TabPage("Stored JSON Entry");
            // With WordWrap off and both scroll bars on, long JSON lines stay whole and scroll
            // sideways instead of wrapping.
            txtHistJson = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), BackColor = Color.White };
            tpJson.Controls.Add(txtHistJson);

            // The tabs appear in this order, with the sent email preview first.
            tcHist.TabPages.AddRange(new[] { tpHtml, tpLog, tpJson });
            split.Panel2.Controls.Add(tcHist);
        }
    }
}
