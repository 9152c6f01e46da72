/*
 * Exercises the program's PDF, submittal and list features through the same entry points their
 * callers use. Each test builds its own inputs on the fly, mostly through Make, which draws lines
 * of text with SubCanvas and saves them through PdfEdit. It then runs the feature and reads the
 * result back through PDFium, the raw file bytes or the program's own readers. Each test instance
 * gets a scratch folder that the constructor creates and Dispose deletes. The static constructor
 * redirects the program's data folder once for the whole class, before any test runs. Outline and
 * PageText are small readers that the assertions use for bookmarks and page text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CyreVan.AISearch;
using Xunit;

namespace CyreVan.AISearch.Tests
{
    // The PDF jobs run through the classes their callers use, on PDFs each test draws itself.
    public class PdfTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder and never
        /// sees another test's files; the "N" format gives the GUID without dashes.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pdftests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A static constructor runs once, before the first instance is made, so the variable is
        /// already set when any test first reaches the program's data paths.
        /// </summary>
        static PdfTests()
        {
            // The program keeps its data (PDF engine copy, FACTS lists, line cards) under the
            // user's local data folder: point that at a scratch folder for the tests.
            string data = Path.Combine(Path.GetTempPath(), "pdftests-data");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Starts each run with no facts lists left over from an earlier run; the empty catch
            // covers the folder not existing yet.
            try { Directory.Delete(Path.Combine(data, "CyreVan", "AISearch", "facts"), true); } catch { }
        }

        public PdfTests() { Directory.CreateDirectory(dir); }
        /// <summary>
        /// Deletion errors are swallowed, so a file still held open at the end of a test cannot
        /// turn a pass into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Two PDFium exports bound here for the tests alone: the character origin gives a glyph's
        /// baseline point in page space, and SetRotation sets the page's turn in quarter turns from
        /// 0 to 3.
        /// </summary>
        [DllImport("pdfium.dll")] static extern int FPDFText_GetCharOrigin(IntPtr tp, int index, out double x, out double y);
        [DllImport("pdfium.dll")] static extern void FPDFPage_SetRotation(IntPtr page, int rotate);

        // A test PDF: each page is a list of lines, 11 pt from the top left; a line starting with
        // '!' is drawn 48 pt bold at the bottom right, where a drawing carries its sheet number.
        internal static string Make(string path, float w, float h, params string[][] pages)
        {
            // The document is built in memory; nothing reaches the file until every page has been
            // generated and closed.
            Pdfium.Init();
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            for (int i = 0; i < pages.Length; i++)
            {
                // Passing i as the index appends each page after the previous one; w and h are in
                // points.
                IntPtr p = PdfEdit.FPDFPage_New(doc, i, w, h);
                var c = new SubCanvas(doc, p);
                // Line k is drawn at 80 + 16k from the top, so the third line (k = 2) sits at 112.
                // A '!' line still uses up its k, so any line after it is spaced as if the '!'
                // line held a slot. The bold line starts 300 pt left of the right edge and 60 pt
                // above the bottom.
                for (int k = 0; k < pages[i].Length; k++)
                    if (pages[i][k].StartsWith("!")) c.Text(w - 300, h - 60, pages[i][k].Substring(1), true, 48, 0);
                    else c.Text(60, 80 + 16 * k, pages[i][k], false, 11, 0);
                // GenerateContent writes the objects added through SubCanvas into the page's
                // content; without it, the page would be saved without them.
                PdfEdit.FPDFPage_GenerateContent(p);
                PdfEdit.FPDF_ClosePage(p);
            }
            // The bytes are taken before CloseDocument, because the handle is no longer usable
            // after it.
            File.WriteAllBytes(path, PdfEdit.Save(doc));
            PdfEdit.FPDF_CloseDocument(doc);
            return path;
        }

        /// <summary>
        /// Reads bookmark titles by scanning the raw file rather than through PDFium. It finds only
        /// titles stored as uncompressed hex strings in uppercase that start with the UTF-16BE
        /// byte-order mark FEFF. For example, &lt;FEFF0043006F&gt; yields the bytes 00 43 00 6F and
        /// the title "Co".
        /// </summary>
        static List<string> Outline(string pdf)
        {
            // Code page 28591 is Latin-1, which maps each byte to exactly one char, so the regex
            // sees the file byte for byte.
            var raw = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(pdf));
            return Regex.Matches(raw, @"/Title\s*<FEFF([0-9A-F]*)>").Cast<Match>()
                .Select(m => Encoding.BigEndianUnicode.GetString(Enumerable.Range(0, m.Groups[1].Value.Length / 2)
                    .Select(i => Convert.ToByte(m.Groups[1].Value.Substring(i * 2, 2), 16)).ToArray())).ToList();
        }

        /// <summary>
        /// The page index is zero-based, as the checks against res.Pages - 1 show; the sheet number
        /// that Doc.Text reports through its out parameter is dropped.
        /// </summary>
        static string PageText(string pdf, int page)
        {
            using (var d = new Pdfium.Doc(pdf)) { string sheet; return d.Text(page, out sheet); }
        }

        /// <summary>
        /// Draws each sample text followed by '^' in both weights and two sizes, making 12 lines.
        /// It then finds each '^' in PDFium's text layer; its origin minus the 20 pt start is the
        /// advance PDFium laid out for the text. That advance must match SubFont.Width to within
        /// 0.02 pt.
        /// </summary>
        [Fact]
        public void SubFont_width_is_the_advance_pdfium_gives_the_same_text()
        {
            // PDFium's built-in stand-in for Helvetica gives « » › € (and bold @) advances of its
            // own; every viewer using the standard metrics places them by the AFM widths, so those
            // five are left out of this comparison.
            string[] texts = { "Riverside Clinic  ·  Submittal 23 34 23-01", "WAVE jump{|}~ ’“”–—•…‰Œ éÅßÿ×°±", "Fan ≥ 2 μm − ⅛″ Łódź" };
            // want.Count also counts lines, so line n is drawn at 40 + 40n; the fifth line (n = 4)
            // lands at 200, which keeps even the 31 pt lines apart.
            var want = new List<float>();
            Pdfium.Init();
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            IntPtr p = PdfEdit.FPDFPage_New(doc, 0, 2000, 800);
            var c = new SubCanvas(doc, p);
            // want and got are paired by position, so the check relies on PDFium listing the '^'
            // marks in the order they were drawn.
            foreach (bool bold in new[] { false, true })
                foreach (float size in new[] { 9f, 31f })
                    foreach (string t in texts)
                    {
                        // The marker after the text lands exactly one advance further on.
                        c.Text(20, 40 + 40 * want.Count, t + "^", bold, size, 0);
                        // The width is taken for the text without the marker, since the marker's
                        // origin is where that text ends.
                        want.Add(SubFont.Width(t, bold, size));
                    }
            PdfEdit.FPDFPage_GenerateContent(p);
            PdfEdit.FPDF_ClosePage(p);
            string path = Path.Combine(dir, "widths.pdf");
            File.WriteAllBytes(path, PdfEdit.Save(doc));
            PdfEdit.FPDF_CloseDocument(doc);

            var got = new List<double>();
            using (var d = new Pdfium.Doc(path))
            {
                // d.H is the raw document handle; the text page and the page are closed in the
                // reverse order of loading.
                IntPtr page = PdfEdit.FPDF_LoadPage(d.H, 0);
                IntPtr tp = PdfEdit.FPDFText_LoadPage(page);
                for (int i = 0; i < PdfEdit.FPDFText_CountChars(tp); i++)
                    if (PdfEdit.FPDFText_GetUnicode(tp, i) == '^') { double x, y; FPDFText_GetCharOrigin(tp, i, out x, out y); got.Add(x - 20); }
                PdfEdit.FPDFText_ClosePage(tp);
                PdfEdit.FPDF_ClosePage(page);
            }
            // The counts are compared first, so a missing marker fails here instead of pairing
            // every later width with the wrong line.
            Assert.Equal(want.Count, got.Count);
            for (int i = 0; i < want.Count; i++) Assert.True(Math.Abs(want[i] - got[i]) < 0.02, "text " + i + ": SubFont " + want[i] + ", PDFium " + got[i]);
            // Linear in size: SubmittalPdf solves for the size that fills a width.
            Assert.Equal(6 * SubFont.Width(texts[0], true, 9), SubFont.Width(texts[0], true, 54), 3);
        }

        /// <summary>
        /// Clean maps any text to what the WinAnsi font can draw. Running it a second time changes
        /// nothing further, and text that is already WinAnsi passes through untouched. Wrap and Fit
        /// keep every returned line within the given width in points.
        /// </summary>
        [Fact]
        public void SubFont_clean_wrap_and_fit_keep_to_winansi_and_the_width()
        {
            // Outside WinAnsi: stand-ins, accents dropped, '?' last; controls, zero-width, emoji go; \n stays.
            string dirty = "≥ 5 μm − ⅛″\tΩ ☑ → Łódź\u00A0ok\r\n\u200Bnext\uD83D\uDE00 ő";
            // Traced: ≥ becomes >=, Greek mu becomes the micro sign, ⅛ becomes 1/8, ″ becomes a
            // quote, the tab becomes a space, Ω becomes ohm, ☑ becomes [x], and Ł has no
            // replacement so it becomes '?'. ź loses its accent, the no-break space becomes a
            // space, \r\n becomes \n, and the zero-width space and emoji vanish.
            Assert.Equal(">= 5 µm - 1/8\" ohm [x] -> ?ódz ok\nnext o", SubFont.Clean(dirty));
            Assert.Equal(SubFont.Clean(dirty), SubFont.Clean(SubFont.Clean(dirty)));
            Assert.Equal("Crème € – “ok” • ×", SubFont.Clean("Crème € – “ok” • ×"));
            // Width measures the cleaned text, so '≥' costs exactly what its ">=" replacement
            // costs.
            Assert.Equal(SubFont.Width(">=", false, 10), SubFont.Width("≥", false, 10));

            // Input that is only blanks, a newline and a zero-width space gives an empty list, not
            // a list of blank lines.
            Assert.Empty(SubFont.Wrap(" \n\u200B ", false, 9, 100));
            string link = "https://example.com/a/very/long/link/that/cannot/fit";
            // At 8 pt with a 60 pt limit, the link has no spaces, so it must be broken inside the
            // word across several lines.
            var lines = SubFont.Wrap("Remarks from the engineer\n\n" + link, false, 8, 60);
            Assert.All(lines, l => Assert.True(SubFont.Width(l, false, 8) <= 60, l));
            Assert.Contains("", lines);                                  // the blank line between paragraphs
            Assert.StartsWith("https:", lines[lines.IndexOf("") + 1]);
            // Joining the lines after the blank one rebuilds the link exactly, so breaking a word
            // adds no hyphen and drops no character.
            Assert.Equal(link, string.Concat(lines.Skip(lines.IndexOf("") + 1)));

            Assert.Equal("Fits as is", SubFont.Fit("Fits as is", false, 10, 200));
            // The bold text is too wide for 120 pt, so it is cut and ends in "..."; the newline in
            // it must not survive either.
            string fit = SubFont.Fit("A project name far too long for the footer\nof the page", true, 10, 120);
            Assert.EndsWith("...", fit);
            Assert.True(SubFont.Width(fit, true, 10) <= 120);
            Assert.DoesNotContain("\n", SubFont.Fit("a\nb", false, 10, 200));
            // When not even the ellipsis fits in 5 pt, Fit gives an empty string rather than
            // overflowing.
            Assert.Equal("", SubFont.Fit("abc", false, 10, 5));
        }

        /// <summary>
        /// The five inputs are numbered PDF 1 to 5 in file-name order, a_ to e_, as the inventory
        /// checks below show. They cover a manual, a drawing, a specification, a nearly blank page
        /// and a damaged file.
        /// </summary>
        [Fact]
        public void DocIndex_builds_page_text_and_inventory_and_names_the_damaged_file()
        {
            string inp = Path.Combine(dir, "inputs"), text = Path.Combine(dir, "text");
            Directory.CreateDirectory(inp);
            var manual = Enumerable.Range(1, 3).Select(n => new[] { "OWNER'S MANUAL, PAGE " + n, "Install the unit level on the roof curb and seal the base flange." }).ToArray();
            Make(Path.Combine(inp, "a_manual.pdf"), 612, 792, manual);
            // A 2592 × 1728 pt sheet. The large bold "!M-601" at the bottom right is what the
            // index takes as the sheet number, and the four AHU tags are counted as "AHU 4 (p1)".
            Make(Path.Combine(inp, "b_plan.pdf"), 2592, 1728, new[] { "AIR HANDLING UNIT SCHEDULE", "AHU-1 LOBBY 4000 CFM", "AHU-2 OFFICES 6000 CFM",
                "AHU-3 GYM 8000 CFM", "AHU-4 KITCHEN 3500 CFM", "!M-601" });
            Make(Path.Combine(inp, "c_spec.pdf"), 612, 792, new[] { "SECTION 23 34 23", "HVAC POWER VENTILATORS" }, new[] { "SECTION 23 34 23", "PART 2 - PRODUCTS" });
            // One short line leaves page 1 with too little text, so the inventory lists it for
            // view_page.
            Make(Path.Combine(inp, "d_blank.pdf"), 612, 792, new[] { "x" });
            // Starts like a PDF but has no body, so reading it must fail without stopping the
            // other four files.
            File.WriteAllText(Path.Combine(inp, "e_damaged.pdf"), "%PDF-1.4\ncut off in transfer\n");

            var said = new List<string>();
            // said.Add collects the progress messages; the last argument is a function that always
            // returns false.
            string inv = DocIndex.Build(inp, text, said.Add, () => false);

            // Build returns the same inventory text that it writes to inventory.txt.
            Assert.Equal(inv, File.ReadAllText(Path.Combine(text, "inventory.txt")));
            Assert.Contains("PDF 1 | a_manual.pdf | 3 pages", inv);
            Assert.Contains("sheets: p1 M-601", inv);
            Assert.Contains("schedules: p1 M-601: AIR HANDLING UNIT SCHEDULE", inv);
            Assert.Contains("AHU 4 (p1)", inv);
            Assert.Contains("spec sections: 23 34 23 p1-2", inv);
            Assert.Contains("little or no text (scanned or graphic; use view_page): pages 1", inv);
            Assert.Contains("PDF 5 | e_damaged.pdf | COULD NOT BE READ", inv);
            Assert.Contains(said, s => s.StartsWith("! Could not read e_damaged.pdf"));
            string t1 = File.ReadAllText(Path.Combine(text, "PDF1.txt"));
            Assert.Contains("p3| OWNER'S MANUAL, PAGE 3", t1);
            Assert.Contains("=== page 1 (sheet M-601) ===", File.ReadAllText(Path.Combine(text, "PDF2.txt")));
            // The unreadable file gets a line in the inventory but no text file of its own.
            Assert.False(File.Exists(Path.Combine(text, "PDF5.txt")));
            // A page number in the page's normal font stays as printed beside a shifted line.
            Assert.Equal("FAN 23\n12/3\n", FontShift.Fix(")$1 \u0015\u0016\n12/3\n"));
        }

        /// <summary>
        /// Two items in two spec sections, and three compliance rows. Item 1's highlights name PDF
        /// 1 page 1 and three phrases to mark; "Stainless steel wheel" is not printed in the fan
        /// PDF, so it is reported as missed. The found marks are 1750 RPM, Backdraft damper and 45
        /// degree, which makes 3 highlights.
        /// </summary>
        static string SubmittalJson = @"{
 ""info"": { ""project"": ""Riverside Clinic"", ""title"": ""Fans and Grilles"", ""prepared_by"": ""Pat Rep"", ""date"": ""2026-03-02"" },
 ""items"": [
  { ""number"": 1, ""tags"": ""EF-1, EF-2"", ""description"": ""Roof exhaust fan"", ""manufacturer"": ""Loren Cook"", ""model"": ""120C15DH"", ""quantity"": ""2"",
    ""spec_section"": ""23 34 23 - HVAC Power Ventilators"", ""pages"": ""PDF 1 p1-2"", ""highlights"": ""PDF 1 p1 | 1750 RPM\nBackdraft damper\nStainless steel wheel"" },
  { ""number"": 2, ""tags"": ""RG-1"", ""description"": ""Return grille"", ""manufacturer"": ""Price"", ""model"": ""530"", ""quantity"": ""14"",
    ""spec_section"": ""23 37 13 - Diffusers, Registers and Grilles"", ""pages"": ""PDF 2 all"", ""highlights"": ""45 degree"" } ],
 ""rows"": [
  [""1"", ""23 34 23 2.1.A"", ""Direct drive"", ""Direct drive, 1750 RPM"", ""Complies"", """"],
  [""1"", ""23 34 23 2.1.C"", ""Stainless steel wheel"", ""Aluminum wheel"", ""Deviation"", ""Stainless adds 3 weeks""],
  [""2"", ""23 37 13 2.2"", ""Aluminum construction"", ""Steel"", ""Clarify"", ""Confirm steel is acceptable""] ] }";

        [Fact]
        public void SubmittalPdf_builds_one_bookmarked_package_per_section()
        {
            var pdfs = new List<string> {
                Make(Path.Combine(dir, "fan.pdf"), 612, 792, new[] { "Model 120C15DH Roof Exhaust", "Direct drive, 1750 RPM", "Backdraft damper included" }, new[] { "1200 CFM at 0.5 in." }),
                Make(Path.Combine(dir, "grille.pdf"), 612, 792, new[] { "Model 530 Return Grille", "Steel, 45 degree fixed louvers" }) };
            File.WriteAllText(Path.Combine(dir, "submittal.json"), SubmittalJson);
            var d = SubmittalData.Load(Path.Combine(dir, "submittal.json"));

            // One output file per spec section, each holding its items' pages as given by "PDF 1
            // p1-2" and "PDF 2 all".
            var res = SubmittalPdf.BuildSections(d, pdfs, Path.Combine(dir, "out"));

            Assert.Empty(res.Problems);
            // Files are named from the section text with the comma removed, so "Diffusers,
            // Registers and Grilles" becomes "Diffusers Registers and Grilles".
            Assert.Equal(new[] { "23 34 23 - HVAC Power Ventilators.pdf", "23 37 13 - Diffusers Registers and Grilles.pdf" }, res.Files.Select(Path.GetFileName));
            Assert.Equal(new[] { "23 34 23 Item 1: 'Stainless steel wheel'" }, res.Missed);
            Assert.Equal(3, res.Highlights);
            var marks = Outline(res.Files[0]);
            foreach (string m in new[] { "Cover", "Transmittal", "Contents", "Specification deviation statement", "Specification compliance review", "Item 1: Roof exhaust fan" })
                Assert.Contains(m, marks);
            // Spaces are stripped so that both "/Subtype /Link" and "/Subtype/Link" match a link
            // annotation in the raw bytes.
            Assert.Contains("/Subtype/Link", File.ReadAllText(res.Files[0], Encoding.GetEncoding(28591)).Replace(" ", ""));
            // The fan PDF's two pages are last, with its first page at zero-based index 6, so six
            // pages precede the cut sheets.
            using (var doc = new Pdfium.Doc(res.Files[0])) Assert.Equal(8, doc.Pages);
            Assert.Contains("Stainless steel wheel", PageText(res.Files[0], 3));    // the deviation statement
            Assert.Contains("Backdraft damper", PageText(res.Files[0], 6));        // the first cut-sheet page

            // A section with no number makes the whole build refuse: exactly one problem is
            // reported and the output folder is never created, so no partial package is left.
            d.Items[2]["spec_section"] = "Grilles";
            var refused = SubmittalPdf.BuildSections(d, pdfs, Path.Combine(dir, "out2"));
            Assert.StartsWith("Item 2: spec_section is missing or has no section number.", Assert.Single(refused.Problems));
            Assert.False(Directory.Exists(Path.Combine(dir, "out2")));
        }

        [Fact]
        public void SubmittalData_reads_section_numbers_page_lists_and_status_words()
        {
            // SectionKey keeps only the three number pairs and drops ".01", while SectionNumber
            // keeps the suffix; six run-together digits are split into pairs.
            Assert.Equal("23 34 23", SubmittalData.SectionKey("23-34-23.01 HVAC Power Ventilators"));
            Assert.Equal("23 34 23.01", SubmittalData.SectionNumber("233423.01"));
            Assert.Equal("23 34 23", SubmittalData.SectionNumber("23.34.23 HVAC Power Ventilators"));
            Assert.Equal("Acoustical Ceilings", SubmittalData.SectionTitle("09 51 23 - Acoustical Ceilings"));
            // Seven digits do not form a section number, so the key is empty.
            Assert.Equal("", SubmittalData.SectionKey("Part 1234567"));

            string why;
            // Each group, separated by ';', names a PDF and then single pages and ranges; each
            // result is a pair [pdf, page], with page 0 meaning all pages. "PDF 2 p1-3, 7" gives
            // 2:1, 2:2, 2:3 and 2:7, and "PDF 3 all" gives 3:0.
            var pages = SubmittalData.Pages("PDF 2 p1-3, 7; PDF 3 all", out why);
            Assert.Null(why);
            Assert.Equal(new[] { "2:1", "2:2", "2:3", "2:7", "3:0" }, pages.Select(p => p[0] + ":" + p[1]));
            SubmittalData.Pages("p1-4", out why);
            Assert.Equal("pages must name the PDF first, e.g. 'PDF 2 p1-4, 7; PDF 3 p2'", why);
            // The backwards range 5-3 is skipped and explained in why, but the valid page 1 in the
            // same text is still returned.
            Assert.Equal(new[] { "4:1" }, SubmittalData.Pages("PDF 4 p5-3, 1", out why).Select(p => p[0] + ":" + p[1]));
            Assert.Equal("page range 5-3 does not make sense", why);
            SubmittalData.Pages("PDF 4 cut sheet", out why);
            Assert.StartsWith("PDF 4 is named without page numbers", why);

            // Status accepts synonyms and short prefixes such as "cl" and returns one of three
            // fixed words; an unknown word gives null.
            Assert.Equal("Complies", SubmittalData.Status("meets"));
            Assert.Equal("Deviation", SubmittalData.Status("Exception taken"));
            Assert.Equal("Clarify", SubmittalData.Status("cl"));
            Assert.Null(SubmittalData.Status("maybe"));
        }

        /// <summary>
        /// Builds the same request twice, once onto the project form on PDF 1 page 1 and once on
        /// the standard sheet. It then checks the bookmarks and the page placed last. A fill label
        /// the form does not print makes the whole file refuse, and ProjectForm.Fill is checked
        /// directly on a label with no room beside it.
        /// </summary>
        [Fact]
        public void SubmittalPdf_substitutions_fill_the_project_form_or_draw_the_standard_one()
        {
            string form = Path.Combine(dir, "form.pdf");
            SubmittalPdf.SelfTestFormPage(form);
            var pdfs = new List<string> { form, Make(Path.Combine(dir, "specified.pdf"), 612, 792, new[] { "Model G-120 Roof Exhaust Fan" }) };
            // A new dictionary is made on each call, so the edit to the "bad" copy below cannot
            // reach the requests built earlier; keys ignore case.
            Func<bool, Dictionary<string, string>> req = withForm =>
            {
                var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                    { "project", "Riverside Clinic" }, { "to", "Smith Architects" }, { "spec_section", "23 34 23" }, { "specified", "Greenheck G-120" },
                    { "proposed_manufacturer", "Loren Cook" }, { "proposed_model", "120C15DH" }, { "reason", "Shorter lead time." },
                    { "comparison", "Airflow | 1200 CFM | 1200 CFM\nSpeed | 1725 RPM | 1750 RPM" }, { "product_data", "PDF 2 p1" } };
                if (withForm)
                {
                    r["form_pages"] = "PDF 1 p1";
                    // Each line is label | value; "{date}" is replaced by the date argument given
                    // to BuildSubstitutions, which the check on the filled page confirms.
                    r["form_fill"] = "Date #1 | {date}\nManufacturer | Loren Cook\nModel # | 120C15DH\nNew Product | x";
                }
                return r;
            };
            foreach (bool withForm in new[] { true, false })
            {
                string outPath = Path.Combine(dir, withForm ? "with_form.pdf" : "standard.pdf");
                var res = SubmittalPdf.BuildSubstitutions(new List<Dictionary<string, string>> { req(withForm) }, "Jacksonville", "2026-03-02", outPath, pdfs);
                Assert.Empty(res.Problems);
                Assert.Equal(outPath, res.Path);
                var marks = Outline(outPath);
                Assert.Contains("Substitution requests", marks);
                // res.Pages - 1 is the last zero-based page, which must be the specified product's
                // page.
                Assert.Contains("Model G-120 Roof Exhaust Fan", PageText(outPath, res.Pages - 1));   // the specified product's page last
                if (withForm)
                {
                    Assert.Contains("Request 1: Loren Cook 120C15DH (project form)", marks);
                    Assert.Contains("Request 1: attached sheet", marks);
                    // Zero-based page 1 is the filled form page, so the date and the model must be
                    // printed there.
                    string filled = PageText(outPath, 1);
                    Assert.Contains("2026-03-02", filled);
                    Assert.Contains("120C15DH", filled);
                }
                else Assert.Contains("Request 1: Loren Cook 120C15DH", marks);
            }
            var bad = req(true);
            // A label that is not printed on the form refuses the whole request, and no output
            // file is written.
            bad["form_fill"] += "\nContractor's signature | Pat";
            var refused = SubmittalPdf.BuildSubstitutions(new List<Dictionary<string, string>> { bad }, "Jacksonville", "2026-03-02", Path.Combine(dir, "bad.pdf"), pdfs);
            Assert.Contains("'Contractor's signature' is not printed on the form pages", Assert.Single(refused.Problems));
            Assert.False(File.Exists(Path.Combine(dir, "bad.pdf")));

            // A label printed against the right margin leaves no room beside it: the caller is told.
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            IntPtr pg = PdfEdit.FPDFPage_New(doc, 0, 612, 792);
            var c = new SubCanvas(doc, pg);
            c.Text(60, 80, "SUBSTITUTION REQUEST FORM FOR THE RIVERSIDE CLINIC PROJECT", true, 11, 0);
            // "Approved by" starts 80 pt from the right edge, and its 11 pt text uses most of that
            // width.
            c.Text(612 - 80, 120, "Approved by", false, 11, 0);
            PdfEdit.FPDFPage_GenerateContent(pg);
            PdfEdit.FPDF_ClosePage(pg);
            var notes = new List<string>();
            // Fill returns an empty list here, yet records exactly one note, which names the label
            // it could not fill.
            Assert.Empty(ProjectForm.Fill(doc, new List<int> { 0 }, "Approved by | Pat Rep", new Dictionary<string, string>(), notes));
            Assert.Contains("'Approved by'", Assert.Single(notes));
            PdfEdit.FPDF_CloseDocument(doc);
        }

        /// <summary>
        /// Each of the four pages is turned a further quarter turn. The logo's bounds are read back
        /// in page space and converted to the upright view, and they must land on the same box
        /// every time. That box is 54 to 238 across (54 + 184) and 24.92 pt tall, a height set by
        /// the logo's own proportions.
        /// </summary>
        [Fact]
        public void SubCanvas_places_the_logo_upright_in_its_area_on_a_turned_page()
        {
            Pdfium.Init();
            IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
            foreach (int turn in new[] { 0, 1, 2, 3 })
            {
                IntPtr pg = PdfEdit.FPDFPage_New(doc, turn, 612, 792);
                FPDFPage_SetRotation(pg, turn);
                var c = new SubCanvas(doc, pg);
                c.Logo(54, 48, 184);
                // The logo is the last object on the page, because it was just added.
                IntPtr img = PdfEdit.FPDFPage_GetObject(pg, PdfEdit.FPDFPage_CountObjects(pg) - 1);
                float l, b, r, t;
                PdfEdit.FPDFPageObj_GetBounds(img, out l, out b, out r, out t);
                var at = c.ToVisual(new[] { l, b, r, t });
                Assert.Equal(new[] { 54f, 48f, 238f, 72.92f }, at.Select(v => (float)Math.Round(v, 2)));
                PdfEdit.FPDF_ClosePage(pg);
            }
            PdfEdit.FPDF_CloseDocument(doc);
        }

        /// <summary>
        /// Finds a list kind by its key; First throws if no kind has that key.
        /// </summary>
        static TeamLists.Kind K(string key) { return TeamLists.Kinds.First(k => k.Key == key); }

        [Fact]
        public void TeamLists_write_the_workbook_calendar_files_and_facts_list_that_reads_back()
        {
            // The random suffix makes the job name unique, so Single below finds exactly this
            // run's facts list.
            string work = Path.Combine(dir, "work"), outDir = Path.Combine(dir, "out"), job = "Job " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var typed = new Dictionary<string, string> {
                { "factory", "Manufacturer | About | Question | Why\nLoren Cook | Fans, EF-1 | Ship in 4 weeks? | Schedule\nGreenheck | Fans, EF-2 | EC motor? | M-601" },
                { "rfi", "Architect | Louvers, L-1 | Who provides the louver? | A-501 | 2026-03-10" },
                { "selection", "EF-1 | Loren Cook 120C15DH | 2 | 1200 | 0.5 | 115/1 | Curb | M-601" },
                { "facts", "Fans | EF-1 | FAN-RE | 2 | Roof exhaust per M-601 | Confirm curb & <size>\nDrives | AHU-1 | VFD | 4 | VFDs on AHUs | Confirm drive" },
                { "date", "Bid due | 2026-03-20 | 14:00 | ITB\nPre-bid meeting | 2026-03-12 |  | ITB" } };
            // Every kind is parsed and saved under "est" in the work folder, so all five lists
            // exist before Write runs.
            foreach (var k in TeamLists.Kinds)
            {
                string why;
                var rows = TeamLists.Parse(k, typed[k.Key], out why);
                Assert.Null(why);
                TeamLists.Save(work, "est", k.Key, rows);
            }

            string said = TeamLists.Write(work, outDir, job);

            string book = Path.Combine(outDir, TeamLists.BookName(job));
            Assert.Contains(TeamLists.BookName(job) + " saved (2 factory questions, 1 rfis, 1 selections, 2 enter in facts, 2 key dates)", said);
            // One calendar file per key date, each named by its date and title; they are sorted
            // here because GetFiles gives no fixed order.
            Assert.Equal(new[] { "2026-03-12 Pre-bid meeting.ics", "2026-03-20 Bid due.ics" },
                Directory.GetFiles(Path.Combine(outDir, TeamLists.DatesFolder(job))).Select(Path.GetFileName).OrderBy(x => x));
            var list = FactsJobs.All().Single(s => s.Job == job);
            // With the stored list deleted, FromWorkbook can only take its lines from the workbook
            // itself.
            File.Delete(list.Path);                                    // so the lines below come from the workbook

            string whyNot;
            var back = FactsJobs.FromWorkbook(book, out whyNot);
            Assert.Null(whyNot);
            Assert.Equal(job, back.Job);
            // The facts columns are typed as group, tags, code, qty, note and check, but they come
            // back as code, qty, group, tags and check, with Entered false. The "&" and "<size>"
            // in the check text must survive the workbook's XML round trip.
            Assert.Equal(new[] { "FAN-RE|2|Fans|EF-1|Confirm curb & <size>|False", "VFD|4|Drives|AHU-1|Confirm drive|False" },
                back.Lines.Select(l => l.Code + "|" + l.Qty + "|" + l.Group + "|" + l.Tags + "|" + l.Check + "|" + l.Entered));
            var parts = MiniZip.Read(File.ReadAllBytes(book));
            // Five worksheets, one for each list kind.
            Assert.Equal(5, parts.Keys.Count(n => n.StartsWith("xl/worksheets/")));

            // A lists file that cannot be read just now is not written over with one list.
            string saved = Path.Combine(work, "est", "lists.json");
            // The file is held open for reading while others may only write to it, so any other
            // open that asks for read access fails. Save therefore throws instead of replacing the
            // five saved lists with a single one.
            using (new FileStream(saved, FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.ThrowsAny<IOException>(() => TeamLists.Save(work, "est", "rfi", new List<string[]>()));
            // All five lists are still in the file after the failed save.
            Assert.Equal(5, TeamLists.Load(saved).Count);
        }

        [Fact]
        public void TeamLists_parse_refuses_what_the_lists_cannot_use()
        {
            string why;
            // Rows are counted from 1, and a date in another format is refused along with the
            // rejected text.
            Assert.Null(TeamLists.Parse(K("date"), "Bid due | 12/03/2026", out why));
            Assert.Equal("row 1: the date must be YYYY-MM-DD (e.g. 2026-12-03), not '12/03/2026'", why);
            // The leading empty line counts as row 1, so the bad time is reported as row 2.
            Assert.Null(TeamLists.Parse(K("date"), "\nBid due | 2026-12-03 | 2pm", out why));
            Assert.Equal("row 2: the time must be HH:MM in 24-hour time (e.g. 14:00), or empty", why);
            // A factory row needs at least three cells.
            Assert.Null(TeamLists.Parse(K("factory"), "Loren Cook | Fans", out why));
            Assert.Equal("row 1 needs at least: Manufacturer, About (group, tags), Question", why);

            // A pasted header is dropped, extra cells join the last column, short rows are padded.
            var rows = TeamLists.Parse(K("rfi"), "To | About | Question\nGC | Roof | Curb by whom? | A-501 | soon | extra", out why);
            Assert.Null(why);
            Assert.Equal(new[] { "GC", "Roof", "Curb by whom?", "A-501", "soon | extra" }, Assert.Single(rows));
            // Tabs also split cells, the backticks around VFD are stripped, and the row is padded
            // with empty cells to six.
            Assert.Equal(new[] { "Fans", "EF-1", "VFD", "", "", "" }, Assert.Single(TeamLists.Parse(K("facts"), "Fans\tEF-1\t`VFD`", out why)));
            // 401 rows are one over the limit, so the whole paste is refused.
            Assert.Null(TeamLists.Parse(K("rfi"), string.Concat(Enumerable.Repeat("GC | Roof | Q\n", 401)), out why));
            Assert.Equal("400 rows at most", why);
        }

        [Fact]
        public void LineCard_loads_from_a_pdf_or_a_text_file_and_refuses_one_without_text()
        {
            string pdf = Make(Path.Combine(dir, "linecard.pdf"), 612, 792, new[] { "LINE CARD", "LOREN COOK - FANS AND VENTILATORS", "RUSKIN - DAMPERS AND LOUVERS" });
            // The "scan" PDF carries only a page number, too little to count as readable text.
            string txt = Path.Combine(dir, "linecard.txt"), scan = Make(Path.Combine(dir, "scan.pdf"), 612, 792, new[] { "p. 1" });
            File.WriteAllText(txt, "TRANE - AIR HANDLERS\nGREENHECK - FANS AND VENTILATORS\n");
            // Office is static, so it is set here before loading and keeps its value after the
            // test ends.
            LineCard.Office = "Orlando";

            LineCard.Load("Orlando", pdf);
            Assert.Contains("RUSKIN - DAMPERS AND LOUVERS", LineCard.Text());
            // Short shows the office followed by the loaded file's name in brackets.
            Assert.Equal("Orlando (linecard.pdf)", LineCard.Short());
            LineCard.Load("Orlando", txt);
            Assert.Contains("GREENHECK - FANS AND VENTILATORS", LineCard.Text());

            // A failed load throws and leaves the previously loaded card in place.
            var e = Assert.Throws<Exception>(() => LineCard.Load("Orlando", scan));
            Assert.StartsWith("No readable text in that file.", e.Message);
            Assert.Equal("Orlando (linecard.txt)", LineCard.Short());   // the card before it stays
        }

        [Fact]
        public void WebPdf_refuses_a_plain_http_link_and_a_web_page()
        {
            string why;
            // A plain http link is refused and the reason is given in why.
            Assert.False(WebPdf.Fetch("http://example.com/cut.pdf", Path.Combine(dir, "cut.pdf"), out why));
            Assert.Equal("give a full https:// link to the PDF", why);
            // Keep checks the bytes it is given; HTML is not a PDF, so it is refused and no file
            // is written.
            Assert.False(WebPdf.Keep(Encoding.ASCII.GetBytes("<html>sign in</html>"), Path.Combine(dir, "page.pdf"), out why));
            Assert.StartsWith("the link did not return a PDF", why);
            Assert.False(File.Exists(Path.Combine(dir, "page.pdf")));
        }
    }
}
