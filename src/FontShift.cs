using System;
using System.Linq;
using System.Text;

namespace CyreVan.AISearch
{
    // pdfium decodes a few drawing fonts' bytes to low codes sitting 29 below the real
    // characters. Shift moves them back; a tab becomes '&', 0x83 a degree sign and 0x91
    // a diameter sign. Fix only looks at text that contains control bytes and applies
    // the shift to the lines that read better afterwards.
    internal static class FontShift
    {
        public static string Shift(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Space, CR and LF pass through, so line structure and word breaks survive the
                // shift.
                if (c == ' ' || c == '\r' || c == '\n') sb.Append(c);
                else if (c == '\t') sb.Append('&');
                else if (c == 0x83) sb.Append('\u00B0');            // degree sign
                else if (c == 0x91) sb.Append('\u00D8');            // diameter
                else if (c >= 0x01 && c <= 0x61) sb.Append((char)(c + 29));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static double Letters(string s)
        {
            int n = 0, a = 0;
            foreach (char c in s)
                if (!char.IsWhiteSpace(c)) { n++; if (char.IsLetter(c)) a++; }
            // Returns the share of non-whitespace characters that are letters, with 0 for an empty
            // or whitespace-only line.
            return n == 0 ? 0 : (double)a / n;
        }

        static bool HasControl(string s)
        {
            foreach (char c in s)
                if (c < 0x20 && c != '\t' && c != '\r' && c != '\n' && c != 0x02) return true;
            return false;
        }

        public static string Fix(string text)
        {
            // Text with no control bytes comes back unchanged, as the same instance.
            if (string.IsNullOrEmpty(text) || !HasControl(text)) return text;
            var lines = text.Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                string shifted = Shift(line);
                double wordsBefore = Letters(line), wordsAfter = Letters(shifted);
                // A decode struck as control bytes, or text that only decodes to words once shifted;
                // a line of digits and punctuation alone (a page number) is taken as printed.
                bool numeric = line.All(c => char.IsWhiteSpace(c) || char.IsDigit(c) || char.IsPunctuation(c));
                if (HasControl(line) && wordsAfter >= wordsBefore || (wordsBefore < 0.5 && wordsAfter > 0.7 && !numeric))
                {
                    lines[i] = shifted + lines[i].Substring(line.Length); // keep any trailing \r
                    changed = true;
                }
            }
            return changed ? string.Join("\n", lines) : text;
        }
    }
}
