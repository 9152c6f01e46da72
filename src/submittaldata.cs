using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    // The shared schema of a submittal package:
    //
    //   info    - the cover fields, once per package
    //   items   - one map per product, keyed by its "number", each with its
    //             own description / manufacturer / model / quantity / notes
    //   rows    - the spec rows, shared by every item
    internal class SubmittalData
    {
        // the fields carried in each item map
        public static readonly string[] ItemFields = new string[] {
            "tags", "description", "manufacturer", "model", "quantity",
            "spec_section", "pages", "highlights", "notes" };

        // the cover fields shown once per package
        public static readonly string[] InfoFields = new string[] {
            "project", "location", "owner", "architect", "engineer",
            "submitted_to", "attention", "title", "spec_sections",
            "submittal_no", "revision", "description", "remarks",
            "prepared_by", "date", "office", "shop_drawings", "sw_job_no" };

        // Spec section numbers appear as "09 51 23", "09-51-23",
        // "09 51 23.00" and "095123", and they all denote ONE section:
        // suffix ".00"/".01" only means revision/addendum.  The key keeps
        // the three groups and drops the revision suffix.
        public static string SectionKey(string s)
        {
            var m = SecNo.Match(s ?? "");
            return m.Success ? m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value : "";
        }

        // the section number in canonical form: the three groups separated
        // by spaces, with its ".NN" revision suffix kept when printed
        public static string SectionNumber(string s)
        {
            var m = SecNo.Match(s ?? "");
            if (!m.Success) return "";
            // The suffix is read from the matched text after the third group, because the regex
            // does not capture it; "095123.01" gives "09 51 23.01", "09.51.23" no suffix.
            var suffix = Regex.Match(m.Value.Substring(m.Groups[3].Index + m.Groups[3].Length - m.Index), @"^\.(\d{2})$");
            return m.Groups[1].Value + " " + m.Groups[2].Value + " "
                + m.Groups[3].Value + (suffix.Success ? "." + suffix.Groups[1].Value : "");
        }

        /// <summary>
        /// The key comparison ignores case, so "Project" and "project" are one field.
        /// </summary>
        public Dictionary<string, string> Info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public SortedDictionary<int, Dictionary<string, string>> Items = new SortedDictionary<int, Dictionary<string, string>>();
        public List<string[]> Rows = new List<string[]>();

        // The section title - the text printed AFTER the number, without
        // leading dashes, colons or commas; empty when no number is found.
        public static string SectionTitle(string s)
        {
            // Only the first section number counts; "09 51 23 - Acoustical Ceilings" gives
            // "Acoustical Ceilings".
            var m = SecNo.Match(s ?? "");
            return m.Success
                ? Regex.Replace((s ?? "").Substring(m.Index + m.Length), @"^[\s\-–—:,]+", "").Trim()
                : "";
        }

        /// <summary>
        /// The value of a cover field, trimmed; a missing or null field gives "".
        /// </summary>
        public string I(string k)
        {
            string v;
            return Info.TryGetValue(k, out v) && v != null ? v.Trim() : "";
        }

        /// <summary>
        /// The same for an item map, which may itself be null.
        /// </summary>
        public static string F(Dictionary<string, string> it, string k)
        {
            string v;
            return it != null && it.TryGetValue(k, out v) && v != null ? v.Trim() : "";
        }

        static IEnumerable<object> List(object o)
        {
            var e = o as System.Collections.IEnumerable;
            if (e == null) yield break;
            // A string is enumerable, but it is a value and not a list, so it yields nothing.
            if (o is string) yield break;
            foreach (var x in e) yield return x;
        }

        public static SubmittalData Load(string path)
        {
            var d = new SubmittalData();
            if (!System.IO.File.Exists(path)) return d;
            // A file that is missing gives an empty package. Bad JSON throws, and so does a
            // top-level null, because raw is then null.
            var raw = U.Json.Deserialize<Dictionary<string, object>>(
                System.IO.File.ReadAllText(path, Encoding.UTF8));
            object o;
            if (raw.TryGetValue("info", out o) && o is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)o)
                    d.Info[kv.Key] = kv.Value == null ? "" : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
            if (raw.TryGetValue("items", out o))
                foreach (var e in List(o))
                {
                    var m = e as Dictionary<string, object>;
                    if (m == null) continue;
                    var dd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in m)
                        dd[kv.Key] = kv.Value == null ? "" : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
                    int n;
                    // An item is kept only when its "number" parses as an int. A repeated number
                    // replaces the earlier item, and Items keeps number order.
                    if (int.TryParse(F(dd, "number"), out n)) d.Items[n] = dd;
                }
            if (raw.TryGetValue("rows", out o))
                foreach (var er in List(o))
                    d.Rows.Add(List(er).Select(c => c == null ? "" : Convert.ToString(c, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            return d;
        }

        public void Save(string path)
        {
            var raw = new Dictionary<string, object> {
                { "info", Info.ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { "items", Items.Values.Select(it => it.ToDictionary(kv => kv.Key, kv => (object)kv.Value)).ToArray() },
                { "rows", Rows.Select(r => r.Cast<object>().ToArray()).ToArray() }
            };
            U.WriteUtf8(path, U.Json.Serialize(raw));
        }

        // "PDF 2 p1-4, 7; PDF 3 p2" -> (2,1)(2,2)(2,3)(2,4)(2,7)(3,2)
        //
        // Each statement must name its PDF first; "PDF n all" gives the
        // pair (n,0).  Numbers with no PDF, a range that runs backwards or
        // spans more than 400 pages, and a PDF with no page numbers are
        // named back in problem so the sheet can be corrected.
        public static List<int[]> Pages(string spec, out string problem)
        {
            problem = null;
            var list = new List<int[]>();
            // split ahead of each PDF so statements written one after
            // another without "; " stay apart
            foreach (var part in Regex.Split(spec ?? "", @"(?=PDF\s*\d)", RegexOptions.IgnoreCase))
            {
                var nm = Regex.Match(part, @"^PDF\s*(\d+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!nm.Success)
                {
                    // text without digits needs no PDF; numbers without one
                    // are reported
                    if (Regex.IsMatch(part, @"\d")) problem = "pages must name the PDF first, e.g. 'PDF 2 p1-4, 7; PDF 3 p2'";
                    continue;
                }
                // Groups[1] is only digits, but a number too large for int throws here.
                var num = int.Parse(nm.Groups[1].Value);
                var rest = nm.Groups[2].Value;
                if (Regex.IsMatch(rest, @"^\s*(all|whole|every)", RegexOptions.IgnoreCase))
                { list.Add(new int[] { num, 0 }); continue; }
                // Counts the pairs before this PDF, so that one adding nothing is reported below.
                var before = list.Count;
                // Ranges are tried before single numbers, so "1-4" becomes one range and not the
                // two pages 1 and 4. A stray digit in words such as "p2" is read as a page.
                foreach (Match r in Regex.Matches(rest, @"(\d+)\s*(?:-|–|to)\s*(\d+)|(\d+)"))
                {
                    if (r.Groups[3].Success) { list.Add(new int[] { num, int.Parse(r.Groups[3].Value) }); continue; }
                    var a = int.Parse(r.Groups[1].Value); var b = int.Parse(r.Groups[2].Value);
                    // A backwards or oversized range adds no pages, but the later parts are still
                    // read; problem keeps only the last message found.
                    if (b < a || b - a > 400) { problem = "page range " + a + "-" + b + " does not make sense"; continue; }
                    for (int k = a; k <= b; k++) list.Add(new int[] { num, k });
                }
                if (list.Count == before) problem = "PDF " + num + " is named without page numbers (write 'PDF " + num + " p1-3' or 'PDF " + num + " all')";
            }
            return list;
        }

        // apply the operator's request: each non-empty value in
        // sub/request.json replaces the matching info field
        public void ApplyRequest(string workDir)
        {
            var rp = System.IO.Path.Combine(workDir, "sub", "request.json");
            try
            {
                if (!System.IO.File.Exists(rp)) return;
                foreach (var kv in U.Json.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(rp, Encoding.UTF8)))
                {
                    // Values that are not text, such as numbers, are converted with the invariant
                    // culture; empty or blank values never clear a field.
                    var s = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    if (s.Trim().Length > 0) Info[kv.Key] = SubFont.Clean(s);
                }
            }
            catch (Exception x) { U.Note("submittal request", x); }
        }

        // maps a status word to "Complies", "Deviation", "Clarify" or
        // "N/A"; null when the word is not recognised
        public static string Status(string s)
        {
            var t = (s ?? "").Trim().ToLowerInvariant();
            // Exact matches guard short words: "c" gives Complies, but "cl" gives Clarify.
            if (t.StartsWith("compl") || t == "c" || t == "yes" || t == "ok" || t == "meets") return "Complies";
            // "does not" is checked here, before the later tests, although nothing later would
            // match it.
            if (t.StartsWith("dev") || t == "d" || t.StartsWith("exception") || t == "no" || t.StartsWith("does not")) return "Deviation";
            if (t.StartsWith("clar") || t == "cl" || t.StartsWith("verif") || t.StartsWith("confirm") || t.StartsWith("by others") || t.StartsWith("note")) return "Clarify";
            if (t.StartsWith("n/a") || t == "na" || t.StartsWith("not applicable")) return "N/A";
            return null;
        }

        /// <summary>
        /// Two digits on each side, with an optional space, dot or dash between groups; the digit
        /// lookarounds keep a longer number from matching in part. "09 51 23.01" matches whole, so
        /// the suffix is inside m.Value.
        /// </summary>
        static readonly Regex SecNo = new Regex(@"(?<![0-9])(\d{2})[ .-]?(\d{2})[ .-]?(\d{2})(?:\.\d{2})?(?![0-9])");
    }
}
