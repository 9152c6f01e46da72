/*
 * Adds bookmarks, page links and a document info dictionary to a PDF by appending one incremental
 * update after its unchanged bytes. Finish reads the xref section named by the last startxref and
 * its trailer, then uses those object offsets to fetch object text and walk the page tree into an
 * ordered page list. New and rewritten objects go into a buffer, and emit records each one's final
 * byte offset. A new xref and a trailer that links back through /Prev close the update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch {
    static class PdfTail {
        /// <summary>
        /// Writes a hex string that starts with the FEFF byte order mark and has four hex digits
        /// per UTF-16 unit of the cleaned text, so "Ab" becomes &lt;FEFF00410062&gt;.
        /// </summary>
        static string Esc(string s) { var sb = new StringBuilder("<FEFF"); foreach (var c in SubFont.Clean(s)) sb.Append(((int)c).ToString("X4")); sb.Append(">"); return sb.ToString(); }
        // Parse the classic xref table, walk /Root /Pages, add an /Outlines
        // chain plus per-page /Link annotations, and append one incremental
        // update. Each link is {page, x1, y1, x2, y2, destPage} in PDF user
        // units (origin bottom-left, y up). Anything unreadable returns the
        // original bytes.
        public static byte[] Finish(byte[] pdf, List<KeyValuePair<string, int>> marks, string title, string author, string creator, List<float[]> links = null) {
            // Code page 28591 is ISO-8859-1, which maps each byte to exactly one char. Every index
            // into text is therefore a byte offset into pdf, and the appended text converts back
            // byte for byte.
            var text = Encoding.GetEncoding(28591).GetString(pdf);
            int startxref = text.LastIndexOf("startxref", StringComparison.Ordinal);
            if (startxref < 0) return pdf;
            int xrefStart = int.Parse(
                Regex.Match(text.Substring(startxref), @"startxref\s+(\d+)").Groups[1].Value);

            // --- classic uncompressed xref chain ---
            var off = new Dictionary<int, int>();
            // Only a classic table that starts with the keyword xref is read; a cross-reference
            // stream at that offset makes Finish return the input unchanged.
            var mh = Regex.Match(text.Substring(xrefStart), @"^xref\s+");
            if (!mh.Success) return pdf;
            int size = 0;
            int rootRef = -1;
            int pos = xrefStart + mh.Length;
            Match trailer;
            while (true) {
                // Each subsection header is "first count" on its own line. When the trailer
                // keyword comes next, the match fails and the loop ends.
                var sec = Regex.Match(
                    text.Substring(pos, System.Math.Min(64, text.Length - pos)),
                    @"^(\d+) (\d+)\s*\r?\n");
                if (!sec.Success) break;
                int first = int.Parse(sec.Groups[1].Value);
                int cnt = int.Parse(sec.Groups[2].Value);
                pos += sec.Length;
                for (int i = 0; i < cnt; i++) {
                    // Every entry is exactly 20 bytes, so column 17 holds n for an object in use
                    // or f for a free one; only offsets of objects in use are kept.
                    string row = text.Substring(pos, 20);
                    if (row[17] == 'n') off[first + i] = int.Parse(row.Substring(0, 10));
                    pos += 20;
                }
                // Ends one past the highest listed number: for sections "0 6" and "12 3" it is 15.
                // The trailer's /Size can only raise it.
                size = Math.Max(size, first + cnt);
            }
            trailer = Regex.Match(
                text.Substring(pos, System.Math.Min(4000, text.Length - pos)),
                @"trailer\s*<<(.*?)>>\s*startxref", RegexOptions.Singleline);
            if (!trailer.Success) return pdf;
            var mroot = Regex.Match(trailer.Groups[1].Value, @"/Root\s+(\d+)\s+0\s+R");
            if (!mroot.Success) return pdf;
            rootRef = int.Parse(mroot.Groups[1].Value);
            var msize = Regex.Match(trailer.Groups[1].Value, @"/Size\s+(\d+)");
            if (msize.Success)
                size = Math.Max(size, int.Parse(msize.Groups[1].Value));

            // Yields the text from the recorded offset up to the next endobj. It yields null when
            // the number is absent from this section.
            Func<int, string> obj = n => {       // full object text for "n 0 obj"
                int o; if (!off.TryGetValue(n, out o)) return null;
                int e = text.IndexOf("endobj", o, StringComparison.Ordinal);
                return e < 0 ? null : text.Substring(o, e - o);
            };

            // --- page list: walk the page tree in order ---
            string rootObj = obj(rootRef); if (rootObj == null) return pdf;
            var mpages = Regex.Match(rootObj, @"/Pages\s+(\d+)\s+0\s+R");
            if (!mpages.Success) return pdf;
            var pages = new List<int>();
            Action<int, int> walk = null;
            // Walks depth first in /Kids order, so page index 0 is the first page. It descends
            // only into nodes that have both /Type /Pages and a /Kids array; every other reachable
            // node counts as a page.
            walk = (n, depth) => {
                if (depth > 30) return;               // cycle / pathological tree
                var o = obj(n); if (o == null) return;
                var mk = Regex.Match(o, @"/Kids\s*\[([^\]]*)\]");
                bool isPages = Regex.IsMatch(o, @"/Type\s*/Pages\b");
                if (mk.Success && isPages) {
                    foreach (Match r in Regex.Matches(mk.Groups[1].Value, @"(\d+)\s+0\s+R"))
                        walk(int.Parse(r.Groups[1].Value), depth + 1);
                } else pages.Add(n);
            };
            walk(int.Parse(mpages.Groups[1].Value), 0);
            if (pages.Count == 0) return pdf;

            // --- marks: only jump to real pages ---
            var outB = new StringBuilder();
            var newOff = new SortedDictionary<int, int>();
            int baseLen = pdf.Length;
            // Writes the newline first and takes the offset after it, so the offset points at the
            // "n 0 obj" line. Reusing an existing number replaces that object for readers of the
            // update.
            Action<int, string> emit = (num, body) => {
                outB.Append("\n");
                newOff[num] = baseLen + outB.Length;
                outB.Append(num).Append(" 0 obj\n").Append(body).Append("\nendobj");
            };
            var good = marks.Where(m => m.Value >= 0 && m.Value < pages.Count).ToList();

            // With /Size 40 and three marks: the outline root is 40, its items are 41 to 43, Info
            // is 44, and link annotations start at 45. Outline numbers are reserved even when no
            // mark survives.
            int nextObj = size;            // objects we add start at /Size
            int n0Outlines = nextObj++;                // Outlines root
            int n0Items = nextObj; nextObj += good.Count;   // outline items
            int info = nextObj++;                   // Info with Title
            foreach (var grp in (links ?? new List<float[]>()).Where(l =>
                (int)l[0] >= 0 && (int)l[0] < pages.Count &&
                (int)l[5] >= 0 && (int)l[5] < pages.Count).GroupBy(l => (int)l[0])) {
                var pb = obj(pages[grp.Key]); if (pb == null) continue;
                int d0 = pb.IndexOf("<<", StringComparison.Ordinal), d1 = pb.LastIndexOf(">>", StringComparison.Ordinal);
                // Skips a page whose dictionary can't be delimited or that already mentions
                // /Annots, and emits no annotations for it.
                if (d0 < 0 || d1 < d0 || pb.IndexOf("/Annots", StringComparison.Ordinal) >= 0) continue;
                var arefs = new List<int>();
                foreach (var l in grp) {
                    arefs.Add(nextObj);
                    // Writes each Rect value with at most two decimals in invariant culture, so
                    // 72.456 becomes 72.46 and 100 stays 100.
                    emit(nextObj++, "<< /Type /Annot /Subtype /Link /Rect [" +
                        string.Join(" ", new[] { l[1], l[2], l[3], l[4] }.Select(v => v.ToString("0.##",
                        CultureInfo.InvariantCulture))) + "] /Border [0 0 0] /F 4 /Dest [" +
                        pages[(int)l[5]] + " 0 R /Fit] >>");
                }
                // Copies the page dictionary without its last >>, appends the /Annots array and
                // closes it again under the page's own object number.
                emit(pages[grp.Key], pb.Substring(d0, d1 - d0) + " /Annots [" +
                    string.Join(" ", arefs.Select(i => i + " 0 R")) + "] >>");
            }
            if (good.Count > 0) {
                emit(n0Outlines, "<< /Type /Outlines /First " + n0Items + " 0 R /Last " +
                     (n0Items + good.Count - 1) + " 0 R /Count " + good.Count + " >>");
                for (int i = 0; i < good.Count; i++) {
                    // Items form one flat sibling list in mark order, linked by /Prev and /Next,
                    // with no link past either end.
                    var sb = new StringBuilder("<< /Title " + Esc(good[i].Key) +
                        " /Parent " + n0Outlines + " 0 R");
                    if (i > 0) sb.Append(" /Prev " + (n0Items + i - 1) + " 0 R");
                    if (i < good.Count - 1) sb.Append(" /Next " + (n0Items + i + 1) + " 0 R");
                    sb.Append(" /Dest [" + pages[good[i].Value] + " 0 R /Fit] >>");
                    emit(n0Items + i, sb.ToString());
                }
            }

            var now = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            emit(info, "<< /Title " + Esc(title) +
                 (String.IsNullOrEmpty(author) ? "" : " /Author " + Esc(author + ", CyreVan & Company")) +
                 " /Creator " + Esc(creator) +
                 " /Producer " + Esc("AI Search " + U.Version) +
                 " /CreationDate (D:" + now + ") >>");

            // --- re-emit the Root dictionary with the two added keys ---
            var rootBody = rootObj.Substring(rootObj.IndexOf("<<", StringComparison.Ordinal));
            // Any existing /Outlines or /PageMode is removed before re-adding, so the dictionary
            // never holds a key twice; with nothing to add, the document's own are kept.
            if (good.Count > 0) rootBody = Regex.Replace(rootBody, @"/(Outlines|PageMode)\s+(\d+\s+0\s+R|/\w+)", "").Trim();
            // Inserts the new keys before a fresh >>, so "<< /Type /Catalog /Pages 2 0 R >>"
            // becomes "<< /Type /Catalog /Pages 2 0 R /Outlines 40 0 R /PageMode /UseOutlines >>".
            int rdEnd = rootBody.LastIndexOf(">>", StringComparison.Ordinal);
            rootBody = rootBody.Substring(0, rdEnd) +
                (good.Count > 0 ? " /Outlines " + n0Outlines + " 0 R /PageMode /UseOutlines" : "") + " >>";
            emit(rootRef, rootBody);

            // --- incremental xref + trailer ---
            outB.Append("\n");
            int xrefOff = baseLen + outB.Length;
            outB.Append("xref\n");
            var nums = newOff.Keys.ToList();
            int k = 0;
            // Consecutive numbers share a subsection: keys 2, 40, 41, 42 and 44 give the headers
            // "2 1", "40 3" and "44 1". Each row keeps the 20 byte size.
            while (k < nums.Count) {
                int e = k;
                while (e + 1 < nums.Count && nums[e + 1] == nums[e] + 1) e++;
                outB.Append(nums[k]).Append(' ').Append(e - k + 1).Append('\n');
                for (int i = k; i <= e; i++) outB.Append(newOff[nums[i]].ToString("D10")).Append(" 00000 n \n");
                k = e + 1;
            }
            // /Prev lets readers find every object this update does not replace.
            outB.Append("trailer\n<< /Size " + nextObj + " /Root " + rootRef + " 0 R /Info " + info +
                 " 0 R /Prev " + xrefStart + " >>\nstartxref\n" + xrefOff + "\n%%EOF\n");

            var add = Encoding.GetEncoding(28591).GetBytes(outB.ToString());
            var final = new byte[pdf.Length + add.Length];
            Buffer.BlockCopy(pdf, 0, final, 0, pdf.Length);
            Buffer.BlockCopy(add, 0, final, pdf.Length, add.Length);
            return final;
        }
    }
}
