using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    /// <summary>
    /// Answers the questions ON the form's own pages, in place: each answer is set on the
    /// line or in the free space beside its printed label, and a box beside a label can be ticked.
    ///
    /// Questions are found by their own text, and the page's ruled lines say where the
    /// line printed beside the text ends. A label printed more than once takes its
    /// occurrences in reading order, unless '#n' or 'Anchor > Label' picks one.
    /// </summary>
    internal static class ProjectForm
    {
        private const int Ink = 0x0F2C6B;

        // Everything below works in top-left visual coordinates (see SubCanvas.ToVisual).

        private sealed class Glyph
        {
            public char Ch;
            public float X1, Y1, X2, Y2; // visual coords
        }

        private sealed class Sheet
        {
            public IntPtr Page;       // for FPDFPage_GenerateContent at the end
            public SubCanvas C;
            public int No;            // 1-based among the form pages
            public readonly List<Glyph> Chars = new List<Glyph>();
            public readonly List<float[]> Rules = new List<float[]>();   // x1,y,x2 (visual y)
            public readonly List<float[]> Squares = new List<float[]>(); // x1,y1,x2,y2
        }

        private sealed class Hit
        {
            public Sheet S;
            public float X1, X2, Base, Top;
            public int Start, End;   // glyph range of the printed match
        }

        public static List<string> Fill(IntPtr doc, List<int> pages, string fill,
                                        Dictionary<string, string> tokens,
                                        List<string> notes)
        {
            var problems = new List<string>();
            var sheets = new List<Sheet>();
            try
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    IntPtr p = PdfEdit.FPDF_LoadPage(doc, pages[i]);
                    if (p == IntPtr.Zero) { problems.Add("form page " + (i + 1) + " could not be opened"); continue; }
                    // a page whose annotations could be flattened is reloaded, so that they
                    // are read as part of the page
                    if (PdfEdit.FPDFPage_Flatten(p, 1) == 1)
                    {
                        PdfEdit.FPDF_ClosePage(p);
                        p = PdfEdit.FPDF_LoadPage(doc, pages[i]);
                    }
                    sheets.Add(Analyze(doc, p, i + 1));
                }
                if (sheets.Count == 0) return problems;

                // The form is treated as a scan only when every page has fewer than 40 non-space
                // characters. One page with real text is enough to look up labels.
                bool scan = sheets.All(s => s.Chars.Count(g => !char.IsWhiteSpace(g.Ch)) < 40);

                var taken = new Dictionary<string, int>(StringComparer.Ordinal);
                int lineNo = 0;
                // Line numbers count every line, blank ones included, so a problem message points
                // at the line as the user wrote it.
                foreach (string raw in (fill ?? "").Replace("\r", "").Split('\n'))
                {
                    lineNo++;
                    if (raw.Trim().Length == 0) continue;
                    int bar = raw.IndexOf('|');
                    if (bar < 0) { problems.Add("line " + lineNo + " has no '|': write 'Label as printed | answer'"); continue; }
                    string label = raw.Substring(0, bar).Trim();
                    string text = raw.Substring(bar + 1).Trim();
                    // Tokens are replaced in dictionary order. A token value that itself contains
                    // "{name}" can be expanded again by a later key.
                    foreach (var kv in tokens)
                        text = text.Replace("{" + kv.Key + "}", kv.Value);
                    if (text.Length == 0) continue;
                    // a box to be ticked: "@house | x" or "Sleeps 6 | y"
                    bool mark = Regex.IsMatch(text, @"^\[?\s*[xX✓✔☒]\s*\]?$");

                    // positional fallback for scans: "@2:12.5,31.0 | answer" is page 2
                    var at = Regex.Match(label, @"^@\s*(?:(\d+)\s*:)?\s*(\d+(?:\.\d+)?)\s*,\s*(\d+(?:\.\d+)?)$");
                    if (at.Success)
                    {
                        int pg = at.Groups[1].Success ? int.Parse(at.Groups[1].Value) : 1;
                        if (pg < 1 || pg > sheets.Count) { problems.Add("'" + label + "': the form has pages 1 to " + sheets.Count); continue; }
                        var sheet = sheets[pg - 1];
                        // Positions are percentages of the visual page size. For example,
                        // "@2:50,25" on a 600 × 800 page gives x = 300 and y = 200.
                        float x = sheet.C.W * float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture) / 100f;
                        float y = sheet.C.H * float.Parse(at.Groups[3].Value, CultureInfo.InvariantCulture) / 100f;
                        if (mark) DrawX(sheet.C, new[] { x - 4f, y - 4f, x + 4f, y + 4f });
                        else Write(sheet, new List<float[]> { new[]{ x, Math.Max(x + 40f, sheet.C.W - 36f), y } }, text, label, notes);
                        continue;
                    }
                    // The loop stops at the first label that is not a position, so a scan reports
                    // this once. Positional lines after it are not filled either.
                    if (scan) { problems.Add("the form pages are a scan with no text, so labels cannot be found: give positions instead, '@page:x,y | answer' (x and y in % of the page from its top-left corner, read on view_page)"); break; }

                    string anchor = null;
                    int want = 0;
                    int gt = label.LastIndexOf('>');
                    // The last '>' splits anchor from label, so the anchor may itself contain '>'.
                    if (gt > 0) { anchor = label.Substring(0, gt).Trim(); label = label.Substring(gt + 1).Trim(); }
                    var nth = Regex.Match(label, @"\s*#(\d+)$");
                    if (nth.Success) { want = int.Parse(nth.Groups[1].Value); label = label.Substring(0, nth.Index).Trim(); }

                    var hits = Find(sheets, label);
                    if (hits.Count == 0) { problems.Add("'" + label + "' is not printed on the form pages (use the label's exact words)"); continue; }

                    Hit target;
                    if (anchor != null)
                    {
                        var g = Find(sheets, anchor);
                        if (g.Count == 0) { problems.Add("'" + anchor + "' (before '>') is not printed on the form pages"); continue; }
                        // Only the anchor's first printed occurrence is used. The label chosen is
                        // the first occurrence after it in reading order.
                        target = hits.FirstOrDefault(h => Order(h, g[0]) > 0);  // first occurrence after the anchor
                        if (target == null) { problems.Add("no '" + label + "' after '" + anchor + "' on the form"); continue; }
                    }
                    else if (want > 0)
                    {
                        if (want > hits.Count) { problems.Add("'" + label + "' is printed " + hits.Count + " time(s), not " + want); continue; }
                        target = hits[want - 1];
                    }
                    else
                    {
                        string key = Norm(label);
                        // A missing key leaves skip at 0. Repeated plain labels then take
                        // occurrences 1, 2, 3 and so on, in reading order. Lines using '#n' or an
                        // anchor do not advance this count.
                        int skip; taken.TryGetValue(key, out skip);
                        if (skip >= hits.Count) { problems.Add("'" + label + "' is printed " + hits.Count + " time(s) and every one is already filled (use '#n' or 'Anchor > " + label + "')"); continue; }
                        target = hits[skip];
                        taken[key] = skip + 1;
                        if (hits.Count > 1) notes.Add("'" + label + "' is printed " + hits.Count + " times; this answer went on number " + (skip + 1) + " in reading order (form page " + target.S.No + ").");
                    }

                    if (mark) Tick(target, label, notes);
                    else Write(target.S, Regions(target), text, label, notes);
                }
            }
            finally
            {
                // Content is regenerated and each page closed even when filling throws, so
                // drawings made before the failure are kept in the page content.
                foreach (var s in sheets) { PdfEdit.FPDFPage_GenerateContent(s.Page); PdfEdit.FPDF_ClosePage(s.Page); }
            }
            return problems;
        }

        /// <summary>
        /// Case, spaces and underscores are dropped, and dash and quote variants are folded
        /// together. A label then matches however the PDF splits words or which typographic
        /// characters it uses.
        /// </summary>
        private static string Norm(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                char ch = char.ToLowerInvariant(c);
                if (char.IsWhiteSpace(ch) || ch == '_') continue;
                if (ch == 0x2013 || ch == 0x2014 || ch == 0x2010 || ch == 0x2011) ch = '-';
                else if (ch == 0x2018 || ch == 0x2019) ch = '\'';
                else if (ch == 0x201C || ch == 0x201D) ch = '"';
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static Sheet Analyze(IntPtr doc, IntPtr page, int no)
        {
            var s = new Sheet { Page = page, C = new SubCanvas(doc, page), No = no };

            IntPtr tp = PdfEdit.FPDFText_LoadPage(page);
            if (tp != IntPtr.Zero)
            {
                try
                {
                    int n = PdfEdit.FPDFText_CountChars(tp);
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)PdfEdit.FPDFText_GetUnicode(tp, i);
                        double l, r, b, t;
                        // Characters without a box, or with a zero-size box, are kept as spaces.
                        // Glyph indices then stay in line with the text page's indices and still
                        // act as word breaks.
                        if (PdfEdit.FPDFText_GetCharBox(tp, i, out l, out r, out b, out t) == 0 || (r - l == 0 && t - b == 0))
                        {
                            s.Chars.Add(new Glyph { Ch = ' ' });
                            continue;
                        }
                        var v = s.C.ToVisual(new[] { (float)l, (float)b, (float)r, (float)t });
                        s.Chars.Add(new Glyph { Ch = c, X1 = v[0], Y1 = v[1], X2 = v[2], Y2 = v[3] });
                        // empty boxes drawn as characters: ☐ □ ❑ and their symbol-font
                        // private-use forms
                        if (c == 0x2610 || c == 0x25A1 || c == 0x2751 || c == 0xF06F || c == 0xF071 || c == 0xF0A8)
                            s.Squares.Add(v);
                    }
                }
                finally { PdfEdit.FPDFText_ClosePage(tp); }
            }

            // underscore runs are rendered as text; join runs on the same line
            for (int i = 0; i < s.Chars.Count; i++)
            {
                if (s.Chars[i].Ch != '_') continue;
                int end = i;
                while (end + 1 < s.Chars.Count && s.Chars[end + 1].Ch == '_' && Math.Abs(s.Chars[end + 1].Y2 - s.Chars[i].Y2) < 2f) end++;
                if (s.Chars[end].X2 - s.Chars[i].X1 >= 12f)
                    s.Rules.Add(new[] { s.Chars[i].X1, s.Chars[i].Y2, s.Chars[end].X2 });
                i = end;
            }
            // ruled lines and boxes (walk page and its XObject forms)
            Walk(s, page, IntPtr.Zero, new PdfEdit.FsMatrix { a = 1, d = 1 }, 0);

            // A ruled line can come through twice (drawn more than once, or both as
            // underscores and as a path). Drop any ruled line that lies within a hair
            // of an earlier one.
            var rules = new List<float[]>();
            // Sorting by y and then x makes the first copy of a duplicated rule the one that is
            // kept.
            foreach (var r in s.Rules.OrderBy(r => r[1]).ThenBy(r => r[0]))
                if (!rules.Any(q => Math.Abs(q[1] - r[1]) < 1.2f && Math.Abs(q[0] - r[0]) < 2f && Math.Abs(q[2] - r[2]) < 2f))
                    rules.Add(r);
            s.Rules.Clear();
            s.Rules.AddRange(rules);
            return s;
        }

        private static void Walk(Sheet s, IntPtr page, IntPtr form, PdfEdit.FsMatrix m, int depth)
        {
            int n = form == IntPtr.Zero ? PdfEdit.FPDFPage_CountObjects(page) : PdfEdit.FPDFFormObj_CountObjects(form);
            // At most 20000 objects are examined per level, which bounds the time spent on very
            // dense pages.
            for (int i = 0; i < n && i < 20000; i++)
            {
                IntPtr obj = form == IntPtr.Zero ? PdfEdit.FPDFPage_GetObject(page, i) : PdfEdit.FPDFFormObj_GetObject(form, (uint)i);
                if (obj == IntPtr.Zero) continue;
                int type = PdfEdit.FPDFPageObj_GetType(obj);
                // Form XObjects are entered recursively up to four levels deep, so content nested
                // more deeply is not searched for rules or boxes. Each level's matrix is composed
                // with its parent's, so that bounds end up in page space.
                if (type == 5 && depth < 4)
                {
                    if (PdfEdit.FPDFPageObj_GetMatrix(obj, out var fm) != 0)
                        Walk(s, page, obj, Mul(fm, m), depth + 1);
                    continue;
                }
                if (type != 2) continue; // paths only - skip images, however large
                if (PdfEdit.FPDFPageObj_GetBounds(obj, out var a, out var b, out var c, out var d) == 0) continue;
                // All four corners go through the matrix because a rotated or skewed form can turn
                // the bounding box. The min and max of the four transformed points give the
                // axis-aligned box.
                var p1 = Apply(m, a, b); var p2 = Apply(m, c, d); var p3 = Apply(m, a, d); var p4 = Apply(m, c, b);
                var v = s.C.ToVisual(new[] { Math.Min(Math.Min(p1[0], p2[0]), Math.Min(p3[0], p4[0])),
                                             Math.Min(Math.Min(p1[1], p2[1]), Math.Min(p3[1], p4[1])),
                                             Math.Max(Math.Max(p1[0], p2[0]), Math.Max(p3[0], p4[0])),
                                             Math.Max(Math.Max(p1[1], p2[1]), Math.Max(p3[1], p4[1])) });
                float w = v[2] - v[0], h = v[3] - v[1];
                // A path at most 2.5 units tall and at least 12 wide counts as a ruled line and is
                // stored at its vertical middle. A near-square path from 4 to 15 units on a side,
                // within 2 of square, counts as a tick box.
                if (h <= 2.5f && w >= 12f) s.Rules.Add(new[] { v[0], (v[1] + v[3]) / 2f, v[2] });
                else if (w >= 4f && w <= 15f && Math.Abs(w - h) <= 2f) s.Squares.Add(v);
            }
        }

        /// <summary>
        /// Composes two affine matrices so that x is applied first and y second. This is the order
        /// needed for a child form's matrix followed by its parent's.
        /// </summary>
        private static PdfEdit.FsMatrix Mul(PdfEdit.FsMatrix x, PdfEdit.FsMatrix y)
        {
            return new PdfEdit.FsMatrix
            {
                a = x.a * y.a + x.b * y.c, b = x.a * y.b + x.b * y.d,
                c = x.c * y.a + x.d * y.c, d = x.c * y.b + x.d * y.d,
                e = x.e * y.a + x.f * y.c + y.e, f = x.e * y.b + x.f * y.d + y.f
            };
        }

        private static float[] Apply(PdfEdit.FsMatrix m, float x, float y)
        {
            return new[] { m.a * x + m.c * y + m.e, m.b * x + m.d * y + m.f };
        }

        /// <summary>Every printed occurrence of a label on the form's pages, in reading
        /// order.</summary>
        private static List<Hit> Find(List<Sheet> sheets, string label)
        {
            var hits = new List<Hit>();
            string key = Norm(label);
            if (key.Length < 2) return hits;

            foreach (var s in sheets)
            {
                var map = new List<int>();          // normalised char -> glyph index
                var flat = new StringBuilder();
                for (int i = 0; i < s.Chars.Count; i++)
                {
                    string c = Norm(s.Chars[i].Ch.ToString());
                    if (c.Length == 0) continue;    // newlines / spaces
                    flat.Append(c);
                    map.Add(i);
                }
                string text = flat.ToString();
                int pos = text.IndexOf(key, StringComparison.Ordinal);
                while (pos >= 0)
                {
                    // map turns positions in the normalised text back into glyph indices, so
                    // before and after are the glyphs on either side of the match in the page's
                    // own text, spaces included.
                    int before = map[pos] - 1, after = map[pos + key.Length - 1] + 1;
                    // A match counts only on word boundaries, and only where the label itself
                    // starts or ends with a letter or digit. This keeps "Town" from matching
                    // inside "Township".
                    bool wordStartOk = !(char.IsLetterOrDigit(key[0]) && before >= 0 && char.IsLetterOrDigit(s.Chars[before].Ch));
                    bool wordEndOk = !(char.IsLetterOrDigit(key[key.Length - 1]) && after < s.Chars.Count && char.IsLetterOrDigit(s.Chars[after].Ch));
                    if (wordStartOk && wordEndOk)
                    {
                        var glyphs = Enumerable.Range(pos, key.Length).Select(k => s.Chars[map[k]]).ToList();
                        var last = glyphs[glyphs.Count - 1];
                        // Only glyphs on the same line as the last glyph shape the hit. A label
                        // wrapped over two lines is placed after its final line.
                        var line = glyphs.Where(g => Math.Abs(g.Y2 - last.Y2) < 3f || (g.Y1 < last.Y2 && g.Y2 > last.Y1)).ToList();
                        // The baseline is taken from letters without descenders, so a "g" or "y"
                        // does not push the answer below the printed line. If the line has no such
                        // letters, every glyph on it is used.
                        var base0 = line.Where(g => char.IsLetterOrDigit(g.Ch) && "gjpqyQ".IndexOf(g.Ch) < 0).ToList();
                        hits.Add(new Hit
                        {
                            S = s,
                            X1 = glyphs[0].X1,
                            X2 = line.Max(g => g.X2),
                            Base = (base0.Count > 0 ? base0 : line).Max(g => g.Y2),
                            Top = line.Min(g => g.Y1),
                            Start = map[pos],
                            End = map[pos + key.Length - 1]
                        });
                    }
                    // The search restarts one character on, not after the match, so overlapping
                    // occurrences are found too.
                    pos = text.IndexOf(key, pos + 1, StringComparison.Ordinal);
                }
            }
            hits.Sort(Order);
            return hits;
        }

        private static int Order(Hit a, Hit b)
        {
            if (a.S.No != b.S.No) return a.S.No.CompareTo(b.S.No);
            // Baselines within 3 units of each other count as one line, and such hits are ordered
            // left to right. This copes with small jitter in glyph boxes.
            if (Math.Abs(a.Base - b.Base) > 3f) return a.Base.CompareTo(b.Base);
            return a.X1.CompareTo(b.X1);
        }

        private static bool Printed(Glyph g)
        {
            return !char.IsWhiteSpace(g.Ch) && g.Ch != '_' && g.X2 > g.X1;
        }

        /// <summary>Where an answer can be laid beside a label: on a rule on its line
        /// ("Telephone ___", "Town _____"), otherwise in the free space to its right, each
        /// up to the next printed text, followed by the ruled passage lines under it.</summary>
        private static List<float[]> Regions(Hit h)
        {
            var s = h.S;
            var regions = new List<float[]>();

            // a rule on the label's own line, starting at or after the label
            var right = s.Rules.Where(r => Math.Abs(r[1] - h.Base) <= 5f && r[2] >= h.X2 + 15f && r[0] >= h.X2 - 10f)
                               .OrderBy(r => r[0]).FirstOrDefault();
            float leftMargin, rightMargin, firstTop;
            if (right != null)
            {
                leftMargin = Math.Max(right[0], h.X2) + 3f;
                rightMargin = right[2] - 2f;
                // The text baseline sits 2.2 units above the rule, so the answer rests on the line
                // and does not cross it.
                firstTop = right[1] - 2.2f;
            }
            else
            {
                // free space between the printed label and the right margin
                leftMargin = h.X2 + 5f;
                rightMargin = s.C.W - 36f;
                firstTop = h.Base;
            }
            // stop short of printed words in the way (" to ", a unit ...)
            for (int i = 0; i < s.Chars.Count; i++)
            {
                if (i >= h.Start && i <= h.End) continue; // the label itself
                var g = s.Chars[i];
                // Any printed glyph that starts inside the region on the first line shortens the
                // region to end 6 units before it. The label's own glyphs are skipped.
                if (Printed(g) && g.X1 > leftMargin - 1f && g.X1 < rightMargin && g.Y2 > firstTop - 7f && g.Y1 < firstTop)
                    rightMargin = g.X1 - 6f;
            }

            regions.Add(new[] { leftMargin, rightMargin, firstTop });

            // passage lines underneath: blanked-out sentences under "Arrangements:" etc.
            float prev = right != null ? right[1] : h.Base;
            // Passage lines must lie 6 to 140 units below, start no further right than 40 units
            // past the label's left edge, and be at least 120 wide. This skips short rules that
            // belong to other fields.
            foreach (var r in s.Rules.Where(r => r[1] > prev + 6f && r[1] < prev + 140f && r[0] <= h.X1 + 40f && r[2] - r[0] >= 120f).OrderBy(r => r[1]))
            {
                if (r[1] - prev > 32f) break; // a genuinely blank line between answer lines
                // The region list is capped at seven: the first line plus at most six passage
                // lines.
                if (regions.Count >= 7) break;
                float top = prev;
                bool text = s.Chars.Any(g => Printed(g) && g.Y2 > top + 2f && g.Y1 < r[1] - 1f && g.X2 > r[0] && g.X1 < r[2]);
                if (text) break;              // reached the page's own printed text
                regions.Add(new[] { r[0] + 2f, r[2] - 2f, r[1] - 2.2f });
                prev = r[1];
            }
            return regions;
        }

        private static void Write(Sheet s, List<float[]> regions, string text, string label, List<string> notes)
        {
            text = Regex.Replace(SubFont.Clean(text).Replace("\n", " "), @"\s+", " ").Trim();
            // Fit at the largest size that lays the whole answer out, running onto
            // further lines where there are any.
            foreach (float size in new[] { 9f, 8.5f, 8f, 7.5f, 7f })
            {
                var laid = Lay(text, regions, size);
                if (laid != null)
                {
                    for (int i = 0; i < laid.Count; i++) s.C.Text(regions[i][0], regions[i][2], laid[i], false, size, Ink);
                    if (laid.Count > 1) notes.Add("'" + label + "' runs onto " + laid.Count + " lines.");
                    return;
                }
            }
            // otherwise the longest prefix that fits, marked as continued on an attached sheet
            const string ending = " (continued on attached sheet)";
            var words = text.Split(' ').ToList();
            // Words are dropped from the end until the shortened text plus the ending fits at 7
            // points. If nothing fits, even with no words, nothing is written and a note says so.
            for (int cut = words.Count - 1; cut >= 0; cut--)
            {
                var laid = Lay(string.Join(" ", words.Take(cut)) + ending, regions, 7f);
                if (laid != null)
                {
                    for (int i = 0; i < laid.Count; i++) s.C.Text(regions[i][0], regions[i][2], laid[i], false, 7f, Ink);
                    notes.Add("'" + label + "' was too long for its blank: it ends with '(continued on attached sheet)'; the attached sheet carries it in full.");
                    return;
                }
            }
            notes.Add("'" + label + "' has no room beside it on the form, so nothing was written there: give its position instead ('@page:x,y | answer').");
        }

        /// <summary>Greedily pour words into the lines, one per region; null means the
        /// answer does not fit the blank at this size.</summary>
        private static List<string> Lay(string text, List<float[]> regions, float size)
        {
            var lines = new List<string>();
            var words = text.Split(' ');
            int wi = 0;
            foreach (var reg in regions)
            {
                if (wi >= words.Length) break;
                float w = reg[1] - reg[0];
                // An empty string keeps line i aligned with region i, because Write draws laid[i]
                // at regions[i].
                if (w < 12f) { lines.Add(""); continue; }   // too narrow to hold anything
                var line = new StringBuilder();
                while (wi < words.Length)
                {
                    string c = line.Length == 0 ? words[wi] : line + " " + words[wi];
                    if (SubFont.Width(c, false, size) > w)
                    {
                        if (line.Length == 0) return null;  // a single word will not fit this size
                        break;
                    }
                    line.Clear().Append(c);
                    wi++;
                }
                lines.Add(line.ToString());
            }
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return (wi >= words.Length && lines.Count > 0) ? lines : null;
        }

        /// <summary>The box printed beside the label, ticked.</summary>
        private static void Tick(Hit h, string label, List<string> notes)
        {
            var s = h.S;
            // the box sits beside the label, before it or after it, on the same line
            float mid = h.Base - 3.5f;
            Func<float[], bool> sameLine = q => Math.Abs((q[1] + q[3]) / 2f - mid) <= 6f;
            // A box ending at most 22 units before the label is preferred, and then one starting
            // at most 22 units after it. In each case the nearest box is taken, with 2 units of
            // overlap allowed.
            var box = s.Squares.Where(q => sameLine(q) && h.X1 - q[2] >= -2f && h.X1 - q[2] <= 22f)
                               .OrderBy(q => h.X1 - q[2]).FirstOrDefault()
                      ?? s.Squares.Where(q => sameLine(q) && q[0] - h.X2 >= -2f && q[0] - h.X2 <= 22f)
                                  .OrderBy(q => q[0] - h.X2).FirstOrDefault();
            // no box: the X goes just before the words
            if (box == null)
            {
                box = new float[] { h.X1 - 11f, h.Base - 8f, h.X1 - 3f, h.Base };
                notes.Add("'" + label + "': no box printed next to it, so the X sits just before the words.");
            }
            DrawX(s.C, box);
        }

        private static void DrawX(SubCanvas c, float[] b)
        {
            // The inset is 18% of the box width, never less than 1.4 units. An 8-unit box gives an
            // inset of 1.44.
            float m = Math.Max(1.4f, (b[2] - b[0]) * 0.18f);
            c.Line(b[0] + m, b[1] + m, b[2] - m, b[3] - m, Ink, 1.1f);
            c.Line(b[0] + m, b[3] - m, b[2] - m, b[1] + m, Ink, 1.1f);
        }
    }
}
