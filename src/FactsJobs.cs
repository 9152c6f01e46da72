/*
 * Keeps each job's list of lines as a JSON file in a folder under U.AppData, and rebuilds such a
 * list from a workbook's "Enter in FACTS" sheet. FromWorkbook unzips the workbook with MiniZip and
 * reads the sheet's cells with regular expressions. It hands the rows to Save, which carries over
 * ticks from any earlier file for that job by code and group. The result is then found again
 * through All, which reads each file with Load, so it carries the path that SetEntered rewrites
 * whole on every tick. Save and SetEntered write the same JSON shape that Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    // Each job's line list - their checkboxes and their edits to Group,
    // FACTS code, Qty and Check - kept on this computer.
    internal static class FactsJobs
    {
        /// <summary>
        /// Built again on each use; Save creates the folder, and All returns an empty list while it
        /// does not exist.
        /// </summary>
        static string Folder { get { return Path.Combine(U.AppData, "facts"); } }

        // the list as it now is - ticked boxes and the user's edits kept; false when it could
        // not be written
        public static bool Save(string job, string outDir, List<string[]> rows)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // One file per job name, so saving a job again replaces its list; two job names
                // that give the same U.SafeName result share one file.
                var f = Path.Combine(Folder, U.SafeName(job) + ".json");
                // Ticks from the earlier file are matched by Line.Key, code then group, e.g.
                // "A12|Roof"; a new row with the same code and group starts ticked, while a
                // changed code or group starts clear. If Load fails on the old file, prev is null
                // and every row starts clear.
                var prev = File.Exists(f) ? Load(f) : null;
                var ticked = prev == null ? new HashSet<string>()
                    : new HashSet<string>(prev.Lines.Where(l => l.Entered).Select(l => l.Key));
                var d = new Dictionary<string, object>();
                // outDir may be null; it is stored as an empty string.
                d["job"] = job; d["out"] = outDir ?? "";
                // Minute precision in the invariant culture, the same format Load parses back.
                d["saved"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                // Each row is Group, Tags, code, Qty, Why, Check by position. A row needs at least
                // three entries: a shorter one throws, which lands in the catch and returns false.
                // Missing Qty, Why or Check become empty.
                d["lines"] = rows.Select(r => (object)new Dictionary<string, object>
                {
                    { "code", r[2] }, { "qty", r.Length > 3 ? r[3] : "" },
                    { "group", r[0] }, { "tags", r[1] },
                    { "why", r.Length > 4 ? r[4] : "" }, { "check", r.Length > 5 ? r[5] : "" },
                    { "entered", ticked.Contains(r[2] + "|" + r[0]) }
                }).ToArray();
                U.WriteUtf8(f, U.Json.Serialize(d));
                return true;
            }
            catch (Exception ex) { U.Note("FACTS lines", ex); return false; }
        }

        /// <summary>
        /// Returns null when the file cannot be read or parsed, or its top level is not a JSON
        /// object; missing keys read as empty strings, and list entries that are not objects are
        /// skipped.
        /// </summary>
        public static Saved Load(string path)
        {
            try
            {
                var d = U.Json.Deserialize<object>(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
                if (d == null) return null;
                var s = new Saved();
                s.Job = Convert.ToString(d.ContainsKey("job") ? d["job"] : "", CultureInfo.InvariantCulture);
                s.Path = path;
                s.Out = Convert.ToString(d.ContainsKey("out") ? d["out"] : "", CultureInfo.InvariantCulture);
                // A missing or malformed saved stamp falls back to the file's last write time, so
                // All can still order the list.
                DateTime w; s.When = d.ContainsKey("saved") && DateTime.TryParseExact(Convert.ToString(d["saved"], CultureInfo.InvariantCulture),
                    "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out w) ? w : File.GetLastWriteTime(path);
                var ls = d.ContainsKey("lines") ? d["lines"] as System.Collections.IEnumerable : null;
                if (ls != null) foreach (var o in ls)
                {
                    var x = o as IDictionary<string, object>;
                    if (x == null) continue;
                    Func<string, string> g = k => x.ContainsKey(k) ? Convert.ToString(x[k], CultureInfo.InvariantCulture) ?? "" : "";
                    // Entered counts as ticked only when its text form is True or true, which is
                    // what a stored boolean converts to; anything else reads as clear.
                    s.Lines.Add(new Line { Code = g("code"), Qty = g("qty"), Group = g("group"), Tags = g("tags"),
                        Why = g("why"), Check = g("check"), Entered = g("entered") == "True" || g("entered") == "true" });
                }
                return s;
            }
            catch (Exception ex) { U.Note("FACTS lines", ex); return null; }
        }

        // the 25 most recently saved jobs that have lines, newest first
        public static List<Saved> All()
        {
            var r = new List<Saved>();
            // Any failure while listing the folder is swallowed, and the files read so far are
            // still returned.
            try
            {
                if (!Directory.Exists(Folder)) return r;
                foreach (var f in Directory.GetFiles(Folder, "*.json"))
                {
                    // Files Load cannot read, and lists with no lines, are left out.
                    var s = Load(f);
                    if (s != null && s.Lines.Count > 0) r.Add(s);
                }
            }
            catch { }
            // Sorting comes after reading every file, so the 25 kept are the newest by saved time,
            // not the first found.
            return r.OrderByDescending(s => s.When).Take(25).ToList();
        }

        // takes ONLY a workbook this program made - it must have our sheet and our column
        // names, or it is somebody else's file and is left alone.
        public static Saved FromWorkbook(string path, out string why)
        {
            // why stays null on success; each early return sets it to a message for the user, and
            // the catch uses the exception's message.
            why = null;
            try
            {
                var zip = MiniZip.Read(File.ReadAllBytes(path));
                // Looks up an entry by name and reads it as UTF-8 text; a missing entry gives
                // null, and MiniZip matches names without regard to case.
                Func<string, string> part = n => { byte[] b; return zip.TryGetValue(n, out b) ? Encoding.UTF8.GetString(b) : null; };
                var book = part("xl/workbook.xml");
                var rels = part("xl/_rels/workbook.xml.rels");
                if (book == null || rels == null) { why = "this file is not an Excel workbook"; return null; }
                // The sheet's r:id is found only when the name attribute comes before r:id inside
                // the sheet element, and the name must be exactly "Enter in FACTS".
                var sheet = Regex.Match(book, "<sheet\\b[^>]*name=\"Enter in FACTS\"[^>]*r:id=\"([^\"]+)\"");
                if (!sheet.Success) { why = "this workbook has no \"Enter in FACTS\" sheet (it comes from AI Search 1.33 or newer)"; return null; }
                var id = Regex.Escape(sheet.Groups[1].Value);
                // Attribute order within a Relationship varies, so both Id-before-Target and
                // Target-before-Id are tried.
                var rel = Regex.Match(rels, "<Relationship\\b[^>]*Id=\"" + id + "\"[^>]*Target=\"([^\"]+)\"");
                if (!rel.Success) rel = Regex.Match(rels, "<Relationship\\b[^>]*Target=\"([^\"]+)\"[^>]*Id=\"" + id + "\"");
                // Targets are relative to the xl folder, so "worksheets/sheet3.xml" becomes
                // "xl/worksheets/sheet3.xml", and "/xl/worksheets/sheet3.xml" loses its slash and
                // is kept. With no relationship found the target is "xl/", which has no entry, so
                // the next check reports the sheet as unreadable.
                var target = rel.Success ? rel.Groups[1].Value.TrimStart('/') : "";
                if (!target.StartsWith("xl/", StringComparison.Ordinal)) target = "xl/" + target;
                var xml = part(target);
                if (xml == null) { why = "the Enter in FACTS sheet could not be read"; return null; }

                // text runs of a shared or inline string, joined and unescaped
                Func<string, string> text = t => WebUtility.HtmlDecode(string.Concat(
                    Regex.Matches(t, "<t[^>]*>(.*?)</t>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value)));
                // Shared strings keep their file order, because cells of type s refer to them by
                // zero-based index.
                var shared = new List<string>();
                var ss = part("xl/sharedStrings.xml");
                if (ss != null)
                    foreach (Match si in Regex.Matches(ss, "<si>(.*?)</si>", RegexOptions.Singleline))
                        shared.Add(text(si.Groups[1].Value));

                var rows = new List<Dictionary<int, string>>();
                foreach (Match row in Regex.Matches(xml, "<row\\b[^>]*>(.*?)</row>", RegexOptions.Singleline))
                {
                    var cells = new Dictionary<int, string>();
                    // Matches both an empty self-closing cell and one with content; group 1 holds
                    // the attributes and group 2 the body.
                    foreach (Match cm in Regex.Matches(row.Groups[1].Value, "<c\\b([^>]*?)(?:/>|>(.*?)</c>)", RegexOptions.Singleline))
                    {
                        var refm = Regex.Match(cm.Groups[1].Value, "r=\"([A-Z]+)\\d+\"");
                        if (!refm.Success) continue;
                        // Column letters are read as base 26 with A as 1, then made zero-based: C
                        // gives 3 - 1 = 2, AB gives 1*26+2 - 1 = 27. Cells without an r reference
                        // are skipped.
                        int ci = refm.Groups[1].Value.Aggregate(0, (a, ch) => a * 26 + (ch - 'A' + 1)) - 1;
                        var type = Regex.Match(cm.Groups[1].Value, "t=\"(\\w+)\"").Groups[1].Value;
                        var body = cm.Groups[2].Value;
                        string val;
                        // Inline strings carry their text in t runs. Other cells take their v
                        // value, and a shared-string cell with an index in range is replaced by
                        // that string, while an out-of-range index keeps the number text.
                        if (type == "inlineStr") val = text(body);
                        else
                        {
                            var vm = Regex.Match(body, "<v>(.*?)</v>", RegexOptions.Singleline);
                            val = vm.Success ? WebUtility.HtmlDecode(vm.Groups[1].Value) : "";
                            int ix;
                            if (type == "s" && int.TryParse(val, out ix) && ix >= 0 && ix < shared.Count) val = shared[ix];
                        }
                        // A later cell with the same column overwrites an earlier one in the row.
                        cells[ci] = (val ?? "").Trim();
                    }
                    rows.Add(cells);
                }

                // The header is the first row holding a cell exactly "FACTS code"; rows above it,
                // such as the title, are never read as lines.
                int hr = rows.FindIndex(r => r.Values.Contains("FACTS code"));
                if (hr < 0) { why = "the Enter in FACTS sheet has no FACTS code column"; return null; }
                // A missing heading gives column -1, for which cell returns "", so only the FACTS
                // code column is required.
                Func<string, int> colOf = name => rows[hr].Where(kv => kv.Value == name).Select(kv => kv.Key).DefaultIfEmpty(-1).First();
                int code = colOf("FACTS code"), qty = colOf("Qty"), grp = colOf("Group"), tags = colOf("Tags"),
                    check = colOf("Check before pricing"), fit = colOf("Why it fits (source)"), done = colOf("Entered");
                Func<Dictionary<int, string>, int, string> cell = (r, c) => { string s; return c >= 0 && r.TryGetValue(c, out s) ? s : ""; };

                var lines = new List<string[]>();
                var ticked = new List<bool>();
                foreach (var line in rows.Skip(hr + 1))
                {
                    var fc = cell(line, code);
                    // Rows with no FACTS code, such as blank spacer rows, are dropped, and ticked
                    // grows only alongside lines so the two stay index-aligned.
                    if (fc.Length == 0) continue;
                    // Same positions Save reads: Group, Tags, code, Qty, Why, Check.
                    lines.Add(new[] { cell(line, grp), cell(line, tags), fc, cell(line, qty), cell(line, fit), cell(line, check) });
                    // Any text at all in the Entered column, such as "x" or "yes", counts as
                    // ticked.
                    ticked.Add(cell(line, done).Length > 0);
                }
                if (lines.Count == 0) { why = "the Enter in FACTS sheet has no lines"; return null; }

                // The job name is the text of cell A1 before ": Enter in FACTS", e.g. "Unit 4:
                // Enter in FACTS" gives "Unit 4". When the phrase is absent or starts the cell,
                // the file name is used with a trailing " - Questions and Selections" removed in
                // any case, e.g. "Unit 4 - Questions and Selections.xlsx" gives "Unit 4".
                var title = rows.Count > 0 ? cell(rows[0], 0) : "";
                int at = title.IndexOf(": Enter in FACTS", StringComparison.Ordinal);
                var job = at > 0 ? title.Substring(0, at)
                    : Regex.Replace(Path.GetFileNameWithoutExtension(path), "\\s*-\\s*Questions and Selections$", "", RegexOptions.IgnoreCase);
                // The workbook's own folder is stored as the list's output folder.
                bool written = Save(job, Path.GetDirectoryName(path), lines);
                // The list is read back through All so the result carries its file path; a job not
                // among the newest 25 is not found here, and an older saved list is not this one.
                var saved = All().FirstOrDefault(x => x.Job == job);
                if (!written || saved == null) { why = "the list could not be saved on this computer"; return null; }
                // Save keeps the order of lines, so index n here is the same line as ticked[n].
                // Boxes ticked in the workbook are added to ticks carried over from the earlier
                // list and clear none of them, and each one rewrites the file through SetEntered.
                for (int n = 0; n < saved.Lines.Count && n < ticked.Count; n++)
                    if (ticked[n] && !saved.Lines[n].Entered) SetEntered(saved, saved.Lines[n], true);
                return saved;
            }
            catch (Exception ex) { why = ex.Message; return null; }
        }

        // ticks or clears one line and writes the list back, keeping its saved time
        public static void SetEntered(Saved s, Line line, bool entered)
        {
            // The line changes in memory first, so the caller's list shows the new state even when
            // writing fails.
            line.Entered = entered;
            try
            {
                var d = new Dictionary<string, object>();
                d["job"] = s.Job; d["out"] = s.Out ?? "";
                // Reusing the list's own When rather than the current time means a tick does not
                // move the job up in All's newest-first order.
                d["saved"] = s.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                // All lines are written, in the same shape Save uses, so one tick rewrites the
                // whole file at s.Path.
                d["lines"] = s.Lines.Select(l => (object)new Dictionary<string, object>
                {
                    { "code", l.Code }, { "qty", l.Qty },
                    { "group", l.Group }, { "tags", l.Tags },
                    { "why", l.Why }, { "check", l.Check },
                    { "entered", l.Entered }
                }).ToArray();
                U.WriteUtf8(s.Path, U.Json.Serialize(d));
            }
            catch (Exception ex) { U.Note("FACTS lines", ex); }
        }

        /// <summary>
        /// Key joins code and group with |, the same text Save builds from a row to carry ticks
        /// over.
        /// </summary>
        public sealed class Line { public string Code, Qty, Group, Tags, Check, Why; public bool Entered; public string Key { get { return Code + "|" + Group; } } }
        /// <summary>
        /// Path is the JSON file the list was loaded from and where SetEntered writes; Out is the
        /// folder given to Save.
        /// </summary>
        public sealed class Saved { public string Job, Path, Out; public DateTime When; public List<Line> Lines = new List<Line>(); }
    }
}
