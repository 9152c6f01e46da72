/*
 * Runs a tool server that speaks line-delimited JSON-RPC 2.0 on stdin and stdout: Serve reads each
 * line, Handle answers the protocol methods, and every tools/call goes through Call, which checks
 * the name against the role's list, takes the Pdfium lock and lets Run's switch pick one worker
 * method. The tool list and each JSON input schema are built from the Specs table, so a tool's
 * text and its arguments sit in one place. The workers share no memory; they share files under the
 * work folder (the role's pg and tables folders, facts, sub\submittal.json, subreq.json,
 * downloads) and the out folder, and most of them read back what earlier calls saved. Sections and
 * tables are written before finish_report assembles them, and items, cover fields and the
 * compliance table before finish_submittal builds from them. A refusal is a Refused exception that
 * Call turns into error text for the model, and the self-test methods drive Call the same way
 * through Try.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch
{
    // The tool server "aisearch" that the AI assistant starts as
    // "AISearch --mcp <role> <work folder> <out folder> <job name>" (Job.RunRole). It speaks
    // JSON-RPC 2.0 on stdin and stdout, one message per line. Every tool is a thin call into the
    // class that does the work, and saves exactly the files Job reads back after the run: PASSED,
    // pg\, tables\, facts\facts.md, sub\submittal.json, lists.json and LISTS, subreq.json and
    // SUBREQ, downloads\.
    internal static class Mcp
    {
        // The submittal run's tools. Codex approves only the names Job lists (common list plus
        // these), and a call to any other tool stops the run, so the server offers no more.
        public static readonly string[] SubToolNames = { "view_page", "lookup", "find_text", "fetch_pdf", "submittal_info", "submittal_item", "compliance_table", "finish_submittal" };
        /// <summary>
        /// Tools hands these names to every role except the submittal one, and Call refuses any
        /// name not in the list it gets.
        /// </summary>
        static readonly string[] ReviewToolNames = { "view_page", "lookup", "facts_note_codes", "write_section", "write_table", "save_facts", "substitution_request", "team_lists", "finish_report" };
        /// <summary>
        /// The protocol versions initialize will agree to: a listed version sent by the client is
        /// echoed back, and an unlisted or absent one gets the first entry.
        /// </summary>
        static readonly string[] Versions = { "2025-06-18", "2025-03-26", "2024-11-05" };

        // Who is calling: the role and the job's folders, from the command line.
        internal sealed class Ctx { public Role Role; public string Work, Out, Name; }

        // A tool's refusal: its text goes back to the model as the error, saying what to fix.
        sealed class Refused : Exception { public Refused(string why) : base(why) { } }

        /// <summary>
        /// The submittal role's name is used as a folder that FinishSubmittal fills; every other
        /// role gets a single .html page named after its Nice text.
        /// </summary>
        public static string ReportName(string job, Role r)
        {
            // The submittal is a folder of PDFs, one per spec section, so it has no extension.
            return r.Key == Role.Submittal.Key ? U.SafeName(job) + " - Submittals" : U.SafeName(job) + " - " + r.Nice + ".html";
        }

        // Older versions named the page after the role's short name ("BOD_Attack", "InProcess").
        public static string LegacyReportName(string job, Role r) { return U.SafeName(job) + " - " + r.Short + ".html"; }

        /// <summary>
        /// The one substitution package per job: SubRequest rebuilds it in the out folder on each
        /// accepted request and names it in the role's SUBREQ note.
        /// </summary>
        public static string SubReqName(string job) { return U.SafeName(job) + " - Substitution Requests.pdf"; }

        // PDFs fetched for this job, in fetch order (their names start with a 3-digit number).
        // They sit outside inputs, so the index never renumbers the job's own PDFs.
        public static List<string> Downloads(string work)
        {
            // Any file-system failure yields an empty list instead of an exception, so PDF
            // numbering in AllPdfs still works when the folder can't be read.
            try
            {
                string dir = Path.Combine(work, "downloads");
                // Fetch names downloads with a zero-padded three-digit prefix, so ordinal order on
                // the file name is fetch order: "002 a.pdf" sorts before "010 b.pdf", which a
                // numeric-unaware sort of "2 a" and "10 b" would not keep.
                return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList() : new List<string>();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Returns the process exit code: 2 for a bad command line, 0 once stdin reaches its end.
        /// </summary>
        public static int Serve(string[] args)
        {
            // args[0] is the --mcp switch; with any count other than five, r stays null and the
            // usage line below is printed.
            Role r = args.Length == 5 ? Role.ByKey(args[1]) : null;
            // Only the work folder has to exist at start; the out folder is not checked here.
            if (r == null || !Directory.Exists(args[2]))
            {
                Console.Error.WriteLine("Usage: AISearch --mcp <est|eng|inp|bod|sub> <work folder> <out folder> <job name>");
                return 2;
            }
            // One context for the whole session, handed to every message, so every tool works on
            // the same job and role.
            var c = new Ctx { Role = r, Work = args[2], Out = args[3], Name = args[4] };
            // Stdout is the protocol and nothing else may reach it. The raw streams are used
            // because the console's own writer would pick its encoding and could add a BOM.
            var utf8 = new UTF8Encoding(false);
            using (var input = new StreamReader(Console.OpenStandardInput(), utf8))
            using (var output = new StreamWriter(Console.OpenStandardOutput(), utf8))
            {
                string line;
                // ReadLine returns null when the client closes stdin, which ends the loop and the
                // server.
                while ((line = input.ReadLine()) != null)
                {
                    // Blank lines get no reply at all, not even a parse error.
                    if (line.Trim().Length == 0) continue;
                    string reply;
                    // Whatever escapes Handle is logged and answered as JSON-RPC internal error
                    // -32603 with a null id, so one bad message never ends the loop.
                    try { reply = Handle(c, line); }
                    catch (Exception e) { U.Note("mcp", e); reply = Answer(null, null, -32603, e.Message); }
                    // Null is Handle's signal for a notification, which must get no reply.
                    if (reply == null) continue;
                    // An explicit "\n" keeps the one-message-per-line framing without depending on
                    // the platform's line ending, and the flush after each reply sends it at once
                    // instead of leaving it in the writer's buffer while the client waits.
                    output.Write(reply + "\n");
                    output.Flush();
                }
            }
            return 0;
        }

        // One message in, its one-line reply out; null for a notification, which gets none.
        internal static string Handle(Ctx c, string line)
        {
            // A line that is not a JSON object leaves m null, and the -32700 reply below goes out
            // with a null id because the request's id could not be read.
            Dictionary<string, object> m = null;
            try { m = U.Json.Deserialize<Dictionary<string, object>>(line); } catch { }
            if (m == null) return Answer(null, null, -32700, "Parse error: send one JSON-RPC message per line");
            // A message without an id is a notification, so it is ignored here whatever its
            // method, even an unknown one.
            if (!m.ContainsKey("id")) return null;
            object id = m["id"];
            // When params is absent or U.Obj gives null, an empty dictionary stands in, so the
            // U.Str lookups below simply find nothing.
            var p = U.Obj(m.ContainsKey("params") ? m["params"] : null) ?? new Dictionary<string, object>();
            switch (U.Str(m, "method"))
            {
                // Version negotiation: the client's protocolVersion is kept when it is in
                // Versions, otherwise Versions[0] is offered; listChanged false tells the client
                // the tool list never changes during the session.
                case "initialize":
                    string v = U.Str(p, "protocolVersion");
                    return Answer(id, new Dictionary<string, object> {
                        { "protocolVersion", Versions.Contains(v) ? v : Versions[0] },
                        { "capabilities", new Dictionary<string, object> { { "tools", new Dictionary<string, object> { { "listChanged", false } } } } },
                        { "serverInfo", new Dictionary<string, object> { { "name", "aisearch" }, { "version", U.Version } } } }, 0, null);
                // A ping is answered with an empty result object.
                case "ping":
                    return Answer(id, new Dictionary<string, object>(), 0, null);
                // One schema per tool, in the order of the role's name array.
                case "tools/list":
                    return Answer(id, new Dictionary<string, object> { { "tools", Tools(c.Role).Select(Schema).ToList() } }, 0, null);
                // Call's text always goes first in content, ahead of anything the tool appended to
                // the list (ViewPage adds its PNG there); a refusal comes back as a normal result
                // with isError true, so the model reads it instead of getting a protocol error.
                case "tools/call":
                    var content = new List<object>();
                    bool err;
                    string text = Call(c, U.Str(p, "name"), U.Obj(p.ContainsKey("arguments") ? p["arguments"] : null), out err, content);
                    content.Insert(0, new Dictionary<string, object> { { "type", "text" }, { "text", text } });
                    return Answer(id, new Dictionary<string, object> { { "content", content }, { "isError", err } }, 0, null);
                // Any other method with an id gets JSON-RPC -32601.
                default:
                    return Answer(id, null, -32601, "Method not found: " + U.Str(m, "method"));
            }
        }

        /// <summary>
        /// A null message selects a result reply and code is then ignored; a message selects an
        /// error reply and result is dropped. A null id serializes as JSON null.
        /// </summary>
        static string Answer(object id, object result, int code, string message)
        {
            var r = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id } };
            if (message == null) r["result"] = result;
            else r["error"] = new Dictionary<string, object> { { "code", code }, { "message", message } };
            return U.Json.Serialize(r);
        }

        /// <summary>
        /// The role decides the whole tool set: the submittal role gets SubToolNames, every other
        /// role ReviewToolNames.
        /// </summary>
        static string[] Tools(Role r) { return r.Key == Role.Submittal.Key ? SubToolNames : ReviewToolNames; }

        // Each tool: its description, then one "name|type|description" per argument, '*' marking
        // the required ones. No text here may say "requires approval": Job stops a run on it.
        static readonly Dictionary<string, string[]> Specs = new Dictionary<string, string[]>
        {
            { "view_page", new[] { "See one PDF page as an image with its sheet number. One overview, then tight crops; never the same image twice.",
                "pdf*|integer|PDF number as in the inventory", "page*|integer|page number, 1 = first page",
                "crop|string|zoom in: 'left,top,width,height' in % of the page from its top-left corner, e.g. '50,60,50,40'" } },
            { "lookup", new[] { "Search the review guide's reference appendices (manufacturer knowledge base, catalog audit, submittal links). Returns each line holding all the words, with one line around it.",
                "query*|string|words that must all be on one line" } },
            { "facts_note_codes", new[] { "Find FACTS note codes for a product: code, title, the note the estimators type and what to check. Copy a code exactly into <kbd>.",
                "query*|string|maker, model or series plus the job's configuration", "category|string|a FACTS category or group, to narrow the search", "max|integer|codes to return (8 unless given, 20 at most)" } },
            { "write_section", new[] { "Save one section of the report page: markup only, kit classes, no <html>, <head>, <body>, <style> or <script>. Sections are joined in file-name order; the same file_name replaces it, empty html removes it.",
                "file_name*|string|two digits, '_' and a name: '00_header.html', '10_summary.html'", "html*|string|the section's markup" } },
            { "write_table", new[] { "Save a long table once; put <!--table:name--> in the section where it belongs. 12 columns at most. An open table has 60 body rows at most; a longer one goes folded, closed under a summary line (not on the Estimator page).",
                "name*|string|1 to 40 letters, digits, '_' or '-'", "html*|string|one <table> with its header row first", "folded|boolean|closed under the summary line", "summary|string|the line shown on the closed fold (needed when folded)" } },
            { "save_facts", new[] { "Save the job's fact sheet that the other searches start from. Only when the run instructions make you the lead; send the whole sheet, it replaces the old one.",
                "markdown*|string|the fact sheet, 60,000 characters at most, every line cited" } },
            { "substitution_request", Fields("Fill out one substitution request form and add it to the job's package: the project's own form when form_pages names it, else a standard form. Only for the review the run instructions name for the forms.",
                SubmittalPdf.SubReqFields, "number|string|the request number to replace; empty for a new request",
                "spec_section*|string|section number and title", "specified*|string|the specified product", "proposed_manufacturer*|string|the exact CyreVan maker", "proposed_model*|string|the exact model",
                "reason*|string|one or two plain sentences", "comparison*|string|4 to 12 lines 'Feature | Specified | Proposed'",
                "form_pages|string|the project's blank form pages, e.g. 'PDF 1 p23-24'", "form_fill|string|one line per blank: 'Label as printed | answer'; 'Label | X' ticks a box; {date} and {office} are filled in",
                "form_source|string|the form the procedure names, '... (not in the documents)' when it is not among the PDFs", "form_questions|string|'Question | Answer' lines for the standard form",
                "product_data|string|the data sheet: a direct https PDF link, or job pages 'PDF 4 p1-3'", "attachments|string|one attachment per line") },
            { "team_lists", new[] { "Hand the team a ready list for the job's Questions and Selections workbook (dates also become calendar files). Send each kind once with every row; sending a kind again replaces it.",
                "kind*|string|factory, rfi, selection, facts or date",
                "rows*|string|one row per line, cells split by '|'. " + string.Join("; ", TeamLists.Kinds.Select(k => k.Key + ": " + string.Join(" | ", TeamLists.InputCols(k)))) } },
            { "finish_report", new[] { "Build the page from your sections with the exact kit and run the checker. PASS saves the report; on FAIL fix the named sections and call it again.",
                "title*|string|a 2 to 4 word title" } },
            { "find_text", new[] { "Check that a phrase is printed on a PDF the way the highlighter matches it (case and spacing aside). Names its pages, or the closest printed lines.",
                "pdf*|integer|PDF number", "query*|string|the words as printed", "page|integer|one page only" } },
            { "fetch_pdf", new[] { "Download a manufacturer PDF from a verified https link into the job. It gets the next PDF number and a text file like the job's PDFs.",
                "url*|string|direct https link to the PDF" } },
            { "submittal_info", Fields("Set the submittal's cover and transmittal fields; only the fields given change.",
                SubmittalData.InfoFields, "title|string|what is submitted, e.g. 'Fan-Powered Terminal Units'", "shop_drawings|string|'yes' or 'no'") },
            { "submittal_item", Fields("Add or replace one item of the submittal: its pages from the PDFs and the phrases to highlight on them.",
                SubmittalData.ItemFields, "number*|integer|item number; the same number replaces the item",
                "spec_section*|string|section number and title as in the project specification, e.g. '23 37 13 - Diffusers, Registers and Grilles'",
                "pages*|string|'PDF 2 p1-4, 7; PDF 3 p2' or 'PDF 2 all'", "highlights|string|one per line: 'PDF n pK | phrase as printed'") },
            { "compliance_table", new[] { "Save the spec compliance table, once with every row; it replaces the earlier one.",
                "rows*|string|one requirement per line: Item | Spec reference | Requirement | Provided | Status | Notes. Status is Complies, Deviation, Clarify or N/A" } },
            { "finish_submittal", new[] { "Build the submittal, one bookmarked PDF per spec section, and check it. PASS saves it; on FAIL fix what it names and call it again." } },
        };

        // A description and the arguments that need a word of explanation, then the rest of the
        // class's field list as plain text.
        static string[] Fields(string description, string[] names, params string[] explained)
        {
            // The explained arguments' names without their '*', so the class's field names that
            // are already explained are not listed twice. Example: names {a, b, c} with explained
            // "b*|string|x" gives description, "b*|string|x", "a|string|", "c|string|", and Schema
            // leaves out the empty descriptions of a and c.
            var named = explained.Select(e => e.Split('|')[0].TrimEnd('*')).ToList();
            return new[] { description }.Concat(explained).Concat(names.Where(n => !named.Contains(n)).Select(n => n + "|string|")).ToArray();
        }

        /// <summary>
        /// Turns a Specs entry into an MCP tool with a JSON input schema: element 0 is the tool's
        /// description and each later element one property.
        /// </summary>
        static Dictionary<string, object> Schema(string tool)
        {
            var props = new Dictionary<string, object>();
            var required = new List<string>();
            foreach (string arg in Specs[tool].Skip(1))
            {
                // Splitting into at most three parts lets a description hold '|' itself, as in "4
                // to 12 lines 'Feature | Specified | Proposed'". Example: "pdf*|integer|PDF number
                // as in the inventory" gives property pdf of type integer with that description,
                // and "pdf" in required.
                string[] f = arg.Split(new[] { '|' }, 3);
                string name = f[0].TrimEnd('*');
                if (f[0].EndsWith("*")) required.Add(name);
                var prop = new Dictionary<string, object> { { "type", f[1] } };
                // Arguments appended by Fields have an empty third part, so their property carries
                // only the type.
                if (f[2].Length > 0) prop["description"] = f[2];
                props[name] = prop;
            }
            return new Dictionary<string, object> { { "name", tool }, { "description", Specs[tool][0] },
                { "inputSchema", new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", required } } } };
        }

        // The one way into the tools, for the server and the self-tests alike. A refusal or a
        // failure comes back as an error text the model can act on; the server never stops.
        internal static string Call(Ctx c, string tool, Dictionary<string, object> a, out bool isError, List<object> more)
        {
            // isError starts true, so every early return and every catch below reports an error;
            // only a Run that returns clears it.
            isError = true;
            // A null name is compared as "", so a call without a name gets the same answer as an
            // unknown one, listing this role's tools.
            if (!Tools(c.Role).Contains(tool ?? "")) return "There is no tool '" + tool + "' in this search. Its tools: " + string.Join(", ", Tools(c.Role)) + ".";
            // A call without arguments runs with an empty dictionary; each tool then refuses its
            // own required fields.
            a = a ?? new Dictionary<string, object>();
            try
            {
                string text;
                // PDFium is not thread safe; this matters when the self-test runs inside the app.
                lock (Pdfium.Gate) text = Run(c, tool, a, more);
                // Text returned by Run is a success even when it reads FAIL, as finish_report and
                // finish_submittal answer that way; the model is expected to read it and call
                // again.
                isError = false;
                return text;
            }
            catch (Refused r) { return r.Message; }
            catch (Exception e) { U.Note("mcp " + tool, e); return tool + " could not finish: " + e.Message; }
        }

        /// <summary>
        /// Call has already limited the name to the role's list, so the default branch is only
        /// reached by finish_submittal, the one listed name without its own case.
        /// </summary>
        static string Run(Ctx c, string tool, Dictionary<string, object> a, List<object> more)
        {
            switch (tool)
            {
                case "view_page": return ViewPage(c, a, more);
                case "lookup": return Prompts.Lookup(Guide(c), U.Str(a, "query"), 30);
                case "facts_note_codes": return FactsCodes(a);
                case "write_section": return WriteSection(c, a);
                case "write_table": return WriteTable(c, a);
                case "save_facts": return SaveFacts(c, a);
                case "substitution_request": return SubRequest(c, a);
                case "team_lists": return Lists(c, a);
                case "finish_report": return FinishReport(c, a);
                case "find_text": return FindText(c, a);
                case "fetch_pdf": return FetchPdf(c, a);
                case "submittal_info": return SubInfo(c, a);
                case "submittal_item": return SubItem(c, a);
                case "compliance_table": return Compliance(c, a);
                default: return FinishSubmittal(c);
            }
        }

        /// <summary>
        /// The role's review guide text, which lookup searches and finish_report builds its page
        /// and checker rules from.
        /// </summary>
        static string Guide(Ctx c)
        {
            string g = Prompts.Get(c.Role);
            if (g == null) throw new Refused("Review guide missing from the program.");
            return g;
        }

        // The job's PDFs as numbered in the inventory, then the downloads after them.
        static List<string> AllPdfs(string work)
        {
            // PDF numbers are positions in this list, counting from 1: the inputs in DocIndex's
            // order first, then the downloads, so with 5 job PDFs the second download is PDF 7.
            string inputs = Path.Combine(work, "inputs");
            return (Directory.Exists(inputs) ? DocIndex.Pdfs(inputs) : new List<string>()).Concat(Downloads(work)).ToList();
        }

        /// <summary>
        /// Maps the model's 1-based PDF number to a file path, refusing anything out of range.
        /// </summary>
        static string Pdf(string work, int n)
        {
            var all = AllPdfs(work);
            // Example: with 3 PDFs, n = 4 is refused as "There is no PDF 4 (1 to 3)."; n = 0, the
            // default for a missing argument, is refused the same way.
            if (n < 1 || n > all.Count) throw new Refused("There is no PDF " + n + (all.Count > 0 ? " (1 to " + all.Count + ")." : ": this job has no PDFs."));
            return all[n - 1];
        }

        static IEnumerable<string> Tokens(string html)
        {
            // Table placeholders in section markup, whitespace allowed inside: "<!-- table:t1 -->"
            // yields "t1". The name rule matches the one WriteTable enforces.
            return Regex.Matches(html, @"<!--\s*table:([A-Za-z0-9_-]{1,40})\s*-->").Cast<Match>().Select(m => m.Groups[1].Value);
        }

        // The checker's own verdict on a piece of a page: unknown tags always, and for a table
        // also unclosed tags and rows wider or narrower than the header.
        static List<string> Faults(string html, bool table)
        {
            // Runs the full page checker on a fragment as an Estimator part and keeps only its
            // "FAIL: " lines with that six-character prefix cut off; of those, unknown tags always
            // count, and the table-structure messages only when table is true.
            bool pass;
            return Checker.Run(html, "est", null, "part", out pass).Split('\n').Where(l => l.StartsWith("FAIL: ")).Select(l => l.Substring(6).Trim())
                .Where(l => l.StartsWith("unknown tag") || table && Regex.IsMatch(l, @"^(table \d|never closed|unclosed|stray)")).ToList();
        }

        static string ViewPage(Ctx c, Dictionary<string, object> a, List<object> more)
        {
            // Missing numbers default to 0, which Pdf and the page check below refuse.
            int n = U.Int(a, "pdf", 0), p = U.Int(a, "page", 0);
            string file = Pdf(c.Work, n), crop = (U.Str(a, "crop") ?? "").Trim();
            // No crop means the whole page: left 0, top 0, width 100, height 100 in percent.
            double[] box = { 0, 0, 100, 100 };
            if (crop.Length > 0)
            {
                // Each part may end in '%' and is read with the invariant culture, so a decimal
                // point always works; an unreadable part becomes -1, which the check below
                // refuses. Example: "50,60,50,40" is the lower-right quarter-ish box from 50 %
                // across and 60 % down.
                box = crop.Split(',').Select(s => double.TryParse(s.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : -1).ToArray();
                // The 100.01 limit leaves room for rounded decimals: "33.33,0,66.68,100" reaches
                // 100.01 across and is still accepted.
                if (box.Length != 4 || box.Any(x => x < 0) || box[2] <= 0 || box[3] <= 0 || box[0] + box[2] > 100.01 || box[1] + box[3] > 100.01)
                    throw new Refused("crop is 'left,top,width,height' in % of the page from its top-left corner, e.g. '50,60,50,40'.");
            }
            using (var d = new Pdfium.Doc(file))
            {
                // The model counts pages from 1, while Pdfium is called with p - 1 below.
                if (p < 1 || p > d.Pages) throw new Refused("PDF " + n + " has pages 1 to " + d.Pages + ", not " + p + ".");
                int w, h;
                string sheet;
                // The crop goes to Render as fractions of the page, e.g. 50 % becomes 0.5; w and h
                // report the size of the rendered image.
                byte[] png = d.Render(p - 1, box[0] / 100, box[1] / 100, box[2] / 100, box[3] / 100, 1600, out w, out h);
                // Called for the sheet number it puts in its out argument; the returned page text
                // is not needed here.
                d.Text(p - 1, out sheet);
                // The image travels beside the text reply: Handle puts the text first and this
                // image after it in the result's content.
                more.Add(new Dictionary<string, object> { { "type", "image" }, { "data", Convert.ToBase64String(png) }, { "mimeType", "image/png" } });
                return "PDF " + n + " (" + Path.GetFileName(file) + ") page " + p + " of " + d.Pages + (sheet != null ? ", sheet " + sheet : "")
                    + (crop.Length > 0 ? ", crop " + crop : "") + ", " + w + "×" + h + " px";
            }
        }

        static string FactsCodes(Dictionary<string, object> a)
        {
            // With no codes built in, the refusal tells the model the exact words to write
            // instead.
            if (Facts.All.Count == 0) throw new Refused("No FACTS codes are built into this copy of AI Search; write 'FACTS code: none found'.");
            // max defaults to 8 and is held to 1..20: a request for 50 gets 20, one for 0 gets 1.
            var hits = Facts.Search(U.Str(a, "query") ?? "", U.Str(a, "category"), Math.Max(1, Math.Min(20, U.Int(a, "max", 8))));
            return hits.Count == 0 ? "No FACTS code matches '" + U.Str(a, "query") + "'. Try the maker or series alone; otherwise write 'FACTS code: none found'."
                : string.Join("\n", hits.Select(x => Facts.Describe(x, false)));
        }

        /// <summary>
        /// Saves, replaces or removes one section file under &lt;role&gt;\pg, which
        /// Kit.BodyFromFolder later joins in file-name order.
        /// </summary>
        static string WriteSection(Ctx c, Dictionary<string, object> a)
        {
            // A missing file_name becomes "" and fails the name check; missing html becomes "",
            // which removes the section.
            string name = (U.Str(a, "file_name") ?? "").Trim(), html = U.Str(a, "html") ?? "";
            // Sections are joined in ordinal file-name order, where "10_" would sort before "2_".
            if (!Regex.IsMatch(name, @"^\d{2}_[A-Za-z0-9_-]{1,40}\.html$")) throw new Refused("file_name is two digits, '_' and a name, e.g. '10_summary.html'.");
            string dir = Path.Combine(c.Work, c.Role.Key, "pg"), path = Path.Combine(dir, name);
            // Empty or blank html removes the section; a file that is not there is no error, and
            // the reply still lists what remains.
            if (html.Trim().Length == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return "Removed " + c.Role.Key + "\\pg\\" + name + ". Sections: " + Sections(dir) + ".";
            }
            // finish_report adds these from the kit, and the checker wants exactly one <style>.
            Match page = Regex.Match(html, @"<(!doctype|html|head|body|style|script)\b", RegexOptions.IgnoreCase);
            if (page.Success) throw new Refused("Not saved: no <" + page.Groups[1].Value.ToLowerInvariant() + "> in a section; finish_report adds the page head, the kit CSS and the scripts.");
            // Only unknown tags are judged here, since table is false; a section is not checked
            // for table shape.
            var bad = Faults(html, false);
            if (bad.Count > 0) throw new Refused("Not saved: " + string.Join("; ", bad) + ". Use kit markup only; write quotes as text.");
            // Saved before the table check below, so a section may name tables that are sent
            // later.
            U.WriteUtf8(path, html);
            // Placeholders whose table file is not in <role>\tables yet are only mentioned, not
            // refused; finish_report is where they fail.
            var unsent = Tokens(html).Distinct().Where(t => !File.Exists(Path.Combine(c.Work, c.Role.Key, "tables", t + ".html"))).ToList();
            return "Saved " + c.Role.Key + "\\pg\\" + name + " (" + html.Length + " characters). Sections: " + Sections(dir) + "."
                + (unsent.Count > 0 ? " Tables not sent yet with write_table: " + string.Join(", ", unsent) + "." : "");
        }

        /// <summary>
        /// The role's section files in the same ordinal order the page is joined in, or "none".
        /// </summary>
        static string Sections(string dir)
        {
            var names = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.html").Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList() : new List<string>();
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }

        /// <summary>
        /// Saves one table file under &lt;role&gt;\tables, wrapped and optionally folded, for
        /// finish_report to put where its placeholder sits.
        /// </summary>
        static string WriteTable(Ctx c, Dictionary<string, object> a)
        {
            string name = (U.Str(a, "name") ?? "").Trim(), html = (U.Str(a, "html") ?? "").Trim(), summary = (U.Str(a, "summary") ?? "").Trim();
            // Only the text "true", in any case, counts as folded; est marks the Estimator role,
            // whose page allows no fold.
            bool folded = string.Equals(U.Str(a, "folded"), "true", StringComparison.OrdinalIgnoreCase), est = c.Role.Key == "est";
            // The same pattern Kit.BodyFromFolder swaps for the table at finish.
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_-]{1,40}$")) throw new Refused("name is 1 to 40 letters, digits, '_' or '-'; it goes in the section as <!--table:name-->.");
            // Non-greedy and Singleline, so each <tr>…</tr> is one match even across lines; the
            // first match is taken as the header row.
            var rows = Regex.Matches(html, @"<tr\b.*?</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // Exactly one <table> start and at least one row, or nothing is saved.
            if (Regex.Matches(html, @"<table\b", RegexOptions.IgnoreCase).Count != 1 || rows.Count == 0)
                throw new Refused("html is one <table> with its header row first (a second table goes under its own name).");
            // Column count from the header row alone, with colspan added in: <th>A</th><th
            // colspan="3">B</th> counts 1 + 3 = 4.
            int cols = Regex.Matches(rows[0].Value, @"<t[hd]\b([^>]*)>", RegexOptions.IgnoreCase).Cast<Match>()
                .Sum(m => { Match s = Regex.Match(m.Groups[1].Value, @"colspan\s*=\s*[""']?(\d+)"); return s.Success ? int.Parse(s.Groups[1].Value) : 1; });
            // Body rows are all rows after the first: a table with a header and 60 data rows has
            // 61 matches and body 60.
            int body = rows.Count - 1;
            if (cols > 12) throw new Refused("This table has " + cols + " columns; 12 at most. Put rarely used values (sound bands, long notes) in one second table.");
            // The Estimator page fails its check on any fold.
            if (folded && est) throw new Refused("The Estimator page has no folded tables: keep a table to 60 rows, or summarize it by group.");
            if (folded && summary.Length == 0) throw new Refused("A folded table needs summary: the line shown on the closed fold.");
            // The open-table limit: 60 body rows pass and 61 are refused; only roles other than
            // the Estimator are told to fold.
            if (!folded && body > 60)
                throw new Refused("This table has " + body + " rows; an open table has 60 at most on the page. " + (est ? "Summarize it by group." : "Send it folded=true with a summary (it sits closed under the summary), or summarize it."));
            // Every table sits in a "tw" div unless the html already begins with one.
            if (!html.StartsWith("<div class=\"tw")) html = "<div class=\"tw\">" + html + "</div>";
            // The fold puts the summary text in as given, with the wrapped table inside the
            // details element.
            if (folded) html = "<details class=\"fold\"><summary>" + summary + "</summary>" + html + "</details>";
            // The checker sees the wrapped markup, including the fold, with the table rules on:
            // unclosed tags and rows wider or narrower than the header refuse it.
            var bad = Faults(html, true);
            if (bad.Count > 0) throw new Refused("Not saved: " + string.Join("; ", bad) + ".");
            // The same name replaces the earlier table of that name.
            U.WriteUtf8(Path.Combine(c.Work, c.Role.Key, "tables", name + ".html"), html);
            string pg = Path.Combine(c.Work, c.Role.Key, "pg");
            // Reads every section file to tell the model whether a placeholder for this name is
            // already placed.
            bool placed = Directory.Exists(pg) && Directory.GetFiles(pg, "*.html").Any(f => Tokens(File.ReadAllText(f, Encoding.UTF8)).Contains(name));
            return "Saved table '" + name + "' (" + body + " rows × " + cols + " columns, " + (folded ? "folded" : "open") + "). "
                + (placed ? "A section already holds <!--table:" + name + "-->." : "Put <!--table:" + name + "--> in the section where it belongs.");
        }

        /// <summary>
        /// Writes the shared work\facts\facts.md, not a role folder, so it is the one sheet every
        /// search reads; each call replaces it whole.
        /// </summary>
        static string SaveFacts(Ctx c, Dictionary<string, object> a)
        {
            string md = U.Str(a, "markdown") ?? "";
            if (md.Trim().Length == 0) throw new Refused("markdown is empty: send the whole fact sheet.");
            // 60,000 characters at most; the count sent back tells the model how far over it is.
            if (md.Length > 60000) throw new Refused("The fact sheet has " + md.Length + " characters; 60,000 at most. Give long tag lists as counts and ranges with where they sit in the text index, and send it again.");
            U.WriteUtf8(Path.Combine(c.Work, "facts", "facts.md"), md);
            return "Fact sheet saved (" + md.Length + " characters); the other searches start from it.";
        }

        /// <summary>
        /// Validates one kind of team-list rows, saves them for this role, then rebuilds the team
        /// output through TeamLists.Write.
        /// </summary>
        static string Lists(Ctx c, Dictionary<string, object> a)
        {
            // kind is matched after trimming and lowering, so " Date " works; r is the role key
            // used for the permission check and the folder.
            string kind = (U.Str(a, "kind") ?? "").Trim().ToLowerInvariant(), r = c.Role.Key;
            TeamLists.Kind k = TeamLists.Kinds.FirstOrDefault(x => x.Key == kind);
            if (k == null) throw new Refused("kind is one of: " + string.Join(", ", TeamLists.Kinds.Select(x => x.Key)) + ".");
            // Each review sends the kinds its run instructions ask of it (Job.Instructions).
            bool asked = kind == "selection" ? r == "est" : kind == "facts" ? r == "est" || r == "inp" : kind == "rfi" ? r != "est" && r != "bod" : true;
            if (!asked) throw new Refused("The " + c.Role.Nice + " search does not send " + kind + " rows; send only the kinds the run instructions name for this review.");
            string why;
            // A null list means Parse rejected the rows, with why saying how.
            var rows = TeamLists.Parse(k, U.Str(a, "rows"), out why);
            if (rows == null) throw new Refused("Not saved: " + why + ".");
            // Sending a kind again replaces this role's rows of that kind; then Write is given the
            // work folder, out folder and job name.
            TeamLists.Save(c.Work, r, kind, rows);
            string said = TeamLists.Write(c.Work, c.Out, c.Name).Trim();
            // Write's trimmed text is kept in <role>\LISTS only when it says something.
            if (said.Length > 0) U.WriteUtf8(Path.Combine(c.Work, r, "LISTS"), said);
            return "Saved " + rows.Count + " " + kind + " row(s). " + said;
        }

        /// <summary>
        /// Adds or replaces one substitution request and rebuilds the whole package PDF from every
        /// request so far.
        /// </summary>
        static string SubRequest(Ctx c, Dictionary<string, object> a)
        {
            // One review per batch fills out the forms (Job.RunRoles names it, with the office),
            // so two reviews never build the same package.
            string[] owner = { "", "" };
            // subreq_owner.txt holds the owning role key on its first line and the office on its
            // second. The appended "\n" makes a one-line file still split into two parts: "eng"
            // gives ["eng", ""], so owner[1] exists. An unreadable or absent file keeps the two
            // empty strings.
            try { owner = (File.ReadAllText(Path.Combine(c.Work, "subreq_owner.txt"), Encoding.UTF8).Replace("\r", "") + "\n").Split('\n'); } catch { }
            // An empty first line must come out as no owner; SelfTestSubRequests writes
            // "\nJacksonville" and expects a refusal.
            Role who = Role.ByKey(owner[0].Trim());
            if (who == null) throw new Refused("No search in this batch fills out substitution request forms; say on the page which groups need prior approval.");
            if (who.Key != c.Role.Key) throw new Refused("The " + who.Nice + " search fills out this job's substitution request forms, not this one; say on the page which groups need prior approval.");
            // The date is written with the invariant culture, so the month name is English
            // whatever the machine's settings; it fills {date} on the forms.
            string office = owner[1].Trim(), date = DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            // Only fields with text are kept, trimmed, so a blank argument counts as not given.
            var req = SubmittalPdf.SubReqFields.Where(f => (U.Str(a, f) ?? "").Trim().Length > 0).ToDictionary(f => f, f => U.Str(a, f).Trim());
            // The six fields every request needs, whether it uses the project form or the standard
            // one.
            var missing = new[] { "spec_section", "specified", "proposed_manufacturer", "proposed_model", "reason", "comparison" }.Where(f => !req.ContainsKey(f)).ToList();
            if (missing.Count > 0) throw new Refused("Not saved: " + string.Join(", ", missing) + " missing.");
            var pdfs = AllPdfs(c.Work);
            var notes = new List<string>();
            // form_pages chooses the project's own form; TryProjectForm checks it first, and its
            // notes go into both the refusal and the reply.
            bool form = req.ContainsKey("form_pages");
            if (form)
            {
                var problems = SubmittalPdf.TryProjectForm(req, pdfs, office, date, notes);
                if (problems.Count > 0) throw new Refused("Not saved: " + string.Join("; ", problems) + (notes.Count > 0 ? ". " + string.Join(" ", notes) : "") + ". Fix those and send the request again.");
            }
            // The package attaches a file or job pages, never a link, so a link is fetched first.
            string link = SubmittalData.F(req, "product_data");
            if (Regex.IsMatch(link, "^https?://", RegexOptions.IgnoreCase))
            {
                string why, file = Fetch(c.Work, link, out why);
                // A failed download refuses the whole request and tells the model how to go on
                // without it.
                if (file == null) throw new Refused("product_data: " + why + ". Try the next verified link once; otherwise leave product_data empty and list the data sheet under attachments.");
                req["product_data_file"] = file;
            }
            string listPath = Path.Combine(c.Work, c.Role.Key, "subreq.json"), pkg = SubReqName(c.Name);
            // The saved list of earlier requests, in package order; without a file the list starts
            // empty.
            var list = File.Exists(listPath) ? U.Json.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(listPath, Encoding.UTF8)) : new List<Dictionary<string, string>>();
            // The package numbers requests by position: a number replaces that request, anything
            // else is added at the end.
            int n;
            // A number in range replaces that request and anything else adds one at the end: with
            // 2 saved, "1" replaces the first, while "", "0", "5" or "x" becomes request 3.
            if (!int.TryParse(SubmittalData.F(req, "number"), out n) || n < 1 || n > list.Count) n = list.Count + 1;
            // The stored number is the position actually used, not the one sent.
            req["number"] = n.ToString(CultureInfo.InvariantCulture);
            if (n > list.Count) list.Add(req); else list[n - 1] = req;
            // The full package is rebuilt from the whole list each time, with the new or replaced
            // request in its place.
            var res = SubmittalPdf.BuildSubstitutions(list, office, date, Path.Combine(c.Out, pkg), pdfs);
            if (res.Problems.Count > 0) throw new Refused("Not saved: " + string.Join("; ", res.Problems) + ".");
            // The list is written only after a build without problems, so a refused request never
            // enters subreq.json.
            U.WriteUtf8(listPath, U.Json.Serialize(list));
            // SUBREQ's first line names the package and each request as maker, model and section;
            // its second line is the count, which the self-test reads.
            U.WriteUtf8(Path.Combine(c.Work, c.Role.Key, "SUBREQ"), pkg + ": " + string.Join("; ", list.Select((x, i) => (i + 1) + " "
                + SubmittalData.F(x, "proposed_manufacturer") + " " + SubmittalData.F(x, "proposed_model") + " (" + SubmittalData.F(x, "spec_section") + ")")) + "\n" + list.Count);
            return "Request " + n + " saved: " + req["proposed_manufacturer"] + " " + req["proposed_model"] + " for " + req["spec_section"] + ". Form: "
                + (form ? "project form " + req["form_pages"] + " filled" + (notes.Count > 0 ? " (" + string.Join(" ", notes) + ")" : "") : "standard form drawn")
                + ". Package: " + pkg + ", " + res.Pages + " pages, " + list.Count + " request(s). On the page write 'Substitution request form: filled out (request " + n + " in " + pkg + ")'.";
        }

        /// <summary>
        /// Assembles the role's sections into the page with the kit, runs the checker and, on PASS
        /// only, saves the page in the out folder and marks the role PASSED.
        /// </summary>
        static string FinishReport(Ctx c, Dictionary<string, object> a)
        {
            string guide = Guide(c), dir = Path.Combine(c.Work, c.Role.Key), pg = Path.Combine(dir, "pg"), file = ReportName(c.Name, c.Role);
            // Without a pg folder no section was ever written, so there is nothing to assemble.
            if (!Directory.Exists(pg)) throw new Refused("No sections written yet (use write_section).");
            // Assemble puts the title in as given, so it is encoded here.
            string html = Kit.Assemble(guide, WebUtility.HtmlEncode(c.Name + " " + (U.Str(a, "title") ?? "").Trim()), Kit.BodyFromFolder(pg));
            // Saved before checking, whether the page passes or not, so the last attempt can be
            // looked at.
            U.WriteUtf8(Path.Combine(dir, "last_build.html"), html);
            bool pass;
            // The checker gets the role key, the validator code taken from the guide and the
            // report's file name; detail is its full text.
            string detail = Checker.Run(html, c.Role.Key, Prompts.ValidatorCode(guide), file, out pass);
            // A token whose table was never sent stays in the page as an invisible comment.
            var loose = Tokens(html).Distinct().ToList();
            if (loose.Count > 0) { pass = false; detail += "\nFAIL: table never sent with write_table: " + string.Join(", ", loose); }
            // A FAIL is returned as ordinary text, not a refusal; nothing goes to the out folder
            // and PASSED is not written.
            if (!pass) return detail + "\nFAIL: fix the named sections with write_section or write_table and call finish_report again (up to five times).";
            U.WriteUtf8(Path.Combine(c.Out, file), html);
            // PASSED holds the local time in the sortable "s" format.
            U.WriteUtf8(Path.Combine(dir, "PASSED"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            return detail + "\nPASS: saved " + file + ".";
        }

        /// <summary>
        /// Tells the model whether a phrase will be highlighted, using the highlighter's matcher on
        /// each page, and otherwise shows the printed lines nearest to it.
        /// </summary>
        static string FindText(Ctx c, Dictionary<string, object> a)
        {
            int n = U.Int(a, "pdf", 0), only = U.Int(a, "page", 0);
            string q = (U.Str(a, "query") ?? "").Trim();
            // Fewer than two characters after trimming is refused before the PDF is opened.
            if (q.Length < 2) throw new Refused("query: the words as printed, 2 characters at least.");
            using (var d = new Pdfium.Doc(Pdf(c.Work, n)))
            {
                // page 0, or no page, means every page; any other number outside 1..Pages is
                // refused.
                if (only != 0 && (only < 1 || only > d.Pages)) throw new Refused("PDF " + n + " has pages 1 to " + d.Pages + ", not " + only + ".");
                int[] pages = only > 0 ? new[] { only } : Enumerable.Range(1, d.Pages).ToArray();
                var found = new List<int>();
                var times = new List<string>();
                foreach (int p in pages)
                {
                    // The highlighter's own matcher, so a phrase found here is one it will mark.
                    IntPtr page = PdfEdit.FPDF_LoadPage(d.H, p - 1);
                    // A page that will not load is skipped, not counted as an error.
                    if (page == IntPtr.Zero) continue;
                    int hits;
                    try { hits = PdfEdit.Find(page, q, 40).Count; } finally { PdfEdit.FPDF_ClosePage(page); }
                    // Each page with a hit is listed, with a count when there is more than one:
                    // "p3 (2×)".
                    if (hits > 0) { found.Add(p); times.Add("p" + p + (hits > 1 ? " (" + hits + "×)" : "")); }
                }
                // At most 40 pages are named, and the first page found is put in the exact
                // highlight line to copy.
                if (found.Count > 0) return "Found on PDF " + n + " " + string.Join(", ", times.Take(40)) + ": use 'PDF " + n + " p" + found[0] + " | " + q + "' in highlights.";
                // Not as printed: the lines holding most of its words, to copy the printed form.
                var words = q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var near = pages.SelectMany(p => { string s; return d.Text(p - 1, out s).Split('\n').Select(l => new { p, l = l.Trim() }); })
                    .Select(x => new { x.p, x.l, k = words.Count(w => x.l.ToLowerInvariant().Contains(w)) }).Where(x => x.k > 0)
                    .OrderByDescending(x => x.k).Take(8).ToList();
                // Lines are clipped to 200 characters; when no line holds any word, that is said
                // instead.
                return "Not found as printed on PDF " + n + (only > 0 ? " p" + only : "") + "."
                    + (near.Count > 0 ? " Closest lines:\n" + string.Join("\n", near.Select(x => "p" + x.p + "| " + U.Clip(x.l, 200))) : " No line has any of its words.");
            }
        }

        /// <summary>
        /// Downloads one PDF into the job and tells the model the PDF number it now has, which
        /// AllPdfs gives from its position.
        /// </summary>
        static string FetchPdf(Ctx c, Dictionary<string, object> a)
        {
            string why, file = Fetch(c.Work, U.Str(a, "url"), out why);
            if (file == null) throw new Refused("Not downloaded: " + why + ".");
            int n = AllPdfs(c.Work).IndexOf(file) + 1, pages;
            using (var d = new Pdfium.Doc(file)) pages = d.Pages;
            // The text file is named after the same number Fetch wrote it under.
            return "Saved as PDF " + n + ": " + Path.GetFileName(file) + " (" + pages + " pages). Text: text\\PDF" + n + ".txt. Use 'PDF " + n + " p…' in submittal_item.";
        }

        // A PDF from an https link into downloads\, numbered after the job's own PDFs, with its
        // text in the index's format so it is searched like the rest. Null, with why, when refused.
        static string Fetch(string work, string url, out string why)
        {
            // The file-name stem comes from the link's last path segment with its escapes undone
            // and its extension dropped: a path ending "Cut%20Sheet.pdf" gives a stem from "Cut
            // Sheet". A link that is not absolute gives "", and the name then uses "download".
            Uri u;
            string stem = Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u) ? U.SafeName(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(u.AbsolutePath))) : "";
            // The next number in downloads: with two downloaded already, the file is "003
            // <stem>.pdf", so Downloads' ordinal sort keeps fetch order.
            string dest = Path.Combine(work, "downloads", (Downloads(work).Count + 1).ToString("000", CultureInfo.InvariantCulture) + " " + (stem.Length > 0 ? stem : "download") + ".pdf");
            // On a refused or failed download why is set and null comes back, with nothing
            // indexed.
            if (!WebPdf.Fetch(url, dest, out why)) return null;
            // DocIndex.Build rewrites the inventory of whatever folder it is given, so it reads
            // the download alone in a scratch folder and only the text file is kept.
            string scratch = Path.Combine(work, "downloads", "reading"), n = (AllPdfs(work).IndexOf(dest) + 1).ToString(CultureInfo.InvariantCulture);
            try
            {
                // Clears any earlier scratch folder before copying, so the index sees this
                // download alone.
                U.DeleteTree(scratch);
                Directory.CreateDirectory(Path.Combine(scratch, "in"));
                File.Copy(dest, Path.Combine(scratch, "in", Path.GetFileName(dest)));
                DocIndex.Build(Path.Combine(scratch, "in"), Path.Combine(scratch, "text"), s => { }, () => false);
                // Alone in its folder the download is PDF 1, so its text is in PDF1.txt and begins
                // with "### PDF 1"; that header becomes "### PDF 8" for number 8 and the rest is
                // kept.
                string t = File.ReadAllText(Path.Combine(scratch, "text", "PDF1.txt"), Encoding.UTF8);
                U.WriteUtf8(Path.Combine(work, "text", "PDF" + n + ".txt"), "### PDF " + n + t.Substring("### PDF 1".Length));
            }
            finally { U.DeleteTree(scratch); }
            return dest;
        }

        /// <summary>
        /// The submittal's shared data file, which info, items and the compliance table all load,
        /// change and save.
        /// </summary>
        static string SubJson(Ctx c) { return Path.Combine(c.Work, "sub", "submittal.json"); }

        /// <summary>
        /// Sets cover fields; only fields sent with text overwrite, so a blank argument leaves the
        /// old value and cannot clear it.
        /// </summary>
        static string SubInfo(Ctx c, Dictionary<string, object> a)
        {
            var d = SubmittalData.Load(SubJson(c));
            foreach (string f in SubmittalData.InfoFields)
            {
                string v = (U.Str(a, f) ?? "").Trim();
                if (v.Length > 0) d.Info[f] = v;
            }
            d.Save(SubJson(c));
            // Lists the fields still empty after this call, shown beside those that are set, each
            // clipped to 80 characters.
            var empty = SubmittalData.InfoFields.Where(f => d.I(f).Length == 0).ToList();
            return "Cover fields: " + string.Join("; ", SubmittalData.InfoFields.Where(f => d.I(f).Length > 0).Select(f => f + " = " + U.Clip(d.I(f), 80)))
                + ". Still empty: " + (empty.Count > 0 ? string.Join(", ", empty) : "none") + " (project and title are needed)."
                + " Where the employee typed them, submitted_to, prepared_by and sw_job_no, and the office and date, replace these in the PDF.";
        }

        /// <summary>
        /// Checks one item by building it alone into a scratch PDF, and saves it only when that
        /// build reports no problems.
        /// </summary>
        static string SubItem(Ctx c, Dictionary<string, object> a)
        {
            int n = U.Int(a, "number", 0);
            if (n < 1) throw new Refused("number is the item number, 1 or more.");
            // Keys are compared case-insensitively, and the item number is kept as text like the
            // other fields.
            var it = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "number", n.ToString(CultureInfo.InvariantCulture) } };
            foreach (string f in SubmittalData.ItemFields)
            {
                string v = (U.Str(a, f) ?? "").Trim();
                if (v.Length > 0) it[f] = v;
            }
            // finish_submittal makes one document per section, so an item needs its number.
            if (SubmittalData.SectionKey(SubmittalData.F(it, "spec_section")).Length == 0)
                throw new Refused("spec_section needs the section number as in the project specification, e.g. '23 37 13 - Diffusers, Registers and Grilles'.");
            // The item alone through the real build into a scratch file: the same page checks
            // and the same highlighter as finish_submittal.
            var one = new SubmittalData();
            // project and title are the two cover fields SubInfo's reply calls needed; here they
            // hold "check" so the test build has them.
            one.Info["project"] = "check";
            one.Info["title"] = "check";
            one.Items[n] = it;
            string scratch = Path.Combine(c.Work, "sub", "item check.pdf");
            SubmittalPdf.Result res;
            // The scratch file is deleted even when Build throws, and a failed delete is ignored.
            try { res = SubmittalPdf.Build(one, AllPdfs(c.Work), scratch); }
            finally { try { File.Delete(scratch); } catch { } }
            // Any page or highlight problem refuses the item and submittal.json is left as it was.
            if (res.Problems.Count > 0) throw new Refused("Not saved: " + string.Join(" ", res.Problems));
            var d = SubmittalData.Load(SubJson(c));
            // The same number replaces the saved item.
            d.Items[n] = it;
            d.Save(SubJson(c));
            // Highlights are reported as found out of tried: 3 found and 1 missed gives "3/4",
            // with the missed phrases named for find_text.
            return "Item " + n + " saved: " + SubmittalData.F(it, "description") + " (" + SubmittalData.F(it, "pages") + "); highlights found "
                + res.Highlights + "/" + (res.Highlights + res.Missed.Count) + (res.Missed.Count > 0 ? "; not found: " + string.Join("; ", res.Missed) + " (check them with find_text)" : "") + ".";
        }

        /// <summary>
        /// Replaces the whole compliance table with parsed rows of six cells each.
        /// </summary>
        static string Compliance(Ctx c, Dictionary<string, object> a)
        {
            var rows = new List<string[]>();
            int lineNo = 0;
            // Carriage returns are dropped before splitting, and lineNo counts blank lines too, so
            // the line named in a refusal is the model's own line.
            foreach (string raw in (U.Str(a, "rows") ?? "").Replace("\r", "").Split('\n'))
            {
                lineNo++;
                if (raw.Trim().Length == 0) continue;
                // Cells may be split by '|' or by a tab.
                var cells = raw.Split('|', '\t').Select(x => x.Trim()).ToList();
                while (cells.Count < 6) cells.Add("");
                // Extra cells are joined back into Notes: a row with 8 cells keeps the first 5 and
                // gives "f | g | h" as the sixth.
                if (cells.Count > 6) cells = cells.Take(5).Concat(new[] { string.Join(" | ", cells.Skip(5)) }).ToList();
                // A header row is skipped only while no row has been kept yet, which also covers a
                // header after blank lines.
                if (rows.Count == 0 && cells[4].Equals("Status", StringComparison.OrdinalIgnoreCase)) continue;   // a pasted header row
                // Status is turned into its standard form, or null when it is not one of the four.
                string status = SubmittalData.Status(cells[4]);
                if (status == null) throw new Refused("Not saved: line " + lineNo + " needs a status of Complies, Deviation, Clarify or N/A in column 5 (Item | Spec reference | Requirement | Provided | Status | Notes), not '" + cells[4] + "'.");
                cells[4] = status;
                rows.Add(cells.ToArray());
            }
            // All-blank rows, or just a header, are refused.
            if (rows.Count == 0) throw new Refused("rows is empty: one requirement per line.");
            var d = SubmittalData.Load(SubJson(c));
            // Each call replaces the earlier table.
            d.Rows = rows;
            d.Save(SubJson(c));
            var dev = rows.Where(r => r[4] == "Deviation").ToList();
            // Counts by status in order of first appearance, e.g. "5 Complies, 1 Deviation", then
            // each deviation's item and clipped requirement.
            return "Compliance table saved: " + rows.Count + " row(s), " + string.Join(", ", rows.GroupBy(r => r[4]).Select(g => g.Count() + " " + g.Key)) + "."
                + (dev.Count > 0 ? " Deviations: " + string.Join("; ", dev.Select(r => r[0] + ": " + U.Clip(r[2], 60))) + "." : "");
        }

        /// <summary>
        /// Builds one PDF per spec section from submittal.json into the out folder's submittal
        /// folder and marks the run PASSED when there are no problems.
        /// </summary>
        static string FinishSubmittal(Ctx c)
        {
            var d = SubmittalData.Load(SubJson(c));
            d.ApplyRequest(c.Work);
            string dir = Path.Combine(c.Out, ReportName(c.Name, Role.Submittal));
            var res = SubmittalPdf.BuildSections(d, AllPdfs(c.Work), dir);
            // Problems come back as FAIL text, not a refusal; no file is deleted and PASSED is not
            // written.
            if (res.Problems.Count > 0) return "FAIL: " + string.Join("\n", res.Problems) + "\nFix these and call finish_submittal again.";
            // A section renamed since an earlier pass would leave its old document beside the new.
            foreach (string f in Directory.GetFiles(dir, "*.pdf"))
                if (!res.Files.Any(x => Path.GetFileName(x) == Path.GetFileName(f))) File.Delete(f);
            // PASSED holds the local time in the sortable "s" format.
            U.WriteUtf8(Path.Combine(c.Work, "sub", "PASSED"), DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            return "PASS: " + res.Files.Count + " document(s) in '" + Path.GetFileName(dir) + "' (" + string.Join(", ", res.Files.Select(Path.GetFileName)) + "), "
                + res.Pages + " pages, " + res.Highlights + " highlights" + (res.Missed.Count > 0 ? "; missed highlights: " + string.Join("; ", res.Missed) : "") + ".";
        }

        // ------------------------------------------------------------------ self-test checks

        // A tool call as the model makes it: the answer, with "!" in front when refused.
        static string Try(Ctx c, string tool, params string[] kv)
        {
            // Arguments go in as key, value pairs, all strings, the way a model sends them.
            var a = new Dictionary<string, object>();
            // A trailing key without a value is dropped.
            for (int i = 0; i + 1 < kv.Length; i += 2) a[kv[i]] = kv[i + 1];
            bool err;
            string s = Call(c, tool, a, out err, new List<object>());
            return (err ? "!" : "") + s;
        }

        /// <summary>
        /// Sets pairs in a key, value array: a key found at an even index gets its value replaced,
        /// any other is added at the end. Example: With(req, "number", "1") adds a pair because req
        /// has no number.
        /// </summary>
        static string[] With(string[] kv, params string[] more)
        {
            var list = kv.ToList();
            for (int i = 0; i + 1 < more.Length; i += 2)
            {
                int at = list.IndexOf(more[i]);
                if (at >= 0 && at % 2 == 0) list[at + 1] = more[i + 1]; else list.AddRange(new[] { more[i], more[i + 1] });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns null when every check passes, otherwise the first failure as text; the checks
        /// run in order and depend on the files earlier steps leave.
        /// </summary>
        public static string SelfTestSubRequests(string work, string outDir)
        {
            const string job = "Self Test";
            Ctx eng = new Ctx { Role = Role.ByKey("eng"), Work = work, Out = outDir, Name = job }, est = new Ctx { Role = Role.ByKey("est"), Work = work, Out = outDir, Name = job };
            // The test form becomes the only input PDF, so "PDF 1 p1" in the requests points at
            // it.
            SubmittalPdf.SelfTestFormPage(Path.Combine(work, "inputs", "form.pdf"));
            string pkg = Path.Combine(outDir, SubReqName(job)), owner = Path.Combine(work, "subreq_owner.txt"), note = Path.Combine(work, "eng", "SUBREQ");
            string[] req = { "spec_section", "23 34 23 - HVAC Power Ventilators", "specified", "Loren Cook ACE-B", "proposed_manufacturer", "Greenheck", "proposed_model", "SQ-100",
                "reason", "The same airflow and sound at a shorter lead time.", "comparison", "Airflow | 1,000 cfm | 1,000 cfm\nMotor | 1/2 hp | 1/2 hp EC\nDrive | Direct | Direct\nListing | UL 705 | UL 705",
                "form_pages", "PDF 1 p1", "form_fill", "Date: | {date}\nManufacturer: | Greenheck\nModel #: | SQ-100\nNew Product | X\nDate: | {date}" };
            U.WriteUtf8(owner, "eng\nJacksonville");
            // A role that does not own the forms must be refused and leave neither a subreq.json
            // nor a package.
            if (!Try(est, "substitution_request", req).StartsWith("!") || File.Exists(Path.Combine(work, "est", "subreq.json")) || File.Exists(pkg)) return "a review that does not own the forms made one";
            // An owner file with an empty first line must read as no owner at all.
            U.WriteUtf8(owner, "\nJacksonville");
            if (!Try(eng, "substitution_request", req).StartsWith("!")) return "a request went through with no owner named";
            U.WriteUtf8(owner, "eng\nJacksonville");
            // A form_fill label that is not on the form page must be refused, named in the
            // refusal, and leave no package.
            string s = Try(eng, "substitution_request", With(req, "form_fill", "Telephone: | 555"));
            if (!s.StartsWith("!") || !s.Contains("Telephone:") || File.Exists(pkg)) return "a label not on the form: " + s;
            // The accepted request must be number 1, and the reply must say "2 times".
            if ((s = Try(eng, "substitution_request", req)).StartsWith("!") || !s.Contains("request 1") || !s.Contains("2 times")) return "project form: " + s;
            using (var d = new Pdfium.Doc(pkg))
            {
                int pages = d.Pages;
                var text = Enumerable.Range(0, d.Pages).Select(i => { string sheet; return d.Text(i, out sheet); }).ToList();
                // At least three pages are expected in the package.
                if (pages < 3) return pages + " pages in the package, expected 3 or more";
                // The second page must carry the maker and model and have no {date} left unfilled.
                if (!text[1].Contains("Greenheck") || !text[1].Contains("SQ-100") || text[1].Contains("{date}")) return "the form page was not filled: " + U.Clip(text[1], 200);
                if (!text.Any(t => t.Contains("Attached Sheet"))) return "no attached sheet";
            }
            // SUBREQ's second line holds the request count.
            if (File.ReadAllText(note).Split('\n')[1].Trim() != "1") return "SUBREQ does not count 1 request";
            // A request without form_pages, so it goes on the standard form, with form_source and
            // form_questions instead.
            string[] std = { "spec_section", "23 37 13 - Diffusers", "specified", "Titus TDC", "proposed_manufacturer", "Price", "proposed_model", "SCD", "reason", "Equal performance.",
                "comparison", "Neck | 8 in | 8 in\nFinish | White | White\nCore | Removable | Removable\nMaterial | Steel | Steel",
                "form_source", "Section 01 25 00 form (not in the documents)", "form_questions", "Reason for the request | Shorter lead time" };
            // Added after the first, so it must be request 2.
            if ((s = Try(eng, "substitution_request", std)).StartsWith("!") || !s.Contains("request 2")) return "standard form: " + s;
            int before;
            using (var d = new Pdfium.Doc(pkg))
            {
                // The page count before the resend is kept to measure what the attached product
                // data adds.
                before = d.Pages;
                if (!Enumerable.Range(0, d.Pages).Any(i => { string sheet; return d.Text(i, out sheet).Contains("For the architect or engineer"); })) return "the standard form was not drawn";
            }
            // Sending number 1 again replaces it, here with the form page attached as its product data.
            if ((s = Try(eng, "substitution_request", With(req, "number", "1", "product_data", "PDF 1 p1"))).StartsWith("!")) return "resend: " + s;
            // The count must stay at 2 after the resend.
            if (File.ReadAllText(note).Split('\n')[1].Trim() != "2") return "a resent request was added again";
            // The only change in the resent request is one product data page, so the package must
            // grow by exactly one page.
            using (var d = new Pdfium.Doc(pkg)) if (d.Pages != before + 1) return "the product data page was not attached";
            return null;
        }

        /// <summary>
        /// Returns null when every team-list check passes, otherwise the first failure; Estimator
        /// rows are saved first and an "eng" row is added at the end to test merging.
        /// </summary>
        public static string SelfTestLists(string work, string outDir)
        {
            const string job = "Self Test";
            Ctx est = new Ctx { Role = Role.ByKey("est"), Work = work, Out = outDir, Name = job }, eng = new Ctx { Role = Role.ByKey("eng"), Work = work, Out = outDir, Name = job };
            string s;
            // The first row repeats the column names; the Merge check below expects it not to
            // count as a selection.
            if ((s = Try(est, "team_lists", "kind", "selection", "rows", "Tag | We supply | Qty\nEF-1 | Greenheck CUBE-140 | 1\nEF-2 | Greenheck CUBE-160 | 2")).StartsWith("!")) return "selection: " + s;
            if ((s = Try(est, "team_lists", "kind", "factory", "rows", "Greenheck | EF-1, EF-2 | Is the EC motor offered at 277 V? | Schedule M-601")).StartsWith("!")) return "factory: " + s;
            // One date with a time and one without, for the two kinds of calendar entry checked at
            // the end.
            if ((s = Try(est, "team_lists", "kind", "date", "rows", "Bid due | 2026-12-03 | 14:00 | Invitation to bid\nPre-bid meeting | 2026-11-20 | | 00 11 13")).StartsWith("!")) return "date: " + s;
            // A date not written YYYY-MM-DD must be refused with that format named; being refused,
            // it does not replace the two saved dates.
            if (!(s = Try(est, "team_lists", "kind", "date", "rows", "Bid due | 12/03/2026 | 14:00 | Invitation to bid")).StartsWith("!") || !s.Contains("YYYY-MM-DD")) return "a bad date: " + s;
            // The Estimator may not send RFIs under Lists' rule.
            if (!Try(est, "team_lists", "kind", "rfi", "rows", "Engineer | EF-1 | Which motor? | M-601 | 2026-11-25").StartsWith("!")) return "the Estimator sent RFIs";
            var saved = TeamLists.Load(Path.Combine(work, "est", "lists.json"));
            // Three kinds are saved for the Estimator, and the two dates survive the refused row.
            if (saved.Count != 3 || !saved.ContainsKey("selection") || saved["date"].Count != 2) return "lists.json holds " + string.Join(", ", saved.Keys);
            if (!File.ReadAllText(Path.Combine(work, "est", "LISTS")).Contains(TeamLists.BookName(job))) return "LISTS does not name the workbook";
            byte[] wb;
            // The workbook is read as a zip and must hold xl/workbook.xml naming each of the three
            // sheets.
            if (!MiniZip.Read(File.ReadAllBytes(Path.Combine(outDir, TeamLists.BookName(job)))).TryGetValue("xl/workbook.xml", out wb)) return "the workbook has no xl/workbook.xml";
            foreach (string sheet in new[] { "Selections", "Factory questions", "Key dates" })
                if (!Encoding.UTF8.GetString(wb).Contains("\"" + sheet + "\"")) return "no sheet " + sheet;
            // Merge gives the combined lists across roles; two selection rows means the header row
            // was dropped.
            if (TeamLists.Merge(work)["selection"].Count != 2) return "the pasted header row became a selection";
            // The same factory question from "eng", with the maker in lower case and "EF 1"
            // spaced, must merge with the Estimator's into one row.
            if (Try(eng, "team_lists", "kind", "factory", "rows", "greenheck | EF 1 | Is the EC motor offered at 277 V? | M-601").StartsWith("!") || TeamLists.Merge(work)["factory"].Count != 1)
                return "the same factory question from two reviews is listed twice";
            // The timed date must start at a date and time, and the all-day one must use a
            // date-only start.
            var ics = Directory.GetFiles(Path.Combine(outDir, TeamLists.DatesFolder(job)), "*.ics").Select(f => File.ReadAllText(f)).ToList();
            if (ics.Count != 2 || !ics.Any(t => t.Contains("DTSTART:20261203T140000")) || !ics.Any(t => t.Contains("DTSTART;VALUE=DATE:20261120"))) return "calendar files wrong";
            // Only the group row with a status and a "We supply" note becomes a bid line; the row
            // without them is left out, and the note keeps only the text before its first period.
            var bid = Job.ReadBidList("<section id=\"groups\"><table><tr><td><b>Roof exhaust fans, upblast</b><small>APPROVED</small><div><b>We supply:</b> Greenheck CUBE, direct drive EC. Alt Loren Cook.</div></td>"
                + "<td>EF-1, EF-2 (23 34 23)</td></tr><tr><td><b>Louvers</b></td><td>L-1</td></tr></table></section>");
            if (bid.Count != 1 || bid[0] != "Roof exhaust fans, upblast | APPROVED | Greenheck CUBE, direct drive EC | EF-1, EF-2 (23 34 23)") return "bid list: " + string.Join(" / ", bid);
            return null;
        }

        /// <summary>
        /// Returns null when the write_table and write_section rules hold, otherwise the first
        /// failure; it writes into its own tables folder under tmp.
        /// </summary>
        public static string TestTables(string tmp)
        {
            string work = Path.Combine(tmp, "tables", "work"), outDir = Path.Combine(tmp, "tables", "out");
            Ctx inp = new Ctx { Role = Role.ByKey("inp"), Work = work, Out = outDir, Name = "Table test" }, est = new Ctx { Role = Role.ByKey("est"), Work = work, Out = outDir, Name = "Table test" };
            // Builds a table of a header row of cols columns and rows body rows, each cell one
            // "x".
            Func<int, int, string> table = (rows, cols) => "<table><thead><tr>" + string.Concat(Enumerable.Range(1, cols).Select(i => "<th>C" + i + "</th>")) + "</tr></thead><tbody>"
                + string.Concat(Enumerable.Repeat("<tr>" + string.Concat(Enumerable.Repeat("<td>x</td>", cols)) + "</tr>", rows)) + "</tbody></table>";
            string s;
            if ((s = Try(inp, "write_table", "name", "t1", "html", table(60, 4))).StartsWith("!")) return "60 open rows: " + s;
            // 61 body rows must be refused, and for this non-Estimator role the text must name 60
            // and suggest folding.
            if (!(s = Try(inp, "write_table", "name", "t2", "html", table(61, 4))).StartsWith("!") || !s.Contains("60") || !s.Contains("folded")) return "61 open rows: " + s;
            if ((s = Try(inp, "write_table", "name", "all", "html", table(200, 4), "folded", "true", "summary", "All 200 tags")).StartsWith("!")) return "200 folded rows: " + s;
            string all = File.ReadAllText(Path.Combine(work, "inp", "tables", "all.html"));
            // The folded table's file must carry the fold and the summary line as given.
            if (!all.Contains("class=\"fold\"") || !all.Contains("<summary>All 200 tags</summary>")) return "the folded table has no fold";
            // The Estimator may not fold even a 10-row table.
            if (!Try(est, "write_table", "name", "all", "html", table(10, 4), "folded", "true", "summary", "Tags").StartsWith("!")) return "a fold on the Estimator page";
            if ((s = Try(inp, "write_table", "name", "w12", "html", table(3, 12))).StartsWith("!")) return "12 columns: " + s;
            if (!Try(inp, "write_table", "name", "w13", "html", table(3, 13)).StartsWith("!")) return "13 columns accepted";
            // Cutting the last cell from each body row leaves the header's closing "</th></tr>"
            // alone, so body rows are narrower than the header and must be refused.
            if (!Try(inp, "write_table", "name", "ragged", "html", table(3, 4).Replace("<td>x</td></tr>", "</tr>")).StartsWith("!")) return "rows narrower than the header accepted";
            // A name with a space and a name of 41 characters must both be refused.
            foreach (string bad in new[] { "a b", new string('a', 41) })
                if (!Try(inp, "write_table", "name", bad, "html", table(2, 2)).StartsWith("!")) return "table name '" + bad + "' accepted";
            // <q> is not in the kit, so the checker's unknown-tag fault must refuse the table.
            if (!Try(inp, "write_table", "name", "q", "html", table(2, 2).Replace("<td>x</td>", "<td><q>x</q></td>")).StartsWith("!")) return "an unknown tag accepted";
            // Placeholder t1 was saved above but "none" never was, so the reply must name "none"
            // as not sent.
            if ((s = Try(inp, "write_section", "file_name", "00_x.html", "html", "<p>Schedule</p><!--table:t1--><!--table:none-->")).StartsWith("!") || !s.Contains("none")) return "section: " + s;
            string body = Kit.BodyFromFolder(Path.Combine(work, "inp", "pg"));
            // t1's placeholder must be replaced with its table's markup and the unsent token left
            // in the body.
            if (!body.Contains("<th>C1</th>") || body.Contains("<!--table:t1-->") || !body.Contains("<!--table:none-->")) return "table tokens not swapped as they should be";
            return null;
        }
    }
}
