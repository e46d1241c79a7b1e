/*
 * Builds a fixed, repeatable 161-slip payroll report as text lines, then writes it either as a
 * CRLF text file or as a minimal Word package holding the same lines. Lines builds each slip from
 * its index through MakeSlip and keeps running gross and deduction sums. It hands what is left of
 * the report totals to LastSlip, so slip 161 must be built last. Write renders every slip as a
 * fixed-width box through Box, Item and Money. Both writers call Lines again, so the two files
 * always carry identical text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace HospitalPayslipSender.Tests
{
    /// <summary>
    /// Writes the OCTOBER 2026 report the self-test was written for (gaps.md part G) in the first box
    /// layout: 161 slips, gross 22,044,294.21, deductions 2,750,989.12, net 19,293,305.09. Slip 12 is
    /// Emp 4523, 149 has no Emp No, 150 is Emp 5105 (no APIT line), 151 is Emp 4863 (PROP.LOAN);
    /// slip 161 takes whatever brings the totals to those figures.
    /// </summary>
    internal static class OctoberReport
    {
        /// <summary>
        /// TotalNet is not read here; it equals TotalGross minus TotalDeductions, which is what the
        /// slips' net pay lines add up to.
        /// </summary>
        public const decimal TotalGross = 22044294.21m, TotalDeductions = 2750989.12m, TotalNet = 19293305.09m;
        /// <summary>
        /// NewSlip picks from these arrays by slip number modulo 10, 4 and 7, so changing an
        /// array's length changes every generated name and designation.
        /// </summary>
        private static readonly string[] Surnames = { "PERERA", "FERNANDO", "SILVA", "BANDARA", "JAYASINGHE", "HERATH", "DISSANAYAKE", "RATNAYAKE", "GUNAWARDENA", "KUMARA" };
        private static readonly string[] Titles = { "MR.", "MRS.", "MS.", "DR." };
        private static readonly string[] Designations = { "NURSING OFFICER", "MEDICAL OFFICER", "PHARMACIST", "MLT", "HEALTH ASSISTANT", "CLERK", "DRIVER" };

        /// <summary>
        /// Amounts sit in four ordered lists. Earn lines make the sub total, Post lines are added
        /// after it to give gross, Ded lines make the total deduction, and Memo lines are printed
        /// but counted in no total. The totals are recomputed from the lists on every read, so they
        /// include lines added later.
        /// </summary>
        private sealed class Slip
        {
            public string EmpNo, Name, Designation, Site;
            public List<KeyValuePair<string, decimal>> Earn = new List<KeyValuePair<string, decimal>>();
            public List<KeyValuePair<string, decimal>> Post = new List<KeyValuePair<string, decimal>>();
            public List<KeyValuePair<string, decimal>> Ded = new List<KeyValuePair<string, decimal>>();
            public List<KeyValuePair<string, decimal>> Memo = new List<KeyValuePair<string, decimal>>();
            public decimal SubTotal { get { return Sum(Earn); } }
            public decimal Gross { get { return SubTotal + Sum(Post); } }
            public decimal TotDed { get { return Sum(Ded); } }

            public void Add(List<KeyValuePair<string, decimal>> list, string label, decimal amount)
            {
                list.Add(new KeyValuePair<string, decimal>(label, amount));
            }
        }

        /// <summary>
        /// Lines are joined with CRLF and a final CRLF is appended, then written as UTF-8 without a
        /// byte order mark; the full path is returned.
        /// </summary>
        public static string WriteTxt(string dir)
        {
            string path = Path.Combine(dir, "PAYSLIP_OCT_2026.txt");
            File.WriteAllText(path, String.Join("\r\n", Lines().ToArray()) + "\r\n", new UTF8Encoding(false));
            return path;
        }

        /// <summary>The same lines as paragraphs of word/document.xml, each split over two runs as Word does.</summary>
        public static string WriteDocx(string dir)
        {
            string path = Path.Combine(dir, "PAYSLIP_OCT_2026.docx");
            const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            StringBuilder body = new StringBuilder();
            foreach (string line in Lines())
            {
                // The first run takes up to ten characters in Courier New and the second run takes
                // the rest with no properties; Math.Min keeps Substring in range, so a short line
                // leaves the second run empty.
                int cut = Math.Min(10, line.Length);
                // Escaping is needed because labels such as W.& 0.P. contain an ampersand that
                // would otherwise break the XML.
                body.Append("<w:p><w:r><w:rPr><w:rFonts w:ascii=\"Courier New\" w:hAnsi=\"Courier New\"/></w:rPr><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(line.Substring(0, cut)))
                    .Append("</w:t></w:r><w:r><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(line.Substring(cut))).Append("</w:t></w:r></w:p>");
            }
            // The package holds only the content types, the root relationship to
            // word/document.xml, and the document itself. Disposing the archive writes the zip
            // directory, so the file is incomplete until this block ends.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                Entry(zip, "word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"" + W + "\"><w:body>" + body + "</w:body></w:document>");
            }
            return path;
        }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            // In Create mode only one entry can be open at a time, so the writer is disposed,
            // which closes the entry stream, before the next entry is created.
            using (StreamWriter sw = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                sw.Write(text);
            }
        }

        public static List<string> Lines()
        {
            List<string> lines = new List<string>();
            decimal gross = 0m, ded = 0m;
            for (int i = 1; i <= 161; i++)
            {
                // Slips 1 to 160 are added to the running sums first; slip 161 then receives the
                // remaining gross and deductions, so the report totals land exactly on the
                // constants.
                Slip s = i == 161 ? LastSlip(TotalGross - gross, TotalDeductions - ded) : MakeSlip(i);
                gross += s.Gross;
                ded += s.TotDed;
                Write(lines, s);
            }
            return lines;
        }

        /// <summary>
        /// Slip 7, for example, gets title index 3, surname index 7 and initial 'A' + 7 = 'H',
        /// giving DR. RATNAYAKE. H.; every third slip is placed at site 1/ 10.
        /// </summary>
        private static Slip NewSlip(int i, string empNo)
        {
            return new Slip
            {
                EmpNo = empNo,
                Name = Titles[i % 4] + " " + Surnames[i % 10] + ". " + (char)('A' + i % 26) + ".",
                Designation = Designations[i % 7],
                Site = i % 3 == 0 ? "1/ 10" : "2/ 05"
            };
        }

        private static Slip MakeSlip(int i)
        {
            // Employee numbers step by five, from 4406 for slip 1 to 5201 for slip 160, and
            // LastSlip continues with 5206; the special slips below replace or blank theirs.
            Slip s = NewSlip(i, (4401 + 5 * i).ToString(CultureInfo.InvariantCulture));
            // These fixed slips return early, so none of the formula lines below, including the
            // APIT check, are applied to them.
            if (i == 12)
            {
                s.EmpNo = "4523";
                s.Site = "1/ 10";
                s.Add(s.Earn, "BASIC", 131065.00m);
                s.Add(s.Earn, "COLA", 7800.00m);
                s.Add(s.Earn, "ACTING ALLOW.", 26500.00m);
                s.Add(s.Post, "OVER TIME", 96135.00m);
                s.Add(s.Post, "HOLIDAY PAY", 8500.00m);
                s.Add(s.Ded, "W.& 0.P.", 10485.20m);
                s.Add(s.Ded, "AGRAHARA", 600.00m);
                s.Add(s.Ded, "APIT", 7361.50m);
                return s;
            }
            if (i == 150)
            {
                s.EmpNo = "5105";
                s.Add(s.Earn, "BASIC", 148200.00m);
                s.Add(s.Earn, "COLA", 7800.00m);
                s.Add(s.Ded, "W.& 0.P.", 11856.00m);
                s.Add(s.Ded, "AGRAHARA", 600.00m);
                return s;
            }
            if (i == 151)
            {
                s.EmpNo = "4863";
                s.Add(s.Earn, "BASIC", 142150.00m);
                s.Add(s.Earn, "COLA", 7800.00m);
                s.Add(s.Post, "OVER TIME", 15050.00m);
                s.Add(s.Ded, "W.& 0.P.", 11372.00m);
                s.Add(s.Ded, "AGRAHARA", 600.00m);
                s.Add(s.Ded, "APIT", 2700.00m);
                s.Add(s.Ded, "PROP.LOAN", 6901.68m);
                s.Add(s.Memo, "PROP.LOAN BAL", 285000.00m);
                return s;
            }
            // Slip 149 only loses its number and gets a set name; it then falls through and takes
            // generated amounts like any other slip.
            if (i == 149)
            {
                s.EmpNo = "";
                s.Name = "MRS. SAMPLE PERSON. A.";
            }

            // Basic stays between 66,700.00 and 186,700.99. For slip 1, 37 % 97 = 37 gives 46,250
            // and 53 % 100 = 53 gives 0.53, so basic is 112,950.53 and W.& 0.P. at 8% is 9,036.04.
            decimal basic = 66700m + (i * 37 % 97) * 1250m + (i * 53 % 100) / 100m;
            s.Add(s.Earn, "BASIC", basic);
            s.Add(s.Earn, "COLA", 7800.00m);
            if (i % 5 == 0) s.Add(s.Post, "OVER TIME", 4500.00m + i * 13.75m);
            if (i % 11 == 0) s.Add(s.Post, "HOLIDAY PAY", 2750.00m);
            s.Add(s.Ded, "W.& 0.P.", Math.Round(basic * 0.08m, 2, MidpointRounding.AwayFromZero));
            s.Add(s.Ded, "AGRAHARA", 600.00m);
            if (i % 3 == 0) s.Add(s.Ded, "UNION FEE", 150.00m);
            if (i % 7 == 0) s.Add(s.Ded, "FESTIVAL ADV.", 1000.00m);
            if (i % 4 == 0) s.Add(s.Ded, "BANK LOAN", 12500.00m);
            if (i % 6 == 0) s.Add(s.Ded, "DISTRESS LOAN", 5000.00m);
            if (i % 13 == 0)
            {
                s.Add(s.Ded, "PROP.LOAN", 8750.00m);
                s.Add(s.Memo, "PROP.LOAN BAL", 400000.00m - i * 1000m);
            }
            // APIT is added last because it reads Gross, which must already include the
            // post-subtotal lines. For slip 5, basic 176,700.65 plus COLA 7,800 plus overtime
            // 4,568.75 gives 189,069.40, and 18% of the 39,069.40 above 150,000 rounds to
            // 7,032.49.
            if (s.Gross > 150000m) s.Add(s.Ded, "APIT", Math.Round((s.Gross - 150000m) * 0.18m, 2, MidpointRounding.AwayFromZero));
            return s;
        }

        /// <summary>Slip 161: gross and deductions are what is left of the report totals.</summary>
        private static Slip LastSlip(decimal gross, decimal deductions)
        {
            Slip s = NewSlip(161, "5206");
            // Basic is chosen so that basic plus COLA equals the remaining gross exactly, with no
            // post-subtotal lines; BANK LOAN then takes whatever deductions remain after W.& 0.P.
            // and AGRAHARA.
            s.Add(s.Earn, "BASIC", gross - 7800.00m);
            s.Add(s.Earn, "COLA", 7800.00m);
            decimal wop = Math.Round((gross - 7800.00m) * 0.08m, 2, MidpointRounding.AwayFromZero);
            s.Add(s.Ded, "W.& 0.P.", wop);
            s.Add(s.Ded, "AGRAHARA", 600.00m);
            s.Add(s.Ded, "BANK LOAN", deductions - wop - 600.00m);
            // The check runs after the lines are built but throws before the slip is returned. It
            // rejects a remainder above 150,000, where generated slips would carry an APIT line,
            // and it rejects a bank loan that would be zero or negative.
            if (gross > 150000m || deductions - wop - 600.00m <= 0m) throw new InvalidOperationException("October report figures no longer fit slip 161");
            return s;
        }

        private static void Write(List<string> o, Slip s)
        {
            // Border and rule are both 38 characters, matching Box output of 36 padded characters
            // between two bars.
            const string border = "*------------------------------------*", rule = "|------------------------------------|";
            o.Add(border);
            o.Add(Box("  DISTRICT GENERAL HOSPITAL-ELNETRO"));
            o.Add(Box("PAY REPORT FOR MON :   OCTOBER 2026"));
            o.Add(Box(" Emp No.  :   " + s.EmpNo));
            o.Add(Box(" " + s.Name));
            o.Add(Box(" " + s.Designation.PadRight(16) + " Site/Sec:   " + s.Site));
            o.Add(rule);
            o.Add(Box(" E A R N I N G S"));
            foreach (KeyValuePair<string, decimal> kv in s.Earn) o.Add(Item(kv.Key, kv.Value));
            // Every amount column ends at the 32nd character inside the box. Item uses 20
            // characters of label and 12 of amount, and these fixed labels of 18 and 19 characters
            // use 14 and 13.
            o.Add(Box("SUB TOTAL        :" + Money(s.SubTotal).PadLeft(14)));
            foreach (KeyValuePair<string, decimal> kv in s.Post) o.Add(Item(kv.Key, kv.Value));
            o.Add(rule);
            o.Add(Box(" GROSS PAY        :" + Money(s.Gross).PadLeft(13)));
            o.Add(rule);
            o.Add(Box(" D E D U C T I O N S"));
            foreach (KeyValuePair<string, decimal> kv in s.Ded) o.Add(Item(kv.Key, kv.Value));
            o.Add(Item("TOT.DEDUCTION", s.TotDed));
            // Memo lines follow the total and are not part of TotDed.
            foreach (KeyValuePair<string, decimal> kv in s.Memo) o.Add(Item(kv.Key, kv.Value));
            o.Add(rule);
            o.Add(Box(" N E T  P A Y     :" + Money(s.Gross - s.TotDed).PadLeft(13)));
            // The paid amount uses plain two-decimal format without group separators, unlike the
            // Money columns above.
            o.Add(Box(" B/F:0.00 PAID: " + (s.Gross - s.TotDed).ToString("0.00", CultureInfo.InvariantCulture) + " C/R:0.00"));
            o.Add(border);
        }

        private static string Item(string label, decimal amount)
        {
            return Box("   " + label.PadRight(16) + ":" + Money(amount).PadLeft(12));
        }

        private static string Box(string text)
        {
            // PadRight pads but never shortens, so text longer than 36 characters makes that line
            // wider than the border.
            return "|" + text.PadRight(36) + "|";
        }

        private static string Money(decimal v)
        {
            // Invariant culture gives comma group separators and a dot decimal on any machine;
            // 112950.53 becomes 112,950.53.
            return v.ToString("#,##0.00", CultureInfo.InvariantCulture);
        }

        private static decimal Sum(List<KeyValuePair<string, decimal>> items)
        {
            decimal sum = 0m;
            // An empty list sums to zero, so a slip with no Post or Memo lines prints none and its
            // gross equals its sub total.
            foreach (KeyValuePair<string, decimal> kv in items) sum += kv.Value;
            return sum;
        }
    }
}
