/*
 * Lays out a work folder as a run would: a two-page PDF drawn through Pdfium and PdfEdit, a
 * self-test form PDF and an owner file. It then drives the tool server by passing JSON-RPC strings
 * to Mcp.Handle under a Ctx for one role and parsing each reply. Tool wraps a tools/call request
 * and splits its result into text, error flag and content; Ok and No assert that the flag is clear
 * or set. Some tests call Mcp's self-test methods instead, which pass by returning null. The
 * static constructor points XDG_DATA_HOME at one shared scratch folder, while each instance gets
 * its own dir, which is deleted on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyreVan.AISearch;
using Xunit;

namespace CyreVan.AISearch.Tests
{
    // The tool server through its own request handling: each test sends JSON-RPC lines to
    // Mcp.Handle, the method Serve runs for every line, in a work folder laid out as a run makes it.
    public class McpTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps every test's work and output folders apart; Work and
        /// Out are rebuilt from it on each read.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mcptests-" + Guid.NewGuid().ToString("N"));
        string Work { get { return Path.Combine(dir, "work"); } }
        string Out { get { return Path.Combine(dir, "out"); } }
        const string Job = "218121 - UF";

        /// <summary>
        /// A static constructor runs once, before the first instance, so the redirect is in place
        /// before any test touches the data folder. That scratch folder is not deleted by Dispose.
        /// </summary>
        static McpTests()
        {
            // The program keeps its data under the user's local data folder: a scratch one here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mcptests-data"));
        }

        public McpTests()
        {
            // inputs\: a cut sheet (PDF 1) and the self-test's substitution form (PDF 2).
            lock (Pdfium.Gate)
            {
                Pdfium.Init();
                IntPtr doc = PdfEdit.FPDF_CreateNewDocument();
                string[][] pages = { new[] { "Greenheck Model CUBE-140-VG", "Direct Drive EC Motor 277V 1 phase", "Spun aluminum housing" }, new[] { "Roof curb GPI-12" } };
                for (int i = 0; i < pages.Length; i++)
                {
                    IntPtr p = PdfEdit.FPDFPage_New(doc, i, 612, 792);
                    var c = new SubCanvas(doc, p);
                    // Lines are set 16 points apart, starting at y 80 and x 60, in size 11: line
                    // k=2 lands at y 112.
                    for (int k = 0; k < pages[i].Length; k++) c.Text(60, 80 + 16 * k, pages[i][k], false, 11, 0);
                    // Content is generated before the page closes so that the added text is in the
                    // page when the document is saved.
                    PdfEdit.FPDFPage_GenerateContent(p);
                    PdfEdit.FPDF_ClosePage(p);
                }
                Directory.CreateDirectory(Path.Combine(Work, "inputs"));
                File.WriteAllBytes(Path.Combine(Work, "inputs", "cube.pdf"), PdfEdit.Save(doc));
                PdfEdit.FPDF_CloseDocument(doc);
                SubmittalPdf.SelfTestFormPage(Path.Combine(Work, "inputs", "form.pdf"));
            }
            // The file holds the role key eng on its first line and a place name on its second.
            U.WriteUtf8(Path.Combine(Work, "subreq_owner.txt"), "eng\nJacksonville");
        }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Every role shares one Work, Out and job name, so what one role writes another can see.
        /// </summary>
        Mcp.Ctx As(string role) { return new Mcp.Ctx { Role = Role.ByKey(role), Work = Work, Out = Out, Name = Job }; }

        static Dictionary<string, object> Send(Mcp.Ctx c, string line)
        {
            string reply = Mcp.Handle(c, line);
            // Each reply must stay on one line, since Serve handles one message per line.
            Assert.DoesNotContain("\n", reply);
            return U.Json.Deserialize<Dictionary<string, object>>(reply);
        }

        // A tools/call: the text answer, whether it is an error, and the whole content list.
        static string Tool(Mcp.Ctx c, string tool, out bool isError, out object[] content, params object[] kv)
        {
            var args = new Dictionary<string, object>();
            // Arguments come as name and value pairs: ("pdf", 1, "query", "CUBE") gives {pdf: 1,
            // query: CUBE}. The i + 1 bound drops a trailing unpaired item.
            for (int i = 0; i + 1 < kv.Length; i += 2) args[(string)kv[i]] = kv[i + 1];
            // The id is always 7. An answer carrying error instead of result throws here and fails
            // the test.
            var r = (Dictionary<string, object>)Send(c, U.Json.Serialize(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", 7 },
                { "method", "tools/call" }, { "params", new Dictionary<string, object> { { "name", tool }, { "arguments", args } } } }))["result"];
            isError = (bool)r["isError"];
            content = ((System.Collections.ArrayList)r["content"]).ToArray();
            // Returns the first content entry's text; later entries, such as view_page's image,
            // stay in content.
            return (string)((Dictionary<string, object>)content[0])["text"];
        }

        static string Ok(Mcp.Ctx c, string tool, params object[] kv)
        {
            bool err; object[] content;
            string s = Tool(c, tool, out err, out content, kv);
            // The message carries the tool's answer so that a failure shows why.
            Assert.False(err, tool + ": " + s);
            return s;
        }

        static string No(Mcp.Ctx c, string tool, params object[] kv)
        {
            bool err; object[] content;
            string s = Tool(c, tool, out err, out content, kv);
            Assert.True(err, tool + " should refuse: " + s);
            return s;
        }

        [Fact]
        public void Protocol_answers_each_message_and_keeps_serving_after_bad_ones()
        {
            var est = As("est");
            // A known protocolVersion is echoed back; the next request asks for an unknown one and
            // gets 2025-06-18 instead.
            var init = (Dictionary<string, object>)Send(est, "{\"jsonrpc\":\"2.0\",\"id\":\"a1\",\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}")["result"];
            Assert.Equal("2025-03-26", init["protocolVersion"]);
            Assert.Equal("aisearch", ((Dictionary<string, object>)init["serverInfo"])["name"]);
            Assert.Equal("2025-06-18", ((Dictionary<string, object>)Send(est, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"1999-01-01\"}}")["result"])["protocolVersion"]);
            // A notification has no id, and Handle returns null rather than a reply.
            Assert.Null(Mcp.Handle(est, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
            // The first string lacks the comma after the id, the second is not JSON, and the third
            // is an array rather than an object. Each gets parse error -32700 with a null id, and
            // the next request is still answered.
            foreach (string broken in new[] { "{\"jsonrpc\":\"2.0\",\"id\":2 \"method\":\"ping\"}", "not json", "[1,2]" })
            {
                var bad = Send(est, broken);
                Assert.Null(bad["id"]);
                Assert.Equal(-32700, ((Dictionary<string, object>)bad["error"])["code"]);
            }
            // An unsupported method gets -32601, while ping echoes its string id with an empty
            // result.
            Assert.Equal(-32601, ((Dictionary<string, object>)Send(est, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/list\"}")["error"])["code"]);
            var ping = Send(est, "{\"jsonrpc\":\"2.0\",\"id\":\"p\",\"method\":\"ping\"}");
            Assert.Equal("p", ping["id"]);
            Assert.Empty((Dictionary<string, object>)ping["result"]);
            // An unknown tool and another role's tool are error answers the model can read.
            Assert.Contains("no tool 'nope'", No(est, "nope"));
            // find_text exists for sub but is absent from est's list, so for est it reads as
            // unknown.
            Assert.Contains("no tool 'find_text'", No(est, "find_text", "pdf", 1, "query", "CUBE"));
            Assert.Contains("no tool 'write_section'", No(As("sub"), "write_section", "file_name", "00_a.html", "html", "<p>a</p>"));
            // Serve returns 2 for an unknown role and for a work folder that does not exist.
            Assert.Equal(2, Mcp.Serve(new[] { "--mcp", "xyz", Work, Out, Job }));
            Assert.Equal(2, Mcp.Serve(new[] { "--mcp", "est", Path.Combine(dir, "missing"), Out, Job }));
        }

        [Fact]
        public void Each_role_gets_its_own_tool_list_with_schemas()
        {
            // The review roles share this list in this order; sub gets Mcp.SubToolNames.
            string[] reviews = { "view_page", "lookup", "facts_note_codes", "write_section", "write_table", "save_facts", "substitution_request", "team_lists", "finish_report" };
            foreach (string role in new[] { "est", "eng", "inp", "bod", "sub" })
            {
                string raw = Mcp.Handle(As(role), "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}");
                Assert.DoesNotContain("requires approval", raw);
                var tools = ((System.Collections.ArrayList)((Dictionary<string, object>)U.Json.Deserialize<Dictionary<string, object>>(raw)["result"])["tools"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(role == "sub" ? Mcp.SubToolNames : reviews, tools.Select(t => (string)t["name"]).ToArray());
                foreach (var t in tools)
                {
                    var schema = (Dictionary<string, object>)t["inputSchema"];
                    Assert.Equal("object", schema["type"]);
                    var props = (Dictionary<string, object>)schema["properties"];
                    // Each required argument must also be declared in properties.
                    Assert.All(((System.Collections.ArrayList)schema["required"]).Cast<string>(), r => Assert.True(props.ContainsKey(r), t["name"] + " requires " + r));
                }
            }
        }

        [Fact]
        public void Report_names_follow_the_job_and_role()
        {
            // A report name joins the job, a hyphen and the role's label, with .html for reviews
            // and no extension for the submittal folder.
            Assert.Equal("218121 - UF - Estimator.html", Mcp.ReportName(Job, Role.ByKey("est")));
            Assert.Equal("218121 - UF - In-Process.html", Mcp.ReportName(Job, Role.ByKey("inp")));
            Assert.Equal("218121 - UF - BOD Attack.html", Mcp.ReportName(Job, Role.ByKey("bod")));
            Assert.Equal("218121 - UF - Submittals", Mcp.ReportName(Job, Role.Submittal));
            // The legacy and substitution names both turn the slash into an underscore; the legacy
            // one also joins BOD Attack with an underscore.
            Assert.Equal("A_B - BOD_Attack.html", Mcp.LegacyReportName("A/B", Role.ByKey("bod")));
            Assert.Equal("A_B - Substitution Requests.pdf", Mcp.SubReqName("A/B"));
        }

        [Fact]
        public void View_page_returns_a_png_with_its_text_line()
        {
            bool err; object[] content;
            string s = Tool(As("est"), "view_page", out err, out content, "pdf", 1, "page", 1, "crop", "0,0,50,25");
            Assert.False(err, s);
            Assert.StartsWith("PDF 1 (cube.pdf) page 1 of 2, crop 0,0,50,25", s);
            var img = (Dictionary<string, object>)content[1];
            Assert.Equal("image/png", img["mimeType"]);
            // The first four bytes must be the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String((string)img["data"]).Take(4).ToArray());
            // Pages and PDFs out of range are refused with the valid range; two inputs give PDFs 1
            // to 2.
            Assert.Contains("has pages 1 to 2, not 3", No(As("est"), "view_page", "pdf", 1, "page", 3));
            Assert.Contains("There is no PDF 5 (1 to 2)", No(As("sub"), "view_page", "pdf", 5, "page", 1));
            No(As("est"), "view_page", "pdf", 1, "page", 1, "crop", "60,0,50,10");
        }

        [Fact]
        public void Tools_needing_the_hidden_guide_or_catalogue_refuse_and_save_nothing()
        {
            Ok(As("eng"), "write_section", "file_name", "00_header.html", "html", "<h1>Job</h1>");
            Assert.Contains("Review guide missing", No(As("eng"), "lookup", "query", "greenheck"));
            Assert.Contains("Review guide missing", No(As("sub"), "lookup", "query", "greenheck"));
            Assert.Contains("Review guide missing", No(As("eng"), "finish_report", "title", "Roof fans"));
            Assert.Contains("FACTS code: none found", No(As("est"), "facts_note_codes", "query", "greenheck cube"));
            // The saved section does not get finish_report past the missing guide: no PASSED mark,
            // no last_build.html and no Out folder follow.
            Assert.False(File.Exists(Path.Combine(Work, "eng", "PASSED")));
            Assert.False(File.Exists(Path.Combine(Work, "eng", "last_build.html")));
            Assert.False(Directory.Exists(Out));
        }

        [Fact]
        public void Write_section_saves_in_order_and_refuses_page_markup()
        {
            var bod = As("bod");
            // A section may point at a table not yet sent; it is saved, and the answer names the
            // table still owed.
            Assert.Contains("Tables not sent yet with write_table: fans", Ok(bod, "write_section", "file_name", "10_summary.html", "html", "<section id=\"summary\"><!--table:fans--></section>"));
            // The list runs by file name, so 00_header.html comes first even though it was written
            // second.
            Assert.Contains("Sections: 00_header.html, 10_summary.html", Ok(bod, "write_section", "file_name", "00_header.html", "html", "<h1>Job</h1>"));
            // A one-digit prefix and a path leaving the folder are both refused, while 00_ and 10_
            // pass.
            No(bod, "write_section", "file_name", "2_x.html", "html", "<p>a</p>");
            No(bod, "write_section", "file_name", "../00_x.html", "html", "<p>a</p>");
            Assert.Contains("no <style>", No(bod, "write_section", "file_name", "20_x.html", "html", "<style>p{}</style>"));
            Assert.Contains("unknown tag <textarea>", No(bod, "write_section", "file_name", "20_x.html", "html", "<textarea>a</textarea>"));
            // Whitespace-only html removes the section, leaving only 10_summary.html in bod/pg.
            Assert.Contains("Sections: 10_summary.html", Ok(bod, "write_section", "file_name", "00_header.html", "html", " "));
            Assert.Equal(new[] { "10_summary.html" }, Directory.GetFiles(Path.Combine(Work, "bod", "pg")).Select(Path.GetFileName));
        }

        [Fact]
        public void Table_rules_hold_60_rows_open_folds_and_12_columns()
        {
            // The self-test passes by returning null.
            Assert.Null(Mcp.TestTables(dir));
        }

        // A nested table whose last row is left open ends with the table; a rowspan after it in
        // the outer row is a cell outside any counted row, not a crash of the whole check.
        [Fact]
        public void Report_check_names_a_row_left_open_in_a_nested_table()
        {
            bool pass;
            // The inner row is not closed before its </table>, and the outer cell with rowspan
            // follows it.
            string said = Checker.Run("<table><tr><td><table><tr><td>x</td></table></td><td rowspan=\"2\">y</td></tr></table>", "est", null, "a.html", out pass);
            Assert.Contains("unclosed <tr> before </table>", said);
            Assert.False(pass);
        }

        [Fact]
        public void Save_facts_writes_the_fact_sheet_and_refuses_an_oversized_one()
        {
            Ok(As("inp"), "save_facts", "markdown", "# Facts\n1. Project: 218121 UF");
            // 60,001 characters is one over the limit the message names. Whitespace alone is
            // refused too, and neither refusal touches the saved sheet.
            Assert.Contains("60,000", No(As("inp"), "save_facts", "markdown", new string('x', 60001)));
            No(As("inp"), "save_facts", "markdown", " ");
            Assert.Equal("# Facts\n1. Project: 218121 UF", File.ReadAllText(Path.Combine(Work, "facts", "facts.md")));
        }

        [Fact]
        public void Team_lists_build_the_workbook_and_calendar_files()
        {
            // The self-test builds into its own lists folders and passes by returning null.
            Assert.Null(Mcp.SelfTestLists(Path.Combine(dir, "lists", "work"), Path.Combine(dir, "lists", "out")));
            // emails is not an accepted kind, and bod may not send selection rows.
            Assert.Contains("kind is one of", No(As("eng"), "team_lists", "kind", "emails", "rows", "a | b | c"));
            Assert.Contains("does not send selection", No(As("bod"), "team_lists", "kind", "selection", "rows", "EF-1 | Greenheck | 1"));
        }

        [Fact]
        public void Substitution_request_keeps_the_owner_rule_and_builds_the_package()
        {
            Assert.Null(Mcp.SelfTestSubRequests(Path.Combine(dir, "subreq", "work"), Path.Combine(dir, "subreq", "out")));
            // A request missing the fields it needs is refused and leaves no subreq.json.
            Assert.Contains("missing", No(As("eng"), "substitution_request", "spec_section", "23 34 23", "specified", "Cook"));
            Assert.False(File.Exists(Path.Combine(Work, "eng", "subreq.json")));
        }

        [Fact]
        public void Find_text_names_the_pages_or_the_closest_printed_lines()
        {
            var sub = As("sub");
            // The lowercase query matches CUBE-140-VG as printed, and the answer gives the
            // highlight text to reuse.
            Assert.Contains("Found on PDF 1 p1: use 'PDF 1 p1 | cube-140-vg' in highlights", Ok(sub, "find_text", "pdf", 1, "query", "cube-140-vg"));
            // With no printed match, the answer lists the closest lines in their p<n>| form.
            string near = Ok(sub, "find_text", "pdf", 1, "query", "EC motor 277 volt");
            Assert.StartsWith("Not found as printed on PDF 1", near);
            Assert.Contains("p1| Direct Drive EC Motor 277V 1 phase", near);
            // Page 3 is past the end of a two-page PDF.
            No(sub, "find_text", "pdf", 1, "query", "Roof curb", "page", 3);
        }

        [Fact]
        public void Fetch_pdf_passes_on_the_download_refusal_and_keeps_nothing()
        {
            // A plain http link is refused, and the refusal text is passed on word for word.
            Assert.Equal("Not downloaded: give a full https:// link to the PDF.", No(As("sub"), "fetch_pdf", "url", "http://example.com/cube.pdf"));
            Assert.Empty(Mcp.Downloads(Work));
            Directory.CreateDirectory(Path.Combine(Work, "downloads"));
            foreach (string f in new[] { "002 b.pdf", "001 z.pdf", "003 a.pdf.part" }) File.WriteAllText(Path.Combine(Work, "downloads", f), "");
            // Downloads skips the .part file and sorts by name, so 001 comes before 002.
            Assert.Equal(new[] { "001 z.pdf", "002 b.pdf" }, Mcp.Downloads(Work).Select(Path.GetFileName));
        }

        [Fact]
        public void Submittal_info_item_and_compliance_save_what_the_build_reads()
        {
            var sub = As("sub");
            // Unknown keys such as nonsense are dropped, and the answer lists the fields still
            // empty.
            Assert.Contains("Still empty: location", Ok(sub, "submittal_info", "project", "218121 UF", "title", "Roof Exhaust Fans", "nonsense", "x"));
            // Each item is refused in turn: one with no section number, one asking p1-3 of a
            // two-page PDF, and one naming a PDF 4 that does not exist.
            Assert.Contains("spec_section needs the section number", No(sub, "submittal_item", "number", 1, "spec_section", "Power Ventilators", "pages", "PDF 1 p1"));
            Assert.Contains("PDF 1 has pages 1 to 2, not 3", No(sub, "submittal_item", "number", 1, "spec_section", "23 34 23 - HVAC Power Ventilators", "pages", "PDF 1 p1-3"));
            Assert.Contains("there is no PDF 4", No(sub, "submittal_item", "number", 1, "spec_section", "23 34 23", "pages", "PDF 4 p1"));
            // One of the two highlights is found, and the unprinted one does not stop the save.
            Assert.Contains("highlights found 1/2", Ok(sub, "submittal_item", "number", 1, "description", "Roof exhaust fan", "spec_section", "23 34 23 - HVAC Power Ventilators",
                "pages", "PDF 1 p1-2", "highlights", "PDF 1 p1 | CUBE-140-VG\nPDF 1 p2 | not printed"));
            // An unrecognized status such as maybe refuses the whole table.
            Assert.Contains("line 2 needs a status", No(sub, "compliance_table", "rows", "1 | 23 34 23 2.02 | EC motor | EC | Complies\n1 | 2.03 | Curb | GPI-12 | maybe"));
            // The header line is skipped, yes counts as Complies and dev as Deviation, and the two
            // cells past Notes are joined into it as a | b.
            Assert.Contains("2 row(s), 1 Complies, 1 Deviation", Ok(sub, "compliance_table", "rows", "Item | Spec reference | Requirement | Provided | Status | Notes\n1 | 23 34 23 2.02 | EC motor | EC | yes\n1 | 2.03 | Curb | GPI-12 | dev | a | b"));
            var d = SubmittalData.Load(Path.Combine(Work, "sub", "submittal.json"));
            Assert.Equal("218121 UF", d.I("project"));
            Assert.False(d.Info.ContainsKey("nonsense"));
            // Only item 1 exists, since each refused submittal_item saved nothing.
            Assert.Equal(new[] { 1 }, d.Items.Keys);
            Assert.Equal(new[] { "1", "2.03", "Curb", "GPI-12", "Deviation", "a | b" }, d.Rows[1]);
        }

        [Fact]
        public void Finish_submittal_builds_one_pdf_per_section_and_marks_it_passed()
        {
            var sub = As("sub");
            // With no items the tool answers without isError, but its text begins with FAIL.
            Assert.StartsWith("FAIL: No items yet", Ok(sub, "finish_submittal"));
            Ok(sub, "submittal_info", "project", "218121 UF", "title", "Roof Exhaust Fans");
            Ok(sub, "submittal_item", "number", 1, "description", "Roof exhaust fan", "spec_section", "23 34 23 - HVAC Power Ventilators", "pages", "PDF 1 p1", "highlights", "PDF 1 p1 | CUBE-140-VG");
            Ok(sub, "submittal_item", "number", 2, "description", "Request form", "spec_section", "01 25 00 - Substitution Procedures", "pages", "PDF 2 all");
            // request.json is written straight into sub, beside submittal.json, before the build.
            U.WriteUtf8(Path.Combine(Work, "sub", "request.json"), "{\"submitted_to\":\"Acme Mechanical\",\"prepared_by\":\"\"}");
            string s = Ok(sub, "finish_submittal");
            Assert.StartsWith("PASS: 2 document(s) in '218121 - UF - Submittals'", s);
            string folder = Path.Combine(Out, "218121 - UF - Submittals");
            // Two items in two spec sections give two PDFs, and the PASSED mark is written.
            Assert.Equal(2, Directory.GetFiles(folder, "*.pdf").Length);
            Assert.True(File.Exists(Path.Combine(Work, "sub", "PASSED")));
            // A later pass without the second section leaves no stale document behind.
            var d = SubmittalData.Load(Path.Combine(Work, "sub", "submittal.json"));
            d.Items.Remove(2);
            d.Save(Path.Combine(Work, "sub", "submittal.json"));
            // Rebuilding after item 2 is removed leaves one PDF: the old section's file is
            // deleted.
            Assert.StartsWith("PASS: 1 document(s)", Ok(sub, "finish_submittal"));
            Assert.Single(Directory.GetFiles(folder, "*.pdf"));
        }
    }
}
