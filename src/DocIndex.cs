/*
 * Extracts the text of every PDF under an input folder into one numbered text file per PDF and
 * builds an inventory summary of them. Build takes the PDFs in the order Pdfs gives and reads each
 * one page by page. On each page it collects the sheet label, its discipline, architectural cue
 * hits, schedule titles, spec section numbers and tags found at the start of lines, and it writes
 * page-prefixed lines to the PDF's text file. After each PDF it condenses what it collected into
 * inventory lines with Clip, Ranges and SectionRanges. A PDF that fails to read is noted in the
 * inventory and skipped, while cancellation stops the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    // Builds _work\text\PDFn.txt: extracted text of every input PDF with "p<page>| " at
    // each line start, plus inventory.txt.
    internal static class DocIndex
    {
        /// <summary>
        /// Searches recursively and sorts by ordinal case-insensitive path, so a given set of files
        /// always gets the same PDFn numbering.
        /// </summary>
        public static List<string> Pdfs(string inputs)
        {
            return Directory.GetFiles(inputs, "*.pdf", SearchOption.AllDirectories)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string Discipline(string sheet)
        {
            // The prefix is greedy up to three capitals, so "MH-101" gives "MH", but "AB1" gives
            // "AB", which falls to default and returns null rather than being read as "A". A null
            // or empty label matches nothing and returns null.
            Match m = Regex.Match(sheet ?? "", "^([A-Z]{1,3})");
            if (!m.Success) return null;
            switch (m.Groups[1].Value)
            {
                case "M": case "MH": case "MD": case "MP": case "H": case "HV":
                    return "Mechanical";
                case "A": case "AD": case "AS": case "AE": case "AF": case "ID": case "I":
                    return "Architectural";
                case "LS": case "LSA": case "G": case "GI": case "CS":
                    return "Life safety and general";
                case "P": case "PL": case "PD":
                    return "Plumbing";
                case "FP": case "F": case "FS": case "FA":
                    return "Fire protection and alarm";
                case "E": case "EL": case "ED": case "EP": case "EL1":
                    return "Electrical";
                case "S": case "SD":
                    return "Structural";
                case "C": case "CD": case "L":
                    return "Civil and site";
                case "K": case "Q": case "FD":
                    return "Food service";
                case "T": case "TC": case "TY":
                    return "Technology";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Captures up to five preceding tokens plus SCHEDULE or SCHEDULES. It is run on uppercased
        /// page text, so "Air Device Schedule" is captured as "AIR DEVICE SCHEDULE".
        /// </summary>
        static readonly Regex SchedRx = new Regex(
            @"\b((?:[A-Z0-9][A-Z0-9/&().,-]*\s){0,5}SCHEDULES?)\b",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a tag only at the start of a line and only when whitespace or the end of the
        /// line follows it. For example, "AHU-1 SUPPLY" gives type "AHU" and tag "AHU-1", and
        /// "VAV-2-3" is also accepted.
        /// </summary>
        static readonly Regex TagRx = new Regex(@"^([A-Z]{1,5})-[A-Z0-9]{1,5}(?:-[A-Z0-9]{1,5})?(?=\s|$)",
            RegexOptions.Compiled);
        /// <summary>
        /// Accepts "SECTION 23 05 93" or "SECTION 230593". The optional decimal group is matched
        /// but never used when the key is built.
        /// </summary>
        static readonly Regex SecRx = new Regex(@"SECTION\s+(\d{2})\s?(\d{2})\s?(\d{2})(?:\.(\d{1,2}))?\b",
            RegexOptions.Compiled);

        // Architectural and life safety work carried on sheets a mechanical review must read:
        // louvers, fire and smoke dampers, undercuts, ceiling types, roof penthouses.
        static readonly string[][] ArchCues = new string[][]
        {
            new[] { "LOUVER", "louvers" },
            new[] { "REFLECTED CEILING|\\bRCP\\b|CEILING PLAN", "ceiling plan (ceiling types, heights, air devices)" },
            new[] { "LIFE SAFETY|FIRE[- ]RATED|RATED (?:WALL|PARTITION|ASSEMBLY)|SMOKE (?:BARRIER|PARTITION)|FIRE (?:BARRIER|PARTITION|WALL)|\\d[- ]HOUR", "rated walls and barriers (fire and smoke dampers)" },
            new[] { "ROOF PLAN", "roof plan (curbs, roof equipment, penthouses)" },
            new[] { "DOOR SCHEDULE|UNDERCUT|DOOR LOUVER", "doors (undercuts, door louvers, transfer air)" },
            new[] { "WALL TYPES|PARTITION TYPES", "wall types (ratings, sound walls)" },
            new[] { "FINISH SCHEDULE|COLOR SCHEDULE|FINISH LEGEND", "finishes and colors (grilles, louvers, exposed duct)" },
            new[] { "CODE (?:SUMMARY|ANALYSIS|DATA)|WIND (?:SPEED|LOAD|DESIGN)|RISK CATEGORY|EXPOSURE CATEGORY", "code and wind data (hurricane ratings)" },
            new[] { "FOOD SERVICE|KITCHEN EQUIPMENT|EXHAUST HOOD|HOOD SCHEDULE", "kitchen equipment and hoods" },
        };

        /// <summary>
        /// Returns the inventory text and also writes it to inventory.txt in textDir. The value of
        /// inputs must be the prefix of every returned path, because the relative name is cut off
        /// by its length.
        /// </summary>
        public static string Build(string inputs, string textDir, Action<string> progress, Func<bool> cancelled)
        {
            Directory.CreateDirectory(textDir);
            List<string> pdfs = Pdfs(inputs);
            var inventory = new StringBuilder();
            // The PDF number shown everywhere is d + 1, so numbering follows the sorted order from
            // Pdfs.
            for (int d = 0; d < pdfs.Count; d++)
            {
                if (cancelled()) throw new OperationCanceledException();
                string rel = pdfs[d].Substring(inputs.Length).TrimStart('\\', '/');
                progress("Reading PDF " + (d + 1) + " of " + pdfs.Count + ": " + rel);
                var sheets = new List<string>();
                var schedules = new List<string>();
                // Holds pages with fewer than 40 non-whitespace characters, which are reported as
                // likely scanned pages.
                var little = new List<int>();
                var byDiscipline = new Dictionary<string, List<string>>();
                // Architectural and life safety pages whose text names mechanical scope:
                // louvers, fire/smoke dampers, undercuts, partition locations, roof penthouses.
                var archRelevant = new List<string>();
                var sections = new List<KeyValuePair<string, int>>(); // ordered: section number + page
                // Entries here and in tagPages are created together, so the lookup by type when
                // ranking tags always finds an entry.
                var counts = new Dictionary<string, HashSet<string>>();  // tag type -> distinct line-start tags
                var tagPages = new Dictionary<string, SortedSet<int>>();
                int pages = 0;
                // Any failure other than cancellation abandons only this PDF, and the lists
                // gathered for it are discarded.
                try
                {
                    using (var doc = new Pdfium.Doc(pdfs[d]))
                    {
                        // The file is overwritten rather than appended, and it is written as UTF-8
                        // without a byte order mark.
                        using (var w = new StreamWriter(Path.Combine(textDir, "PDF" + (d + 1) + ".txt"), false, new UTF8Encoding(false)))
                        {
                            pages = doc.Pages;
                            w.WriteLine("### PDF " + (d + 1) + ": " + rel + " (" + pages + " pages). Each line starts with its page number.");
                            for (int p = 0; p < pages; p++)
                            {
                                if (cancelled()) throw new OperationCanceledException();
                                string sheetLabel;
                                string t = doc.Text(p, out sheetLabel);
                                int page = p + 1;
                                // Digits and punctuation count toward this total as well as
                                // letters.
                                int letters = t.Count(ch => !char.IsWhiteSpace(ch));
                                if (letters < 40) little.Add(page);
                                if (sheetLabel != null) sheets.Add("p" + page + " " + sheetLabel);
                                string up = t.ToUpperInvariant();
                                string dis = Discipline(sheetLabel);
                                // Labels are added in page order, so the first and last labels
                                // listed under disciplines are the first and last sheets of that
                                // discipline.
                                if (dis != null) { List<string> dpl; if (!byDiscipline.TryGetValue(dis, out dpl)) { dpl = new List<string>(); byDiscipline[dis] = dpl; } dpl.Add(sheetLabel); }
                                // Architectural cues are only looked for on sheets outside the
                                // engineering disciplines.
                                if (dis != null && dis != "Mechanical" && dis != "Plumbing" &&
                                    dis != "Electrical" && dis != "Structural" && dis != "Civil and site" &&
                                    dis != "Technology" && archRelevant.Count < 60)
                                {
                                    // The cue patterns are uppercase and are tested against
                                    // uppercased text, which makes the check effectively
                                    // case-insensitive. Once 60 pages are listed, later pages are
                                    // not checked.
                                    var cues = ArchCues.Where(c => Regex.IsMatch(up, c[0])).Select(c => c[1]).ToList();
                                    if (cues.Count > 0)
                                        archRelevant.Add("p" + page + " " + sheetLabel + ": " + string.Join(", ", cues));
                                }
                                var scheds = new List<string>();
                                foreach (Match m in SchedRx.Matches(up))
                                {
                                    // Collapses runs of whitespace and then strips a leading sheet
                                    // number. For example, "M-601  EQUIPMENT SCHEDULE" becomes
                                    // "EQUIPMENT SCHEDULE", which is 18 characters long.
                                    string s = Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim();
                                    s = Regex.Replace(s, @"^[A-Z]{1,3}[-.]?\d{1,4}(?:\.\d{1,3})?\s+", "");
                                    // Keeps only titles of 10 to 60 characters that are not
                                    // already listed for this page. A bare "SCHEDULE" of 8
                                    // characters fails the length test.
                                    if (s.Length >= 10 && s.Length <= 60 && !scheds.Contains(s) &&
                                        !s.StartsWith("REVISION") && s != "SCHEDULES" && !s.Contains("PROGRESS SCHEDULE"))
                                    {
                                        scheds.Add(s);
                                        // Caps the list at six titles per page.
                                        if (scheds.Count >= 6) break;
                                    }
                                }
                                if (scheds.Count > 0)
                                    schedules.Add("p" + page + (sheetLabel != null ? " " + sheetLabel : "") + ": " + string.Join("; ", scheds));
                                // Only the first section heading on a page is recorded.
                                Match ms = SecRx.Match(up);
                                if (ms.Success)
                                    sections.Add(new KeyValuePair<string, int>(ms.Groups[1].Value + " " + ms.Groups[2].Value + " " + ms.Groups[3].Value, page));
                                w.WriteLine("=== page " + page + (sheetLabel != null ? " (sheet " + sheetLabel + ")" : "") + (letters < 40 ? " [little or no text: use view_page]" : "") + " ===");
                                var typedLines = new List<Match>();
                                // Normalizes CRLF and lone CR to LF, so splitting on '\n' yields
                                // clean lines.
                                foreach (string ln in t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                                {
                                    var tm = TagRx.Match(ln.TrimStart());
                                    if (tm.Success) typedLines.Add(tm);
                                }
                                // Tags are counted only when a page has at least four tag-like
                                // lines, which keeps scattered callouts out of the counts.
                                if (typedLines.Count >= 4)
                                    foreach (Match m in typedLines)
                                    {
                                        string type = m.Groups[1].Value;
                                        HashSet<string> hs;
                                        if (!counts.TryGetValue(type, out hs)) { hs = new HashSet<string>(); counts[type] = hs; tagPages[type] = new SortedSet<int>(); }
                                        // The set makes a tag repeated on several pages count
                                        // once, while every page it appears on is still added to
                                        // tagPages.
                                        hs.Add(m.Groups[0].Value.Trim());
                                        tagPages[type].Add(page);
                                    }
                                // Runs as a second pass over the same lines. Blank lines are
                                // dropped and trailing whitespace is trimmed, but leading
                                // indentation is kept.
                                foreach (string ln in t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                                {
                                    string trimmed = ln.TrimEnd();
                                    if (trimmed.Trim().Length == 0) continue;
                                    // Each line is written as, for example, "p12| AHU-1 SUPPLY".
                                    w.Write("p"); w.Write(page); w.Write("| "); w.WriteLine(trimmed);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Unreadable PDFs still take their number, so later PDFs keep the same PDFn
                    // file names.
                    inventory.AppendLine("PDF " + (d + 1) + " | " + rel + " | COULD NOT BE READ (" + ex.Message + "). Say so in the report.");
                    progress("! Could not read " + rel + ": " + ex.Message);
                    continue;
                }
                inventory.AppendLine("PDF " + (d + 1) + " | " + rel + " | " + pages + " pages | text: _work\\text\\PDF" + (d + 1) + ".txt");
                if (sheets.Count > 0) inventory.AppendLine("  sheets: " + Clip(string.Join(", ", sheets), 2500));
                if (byDiscipline.Count > 0)
                    inventory.AppendLine("  disciplines: " + string.Join("; ", byDiscipline.OrderBy(kv => kv.Key == "Mechanical" ? 0 : kv.Key == "Architectural" ? 1 : 2).ThenBy(kv => kv.Key).Select(kv => kv.Key + " " + kv.Value.Count + (kv.Value.Count == 1 ? " sheet (" : " sheets (") + kv.Value.First() + (kv.Value.Count > 1 ? " to " + kv.Value.Last() : "") + ")")));
                if (archRelevant.Count > 0) inventory.AppendLine("  architectural and life safety pages that hold HVAC scope (read them; see ARCHITECTURAL PLANS in the guide): " + Clip(string.Join(" | ", archRelevant), 2500));
                if (schedules.Count > 0) inventory.AppendLine("  schedules: " + Clip(string.Join(" | ", schedules), 2500));
                if (sections.Count > 0) inventory.AppendLine("  spec sections: " + Clip(SectionRanges(sections), 2500));
                // Keeps tag types with at least three distinct tags and reports the top 30 by
                // distinct count.
                var ranked = counts.Where(kv => kv.Value.Count >= 3).OrderByDescending(kv => kv.Value.Count).Take(30)
                    .Select(kv => kv.Key + " " + kv.Value.Count + " (p" + Ranges(tagPages[kv.Key].ToList()) + ")").ToList();
                if (ranked.Count > 0) inventory.AppendLine("  tags counted by AI Search (distinct tags starting a text line, mostly schedule rows; verify before relying): " + Clip(string.Join(", ", ranked), 2000));
                // Page numbers were added in ascending order, which Ranges needs in order to merge
                // them.
                if (little.Count > 0) inventory.AppendLine("  little or no text (scanned or graphic; use view_page): pages " + Ranges(little));
            }
            File.WriteAllText(Path.Combine(textDir, "inventory.txt"), inventory.ToString(), new UTF8Encoding(false));
            return inventory.ToString();
        }

        /// <summary>
        /// A clipped result is n characters plus " ...", so it can run four characters over n.
        /// </summary>
        static string Clip(string s, int n) { return s.Length <= n ? s : s.Substring(0, n) + " ..."; }

        /// <summary>
        /// Merges runs of adjacent entries that share a key. For example, (23 05 00,3), (23 05
        /// 00,4), (23 31 00,5) gives "23 05 00 p3-4, 23 31 00 p5". A key interrupted by another key
        /// appears twice.
        /// </summary>
        static string SectionRanges(List<KeyValuePair<string, int>> secs)
        {
            // Consecutive pages of one section are listed as one range.
            var parts = new List<string>(); int i = 0;
            while (i < secs.Count)
            {
                // Moves j forward to the last entry of the current run of matching keys, then
                // takes that entry's page as the end of the range.
                int j = i; while (j + 1 < secs.Count && secs[j + 1].Key == secs[i].Key) j++;
                parts.Add(secs[i].Key + " p" + secs[i].Value + (secs[j].Value != secs[i].Value ? "-" + secs[j].Value : ""));
                i = j + 1;
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Expects ascending input and collapses consecutive integers. For example, [1,2,3,7,9,10]
        /// gives "1-3,7,9-10", [2,2] gives "2,2", and an empty list gives "none".
        /// </summary>
        public static string Ranges(List<int> pages)
        {
            var parts = new List<string>();
            for (int i = 0; i < pages.Count; i++)
            {
                int s = pages[i];
                while (i + 1 < pages.Count && pages[i + 1] == pages[i] + 1) i++;
                parts.Add(s == pages[i] ? s.ToString() : s + "-" + pages[i]);
            }
            return parts.Count == 0 ? "none" : string.Join(",", parts);
        }
    }
}
