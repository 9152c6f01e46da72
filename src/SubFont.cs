using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyreVan.AISearch
{
    // Measures and prepares text for what SubCanvas draws. The pages use the standard Helvetica
    // and Helvetica-Bold with WinAnsi encoding and no widths of their own in the file, so a viewer
    // advances each glyph by the fonts' published metric width, unkerned. Width uses the same
    // numbers, so a run placed after another, a right edge or a dot leader lands where the text
    // really ends. (PDFium's built-in stand-in font agrees on all but « » › € and bold @.)
    internal static class SubFont
    {
        // Advance widths in 1/1000 of the font size for WinAnsi codes 32..255, from the
        // Helvetica-compatible Nimbus Sans AFM files. Codes WinAnsi leaves unused carry the
        // bullet's width, as viewers draw a bullet there.
        static readonly short[] Regular =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,   // 32
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,   // 48
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,   // 64
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,   // 80
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,   // 96
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 350,   // 112
            556, 350, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,   // 128
            350, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 350, 500, 667,   // 144
            278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,   // 160
            400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,   // 176
            667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,   // 192
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,   // 208
            556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,   // 224
            556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,   // 240
        };
        static readonly short[] Bold =
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,   // 32
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,   // 48
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,   // 64
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,   // 80
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,   // 96
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 350,   // 112
            556, 350, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,   // 128
            350, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 350, 500, 667,   // 144
            278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,   // 160
            400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,   // 176
            722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,   // 192
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,   // 208
            556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,   // 224
            611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,   // 240
        };

        // WinAnsi codes 128..159, where it differs from Latin-1 ('\0' = unused code).
        const string High = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0" +
                            "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

        // Stand-ins for characters WinAnsi has no code for; Helvetica would print each as "ÿ".
        // Other letters lose their accents (or their compatibility form) in Clean, else become '?'.
        static readonly Dictionary<char, string> Swap = new Dictionary<char, string>
        {
            { '≥', ">=" }, { '≤', "<=" }, { '≠', "!=" }, { '≈', "~" }, { '→', "->" }, { '←', "<-" },
            { '\u2212', "-" }, { '\u2010', "-" }, { '\u2011', "-" }, { '\u2012', "-" }, { '\u2015', "—" },   // minus, hyphens, bar
            { '′', "'" }, { '″', "\"" }, { '✓', "x" }, { '✔', "x" }, { '☐', "[ ]" }, { '□', "[ ]" }, { '❑', "[ ]" },
            { '☒', "[x]" }, { '☑', "[x]" }, { '\u03BC', "µ" }, { 'Δ', "delta" }, { '\u03A9', "ohm" }, { '⁄', "/" },   // Greek mu, Omega
        };

        // The WinAnsi code of a character, or -1 when it has none.
        static int Code(char ch)
        {
            if ((ch >= 32 && ch < 127) || (ch >= 160 && ch <= 255)) return ch;
            int i = ch == '\0' ? -1 : High.IndexOf(ch);
            return i >= 0 ? 128 + i : -1;
        }

        /// <summary>The text as WinAnsi can show it: line breaks kept, other controls and
        /// invisible characters dropped, every other character outside WinAnsi replaced.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s) Put(b, ch, true);
            return b.ToString();
        }

        static void Put(StringBuilder b, char ch, bool decompose)
        {
            string sw;
            if (ch == '\n') b.Append('\n');
            else if (ch == '\t') b.Append(' ');
            else if (char.IsControl(ch)) { }                                        // \r and the rest
            else if (char.IsWhiteSpace(ch)) b.Append(' ');                          // no-break and thin spaces
            // Zero-width and soft-hyphen characters, and surrogates: emoji would otherwise leave
            // half pairs that break the UTF-16 strings PdfTail writes.
            else if (char.IsSurrogate(ch) || CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.Format) { }
            else if (Code(ch) >= 0) b.Append(ch);
            else if (Swap.TryGetValue(ch, out sw)) b.Append(sw);
            else if (decompose)
            {
                // "ő" -> "o", "⅛" -> "1⁄8" -> "1/8"; a letter with no plain form ends as '?'.
                foreach (char d in ch.ToString().Normalize(NormalizationForm.FormKD))
                    if (CharUnicodeInfo.GetUnicodeCategory(d) != UnicodeCategory.NonSpacingMark) Put(b, d, false);
            }
            else b.Append('?');
        }

        // Width of text already cleaned.
        static float Measure(string s, bool bold, float size)
        {
            short[] t = bold ? Bold : Regular;
            int sum = 0;
            foreach (char ch in s) { int c = Code(ch); if (c >= 32) sum += t[c - 32]; }
            // Linear in size, so a caller can solve for the size that makes a text a given width.
            return sum * size / 1000f;
        }

        /// <summary>Advance width in points of the text as SubCanvas.Text draws it.</summary>
        public static float Width(string s, bool bold, float size) { return Measure(Clean(s), bold, size); }

        /// <summary>Lines no wider than maxWidth: breaks at spaces and at every line break, and
        /// cuts a word longer than a whole line. Blank text gives no lines.</summary>
        public static List<string> Wrap(string s, bool bold, float size, float maxWidth)
        {
            List<string> lines = new List<string>();
            s = Clean(s).Trim();
            if (s.Length == 0) return lines;
            foreach (string para in s.Split('\n'))
            {
                string line = "";
                foreach (string word in para.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string w = word, trial = line.Length == 0 ? w : line + " " + w;
                    if (Measure(trial, bold, size) <= maxWidth) { line = trial; continue; }
                    if (line.Length > 0) lines.Add(line);
                    // Narrow table columns get long part numbers and links: they are cut where the
                    // line is full (at least one character per line, so this always ends).
                    while (w.Length > 1 && Measure(w, bold, size) > maxWidth)
                    {
                        int n = 1;
                        while (n < w.Length - 1 && Measure(w.Substring(0, n + 1), bold, size) <= maxWidth) n++;
                        lines.Add(w.Substring(0, n));
                        w = w.Substring(n);
                    }
                    line = w;
                }
                lines.Add(line);                      // an empty line between paragraphs stays
            }
            return lines;
        }

        /// <summary>One line no wider than maxWidth: the text itself when it fits, otherwise the
        /// longest start of it that fits with "..." after it.</summary>
        public static string Fit(string s, bool bold, float size, float maxWidth)
        {
            s = Clean(s).Replace('\n', ' ');
            if (Measure(s, bold, size) <= maxWidth) return s;
            float room = maxWidth - Measure("...", bold, size);
            if (room < 0) return "";
            int n = 0;
            for (float w = 0; n < s.Length; n++)
            {
                w += Measure(s.Substring(n, 1), bold, size);
                if (w > room) break;
            }
            return s.Substring(0, n).TrimEnd() + "...";
        }
    }
}
