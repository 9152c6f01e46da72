using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace CyreVan.AISearch {
    static class Prompts {

        public static string Get(Role r) {
            return Resource(r.Key + ".bin");
        }

        public static string Resource(string name) {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (s == null) { return null; }
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] all = ms.ToArray();
                byte[] iv = new byte[16];
                // The first 16 bytes of the resource are the IV and the ciphertext follows them. A
                // resource shorter than 16 bytes throws here rather than returning null.
                Buffer.BlockCopy(all, 0, iv, 0, 16);
                using (Aes aes = Aes.Create()) {
                    aes.Key = Convert.FromBase64String("BASE64_AES_KEY_PLACEHOLDER");
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform d = aes.CreateDecryptor()) {
                        byte[] plain = d.TransformFinalBlock(all, 16, all.Length - 16);
                        // CRLF is folded to LF because Cut, Core, Lookup and Kit.Assemble all
                        // search for markers framed by "\n".
                        return Encoding.UTF8.GetString(plain).Replace("\r\n", "\n");
                    }
                }
            }
        }

        static string Cut(string t, string a, string b) {
            int i = t.IndexOf("\n" + a + "\n", StringComparison.Ordinal);
            int j = t.IndexOf("\n" + b + "\n", StringComparison.Ordinal);
            // This is null when either marker is missing, or when b comes before a.
            if (i < 0 || j < i) { return null; }
            // The result runs from the start of the a marker line through the "\n" before the b
            // marker, so a is kept and b is dropped. For example, i=10 and j=50 give characters
            // 11..50.
            return t.Substring(i + 1, j - i);
        }

        // validate.py from the embedded folio code.
        public static string ValidatorCode(string t) {
            return Cut(t, "#VALIDATE_START", "#VALIDATE_END");
        }

        // build.py from the embedded folio code (the build rules).
        public static string BuildCode(string t) {
            return Cut(t, "#BUILD_START", "#BUILD_END");
        }

        // The review prompt's instructions part, for adding to a system prompt instead
        // of writing a checking chat prompt. Kept exactly as it is, except the build
        // code, the knowledge base appendices and the kit code are left out.
        public static string Core(string text) {
            string[] ln = text.Split('\n');
            int mb = Array.FindIndex(ln, l => l.StartsWith("APPENDIX H ", StringComparison.Ordinal)); // Appendix H: knowledge base
            int me = Array.FindLastIndex(ln, l => l.StartsWith("END OF PROMPT", StringComparison.Ordinal));
            int fs = Array.FindIndex(ln, l => l.StartsWith("APPENDIX F ", StringComparison.Ordinal));
            int buildStart = Array.FindIndex(ln, l => l == "#BUILD_START");
            int validateEnd = Array.FindIndex(ln, l => l == "#VALIDATE_END");
            StringBuilder sb = new StringBuilder();
            bool skipInline = false;
            for (int i = 0; i < ln.Length; i++) {
                // The span from #BUILD_START through #VALIDATE_END is removed, both marker lines
                // included, and replaced by one note. It only applies when both markers exist and
                // are in that order.
                if (buildStart >= 0 && validateEnd > buildStart && i >= buildStart && i <= validateEnd) {
                    if (i == buildStart) {
                        // state explicitly what was removed, like the Appendix H note,
                        // so the code never silently vanishes from a local paste
                        sb.AppendLine("[build.py and validate.py are not shown here. On this computer they are the AI Search tools write_section and finish_report.]");
                    }
                    continue;
                }
                // The cut starts one line above the APPENDIX H header and stops before the END OF
                // PROMPT line, which is kept. mb must be above 0 so that mb - 1 is a valid index.
                if (mb > 0 && me > mb && i >= mb - 1 && i < me) {
                    if (i == mb - 1) {
                        sb.AppendLine("APPENDICES H, I AND J (manufacturer knowledge base, full catalog family audit, submittal links) are not shown here. Use the AI Search tool 'lookup' with maker, series or model words whenever a rule says to check them.");
                    }
                    continue;
                }
                string line = ln[i];
                // Kit stripping applies only between the APPENDIX F header and the line where the
                // Appendix H cut begins. When there is no Appendix H, it runs to the end.
                if (fs > 0 && i > fs
                    && (mb < 0 || i < mb - 1)) {
                    string t = line.TrimStart();
                    // The opening tag is matched only at the start of a trimmed line. A closing
                    // tag anywhere on a later line ends the skip, so one note stands for the whole
                    // block.
                    if (!skipInline && (t.StartsWith("<style", StringComparison.Ordinal) || t.StartsWith("<script", StringComparison.Ordinal))) {
                        // ONE-liner: opens and closes on this same line -> drop
                        // and stop. Multi-line: drop to the closing tag.
                        bool oneLine = t.Contains("</style>") || t.Contains("</script>");
                        sb.AppendLine("[Kit code is not shown here. finish_report copies it into the page by code.]");
                        if (oneLine) { continue; }
                        skipInline = true; continue;
                    }
                    if (skipInline) {
                        if (t.Contains("</style>") || t.Contains("</script>")) { skipInline = false; }
                        continue;
                    }
                    // Any line over 1500 characters in this range is treated as kit code and
                    // replaced by the note.
                    if (line.Length > 1500) {
                        sb.AppendLine("[Kit code is not shown here. finish_report copies it into the page by code.]"); continue;
                    }
                }
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        // Look up text from Appendix B on by word: every word must appear on a
        // line. Returns the lines plus one line each side, labelled by appendix.
        public static string Lookup(string text, string q, int max) {
            String[] w = (q ?? "").ToLowerInvariant()
                .Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) { return "Give some words to search for."; }
            // The search starts at the Appendix B header. If there is none, the whole text is
            // searched.
            int start = text.IndexOf("\nAPPENDIX B ", StringComparison.Ordinal);
            if (start < 0) { start = 0; }
            string[] ln = text.Substring(start).Split('\n');
            StringBuilder sb = new StringBuilder();
            int found = 0; string ctx = "";
            // max caps the number of matching lines. With max of 0 or less, nothing is found and
            // the no-match message comes back.
            for (int i = 0; i < ln.Length && found < max; i++) {
                if (ln[i].StartsWith("APPENDIX ", StringComparison.Ordinal)) { ctx = ln[i].Trim(); }
                string low = ln[i].ToLowerInvariant();
                // Matching is a case-insensitive substring test, so "led" also matches "labelled".
                if (!w.All(x => low.Contains(x))) { continue; }
                found++;
                sb.AppendLine("[" + (ctx.Length > 60 ? ctx.Substring(0, 60) : ctx) + "]");
                // Hits on adjacent lines repeat their shared neighbour lines in the output.
                for (int k = Math.Max(0, i - 1); k <= Math.Min(ln.Length - 1, i + 1); k++) {
                    string x = ln[k];
                    if (x.Length > 700) { x = x.Substring(0, 700) + "..."; }
                    sb.AppendLine(x);
                }
                sb.AppendLine();
                // The size is checked only after a hit is appended, so the output can run past
                // 16000 characters by one block.
                if (sb.Length > 16000) { break; }
            }
            return found == 0
                ? (w.Length > 1 ? "No line has all of: " + q + ". Try fewer or different words." : "No match for: " + q)
                : sb.ToString();
        }
    }

    // =====================================================================
    // Build the page from the official kit, by code.
    // =====================================================================
    // The kit's CSS and navigation JavaScript are copied straight out of the
    // current review prompt text.
    //
    // The model still writes every section of visible prose. This only adds
    // the doctype + viewport, the kit's page head, and its four fixed
    // scripts, around that prose.

    static class Kit {

        // body = the section HTML. toolText = the full prompt text.
        public static string Assemble(string toolText, string title, string body) {
            const string startMark = "\nF.1.1  HEAD\n<title>";
            const string endMark = "\nF.1.1C VIEW SWITCH";
            int a = toolText.IndexOf(startMark, StringComparison.Ordinal);
            if (a < 0) { throw new Exception("kit not found in the review prompt"); }
            // If the end mark is missing, b is -1 and Substring throws.
            int b = toolText.IndexOf(endMark, a, StringComparison.Ordinal);
            string block = toolText.Substring(a, b - a);

            // If the pattern fails, css is empty, and the length check below then rejects it.
            string css = Regex.Match(block, "<style>\n(.*?)\n</style>",
                RegexOptions.Singleline).Groups[1].Value;
            string fonts = Regex.Match(block,
                "<link rel=\"stylesheet\" href=\"https://fonts[^>]*>").Value;
            List<string> scripts = new List<string>();
            foreach (Match m in Regex.Matches(block, "<script>.*?</script>", RegexOptions.Singleline)) {
                // The kit forces the full view; that line is removed here so
                // the page keeps its own view picker.
                scripts.Add(m.Value.Replace("document.documentElement.setAttribute('data-view','full')", ""));
            }
            // The head uses scripts[0] and the body end uses 1 to 3, so exactly four scripts are
            // required.
            if (scripts.Count != 4) { throw new Exception("expected 4 kit scripts, found " + scripts.Count); }
            if (css.Length <= 25000) { throw new Exception("kit CSS looks cut off"); }

            // Favicon straight out of the build code inside the prompt.
            Match fm = Regex.Match(Prompts.BuildCode(toolText) ?? "", "FAVICON = '(.*?)'\n");
            string fav = fm.Success ? fm.Groups[1].Value : "";
            string meta = "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\">";

            body = LineCard.Stamp(body);
            // The title is inserted as given, with no HTML escaping.
            return "<!doctype html><html lang=\"en\"><head>" + meta + "<title>" + title + "</title>" + fav + fonts + "<style>" + css + "</style>" + scripts[0]
                 + "</head><body>" + body + scripts[1] + scripts[2] + scripts[3] + "</body></html>";
        }

        // The page body = the section files, in filename order.
        // Nothing here edits them; Finish just assembles the finished files.
        public static string BodyFromFolder(string fragDir) {
            // Ordinal name order makes numeric prefixes such as "01_" and "02_" set the section
            // order. Note that "10_" sorts before "2_".
            var files = Directory.GetFiles(fragDir, "*.html")
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
            if (files.Count == 0) { throw new Exception("no sections written yet (use write_section)"); }
            StringBuilder body = new StringBuilder();
            foreach (string f in files) {
                body.Append(File.ReadAllText(f, Encoding.UTF8));
            }
            // <!--table:NAME--> tokens are swapped for the table's whole markup
            // at finish, so write_section never has to carry a huge table.
            string tdir = Path.Combine(Path.GetDirectoryName(fragDir.TrimEnd('\\', '/')) ?? fragDir, "tables");
            string b = body.ToString();
            if (Directory.Exists(tdir) && b.Contains("<!--table:")) {
                // Table names are 1 to 40 letters, digits, "_" or "-", and spaces are allowed
                // inside the comment.
                b = Regex.Replace(b, @"<!--\s*table:([A-Za-z0-9_-]{1,40})\s*-->", delegate(Match m) {
                    string p = Path.Combine(tdir, m.Groups[1].Value + ".html");
                    // A token whose table file is missing is left in the page unchanged.
                    return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : m.Value;
                });
            }
            return b;
        }
    }
}
