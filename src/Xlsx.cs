using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyreVan.AISearch
{
    // The smallest workbook Excel opens without complaint: one sheet per list, every cell an
    // inline string. FactsJobs.FromWorkbook reads the "Enter in FACTS" sheet back with plain
    // patterns, so the layout here is kept to what it expects: the sheet's name written before
    // its r:id, every row closed with </row>, cell references on every cell, the title alone in
    // A1, the column names in the row under it, and an empty cell left without a value.
    internal static class Xlsx
    {
        public sealed class Sheet
        {
            public string Name, Title;
            public string[] Cols;
            public double[] Widths;                   // Excel character widths, one per column
            public List<string[]> Rows;
            public int GroupBy = -1;                  // column whose runs of equal values are shaded alike
        }

        // Style numbers below index cellXfs in styles.xml.
        const int TitleStyle = 1, HeadStyle = 2, CellStyle = 3, BandStyle = 4, CreditStyle = 5;

        public static void Write(string path, List<Sheet> sheets, string creditLine)
        {
            var parts = new List<KeyValuePair<string, byte[]>>();
            Action<string, string> add = (name, xml) => parts.Add(new KeyValuePair<string, byte[]>(name,
                Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml)));
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

            add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                string.Concat(sheets.Select((s, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) +
                    ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) +
                "</Types>");
            add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"" + Rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            add("xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>" +
                string.Concat(sheets.Select((s, i) => "<sheet name=\"" + Esc(s.Name) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) +
                "</sheets></workbook>");
            add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                string.Concat(sheets.Select((s, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + Rel +
                    "/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>")) +
                "<Relationship Id=\"rId" + (sheets.Count + 1) + "\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/></Relationships>");
            // Fonts: normal, title, bold, small grey italic. Fills 0 and 1 are the two Excel
            // requires; 2 is the header, 3 the shading of every other group.
            add("xl/styles.xml", "<styleSheet xmlns=\"" + Main + "\">" +
                "<fonts count=\"4\"><font><sz val=\"10\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"13\"/><name val=\"Calibri\"/></font>" +
                "<font><b/><sz val=\"10\"/><name val=\"Calibri\"/></font><font><i/><sz val=\"9\"/><color rgb=\"FF808080\"/><name val=\"Calibri\"/></font></fonts>" +
                "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
                "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFDCE6F1\"/></patternFill></fill>" +
                "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFF2F2F2\"/></patternFill></fill></fills>" +
                "<borders count=\"2\"><border/><border><bottom style=\"thin\"><color rgb=\"FF808080\"/></bottom></border></borders>" +
                "<cellStyleXfs count=\"1\"><xf/></cellStyleXfs><cellXfs count=\"6\"><xf/>" +
                "<xf fontId=\"1\" applyFont=\"1\"/>" +
                "<xf fontId=\"2\" fillId=\"2\" borderId=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
                "<xf applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
                "<xf fillId=\"3\" applyFill=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
                "<xf fontId=\"3\" applyFont=\"1\"/></cellXfs></styleSheet>");

            for (int i = 0; i < sheets.Count; i++)
            {
                Sheet s = sheets[i];
                StringBuilder x = new StringBuilder("<worksheet xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\">");
                // Printed, a list runs down landscape pages one page wide.
                x.Append("<sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>");
                // The title and header stay in view while the list scrolls.
                x.Append("<sheetViews><sheetView workbookViewId=\"0\"" + (i == 0 ? " tabSelected=\"1\"" : "") +
                    "><pane ySplit=\"2\" topLeftCell=\"A3\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
                if (s.Widths != null && s.Widths.Length > 0)
                    x.Append("<cols>" + string.Concat(s.Widths.Select((w, c) => "<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" +
                        w.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>")) + "</cols>");
                x.Append("<sheetData>");
                int r = 1;
                int n = s.Cols == null ? 0 : s.Cols.Length;
                Row(x, r++, new[] { s.Title }, TitleStyle, 0);
                Row(x, r++, s.Cols ?? new string[0], HeadStyle, n);
                bool band = false;
                string prev = null;
                foreach (string[] cells in s.Rows ?? new List<string[]>())
                {
                    if (s.GroupBy >= 0)
                    {
                        string g = s.GroupBy < cells.Length ? cells[s.GroupBy] ?? "" : "";
                        if (prev != null && !string.Equals(g, prev, StringComparison.OrdinalIgnoreCase)) band = !band;
                        prev = g;
                    }
                    Row(x, r++, cells, band ? BandStyle : CellStyle, n);
                }
                // The credit sits below the list, one row clear of it, with column C left empty so
                // a reader of the FACTS sheet skips it as a note.
                if (!string.IsNullOrEmpty(creditLine)) Row(x, r + 1, new[] { creditLine }, CreditStyle, 0);
                x.Append("</sheetData>");
                x.Append("<pageMargins left=\"0.4\" right=\"0.4\" top=\"0.5\" bottom=\"0.5\" header=\"0.3\" footer=\"0.3\"/>");
                x.Append("<pageSetup orientation=\"landscape\" fitToWidth=\"1\" fitToHeight=\"0\"/>");
                x.Append("</worksheet>");
                add("xl/worksheets/sheet" + (i + 1) + ".xml", x.ToString());
            }

            MemoryStream ms = new MemoryStream();
            Zip.Write(ms, parts);
            // Built in memory first: Zip takes offsets from the stream position, and a workbook
            // open in Excel fails here with an IOException before anything is half written.
            File.WriteAllBytes(path, ms.ToArray());
        }

        // One row. An empty cell carries only its style (so shading runs the full width, and the
        // Entered cell reads back as not ticked); cells go out to at least the header's width.
        static void Row(StringBuilder x, int r, string[] cells, int style, int width)
        {
            x.Append("<row r=\"" + r + "\">");
            for (int c = 0; c < Math.Max(cells.Length, width); c++)
            {
                string v = c < cells.Length ? cells[c] ?? "" : "";
                x.Append("<c r=\"" + Col(c) + r + "\" s=\"" + style + "\"" + (v.Length == 0 ? "/>"
                    : " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(v) + "</t></is></c>"));
            }
            x.Append("</row>");
        }

        // 0 -> "A", 25 -> "Z", 26 -> "AA".
        static string Col(int c) { return (c >= 26 ? Col(c / 26 - 1) : "") + (char)('A' + c % 26); }

        // XML text: the five entities, and control characters XML cannot hold dropped.
        static string Esc(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch < ' ' && ch != '\n' && ch != '\t') continue;
                if (ch == '\uFFFE' || ch == '\uFFFF') continue;
                b.Append(ch == '&' ? "&amp;" : ch == '<' ? "&lt;" : ch == '>' ? "&gt;" : ch == '"' ? "&quot;" : ch.ToString());
            }
            return b.ToString();
        }
    }
}
