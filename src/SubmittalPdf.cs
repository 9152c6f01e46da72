/*
 * Turns a SubmittalData set (info fields, numbered items, compliance rows) and a list of source
 * PDFs into finished PDF files, using the PDFium-based PdfEdit calls to copy pages and SubCanvas
 * to draw on them. BuildSections groups items by section key, renumbers each group's items and
 * compliance rows, and calls Build once per section into a scratch folder. It moves the files into
 * the output folder only when every section has built. Build checks its input, works out every
 * page number in advance so the contents and transmittal can print them, draws the pages in that
 * planned order, checks the count against the plan, and then makes a second pass over all pages
 * for highlights, stamps and footers. BuildSubstitutions writes its pages through a Flow object
 * that carries the open page and the vertical cursor between helpers. Opened source PDFs are
 * shared in a docs dictionary and disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    /// <summary>Builds the submittal documents from the assistant's finished values:
    /// a cover page, a transmittal, a contents, a deviation statement, a compliance
    /// review, and a divider and the manufacturer's marked up pages for each item.
    /// Substitution requests are built as their own package, with the project's own
    /// form copied in and filled where one is given.</summary>
    internal static class SubmittalPdf
    {
        // The palette, as RGB.
        private const int INK = 0x1C2330, MUTED = 0x6A7385, LINE = 0xD9DDE5, RULE = 0xAEB5C2, SOFT = 0xF4F5F7;
        private const int AMBER = 0xF5B25E, PEACH = 0xFF8F6B, AMBERDK = 0xB06A12, WHITE = 0xFFFFFF;

        // Page size, margin and the room the contents has on a page.
        private const float PW = 612f, PH = 792f, M = 54f;
        /// <summary>
        /// Vertical room for entries on a continued contents page; the first page has 16 less
        /// (544), and the planner and the drawing loop must use the same figures or the planned
        /// page count will not match.
        /// </summary>
        private const float ContentsSpace = 560f;

        // The deviation statement's label column, type size and leading.
        private const float DevLabelW = 128f, DevSize = 9.5f, DevLead = 1.3f;

        /// <summary>
        /// Returned by every builder; an entry in Problems means the document was not written,
        /// except where a problem arises only after the bytes are saved.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Pages is the final page count; Highlights counts highlight phrases that were found
            /// at least once, not rectangles; Stamped counts copied manufacturer pages that got a
            /// stamp.
            /// </summary>
            public int Pages, Highlights, Stamped;
            public string Path;
            /// <summary>
            /// Each entry is a message meant for the caller; BuildSections prefixes every one with
            /// its section key.
            /// </summary>
            public readonly List<string> Problems = new List<string>();
            /// <summary>
            /// Highlight phrases that matched nothing on the pages searched, one entry per phrase.
            /// </summary>
            public readonly List<string> Missed = new List<string>();

            // One file per specification section: every path written this run.
            public readonly List<string> Files = new List<string>();
        }

        // One line of the contents: its title, an optional grey second line and
        // status chip, and the 1-based page it starts on.
        private class Entry
        {
            /// <summary>
            /// For item lines this is "Item n: title", and the contents drawing splits it apart
            /// again with a regex to set the number in amber.
            /// </summary>
            public string Title;
            public string Sub;            // a second line, in grey, when there is one
            public string Badge;          // a chip at the right: "Deviation", "Complies", ...
            public int Page;              // the 1-based page it starts on
        }

        // Where each copied page came from, so highlights and stamps find their item.
        private class Placed { public int Item, Pdf, SrcPage; }

        // The fields of a substitution request.
        public static readonly string[] SubReqFields =
        {
            "number", "project", "to", "contractor", "spec_section", "paragraph",
            "specified", "proposed_manufacturer", "proposed_model", "proposed_description",
            "tags", "quantity", "reason", "comparison", "effects", "cost_time",
            "deadline", "form_source", "form_questions", "attachments",
            "form_pages", "form_fill", "product_data",
        };

        /// <summary>
        /// A table column: heading text, width in points and whether the cells are bold. The
        /// transmittal widths add up to 504, the portrait content width (612 - 2 × 54), and the
        /// compliance widths add up to 712, the landscape width less two 40pt margins (792 - 80).
        /// </summary>
        private class Col
        {
            public string Head;
            public float W;
            public bool Bold;
        }

        /// <summary>One specification section, one submittal document. Sections are
        /// told apart by their spec_section text, each section numbers its items 1..n,
        /// and the compliance rows follow their item, or their section when they name
        /// no item.</summary>
        public static SubmittalPdf.Result BuildSections(SubmittalData d, List<string> pdfs, String outDir)
        {
            // Nothing is written while any problem is reported; the checks below gather every
            // fault before returning, so the caller can see them all at once.
            var res = new SubmittalPdf.Result();
            if (d.Items.Count == 0)
            {
                res.Problems.Add("No items yet: call submittal_item for each product being submitted.");
                return res;
            }
            // Every item needs a usable section key, because the key is what the items are grouped
            // by; all bad items are listed together.
            foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                if (SubmittalData.SectionKey(SubmittalData.F(kv.Value, "spec_section")).Length == 0)
                    res.Problems.Add("Item " + kv.Key + ": spec_section is missing or has no section number. Write it " +
                        "as in the project specification, e.g. '23 37 13 - Diffusers, Registers and Grilles'. Each " +
                        "section becomes its own submittal document.");
            if (res.Problems.Count > 0) return res;

            // Groups are ordered by key with ordinal comparison, so documents are built in the
            // same order on every run; inside a group the items keep the order of d.Items.
            var sections = d.Items.GroupBy(kv => SubmittalData.SectionKey(SubmittalData.F(kv.Value, "spec_section")))
                .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();

            // Build every document in a scratch folder first and move it into place
            // only when all of them work: a failure on one section must not leave
            // that section's documents half gone and the others not yet written.
            string building = Path.Combine(outDir + ".building");
            // A scratch folder left by an earlier run is cleared first; if the delete fails the
            // error is ignored and CreateDirectory reuses the folder.
            try { if (Directory.Exists(building)) Directory.Delete(building, true); } catch { }
            Directory.CreateDirectory(building);
            // Only sections that built without problems are queued here for the move into outDir.
            var made = new List<string[]>();      // {scratch path, name}
            try
            {
                foreach (var grp in sections)
                {
                    string key = grp.Key;
                    // The section title is the first non-empty title among the group's items. If
                    // none has one, the info title is used, but only when there is a single
                    // section; otherwise "Section " plus the key.
                    string title = grp.Select(kv => SubmittalData.SectionTitle(
                            SubmittalData.F(kv.Value, "spec_section"))).FirstOrDefault(s => s.Length > 0) ?? "";
                    if (title.Length == 0) title = sections.Count == 1 && d.I("title").Length > 0
                        ? d.I("title") : "Section " + key;
                    // When the group's items all give the same section number text it names the
                    // file; if they write it in more than one way, the key is used instead.
                    var numbers = grp.Select(kv => SubmittalData.SectionNumber(
                        SubmittalData.F(kv.Value, "spec_section"))).Distinct().ToList();
                    string fileNo = numbers.Count == 1 ? numbers[0] : key;

                    // Each section gets its own copy of the info fields, so overwriting title,
                    // spec_sections and submittal_no does not change d or the other sections.
                    var sd = new SubmittalData();
                    foreach (var kvi in d.Info) sd.Info[kvi.Key] = kvi.Value;
                    sd.Info["title"] = title;
                    sd.Info["spec_sections"] = (numbers.Count == 1 ? numbers[0] : key) + " - " + title;
                    // The revision rides with the section's own number ("23 37 13-02").
                    string subNo = d.I("submittal_no");
                    // With no submittal number, fileNo plus "-01"; with a single section, the
                    // given number unchanged; with several sections, each gets its own fileNo plus
                    // "-" plus the given number.
                    sd.Info["submittal_no"] = subNo.Length == 0 ? fileNo + "-01"
                        : sections.Count == 1 ? subNo : fileNo + "-" + subNo;
                    // Maps an original item key to its new number inside this section, counting
                    // 1..n in group order. Items 3 and 7 of one section become 1 and 2.
                    var map = new Dictionary<int, int>();
                    foreach (var kv in grp)
                    {
                        int n = map.Count + 1;
                        map[kv.Key] = n;
                        // The copy is case-insensitive and gets its own "number", so the caller's
                        // item dictionaries are left unchanged.
                        var it = new Dictionary<string, string>(kv.Value, StringComparer.OrdinalIgnoreCase);
                        it["number"] = n.ToString(CultureInfo.InvariantCulture);
                        sd.Items[n] = it;
                    }
                    foreach (string[] r in d.Rows)
                    {
                        // Which original items the row's first cell names, checked against the
                        // original keys and tags before any renumbering.
                        List<int> mine = d.Items.Where(kv =>
                            ItemMatches(r.Length > 0 ? r[0] : "", kv.Key, kv.Value)).Select(kv => kv.Key).ToList();
                        string[] row = (string[])r.Clone();
                        if (mine.Count > 0)
                        {
                            // A row that names items but none of them in this section is left out
                            // here; it lands in the section that owns them.
                            var keep = mine.Where(map.ContainsKey).ToList();
                            if (keep.Count == 0) continue;
                            // A leading item number is rewritten to the first kept item's new
                            // number, and an "Item " prefix is kept: "Item 7: casing" becomes
                            // "Item 2: casing" when item 7 maps to 2.
                            if (Regex.IsMatch(row[0].Trim(), @"^(?:item\s*)?\d+\b", RegexOptions.IgnoreCase))
                                row[0] = Regex.Replace(row[0].Trim(), @"^(item\s*)?\d+",
                                    m => m.Groups[1].Value + map[keep[0]].ToString(),
                                    RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            // A row that names no item belongs to the section it names.
                            string secRow = SubmittalData.SectionKey(r.Length > 1 ? r[1] : "");
                            // A row whose second cell gives no section key goes into every
                            // section; one that names another section is skipped.
                            if (secRow.Length > 0 && secRow != key) continue;
                        }
                        sd.Rows.Add(row);
                    }

                    // Commas are dropped from the title before U.SafeName turns the text into a
                    // file name.
                    string outName = U.SafeName(fileNo + " - " + title.Replace(",", "")) + ".pdf";
                    string scratch = Path.Combine(building, outName);
                    SubmittalPdf.Result part = Build(sd, pdfs, scratch);
                    // Each section's messages are prefixed with its key, so the caller knows which
                    // document they belong to.
                    foreach (string p in part.Problems) res.Problems.Add(key + ": " + p);
                    foreach (string mi in part.Missed) res.Missed.Add(key + " " + mi);
                    res.Highlights += part.Highlights;
                    res.Stamped += part.Stamped;
                    res.Pages += part.Pages;
                    // A section with problems leaves its scratch file unqueued, and the check
                    // below stops every move.
                    if (part.Problems.Count == 0) made.Add(new[] { scratch, outName });
                }
                // If any section failed, nothing reaches outDir; the finally block removes the
                // scratch folder with whatever was built.
                if (res.Problems.Count > 0) return res;

                Directory.CreateDirectory(outDir);
                foreach (string[] m in made)
                {
                    string dest = Path.Combine(outDir, m[1]);
                    // An existing document with the same name is replaced, because File.Move does
                    // not overwrite.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(m[0], dest);
                    res.Files.Add(dest);
                }
                // For a multi-section build Path is the folder, and each written file is listed in
                // Files.
                res.Path = outDir;
                return res;
            }
            finally { try { Directory.Delete(building, true); } catch { } }
        }

        /// <summary>The fill and ink of a compliance state's chip; the state's word is
        /// always drawn on it, so colour is never the only signal.</summary>
        private static int StatusFill(string s)
        {
            // Any status other than the three named, N/A included, falls through to a neutral
            // grey.
            if (s == "Complies") return 0xE3F1E7;
            if (s == "Deviation") return 0xFBE3E1;
            if (s == "Clarify") return 0xFFF1D6;
            return 0xECEEF2;
        }
        private static int StatusInk(string s)
        {
            // Unknown states use the muted ink, matching the grey fill above.
            if (s == "Complies") return 0x1E7A46;
            if (s == "Deviation") return 0xB3261E;
            if (s == "Clarify") return 0x8A5A00;
            return MUTED;
        }

        // The firm's address line for the cover, by office.
        public static string Address(string office)
        {
            // An empty office, or one whose name starts with the prefix tested here, gets the full
            // fixed address line; any other office gets its own name followed by "office".
            return string.IsNullOrEmpty(office) || office.StartsWith("Jacksonville", StringComparison.OrdinalIgnoreCase)
                ? "CyreVan & Company  ·  100 Main Street, Jacksonville, FL 00000  ·  (555) 010-0100  ·  company.example"
                : "CyreVan & Company  ·  " + office + " office  ·  company.example";
        }

        // ---------- tables -----------------------------------------------------

        // One row's text at a column's width: long cells break onto more lines,
        // and the row takes the height of its tallest cell.
        private static List<List<string>> CellLines(string[] row, Col[] cols, float size)
        {
            // Each cell wraps at its column width less 8, leaving 4pt of padding on each side; a
            // row shorter than the column list gets empty cells.
            var lines = new List<List<string>>();
            for (int i = 0; i < cols.Length; i++)
                lines.Add(SubFont.Wrap(i < row.Length ? row[i] : "", cols[i].Bold, size, cols[i].W - 8));
            return lines;
        }

        private static float RowH(List<List<string>> lines, float size)
        {
            // Height is the tallest cell's line count × size × 1.22 leading, plus 8 of padding:
            // three lines at 8pt give 3 × 8 × 1.22 + 8 = 37.28.
            return lines.Max(l => l.Count) * size * 1.22f + 8;
        }

        /// <summary>Which rows go on which page. A row taller than the rest of its
        /// space moves whole to the next page, and a page always takes at least one
        /// row, a row as tall as a page or not.</summary>
        private static List<List<int>> Paginate(List<string[]> rows, Col[] cols, float size,
            float firstSpace, float nextSpace)
        {
            // Rows of 37.28 with firstSpace 149 go 149 → 111.72 → 74.44 → 37.16; the fourth no
            // longer fits, so it starts page two with nextSpace. The result always holds at least
            // one page list, which is empty when there are no rows.
            var pages = new List<List<int>> { new List<int>() };
            float left = firstSpace;
            for (int i = 0; i < rows.Count; i++)
            {
                float h = RowH(CellLines(rows[i], cols, size), size);
                // The row moves only when the current page already has a row, so a row taller than
                // a whole page is still placed and runs past the foot.
                if (h > left && pages[pages.Count - 1].Count > 0) { pages.Add(new List<int>()); left = nextSpace; }
                pages[pages.Count - 1].Add(i);
                left -= h;
            }
            return pages;
        }

        /// <summary>statusCol is the column a row's value is drawn as a status chip in,
        /// or -1 for none.</summary>
        private static float DrawTable(SubCanvas c, float x, float y, Col[] cols,
            List<string[]> rows, IEnumerable<int> which, float size, int statusCol)
        {
            // The heading row is size × 1.22 + 10 tall with an ink rule at its bottom; the
            // returned y is the bottom of the last row drawn, which callers use to place what
            // follows.
            float total = cols.Sum(k => k.W);
            float head = size * 1.22f + 10;
            float cx = x;
            foreach (Col col in cols)
            {
                c.Text(cx + 4, y + head - 7, col.Head, true, size - 0.4f, MUTED);
                cx += col.W;
            }
            c.Rect(x, y + head - 1.2f, total, 1.2f, INK);
            y += head;
            int n = 0;
            foreach (int i in which)
            {
                var lines = CellLines(rows[i], cols, size);
                float h = RowH(lines, size);
                // n counts only the rows drawn in this call, so the shading starts over on each
                // page with the first row unshaded.
                if (n++ % 2 == 1) c.Rect(x, y, total, h, SOFT);
                cx = x;
                for (int k = 0; k < cols.Length; k++)
                {
                    if (k == statusCol)
                    {
                        // The status is normalised through SubmittalData.Status; text it does not
                        // recognise is shown as written, on the neutral chip.
                        string st = SubmittalData.Status(rows[i].Length > k ? rows[i][k] : "") ?? (rows[i].Length > k ? rows[i][k] : "");
                        // The chip is 10 wider than its word but never wider than the column less
                        // its padding, and the word is then fitted inside it.
                        float w = Math.Min(cols[k].W - 8, SubFont.Width(st, true, size - 0.5f) + 10);
                        c.Rect(cx + 4, y + 4, w, size * 1.22f + 1, StatusFill(st));
                        c.Text(cx + 9, y + 4 + size * 1.05f, SubFont.Fit(st, true, size - 0.5f, w - 8), true, size - 0.5f, StatusInk(st));
                    }
                    else
                    {
                        float ly = y + 4;
                        foreach (string line in lines[k])
                        {
                            // The first column is in full ink and the rest in a softer dark grey;
                            // each wrapped line steps down by size × 1.22, the same leading RowH
                            // measured.
                            c.Text(cx + 4, ly + size, line, cols[k].Bold, size, k == 0 ? INK : 0x2A3242);
                            ly += size * 1.22f;
                        }
                    }
                    cx += cols[k].W;
                }
                c.Line(x, y + h, x + total, y + h, LINE, 0.6f);
                y += h;
            }
            return y;
        }

        // The text column the deviation blocks print their values into.
        private static float DevTextW { get { return 352f; } }

        // The standard's own reference with its section number taken off, since the
        // whole document is one section; what is left is the article.
        private static string DevPara(string specRef)
        {
            // Removes a six-digit section number in pairs, with optional space, dot or dash
            // separators and an optional ".dd" tail, then keeps only what comes before the first
            // comma and drops a "PDF n..." reference. "23 37 13 2.3.A" becomes "2.3.A".
            string r = Regex.Replace(specRef ?? "", @"(?<![0-9])\d{2}[ .-]?\d{2}[ .-]?\d{2}(?:\.\d{2})?(?![0-9])", "");
            int comma = r.IndexOf(',');
            if (comma >= 0) r = r.Substring(0, comma);
            r = Regex.Replace(r, @"\bPDF\s*\d+.*$", "", RegexOptions.IgnoreCase).Trim(' ', '-', ':', ';');
            return r;
        }

        /// <summary>
        /// Splits a requirement into a short heading and the text printed as the specified
        /// requirement.
        /// </summary>
        private static void DevSplit(string req, out string topic, out string spec)
        {
            req = (req ?? "").Trim();
            int colon = req.IndexOf(':');
            // Topic: before the colon, where the request is written as one.
            if (colon > 0 && colon <= 60 && colon < req.Length - 1)
            {
                // The colon must fall within the first 60 characters and not be the last
                // character: "Casing: 22 gauge steel" gives the topic "Casing" and the spec "22
                // gauge steel".
                topic = req.Substring(0, colon).Trim();
                spec = req.Substring(colon + 1).Trim();
            }
            else
            {
                // With no usable colon, the topic is the whole request cut to fit 344pt at 11pt
                // bold, and the spec repeats it in full.
                topic = SubFont.Fit(req, true, 11, 344);
                spec = req;
            }
        }

        /// <summary>
        /// Row cells are 2 requirement, 3 provided and 5 notes; the rows passed here have been
        /// padded to six cells, so the indexes always exist. Empty notes show as "-".
        /// </summary>
        private static string[][] DevLines(string[] r)
        {
            string topic, spec;
            DevSplit(r[2], out topic, out spec);
            return new[]
            {
                new[] { "Specified requirement", spec },
                new[] { "Submitted equipment", r[3] },
                new[] { "Deviation / clarification", r[5].Trim().Length > 0 ? r[5] : "-" },
            };
        }

        // What one deviation's block costs: its lines and the rule under it,
        // measured the way the statement draws it.
        private static float DevBlockH(string[] r)
        {
            // The block is measured with the same size, leading and the 352pt text width
            // (DevTextW) the drawing uses: 34 for the topic line, each value's wrapped lines (at
            // least one) × 9.5 × 1.3 + 7, and 16 below. Three one-line values give 34 + 3 × 19.35
            // + 16 = 108.05.
            float px = DevSize, lead = DevLead;
            float h = 34;
            foreach (string[] l in DevLines(r))
                h += Math.Max(1, SubFont.Wrap(l[1], false, px, DevTextW).Count) * px * lead + 7;
            // The trailing 16 is the gap after the block; the amber bar is drawn h - 16 tall, so
            // it stops short of that gap.
            return h + 16;
        }

        // ---------- pages ------------------------------------------------------

        private static void Header(SubCanvas c, SubmittalData d, string title, float margin)
        {
            // Logo at the left; at the right the section number and title from spec_sections, or
            // the info title in bold when no number can be read from it.
            c.Logo(margin, 32, 108);
            string num = SubmittalData.SectionNumber(d.I("spec_sections"));
            string secTitle = SubmittalData.SectionTitle(d.I("spec_sections"));
            float right = c.W - margin;
            if (num.Length > 0)
            {
                c.TextRight(right, 41, "Section " + num, true, 9, INK);
                c.TextRight(right, 53, SubFont.Fit(secTitle.Length > 0 ? secTitle : d.I("title"), false, 8, c.W * 0.45f), false, 8, MUTED);
            }
            else c.TextRight(right, 47, SubFont.Fit(d.I("title"), true, 9, c.W * 0.45f), true, 9, INK);
            float w = c.W - 2 * margin;
            // The accent rule under the header is split 62 / 38 between the two accent colours
            // across the content width.
            c.Rect(margin, 66, w * 0.62f, 1.6f, AMBER);
            c.Rect(margin + w * 0.62f, 66, w * 0.38f, 1.6f, PEACH);
        }

        private static void Footer(SubCanvas c, SubmittalData d, int page, int total, bool onManufacturerPage)
        {
            // The left text is the project plus the submittal number, fitted to 55% of the page
            // width.
            string left = SubFont.Fit(d.I("project") + (d.I("submittal_no").Length > 0 ? "  ·  Submittal " + d.I("submittal_no") : ""), false, 7, c.W * 0.55f);
            string num = "Page " + page + " of " + total;
            // A manufacturer's page is their own document, so the page number sits in a
            // small box of its own at the bottom, whatever orientation the page is in.
            float y = c.H - (onManufacturerPage ? 6 : 9);
            // Manufacturer pages keep their own margins, so the footer is a small boxed strip
            // centred near the bottom edge rather than a full-width rule.
            if (onManufacturerPage)
            {
                // The box is both texts plus 34: 8 padding on the left, an 18 gap between the
                // texts and 8 on the right.
                float bw = SubFont.Width(left, false, 7) + SubFont.Width(num, true, 7) + 34;
                float bx = (c.W - bw) / 2, by = y - 9;
                c.Rect(bx, by, bw, 13, WHITE, LINE, 0.4f);
                // The value Text returns is used here as the drawn width, so the page number
                // starts 18 after the project text ends.
                float x = c.Text(bx + 8, y, left, false, 7, MUTED);
                c.Text(bx + 8 + x + 18, y, num, true, 7, INK);
                return;
            }
            // Landscape pages (the compliance review) use the 40pt margin their tables are drawn
            // with; portrait pages use 54.
            float m = c.W > c.H ? 40 : 54;
            c.Line(m, c.H - 32, c.W - m, c.H - 32, LINE, 0.6f);
            c.Text(m, c.H - 19, left, false, 7.5f, MUTED);
            c.TextRight(c.W - m, c.H - 19, num, true, 7.5f, INK);
        }

        private static string ItemTitle(Dictionary<string, string> it)
        {
            // Falls back to manufacturer and model when there is no description; when both are
            // empty too, the title is an empty string.
            string d = SubmittalData.F(it, "description");
            return d.Length > 0 ? d : (SubmittalData.F(it, "manufacturer") + " " + SubmittalData.F(it, "model")).Trim();
        }

        // Tags as drawn: comma- or semicolon-separated, one chip each.
        private static List<string> Tags(Dictionary<string, string> it)
        {
            // Empty pieces are dropped, so "A-1, ;B-2" gives two tags.
            return Regex.Split(SubmittalData.F(it, "tags"), @"[,;]")
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        /// <summary>
        /// Builds one submittal document in four stages: checking every item and row, planning
        /// every page number, drawing the pages in planned order, and a final pass adding room,
        /// highlights, stamps and footers before saving.
        /// </summary>
        public static SubmittalPdf.Result Build(SubmittalData d, List<string> pdfs, String outPath)
        {
            var res = new SubmittalPdf.Result();
            // The PDF engine is initialised before any document is opened or created.
            Pdfium.Init();
            if (d.I("project").Length == 0) res.Problems.Add("submittal_info: project is missing.");
            if (d.I("title").Length == 0) res.Problems.Add("submittal_info: title (what is being submitted, e.g. 'Fan-Powered Terminal Units') is missing.");
            if (d.Items.Count == 0) res.Problems.Add("No items yet: call submittal_item for each product being submitted.");
            // Source PDFs keyed by their 1-based number, each opened at most once and shared by
            // every item that uses it; the outer finally disposes them all.
            var docs = new Dictionary<int, Pdfium.Doc>();
            // Item number -> each of its pages as {source PDF, source page}.
            var itemPages = new Dictionary<int, List<int[]>>();
            try
            {
                foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                {
                    // Each entry is {PDF number, page}; a page of 0 stands for the whole PDF and
                    // is expanded below.
                    List<int[]> want = SubmittalData.Pages(SubmittalData.F(kv.Value, "pages"), out string whyPages);
                    if (whyPages != null) res.Problems.Add("Item " + kv.Key + ": " + whyPages + ".");
                    var have = new List<int[]>();
                    foreach (int[] w in want)
                    {
                        // PDF numbers are 1-based positions in pdfs, so a list of three accepts 1
                        // to 3.
                        if (w[0] < 1 || w[0] > pdfs.Count)
                        {
                            res.Problems.Add("Item " + kv.Key + ": there is no PDF " + w[0] + " (1 to " + pdfs.Count + ").");
                            continue;
                        }
                        if (!docs.TryGetValue(w[0], out Pdfium.Doc doc))
                        {
                            doc = new Pdfium.Doc(pdfs[w[0] - 1]);
                            docs[w[0]] = doc;
                        }
                        if (w[1] == 0)
                        {
                            // A whole PDF adds every one of its pages in order.
                            for (int q = 1; q <= doc.Pages; q++) have.Add(new[] { w[0], q });
                        }
                        else if (w[1] < 1 || w[1] > doc.Pages)
                        {
                            res.Problems.Add("Item " + kv.Key + ": PDF " + w[0] + " has pages 1 to " + doc.Pages + ", not " + w[1] + ".");
                        }
                        else have.Add(w);
                    }
                    // The "no pages" message is held back when the pages text had a parse error,
                    // so the item is not reported twice.
                    if (have.Count == 0 && whyPages == null) res.Problems.Add("Item " + kv.Key + ": no manufacturer pages given (pages, e.g. 'PDF 2 p1-4').");
                    itemPages[kv.Key] = have;
                }
                // Nothing is opened for writing until every item's pages are known to exist.
                if (res.Problems.Count > 0) return res;

                foreach (string[] r in d.Rows)
                {
                    // A row needs at least five cells with a recognised status in the fifth; the
                    // later code reads r[4] on every row.
                    if (r.Length < 5 || SubmittalData.Status(r[4]) == null)
                        res.Problems.Add("compliance_table: row '" + U.Clip(string.Join(" | ", r), 80)
                            + "' needs a status of Complies, Deviation, Clarify or N/A in column 5.");
                }
                if (res.Problems.Count > 0) return res;
                // Transmittal columns: number, description, tags, manufacturer and model,
                // quantity, and the page range in this document.
                var trCols = new[] { new Col { Head = "#", W = 22, Bold = true }, new Col { Head = "Description", W = 150 }, new Col { Head = "Tags", W = 98 }, new Col { Head = "Manufacturer / model", W = 140 }, new Col { Head = "Qty", W = 34 }, new Col { Head = "Pages", W = 60 } };
                // Compliance review columns; column 4 (Status) is the one DrawTable draws as a
                // chip.
                var cmCols = new[] { new Col { Head = "Item", W = 44, Bold = true }, new Col { Head = "Spec reference", W = 92 }, new Col { Head = "Requirement", W = 196 }, new Col { Head = "Provided", W = 186 }, new Col { Head = "Status", W = 66 }, new Col { Head = "Notes", W = 128 } };
                // The PDF's row is six cells regardless of what was supplied.
                List<string[]> cmRows = d.Rows.Select(r => r.Take(6).Concat(Enumerable.Repeat("", Math.Max(0, 6 - r.Length))).ToArray()).ToList();
                // The compliance rows are split with 405pt on the first landscape page, below its
                // title and chips, and 445 on later ones; no rows means no compliance pages and no
                // contents entry.
                List<List<int>> cmPages = cmRows.Count == 0 ? new List<List<int>>() : Paginate(cmRows, cmCols, 7.6f, 405, 445);
                // One block per deviation, paged by the height of each block.
                var devRows = cmRows.Where(r => SubmittalData.Status(r[4]) == "Deviation").ToList();
                // Deviation blocks are paged like Paginate does rows: 448pt on the first page
                // below the section block and intro, 592 on continued pages. Blocks of 108.05 put
                // four on page one (448 - 4 × 108.05 = 15.8) and the fifth on page two.
                var devPages = new List<List<int>> { new List<int>() };
                float devSpace = 448;
                for (int i = 0; i < devRows.Count; i++)
                {
                    float bh = DevBlockH(devRows[i]);
                    // A block moves only when its page already holds one, so the list always has
                    // at least one page, empty when there are no deviations.
                    if (bh > devSpace && devPages[devPages.Count - 1].Count > 0)
                    {
                        devPages.Add(new List<int>());
                        devSpace = 592;
                    }
                    devPages[devPages.Count - 1].Add(i);
                    devSpace -= bh;
                }

                // --- what will be where, before a byte is drawn -------------------
                Func<int, int> PlanContents = items =>
                {
                    int pages = 1;
                    float space = 544;
                    for (int k = 0; k < 4 + (cmPages.Count > 0 ? 1 : 0) + items; k++)
                    {
                        float h = k < 4 + (cmPages.Count > 0 ? 1 : 0) ? 24 : 36;
                        if (h > space) { pages++; space = ContentsSpace; }
                        space -= h;
                    }
                    return pages;
                };
                // The contents page count must be known before anything is numbered, because every
                // page after the contents shifts with it.
                int contPages = PlanContents(d.Items.Count);
                int page = 1;
                // Page numbers here are 1-based and count forward in the exact order the pages are
                // drawn below.
                var entries = new List<Entry> { new Entry { Title = "Cover", Page = page++ } };
                entries.Add(new Entry { Title = "Transmittal", Page = page });
                Func<Func<int, string>, List<string[]>> itemRows = pages => d.Items.Select(kv => new[]
                {
                    kv.Key.ToString(CultureInfo.InvariantCulture), ItemTitle(kv.Value),
                    SubmittalData.F(kv.Value, "tags"),
                    (SubmittalData.F(kv.Value, "manufacturer") + " " + SubmittalData.F(kv.Value, "model")).Trim(),
                    SubmittalData.F(kv.Value, "quantity"), pages(kv.Key),
                }).ToList();
                // The transmittal split is decided now because its page count moves every later
                // page number; the same split is reused when the transmittal is drawn with the
                // real page ranges.
                var trSplit = Paginate(itemRows(k => "000-000"), trCols, 8f, 149, 575);
                int trPages = trSplit.Count;
                page += trPages;
                entries.Add(new Entry { Title = "Contents", Page = page });
                page += contPages;
                // The deviation statement always has at least one page, since devPages starts with
                // one list.
                int devStmtPage = page;
                // Rows to clarify are counted once for the contents chips and the no-deviation
                // text.
                int openCl = cmRows.Count(r => SubmittalData.Status(r[4]) == "Clarify");
                entries.Add(new Entry { Title = "Specification deviation statement", Page = devStmtPage,
                    Badge = devRows.Count == 0 ? "No deviations" : (devRows.Count + " deviation" + (devRows.Count == 1 ? "" : "s")) });
                page += devPages.Count;
                int cmPage = page;
                if (cmPages.Count > 0)
                {
                    entries.Add(new Entry { Title = "Specification compliance review", Page = cmPage,
                        Badge = cmRows.Count + " requirement" + (cmRows.Count == 1 ? "" : "s") });
                    page += cmPages.Count;
                }
                // An item starts on its divider page; its copied pages follow directly.
                var itemStart = new Dictionary<int, int>();
                foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                {
                    itemStart[kv.Key] = page;
                    // One grey line under the title: the tags, manufacturer and model, and quantity.
                    List<string> tags = Tags(kv.Value);
                    // Manufacturer and model are joined and trimmed, so a missing half leaves no
                    // stray space.
                    string mm = (SubmittalData.F(kv.Value, "manufacturer") + " " + SubmittalData.F(kv.Value, "model")).Trim();
                    // Empty parts are dropped before joining, so an item with only a model shows
                    // just the model; more than ten tags show as the first ten and "+n".
                    string sub = string.Join(
                        "   ·   ",
                        new[] {
                            tags.Count > 0 ? string.Join(", ", tags.Take(10)) + (tags.Count > 10 ? " +" + (tags.Count - 10) : "") : "",
                            mm,
                            SubmittalData.F(kv.Value, "quantity").Length > 0 ? "Qty " + SubmittalData.F(kv.Value, "quantity") : "",
                        }.Where(x => x.Length > 0));
                    // The rows that name this item, matched on the section's own renumbered keys.
                    List<string[]> mine = cmRows.Where(r => ItemMatches(r[0], kv.Key, kv.Value)).ToList();
                    int dev = mine.Count(r => SubmittalData.Status(r[4]) == "Deviation");
                    int opn = mine.Count(r => SubmittalData.Status(r[4]) == "Clarify");
                    // Deviations come before items to clarify; Complies is shown only when the
                    // item has rows at all, and with no rows there is no chip (null).
                    string badge = dev > 0 ? dev + " deviation" + (dev == 1 ? "" : "s") : opn > 0 ? opn + " to clarify" : (mine.Count > 0 ? "Complies" : null);
                    entries.Add(new Entry { Title = "Item " + kv.Key + ": " + ItemTitle(kv.Value), Sub = sub, Page = page, Badge = badge });
                    // One divider page plus each copied page.
                    page += 1 + itemPages[kv.Key].Count;
                }
                // page now points one past the last planned page, so the total is one less.
                int total = page - 1;

                // --- build the document --------------------------------------------
                IntPtr fout = PdfEdit.FPDF_CreateNewDocument();
                // A zero handle means the engine made no document, and nothing past here could
                // work.
                if (fout == IntPtr.Zero) throw new Exception("the PDF engine could not start a new document");
                // Keyed by the 0-based output page index, recording which item, PDF and source
                // page each copied page came from.
                var placed = new Dictionary<int, Placed>();
                try
                {
                    // Pages are appended in the planned order; the check after the item loop
                    // confirms the count.
                    Draw(fout, PW, PH, c => Cover(c, d));
                    // Each item's range runs from its divider to its last copied page: a divider
                    // on page 9 with three copied pages prints "9-12".
                    List<string[]> trRows = itemRows(k => itemStart[k] + "-" + (itemStart[k] + itemPages[k].Count));
                    for (int i = 0; i < trPages; i++)
                    {
                        int pg = i;
                        Draw(fout, PW, PH, c => Transmittal(c, d, trCols, trRows, trSplit[pg], pg, total, entries));
                    }

                    // The contents, with its links; the same list becomes the bookmarks.
                    var links = new List<float[]>();
                    // lnk indexes entries across all contents pages, so each page carries on where
                    // the last one stopped.
                    int lnk = 0;
                    for (int k = 0; k < contPages; k++)
                    {
                        var part = new List<Entry>();
                        // The first page gives up 16 points to its intro line and chips, matching
                        // the 544 the planner used.
                        float left = ContentsSpace - (k == 0 ? 16 : 0);
                        while (lnk < entries.Count)
                        {
                            float h = entries[lnk].Sub == null ? 24 : 36;
                            // A page always takes at least one entry, as in the planner, so an
                            // entry can never loop forever without placing.
                            if (h > left && part.Count > 0) break;
                            part.Add(entries[lnk]);
                            left -= h;
                            lnk++;
                        }
                        // The 0-based index of the page about to be drawn, stored with each link
                        // so it lands on this page.
                        int beg = PdfEdit.FPDF_GetPageCount(fout);
                        Draw(fout, PW, PH, c =>
                        {
                            Header(c, d, "Contents", M);
                            c.Text(54, 108, k == 0 ? "Contents" : "Contents (continued)", true, k == 0 ? 22 : 16, INK);
                            // Entries start lower on the first page, below the intro line and the
                            // row of chips.
                            float ry = k == 0 ? 184 : 168;
                            if (k == 0)
                            {
                                c.Text(54, 128, "Click a line to go to it. The same list is in the bookmarks panel.", false, 9f, MUTED);
                                // The counts a reviewer checks first, in one row of chips.
                                float bx = 54;
                                // Each chip is {text, status}; an empty status draws the chip in
                                // the soft grey with ink text.
                                var chips = new[]
                                {
                                    new[] { d.Items.Count + " item" + (d.Items.Count == 1 ? "" : "s"), "" },
                                    new[] { devRows.Count == 0 ? "No deviations" : devRows.Count + " deviation" + (devRows.Count == 1 ? "" : "s"), devRows.Count == 0 ? "Complies" : "Deviation" },
                                    new[] { openCl + " to clarify", openCl == 0 ? "" : "Clarify" },
                                    new[] { total + " pages", "" },
                                };
                                foreach (string[] chip in chips)
                                {
                                    float w = SubFont.Width(chip[0], true, 8.5f) + 16;
                                    c.Rect(bx, 140, w, 16, chip[1].Length > 0 ? StatusFill(chip[1]) : SOFT);
                                    c.Text(bx + 8, 151.5f, chip[0], true, 8.5f, chip[1].Length > 0 ? StatusInk(chip[1]) : INK);
                                    bx += w + 8;
                                }
                            }
                            foreach (Entry e in part)
                            {
                                // Item lines are the only entries with a Sub line, and they take
                                // 36 points instead of 24.
                                bool item = e.Sub != null;
                                string pn = e.Page.ToString(CultureInfo.InvariantCulture);
                                float step = item ? 36 : 24;
                                // An item's number leads its title; the other lines carry no number.
                                float tx = item ? 84 : 54;
                                // For items the number is split off and drawn separately in amber,
                                // and the title starts at x 84.
                                string text = e.Title;
                                if (item)
                                {
                                    var pre = Regex.Match(e.Title, @"^Item (\d+): (.*)$");
                                    if (pre.Success) { c.Text(54, ry + 1, pre.Groups[1].Value, true, 15, AMBER); text = pre.Groups[2].Value; }
                                }
                                // The title gets the row width less 150, which leaves room for the
                                // dot leader, the badge and the page number.
                                text = SubFont.Fit(text, true, item ? 10.5f : 11, 558 - tx - 150);
                                float titleW = c.Text(tx, ry, text, true, item ? 10.5f : 11, INK);
                                float numW = SubFont.Width(pn, true, 11);
                                float badgeW = 0;
                                if (e.Badge != null)
                                {
                                    // The badge's own words pick its colour: "Complies" or "No
                                    // deviations" are green, text ending in "deviation(s)" is red,
                                    // text ending in "clarify" is amber, and anything else, such
                                    // as "12 requirements", is grey.
                                    string st = e.Badge == "Complies" || e.Badge == "No deviations" ? "Complies" : e.Badge.EndsWith("deviation") || e.Badge.EndsWith("deviations") ? "Deviation" : e.Badge.EndsWith("clarify") ? "Clarify" : "";
                                    badgeW = SubFont.Width(e.Badge, true, 7.5f) + 12;
                                    float badgeX = 524 - badgeW;
                                    c.Rect(badgeX, ry - 10, badgeW, 13, st.Length > 0 ? StatusFill(st) : SOFT);
                                    c.Text(badgeX + 6, ry - 0.5f, e.Badge, true, 7.5f, st.Length > 0 ? StatusInk(st) : MUTED);
                                    badgeW += 6;
                                }
                                float dotStart = tx + titleW + 6;
                                // The dot leader stops 34 points before the badge, or just before
                                // the page number when there is no badge.
                                float dotEnd = 558 - (e.Badge != null ? 34 + badgeW : numW + 6);
                                // The dots grow in ". " steps while one more step still fits the
                                // gap, so the leader never reaches into the badge or number.
                                var dots = new StringBuilder();
                                while (SubFont.Width(dots.ToString() + ". ", false, 9) < dotEnd - dotStart) dots.Append(". ");
                                c.Text(dotStart, ry, dots.ToString(), false, 9, LINE);
                                c.TextRight(558, ry, pn, true, 11, INK);
                                if (item) c.Text(84, ry + 14, SubFont.Fit(e.Sub, false, 8.5f, 558 - 84 - 60), false, 8.5f, MUTED);
                                // Link as {page index, left, top, right, bottom, target page}, in
                                // top-down coordinates with the target 0-based; the rectangle
                                // covers the whole line.
                                links.Add(new[] { beg, 50f, ry - 14, 562f, ry - 14 + step - 4, e.Page - 1 });
                                ry += step;
                            }
                        });
                    }

                    // ---------- specification deviation statement -----------------
                    for (int dv = 0; dv < devPages.Count; dv++)
                    {
                        int pg = dv;
                        // Recorded so the links to items from this page point back to the right
                        // page.
                        int beg = PdfEdit.FPDF_GetPageCount(fout);
                        Draw(fout, PW, PH, c =>
                        {
                            Header(c, d, "Deviation statement", M);
                            float y;
                            if (pg == 0)
                            {
                                c.Text(54, 108, "Specification Deviation Statement", true, 22, INK);
                                c.Text(54, 128, SubFont.Fit(d.I("project"), false, 11, 504), false, 11, MUTED);
                                // The section block, above the deviations it explains.
                                string secNo = SubmittalData.SectionNumber(d.I("spec_sections"));
                                string secTitle = SubmittalData.SectionTitle(d.I("spec_sections"));
                                // The section block is two grey-labelled rows of 24 points, with
                                // the number and title from spec_sections and fallbacks when they
                                // cannot be read.
                                y = 148;
                                foreach (string[] f in new[] {
                                    new[]{"Specification section", secNo.Length > 0 ? secNo : d.I("spec_sections")},
                                    new[]{"Section title", secTitle.Length > 0 ? secTitle : d.I("title")}})
                                {
                                    c.Rect(54, y, 200, 24, SOFT);
                                    c.Text(64, y + 15.5f, f[0], false, 8.5f, MUTED);
                                    c.Text(266, y + 15.5f, SubFont.Fit(f[1], true, 10, 284), true, 10, INK);
                                    c.Line(54, y + 24, 558, y + 24, LINE, 0.6f);
                                    y += 24;
                                }
                                y += 22;
                                // With no deviations the single statement page holds only this
                                // notice, and it points to the compliance review page when rows
                                // remain to clarify.
                                if (devRows.Count == 0)
                                {
                                    c.Rect(54, y, 504, 64, StatusFill("Complies"));
                                    c.Rect(54, y, 4, 64, StatusInk("Complies"));
                                    c.Text(72, y + 24, "No deviations", true, 13, StatusInk("Complies"));
                                    c.Para(72, y + 32, 468, "No deviations from the referenced specification are taken in this submittal."
                                        + (openCl > 0 ? " " + openCl + " item" + (openCl == 1 ? "" : "s") + " to confirm " + (openCl == 1 ? "is" : "are") + " listed in the specification compliance review (page " + cmPage + ").": ""), false, DevSize, INK, DevLead);
                                    return;
                                }
                                // The intro is drawn 6 above y so its first baseline sits level
                                // with the gap left by the section block.
                                y = c.Para(54, y - 6, 504, "The following deviations from the referenced specification are identified for review and acceptance as part of this submittal:", false, 10, INK, DevLead) + 14;
                            }
                            else { c.Text(54, 108, "Specification Deviation Statement (continued)", true, 16, INK); y = 124; }
                            foreach (int i in devPages[pg])
                            {
                                string[] r = devRows[i];
                                float h = DevBlockH(r);
                                string topic, spec;
                                DevSplit(r[2], out topic, out spec);
                                // The label is the standard's own reference without its section number.
                                string lbl = DevPara(r[1]);
                                // The amber bar spans the block less the 16-point gap DevBlockH
                                // added below it.
                                c.Rect(54, y, 3, h - 16, AMBER);
                                float leadW = 68;
                                // With a label, the topic starts 10 points after it; without one,
                                // it starts at 68, level with the field labels below.
                                if (lbl.Length > 0)
                                    leadW += c.Text(68, y + 14, lbl, true, 11, AMBERDK) + 10;
                                c.Text(leadW, y + 14, SubFont.Fit(topic, true, 11, 558 - leadW - 150), true, 11, INK);
                                // The block links to the first item its row names; 0 means no item
                                // matched, and then there is no link or page reference.
                                int item = 0;
                                foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                                    if (ItemMatches(r[0], kv.Key, kv.Value)) { item = kv.Key; break; }
                                if (item > 0)
                                {
                                    string ref_ = "Item " + item + "  ·  page " + itemStart[item] + "  ›";
                                    float rw = SubFont.Width(ref_, false, 8);
                                    c.Text(558 - rw, y + 13, ref_, false, 8, MUTED);
                                    // The clickable area covers the item reference text and jumps
                                    // to that item's divider page (0-based).
                                    links.Add(new[] { beg, 558 - rw - 4, y + 2, 560f, y + 18, itemStart[item] - 1 });
                                }
                                // The three fields start 30 below the block's top, which is inside
                                // the 34 DevBlockH allowed for the topic line.
                                float ry = y + 30;
                                foreach (string[] l in DevLines(r))
                                {
                                    c.Text(68, ry + DevSize, l[0], true, 8.5f, MUTED);
                                    // Each field advances by at least one line even when its value
                                    // draws nothing, matching the Math.Max(1, ...) in DevBlockH.
                                    ry = Math.Max(c.Para(196, ry, DevTextW, l[1], false, DevSize, INK, DevLead), ry + DevSize * DevLead) + 7;
                                }
                                y += h;
                            }
                        });
                    }

                    for (int cm = 0; cm < cmPages.Count; cm++)
                    {
                        int pg = cm;
                        // Width and height are swapped here, so the compliance review pages are
                        // landscape 792 × 612.
                        Draw(fout, PH, PW, c =>
                        {
                            Header(c, d, "Specification compliance review", 40);
                            float y = 96;
                            // Only the first compliance page carries the title, the three count
                            // chips and the explaining line; later pages start the table 8 lower.
                            if (pg == 0)
                            {
                                c.Text(40, y + 14, "Specification compliance review", true, 18, INK);
                                int cOk = cmRows.Count(r => SubmittalData.Status(r[4]) == "Complies");
                                int cDv = cmRows.Count(r => SubmittalData.Status(r[4]) == "Deviation");
                                int cOp = cmRows.Count(r => SubmittalData.Status(r[4]) == "Clarify");
                                // Chips for all three states.
                                float chipX = 40;
                                y += 26;
                                foreach (string[] ch in new[] { new[] { cOk + " complies", "Complies" }, new[] { cDv + " deviation" + (cDv == 1 ? "" : "s"), "Deviation" }, new[] { cOp + " to clarify", "Clarify" } })
                                {
                                    float w = SubFont.Width(ch[0], true, 8) + 14;
                                    c.Rect(chipX, y, w, 14, StatusFill(ch[1]));
                                    c.Text(chipX + 7, y + 10, ch[0], true, 8, StatusInk(ch[1]));
                                    chipX += w + 8;
                                }
                                c.Text(chipX + 6, y + 10, "Each requirement of the specification, what this submittal provides and where it is shown.", false, 8, MUTED);
                                y += 22;
                            }
                            else
                                y += 8;
                            // Column 4 is drawn as a status chip.
                            DrawTable(c, 40, y, cmCols, cmRows, cmPages[pg], 7.6f, 4);
                        });
                    }

                    // Each item: its divider, then its manufacturer's pages.
                    foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                    {
                        Dictionary<string, string> it = kv.Value;
                        int no = kv.Key;
                        // Rows for this item that are neither Complies nor N/A, which after the
                        // earlier check leaves deviations and items to clarify.
                        List<string[]> dev = cmRows.Where(r =>
                            ItemMatches(r[0], no, it) && SubmittalData.Status(r[4]) != "Complies" && SubmittalData.Status(r[4]) != "N/A").ToList();
                        int first = itemStart[no], count = itemPages[no].Count;
                        // The divider states the page range of its copied pages (first + 1 to
                        // first + count) and how many rows name the item.
                        Draw(fout, PW, PH, c => Divider(c, d, no, it, first + 1, first + count, dev, cmRows.Count(r => ItemMatches(r[0], no, it))));
                        // Copied in runs of the same source PDF.
                        List<int[]> pagesHere = itemPages[no];
                        // Consecutive pages from the same source PDF are copied in a single call:
                        // {2,1},{2,2},{3,5} becomes PDF 2 pages 0 and 1, then PDF 3 page 4, using
                        // 0-based indexes.
                        for (int j = 0; j < pagesHere.Count;)
                        {
                            int e = j;
                            while (e + 1 < pagesHere.Count && pagesHere[e + 1][0] == pagesHere[j][0]) e++;
                            // Source pages are 1-based in the item data and 0-based for the
                            // import.
                            int[] which = pagesHere.Skip(j).Take(e - j + 1).Select(r => r[1] - 1).ToArray();
                            int start = PdfEdit.FPDF_GetPageCount(fout);
                            // A zero result from the import stops the build; the finally blocks
                            // close the new document and the sources.
                            if (PdfEdit.Import(fout, docs[pagesHere[j][0]].H, which, start) == 0)
                                throw new Exception("could not copy pages from PDF " + pagesHere[j][0]);
                            // Records each copied page's item, PDF and source page number, so
                            // highlight filters and stamps can find them by output index.
                            for (int k = 0; k <= e - j; k++) placed[start + k] = new Placed { Item = no, Pdf = pagesHere[j + k][0], SrcPage = pagesHere[j + k][1] };
                            j = e + 1;
                        }
                    }
                    // The drawn count must equal the planned total, or the contents, transmittal
                    // and links would point at the wrong pages.
                    int n = PdfEdit.FPDF_GetPageCount(fout);
                    if (n != total) throw new Exception("page count " + n + " does not match the plan " + total);

                    // Room at the top and foot of each copied page for the stamp and the footer.
                    foreach (int key in placed.Keys.ToList())
                    {
                        // The copied pages get 38 points at the top for the stamp and 20 at the
                        // foot; if that fails, the failure is only noted and the stamp and footer
                        // are still drawn.
                        IntPtr p = PdfEdit.FPDF_LoadPage(fout, key);
                        try
                        {
                            var c = new SubCanvas(fout, p);
                            if (!c.MakeRoom(38, 20)) U.Note("submittal: could not make room on page " + (key + 1));
                        }
                        finally { PdfEdit.FPDF_ClosePage(p); }
                    }

                    // Highlights on the copied pages, found by their text on each page
                    // the item's line names; every phrase not found is reported.
                    var ev = new Dictionary<int, List<float[]>>();
                    foreach (KeyValuePair<int, Dictionary<string, string>> kv in d.Items)
                    {
                        // One line per phrase, written "where | phrase"; where can narrow the
                        // search with "PDF n" or "PDF n p m", where m is the source page.
                        string[] phrases = SubmittalData.F(kv.Value, "highlights").Replace("\r", "").Split('\n');
                        for (int i = 0; i < phrases.Length; i++)
                        {
                            string line = phrases[i].Trim();
                            if (line.Length == 0) continue;
                            int bar = line.IndexOf('|');
                            // Without a bar the whole line is the phrase, and every copied page of
                            // the item is searched.
                            string where = bar >= 0 ? line.Substring(0, bar) : "", phrase = (bar >= 0 ? line.Substring(bar + 1) : line).Trim();
                            // Phrases shorter than two characters are skipped without being
                            // reported as missed.
                            if (phrase.Length < 2) continue;
                            // "PDF 2 p3 | 24 gauge" gives wantPdf 2 and wantPage 3; 0 in either
                            // means no filter.
                            Match m = Regex.Match(where, @"PDF\s*(\d+)(?:\s*p(?:age)?\s*(\d+))?", RegexOptions.IgnoreCase);
                            int wantPdf = m.Success ? int.Parse(m.Groups[1].Value) : 0, wantPage = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
                            int hits = 0;
                            // Only pages copied for this item are searched, filtered by source PDF
                            // and source page when given.
                            foreach (KeyValuePair<int, Placed> p in placed.Where(pp => pp.Value.Item == kv.Key && (wantPdf == 0 || pp.Value.Pdf == wantPdf) && (wantPage == 0 || pp.Value.SrcPage == wantPage)))
                            {
                                IntPtr fp = PdfEdit.FPDF_LoadPage(fout, p.Key);
                                // Each page is loaded only for the search and closed right away;
                                // the rectangles are kept by output page index and drawn in the
                                // final pass.
                                var rects = PdfEdit.Find(fp, phrase, 40);
                                PdfEdit.FPDF_ClosePage(fp);
                                if (rects.Count == 0) continue;
                                List<float[]> list;
                                if (!ev.TryGetValue(p.Key, out list)) ev[p.Key] = list = new List<float[]>();
                                list.AddRange(rects);
                                hits += rects.Count;
                            }
                            // A phrase counts once when found, however many rectangles it has; a
                            // phrase found nowhere goes to Missed with its location filter.
                            if (hits == 0) res.Missed.Add("Item " + kv.Key + ": '" + phrase + "'" + (wantPdf > 0 ? " on PDF " + wantPdf + (wantPage > 0 ? " p" + wantPage : "") : ""));
                            else res.Highlights++;
                        }
                    }
                    // Every page is reopened once: highlights first so the stamp and footer draw
                    // over them, then the stamp on copied pages, then the footer, then its content
                    // is generated.
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr p = PdfEdit.FPDF_LoadPage(fout, i);
                        try
                        {
                            var c = new SubCanvas(fout, p);
                            bool hit = placed.TryGetValue(i, out Placed pl);
                            if (ev.TryGetValue(i, out List<float[]> qs)) foreach (float[] q in qs) c.Highlight(q);
                            if (hit)
                            {
                                Stamp(c, d, pl.Item, d.Items[pl.Item]);
                                res.Stamped++;
                            }
                            Footer(c, d, i + 1, n, hit);
                            PdfEdit.FPDFPage_GenerateContent(p);
                        }
                        finally { PdfEdit.FPDF_ClosePage(p); }
                    }
                    // Bookmarks reuse the contents entries, with pages turned into 0-based
                    // indexes.
                    byte[] bytes = PdfEdit.Save(fout);
                    var marks = entries.Select(e => new KeyValuePair<string, int>(e.Title, e.Page - 1)).ToList();
                    // The link rectangles are turned from top-down coordinates into PDF bottom-up
                    // ones by subtracting each y from the page height, which swaps the top and
                    // bottom edges. Links are added only on portrait pages, so the portrait height
                    // is used.
                    bytes = PdfTail.Finish(bytes, marks,
                            d.I("title") + " - " + d.I("project"), d.I("prepared_by"), "AI Search tool created by QuaveVan, made for CyreVan & Company.", links.Select(l => new[] { l[0], l[1], PH - l[4], l[3], PH - l[2], l[5] }).ToList());
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    File.WriteAllBytes(outPath, bytes);
                    res.Pages = n;
                    res.Path = outPath;
                }
                finally { PdfEdit.FPDF_CloseDocument(fout); }
            }
            finally { foreach (Pdfium.Doc doc in docs.Values) doc.Dispose(); }
            return res;
        }

        // ---------- building one page at a time ---------------------------------

        // Whether a compliance cell names this item: by its leading number ("1.",
        // "Item 2:") when there is one, so "4" never matches "4 ft trunk"; otherwise
        // by any of the item's tags appearing in the cell.
        private static bool ItemMatches(string cell, int no, Dictionary<string, string> it)
        {
            // "Item 12", "12." and "12 supply" all name item 12 only; a cell with no leading
            // number falls back to a case-insensitive search for any of the item's tags.
            string ans = (cell ?? "").Trim();
            if (ans.Length == 0) return false;
            Match lead = Regex.Match(ans, @"^(?:item\s*)?(\d+)\b", RegexOptions.IgnoreCase);
            if (lead.Success) return int.Parse(lead.Groups[1].Value) == no;
            foreach (string t in Tags(it))
                if (ans.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // A new page of the given size onto the end of the document, painted and closed.
        private static void Draw(IntPtr doc, float w, float h, Action<SubCanvas> paint)
        {
            // Always appends at the current page count, so pages come out in the order Draw is
            // called.
            int i = PdfEdit.FPDF_GetPageCount(doc);
            IntPtr p = PdfEdit.FPDFPage_New(doc, i, w, h);
            if (p == IntPtr.Zero) throw new Exception("could not add a page");
            try
            {
                paint(new SubCanvas(doc, p));
                // Generating the content before closing is what makes the drawing stay on the
                // page.
                PdfEdit.FPDFPage_GenerateContent(p);
            }
            finally { PdfEdit.FPDF_ClosePage(p); }
        }

        // A labelled value that may run long: the label on its own line, the value below it.
        private static void Field(SubCanvas c, float x, float y, float w, string label, string value)
        {
            // An empty value prints "-" in the light line colour, so a blank reads as blank and
            // not as missing.
            c.Text(x, y, label, false, 7.5f, MUTED);
            c.Para(x, y + 3, w, value.Length > 0 ? value : "-", false, 10, value.Length > 0 ? INK : LINE, 1.25f);
        }

        /// <summary>Rows of label and value in cells of equal width. A cell with a third
        /// entry is drawn as a chip coloured by that status, or left empty when it is
        /// "blank".</summary>
        private static float Grid(SubCanvas c, float x, float y, float w, List<string[][]> rows, float rowH)
        {
            // Each row splits the width evenly between its cells. Labels are small grey text at
            // the top of the cell and values sit near the bottom; the returned y is the bottom of
            // the last row.
            float top = y;
            foreach (string[][] row in rows)
            {
                float cw = w / row.Length;
                float cx = x;
                for (int k = 0; k < row.Length; k++)
                {
                    string[] cell = row[k];
                    if (k > 0) c.Line(cx, y, cx, y + rowH, LINE, 0.6f);
                    c.Text(cx + 9, y + 12.5f, cell[0], false, 7, MUTED);
                    string value = cell[1].Trim();
                    // "blank" leaves the value area empty, for a reviewer or signer to fill in by
                    // hand.
                    if (cell.Length > 2 && cell[2] == "blank") { }
                    else if (cell.Length > 2 && value.Length > 0)
                    {
                        // Coloured by the state the cell names; the word is on the chip.
                        string st = SubmittalData.Status(cell[2]) ?? "";
                        // The chip is 14 wider than its text; a third entry that is not a
                        // recognised status gives a grey chip in ink.
                        float tw = SubFont.Width(value, true, 8) + 14;
                        c.Rect(cx + 9, y + rowH - 19, tw, 13, st.Length > 0 ? StatusFill(st) : SOFT);
                        c.Text(cx + 16, y + rowH - 9.3f, value, true, 8, st.Length > 0 ? StatusInk(st) : INK);
                    }
                    else c.Text(cx + 9, y + rowH - 9, SubFont.Fit(value.Length > 0 ? value : "-", false, DevSize, cw - 16), false, DevSize, value.Length > 0 ? INK : RULE);
                    cx += cw;
                }
                y += rowH;
                // Row separators are drawn between rows only, and the outer frame below closes the
                // block.
                if (row != rows[rows.Count - 1]) c.Line(x, y, x + w, y, LINE, 0.6f);
            }
            c.Rect(x, top, w, y - top, -1, INK, 0.9f);
            return y;
        }

        /// <summary>
        /// The first page: logo and submittal number, the section number sized to fill the width,
        /// title and project, the item list, the info grid and two empty review cells.
        /// </summary>
        private static void Cover(SubCanvas c, SubmittalData d)
        {
            c.Logo(54, 48, 184);
            c.TextRight(558, 58, "Product data submittal", false, 9, MUTED);
            if (d.I("submittal_no").Length > 0)
                c.TextRight(558, 74, "No. " + d.I("submittal_no") + (d.I("revision").Length > 0 ? "  Rev. " + d.I("revision") : ""), true, 11, INK);
            c.Rect(54, 100, 504 * 0.62f, 3, AMBER);
            c.Rect(54 + 504 * 0.62f, 100, 504 * 0.38f, 3, PEACH);
            // The spec section, large: it is how this submittal is filed.
            string num = SubmittalData.SectionNumber(d.I("spec_sections"));
            // A cover whose spec_sections has no readable title falls back to the info title.
            string title = SubmittalData.SectionTitle(d.I("spec_sections"));
            if (title.Length == 0)
                title = d.I("title");
            float y = 150;
            // The section number's size is solved for the width of the content box.
            if (num.Length > 0)
            {
                c.Text(54, y, "Specification section", false, 10, MUTED);
                // Width grows in proportion to size, so 27216 (504 × 54) divided by the width at
                // 54pt gives the size at which the number fills 504 points, capped at 54. A number
                // 630 wide at 54pt is set at 43.2.
                float ns = Math.Min(54f, 27216f / Math.Max(1, SubFont.Width(num, true, 54)));
                c.Text(52, y + ns * 0.86f + 6, num, true, ns, INK);
                y += ns * 0.86f + 18;
            }
            y = c.Para(54, y, 504, title, false, 24, INK, 1.15f) + 6;
            c.Rect(54, y, 48, 4, AMBER);
            y += 30;
            // The project is cut to about two lines' width (1.9 × 504) before wrapping, so a long
            // name cannot push the rest down the page.
            y = c.Para(54, y, 504, SubFont.Fit(d.I("project"), true, 15, 504 * 1.9f), true, 15, INK, 1.2f);
            if (d.I("location").Length > 0)
            {
                c.Text(54, y + 10, d.I("location"), false, 10, MUTED);
                y += 14;
            }
            y += 26;
            // The items, numbered 1..n with the tags they are filed under.
            var itemRows = d.Items.Select(kv => new[]
            {
                kv.Key.ToString(CultureInfo.InvariantCulture), ItemTitle(kv.Value),
                SubmittalData.F(kv.Value, "tags"),
                (SubmittalData.F(kv.Value, "manufacturer") + " " + SubmittalData.F(kv.Value, "model")).Trim(),
                SubmittalData.F(kv.Value, "quantity"),
            }).ToList();
            var coverCols = new[] { new Col { Head = "#", W = 22, Bold = true }, new Col { Head = "Product", W = 184 }, new Col { Head = "Tags", W = 112 }, new Col { Head = "Manufacturer and model", W = 150 }, new Col { Head = "Qty", W = 36 } };
            // The info grid always starts at 536, whatever the item list above it takes.
            float coverBottom = 536;
            // The item rows may use everything above the status block, less a header
            // and some room between the two.
            float coverRowSpace = coverBottom - 22 - y - 24;
            // Only the rows that fit on this first split are drawn; nextSpace is 1 because any
            // later split is never used.
            List<int> shown = Paginate(itemRows, coverCols, 8.2f, coverRowSpace, 1)[0];
            float dy = DrawTable(c, 54, y, coverCols, itemRows, shown, 8.2f, -1);
            if (shown.Count < itemRows.Count) c.Text(54, dy + 12, (itemRows.Count - shown.Count) + " more item" + (itemRows.Count - shown.Count == 1 ? "" : "s") + " in the transmittal and the contents.", false, 8, MUTED);
            string orig = d.I("date");
            // With no date given, today's date is written out in an invariant-culture month
            // format.
            string date = orig.Length > 0 ? orig : DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            var rows = new List<string[][]> {
                new[] { new[] { "Contractor", d.I("submitted_to") }, new[] { "Engineer", d.I("engineer") }, new[] { "Prepared by", d.I("prepared_by").Length > 0 ? d.I("prepared_by") : "CyreVan & Company" } },
                new[] { new[] { "Date", date }, new[] { "SW&Co. job no.", d.I("sw_job_no") }, new[] { "Submittal no.", d.I("submittal_no") + (d.I("revision").Length > 0 ? "  Rev. " + d.I("revision") : "") } },
            };
            float b = Grid(c, 54, coverBottom, 504, rows, 36);
            // The two review cells, left blank for the reviewers.
            float cellH = 732 - b;
            c.Rect(54, b, 504, cellH, -1, INK, 0.9f);
            c.Line(306, b, 306, b + cellH, LINE, 0.6f);
            c.Text(54 + 9, b + 13, "Contractor's review", false, 7, MUTED);
            c.Text(306 + 9, b + 13, "Engineer's review", false, 7, MUTED);
            c.TextCenter(306, 750, Address(d.I("office")), false, 7.5f, MUTED);
        }

        // One check box, drawn rather than typed, so nothing depends on a glyph.
        private static void Box(SubCanvas c, float x, float y, bool on, string label)
        {
            // The box sits with its bottom on the text baseline y, so the label lines up with it.
            c.Rect(x, y - 8, 9, 9, WHITE, INK, 0.8f);
            if (on)
            {
                c.Line(x + 1.8f, y - 3.5f, x + 3.8f, y - 1.2f, INK, 1.3f);
                c.Line(x + 3.8f, y - 1.2f, x + 7.4f, y - 6.6f, INK, 1.3f);
            }
            c.Text(x + 14, y, label, false, DevSize, INK);
        }

        /// <summary>
        /// The first transmittal page has the info grid, the "sending" and "for" boxes, the first
        /// rows of the item table, remarks and signature lines; continued pages hold only more
        /// table rows.
        /// </summary>
        private static void Transmittal(SubCanvas c, SubmittalData d, Col[] cols, List<string[]> rows, List<int> which, int part, int total, List<Entry> entries)
        {
            Header(c, d, "Transmittal", M);
            float y;
            if (part == 0)
            {
                c.Text(54, 108, "Transmittal", true, 22, INK);
                y = 128;
                string date = d.I("date").Length > 0 ? d.I("date")
                    : DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                var fields = new[] {
                    new[] { "To", d.I("submitted_to"), "From", "CyreVan & Company" }, new[] { "Attention", d.I("attention"), "Prepared by", d.I("prepared_by") },
                    new[] { "Project", d.I("project"), "Date", date }, new[] { "Specification", d.I("spec_sections"), "Submittal no.", d.I("submittal_no") + (d.I("revision").Length > 0 ? "  Rev. " + d.I("revision") : "") },
                    new[] { "Engineer", d.I("engineer"), "SW&Co. job no.", d.I("sw_job_no") } };
                // Each info row holds two label–value pairs, split into two equal cells.
                y = Grid(c, 54, y, 504, fields.Select(r => new[] { new[] { r[0], r[1] }, new[] { r[2], r[3] } }).ToList(), 35) + 20;
                c.Text(54, y, "We are sending", false, 8, MUTED);
                y += 16;
                // Any answer starting with "y" in any case, such as "yes" or "Y", ticks shop
                // drawings.
                bool shopDr = d.I("shop_drawings").StartsWith("y", StringComparison.OrdinalIgnoreCase);
                // Product data always; shop drawings only when the assistant says they are attached.
                Box(c, 54, y, true, "Product data");
                // The compliance review is ticked only when there are compliance rows, which is
                // also when its pages exist.
                Box(c, 174, y, d.Rows.Count > 0, "Spec compliance review");
                Box(c, 334, y, shopDr, "Shop drawings");
                Box(c, 454, y, false, "Samples");
                y += 22;
                c.Text(54, y, "For", false, 8, MUTED);
                y += 16;
                Box(c, 54, y, true, "Approval");
                Box(c, 174, y, false, "Review and comment");
                Box(c, 334, y, false, "Record");
                y += 22;
            }
            else { c.Text(54, 108, "Transmittal (continued)", true, 16, INK); y = 122; }
            y = DrawTable(c, 54, y, cols, rows, which, 8, -1) + 16;
            if (part == 0)
            {
                c.Text(54, y + 6, "Remarks", false, 8, MUTED);
                y += 12;
                // The remarks name each deviation and item to clarify, so a blank box
                // never hides them.
                var exceptions = new List<string>();
                // The rows are read unpadded here, so each cell is bounds-checked; the note shown
                // is the Notes cell, or the Provided cell when Notes is empty.
                foreach (string[] r in d.Rows)
                {
                    string st = SubmittalData.Status(r.Length > 4 ? r[4] : "");
                    if (st == "Deviation" || st == "Clarify")
                        exceptions.Add((st == "Deviation" ? "Deviation" : "To clarify")
                            + ", item " + r[0] + " (" + (r.Length > 1 ? r[1] : "") + "): " + (r.Length > 5 && r[5].Trim().Length > 0 ? r[5] : (r.Length > 3 ? r[3] : "")));
                }
                string typed = d.I("remarks");
                // Typed remarks come first. With no exceptions the text states that none are
                // taken, naming the compliance review when rows exist; with exceptions up to eight
                // bullets follow, then a count of the rest.
                string remarks = (typed.Length > 0 ? typed + "\n" : "") + (exceptions.Count == 0
                    ? (d.Rows.Count > 0 ? "No exceptions are taken to the specification requirements reviewed (see the compliance review)."
                        : (typed.Length == 0 ? "No deviations from the specification are taken in this submittal." : ""))
                    : string.Join("\n", exceptions.Take(8).Select(s => "• " + s))
                        + (exceptions.Count > 8 ? "\n• " + (exceptions.Count - 8) + " more in the compliance review." : ""));
                // Grown to fill what is left above the signature lines.
                float remH = 680 - y;
                var remLines = SubFont.Wrap(remarks, false, 9, 484);
                // Height is 11.5 per line plus 16, capped at the space left less 8 and never under
                // 26.
                float remBoxH = Math.Min(remH - 8, remLines.Count * 11.5f + 16);
                c.Rect(54, y, 504, Math.Max(26, remBoxH), WHITE, LINE, 0.8f);
                float remY = y + 6;
                foreach (string l in remLines)
                {
                    // Lines that would run past the box bottom are dropped, so long remarks are
                    // cut rather than drawn over the signatures.
                    if (remY + 11 > y + remBoxH) break;
                    c.Text(64, remY + 9, l, false, 9, INK);
                    remY += 11.5f;
                }
                float sig = 710;
                c.Line(54, sig, 284, sig, INK, 0.6f);
                c.Line(354, sig, 558, sig, INK, 0.6f);
                c.Text(54, sig + 11, "Submitted by" + (d.I("prepared_by").Length > 0 ? ": " + d.I("prepared_by") + ", CyreVan & Company" : ""), false, 7.5f, MUTED);
                c.Text(354, sig + 11, "Date", false, 7.5f, MUTED);
            }
        }

        /// <summary>An item's own divider page: its number, what it is, the tags it is
        /// filed under, whether it complies and where its pages are.</summary>
        private static void Divider(SubCanvas c, SubmittalData d, int no, Dictionary<string, string> it,
            int from, int to, List<string[]> issues, int rowsForItem)
        {
            // The divider shows "Item n of total", the item title, its tags as chips, a two-row
            // grid, the notes box and a table of its deviations and items to clarify.
            Header(c, d, "Item " + no, M);
            c.Text(54, 136, "Item " + no + " of " + d.Items.Count, true, 11, AMBERDK);
            float y = c.Para(54, 150, 504, ItemTitle(it), true, 28, INK, 1.12f) + 10;
            List<string> tags = Tags(it);
            float tx = 54;
            foreach (string t in tags.Take(40))
            {
                float tw = SubFont.Width(t, true, 9) + 16;
                // Tag chips wrap to a new row 22 lower when the next chip would pass the right
                // margin at 558; after 40 tags the rest are shown only as a "+n more" count.
                if (tx + tw > 558) { tx = 54; y += 22; }
                c.Rect(tx, y, tw, 18, SOFT, LINE, 0.6f);
                c.Text(tx + 8, y + 12.5f, t, true, 9, INK);
                tx += tw + 6;
            }
            if (tags.Count > 40) c.Text(tx, y + 12, "+" + (tags.Count - 40) + " more", false, 9, MUTED);
            y += tags.Count > 0 ? 38 : 12;
            int devCount = issues.Count(r => SubmittalData.Status(r[4]) == "Deviation");
            // Empty when the item has no rows; "Complies" when none of its rows are open;
            // otherwise the deviation count when it has any, or the number to clarify.
            string status = rowsForItem == 0 ? "" : issues.Count == 0 ? "Complies" : devCount > 0 ? devCount + " deviation" + (devCount == 1 ? "" : "s") : issues.Count + " to clarify";
            // The compliance cell has a third entry only when rows exist, which makes the grid
            // draw its value as a chip coloured for that state.
            var rows = new List<string[][]> {
                new[] { new[] { "Manufacturer", SubmittalData.F(it, "manufacturer") }, new[] { "Model", SubmittalData.F(it, "model") }, new[] { "Quantity", SubmittalData.F(it, "quantity") } },
                new[] { new[] { "Specification section", SubmittalData.SectionNumber(SubmittalData.F(it, "spec_section")).Length > 0 ? SubmittalData.SectionNumber(SubmittalData.F(it, "spec_section")) : SubmittalData.F(it, "spec_section") }, new[] { "Pages in this document", from <= to ? from + " to " + to : "" },
                        rowsForItem == 0 ? new[] { "Compliance", "No requirements listed" } : new[] { "Compliance", status, issues.Count == 0 ? "Complies" : issues.Any(r => SubmittalData.Status(r[4]) == "Deviation") ? "Deviation" : "Clarify" } },
            };
            y = Grid(c, 54, y, 504, rows, 38) + 26;
            string notes = SubmittalData.F(it, "notes");
            if (notes.Length > 0)
            {
                // The notes box is 13.5 per wrapped line plus 34 for its heading and padding, and
                // the wrap width matches the paragraph's.
                float bh = SubFont.Wrap(notes, false, 10, 504 - 36).Count * 13.5f + 34;
                c.Rect(54, y, 504, bh, SOFT);
                c.Rect(54, y, 3, bh, AMBER);
                c.Text(54 + 18, y + 16, "Notes", true, 8.5f, INK);
                c.Para(54 + 18, y + 22, 504 - 36, notes, false, 10, INK, 1.35f);
                y += bh + 26;
            }
            if (issues.Count > 0)
            {
                c.Text(54, y, "Deviations and items to clarify", true, 10, INK);
                y += 8;
                var cols = new[] { new Col { Head = "Spec reference", W = 100 }, new Col { Head = "Requirement", W = 160 }, new Col { Head = "Status", W = 70 }, new Col { Head = "Note", W = 174 } };
                // The note column shows the Notes cell, or what was provided when Notes is empty;
                // column 2 becomes the status chip.
                var tbl = issues.Select(r => new[] { r[1], r[2], r[4], r[5].Trim().Length > 0 ? r[5] : r[3] }).ToList();
                // Only what fits above the foot of the page is drawn.
                List<int> cur = Paginate(tbl, cols, 8, 712 - y - 20, 1)[0];
                DrawTable(c, 54, y, cols, tbl, cur, 8, 2);
            }
        }

        /// <summary>The stamp at the top right of each manufacturer's page: the item, its
        /// tags, manufacturer and model, quantity and section.</summary>
        private static void Stamp(SubCanvas c, SubmittalData d, int no, Dictionary<string, string> it)
        {
            // Line one is the item number and up to eight tags with a "+n" count; line two is
            // manufacturer and model, quantity and section number.
            List<string> tags = Tags(it);
            string f1 = "Item " + no + (tags.Count > 0 ? "  ·  " + string.Join(", ", tags.Take(8)) + (tags.Count > 8 ? " +" + (tags.Count - 8) : "") : "");
            string f2 = (SubmittalData.F(it, "manufacturer") + " " + SubmittalData.F(it, "model")).Trim();
            if (SubmittalData.F(it, "quantity").Length > 0) f2 += "  ·  Qty " + SubmittalData.F(it, "quantity");
            if (SubmittalData.F(it, "spec_section").Length > 0)
                f2 += "  ·  Section " + (SubmittalData.SectionNumber(SubmittalData.F(it, "spec_section")).Length > 0
                    ? SubmittalData.SectionNumber(SubmittalData.F(it, "spec_section")) : SubmittalData.F(it, "spec_section"));
            // The stamp takes its width from the longer line, up to half the page.
            float maxW = Math.Min(300, c.W * 0.5f);
            f1 = SubFont.Fit(f1, true, 7.5f, maxW);
            f2 = SubFont.Fit(f2, false, 7, maxW);
            float w = Math.Max(SubFont.Width(f1, true, 7.5f), SubFont.Width(f2, false, 7)) + 20;
            // The stamp sits 12 from the right edge and 7 from the top, inside the 38 points of
            // room made above the page content.
            float x = c.W - 12 - w;
            float y = 7;
            c.Rect(x, y, w, 25, WHITE, AMBER, 0.9f);
            c.Rect(x, y, 3.5f, 25, AMBER);
            c.Text(x + 10, y + 10.5f, f1, true, 7.5f, INK);
            c.Text(x + 10, y + 20.5f, f2, false, 7, MUTED);
        }

        // ===================================================================
        // Substitution requests.
        // ===================================================================

        // A label and its answer, side by side, as many columns as the request has.
        private static List<string[]> Pairs(string s, int n)
        {
            // Each non-blank line becomes one row, with cells split on "|" or tab and trimmed.
            var rows = new List<string[]>();
            foreach (string raw in (s ?? "").Replace("\r", "").Split('\n'))
            {
                if (raw.Trim().Length == 0) continue;
                List<string> c = raw.Split('|', '\t').Select(x => x.Trim()).ToList();
                while (c.Count < n) c.Add("");
                // Short rows are padded with empty cells; extra cells are joined into the last
                // column, so for n 3 "Fan|A|B|C" gives "Fan", "A", "B | C".
                if (c.Count > n) c = c.Take(n - 1).Concat(new[] { string.Join(" | ", c.Skip(n - 1)) }).ToList();
                rows.Add(c.ToArray());
            }
            return rows;
        }

        /// <summary>
        /// A running cursor for pages that flow: the open page, its canvas, the y of the next line
        /// and the bookmarks collected so far. The helpers that take it call Need or NewPage before
        /// they draw.
        /// </summary>
        private sealed class Flow
        {
            public IntPtr Doc;
            public SubCanvas C;
            public float Y;
            public SubmittalData D;
            public string Title;
            public readonly List<KeyValuePair<string, int>> Marks = new List<KeyValuePair<string, int>>();

            // Open a page: the header, the continuation title if it is a continued
            // section, and where the text starts.
            public void NewPage(bool first)
            {
                // The previous page is finished first, so there is only ever one page open.
                Close();
                Pg = PdfEdit.FPDFPage_New(Doc, PdfEdit.FPDF_GetPageCount(Doc), PW, PH);
                if (Pg == IntPtr.Zero) throw new Exception("could not add a page");
                C = new SubCanvas(Doc, Pg);
                Header(C, D, Title, M);
                // A first page leaves Y at 96 for the caller's own title; a continued page prints
                // the title with "(continued)" and starts at 118.
                if (first) { Y = 96; return; }
                C.Text(54, 100, Title + " (continued)", true, 13, INK);
                Y = 118;
            }

            public void Need(float h)
            {
                // 730 is the lowest y flowing text may reach, above the footer band.
                if (Y + h > 730) NewPage(false);
            }

            // Generate a page's content and close it, as every other page here is closed.
            public void Close()
            {
                // Safe to call twice: a second call finds the handle zero and does nothing.
                if (Pg != IntPtr.Zero)
                {
                    PdfEdit.FPDFPage_GenerateContent(Pg);
                    PdfEdit.FPDF_ClosePage(Pg);
                    Pg = IntPtr.Zero;
                }
            }

            // The page the flow is open on, zero when none is.
            public IntPtr Pg = IntPtr.Zero;
        }

        // A heading with its rule, the manner the submittal's own pages set theirs.
        private static void FlowHeading(Flow f, string text)
        {
            // 48 points are required, so a heading is not left alone at the foot of a page without
            // at least a line or two after it.
            f.Need(48);
            f.Y += 10;
            f.C.Rect(54, f.Y + 1, 3, 12, AMBER);
            f.C.Text(64, f.Y + 11, text, true, 11, INK);
            f.Y += 22;
        }

        private static void FlowPara(Flow f, string text, bool bold, float size, int color)
        {
            // Blank lines are skipped; each paragraph is trimmed, wrapped to 504 and followed by 3
            // extra points.
            foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (paragraph.Trim().Length == 0) continue;
                foreach (string l in SubFont.Wrap(paragraph.Trim(), bold, size, 504))
                {
                    f.Need(size * 1.4f);
                    f.C.Text(54, f.Y + size, l, bold, size, color);
                    f.Y += size * 1.4f;
                }
                f.Y += 3;
            }
        }

        private static void FlowTable(Flow f, Col[] cols, List<string[]> rows)
        {
            // An empty table draws nothing at all, not even its heading row.
            if (rows.Count == 0) return;
            // With under 70 points left, the table starts on a new page rather than showing only
            // its heading row and a sliver.
            if (730 - f.Y < 70) f.NewPage(false);
            // The first part gets what is left above 730 less 18 for the heading row; later pages
            // get 594.
            List<List<int>> pages = Paginate(rows, cols, 8.6f, 730 - f.Y - 18, 594);
            for (int p = 0; p < pages.Count; p++)
            {
                // Each later part opens its own continued page before it is drawn; the cursor ends
                // 8 below the last row.
                if (p > 0) f.NewPage(false);
                f.Y = DrawTable(f.C, 54, f.Y, cols, rows, pages[p], 8.6f, -1) + 8;
            }
        }

        private static void CheckBox(SubCanvas c, float x, float y, string label)
        {
            // Unlike Box, the square's top sits at y and it has no tick, so the reviewer marks it
            // by hand.
            c.Rect(x, y, 9, 9, -1, INK, 0.8f);
            c.Text(x + 14, y + 8, label, false, 9, INK);
        }

        // Copies the project's own substitution request form pages into the document
        // and fills their blanks from form_fill; returns what went wrong, empty when
        // all went well.
        private static List<string> AddProjectForm(IntPtr doc, Dictionary<string, string> r, List<string> pdfs,
            Dictionary<int, Pdfium.Doc> docs, Dictionary<string, string> tokens, List<string> notes, List<int> formPages)
        {
            // Returns at the first problem; pages already copied before a failure stay in doc.
            var problems = new List<string>();
            string why;
            List<int[]> want = SubmittalData.Pages(SubmittalData.F(r, "form_pages"), out why);
            if (why != null) { problems.Add("form_pages: " + why); return problems; }
            if (want.Count == 0) { problems.Add("form_pages names no pages"); return problems; }
            // At most six pages, each named one by one; a whole-PDF entry (page 0) is refused.
            if (want.Count > 6 || want.Any(x => x[1] == 0))
            {
                problems.Add("form_pages: name the form's own pages (at most 6), e.g. 'PDF 1 p23-24'");
                return problems;
            }
            var copied = new List<int>();
            foreach (int[] w in want)
            {
                if (w[0] < 1 || w[0] > pdfs.Count)
                {
                    problems.Add("form_pages: there is no PDF " + w[0]);
                    return problems;
                }
                Pdfium.Doc src;
                if (!docs.TryGetValue(w[0], out src))
                {
                    src = new Pdfium.Doc(pdfs[w[0] - 1]);
                    docs[w[0]] = src;
                }
                // Page 0 has already been refused, so only a page past the end remains to check.
                if (w[1] > src.Pages)
                {
                    problems.Add("form_pages: PDF " + w[0] + " has pages 1 to " + src.Pages);
                    return problems;
                }
                // Each form page is copied to the end, one page per call, and its new index is
                // kept for the filler.
                int at = PdfEdit.FPDF_GetPageCount(doc);
                if (PdfEdit.Import(doc, src.H, new[] { w[1] - 1 }, at) == 0)
                {
                    problems.Add("could not copy PDF " + w[0] + " page " + w[1]);
                    return problems;
                }
                copied.Add(at);
            }
            // The pages are copied before this check, so an empty form_fill still leaves them in
            // doc.
            if (SubmittalData.F(r, "form_fill").Trim().Length == 0)
            {
                problems.Add("form_fill is empty: give one line per blank, 'Label as printed | answer'");
                return problems;
            }
            // The filler writes into the copied pages and returns its own problem messages, which
            // are added to the list.
            problems.AddRange(ProjectForm.Fill(doc, copied, SubmittalData.F(r, "form_fill"), tokens, notes));
            // The form pages are recorded only after filling; they get no footer later.
            formPages.AddRange(copied);
            return problems;
        }

        // The specified product's own pages after a request: from a file, or from
        // the pages product_data names in the given PDFs, at most 40.
        private static void AddProductData(Flow f, Dictionary<string, string> r, List<string> pdfs,
            Dictionary<int, Pdfium.Doc> docs, List<int> keep, string no, SubmittalPdf.Result res)
        {
            // A file path takes precedence over the named pages; a value that is a web address is
            // not treated as pages.
            string file = SubmittalData.F(r, "product_data_file");
            string named = SubmittalData.F(r, "product_data");
            if (file.Length == 0 && (named.Length == 0 || Regex.IsMatch(named, @"^https?://", RegexOptions.IgnoreCase)))
                return;
            // The flow's open page is finished first, so the imported pages follow it.
            f.Close();
            int start = PdfEdit.FPDF_GetPageCount(f.Doc);
            if (file.Length > 0)
            {
                // A missing file is skipped without any problem reported.
                if (!File.Exists(file)) return;
                using (var src = new Pdfium.Doc(file))
                {
                    // At most the first 40 pages of the file are copied.
                    int take = Math.Min(src.Pages, 40);
                    if (PdfEdit.Import(f.Doc, src.H, Enumerable.Range(0, take).ToArray(), start) == 0)
                    {
                        res.Problems.Add("request " + no + ": could not copy the product data");
                        return;
                    }
                }
            }
            else
            {
                string why;
                List<int[]> want = SubmittalData.Pages(named, out why);
                if (why != null || want.Count == 0) return;
                int at = start;
                foreach (int[] w in want.Take(40))
                {
                    // Bad PDF numbers, or no PDF list at all, skip that entry without a message.
                    if (pdfs == null || w[0] < 1 || w[0] > pdfs.Count) continue;
                    Pdfium.Doc src;
                    if (!docs.TryGetValue(w[0], out src))
                    {
                        src = new Pdfium.Doc(pdfs[w[0] - 1]);
                        docs[w[0]] = src;
                    }
                    // A whole-PDF entry takes up to its first 40 pages; a page past the end is
                    // skipped.
                    int[] which = w[1] == 0 ? Enumerable.Range(0, Math.Min(src.Pages, 40)).ToArray()
                        : w[1] <= src.Pages ? new[] { w[1] - 1 } : new int[0];
                    if (which.Length == 0) continue;
                    if (PdfEdit.Import(f.Doc, src.H, which, at) == 0)
                    {
                        res.Problems.Add("request " + no + ": could not copy PDF " + w[0] + " page " + w[1]);
                        return;
                    }
                    at += which.Length;
                }
            }
            int end = PdfEdit.FPDF_GetPageCount(f.Doc);
            // When nothing was copied, no bookmark is added.
            if (end == start) return;
            // The copied pages join keep (the form-page list in the caller), so they keep their
            // own feet and get no footer.
            for (int i = start; i < end; i++) keep.Add(i);
            f.Marks.Add(new KeyValuePair<string, int>("Request " + no + ": product data", start));
        }

        // A small substitution request form with labelled blanks, for testing the form filler.
        public static void SelfTestFormPage(string path)
        {
            // Draws a page with labels, rules and one box; "Date:" is printed twice, at two
            // heights, so the filler meets a repeated label.
            Pdfium.Init();
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            try
            {
                Draw(doc, PW, PH, c =>
                {
                    c.Text(54, 80, "SUBSTITUTION REQUEST FORM", true, 14, INK);
                    c.Text(54, 120, "Date:", false, 10, INK);
                    c.Line(88, 122, 300, 122, INK, 0.6f);
                    c.Text(54, 150, "Manufacturer:", false, 10, INK);
                    c.Line(126, 152, 330, 152, INK, 0.6f);
                    c.Text(345, 150, "Model #:", false, 10, INK);
                    c.Line(390, 152, 558, 152, INK, 0.6f);
                    c.Rect(54, 172, 9, 9, -1, INK, 0.8f);
                    c.Text(68, 180, "New Product", false, 10, INK);
                    c.Text(54, 220, "Date:", false, 10, INK);
                    c.Line(88, 222, 300, 222, INK, 0.6f);
                });
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, PdfEdit.Save(doc));
            }
            finally { PdfEdit.FPDF_CloseDocument(doc); }
        }

        // Fills the project's form into a scratch document only to report what would go wrong.
        public static List<string> TryProjectForm(Dictionary<string, string> r, List<string> pdfs, string office, string date, List<string> notes)
        {
            // Runs the form copy and fill on a new document that is never saved, turns any
            // exception into a single problem message, and always closes the document and the
            // source PDFs.
            Pdfium.Init();
            var docs = new Dictionary<int, Pdfium.Doc>();
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            try
            {
                return AddProjectForm(doc, r, pdfs, docs, new Dictionary<string, string> { { "date", date }, { "office", office } }, notes, new List<int>());
            }
            catch (Exception e)
            {
                return new List<string> { "the form pages could not be read (" + e.Message + ")" };
            }
            finally
            {
                PdfEdit.FPDF_CloseDocument(doc);
                foreach (Pdfium.Doc dx in docs.Values) dx.Dispose();
            }
        }

        /// <summary>Substitution requests as one package: a summary page, then for each
        /// request the project's own form copied in and filled where form_pages names
        /// it, a page with the specified and proposed products side by side, and the
        /// specified product's own pages.</summary>
        public static SubmittalPdf.Result BuildSubstitutions(List<Dictionary<string, string>> reqs, string office, string date,
            String outPath, List<string> pdfs)
        {
            // The package is a summary page and table, then for each request an optional project
            // form, an attached sheet or request page, and optional product data; the first
            // problem ends the build with nothing written.
            var res = new SubmittalPdf.Result();
            Pdfium.Init();
            if (reqs.Count == 0) { res.Problems.Add("no substitution requests"); return res; }
            // The first non-empty value among the requests, or "" when none has one; used for
            // project, to and contractor.
            Func<string, string> one = k => reqs.Select(r => SubmittalData.F(r, k)).FirstOrDefault(v => v.Length > 0) ?? "";
            string project = one("project"), to = one("to"), contractor = one("contractor");
            // A SubmittalData is built here only for Header and Footer to read the project, office
            // and title from.
            var d = new SubmittalData();
            d.Info["project"] = project;
            d.Info["office"] = office;
            d.Info["title"] = "Substitution requests";

            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            var docs = new Dictionary<int, Pdfium.Doc>();
            var formPages = new List<int>();
            var tokens = new Dictionary<string, string> { { "date", date }, { "office", office } };
            try
            {
                // The flow starts on the summary page, titled for the whole package.
                var f = new Flow { Doc = doc, D = d, Title = "Substitution requests" };
                f.NewPage(true);
                f.Marks.Add(new KeyValuePair<string, int>("Substitution requests", 0));
                f.C.Text(54, 118, "Substitution Requests", true, 24, INK);
                f.C.Text(54, 138, SubFont.Fit(project, false, 12, 504), false, 12, MUTED);
                // The grid's bottom plus 18 becomes the flow cursor for the intro paragraph.
                f.Y = Grid(f.C, 54, 156, 504, new List<string[][]>
                {
                    new[] { new[] { "To", to }, new[] { "Contractor", contractor }, new[] { "Date", date } },
                    new[] { new[] { "From", "CyreVan & Company" }, new[] { "Requests", reqs.Count.ToString(CultureInfo.InvariantCulture) }, new[] { "Office", office.Length > 0 ? office : "-" } },
                }, 36) + 18;
                // The intro text changes when any request uses the project's form.
                bool anyForm = reqs.Any(r => SubmittalData.F(r, "form_pages").Length > 0);
                f.Y = f.C.Para(54, f.Y, 504,
                    "CyreVan & Company asks the architect and engineer to review the substitutions below. "
                    + (anyForm ? "Each request is on the project's own substitution request form, followed by an attached sheet with the specified and proposed products side by side." : "Each request follows on its own page with the specified and proposed products side by side."), false, 10, INK, 1.35f) + 12;
                var subCols = new[] { new Col { Head = "#", W = 24, Bold = true }, new Col { Head = "Section", W = 110 }, new Col { Head = "Specified", W = 150 }, new Col { Head = "Proposed", W = 150 }, new Col { Head = "Tags", W = 70 } };
                // Requests are numbered 1..n in list order, matching the "Request n" numbers on
                // their own pages.
                var subRows = reqs.Select((r, i) => new[] { (i + 1).ToString(CultureInfo.InvariantCulture), (SubmittalData.F(r, "spec_section") + " " + SubmittalData.F(r, "paragraph")).Trim(), SubmittalData.F(r, "specified"), (SubmittalData.F(r, "proposed_manufacturer") + " " + SubmittalData.F(r, "proposed_model")).Trim(), SubmittalData.F(r, "tags") }).ToList();
                FlowTable(f, subCols, subRows);
                for (int i = 0; i < reqs.Count; i++)
                {
                    Dictionary<string, string> r = reqs[i];
                    string no = (i + 1).ToString(CultureInfo.InvariantCulture);
                    // Set before the request's pages open, so their headers show this request's
                    // section.
                    d.Info["spec_sections"] = SubmittalData.F(r, "spec_section");
                    string what = "Request " + no + ": " + SubmittalData.F(r, "proposed_manufacturer") + " " + SubmittalData.F(r, "proposed_model");
                    bool withForm = SubmittalData.F(r, "form_pages").Length > 0;

                    if (withForm)
                    {
                        // The flow's page is finished before the form pages are copied in after
                        // it.
                        f.Close();
                        int secStart = PdfEdit.FPDF_GetPageCount(doc);
                        List<string> why = AddProjectForm(doc, r, pdfs ?? new List<string>(), docs, tokens, new List<string>(), formPages);
                        // Any form problem stops the whole package; the caller gets the request
                        // number and every reason joined.
                        if (why.Count > 0) { res.Problems.Add("request " + no + ": " + string.Join("; ", why)); return res; }
                        f.Marks.Add(new KeyValuePair<string, int>(what + " (project form)", secStart));
                    }

                    // The title must be set before NewPage, since the header and any continued
                    // page use it.
                    f.Title = withForm ? "Attached sheet, substitution request " + no : "Substitution request " + no;
                    f.NewPage(true);
                    // The bookmark points at the page NewPage just added, the last one in the
                    // document.
                    f.Marks.Add(new KeyValuePair<string, int>(withForm ? "Request " + no + ": attached sheet" : what, PdfEdit.FPDF_GetPageCount(doc) - 1));
                    f.C.Text(54, 116, withForm ? "Attached Sheet" : "Substitution Request", true, 22, INK);
                    f.C.TextRight(558, 116, "Request " + no + " of " + reqs.Count, true, 11, AMBERDK);
                    f.C.Text(54, 134, SubFont.Fit(project, false, 11, 504), false, 11, MUTED);
                    f.Y = Grid(f.C, 54, 150, 504, new List<string[][]>
                    {
                        new[] { new[] { "To", to }, new[] { "Contractor", contractor }, new[] { "Date", date } },
                        new[] { new[] { "Specification section", SubmittalData.F(r, "spec_section") }, new[] { "Paragraph", SubmittalData.F(r, "paragraph") }, new[] { "Reply needed by", SubmittalData.F(r, "deadline") } },
                    }, 36) + 6;
                    if (withForm)
                    {
                        FlowPara(f, "Supporting information for request " + no + " on the project's substitution request form"
                            + (SubmittalData.F(r, "form_source").Length > 0 ? " (" + SubmittalData.F(r, "form_source") + ")" : "")
                            + ", including the point-by-point comparative data.", false, 9, MUTED);
                    }
                    FlowHeading(f, "Specified product");
                    FlowPara(f, SubmittalData.F(r, "specified"), false, 10, INK);
                    FlowHeading(f, "Proposed substitution");
                    FlowPara(f, (SubmittalData.F(r, "proposed_manufacturer") + " " + SubmittalData.F(r, "proposed_model")).Trim(), true, 12, INK);
                    string desc = SubmittalData.F(r, "proposed_description");
                    string facts = string.Join("   ·   ", new[] { SubmittalData.F(r, "tags").Length > 0 ? "Tags: " + SubmittalData.F(r, "tags") : "", SubmittalData.F(r, "quantity").Length > 0 ? "Quantity: " + SubmittalData.F(r, "quantity") : "" }.Where(x => x.Length > 0));
                    if (desc.Length > 0) FlowPara(f, desc, false, 10, INK);
                    if (facts.Length > 0) FlowPara(f, facts, false, 9, MUTED);
                    FlowHeading(f, "Reason for the request");
                    FlowPara(f, SubmittalData.F(r, "reason"), false, 10, INK);
                    FlowHeading(f, withForm ? "Point-by-point comparative data" : "Specified and proposed, side by side");
                    // The comparison lines become Feature / Specified / Proposed rows; extra cells
                    // go into the last column.
                    FlowTable(f, new[] { new Col { Head = "Feature", W = 140, Bold = true }, new Col { Head = "Specified", W = 182 }, new Col { Head = "Proposed", W = 182 } }, Pairs(SubmittalData.F(r, "comparison"), 3));
                    if (SubmittalData.F(r, "effects").Length > 0) { FlowHeading(f, "Effect on other work"); FlowPara(f, SubmittalData.F(r, "effects"), false, 10, INK); }
                    if (SubmittalData.F(r, "cost_time").Length > 0) { FlowHeading(f, "Cost and schedule"); FlowPara(f, SubmittalData.F(r, "cost_time"), false, 10, INK); }
                    // With the project form, its questions are answered on the form itself, so
                    // they are not repeated as a table here.
                    var questions = withForm ? new List<string[]>() : Pairs(SubmittalData.F(r, "form_questions"), 2);
                    if (questions.Count > 0)
                    {
                        FlowHeading(f, "Questions on the project's substitution request form");
                        if (SubmittalData.F(r, "form_source").Length > 0) FlowPara(f, "Form: " + SubmittalData.F(r, "form_source"), false, 8.5f, MUTED);
                        FlowTable(f, new[] { new Col { Head = "Question", W = 220, Bold = true }, new Col { Head = "Answer", W = 284 } }, questions);
                    }
                    var attached = SubmittalData.F(r, "attachments").Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    if (attached.Count > 0)
                    {
                        FlowHeading(f, "Attachments");
                        foreach (string t in attached) FlowPara(f, "•  " + t, false, 10, INK);
                    }
                    // A request on the project form ends here, with its product data after it and
                    // no review block.
                    if (withForm)
                    {
                        AddProductData(f, r, pdfs, docs, formPages, no, res);
                        if (res.Problems.Count > 0) return res;
                        continue;
                    }

                    // The review block: the company is named, and the reviewer's name,
                    // signature and date are left blank.
                    if (f.Y + 140 > PH - 44) f.NewPage(false);
                    // The review block needs about 140 points above PH - 44 (748); with less room
                    // it starts on a new page.
                    f.Y += 10;
                    f.Y = Grid(f.C, 54, f.Y, 504, new List<string[][]>
                    {
                        new[] { new[] { "Submitted by", "CyreVan & Company" }, new[] { "Name", "", "blank" }, new[] { "Signature", "", "blank" }, new[] { "Date", "", "blank" } },
                    }, 36) + 8;
                    float yy = f.Y;
                    f.C.Rect(54, yy, 504, 84, -1, INK, 0.9f);
                    f.C.Text(63, yy + 14, "For the architect or engineer", true, 9, INK);
                    CheckBox(f.C, 66, yy + 26, "Accepted");
                    CheckBox(f.C, 166, yy + 26, "Accepted as noted");
                    CheckBox(f.C, 306, yy + 26, "Not accepted");
                    CheckBox(f.C, 426, yy + 26, "Received too late");
                    f.C.Text(66, yy + 56, "By", false, 8, MUTED);
                    f.C.Line(84, yy + 57, 304, yy + 57, RULE);
                    f.C.Text(324, yy + 56, "Date", false, 8, MUTED);
                    f.C.Line(350, yy + 57, 546, yy + 57, RULE);
                    f.C.Text(66, yy + 75, "Remarks", false, 8, MUTED);
                    f.C.Line(104, yy + 76, 546, yy + 76, RULE);
                    f.Y = yy + 84;
                    // The product data follows the review block, and any copy failure stops the
                    // package.
                    AddProductData(f, r, pdfs, docs, formPages, no, res);
                    if (res.Problems.Count > 0) return res;
                }
                // The last flow page is finished before the pages are counted and footed.
                f.Close();
                int pages = PdfEdit.FPDF_GetPageCount(doc);
                d.Info["spec_sections"] = "";
                // The project's form pages and the copied product data keep their own
                // feet; every other page gets the footer.
                for (int i = 0; i < pages; i++)
                {
                    // Form pages and copied product data are skipped; every page drawn here gets a
                    // "Page i of n" footer counted over the whole package.
                    if (formPages.Contains(i)) continue;
                    IntPtr p = PdfEdit.FPDF_LoadPage(doc, i);
                    try
                    {
                        Footer(new SubCanvas(doc, p), d, i + 1, pages, false);
                        PdfEdit.FPDFPage_GenerateContent(p);
                    }
                    finally { PdfEdit.FPDF_ClosePage(p); }
                }
                byte[] bytes = PdfEdit.Save(doc);
                // Bookmarks come from the flow's marks; no links are passed for this package.
                bytes = PdfTail.Finish(bytes, f.Marks, "Substitution requests - " + project, "CyreVan & Company", "AI Search tool created by QuaveVan, made for CyreVan & Company.", null);
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                File.WriteAllBytes(outPath, bytes);
                res.Pages = pages;
                res.Path = outPath;
            }
            finally
            {
                PdfEdit.FPDF_CloseDocument(doc);
                foreach (Pdfium.Doc dx in docs.Values) dx.Dispose();
            }
            return res;
        }

    }
}
