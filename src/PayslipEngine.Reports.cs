/*
 * Turns stored payslip batches into reports: a variance and audit list comparing one batch with an
 * earlier one, one deduction schedule per head, annual and monthly branch payroll summaries, and a
 * salary certificate for one employee. Each report is first gathered into rows or summary objects,
 * then written either as a CSV file through CsvRow and FmtMoney or as a standalone HTML page.
 * Every HTML page is built in one StringBuilder: ReportPageStart first, then ReportMeta and
 * ReportRow for the body, and ReportPageEnd last. Slips are placed in branches through JsonStore's
 * resolvers, and per-branch totals come from JsonStore.ComputeBranchSummariesForBatch, so the
 * reports group and filter staff by the same rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace HospitalPayslipSender
{
    /// <summary>Variance audit, deduction schedules, annual / monthly branch reports and the salary certificate.</summary>
    public static partial class PayslipEngine
    {
        // Printed on the certificate and on every printable report, like the fixed helpdesk lines
        // of the main window.
        private const string ReportContactLine = "Payroll Office / Helpdesk: 011 5550100";

        // ─── Variance & Audit ────────────────────────────────────────

        public static List<VarianceAuditRow> BuildVarianceAndAuditReport(BatchFile curr, BatchFile prev, Dictionary<string, StaffContact> master, decimal thresholdPct)
        {
            // Passes a null AppConfig, so every branch is resolved with cfg null; apart from that
            // the result is the same as the five-argument overload.
            return BuildVarianceAndAuditReport(curr, prev, master, thresholdPct, null);
        }

        /// <summary>
        /// Blocked slips are HIGH "Error (Blocked)" and slip warnings MEDIUM "Audit Warning". With a
        /// previous batch, a net change of at least thresholdPct of the previous net is a "Net
        /// Variance": MEDIUM, or HIGH from twice the threshold on. Staff only in curr are INFO
        /// "New Staff", staff only in prev are MEDIUM "Missing vs Prev". HIGH rows come first.
        /// </summary>
        public static List<VarianceAuditRow> BuildVarianceAndAuditReport(BatchFile curr, BatchFile prev, Dictionary<string, StaffContact> master, decimal thresholdPct, AppConfig cfg)
        {
            List<VarianceAuditRow> rows = new List<VarianceAuditRow>();
            // Both maps hold only the first slip per trimmed Emp No, matched in any case. They
            // decide who is new or missing and which slip of a repeated Emp No is compared. With
            // prev null, prevMap is empty, so the missing-staff loop below adds nothing.
            Dictionary<string, PayslipRecord> prevMap = MapByEmpNo(prev);
            Dictionary<string, PayslipRecord> currMap = MapByEmpNo(curr);

            foreach (BatchSlipEntry e in curr.Entries)
            {
                PayslipRecord r = e.Payslip;
                if (r == null) continue;
                // The branch is resolved once per slip and reused for every row this slip yields,
                // whether error, warning or variance.
                string branch = JsonStore.ResolveBranchForRecord(r, master, cfg);
                // A blocked slip gets its error row but is not skipped. Its warnings and its net
                // comparison still run, so one slip can yield several rows.
                if (r.IsBlocked)
                {
                    rows.Add(NewAuditRow("HIGH", "Error (Blocked)", r, branch, "Slip #" + r.SlipIndex + ": " + String.Join("; ", r.Errors)));
                }
                // Each warning becomes its own MEDIUM row, in the slip's own order.
                foreach (string w in r.Warnings)
                {
                    rows.Add(NewAuditRow("MEDIUM", "Audit Warning", r, branch, w));
                }
                // Only the first slip of an Emp No is compared.
                if (prev == null || String.IsNullOrWhiteSpace(r.EmpNo) || currMap[r.EmpNo.Trim()] != r) continue;

                // Later slips that share an Emp No fail the reference test above and are never
                // compared. The currMap lookup there cannot miss, because MapByEmpNo keys every
                // slip that has a non-blank Emp No.
                PayslipRecord p;
                // An Emp No absent from the previous batch counts as new staff. The row carries
                // the whole current net as its difference, so a joiner netting 42,000 shows a diff
                // of 42,000.
                if (!prevMap.TryGetValue(r.EmpNo.Trim(), out p))
                {
                    VarianceAuditRow nr = NewAuditRow("INFO", "New Staff", r, branch, "No slip in " + prev.PeriodLabel);
                    nr.NetDiff = r.NetPay;
                    rows.Add(nr);
                    continue;
                }
                decimal diff = r.NetPay - p.NetPay;
                // Unchanged net pay produces no row, whatever the threshold.
                if (diff == 0m) continue;
                // The change is a percentage of the size of the previous net, rounded to one
                // decimal with Math.Round's default to-even rule. The absolute base keeps the sign
                // of diff, so a rise from -1,000 to 0 reads +100.0. A previous net of zero gives
                // no base, so any change from it counts as 100 percent. Example: 50,000 to 56,000
                // gives diff 6,000 and pct 12.0.
                decimal pct = p.NetPay != 0m ? Math.Round(diff * 100m / Math.Abs(p.NetPay), 1) : 100m;
                // The test uses the rounded figure, so with a threshold of 10 a change of 9.96%
                // becomes 10.0 and is reported. Rises and falls are judged alike by size.
                if (Math.Abs(pct) < thresholdPct) continue;
                // Twice the threshold marks HIGH: with threshold 10, the 12.0% change above is
                // MEDIUM, and 20.0% or more is HIGH. The message prints the size with an up or
                // down word, in invariant culture, so the decimal point is a dot on any machine.
                VarianceAuditRow vr = NewAuditRow(Math.Abs(pct) >= thresholdPct * 2 ? "HIGH" : "MEDIUM", "Net Variance", r, branch,
                    String.Format(CultureInfo.InvariantCulture, "Net pay {0} {1:0.0}% vs {2} (threshold {3}%)", diff > 0 ? "up" : "down", Math.Abs(pct), prev.PeriodLabel, thresholdPct));
                vr.PrevNetPay = p.NetPay;
                vr.NetDiff = diff;
                vr.ChangePercent = pct;
                rows.Add(vr);
            }

            // These are staff paid in the previous batch who have no slip in the current one. Each
            // row is built from the previous slip, so Emp No, name and branch are last period's.
            // The net fields are then set to show a full drop: 30,000 to nothing gives diff
            // -30,000 and -100%.
            foreach (PayslipRecord p in prevMap.Values)
            {
                if (currMap.ContainsKey(p.EmpNo.Trim())) continue;
                VarianceAuditRow mr = NewAuditRow("MEDIUM", "Missing vs Prev", p, JsonStore.ResolveBranchForRecord(p, master, cfg), "Paid in " + prev.PeriodLabel + ", no slip in " + curr.PeriodLabel);
                mr.PrevNetPay = p.NetPay;
                // NewAuditRow filled CurrNetPay from the previous slip, so it is set back to zero
                // here because there is no current pay.
                mr.CurrNetPay = 0m;
                mr.NetDiff = -p.NetPay;
                mr.ChangePercent = -100m;
                rows.Add(mr);
            }

            // OrderBy is stable, so rows keep slip order within each severity.
            return rows.OrderBy(x => x.Severity == "HIGH" ? 0 : x.Severity == "MEDIUM" ? 1 : 2).ToList();
        }

        /// <summary>First slip per Emp No (trimmed, any case); slips with no Emp No are left out.</summary>
        private static Dictionary<string, PayslipRecord> MapByEmpNo(BatchFile b)
        {
            // Keys compare in any case, so "e101" and "E101" share one entry. A null batch gives
            // an empty map.
            Dictionary<string, PayslipRecord> map = new Dictionary<string, PayslipRecord>(StringComparer.OrdinalIgnoreCase);
            if (b == null) return map;
            foreach (BatchSlipEntry e in b.Entries)
            {
                if (e.Payslip == null || String.IsNullOrWhiteSpace(e.Payslip.EmpNo)) continue;
                string key = e.Payslip.EmpNo.Trim();
                // For a repeated Emp No only the first slip in batch order is kept. The variance
                // loop's reference test relies on this to compare only that slip.
                if (!map.ContainsKey(key)) map[key] = e.Payslip;
            }
            return map;
        }

        private static VarianceAuditRow NewAuditRow(string severity, string category, PayslipRecord r, string branch, string details)
        {
            // Null Emp No and name become empty strings, so the CSV never writes nulls. CurrNetPay
            // always starts as the given slip's net, and callers overwrite it where that slip is
            // not the current one.
            return new VarianceAuditRow { Severity = severity, Category = category, EmpNo = r.EmpNo ?? "", Name = r.Name ?? "", Branch = branch, CurrNetPay = r.NetPay, Details = details };
        }

        public static void ExportVarianceAuditCsv(List<VarianceAuditRow> rows, string currLabel, string prevLabel, string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CsvRow("VARIANCE & AUDIT REPORT"));
            sb.AppendLine(CsvRow("Current Period", currLabel));
            sb.AppendLine(CsvRow("Compared With", prevLabel));
            sb.AppendLine();
            // There are ten header columns, and each data row below must give ten cells in the
            // same order.
            sb.AppendLine(CsvRow("Severity", "Category", "Emp No", "Name", "Branch", "Prev Net", "Curr Net", "Diff", "Change %", "Details"));
            foreach (VarianceAuditRow r in rows)
            {
                // Money columns go through FmtMoney. The change percent is written with one
                // decimal in invariant culture.
                sb.AppendLine(CsvRow(r.Severity, r.Category, r.EmpNo, r.Name, r.Branch, FmtMoney(r.PrevNetPay), FmtMoney(r.CurrNetPay),
                    FmtMoney(r.NetDiff), r.ChangePercent.ToString("0.0", CultureInfo.InvariantCulture), r.Details));
            }
            // UTF8Encoding(true) writes a byte order mark first, and File.WriteAllText replaces
            // any file already at path.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        // ─── Deduction schedules ─────────────────────────────────────

        public static List<DeductionScheduleSummary> BuildDeductionSchedules(BatchFile batch, Dictionary<string, StaffContact> master)
        {
            // An empty branch filter keeps every slip. AppConfig is passed as null, so branches
            // are resolved with cfg null.
            return BuildDeductionSchedules(batch, master, "", null);
        }

        /// <summary>
        /// One schedule per deduction label (any case), in order of first appearance, then the memo
        /// heads (lines after TOT.DEDUCTION). One row per slip; zero lines are left out. A branch
        /// filter keeps only slips whose resolved branch matches it (any case).
        /// </summary>
        public static List<DeductionScheduleSummary> BuildDeductionSchedules(BatchFile batch, Dictionary<string, StaffContact> master, string branchFilter, AppConfig cfg)
        {
            // Deduction heads and memo heads go into separate ordered lists, each with its own
            // label index. A label used both as a deduction and as a memo item therefore yields
            // two distinct schedules.
            List<DeductionScheduleSummary> heads = new List<DeductionScheduleSummary>();
            List<DeductionScheduleSummary> memos = new List<DeductionScheduleSummary>();
            Dictionary<string, DeductionScheduleSummary> byLabel = new Dictionary<string, DeductionScheduleSummary>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DeductionScheduleSummary> byMemoLabel = new Dictionary<string, DeductionScheduleSummary>(StringComparer.OrdinalIgnoreCase);
            // A null or blank filter becomes an empty string, which the check below treats as no
            // filter at all.
            string filter = (branchFilter ?? "").Trim();

            foreach (BatchSlipEntry e in batch.Entries)
            {
                PayslipRecord r = e.Payslip;
                if (r == null) continue;
                string branch = JsonStore.ResolveBranchForRecord(r, master, cfg);
                // The resolved branch must equal the trimmed filter ignoring case. Slips outside
                // it add nothing to any schedule.
                if (filter.Length > 0 && !String.Equals(branch, filter, StringComparison.OrdinalIgnoreCase)) continue;
                StaffContact sc = null;
                // The master record is looked up with the Emp No exactly as stored on the slip. It
                // supplies the NIC, and the name when the slip has none.
                if (master != null && !String.IsNullOrWhiteSpace(r.EmpNo)) master.TryGetValue(r.EmpNo, out sc);
                // The template holds the per-slip columns that every schedule row of this slip
                // shares. AddScheduleRows copies it for each head, so rows in different schedules
                // are separate objects.
                DeductionScheduleRow template = new DeductionScheduleRow
                {
                    EmpNo = r.EmpNo ?? "",
                    Name = !String.IsNullOrWhiteSpace(r.Name) ? r.Name : (sc != null ? sc.Name ?? "" : ""),
                    Branch = branch,
                    Nic = sc != null ? sc.Nic ?? "" : "",
                    Basic = JsonStore.ExtractBasic(r)
                };
                AddScheduleRows(r.Deductions, false, template, byLabel, heads);
                AddScheduleRows(r.MemoItems, true, template, byMemoLabel, memos);
            }

            // Memo schedules go after all deduction schedules. The result is heads in first-seen
            // order, followed by memo heads in first-seen order.
            heads.AddRange(memos);
            foreach (DeductionScheduleSummary s in heads)
            {
                // Counts and totals are set only here, once every slip is in. StaffCount is the
                // number of rows, which means slips, so one person with two slips in the batch
                // counts twice.
                s.StaffCount = s.Rows.Count;
                s.TotalAmount = s.Rows.Sum(x => x.Amount);
            }
            return heads;
        }

        private static void AddScheduleRows(List<MoneyItem> items, bool memo, DeductionScheduleRow template, Dictionary<string, DeductionScheduleSummary> byLabel, List<DeductionScheduleSummary> order)
        {
            // The same label twice on one slip adds into that slip's one row.
            Dictionary<string, DeductionScheduleRow> rowsOfSlip = new Dictionary<string, DeductionScheduleRow>(StringComparer.OrdinalIgnoreCase);
            foreach (MoneyItem m in items)
            {
                // Null items, blank labels and zero amounts never create a row or a schedule. A
                // head seen only with zero amounts therefore does not appear.
                if (m == null || String.IsNullOrWhiteSpace(m.Label) || m.Amount == 0m) continue;
                // Labels are trimmed before lookup, so "Loan " and "LOAN" land in one schedule,
                // named with the first spelling seen.
                string label = m.Label.Trim();
                DeductionScheduleRow row;
                if (!rowsOfSlip.TryGetValue(label, out row))
                {
                    DeductionScheduleSummary sch;
                    // A label's schedule is created the first time any slip uses it and is added
                    // to order at that moment. This fixes the first-appearance order of the
                    // schedules.
                    if (!byLabel.TryGetValue(label, out sch))
                    {
                        sch = new DeductionScheduleSummary { DeductionName = label, IsMemoItem = memo };
                        byLabel[label] = sch;
                        order.Add(sch);
                    }
                    row = new DeductionScheduleRow { EmpNo = template.EmpNo, Name = template.Name, Branch = template.Branch, Nic = template.Nic, Basic = template.Basic };
                    sch.Rows.Add(row);
                    rowsOfSlip[label] = row;
                }
                // Amounts add into the slip's one row per label: Loan 1,500 and loan 500 on one
                // slip give one Loan row of 2,000.
                row.Amount += m.Amount;
            }
        }

        public static void ExportDeductionScheduleCsv(DeductionScheduleSummary sch, string period, string path)
        {
            StringBuilder sb = new StringBuilder();
            // The memo note in the title tells the reader that this head is not part of
            // TOT.DEDUCTION.
            sb.AppendLine(CsvRow("DEDUCTION SCHEDULE", sch.DeductionName + (sch.IsMemoItem ? " (memo, not in TOT.DEDUCTION)" : "")));
            sb.AppendLine(CsvRow("Period", period));
            sb.AppendLine();
            sb.AppendLine(CsvRow("No", "Emp No", "Name", "Branch", "NIC", "Basic", "Amount"));
            // Row numbers start at 1 and follow the schedule's own row order, which is slip order
            // within the batch.
            int n = 0;
            foreach (DeductionScheduleRow r in sch.Rows)
            {
                n++;
                sb.AppendLine(CsvRow(n.ToString(CultureInfo.InvariantCulture), r.EmpNo, r.Name, r.Branch, r.Nic, FmtMoney(r.Basic), FmtMoney(r.Amount)));
            }
            // The totals line reads StaffCount and TotalAmount as set by BuildDeductionSchedules.
            // A summary filled any other way must set them first, or the line shows zeros.
            sb.AppendLine(CsvRow("TOTAL", sch.StaffCount + " staff", "", "", "", "", FmtMoney(sch.TotalAmount)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>One line per head; the TOTAL DEDUCTIONS line leaves memo heads out, as the slip's TOT.DEDUCTION does.</summary>
        public static void ExportAllDeductionsSummaryCsv(List<DeductionScheduleSummary> list, string period, string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CsvRow("DEDUCTIONS SUMMARY"));
            sb.AppendLine(CsvRow("Period", period));
            sb.AppendLine();
            sb.AppendLine(CsvRow("Deduction Head", "Type", "Staff", "Total Amount"));
            decimal total = 0m;
            foreach (DeductionScheduleSummary s in list)
            {
                sb.AppendLine(CsvRow(s.DeductionName, s.IsMemoItem ? "Memo (not counted)" : "Deduction", s.StaffCount.ToString(CultureInfo.InvariantCulture), FmtMoney(s.TotalAmount)));
                // Only non-memo heads add to the total. With Loan 2,000, Welfare 300 and a memo
                // head of 5,000, TOTAL DEDUCTIONS shows 2,300.
                if (!s.IsMemoItem) total += s.TotalAmount;
            }
            sb.AppendLine(CsvRow("TOTAL DEDUCTIONS", "", "", FmtMoney(total)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public static string GeneratePrintableDeductionHtml(AppConfig cfg, string logoPath, byte[] makerLogo, DeductionScheduleSummary sch, string period, string branchFilter, string date)
        {
            StringBuilder sb = new StringBuilder();
            ReportPageStart(sb, cfg, logoPath, "DEDUCTION SCHEDULE - " + sch.DeductionName);
            ReportMeta(sb, "Period", period, "Branch", String.IsNullOrWhiteSpace(branchFilter) ? "All Branches" : branchFilter,
                "Type", sch.IsMemoItem ? "Memo item (not counted in TOT.DEDUCTION)" : "Deduction", "Date", date);
            // The Amount header names the display currency. Cells below that start with '#' are
            // the figure columns that ReportRow right-aligns.
            sb.Append("<table><tr><th>No</th><th>Emp No</th><th>Name</th><th>Branch</th><th>NIC</th><th class='n'>Basic</th><th class='n'>Amount (")
              .Append(H(cfg.GetDisplayCurrency())).Append(")</th></tr>");
            int n = 0;
            foreach (DeductionScheduleRow r in sch.Rows)
            {
                n++;
                // Basic and Amount carry '#' so they land in right-aligned cells. The text cells
                // go to ReportRow without a prefix.
                ReportRow(sb, false, n.ToString(CultureInfo.InvariantCulture), r.EmpNo, r.Name, r.Branch, r.Nic, "#" + FmtMoney(r.Basic), "#" + FmtMoney(r.Amount));
            }
            // The first cell is empty and TOTAL sits under Emp No. This keeps seven cells to match
            // the seven headers.
            ReportRow(sb, true, "", "TOTAL", sch.StaffCount + " staff", "", "", "", "#" + FmtMoney(sch.TotalAmount));
            sb.Append("</table>");
            // Passing true adds the Prepared, Checked and Approved signature boxes before the
            // footer.
            ReportPageEnd(sb, cfg, makerLogo, date, true);
            return sb.ToString();
        }

        // ─── Annual & monthly branch reports ─────────────────────────

        /// <summary>
        /// Batches whose PeriodLabel falls in year, one month per calendar month (batches of the
        /// same month add up), in calendar order. Each batch is summed through
        /// JsonStore.ComputeBranchSummariesForBatch, so the branch and deduction filters work as
        /// they do there. A month with no matching slip is left out. Branch StaffCount is a count
        /// of payslips over the year.
        /// </summary>
        public static AnnualReportSummary BuildAnnualReportSummary(List<BatchFile> batches, Dictionary<string, StaffContact> master, AppConfig cfg, int year, string branchFilter, string deductionFilter)
        {
            // Filters are trimmed once and stored on the report, and the same trimmed values go to
            // every batch's summary. The filter the report shows is therefore exactly the one
            // applied.
            AnnualReportSummary rep = new AnnualReportSummary { Year = year, BranchFilter = (branchFilter ?? "").Trim(), DeductionFilter = (deductionFilter ?? "").Trim() };
            // Months are keyed by month number 1 to 12 only, because batches outside the requested
            // year are skipped. Two batches of the same month merge into one entry.
            Dictionary<int, AnnualMonthSummary> months = new Dictionary<int, AnnualMonthSummary>();
            Dictionary<string, BranchSalarySummary> branches = new Dictionary<string, BranchSalarySummary>(StringComparer.OrdinalIgnoreCase);

            foreach (BatchFile b in batches)
            {
                int y, m;
                // Null batches, labels that do not parse and other years are skipped without
                // notice.
                if (b == null || !TryParseReportPeriod(b.PeriodLabel, out y, out m) || y != year) continue;
                foreach (BranchSalarySummary s in JsonStore.ComputeBranchSummariesForBatch(b, master, cfg, rep.BranchFilter, rep.DeductionFilter))
                {
                    AnnualMonthSummary ms;
                    if (!months.TryGetValue(m, out ms))
                    {
                        // A merged month is shown under the trimmed label of the first batch seen
                        // for that month.
                        ms = new AnnualMonthSummary { MonthOrder = m, PeriodLabel = b.PeriodLabel.Trim() };
                        months[m] = ms;
                    }
                    // Every branch summary feeds both its month and its branch. The year's gross,
                    // deduction and net totals taken from the months therefore equal the sums over
                    // the branch table.
                    ms.StaffCount += s.StaffCount;
                    ms.TotalGross += s.TotalGross;
                    ms.TotalDeductions += s.TotalDeductions;
                    ms.TotalNet += s.TotalNet;
                    ms.SelectedDeductionAmount += s.SelectedDeductionAmount;

                    BranchSalarySummary branchTotal;
                    // Branch totals are keyed in any case, so names differing only in case merge
                    // under the first spelling seen.
                    if (!branches.TryGetValue(s.BranchName, out branchTotal))
                    {
                        branchTotal = new BranchSalarySummary { BranchName = s.BranchName };
                        branches[s.BranchName] = branchTotal;
                    }
                    // StaffCount adds up across months, so one person paid in 12 months counts 12
                    // times. The exports label this column Payslips for that reason.
                    branchTotal.StaffCount += s.StaffCount;
                    branchTotal.TotalBasic += s.TotalBasic;
                    branchTotal.TotalGross += s.TotalGross;
                    branchTotal.TotalDeductions += s.TotalDeductions;
                    branchTotal.TotalNet += s.TotalNet;
                    branchTotal.TotalPaid += s.TotalPaid;
                    branchTotal.SelectedDeductionAmount += s.SelectedDeductionAmount;
                    branchTotal.SelectedDeductionCount += s.SelectedDeductionCount;
                }
            }

            // Months are listed from January on, whatever order the batches came in.
            // MonthsIncluded counts months that received at least one branch summary, not batches.
            rep.Months = months.Values.OrderBy(x => x.MonthOrder).ToList();
            rep.MonthsIncluded = rep.Months.Count;
            rep.TotalGross = rep.Months.Sum(x => x.TotalGross);
            rep.TotalDeductions = rep.Months.Sum(x => x.TotalDeductions);
            rep.TotalNet = rep.Months.Sum(x => x.TotalNet);
            rep.TotalSelectedDeduction = rep.Months.Sum(x => x.SelectedDeductionAmount);
            // Branches are sorted by name ignoring case.
            rep.Branches = branches.Values.OrderBy(x => x.BranchName, StringComparer.OrdinalIgnoreCase).ToList();
            return rep;
        }

        /// <summary>Year and month of a label such as "OCTOBER 2026" (read by PeriodSortKey).</summary>
        internal static bool TryParseReportPeriod(string label, out int year, out int month)
        {
            // The arithmetic treats the key as year * 12 + month. Subtracting one before dividing
            // keeps December in its own year: key 24322 gives 24321 / 12 = 2026 and 24321 % 12 + 1
            // = 10. Key 24324 gives 2026 and 12, not 2027 and 0.
            int key = PeriodSortKey(label);
            year = (key - 1) / 12;
            month = (key - 1) % 12 + 1;
            // A key of zero or less means the label was not read. Year and month are still
            // assigned but carry no meaning, so callers must check the result first.
            return key > 0;
        }

        public static void ExportAnnualReportCsv(AnnualReportSummary report, string path)
        {
            // A deduction filter adds one header line and one extra column to both tables.
            bool byDed = !String.IsNullOrWhiteSpace(report.DeductionFilter);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CsvRow("ANNUAL REPORT SUMMARY", report.Year.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine(CsvRow("Branch", String.IsNullOrWhiteSpace(report.BranchFilter) ? "All Branches" : report.BranchFilter));
            if (byDed) sb.AppendLine(CsvRow("Deduction", report.DeductionFilter));
            sb.AppendLine(CsvRow("Months Included", report.MonthsIncluded.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine();
            // The filter's column comes last in the header, matching WithOptional, which puts the
            // optional cell at the end of each row.
            sb.AppendLine(CsvRow(byDed ? new[] { "Month", "Staff", "Gross", "Deductions", "Net", report.DeductionFilter } : new[] { "Month", "Staff", "Gross", "Deductions", "Net" }));
            foreach (AnnualMonthSummary m in report.Months)
            {
                // The deduction figure is passed first but is printed last, after Net.
                sb.AppendLine(CsvRow(WithOptional(byDed, FmtMoney(m.SelectedDeductionAmount), m.PeriodLabel, m.StaffCount.ToString(CultureInfo.InvariantCulture), FmtMoney(m.TotalGross), FmtMoney(m.TotalDeductions), FmtMoney(m.TotalNet))));
            }
            // The staff cell of the TOTAL row is left blank.
            sb.AppendLine(CsvRow(WithOptional(byDed, FmtMoney(report.TotalSelectedDeduction), "TOTAL", "", FmtMoney(report.TotalGross), FmtMoney(report.TotalDeductions), FmtMoney(report.TotalNet))));
            sb.AppendLine();
            sb.AppendLine(CsvRow("BRANCH TOTALS"));
            sb.AppendLine(CsvRow(byDed ? new[] { "Branch", "Payslips", "Basic", "Gross", "Deductions", "Net", "Paid", report.DeductionFilter } : new[] { "Branch", "Payslips", "Basic", "Gross", "Deductions", "Net", "Paid" }));
            foreach (BranchSalarySummary b in report.Branches)
            {
                sb.AppendLine(CsvRow(WithOptional(byDed, FmtMoney(b.SelectedDeductionAmount), b.BranchName, b.StaffCount.ToString(CultureInfo.InvariantCulture), FmtMoney(b.TotalBasic), FmtMoney(b.TotalGross), FmtMoney(b.TotalDeductions), FmtMoney(b.TotalNet), FmtMoney(b.TotalPaid))));
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>The cells, plus last at the end when add is true.</summary>
        private static string[] WithOptional(bool add, string last, params string[] cells)
        {
            // Example: WithOptional(true, "9", "a", "b") returns a, b, 9. With add false, the
            // cells array itself is returned.
            return add ? cells.Concat(new[] { last }).ToArray() : cells;
        }

        public static string GenerateAnnualSummaryReportHtml(AppConfig cfg, string logoPath, byte[] makerLogo, AnnualReportSummary report, string date)
        {
            bool byDed = !String.IsNullOrWhiteSpace(report.DeductionFilter);
            StringBuilder sb = new StringBuilder();
            ReportPageStart(sb, cfg, logoPath, "ANNUAL PAYROLL & BRANCH SUMMARY - " + report.Year.ToString(CultureInfo.InvariantCulture));
            ReportMeta(sb, "Year", report.Year.ToString(CultureInfo.InvariantCulture), "Branch", String.IsNullOrWhiteSpace(report.BranchFilter) ? "All Branches" : report.BranchFilter,
                "Deduction", byDed ? report.DeductionFilter : "-", "Months Included", report.MonthsIncluded.ToString(CultureInfo.InvariantCulture), "Currency", cfg.GetDisplayCurrency(), "Date", date);

            sb.Append("<h2>Month by Month</h2><table><tr><th>Month</th><th class='n'>Staff</th><th class='n'>Gross</th><th class='n'>Deductions</th><th class='n'>Net</th>");
            // The extra header goes in the same place where rows get their extra cell, so the
            // column counts match with or without a deduction filter.
            if (byDed) sb.Append("<th class='n'>").Append(H(report.DeductionFilter)).Append("</th>");
            sb.Append("</tr>");
            foreach (AnnualMonthSummary m in report.Months)
            {
                // The staff count takes '#' so it is right-aligned like the money columns, but it
                // is not passed through FmtMoney.
                ReportRow(sb, false, WithOptional(byDed, "#" + FmtMoney(m.SelectedDeductionAmount), m.PeriodLabel, "#" + m.StaffCount, "#" + FmtMoney(m.TotalGross), "#" + FmtMoney(m.TotalDeductions), "#" + FmtMoney(m.TotalNet)));
            }
            ReportRow(sb, true, WithOptional(byDed, "#" + FmtMoney(report.TotalSelectedDeduction), "TOTAL", "", "#" + FmtMoney(report.TotalGross), "#" + FmtMoney(report.TotalDeductions), "#" + FmtMoney(report.TotalNet)));
            sb.Append("</table>");

            sb.Append("<h2>Branch Totals for the Year</h2><table><tr><th>Branch</th><th class='n'>Payslips</th><th class='n'>Basic</th><th class='n'>Gross</th><th class='n'>Deductions</th><th class='n'>Net</th><th class='n'>Paid</th>");
            if (byDed) sb.Append("<th class='n'>").Append(H(report.DeductionFilter)).Append("</th>");
            sb.Append("</tr>");
            foreach (BranchSalarySummary b in report.Branches)
            {
                ReportRow(sb, false, WithOptional(byDed, "#" + FmtMoney(b.SelectedDeductionAmount), b.BranchName, "#" + b.StaffCount, "#" + FmtMoney(b.TotalBasic), "#" + FmtMoney(b.TotalGross), "#" + FmtMoney(b.TotalDeductions), "#" + FmtMoney(b.TotalNet), "#" + FmtMoney(b.TotalPaid)));
            }
            sb.Append("</table>");
            ReportPageEnd(sb, cfg, makerLogo, date, true);
            return sb.ToString();
        }

        /// <summary>
        /// Branch totals of one batch (filters as in JsonStore.ComputeBranchSummariesForBatch), each
        /// branch with the Details of its BranchDefinition; with includeStaff, a table of the
        /// staff of each branch follows.
        /// </summary>
        public static string GenerateMonthlyBranchReportHtml(AppConfig cfg, string logoPath, byte[] makerLogo, BatchFile batch, Dictionary<string, StaffContact> master, string branchFilter, string deductionFilter, bool includeStaff, string date)
        {
            // Filters are trimmed once, then passed to JsonStore, printed in the header and used
            // for the staff tables.
            string bf = (branchFilter ?? "").Trim();
            string df = (deductionFilter ?? "").Trim();
            bool byDed = df.Length > 0;
            // Branch totals keep JsonStore's order, and that order is used for both the totals
            // table and the staff sections.
            List<BranchSalarySummary> sums = JsonStore.ComputeBranchSummariesForBatch(batch, master, cfg, bf, df);

            StringBuilder sb = new StringBuilder();
            ReportPageStart(sb, cfg, logoPath, "MONTHLY BRANCH PAYROLL - " + batch.PeriodLabel);
            ReportMeta(sb, "Period", batch.PeriodLabel, "Branch", bf.Length > 0 ? bf : "All Branches", "Deduction", byDed ? df : "-",
                "Batch", batch.BatchId, "Currency", cfg.GetDisplayCurrency(), "Date", date);

            sb.Append("<h2>Branch Totals</h2><table><tr><th>Branch</th><th class='n'>Staff</th><th class='n'>Basic</th><th class='n'>Gross</th><th class='n'>Deductions</th><th class='n'>Net</th><th class='n'>Paid</th>");
            if (byDed) sb.Append("<th class='n'>").Append(H(df)).Append("</th>");
            sb.Append("</tr>");
            foreach (BranchSalarySummary s in sums)
            {
                // A configured Details text for the branch, when present, appears under its name
                // in a smaller line.
                BranchDefinition def = FindBranchByName(cfg, s.BranchName);
                string name = "<b>" + H(s.BranchName) + "</b>";
                if (def != null && !String.IsNullOrWhiteSpace(def.Details)) name += "<div class='det'>" + H(def.Details) + "</div>";
                ReportRow(sb, false, WithOptional(byDed, "#" + FmtMoney(s.SelectedDeductionAmount), "\u0001" + name, "#" + s.StaffCount, "#" + FmtMoney(s.TotalBasic), "#" + FmtMoney(s.TotalGross), "#" + FmtMoney(s.TotalDeductions), "#" + FmtMoney(s.TotalNet), "#" + FmtMoney(s.TotalPaid)));
            }
            // The TOTAL row is summed from the same branch summaries listed above, so it always
            // matches the columns.
            ReportRow(sb, true, WithOptional(byDed, "#" + FmtMoney(sums.Sum(x => x.SelectedDeductionAmount)), "TOTAL", "#" + sums.Sum(x => x.StaffCount),
                "#" + FmtMoney(sums.Sum(x => x.TotalBasic)), "#" + FmtMoney(sums.Sum(x => x.TotalGross)), "#" + FmtMoney(sums.Sum(x => x.TotalDeductions)),
                "#" + FmtMoney(sums.Sum(x => x.TotalNet)), "#" + FmtMoney(sums.Sum(x => x.TotalPaid))));
            sb.Append("</table>");

            if (includeStaff)
            {
                // Each branch section scans the whole batch again, so the work grows with branches
                // times slips. Slips are matched to the branch with the same resolver, ignoring
                // case.
                foreach (BranchSalarySummary s in sums)
                {
                    sb.Append("<h2>Staff - ").Append(H(s.BranchName)).Append("</h2>");
                    sb.Append("<table><tr><th>No</th><th>Emp No</th><th>Name</th><th>Designation</th><th class='n'>Basic</th><th class='n'>Gross</th><th class='n'>Deductions</th><th class='n'>Net</th>");
                    if (byDed) sb.Append("<th class='n'>").Append(H(df)).Append("</th>");
                    sb.Append("</tr>");
                    int n = 0;
                    foreach (BatchSlipEntry e in batch.Entries)
                    {
                        PayslipRecord r = e.Payslip;
                        if (r == null || !String.Equals(JsonStore.ResolveBranchForRecord(r, master, cfg), s.BranchName, StringComparison.OrdinalIgnoreCase)) continue;
                        // With a deduction filter, only slips carrying a non-zero amount of that
                        // deduction are listed, and the numbering counts only listed rows. Without
                        // a filter, every slip of the branch is listed and no amount cell is
                        // added.
                        decimal amt = byDed ? GetRecordDeductionAmount(r, df) : 0m;
                        if (byDed && amt == 0m) continue;
                        n++;
                        ReportRow(sb, false, WithOptional(byDed, "#" + FmtMoney(amt), n.ToString(CultureInfo.InvariantCulture), r.EmpNo, r.Name, r.Designation,
                            "#" + FmtMoney(JsonStore.ExtractBasic(r)), "#" + FmtMoney(r.GrossPay), "#" + FmtMoney(r.TotDeduction), "#" + FmtMoney(r.NetPay)));
                    }
                    sb.Append("</table>");
                }
            }
            ReportPageEnd(sb, cfg, makerLogo, date, true);
            return sb.ToString();
        }

        private static BranchDefinition FindBranchByName(AppConfig cfg, string name)
        {
            if (cfg == null || cfg.Branches == null) return null;
            // Both names are trimmed and compared ignoring case, null entries are skipped, and the
            // first match wins. Without configuration no details are shown.
            return cfg.Branches.FirstOrDefault(b => b != null && String.Equals((b.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ─── Salary certificate ──────────────────────────────────────

        /// <summary>
        /// The employee's last `months` stored months (one slip per month: the first found in batch
        /// order), shown oldest first with totals and the monthly average.
        /// </summary>
        public static string GenerateSalaryCertificateHtml(AppConfig cfg, string companyLogoPath, byte[] makerLogo, StaffContact sc, string photoPath, List<BatchFile> batches, int months, string addressedTo, string refNo, string issueDate)
        {
            // Keys are year * 100 + month, for example 202610 for October 2026. The sorted
            // dictionary thus holds months in time order across year ends: 202612 comes before
            // 202701.
            SortedDictionary<int, PayslipRecord> byMonth = new SortedDictionary<int, PayslipRecord>();
            foreach (BatchFile b in batches)
            {
                int y, m;
                // A month already filled is not looked at again. A batch of that month that has no
                // slip for the employee adds nothing, so a later batch of the same month can still
                // supply one.
                if (b == null || !TryParseReportPeriod(b.PeriodLabel, out y, out m) || byMonth.ContainsKey(y * 100 + m)) continue;
                // Emp Nos are compared trimmed and ignoring case. Slips with a blank Emp No never
                // match, so a staff record with a blank Emp No finds nothing and the certificate
                // shows the no-record row.
                BatchSlipEntry e = b.Entries.FirstOrDefault(x => x.Payslip != null && !String.IsNullOrWhiteSpace(x.Payslip.EmpNo) && String.Equals((x.Payslip.EmpNo ?? "").Trim(), (sc.EmpNo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (e != null) byMonth[y * 100 + m] = e.Payslip;
            }
            // The newest months are kept in time order, and a months value below 1 counts as 1.
            // Example: with 14 months stored and months = 12, the first 2 are skipped and the last
            // 12 kept; with 5 stored, all 5 are kept.
            List<PayslipRecord> recs = byMonth.Values.Skip(Math.Max(0, byMonth.Count - Math.Max(1, months))).ToList();
            PayslipRecord latest = recs.LastOrDefault();
            // The designation comes from the staff record first, then from the newest slip found.
            string designation = !String.IsNullOrWhiteSpace(sc.Designation) ? sc.Designation : (latest != null ? latest.Designation : "");

            StringBuilder sb = new StringBuilder();
            ReportPageStart(sb, cfg, companyLogoPath, "OFFICIAL SALARY CERTIFICATE");
            sb.Append("<table class='plain'><tr><td>Ref No: <b>").Append(H(refNo)).Append("</b></td><td style='text-align:right'>Date: <b>")
              .Append(H(issueDate)).Append("</b></td></tr></table>");
            sb.Append("<p>To: <b>").Append(H(String.IsNullOrWhiteSpace(addressedTo) ? "Whom It May Concern" : addressedTo)).Append("</b></p>");
            // The photo is embedded as a base64 data URI, so the page needs no files beside it. A
            // blank path or a missing file leaves the photo out.
            if (!String.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath))
            {
                sb.Append("<img class='photo' src='").Append(ReportImageUri(File.ReadAllBytes(photoPath), photoPath)).Append("' alt='Photo'>");
            }
            sb.Append("<p>This is to certify that <b>").Append(H(sc.Name)).Append("</b> (Emp No: <b>").Append(H(sc.EmpNo)).Append("</b>");
            if (!String.IsNullOrWhiteSpace(sc.Nic)) sb.Append(", NIC: <b>").Append(H(sc.Nic)).Append("</b>");
            sb.Append(")");
            if (!String.IsNullOrWhiteSpace(designation)) sb.Append(", ").Append(H(designation)).Append(",");
            // The count printed is the number of months actually found, which can be fewer than
            // requested.
            sb.Append(" is employed at ").Append(H(cfg.GetDisplayCompanyName())).Append(" (").Append(H(JsonStore.ResolveBranchForStaff(sc, cfg)))
              .Append("). The salary paid for the last ").Append(recs.Count).Append(" month(s) on record is set out below.</p>");

            string cur = H(cfg.GetDisplayCurrency());
            sb.Append("<table><tr><th>Month</th><th class='n'>Basic (").Append(cur).Append(")</th><th class='n'>Gross (").Append(cur)
              .Append(")</th><th class='n'>Deductions (").Append(cur).Append(")</th><th class='n'>Net Pay (").Append(cur).Append(")</th></tr>");
            foreach (PayslipRecord r in recs)
            {
                // Rows run oldest first, each labelled with that slip's own pay period label.
                ReportRow(sb, false, r.PayPeriodLabel, "#" + FmtMoney(JsonStore.ExtractBasic(r)), "#" + FmtMoney(r.GrossPay), "#" + FmtMoney(r.TotDeduction), "#" + FmtMoney(r.NetPay));
            }
            // The colspan of 5 spans the five header columns.
            if (recs.Count == 0) sb.Append("<tr><td colspan='5'>No stored payslip was found for this employee.</td></tr>");
            else
            {
                // Each average is the sum over the listed months divided by their count, rounded
                // to 2 decimals with to-even rounding. Nets of 100,000, 100,000 and 100,001
                // average to 100,000.33.
                decimal n = recs.Count;
                ReportRow(sb, true, "Monthly average", "#" + FmtMoney(Math.Round(recs.Sum(x => JsonStore.ExtractBasic(x)) / n, 2)), "#" + FmtMoney(Math.Round(recs.Sum(x => x.GrossPay) / n, 2)),
                    "#" + FmtMoney(Math.Round(recs.Sum(x => x.TotDeduction) / n, 2)), "#" + FmtMoney(Math.Round(recs.Sum(x => x.NetPay) / n, 2)));
            }
            sb.Append("</table>");
            sb.Append("<p>This certificate is issued at the request of the employee and carries no liability on the part of the employer.</p>");
            sb.Append("<div class='sign'><div>Prepared by</div><div>Authorised Signatory<br>").Append(H(cfg.GetDisplayDepartment())).Append("</div></div>");
            // False leaves out the three shared signature boxes, since the certificate draws its
            // own two above.
            ReportPageEnd(sb, cfg, makerLogo, issueDate, false);
            return sb.ToString();
        }

        // ─── Shared CSV / HTML pieces ────────────────────────────────

        private static string ReportImageUri(byte[] bytes, string nameForType)
        {
            // The extension is lowercased, so ".PNG" maps to image/png. Any other extension, or
            // none, is labelled image/jpeg, and the maker logo is always passed ".jpg".
            string ext = Path.GetExtension(nameForType ?? "").ToLowerInvariant();
            string mime = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }

        /// <summary>A table row. A cell starting with '#' is a right-aligned figure, one starting with \u0001 is HTML already; the rest is encoded.</summary>
        private static void ReportRow(StringBuilder sb, bool total, params string[] cells)
        {
            // The total class makes the row bold, shaded and ruled above.
            sb.Append(total ? "<tr class='total'>" : "<tr>");
            foreach (string c in cells)
            {
                // A null cell becomes an empty one. The '#' test runs first, and only the one
                // marker character is removed before output.
                string s = c ?? "";
                if (s.StartsWith("#", StringComparison.Ordinal)) sb.Append("<td class='n'>").Append(H(s.Substring(1))).Append("</td>");
                else if (s.StartsWith("\u0001", StringComparison.Ordinal)) sb.Append("<td>").Append(s.Substring(1)).Append("</td>");
                else sb.Append("<td>").Append(H(s)).Append("</td>");
            }
            sb.Append("</tr>");
        }

        /// <summary>A line of "label: value" pairs under the title.</summary>
        private static void ReportMeta(StringBuilder sb, params string[] pairs)
        {
            sb.Append("<div class='meta'>");
            // Values are read as label/value pairs, and an odd last item with no value is dropped.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                sb.Append("<span>").Append(H(pairs[i])).Append(": <b>").Append(H(pairs[i + 1])).Append("</b></span>");
            }
            sb.Append("</div>");
        }

        private static void ReportPageStart(StringBuilder sb, AppConfig cfg, string logoPath, string title)
        {
            // The style sheet defines every class the report bodies use: n for figures, total for
            // totals rows, det for branch details, plain and photo for the certificate, and sign
            // and foot for the page end. The print button sits in noprint, which is hidden when
            // printing.
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>").Append(H(title)).Append("</title><style>")
              .Append("body{font-family:'Segoe UI',Arial,sans-serif;color:#1f2937;margin:24px 32px;font-size:13px}")
              .Append(".head{display:flex;align-items:center;border-bottom:3px solid #0f4c81;padding-bottom:10px}.head img{max-height:72px;margin-right:16px}")
              .Append(".co{font-size:22px;font-weight:bold;color:#0f4c81}.sub{color:#4b5563}h1{font-size:19px;text-align:center;letter-spacing:1px;margin:18px 0 8px}")
              .Append("h2{font-size:15px;color:#0f4c81;margin:20px 0 6px}.meta{text-align:center;color:#374151;margin-bottom:12px}.meta span{margin:0 10px;display:inline-block}")
              .Append("table{border-collapse:collapse;width:100%}th{background:#0f4c81;color:#fff;padding:6px;text-align:left}td{border-bottom:1px solid #e5e7eb;padding:5px 6px}")
              .Append(".n{text-align:right}tr.total td{font-weight:bold;background:#f1f5f9;border-top:2px solid #0f4c81}.det{font-size:11px;color:#6b7280}")
              .Append("table.plain td{border:none;padding:2px 0}.photo{float:right;width:96px;border:1px solid #cbd5e1;margin:0 0 8px 12px}")
              .Append(".sign{display:flex;justify-content:space-between;margin-top:64px}.sign div{border-top:1px solid #374151;width:30%;text-align:center;padding-top:4px}")
              .Append(".foot{margin-top:32px;border-top:1px solid #e5e7eb;padding-top:8px;font-size:11px;color:#6b7280;display:flex;align-items:center;gap:10px}.foot img{max-height:28px}")
              .Append("@media print{.noprint{display:none}}</style></head><body>")
              .Append("<div class='noprint' style='text-align:right'><button onclick='window.print()'>Print / Save as PDF</button></div><div class='head'>");
            // A logo path that is blank or points to no file leaves the header without an image.
            if (!String.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                sb.Append("<img src='").Append(ReportImageUri(File.ReadAllBytes(logoPath), logoPath)).Append("' alt='Logo'>");
            }
            sb.Append("<div><div class='co'>").Append(H(cfg.GetDisplayCompanyName())).Append("</div><div class='sub'>").Append(H(cfg.GetDisplayDepartment()));
            // The subtitle follows the department on the same line, trimmed.
            if (!String.IsNullOrWhiteSpace(cfg.CompanySubtitle)) sb.Append(" | ").Append(H(cfg.CompanySubtitle.Trim()));
            // The header closes here and the title heading follows, so body content must be
            // appended after this call.
            sb.Append("</div></div></div><h1>").Append(H(title)).Append("</h1>");
        }

        private static void ReportPageEnd(StringBuilder sb, AppConfig cfg, byte[] makerLogo, string date, bool signatures)
        {
            // The three signature boxes come before the footer.
            if (signatures) sb.Append("<div class='sign'><div>Prepared by</div><div>Checked by</div><div>Approved by</div></div>");
            sb.Append("<div class='foot'>");
            // A null or empty maker logo leaves the footer with text only.
            if (makerLogo != null && makerLogo.Length > 0) sb.Append("<img src='").Append(ReportImageUri(makerLogo, ".jpg")).Append("' alt=''>");
            // This closes body and html, so nothing may be appended after this call.
            // ReportContactLine is appended without going through H.
            sb.Append("<span>Generated ").Append(H(date)).Append(" | ").Append(H(cfg.GetDisplayCompanyName())).Append(" - ")
              .Append(H(cfg.GetDisplayDepartment())).Append(" | ").Append(ReportContactLine).Append("</span></div></body></html>");
        }
    }
}
