/*
 * Turns payroll reports in text or Word form into PayslipRecord objects, and turns those records
 * back into a boxed text slip, HTML and plain-text messages, and CSV files. ParsePayslipFile reads
 * lines through ReadReportLines and groups them into one chunk per bordered box. It hands each
 * chunk to ParseSlip, which walks a small section state machine and then checks the totals against
 * each other, adding to Warnings and Errors. The formatters only read a record and share FmtMoney,
 * so every amount prints the same way. Contacts come from CSV or the first worksheet of an .xlsx,
 * keyed by Emp No; the exports quote cells through CsvRow, and AppendAuditLogCsv runs its appends
 * one at a time behind a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace HospitalPayslipSender
{
    /// <summary>Reads payslip reports, formats messages and writes the CSV files.</summary>
    public static partial class PayslipEngine
    {
        /// <summary>
        /// Monthly gross pay above which an APIT deduction line is expected (the monthly tax-free
        /// relief). A slip above it with no line whose label contains "APIT" gets a warning.
        /// </summary>
        private const decimal ApitMonthlyThreshold = 150000.00m;

        /// <summary>
        /// Matches a line that starts with * or + and holds only -, =, * and +, with at least one -
        /// or =: "*----*" and "+====+" match. "|----|" does not, because it starts with a bar, so
        /// rules inside a box never end a slip.
        /// </summary>
        private static readonly Regex BorderRx = new Regex(@"^[*+][-=*+]*[-=][-=*+]*$");
        /// <summary>
        /// Tested after the side bars are stripped, so an in-box rule "|-----|" becomes "-----" and
        /// is dropped along with lines of only equals signs, underscores or spaces.
        /// </summary>
        private static readonly Regex SeparatorRx = new Regex(@"^[-=_ ]+$");
        /// <summary>
        /// Not anchored at the start, so "PAY REPORT FOR MON : X" and "FOR MONTH: X" both match,
        /// and group 1 takes everything after the colon.
        /// </summary>
        private static readonly Regex PeriodRx = new Regex(@"FOR\s+MON(?:TH)?\s*:\s*(.*)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at the line start: "Emp No. : 1234", "EMPLOYEE NO: 1234" and "STAFF ID : 1234"
        /// all match, and group 1 is the value after the colon.
        /// </summary>
        private static readonly Regex EmpRx = new Regex(@"^(?:EMP(?:LOYEE)?\.?\s*NO\.?|STAFF\s*ID)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The lazy group takes the text before "Site/Sec" or "Dept/Sec" as the designation; group
        /// 2 is what follows the colon.
        /// </summary>
        private static readonly Regex SiteRx = new Regex(@"^(.*?)\s*(?:Site|Dept)/Sec\s*:\s*(.*)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A label, a colon, then an amount with a decimal point at the line end: "BASIC :
        /// 45,000.00" matches. "Days : 30" does not, because it has no decimal point, so such a
        /// line is handled as header text.
        /// </summary>
        private static readonly Regex MoneyRx = new Regex(@"^(.+?)\s*:\s*(-?\d[\d,]*\.\d+)$");
        /// <summary>
        /// Finds the three carry figures anywhere in a line; each group allows commas and dots, and
        /// ParseAmount turns a malformed figure into 0.
        /// </summary>
        private static readonly Regex PaidRx = new Regex(@"B/F\s*:\s*(-?[\d,.]+)\s*PAID\s*:\s*(-?[\d,.]+)\s*C/R\s*:\s*(-?[\d,.]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Applied to labels that have already had spaces removed and been uppercased, so
        /// TOT.DEDUCTION, TOTDEDUCTION and TOTALDEDUCTIONS all match.
        /// </summary>
        private static readonly Regex TotDedRx = new Regex(@"^TOT(AL)?\.?DEDUCTIONS?$");
        /// <summary>
        /// Shared by every caller of AppendAuditLogCsv in this process.
        /// </summary>
        private static readonly object AuditLogLock = new object();

        /// <summary>Reads a .docx, .txt or .rpt report; the file type is taken from the extension.</summary>
        public static List<PayslipRecord> ParsePayslipFile(string path)
        {
            // result collects the kept slips in report order; chunk holds the cleaned lines of the
            // slip being read, and AddSlip empties it.
            List<PayslipRecord> result = new List<PayslipRecord>();
            List<string> chunk = new List<string>();
            foreach (string raw in ReadReportLines(path))
            {
                // Null lines become empty, and trimming first lets an indented border still match
                // BorderRx.
                string t = (raw ?? "").Trim();
                // A "*---*" or "+---+" border closes one slip; the next slip starts after it.
                if (BorderRx.IsMatch(t))
                {
                    // The border that opens the first slip finds an empty chunk, so AddSlip
                    // ignores it; two borders in a row likewise add nothing.
                    AddSlip(chunk, result);
                    continue;
                }
                // Side bars are removed only after the border test, so an in-box rule turns into a
                // separator and is skipped instead of closing the slip.
                if (t.StartsWith("|")) t = t.Substring(1);
                if (t.EndsWith("|")) t = t.Substring(0, t.Length - 1);
                t = t.Trim();
                // Blank lines and rules never reach ParseSlip, so its section logic only sees
                // labelled content.
                if (t.Length == 0 || SeparatorRx.IsMatch(t)) continue;
                chunk.Add(t);
            }
            // Flushes the last slip when the report does not end with a border.
            AddSlip(chunk, result);
            return result;
        }

        /// <summary>Text lines of a report: one per line of a text file, one per paragraph of a .docx.</summary>
        private static List<string> ReadReportLines(string path)
        {
            List<string> lines = new List<string>();
            // Every extension other than .docx, including .txt and .rpt, is read as plain text.
            if (!String.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
            {
                // The CRLF alternative is listed first so that a Windows line end gives one break,
                // not an extra empty line; form feeds between printed pages also split lines.
                lines.AddRange(Regex.Split(File.ReadAllText(path), "\r\n|\r|\n|\f"));
                return lines;
            }

            // Elements are matched by full name in the WordprocessingML namespace, so elements
            // from other namespaces are ignored.
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry entry = zip.GetEntry("word/document.xml");
                if (entry == null) throw new InvalidDataException("Not a Word document (word/document.xml is missing): " + Path.GetFileName(path));
                // Descendants walks the whole tree in document order, so paragraphs inside table
                // cells are read as well.
                foreach (XElement p in LoadZipXml(entry).Descendants(w + "p"))
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (XElement el in p.Descendants())
                    {
                        // Text runs, tabs and breaks are joined in the order they appear; a tab
                        // becomes a tab character, which counts as whitespace for the slip
                        // patterns.
                        if (el.Name == w + "t") sb.Append(el.Value);
                        else if (el.Name == w + "tab") sb.Append('\t');
                        else if (el.Name == w + "br" || el.Name == w + "cr") sb.Append('\n');
                    }
                    // A line or carriage break inside a paragraph splits it, so one paragraph can
                    // give several report lines.
                    lines.AddRange(sb.ToString().Split('\n'));
                }
            }
            return lines;
        }

        /// <summary>
        /// Parses and empties the pending chunk. SlipIndex counts only kept slips from 1, so the
        /// third kept slip gets 3 even if rejected boxes came before it.
        /// </summary>
        private static void AddSlip(List<string> chunk, List<PayslipRecord> result)
        {
            if (chunk.Count == 0) return;
            PayslipRecord r = ParseSlip(chunk);
            // The chunk is cleared before the null check, so lines from a rejected box never carry
            // over into the next slip.
            chunk.Clear();
            if (r == null) return;
            r.SlipIndex = result.Count + 1;
            result.Add(r);
        }

        /// <summary>One slip from its box lines (side bars removed); null when it has no period or Emp No line.</summary>
        private static PayslipRecord ParseSlip(List<string> lines)
        {
            // All text fields start as "", so the Length checks below and the formatters never
            // meet null.
            PayslipRecord r = new PayslipRecord { Hospital = "", PayPeriodLabel = "", EmpNo = "", Name = "", Designation = "", SiteSec = "" };
            // headerSeen is set by a period or Emp No line; hasSub records whether a SUB TOTAL
            // line was present.
            bool headerSeen = false, hasSub = false;
            // 0 header, 1 earnings, 2 after SUB TOTAL, 3 deductions, 4 memo (after TOT.DEDUCTION), 5 after NET PAY
            int section = 0;
            foreach (string line in lines)
            {
                // The B/F, PAID, C/R line is accepted in any section, because in the box layout it
                // comes after NET PAY.
                Match m = PaidRx.Match(line);
                if (m.Success)
                {
                    r.BroughtForward = ParseAmount(m.Groups[1].Value);
                    r.Paid = ParseAmount(m.Groups[2].Value);
                    r.CarriedForward = ParseAmount(m.Groups[3].Value);
                    continue;
                }
                // Header patterns are tried only while still in section 0; once a money line or a
                // heading moves the section on, these words are treated as ordinary lines.
                if (section == 0)
                {
                    m = PeriodRx.Match(line);
                    if (m.Success)
                    {
                        // Inner runs of whitespace collapse, so a spaced-out period label is
                        // stored with single spaces.
                        r.PayPeriodLabel = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " ");
                        headerSeen = true;
                        continue;
                    }
                    m = EmpRx.Match(line);
                    if (m.Success)
                    {
                        r.EmpNo = m.Groups[1].Value.Trim();
                        headerSeen = true;
                        continue;
                    }
                    m = SiteRx.Match(line);
                    if (m.Success)
                    {
                        // "NURSING OFFICER  Site/Sec: WARD 5" gives Designation "NURSING OFFICER"
                        // and SiteSec "WARD 5".
                        r.Designation = m.Groups[1].Value.Trim();
                        r.SiteSec = m.Groups[2].Value.Trim();
                        continue;
                    }
                }

                // Removing all whitespace lets spaced headings match: " E A R N I N G S" becomes
                // "EARNINGS". These headings set the section from any state, so a DEDUCTIONS
                // heading also leaves the memo area.
                string key = Regex.Replace(line, @"\s+", "").ToUpperInvariant();
                if (key == "EARNINGS") { section = 1; continue; }
                if (key == "DEDUCTIONS") { section = 3; continue; }

                m = MoneyRx.Match(line);
                if (!m.Success)
                {
                    // Lines without an amount are used only in the header: the first one before
                    // any period or Emp No line becomes Hospital, and the first one after becomes
                    // Name. All others, in any section, are ignored.
                    if (section == 0 && !headerSeen && r.Hospital.Length == 0) r.Hospital = line;
                    else if (section == 0 && headerSeen && r.Name.Length == 0) r.Name = line;
                    continue;
                }

                MoneyItem item = new MoneyItem { Label = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " "), Amount = ParseAmount(m.Groups[2].Value) };
                string lk = item.Label.Replace(" ", "").ToUpperInvariant();
                // Totals are matched on the label with spaces removed, so "Sub Total" counts as
                // SUBTOTAL, and each total moves the section on. The first plain money line, even
                // one in the header, is taken as an earning and starts section 1. Lines after NET
                // PAY (section 5) match no branch and are dropped.
                if (lk == "SUBTOTAL") { r.SubTotal = item.Amount; hasSub = true; section = 2; }
                else if (lk == "GROSSPAY") { r.GrossPay = item.Amount; section = 3; }
                else if (TotDedRx.IsMatch(lk)) { r.TotDeduction = item.Amount; section = 4; }
                else if (lk == "NETPAY") { r.NetPay = item.Amount; section = 5; }
                else if (section <= 1) { r.Earnings.Add(item); section = 1; }
                else if (section == 2) r.PostSub.Add(item);
                else if (section == 3) r.Deductions.Add(item);
                else if (section == 4) r.MemoItems.Add(item);
            }
            // A box with neither a period line nor an Emp No line gives null and AddSlip skips it.
            if (!headerSeen) return null;

            // Memo items are not summed here because they sit outside TOT.DEDUCTION.
            decimal earn = SumItems(r.Earnings), post = SumItems(r.PostSub), ded = SumItems(r.Deductions);
            // Without a SUB TOTAL line the earnings sum becomes SubTotal, so the first check
            // cannot fire and the gross check becomes earnings plus additions.
            if (!hasSub) r.SubTotal = earn;
            // A slip found only by its period line is still returned. A missing Emp No goes to
            // Errors, while the total mismatches below only go to Warnings.
            if (String.IsNullOrWhiteSpace(r.EmpNo)) r.Errors.Add("Missing Emp No: the slip cannot be matched to a staff member");
            if (earn != r.SubTotal)
                r.Warnings.Add("Earnings add up to " + FmtMoney(earn) + " but SUB TOTAL is " + FmtMoney(r.SubTotal));
            // Earnings of 40,000.00 and 10,000.00 give SUB TOTAL 50,000.00; an addition of
            // 2,500.00 after it then requires GROSS PAY 52,500.00, or a warning quoting both
            // figures is added.
            if (r.SubTotal + post != r.GrossPay)
                r.Warnings.Add("SUB TOTAL and additions add up to " + FmtMoney(r.SubTotal + post) + " but GROSS PAY is " + FmtMoney(r.GrossPay));
            if (ded != r.TotDeduction)
                r.Warnings.Add("Deductions add up to " + FmtMoney(ded) + " but TOT.DEDUCTION is " + FmtMoney(r.TotDeduction));
            // GROSS PAY 52,500.00 less TOT.DEDUCTION 7,500.00 must equal NET PAY 45,000.00. All
            // these checks use exact decimal equality, so a one-cent gap gives a warning.
            if (r.GrossPay - r.TotDeduction != r.NetPay)
                r.Warnings.Add("GROSS PAY - TOT.DEDUCTION is " + FmtMoney(r.GrossPay - r.TotDeduction) + " but NET PAY is " + FmtMoney(r.NetPay));
            // The test is strictly greater than, so a gross of exactly 150,000.00 gives no
            // warning, and an APIT line in the memo area also counts as present.
            if (r.GrossPay > ApitMonthlyThreshold && !HasLabelContaining(r.Deductions, "APIT") && !HasLabelContaining(r.MemoItems, "APIT"))
                r.Warnings.Add("APIT Tax: GROSS PAY " + FmtMoney(r.GrossPay) + " is above the monthly threshold of " + FmtMoney(ApitMonthlyThreshold) + " but no APIT deduction is shown");
            return r;
        }

        /// <summary>
        /// A substring match that ignores case, so "APIT TAX" and "apit" both count; null labels
        /// are skipped.
        /// </summary>
        private static bool HasLabelContaining(List<MoneyItem> items, string text)
        {
            foreach (MoneyItem m in items)
            {
                if (m.Label != null && m.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// A null list gives 0, and decimal addition keeps cents exact.
        /// </summary>
        private static decimal SumItems(List<MoneyItem> items)
        {
            decimal sum = 0m;
            if (items == null) return sum;
            foreach (MoneyItem m in items) sum += m.Amount;
            return sum;
        }

        /// <summary>
        /// Commas are removed and the invariant culture is used, so "1,234.50" gives 1234.50 on any
        /// machine locale. Text that still fails, such as "1.2.3", gives 0 without any error.
        /// </summary>
        private static decimal ParseAmount(string s)
        {
            decimal v;
            return Decimal.TryParse((s ?? "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0m;
        }

        /// <summary>The slip in the first box layout; parsing the text gives the same figures back.</summary>
        public static string ReconstructBoxedSlipText(PayslipRecord r, AppConfig cfg)
        {
            // The border matches BorderRx, and the rule becomes a separator once its bars are
            // stripped, so the parser sees the same slip boundaries. The inner width of 36 matches
            // BoxLine's padding.
            const string border = "*------------------------------------*";
            const string rule = "|------------------------------------|";
            // The slip's own hospital wins; with no slip hospital and no config, the line is left
            // blank.
            string hospital = !String.IsNullOrWhiteSpace(r.Hospital) ? r.Hospital : (cfg != null ? cfg.GetDisplayCompanyName() : "");
            List<string> lines = new List<string>();
            lines.Add(border);
            lines.Add(BoxLine("  " + hospital));
            // The header wording is chosen to match PeriodRx, EmpRx and SiteRx when the text is
            // parsed again.
            lines.Add(BoxLine("PAY REPORT FOR MON :   " + r.PayPeriodLabel));
            lines.Add(BoxLine(" Emp No.  :   " + r.EmpNo));
            lines.Add(BoxLine(" " + r.Name));
            lines.Add(BoxLine(" " + r.Designation + "  Site/Sec:   " + r.SiteSec));
            lines.Add(rule);
            // The spaced headings reduce to EARNINGS and DEDUCTIONS in ParseSlip.
            lines.Add(BoxLine(" E A R N I N G S"));
            foreach (MoneyItem m in r.Earnings) lines.Add(BoxMoney(m.Label, m.Amount));
            // "SUB TOTAL", "GROSS PAY", "TOT.DEDUCTION" and "N E T  P A Y" reduce to SUBTOTAL,
            // GROSSPAY, TOT.DEDUCTION and NETPAY once spaces are removed, so each goes into its
            // total field rather than an item list.
            lines.Add(BoxLine(String.Format("SUB TOTAL        : {0,13}", FmtMoney(r.SubTotal))));
            foreach (MoneyItem m in r.PostSub) lines.Add(BoxMoney(m.Label, m.Amount));
            lines.Add(rule);
            lines.Add(BoxLine(String.Format(" GROSS PAY        : {0,12}", FmtMoney(r.GrossPay))));
            lines.Add(rule);
            lines.Add(BoxLine(" D E D U C T I O N S"));
            foreach (MoneyItem m in r.Deductions) lines.Add(BoxMoney(m.Label, m.Amount));
            // Memo lines are written after TOT.DEDUCTION, so they are read back into MemoItems.
            lines.Add(BoxMoney("TOT.DEDUCTION", r.TotDeduction));
            foreach (MoneyItem m in r.MemoItems) lines.Add(BoxMoney(m.Label, m.Amount));
            lines.Add(rule);
            lines.Add(BoxLine(String.Format(" N E T  P A Y     : {0,12}", FmtMoney(r.NetPay))));
            // The carry figures use plain 0.00 without grouping; PaidRx accepts either form.
            lines.Add(BoxLine(String.Format(CultureInfo.InvariantCulture, " B/F:{0:0.00} PAID: {1:0.00} C/R:{2:0.00}", r.BroughtForward, r.Paid, r.CarriedForward)));
            lines.Add(border);
            return String.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// Pads to 36 characters between the bars; longer content is not cut, so that line comes
        /// out wider than the border. ParsePayslipFile trims the padding away, so MoneyRx's end
        /// anchor still matches.
        /// </summary>
        private static string BoxLine(string content)
        {
            return "|" + (content ?? "").PadRight(36) + "|";
        }

        /// <summary>
        /// The label is left-aligned in 15 and the amount right-aligned in 12 with grouping:
        /// "BASIC" and 45000 give "   BASIC          :    45,000.00".
        /// </summary>
        private static string BoxMoney(string label, decimal amount)
        {
            return BoxLine(String.Format("   {0,-15}: {1,12}", label, FmtMoney(amount)));
        }

        public static string FormatEmailHtml(PayslipRecord r, AppConfig cfg)
        {
            // A null config is replaced by defaults, so the property reads below do not fail.
            if (cfg == null) cfg = new AppConfig();
            string cur = cfg.GetDisplayCurrency();
            StringBuilder sb = new StringBuilder();
            // Every value from the slip or config goes through H, so characters such as < and &
            // from a report appear as text and cannot form markup.
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(H("Payslip - " + r.PayPeriodLabel)).Append("</title></head>");
            sb.Append("<body style=\"margin:0;padding:16px;background:#f3f5f8;font-family:'Segoe UI',Arial,sans-serif;color:#222;\">");
            sb.Append("<div style=\"max-width:640px;margin:0 auto;background:#fff;border:1px solid #d6dce4;border-radius:6px;padding:20px;\">");

            sb.Append("<table style=\"width:100%;border-collapse:collapse;\"><tr>");
            // The logo is embedded inline. When no logo loads, the image cell is left out and the
            // name cell is the only cell in the row.
            string logo = GetCompanyLogoDataUri(cfg);
            if (logo.Length > 0) sb.Append("<td style=\"width:84px;vertical-align:middle;\"><img src=\"").Append(logo).Append("\" alt=\"Logo\" style=\"max-width:76px;max-height:76px;\"></td>");
            sb.Append("<td style=\"vertical-align:middle;\"><div style=\"font-size:19px;font-weight:bold;color:#0b3d6b;\">").Append(H(GetSlipCompanyName(r, cfg))).Append("</div>");
            if (!String.IsNullOrWhiteSpace(cfg.CompanySubtitle)) sb.Append("<div style=\"font-size:12px;color:#555;\">").Append(H(cfg.CompanySubtitle)).Append("</div>");
            sb.Append("<div style=\"font-size:12px;color:#555;\">").Append(H(cfg.GetDisplayDepartment())).Append("</div></td></tr></table>");
            sb.Append("<h2 style=\"font-size:16px;margin:16px 0 8px 0;border-bottom:2px solid #0b3d6b;padding-bottom:4px;\">PAYSLIP - ").Append(H(r.PayPeriodLabel)).Append("</h2>");

            sb.Append("<table style=\"width:100%;border-collapse:collapse;font-size:13px;margin-bottom:12px;\">");
            HtmlInfoRow(sb, "Emp No", r.EmpNo);
            HtmlInfoRow(sb, "Name", r.Name);
            HtmlInfoRow(sb, "Designation", r.Designation);
            HtmlInfoRow(sb, "Site/Sec", r.SiteSec);
            sb.Append("</table>");

            sb.Append("<table style=\"width:100%;border-collapse:collapse;font-size:13px;\">");
            HtmlHeadRow(sb, "EARNINGS");
            foreach (MoneyItem m in r.Earnings) HtmlMoneyRow(sb, m.Label, m.Amount, cur, false);
            HtmlMoneyRow(sb, "SUB TOTAL", r.SubTotal, cur, true);
            foreach (MoneyItem m in r.PostSub) HtmlMoneyRow(sb, m.Label, m.Amount, cur, false);
            HtmlMoneyRow(sb, "GROSS PAY", r.GrossPay, cur, true);
            HtmlHeadRow(sb, "DEDUCTIONS");
            foreach (MoneyItem m in r.Deductions) HtmlMoneyRow(sb, m.Label, m.Amount, cur, false);
            HtmlMoneyRow(sb, "TOTAL DEDUCTIONS", r.TotDeduction, cur, true);
            // The memo block appears only when there are memo items, and is labelled apart from
            // the deduction total because those items are not in TOT.DEDUCTION.
            if (r.MemoItems.Count > 0)
            {
                HtmlHeadRow(sb, "MEMO (not included in total deductions)");
                foreach (MoneyItem m in r.MemoItems) HtmlMoneyRow(sb, m.Label, m.Amount, cur, false);
            }
            sb.Append("<tr><td style=\"padding:8px;background:#0b3d6b;color:#fff;font-weight:bold;font-size:15px;\">NET PAY</td>");
            sb.Append("<td style=\"padding:8px;background:#0b3d6b;color:#fff;font-weight:bold;font-size:15px;text-align:right;\">").Append(H(cur + " " + FmtMoney(r.NetPay))).Append("</td></tr>");
            sb.Append("</table>");
            // Shown only when one of the three figures is non-zero; a slip without a PAID line has
            // all three at 0.
            if (r.BroughtForward != 0m || r.Paid != 0m || r.CarriedForward != 0m)
            {
                sb.Append("<p style=\"font-size:12px;color:#555;\">B/F: ").Append(H(FmtMoney(r.BroughtForward))).Append(" &nbsp; PAID: ").Append(H(FmtMoney(r.Paid)))
                    .Append(" &nbsp; C/R: ").Append(H(FmtMoney(r.CarriedForward))).Append("</p>");
            }

            if (!String.IsNullOrWhiteSpace(cfg.EmailFooterNote))
            {
                // The note is encoded first and its line breaks are then turned into <br>, so the
                // inserted tags are not escaped.
                sb.Append("<p style=\"font-size:12px;color:#333;border-top:1px solid #d6dce4;padding-top:8px;\">").Append(H(cfg.EmailFooterNote).Replace("\r\n", "<br>").Replace("\n", "<br>")).Append("</p>");
            }
            sb.Append("<p style=\"font-size:11px;color:#888;\">This is a computer-generated payslip and needs no signature.</p>");
            sb.Append("</div></body></html>");
            return sb.ToString();
        }

        public static string FormatEmailPlain(PayslipRecord r, AppConfig cfg)
        {
            // Same order and rules as FormatEmailHtml, laid out as fixed-width text.
            if (cfg == null) cfg = new AppConfig();
            string cur = cfg.GetDisplayCurrency();
            string line = new string('-', 50);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GetSlipCompanyName(r, cfg));
            if (!String.IsNullOrWhiteSpace(cfg.CompanySubtitle)) sb.AppendLine(cfg.CompanySubtitle.Trim());
            sb.AppendLine(cfg.GetDisplayDepartment());
            sb.AppendLine("PAYSLIP - " + r.PayPeriodLabel);
            sb.AppendLine(line);
            sb.AppendLine("Emp No      : " + r.EmpNo);
            sb.AppendLine("Name        : " + r.Name);
            sb.AppendLine("Designation : " + r.Designation);
            sb.AppendLine("Site/Sec    : " + r.SiteSec);
            sb.AppendLine(line);
            sb.AppendLine("EARNINGS");
            // Items are indented two spaces under their heading, while totals stay flush left.
            foreach (MoneyItem m in r.Earnings) sb.AppendLine(PlainMoney("  " + m.Label, m.Amount, cur));
            sb.AppendLine(PlainMoney("SUB TOTAL", r.SubTotal, cur));
            foreach (MoneyItem m in r.PostSub) sb.AppendLine(PlainMoney("  " + m.Label, m.Amount, cur));
            sb.AppendLine(PlainMoney("GROSS PAY", r.GrossPay, cur));
            sb.AppendLine(line);
            sb.AppendLine("DEDUCTIONS");
            foreach (MoneyItem m in r.Deductions) sb.AppendLine(PlainMoney("  " + m.Label, m.Amount, cur));
            sb.AppendLine(PlainMoney("TOTAL DEDUCTIONS", r.TotDeduction, cur));
            if (r.MemoItems.Count > 0)
            {
                sb.AppendLine("MEMO (not included in total deductions)");
                foreach (MoneyItem m in r.MemoItems) sb.AppendLine(PlainMoney("  " + m.Label, m.Amount, cur));
            }
            sb.AppendLine(line);
            sb.AppendLine(PlainMoney("NET PAY", r.NetPay, cur));
            // Printed under the same non-zero rule as the HTML version.
            if (r.BroughtForward != 0m || r.Paid != 0m || r.CarriedForward != 0m)
            {
                sb.AppendLine("B/F: " + FmtMoney(r.BroughtForward) + "  PAID: " + FmtMoney(r.Paid) + "  C/R: " + FmtMoney(r.CarriedForward));
            }
            sb.AppendLine(line);
            // The footer note is trimmed of outer blank lines; its inner line breaks are kept.
            if (!String.IsNullOrWhiteSpace(cfg.EmailFooterNote)) sb.AppendLine(cfg.EmailFooterNote.Trim());
            sb.AppendLine("This is a computer-generated payslip and needs no signature.");
            return sb.ToString();
        }

        /// <summary>The configured company name, else the organisation line of the slip.</summary>
        private static string GetSlipCompanyName(PayslipRecord r, AppConfig cfg)
        {
            // A configured CompanyName always wins; the slip's hospital line is used only when
            // that setting is blank.
            if (String.IsNullOrWhiteSpace(cfg.CompanyName) && !String.IsNullOrWhiteSpace(r.Hospital)) return r.Hospital.Trim();
            return cfg.GetDisplayCompanyName();
        }

        /// <summary>
        /// The company logo as a data: URI, so the message carries it with no attachment; "" when
        /// no logo is set or the file is missing. A relative path is taken from the program folder.
        /// </summary>
        private static string GetCompanyLogoDataUri(AppConfig cfg)
        {
            if (String.IsNullOrWhiteSpace(cfg.CompanyLogoPath)) return "";
            // A relative path resolves against the program folder, not the working directory.
            string path = Path.IsPathRooted(cfg.CompanyLogoPath) ? cfg.CompanyLogoPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cfg.CompanyLogoPath);
            if (!File.Exists(path)) return "";
            try
            {
                // Any read or conversion failure gives "", so a bad logo file leaves the message
                // without a logo instead of stopping it.
                return ReportImageUri(File.ReadAllBytes(path), path);
            }
            catch
            {
                return "";
            }
        }

        private static string H(string s)
        {
            // Null becomes empty; WebUtility.HtmlEncode escapes <, >, & and quotes, so a value
            // cannot open a tag or end an attribute.
            return WebUtility.HtmlEncode(s ?? "");
        }

        private static void HtmlInfoRow(StringBuilder sb, string label, string value)
        {
            sb.Append("<tr><td style=\"padding:3px 6px;color:#555;width:130px;\">").Append(H(label)).Append("</td><td style=\"padding:3px 6px;font-weight:bold;\">").Append(H(value)).Append("</td></tr>");
        }

        private static void HtmlHeadRow(StringBuilder sb, string title)
        {
            sb.Append("<tr><td colspan=\"2\" style=\"padding:6px;background:#e8eef5;font-weight:bold;\">").Append(H(title)).Append("</td></tr>");
        }

        private static void HtmlMoneyRow(StringBuilder sb, string label, decimal amount, string cur, bool bold)
        {
            // Totals reuse the same cell style with bold added.
            string style = "padding:4px 6px;border-bottom:1px solid #eef1f4;" + (bold ? "font-weight:bold;" : "");
            sb.Append("<tr><td style=\"").Append(style).Append("\">").Append(H(label)).Append("</td><td style=\"").Append(style).Append("text-align:right;\">")
                .Append(H(cur + " " + FmtMoney(amount))).Append("</td></tr>");
        }

        private static string PlainMoney(string label, decimal amount, string cur)
        {
            // The label is padded to 30 and the currency plus amount is right-aligned in 20;
            // longer values make the line wider instead of being cut.
            return String.Format("{0,-30}{1,20}", label, cur + " " + FmtMoney(amount));
        }

        public static string FmtMoney(decimal v)
        {
            // Invariant format with comma grouping and always two decimals: 1234.5 gives
            // "1,234.50" and -500 gives "-500.00", whatever the machine locale.
            return v.ToString("#,##0.00", CultureInfo.InvariantCulture);
        }

        public static bool IsValidEmail(string email)
        {
            if (String.IsNullOrWhiteSpace(email)) return false;
            return Regex.IsMatch(email.Trim(), @"^[^@\s,;<>""]+@[^@\s,;<>""]+\.[A-Za-z0-9-]{2,}$");
        }

        /// <summary>
        /// International digits for wa.me: a Sri Lankan number ("0771234567", "771234567",
        /// "+94771234567", "94771234567") becomes "94771234567"; another number written with "+" or
        /// "00" keeps its country code. "" when the text is not a phone number.
        /// </summary>
        public static string NormalizeSlPhone(string raw)
        {
            if (String.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            // Only digits, spaces, hyphens, dots, parentheses and one leading + are allowed, so
            // text with letters gives "".
            if (!Regex.IsMatch(s, @"^\+?[\d\s\-().]+$")) return "";
            bool international = s.StartsWith("+");
            string d = Regex.Replace(s, @"\D", "");
            // A "00" prefix counts the same as "+": "0094771234567" becomes "94771234567" and is
            // marked international.
            if (d.StartsWith("00"))
            {
                d = d.Substring(2);
                international = true;
            }
            // Eleven digits starting with 94 are returned at once, whether or not "+" was written.
            if (d.Length == 11 && d.StartsWith("94")) return d;
            // Local form: "077-123 4567" gives the digits "0771234567", loses the 0 and becomes
            // "94771234567".
            if (!international && d.Length == 10 && d.StartsWith("0")) return "94" + d.Substring(1);
            // Nine digits without a leading 0 get 94 in front: "771234567" becomes "94771234567".
            if (!international && d.Length == 9 && !d.StartsWith("0")) return "94" + d;
            // Any other number is accepted only if written with + or 00 and 8 to 15 digits long:
            // "+44 1234 567890" gives "441234567890". Anything else, such as "12345", gives "".
            if (international && d.Length >= 8 && d.Length <= 15) return d;
            return "";
        }

        /// <summary>Sum of the deduction and memo lines labelled <paramref name="head"/> (case-insensitive).</summary>
        public static decimal GetRecordDeductionAmount(PayslipRecord r, string head)
        {
            if (r == null || String.IsNullOrWhiteSpace(head)) return 0m;
            string h = head.Trim();
            decimal sum = 0m;
            // Both deductions and memo items count, and lines with the same label add together.
            // Labels are compared whole after trimming, so "APIT" does not match "APIT TAX".
            foreach (List<MoneyItem> list in new[] { r.Deductions, r.MemoItems })
            {
                if (list == null) continue;
                foreach (MoneyItem m in list)
                {
                    if (String.Equals((m.Label ?? "").Trim(), h, StringComparison.OrdinalIgnoreCase)) sum += m.Amount;
                }
            }
            return sum;
        }

        /// <summary>Labels of all deduction and memo lines in the batches, each once, sorted.</summary>
        public static List<string> GetAllDeductionHeads(IEnumerable<BatchFile> batches)
        {
            List<string> heads = new List<string>();
            // The set ignores case, so "Welfare" and "WELFARE" give one head, spelled as it was
            // first met.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (batches == null) return heads;
            foreach (BatchFile b in batches)
            {
                if (b == null || b.Entries == null) continue;
                foreach (BatchSlipEntry e in b.Entries)
                {
                    if (e.Payslip == null) continue;
                    foreach (List<MoneyItem> list in new[] { e.Payslip.Deductions, e.Payslip.MemoItems })
                    {
                        if (list == null) continue;
                        foreach (MoneyItem m in list)
                        {
                            string label = (m.Label ?? "").Trim();
                            if (label.Length > 0 && seen.Add(label)) heads.Add(label);
                        }
                    }
                }
            }
            // Sorting ignores case so the list order matches the duplicate rule above.
            heads.Sort(StringComparer.OrdinalIgnoreCase);
            return heads;
        }

        public static PayrollSummary SummarizeBatch(BatchFile batch)
        {
            // A null batch gives an empty summary; PeriodLabel is kept even when Entries is null.
            PayrollSummary s = new PayrollSummary();
            if (batch == null) return s;
            s.PeriodLabel = batch.PeriodLabel;
            if (batch.Entries == null) return s;
            foreach (BatchSlipEntry e in batch.Entries)
            {
                // Every entry counts toward TotalCount, even one without a payslip.
                s.TotalCount++;
                if (e.Payslip != null)
                {
                    s.TotalNet += e.Payslip.NetPay;
                    // WarningCount counts slips with at least one warning, not the number of
                    // warnings.
                    if (e.Payslip.Warnings != null && e.Payslip.Warnings.Count > 0) s.WarningCount++;
                }
                // Status text is compared exactly and with case; any other value counts only
                // toward TotalCount.
                if (e.DeliveryStatus == "Sent") s.SentCount++;
                else if (e.DeliveryStatus == "Pending") s.PendingCount++;
                else if (e.DeliveryStatus == "Failed") s.FailedCount++;
                else if (e.DeliveryStatus == "Blocked") s.BlockedCount++;
            }
            return s;
        }

        /// <summary>
        /// Contacts from a .csv or .xlsx sheet (first worksheet) whose first row names the columns
        /// ("Emp No", "Name", "Email", ...). A sheet without an Active column leaves everyone active.
        /// </summary>
        public static Dictionary<string, StaffContact> LoadContacts(string path)
        {
            // Only .xlsx goes through the workbook reader; every other extension is read as CSV
            // text.
            List<string[]> rows = String.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)
                ? ReadXlsxRows(path)
                : ReadCsvRows(File.ReadAllText(path));
            // Keys ignore case, so "e101" and "E101" are one contact.
            Dictionary<string, StaffContact> map = new Dictionary<string, StaffContact>(StringComparer.OrdinalIgnoreCase);
            if (rows.Count == 0) return map;

            // The header row fixes each column's field once, and data rows are then read by
            // position.
            string[] header = rows[0];
            string[] fields = new string[header.Length];
            bool hasEmp = false;
            for (int i = 0; i < header.Length; i++)
            {
                // If two headers name the same field, the later column overwrites the earlier one
                // in each row, because it is visited later.
                fields[i] = ContactField(header[i]);
                if (fields[i] == "EmpNo") hasEmp = true;
            }
            if (!hasEmp) throw new InvalidDataException("The contacts sheet has no 'Emp No' column in its first row.");

            for (int r = 1; r < rows.Count; r++)
            {
                StaffContact c = new StaffContact();
                // A row shorter than the header leaves the missing fields at their defaults, and
                // cells beyond the header are ignored.
                for (int i = 0; i < fields.Length && i < rows[r].Length; i++)
                {
                    string v = (rows[r][i] ?? "").Trim();
                    switch (fields[i])
                    {
                        case "EmpNo": c.EmpNo = v; break;
                        case "Name": c.Name = v; break;
                        case "Designation": c.Designation = v; break;
                        case "SiteSec": c.SiteSec = v; break;
                        case "Branch": c.Branch = v; break;
                        case "Nic": c.Nic = v; break;
                        case "Phone": c.Phone = v; break;
                        case "WhatsApp": c.WhatsApp = v; break;
                        case "Email": c.Email = v; break;
                        case "Notes": c.Notes = v; break;
                        case "Channel": c.Channel = v; break;
                        case "Active":
                            string a = v.ToLowerInvariant();
                            // Only "false", "no", "n", "0" and "inactive", in any case, make a
                            // contact inactive; a blank cell leaves it active.
                            c.Active = !(a == "false" || a == "no" || a == "n" || a == "0" || a == "inactive");
                            break;
                    }
                }
                // Rows without an Emp No are dropped, and a repeated Emp No replaces the earlier
                // row, so the last one wins.
                if (!String.IsNullOrWhiteSpace(c.EmpNo)) map[c.EmpNo] = c;
            }
            return map;
        }

        /// <summary>The StaffContact property a column header names, or "" for a column that is not read.</summary>
        private static string ContactField(string header)
        {
            // Lowercased and cut down to letters and digits: "Emp No." gives "empno", "E-mail"
            // gives "email" and "Site/Sec" gives "sitesec".
            string h = Regex.Replace((header ?? "").ToLowerInvariant(), @"[^a-z0-9]", "");
            switch (h)
            {
                case "empno": case "employeeno": case "empid": case "employeeid": case "staffid": case "staffno": return "EmpNo";
                case "name": case "fullname": case "staffname": case "employeename": return "Name";
                case "designation": return "Designation";
                case "sitesec": case "deptsec": case "site": return "SiteSec";
                case "branch": return "Branch";
                case "nic": case "nicno": return "Nic";
                case "phone": case "mobile": case "phoneno": case "mobileno": return "Phone";
                case "whatsapp": case "whatsappno": return "WhatsApp";
                case "email": case "emailaddress": return "Email";
                case "notes": case "note": return "Notes";
                case "channel": return "Channel";
                case "active": return "Active";
                default: return "";
            }
        }

        /// <summary>Rows of a CSV text (quoted fields may hold commas, quotes and line breaks).</summary>
        private static List<string[]> ReadCsvRows(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            // quoted is true between an opening quote and its closing quote; while it is true,
            // commas and line breaks are part of the field.
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote is one literal quote and the index skips its
                    // second half.
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else field.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF is taken as one break, so Windows files do not produce blank rows
                    // between records.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    // A row holding a single blank field is an empty line and is skipped; a line
                    // of only commas has several fields and is kept.
                    if (row.Count > 1 || row[0].Trim().Length > 0) rows.Add(row.ToArray());
                    row.Clear();
                }
                else field.Append(ch);
            }
            // Flushes the last row when the text does not end with a line break.
            row.Add(field.ToString());
            if (row.Count > 1 || row[0].Trim().Length > 0) rows.Add(row.ToArray());
            return rows;
        }

        /// <summary>Rows of the first worksheet of an .xlsx: shared-string, inline-string and numeric cells.</summary>
        private static List<string[]> ReadXlsxRows(string path)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            List<string[]> rows = new List<string[]>();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // Shared strings are loaded first because "s" cells hold indexes into this list.
                List<string> shared = new List<string>();
                ZipArchiveEntry sst = zip.GetEntry("xl/sharedStrings.xml");
                if (sst != null)
                {
                    // JoinText joins every text run of an entry, so rich-text strings become one
                    // plain string.
                    foreach (XElement si in LoadZipXml(sst).Root.Elements(ns + "si")) shared.Add(JoinText(si, ns));
                }
                // Takes sheet1.xml, or failing that the first worksheet entry in archive order.
                ZipArchiveEntry sheet = zip.GetEntry("xl/worksheets/sheet1.xml");
                if (sheet == null)
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) { sheet = e; break; }
                    }
                }
                if (sheet == null) throw new InvalidDataException("The workbook has no worksheet: " + Path.GetFileName(path));

                // Rows are taken in element order. Row numbers are not read, so a skipped row
                // number leaves no blank row.
                foreach (XElement row in LoadZipXml(sheet).Descendants(ns + "row"))
                {
                    List<string> cells = new List<string>();
                    foreach (XElement c in row.Elements(ns + "c"))
                    {
                        // A cell without a reference goes into the next free column.
                        int col = cells.Count;
                        string cellRef = (string)c.Attribute("r");
                        if (!String.IsNullOrEmpty(cellRef))
                        {
                            col = 0;
                            // Column letters are read in base 26 with A = 1: "C7" gives 3 and
                            // "AB3" gives 1*26 + 2 = 28. The decrement after the loop makes these
                            // zero-based, 2 and 27.
                            foreach (char ch in cellRef)
                            {
                                if (!Char.IsLetter(ch)) break;
                                col = col * 26 + (Char.ToUpperInvariant(ch) - 'A' + 1);
                            }
                            // Cells missing from the XML are filled with "" up to the target
                            // column, so each value keeps the position of its header.
                            col--;
                        }
                        while (cells.Count < col) cells.Add("");

                        string type = (string)c.Attribute("t") ?? "";
                        string v = (string)c.Element(ns + "v") ?? "";
                        // text starts as the raw value, which cell types other than shared, inline
                        // and numeric keep unchanged.
                        string text = v;
                        int idx;
                        decimal num;
                        // A shared index outside the list gives "" instead of an exception.
                        // Numeric cells are rewritten through decimal without an exponent or
                        // trailing zeros, so "1.5E3" gives "1500" and 1234 stays "1234".
                        if (type == "s") text = Int32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < shared.Count ? shared[idx] : "";
                        else if (type == "inlineStr") text = JoinText(c, ns);
                        else if ((type == "" || type == "n") && Decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out num)) text = num.ToString("0.##########", CultureInfo.InvariantCulture);
                        // A reference to the left of the current end overwrites that cell;
                        // otherwise the cell is appended.
                        if (col < cells.Count) cells[col] = text;
                        else cells.Add(text);
                    }
                    // Every row element gives an array, even an empty one; LoadContacts drops such
                    // rows because they have no Emp No.
                    rows.Add(cells.ToArray());
                }
            }
            return rows;
        }

        private static XDocument LoadZipXml(ZipArchiveEntry entry)
        {
            // The whole document is loaded before the entry stream is closed.
            using (Stream s = entry.Open())
            {
                // PreserveWhitespace keeps the spaces inside text runs.
                return XDocument.Load(s, LoadOptions.PreserveWhitespace);
            }
        }

        private static string JoinText(XElement el, XNamespace ns)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XElement t in el.Descendants(ns + "t")) sb.Append(t.Value);
            return sb.ToString();
        }

        /// <summary>The staff directory as a contacts CSV (the columns LoadContacts reads), sorted by Emp No.</summary>
        public static void ExportMasterToCsv(Dictionary<string, StaffContact> master, string path)
        {
            List<StaffContact> list = new List<StaffContact>(master.Values);
            // When both Emp Nos are integers they sort numerically, so "9" comes before "10";
            // otherwise they sort by ordinal text, ignoring case.
            list.Sort(delegate(StaffContact a, StaffContact b)
            {
                int ia, ib;
                if (Int32.TryParse(a.EmpNo, out ia) && Int32.TryParse(b.EmpNo, out ib)) return ia.CompareTo(ib);
                return String.Compare(a.EmpNo, b.EmpNo, StringComparison.OrdinalIgnoreCase);
            });
            StringBuilder sb = new StringBuilder();
            // These header names map back through ContactField, and Active is written as Yes or
            // No, so the file loads again with LoadContacts.
            sb.AppendLine("Emp No,Name,Designation,Site/Sec,Branch,NIC,Phone,WhatsApp,Email,Notes,Channel,Active");
            foreach (StaffContact c in list)
            {
                sb.AppendLine(CsvRow(c.EmpNo, c.Name, c.Designation, c.SiteSec, c.Branch, c.Nic, c.Phone, c.WhatsApp, c.Email, c.Notes, c.Channel, c.Active ? "Yes" : "No"));
            }
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string CsvRow(params string[] values)
        {
            string[] cells = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                string v = values[i] ?? "";
                // A value with a comma, quote or line break is wrapped in quotes with inner quotes
                // doubled, so a"b becomes "a""b". Other values are written as they are, and null
                // becomes empty.
                cells[i] = v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
            }
            return String.Join(",", cells);
        }

        /// <summary>One staff member's slips in every batch, oldest period first, with a total line.</summary>
        public static void ExportStaffHistoryToCsv(StaffContact sc, List<BatchFile> batches, string path)
        {
            // Each row keeps its batch alongside the entry so the batch id can be written.
            List<KeyValuePair<BatchFile, BatchSlipEntry>> rows = new List<KeyValuePair<BatchFile, BatchSlipEntry>>();
            foreach (BatchFile b in batches ?? new List<BatchFile>())
            {
                if (b == null || b.Entries == null) continue;
                foreach (BatchSlipEntry e in b.Entries)
                {
                    // Matched by Emp No, ignoring case, across every batch, so the same period
                    // found in two batches gives two rows.
                    if (e.Payslip != null && String.Equals(e.Payslip.EmpNo, sc.EmpNo, StringComparison.OrdinalIgnoreCase)) rows.Add(new KeyValuePair<BatchFile, BatchSlipEntry>(b, e));
                }
            }
            // List.Sort is not stable, so rows with equal period keys have no fixed order. Labels
            // that cannot be read have key 0 and come first.
            rows.Sort(delegate(KeyValuePair<BatchFile, BatchSlipEntry> a, KeyValuePair<BatchFile, BatchSlipEntry> b)
            {
                return PeriodSortKey(a.Value.Payslip.PayPeriodLabel).CompareTo(PeriodSortKey(b.Value.Payslip.PayPeriodLabel));
            });

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CsvRow("SALARY HISTORY STATEMENT"));
            sb.AppendLine(CsvRow("Emp No", sc.EmpNo));
            sb.AppendLine(CsvRow("Name", sc.Name));
            sb.AppendLine(CsvRow("Designation", sc.Designation));
            sb.AppendLine(CsvRow("Branch", sc.Branch));
            sb.AppendLine();
            sb.AppendLine("Period,Batch,Site/Sec,Basic,Gross Pay,Total Deductions,Net Pay,Status,Last Sent");
            decimal gross = 0m, ded = 0m, net = 0m;
            foreach (KeyValuePair<BatchFile, BatchSlipEntry> kv in rows)
            {
                PayslipRecord p = kv.Value.Payslip;
                gross += p.GrossPay;
                ded += p.TotDeduction;
                net += p.NetPay;
                sb.AppendLine(CsvRow(p.PayPeriodLabel, kv.Key.BatchId, p.SiteSec, FmtMoney(JsonStore.ExtractBasic(p)), FmtMoney(p.GrossPay), FmtMoney(p.TotDeduction), FmtMoney(p.NetPay), kv.Value.DeliveryStatus, kv.Value.LastSentAt));
            }
            // The total row leaves Basic blank and sums gross, deductions and net over the rows
            // written.
            sb.AppendLine(CsvRow("TOTAL (" + rows.Count + " month(s))", "", "", "", FmtMoney(gross), FmtMoney(ded), FmtMoney(net), "", ""));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Year * 12 + month of a label such as "OCTOBER 2026"; 0 when it cannot be read.</summary>
        private static int PeriodSortKey(string label)
        {
            // Accepts a full or short English month name with a four-digit year, after runs of
            // spaces collapse. Month M of year Y gives Y*12 + M, so December (Y*12 + 12) sorts
            // before January of the next year (Y*12 + 13).
            DateTime d;
            string[] formats = { "MMMM yyyy", "MMM yyyy" };
            if (DateTime.TryParseExact(Regex.Replace((label ?? "").Trim(), @"\s+", " "), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d.Year * 12 + d.Month;
            return 0;
        }

        public static void ExportBatchRegisterCsv(BatchFile batch, Dictionary<string, StaffContact> master, string path)
        {
            // The register with no config, no branch filter and no deduction filter.
            ExportBatchRegisterCsv(batch, master, null, "", "", path);
        }

        /// <summary>
        /// The batch as a payroll register, one line per slip and a total line. A branch filter keeps
        /// the slips of that branch; a deduction filter keeps the slips that have that deduction and
        /// adds its amount as a column.
        /// </summary>
        public static void ExportBatchRegisterCsv(BatchFile batch, Dictionary<string, StaffContact> master, AppConfig cfg, string branchFilter, string deductionFilter, string path)
        {
            bool byBranch = !String.IsNullOrWhiteSpace(branchFilter);
            bool byDed = !String.IsNullOrWhiteSpace(deductionFilter);
            StringBuilder sb = new StringBuilder();
            List<string> head = new List<string> { "Slip No", "Emp No", "Name", "Designation", "Site/Sec", "Branch", "Email", "Basic", "Gross Pay", "Total Deductions", "Net Pay" };
            // The filtered deduction gets its own column between Net Pay and Status; data and
            // total rows add a cell at the same place, so the columns stay aligned.
            if (byDed) head.Add(deductionFilter.Trim());
            head.AddRange(new[] { "Status", "Last Sent", "Notes" });
            sb.AppendLine(CsvRow(head.ToArray()));

            int count = 0;
            decimal basic = 0m, gross = 0m, ded = 0m, net = 0m, sel = 0m;
            foreach (BatchSlipEntry e in batch.Entries)
            {
                PayslipRecord p = e.Payslip;
                if (p == null) continue;
                // The branch is resolved even without a filter, because it is written in the
                // Branch column.
                string branch = JsonStore.ResolveBranchForRecord(p, master, cfg);
                if (byBranch && !String.Equals(branch, branchFilter.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                decimal amt = byDed ? GetRecordDeductionAmount(p, deductionFilter) : 0m;
                // A slip whose matching lines are missing or add up to zero is left out of the
                // register.
                if (byDed && amt == 0m) continue;

                // Totals are summed only over the slips that are written.
                count++;
                decimal slipBasic = JsonStore.ExtractBasic(p);
                basic += slipBasic;
                gross += p.GrossPay;
                ded += p.TotDeduction;
                net += p.NetPay;
                sel += amt;
                List<string> notes = new List<string>();
                // Notes hold the last delivery error first, then the slip's warnings, joined by ";
                // ".
                if (!String.IsNullOrEmpty(e.LastError)) notes.Add(e.LastError);
                if (p.Warnings != null) notes.AddRange(p.Warnings);
                List<string> cells = new List<string> { p.SlipIndex.ToString(CultureInfo.InvariantCulture), p.EmpNo, p.Name, p.Designation, p.SiteSec, branch, e.RecipientEmail, FmtMoney(slipBasic), FmtMoney(p.GrossPay), FmtMoney(p.TotDeduction), FmtMoney(p.NetPay) };
                if (byDed) cells.Add(FmtMoney(amt));
                cells.AddRange(new[] { e.DeliveryStatus, e.LastSentAt, String.Join("; ", notes.ToArray()) });
                sb.AppendLine(CsvRow(cells.ToArray()));
            }

            // Seven leading cells line up with Slip No through Email and the totals follow; the
            // three trailing blanks fill Status, Last Sent and Notes.
            List<string> total = new List<string> { "TOTAL", count + " staff", "", "", "", "", "", FmtMoney(basic), FmtMoney(gross), FmtMoney(ded), FmtMoney(net) };
            if (byDed) total.Add(FmtMoney(sel));
            total.AddRange(new[] { "", "", "" });
            sb.AppendLine(CsvRow(total.ToArray()));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Appends one line to logsDir\delivery_log_yyyy-MM.csv (one file per month, header written once).</summary>
        public static void AppendAuditLogCsv(string logsDir, string batchId, string empNo, string name, string recipient, decimal net, string status, string details, string sender)
        {
            // The lock makes appends from threads of this process run one at a time, so the header
            // check and the write are never interleaved.
            lock (AuditLogLock)
            {
                Directory.CreateDirectory(logsDir);
                // Local time chooses the monthly file, so entries move to a new file when the
                // local month changes.
                DateTime now = DateTime.Now;
                string path = Path.Combine(logsDir, "delivery_log_" + now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".csv");
                StringBuilder sb = new StringBuilder();
                // The header is written only when the file does not exist yet.
                if (!File.Exists(path)) sb.AppendLine("Timestamp,Batch,Emp No,Name,Recipient,Net Pay,Status,Details,Sender");
                sb.AppendLine(CsvRow(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), batchId, empNo, name, recipient, FmtMoney(net), status, details, sender));
                // No byte order mark is written, so each appended chunk adds only plain UTF-8
                // text.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
