using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    /// <summary>What the team asks the GC, architect, engineer or manufacturers, and what the
    /// rep will type into the factories selection programs.</summary>
    internal static class TeamLists
    {
        public sealed class Kind
        {
            public string Key, Sheet, Title;
            public string[] Cols;
            public int Min;
            public double[] Widths;
        }

        public static readonly Kind[] Kinds = new[]
        {
            new Kind { Key = "factory", Sheet = "Factory questions",
                Title = "Questions for each factory (one email or call per maker)",
                Cols = new[] { "Manufacturer", "About (group, tags)", "Question", "Why it matters (source)" },
                Min = 3, Widths = new double[] { 22, 28, 70, 40 } },
            new Kind { Key = "rfi", Sheet = "RFIs", Title = "Questions for the GC, architect or engineer",
                Cols = new[] { "#", "To", "About (group, tags)", "Question", "Source", "Needed by" },
                Min = 3, Widths = new double[] { 5, 22, 26, 70, 30, 14 } },
            new Kind { Key = "selection", Sheet = "Selections",
                Title = "Selection sheet: what the rep types into the factory selection program",
                Cols = new[] { "Tag", "We supply (maker, model)", "Qty", "Airflow (CFM)", "Static (in. wg)",
                    "Voltage / phase", "Options and accessories", "Notes (source)" },
                Min = 2, Widths = new double[] { 12, 26, 6, 12, 11, 14, 46, 36 } },
            new Kind { Key = "facts", Sheet = "Enter in FACTS",
                Title = "Enter in FACTS: one line each, in this order. Put an X in Entered as you go.",
                Cols = new[] { "#", "Entered", "FACTS code", "Qty", "Group", "Tags", "Check before pricing",
                    "What it is (FACTS)", "Why it fits (source)", "Note for FACTS" },
                Min = 3, Widths = new double[] { 5, 9, 18, 7, 26, 18, 40, 40, 40, 60 } },
            new Kind { Key = "date", Sheet = "Key dates", Title = "Key dates (each one is also a calendar file in the Key Dates folder)",
                Cols = new[] { "Date", "Time", "What", "Source" },
                Min = 2, Widths = new double[] { 17, 9, 46, 46 } },
        };

        public static string BookName(string job) { return U.SafeName(job) + " - Questions and Selections.xlsx"; }
        public static string DatesFolder(string job) { return U.SafeName(job) + " - Key Dates"; }

        // ------------------------------------------------------------------ storage (lists.json)

        private static string FilePath(string work, string role) { return Path.Combine(work, role, "lists.json"); }

        // The columns a role sends in, without the "#" the working sheet numbers itself with.
        public static string[] InputCols(Kind k)
        {
            // Sends "To" first for RFIs, so Parse requires To, About and Question.
            if (k.Key == "rfi") return k.Cols.Skip(1).ToArray();      // "#", then: To, About, Question, Source, Needed by
            // Dates are typed "What" first, so the first Min cells required are What and Date.
            if (k.Key == "date") return new[] { "What", "Date (YYYY-MM-DD)", "Time (HH:MM, optional)", "Source" };
            if (k.Key == "facts") return new[] { "Group", "Tags", "FACTS code", "Qty", "Why it fits (source)", "Check before pricing" };
            return k.Cols;
        }

        public static Dictionary<string, List<string[]>> Load(string path)
        {
            var result = new Dictionary<string, List<string[]>>();
            try
            {
                if (!File.Exists(path)) return result;
                var obj = U.Json.Deserialize<object>(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
                if (obj == null) return result;
                foreach (var kv in obj)
                {
                    var rows = new List<string[]>();
                    var arr = kv.Value as System.Collections.IEnumerable;
                    if (arr != null)
                        foreach (var row in arr)
                        {
                            var cells = row as System.Collections.IEnumerable;
                            if (cells != null && !(row is string))
                                rows.Add(cells.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").ToArray());
                        }
                    result[kv.Key] = rows;
                }
            }
            catch { }
            return result;
        }

        /// <summary>Splits typed text back into rows; <c>why</c> names the first row that is
        /// missing a cell the reader cannot work without.</summary>
        public static List<string[]> Parse(Kind k, string text, out string why)
        {
            why = null;
            var cols = InputCols(k);
            var rows = new List<string[]>();
            int lineNo = 0;
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                lineNo++;
                if (raw.Trim().Length == 0) continue;
                var cells = raw.Split('|', '\t').Select(c => Regex.Replace(c, @"\s+", " ").Trim()).ToList();
                // Only the first kept row can be taken as a header, and only by its first cell; a
                // later line starting with "To" or "Tag" is kept as data.
                if (cells.Count > 0 && rows.Count == 0 && Regex.IsMatch(cells[0], @"^(Manufacturer|To|Tag|What|Group)$", RegexOptions.IgnoreCase))
                    continue;                                      // a pasted header row
                while (cells.Count < cols.Length) cells.Add("");
                if (cells.Count > cols.Length)
                    cells = cells.Take(cols.Length - 1).Concat(new[] { string.Join(" | ", cells.Skip(cols.Length - 1)) }).ToList();
                // The first Min input columns must be filled; cells beyond the row's own count
                // were padded with "" above, so a short row fails here rather than later.
                if (cells.Take(k.Min).Any(c => c.Length == 0))
                {
                    why = "row " + lineNo + " needs at least: " + string.Join(", ", cols.Take(k.Min));
                    return null;
                }
                if (k.Key == "facts")
                {
                    // The code must be one the tool knows, when it knows any.
                    cells[2] = cells[2].Trim().Trim('`', '"', '\'');
                    // When no FACTS codes are loaded, any code is accepted, and Book then leaves
                    // the title and note cells empty for it.
                    if (Facts.All.Count > 0 && Facts.Get(cells[2]) == null)
                    {
                        var near = Facts.Search(cells[2], null, 3);
                        why = "row " + lineNo + ": '" + cells[2] + "' is not a FACTS code (copy it exactly from facts_note_codes" +
                            (near.Count > 0 ? "; closest: " + string.Join(", ", near.Select(x => x.Id)) : "") + ")";
                        return null;
                    }
                }
                if (k.Key == "date")
                {
                    // The calendar file is made from these two, so they are checked here instead
                    // of after the book is built.
                    DateTime unused;
                    if (!DateTime.TryParseExact(cells[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out unused))
                    {
                        why = "row " + lineNo + ": the date must be YYYY-MM-DD (e.g. 2026-12-03), not '" + cells[1] + "'";
                        return null;
                    }
                    if (cells[2].Length > 0 && !Regex.IsMatch(cells[2], @"^([01]?\d|2[0-3]):[0-5]\d$"))
                    {
                        why = "row " + lineNo + ": the time must be HH:MM in 24-hour time (e.g. 14:00), or empty";
                        return null;
                    }
                }
                rows.Add(cells.ToArray());
            }
            // The row limit is checked after every line has passed, so a long paste reports a bad
            // row before it reports its length.
            if (rows.Count > 400) { why = "400 rows at most"; return null; }
            return rows;
        }

        public static void Save(string work, string role, string kind, List<string[]> rows)
        {
            string path = FilePath(work, role);
            var all = Load(path);
            // Load answers empty for a file it could not read; reading it again here lets that
            // error stop the save, instead of writing this one list over all the others.
            if (all.Count == 0 && File.Exists(path)) File.ReadAllText(path, Encoding.UTF8);
            all[kind] = rows;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            U.WriteUtf8(path, U.Json.Serialize(all.ToDictionary(kv => kv.Key, kv => (object)kv.Value.Select(r => (object)r).ToArray())));
        }

        // A person may put down what another already put down, or the same question twice: one
        // line per question, the first wording kept, selections identified by tag.
        private static string Key(string s) { return Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]+", ""); }

        /// <summary>Every role's lists in one place: factories by maker, selections A->Z by tag,
        /// key dates by date and time.</summary>
        public static Dictionary<string, List<string[]>> Merge(string work)
        {
            var all = Kinds.ToDictionary(k => k.Key, k => new List<string[]>());
            var seen = Kinds.ToDictionary(k => k.Key, k => new HashSet<string>());
            foreach (var role in new[] { "est", "eng", "inp", "bod" })
            {
                foreach (var kv in Load(FilePath(work, role)))
                    if (all.ContainsKey(kv.Key))
                        foreach (var r in kv.Value)
                        {
                            // The key per kind decides what counts as a duplicate: facts by group
                            // and exact code, selections by tag alone, dates by date plus what,
                            // factory questions by maker plus question, RFIs by question (the
                            // third input cell). Key drops everything but letters and digits, so
                            // "AHU-1" and "ahu 1" are the same tag.
                            var key = kv.Key == "facts" ? Key(r[0]) + "|" + (r.Length > 2 ? r[2] : "")                 // group and code
                                : kv.Key == "selection" ? Key(r[0])                              // a tag names the item
                                : kv.Key == "date" ? Key((r.Length > 1 ? r[1] + r[0] : r[0]))       // the date and what it is
                                : kv.Key == "factory" ? Key(r[0]) + "|" + Key(r.Length > 2 ? r[2] : "")
                                : Key(r.Length > 2 ? r[2] : r[0]);                               // same question said again: shown once
                            // Roles are read in a fixed order and the first row with a key wins,
                            // so the est wording is kept over eng, inp or bod.
                            if (seen[kv.Key].Add(key)) all[kv.Key].Add(r);
                        }
            }
            all["factory"] = all["factory"].OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            all["selection"] = all["selection"].OrderBy(r => r[0], StringComparer.OrdinalIgnoreCase).ToList();
            // Dates sort as text, which works because Parse only lets YYYY-MM-DD through; an empty
            // time sorts before any time on the same day. Times like "9:00" are allowed, so they
            // sort padded to "09:00".
            all["date"] = all["date"].OrderBy(r => r[1], StringComparer.Ordinal).ThenBy(r => r[2].PadLeft(5, '0'), StringComparer.Ordinal).ToList();
            return all;
        }

        /// <summary>Rewrites the job's combined sheet and, when there are key dates, writes each
        /// one out as a calendar file. Returns a short sentence for the status line ("" when
        /// there is nothing yet).</summary>
        // One save at a time across everyone reading the same share.
        public static string Write(string work, string outDir, string job)
        {
            string lockPath = Path.Combine(work, "lists.lock");
            FileStream gate = null;
            // Waits up to 40 tries of 250 ms, about 10 seconds, for the lock file. If it is still
            // held, the book is written without the lock rather than not at all.
            for (int i = 0; i < 40 && gate == null; i++)
            {
                try { gate = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { System.Threading.Thread.Sleep(250); }
            }
            try
            {
                return Book(outDir, job, Merge(work));
            }
            catch (Exception ex) { return " The questions and selections workbook could not be saved (" + ex.Message + ")."; }
            finally { if (gate != null) gate.Dispose(); }
        }

        public static string Book(string outDir, string job, Dictionary<string, List<string[]>> rowsByKind)
        {
            try
            {
                var rows = Kinds.ToDictionary(k => k.Key, k => rowsByKind.ContainsKey(k.Key) ? rowsByKind[k.Key] : new List<string[]>());
                // Returns "" with nothing written when every list is empty, so an empty job leaves
                // no workbook and does not clear the dates folder.
                if (rows.Values.Sum(v => v.Count) == 0) return "";
                Directory.CreateDirectory(outDir);
                var sheets = new List<Xlsx.Sheet>();
                foreach (var k in Kinds)
                {
                    var r = rows[k.Key];
                    if (r.Count == 0) continue;
                    List<string[]> body;
                    // RFI numbers come from position after merging, so they can shift when an
                    // earlier RFI is added or removed.
                    if (k.Key == "rfi")                               // numbered in the order they were added
                        body = r.Select((c, i) => new[] { (i + 1).ToString(CultureInfo.InvariantCulture) }.Concat(c).ToArray()).ToList();
                    else if (k.Key == "facts")                         // the FACTS line, in FACTS's own words,
                    {                                                  // then the team's checklist after it
                        // Input order is Group, Tags, code, Qty, Why, Check; this reorders it to
                        // the sheet's column order, with the number and an empty Entered cell
                        // first.
                        body = r.Select((c, i) =>
                        {
                            var code = Facts.Get(c[2]);
                            return new[] { (i + 1).ToString(CultureInfo.InvariantCulture), "",     // Entered: marked off as it goes in
                                c[2], c[3], c[0], c[1], c[5],
                                code == null ? "" : code.Title, c[4], code == null ? "" : U.Clip(code.Ready, 1200) };
                        }).ToList();
                    }
                    else if (k.Key == "date")                          // "2026-12-03" -> "Thu Dec 3, 2026"
                        body = r.Select(c => new[] { DateTime.ParseExact(c[1], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                            .ToString("ddd MMM d, yyyy", CultureInfo.InvariantCulture), c[2], c[0], c[3] }).ToList();
                    else body = r;
                    // Only the factory sheet is grouped, on column 0, the manufacturer, which
                    // Merge already sorted by.
                    sheets.Add(new Xlsx.Sheet { Name = k.Sheet, Title = job + ": " + k.Title, Cols = k.Cols, Widths = k.Widths, Rows = body, GroupBy = k.Key == "factory" ? 0 : -1 });
                }

                string suffix;
                string path = Path.Combine(outDir, BookName(job));
                try
                {
                    Xlsx.Write(path, sheets, "AI Search tool created by Jordan Pike, made for CyreVan & Company.");
                    suffix = " " + BookName(job) + " saved (" + string.Join(", ", sheets.Select(s => s.Rows.Count + " " + s.Name.ToLowerInvariant())) + ").";
                }
                catch (IOException)                                    // open in Excel: never interrupt a run
                {
                    suffix = " " + BookName(job) + " is open in Excel, so it was not updated; close it and run again.";
                }
                // FACTS rows are passed on even when the workbook could not be saved.
                if (rows["facts"].Count > 0)
                    FactsJobs.Save(job, outDir, rows["facts"]);
                var dates = rows["date"];
                string datesFolder = Path.Combine(outDir, DatesFolder(job));
                if (dates.Count > 0)
                {
                    Directory.CreateDirectory(datesFolder);
                    // Old calendar files are deleted before writing so removed or renamed dates
                    // disappear; a file that cannot be deleted is left behind. This only runs when
                    // there is at least one date, so clearing every date keeps the old files.
                    foreach (var old in Directory.GetFiles(datesFolder, "*.ics"))  // the folder stays in step with the sheet
                        try { File.Delete(old); } catch { }
                    foreach (var c in dates)
                    {
                        // The file name starts with the date so the folder lists in date order;
                        // the "what" part is clipped to 60 characters. Two dates with the same day
                        // and the same first 60 characters overwrite one another.
                        string file = U.SafeName(c[1] + " " + U.Clip(c[0], 60)) + ".ics";
                        File.WriteAllText(Path.Combine(datesFolder, file), Ics.Event(job, c[0], c[1], c[2], c[3]), new UTF8Encoding(false));
                    }
                    suffix += " " + dates.Count + " calendar file(s) in '" + DatesFolder(job) + "'.";
                }
                return suffix;
            }
            catch (Exception ex) { return " The questions and selections workbook could not be saved (" + ex.Message + ")."; }
        }
    }
}
