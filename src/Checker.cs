/*
 * Checks one generated HTML page against a fixed set of structure and content rules, and returns a
 * text report plus a pass flag. Run drives the whole check. It feeds the page to the nested
 * Parser, which walks the tags with a stack and records ids, in-page link targets, class counts
 * and table row widths, adding nesting errors to the shared fails list as it goes. Run then adds
 * regex checks on the raw HTML and on the page with its style and script blocks removed, and calls
 * DamperGroups, SplitGroups and FactsCodes, which add to the same list. pass is true only when
 * that list ends empty; warnings never change it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch {
    // Structural/content QA for the AI Search product pages: a tag-stack parser, CSS sha check,
    // unique ids, link targets, table rectangularity, textual rules and section/class counts.
    internal static class Checker
    {
        /// <summary>
        /// Elements with no end tag. StartTag never pushes them on the stack and EndTagH ignores
        /// their end tags, so &lt;br&gt;, &lt;br/&gt; and a stray &lt;/br&gt; all leave the stack
        /// balanced.
        /// </summary>
        private static readonly HashSet<string> Void = new HashSet<string>(
            "area base br col embed hr img input link meta param source track wbr".Split(' '));

        /// <summary>
        /// The tag names the page may use. StartTag collects any other start tag name into Unknown,
        /// and Run reports each one as a failure.
        /// </summary>
        public static readonly HashSet<string> Known = new HashSet<string>(
            ("a abbr article aside b blockquote body br button caption cite code col colgroup dd details div dl dt " +
             "em figure footer h1 h2 h3 h4 h5 h6 head header hr html i img input kbd label li link main mark meta " +
             "nav ol optgroup option p pre s samp script section select small span strong style sub summary sup " +
             "table tbody td tfoot th thead time title tr u ul var").Split(' '));

        /// <summary>
        /// Removes every whitespace run and the separator controls \x1c-\x1f from the CSS before it
        /// is measured and hashed. Re-indenting or re-wrapping the kit CSS therefore keeps the same
        /// length and fingerprint, but changing any other character does not.
        /// </summary>
        private static readonly Regex Ws = new Regex(@"[\s\x1c-\x1f]+", RegexOptions.Compiled);

        /// <summary>
        /// Width record for one table. Head stays null until the first row closes. Rows holds the
        /// cell count of each later closed row. Span is set as soon as any counted cell carries a
        /// rowspan attribute. Run skips the width comparison for tables with Span set or with no
        /// Head.
        /// </summary>
        private class TableInfo {
            public int? Head;
            public List<int> Rows = new List<int>();
            public bool Span;
        }

        /// <summary>
        /// A single forward scan over the markup, not a full HTML parser. Fails must be set before
        /// Feed is called, because EndTagH adds to it. After Feed, Stack holds every element that
        /// was opened and never closed, outermost first, and Run reports each one.
        /// </summary>
        private class Parser {
            public List<string> Fails;
            public List<string> Stack = new List<string>();
            /// <summary>
            /// Every id attribute value in document order, with duplicates kept so that Run can
            /// find repeats. An id written with no value is stored as an empty string rather than
            /// skipped.
            /// </summary>
            public List<string> Ids = new List<string>();
            /// <summary>
            /// Hrefs holds the fragment of each &lt;a href="#..."&gt; without its '#'. Targets
            /// holds the raw data-target values. Run checks both lists against the ids.
            /// </summary>
            public List<string> Hrefs = new List<string>();
            public List<string> Targets = new List<string>();
            public HashSet<string> Classes = new HashSet<string>();
            /// <summary>
            /// Number of start tags that carry each class token. class="a a" counts a twice.
            /// Classes is the distinct set of the same tokens.
            /// </summary>
            public Dictionary<string, int> Counts = new Dictionary<string, int>();
            public List<TableInfo> Tables = new List<TableInfo>();
            /// <summary>
            /// Sorted ordinally so the unknown-tag failures come out in a stable order from run to
            /// run.
            /// </summary>
            public SortedSet<string> Unknown = new SortedSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// cur is the table being measured, null outside any table. row is the running cell
            /// count of the open row, null when no row is open, so cells outside a row add nothing.
            /// </summary>
            private TableInfo cur;
            private int? row;
            /// <summary>
            /// Matches one attribute in the text after the tag name. Group 1 is the name, which
            /// must follow a quote, whitespace or slash. Group 2 is the optional '=' part. Group 3
            /// is the value: single-quoted, double-quoted, or unquoted up to whitespace or '&gt;'.
            /// </summary>
            private static readonly Regex AttrFind = new Regex(
                @"((?<=['""\s/])[^\s/>][^\s/=>]*)(\s*=+\s*('[^']*'|""[^""]*""|(?!['""])[^>\s]*))?(?:\s|/(?!>))*",
                RegexOptions.Compiled);
            /// <summary>
            /// \G pins the match to the start index passed to Match, so a name is accepted only
            /// when it begins exactly there and is never found further along.
            /// </summary>
            private static readonly Regex TagName = new Regex(@"\G[a-zA-Z][^\t\n\r\f />\x00]*", RegexOptions.Compiled);
            /// <summary>
            /// A well-formed end tag at the given position, such as "&lt;/ div &gt;". Group 1 is
            /// the name.
            /// </summary>
            private static readonly Regex EndTag = new Regex(@"\G</\s*([a-zA-Z][-.a-zA-Z0-9:_]*)\s*>", RegexOptions.Compiled);

            /// <summary>
            /// Moves pos from one '&lt;' to the next, and each branch sets pos past what it
            /// consumed. Text between tags is never read. When a comment, tag, end tag or
            /// script/style body has no terminator, the loop breaks, and nothing after that point
            /// is parsed or checked for nesting.
            /// </summary>
            public void Feed(string h) {
                int pos = 0;
                int n = h.Length;
                while (pos < n) {
                    int lt = h.IndexOf('<', pos);
                    if (lt < 0) break;
                    pos = lt;
                    // A comment is skipped whole, so tags written inside it are never opened or
                    // closed.
                    if (string.CompareOrdinal(h, pos, "<!--", 0, 4) == 0) {
                        int e = h.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                        if (e < 0) break;
                        pos = e + 3;
                        continue;
                    }
                    // The strict end tag form is tried first. A loose form such as "</div foo>"
                    // still closes the name right after "</". A "</" with no name there is skipped
                    // to its '>' without touching the stack.
                    if (pos + 1 < n && h[pos + 1] == '/') {
                        var em = EndTag.Match(h, pos);
                        if (em.Success) {
                            EndTagH(em.Groups[1].Value.ToLowerInvariant());
                            pos += em.Length;
                            continue;
                        }
                        int gt = h.IndexOf('>', pos);
                        if (gt < 0) break;
                        var tn = TagName.Match(h, pos + 2);
                        if (tn.Success && tn.Index == pos + 2) EndTagH(tn.Value.ToLowerInvariant());
                        pos = gt + 1;
                        continue;
                    }
                    // Doctype, "<![...]" and "<?...?>" constructs are skipped to the next '>' and
                    // never reach the stack.
                    if (pos + 1 < n && (h[pos + 1] == '!' || h[pos + 1] == '?')) {
                        int gt = h.IndexOf('>', pos);
                        if (gt < 0) break;
                        pos = gt + 1;
                        continue;
                    }
                    // A '<' not followed by a letter, as in "a < b", is treated as text. The scan
                    // moves on by one character.
                    var m = pos + 1 < n ? TagName.Match(h, pos + 1) : Match.Empty;
                    if (!m.Success || m.Index != pos + 1) { pos++; continue; }
                    int scan = m.Index + m.Length;
                    int gt2 = -1;
                    // Looks for the '>' that ends the tag while stepping over quoted spans, so
                    // title="a>b" does not end the tag early. An unclosed quote sends scan to the
                    // end, gt2 stays -1, and the whole scan stops.
                    while (scan < n) {
                        char c = h[scan];
                        if (c == '"' || c == '\'') {
                            int q = h.IndexOf(c, scan + 1);
                            if (q < 0) { scan = n; break; }
                            scan = q + 1;
                            continue;
                        }
                        if (c == '>') { gt2 = scan; break; }
                        scan++;
                    }
                    if (gt2 < 0) break;
                    string name = m.Value.ToLowerInvariant();
                    // The raw text between the name and '>'. For <a href="#x" class="b"> it is `
                    // href="#x" class="b"`, which AttrFind then splits.
                    string tail = h.Substring(m.Index + m.Length, gt2 - (m.Index + m.Length));
                    // A '/' just before '>' marks the tag as self-closing. The element is still
                    // pushed by StartTag and then popped at once below.
                    bool selfClose = gt2 > 0 && h[gt2 - 1] == '/';
                    var attrs = new Dictionary<string, string>();
                    foreach (Match am in AttrFind.Matches(tail)) {
                        string an = am.Groups[1].Value.ToLowerInvariant();
                        if (an.Length == 0) continue;
                        string val = null;
                        // A bare attribute such as hidden keeps a null value. Quotes are stripped
                        // only when both ends carry the same quote. Entities are then decoded, so
                        // href="#a&amp;b" is stored as "#a&b".
                        if (am.Groups[2].Success && am.Groups[2].Value.Length > 0) {
                            val = am.Groups[3].Value;
                            if (val.Length >= 2
                                && ((val[0] == '\'' && val[val.Length - 1] == '\'') || (val[0] == '"' && val[val.Length - 1] == '"')))
                                val = val.Substring(1, val.Length - 2);
                            if (val.Length > 0) val = WebUtility.HtmlDecode(val);
                        }
                        attrs[an] = val; // last same-name attribute wins
                    }
                    // StartTag must run before the self-close or raw-text handling below, so the
                    // element is on the stack when its end tag is processed.
                    StartTag(name, attrs);
                    pos = gt2 + 1;
                    if (selfClose) { EndTagH(name); }
                    else if (name == "script" || name == "style") {
                        int e = h.IndexOf("</" + name, pos, StringComparison.OrdinalIgnoreCase);
                        if (e < 0) break;
                        pos = e; // the end tag is re-read above
                    }
                }
            }

            /// <summary>
            /// Returns the attribute value, or null both when the key is absent and when the
            /// attribute had no value.
            /// </summary>
            private static string Get(Dictionary<string, string> d, string k) {
                string v;
                return d.TryGetValue(k, out v) ? v : null;
            }

            /// <summary>
            /// Records what the later checks need from one start tag. A &lt;table&gt; replaces cur
            /// before any of its rows are seen, and a &lt;tr&gt; resets row, so the cell counting
            /// below always works on the latest table and row.
            /// </summary>
            private void StartTag(string t, Dictionary<string, string> d) {
                if (!Known.Contains(t)) Unknown.Add(t);
                // Presence is tested with ContainsKey, so an id written without a value still
                // takes part in the duplicate check.
                if (d.ContainsKey("id")) Ids.Add(Get(d, "id") ?? "");
                if (t == "a") {
                    string href = Get(d, "href") ?? "";
                    // Only in-page fragment links are kept; links to other pages are ignored. An
                    // href of "#" alone gives an empty target, which Run skips.
                    if (href.StartsWith("#", StringComparison.Ordinal)) Hrefs.Add(href.Substring(1));
                }
                if (d.ContainsKey("data-target")) Targets.Add(Get(d, "data-target") ?? "");
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops the
                // blanks left by repeated spaces, so class="  a   b " yields exactly a and b.
                foreach (string c in (Get(d, "class") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) {
                    Classes.Add(c);
                    int k;
                    Counts.TryGetValue(c, out k);
                    Counts[c] = k + 1;
                }
                if (t == "table") cur = new TableInfo();
                // A row is counted only inside a table. A <tr> with no open <table> leaves row as
                // it was.
                if (t == "tr" && cur != null) row = 0;
                // Each cell adds its colspan, so <th>Name</th><th colspan="2">Size</th> gives a
                // row width of 3. A colspan that is missing, empty or not an integer counts as 1.
                if (t == "td" || t == "th") {
                    if (row != null) { // a cell outside a row is simply not counted
                        // One rowspan anywhere marks the whole table as Span, and Run then skips
                        // its width check, because a spanned row legitimately has fewer cells than
                        // the header.
                        if (d.ContainsKey("rowspan")) cur.Span = true;
                        string cs = Get(d, "colspan");
                        int span = 1;
                        int s;
                        if (!string.IsNullOrEmpty(cs) && int.TryParse(cs.Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out s)) span = s;
                        row += span;
                    }
                }
                // Void elements are not pushed because they never get an end tag to pop them.
                if (!Void.Contains(t)) Stack.Add(t);
            }

            /// <summary>
            /// Closes t on the stack. If t is open anywhere, every element above it is popped and
            /// reported. For example, with [html, body, div, p] open, &lt;/div&gt; adds "unclosed
            /// &lt;p&gt; before &lt;/div&gt;" and then pops div. If t is not open at all, a stray
            /// end tag is reported and the stack is left unchanged.
            /// </summary>
            private void EndTagH(string t) {
                if (Void.Contains(t)) return;
                if (Stack.Contains(t)) {
                    while (Stack.Count > 0 && Stack[Stack.Count - 1] != t) {
                        string top = Stack[Stack.Count - 1];
                        Stack.RemoveAt(Stack.Count - 1);
                        Fails.Add("unclosed <" + top + "> before </" + t + ">");
                    }
                    Stack.RemoveAt(Stack.Count - 1);
                } else {
                    Fails.Add("stray </" + t + ">");
                }
                // The first closed row of a table is its header width. Every later row is compared
                // with it in Run. A table nested in another table replaces cur, so the outer
                // table's info is dropped. A row still open when its table closes ends with it.
                if (t == "tr" && cur != null && row != null) {
                    if (cur.Head == null) cur.Head = row;
                    else cur.Rows.Add(row.Value);
                    row = null;
                }
                if (t == "table" && cur != null) {
                    Tables.Add(cur);
                    cur = null;
                    row = null;
                }
            }
        }

        /// <summary>
        /// Used for the CSS length check against EXPECT_CSS_LEN. "a" followed by one emoji is 3
        /// UTF-16 chars but counts as 2.
        /// </summary>
        private static int CodePoints(string s) {
            int n = 0;
            foreach (char c in s) if (!char.IsLowSurrogate(c)) n++; // count code points, so astral characters count once
            return n;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, written as lowercase hex and cut to its first 16 hex digits
        /// (64 bits), which is the form compared with EXPECT_CSS_SHA.
        /// </summary>
        private static string Sha16(string s) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString().Substring(0, 16);
            }
        }

        // A split rule, matched on the lowercased group name: Det finds the product, Exc skips look-alikes,
        // Need must match whenever NeedIf does (Msg says what is missing), and each Dims list holds kinds
        // that may not share one group.
        private sealed class SplitRule {
            public string Name;
            public string Det;
            public string Exc;
            public string NeedIf;
            public string Need;
            public string Msg;
            /// <summary>
            /// Each dimension lists [label, regex] pairs. When two or more regexes of one dimension
            /// match the same name, SplitCheck reports their labels joined by " + ", for example
            /// "supply + exhaust".
            /// </summary>
            public string[][][] Dims;
        }

        /// <summary>
        /// Phrases that name one combination fire/smoke damper: "fire/smoke", "fire-smoke", "fsd",
        /// or a bare "combination" or "combo". DamperKinds removes the matched text so that its
        /// "fire" and "smoke" words are not counted again as separate kinds.
        /// </summary>
        private static readonly Regex DCombo = new Regex(
            @"(?:combination|combo)\s+fire\s*(?:/|-|&|and)?\s*smoke|fire\s*(?:/|-|&)\s*smoke|fire\s+and\s+smoke\s+combination|\bfsd\b|\bcombination\b|\bcombo\b");

        /// <summary>
        /// Tried in this order by SplitCheck on the lowercased, tag-free name. The pattern "(?!x)x"
        /// can never match, so attenuators and access doors exclude nothing and never demand a Need
        /// word; only their Dims are checked.
        /// </summary>
        private static readonly SplitRule[] Splits = new SplitRule[] {
            new SplitRule { Name = "louvers", Det = @"\blouvers?\b", Exc = @"blank[\s-]?off", NeedIf = @".",
                Need = @"stationary|\bfixed|motori[sz]ed|operable|actuated|adjustable|unknown", Msg = "stationary or motorized",
                Dims = new string[][][] {
                    new string[][] { new string[] { "stationary", @"stationary|\bfixed" }, new string[] { "motorized", @"motori[sz]ed|operable|actuated|adjustable" } },
                    new string[][] { new string[] { "hurricane-rated", @"hurricane|impact|\bnoa\b|missile" }, new string[] { "standard", @"\bstandard\b|non[\s-]?rated" } } } },
            new SplitRule { Name = "fans", Det = @"\bfans?\b|utility sets?\b",
                Exc = @"coils?\b|fan[\s-]?walls?|fan[\s-]?arrays?|fabric|connections?|drive packages?|fan[\s-]?powered|\bhvls\b|ceiling fans?", NeedIf = @"\broof\b",
                // direct/belt are a drive SPEC on the same rows, so they never split a group
                Need = @"up[\s-]?blast|down[\s-]?blast|unknown|\bsupply\b|utility|in[\s-]?line|cabinet", Msg = "roof fans: upblast or downblast",
                Dims = new string[][][] {
                    new string[][] { new string[] { "upblast", @"up[\s-]?blast" }, new string[] { "downblast", @"down[\s-]?blast" },
                        new string[] { "inline/cabinet", @"in[\s-]?line|cabinet|ceiling|mixed[\s-]flow|axial" }, new string[] { "utility set", @"utility" },
                        new string[] { "propeller/wall", @"propeller|\bprop\b|side[\s-]?wall|\bwall (?:exhaust |supply )?fans?\b" } },
                    new string[][] { new string[] { "supply", @"\bsupply\b" }, new string[] { "exhaust", @"\bexhaust\b" } } } },
            new SplitRule { Name = "air devices", Det = @"\b(?:grilles?|registers?|diffusers?|air devices|air outlets|grds?)\b", Exc = @"plenums?\b", NeedIf = @".",
                Need = @"\bsupply\b|\breturn\b|\bexhaust\b|\btransfer\b|unknown", Msg = "supply, return, exhaust or transfer",
                Dims = new string[][][] {
                    new string[][] { new string[] { "supply", @"\bsupply\b" }, new string[] { "return", @"\breturn\b" }, new string[] { "exhaust", @"\bexhaust\b" }, new string[] { "transfer", @"\btransfer\b" } },
                    new string[][] { new string[] { "linear slot", @"linear|\bslot" }, new string[] { "laminar/hospital", @"laminar|hospital|surgical" }, new string[] { "security", @"security|detention|correctional" } } } },
            new SplitRule { Name = "terminal units", Det = @"\bvav\b|terminal units?\b|terminal box|fan[\s-]?powered|single[\s-]duct", Exc = @"packaged terminal|\bptac|\bpthp", NeedIf = @".",
                Need = @"no[\s-]reheat|without reheat|cooling[\s-]only|no heat|hot[\s-]water|\bhw\b|hydronic|electric|unknown", Msg = "reheat: no reheat, hot water or electric",
                Dims = new string[][][] {
                    new string[][] { new string[] { "single-duct", @"single[\s-]duct|shut[\s-]?off" }, new string[] { "series fan-powered", @"\bseries\b" },
                        new string[] { "parallel fan-powered", @"\bparallel\b" }, new string[] { "fan-powered", @"(?<!series )(?<!parallel )fan[\s-]?powered" } },
                    new string[][] { new string[] { "no reheat", @"no[\s-]reheat|without reheat|cooling[\s-]only|no heat" }, new string[] { "hot water reheat", @"hot[\s-]water|\bhw\b|hydronic" }, new string[] { "electric reheat", @"electric" } } } },
            new SplitRule { Name = "attenuators", Det = @"attenuators?|silencers?|sound traps?", Exc = @"(?!x)x", NeedIf = @"(?!x)x", Need = @"x", Msg = "",
                Dims = new string[][][] {
                    new string[][] { new string[] { "round", @"\bround\b|circular|cylindrical" }, new string[] { "rectangular", @"^(?!.*elbow).*rectangular" }, new string[] { "elbow", @"elbow" } },
                    new string[][] { new string[] { "packless", @"packless|no[\s-]media|media[\s-]free" }, new string[] { "film-lined", @"\bfilm" }, new string[] { "standard", @"\bstandard\b|dissipative" } } } },
            new SplitRule { Name = "access doors", Det = @"access (?:doors?|panels?)", Exc = @"(?!x)x", NeedIf = @"(?!x)x", Need = @"x", Msg = "",
                Dims = new string[][][] {
                    new string[][] { new string[] { "fire-rated", @"fire[\s-]?rated|\d\s*-?\s*(?:hour|hr)\b|\bul\b" }, new string[] { "standard", @"\bstandard\b|non[\s-]?rated|unrated" } } } },
        };

        // The plain-words glossary for the estimator page: title, then the regex whose match in the groups
        // section means the page uses that term. The Scope and terms section must define every title used.
        public static readonly string[][] Gloss = new string[][] {
            new string[] { "Upblast fan", @"(?i)up[\s-]?blast" },
            new string[] { "Downblast fan", @"(?i)down[\s-]?blast" },
            new string[] { "Inline fan", @"(?i)\binline\b|in-line fans?" },
            new string[] { "Cabinet fan", @"(?i)cabinet fans?|cabinet exhaust" },
            new string[] { "Utility set", @"(?i)utility sets?" },
            new string[] { "Propeller fan", @"(?i)propeller" },
            new string[] { "Direct drive", @"(?i)direct[\s-]drive" },
            new string[] { "Belt drive", @"(?i)belt[\s-]drive" },
            new string[] { "EC motor", @"\bECM?\b" },
            new string[] { "VFD", @"\bVFDs?\b" },
            new string[] { "Spark-resistant", @"(?i)spark" },
            new string[] { "AMCA", @"\bAMCA\b" },
            new string[] { "Louver", @"(?i)\blouvers?\b" },
            new string[] { "Stationary", @"(?i)\bstationary\b" },
            new string[] { "Motorized", @"(?i)motori[sz]ed" },
            new string[] { "Actuator", @"(?i)actuators?" },
            new string[] { "Hurricane-rated", @"(?i)hurricane|impact[\s-]rated|missile" },
            new string[] { "NOA", @"\bNOA\b" },
            new string[] { "Wind-driven rain", @"(?i)wind[\s-]driven" },
            new string[] { "Damper", @"(?i)\bdampers?\b" },
            new string[] { "Fire damper", @"(?i)\bfire dampers?\b" },
            new string[] { "Dynamic", @"(?i)\bdynamic\b" },
            new string[] { "Smoke damper", @"(?i)\bsmoke dampers?\b" },
            new string[] { "Combination fire/smoke damper", @"(?i)combination|\bcombo\b" },
            new string[] { "Two-position", @"(?i)two[\s-]position" },
            new string[] { "Modulating", @"(?i)modulating" },
            new string[] { "Balancing damper", @"(?i)balancing|manual damper|volume damper" },
            new string[] { "Backdraft damper", @"(?i)backdraft" },
            new string[] { "Linear slot diffuser", @"(?i)linear slot|linear diffusers?|linear bar|\blinears\b" },
            new string[] { "Laminar flow diffuser", @"(?i)laminar" },
            new string[] { "Security grille", @"(?i)security grilles?|security registers?|detention" },
            new string[] { "Transfer grille", @"(?i)transfer grilles?|transfer ducts?|transfer air" },
            new string[] { "Terminal unit (VAV box)", @"(?i)\bvav\b|terminal units?" },
            new string[] { "Single-duct", @"(?i)single[\s-]duct" },
            new string[] { "Fan-powered", @"(?i)fan[\s-]powered" },
            new string[] { "Reheat", @"(?i)reheat" },
            new string[] { "Attenuator (silencer)", @"(?i)attenuators?|silencers?" },
            new string[] { "Packless", @"(?i)packless" },
            new string[] { "Film-lined", @"(?i)film[\s-]lined" },
            new string[] { "Access door", @"(?i)access doors?" },
            new string[] { "Fire-rated", @"(?i)fire[\s-]rated" },
            new string[] { "Kynar", @"(?i)kynar|pvdf" },
            new string[] { "Baked enamel", @"(?i)baked enamel" },
            new string[] { "Mill finish", @"(?i)mill finish" },
            new string[] { "Stainless", @"(?i)stainless" },
            new string[] { "Coil coating", @"(?i)coil coating|heresite|electrofin|blygold" },
            new string[] { "Curb", @"(?i)\bcurbs?\b" },
            new string[] { "Tie-downs", @"(?i)tie[\s-]?downs?" },
            new string[] { "By others", @"(?i)by others" },
            new string[] { "Factory-mounted", @"(?i)factory[\s-]mounted" },
            new string[] { "Bid alternate", @"(?i)bid alternate|\balternate \d" },
            new string[] { "NIC", @"\bNIC\b" },
            new string[] { "Basis of design", @"(?i)basis of design|\bBOD\b" },
            new string[] { "CFM", @"\bCFM\b" },
            new string[] { "DDC", @"\bDDC\b" },
            new string[] { "UL", @"\bUL\b" },
        };

        /// <summary>
        /// Strips tags, collapses whitespace and lowercases the text. Returns no kinds unless
        /// "damper" appears. "Fire/Smoke Dampers" gives only combination, because DCombo removes
        /// "fire/smoke" before fire and smoke are tested. "Fire and Smoke Dampers" gives fire and
        /// smoke, two kinds, which DamperGroups reports as lumped.
        /// </summary>
        public static HashSet<string> DamperKinds(string s) {
            s = Regex.Replace(Regex.Replace(s ?? "", "<[^>]+>", " "), @"\s+", " ").ToLowerInvariant();
            var kinds = new HashSet<string>();
            if (!s.Contains("damper")) return kinds;
            if (DCombo.IsMatch(s)) { kinds.Add("combination"); s = DCombo.Replace(s, " "); }
            if (Regex.IsMatch(s, @"\bfire\b")) kinds.Add("fire");
            if (Regex.IsMatch(s, @"\bsmoke\b")) kinds.Add("smoke");
            if (Regex.IsMatch(s, @"motori[sz]ed|control\s+dampers?|actuated|motor[\s-]operated")) kinds.Add("motorized");
            if (Regex.IsMatch(s, @"\bmanual\b|balancing|volume\s+dampers?|quadrant")) kinds.Add("manual");
            return kinds; // "backdraft/gravity/relief/barometric/isolation/louver/access/curb/duct damper" are their own
        }

        /// <summary>
        /// Tag-free, trimmed text cut to at most n characters, so group names stay short in failure
        /// messages.
        /// </summary>
        private static string Plain(string s, int n) {
            s = Regex.Replace(s ?? "", "<[^>]+>", "").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        private static int Count(string s, char c) {
            int n = 0;
            foreach (char x in s) if (x == c) n++;
            return n;
        }

        /// <summary>
        /// Counts non-overlapping ordinal occurrences: "aaa" contains "aa" once.
        /// </summary>
        private static int CountStr(string s, string sub) {
            int n = 0;
            int at = 0;
            while ((at = s.IndexOf(sub, at, StringComparison.Ordinal)) >= 0) {
                n++;
                at += sub.Length;
            }
            return n;
        }

        /// <summary>
        /// kind picks the page type. "est", "eng" and "inp" have their own section lists; any other
        /// value uses the default list, and "bod" also gets extra checks. The report lists at most
        /// 8 warnings, then one summary line, then at most 25 failures. pass reflects every
        /// failure, including those not printed.
        /// </summary>
        public static string Run(string h, string kind, string validatorCode, string fileName, out bool pass) {
            var fails = new List<string>();
            var warns = new List<string>();
            string expectSha = "";
            string expectLen = "0";
            // The expected CSS fingerprint is read as text from the validator source. When a
            // constant is absent, or validatorCode is null, the defaults above stay in place and
            // the expected length is 0.
            if (validatorCode != null) {
                var a = Regex.Match(validatorCode, @"EXPECT_CSS_SHA = ""([0-9a-f]+)""");
                var l = Regex.Match(validatorCode, @"EXPECT_CSS_LEN = (\d+)");
                if (a.Success) expectSha = a.Groups[1].Value;
                if (l.Success) expectLen = l.Groups[1].Value;
            }
            int expectN = int.Parse(expectLen, CultureInfo.InvariantCulture);

            // The parser shares the fails list, so tag nesting errors come first in the report,
            // ahead of every check below.
            var p = new Parser { Fails = fails };
            p.Feed(h);
            foreach (string t in p.Stack) fails.Add("never closed: <" + t + ">");
            foreach (string t in p.Unknown) fails.Add("unknown tag <" + t + "> (unfilled placeholder?)");

            // Checked as substrings of the lowercased page, so letter case does not matter but
            // exact spacing and quoting do. <meta charset='utf-8'> does not satisfy the
            // double-quoted form.
            var lo = h.ToLowerInvariant();
            foreach (string need in new string[] { "<!doctype html", "<html", "<meta charset=\"utf-8\"", "name=\"viewport\"", "</html>" })
                if (!lo.Contains(need)) fails.Add("missing " + need);
            if (!h.Contains("AI-generated")) fails.Add("missing the AI-generated draft notice");

            // Matches only a bare, lowercase <style> tag with no attributes, and exactly one is
            // required. The stripped CSS must match both its code-point length and its hash
            // prefix; either mismatch alone fails.
            var styles = Regex.Matches(h, "<style>(.*?)</style>", RegexOptions.Singleline);
            if (styles.Count != 1) {
                fails.Add("expected exactly one <style>, found " + styles.Count);
            } else {
                string css = styles[0].Groups[1].Value;
                string norm = Ws.Replace(css, "");
                int nn = CodePoints(norm);
                if (nn != expectN || Sha16(norm) != expectSha)
                    fails.Add("CSS is not the kit CSS (length " + nn + ", expected "
                        + expectN + "). Insert it by code from the kit, never retype it");
                var defined = new HashSet<string>();
                // Any ".name" token in the CSS text counts as defined. A class used in the markup
                // but not defined there produces a warning, not a failure. The listed marker
                // classes never produce that warning.
                foreach (Match cm in Regex.Matches(css, @"\.([A-Za-z_][\w-]*)")) defined.Add(cm.Groups[1].Value);
                var kitMarkers = new HashSet<string> { "on", "copy", "g3", "keep", "lean", "nocopy", "pn", "req" };
                foreach (string cls in p.Classes.Where(c => !defined.Contains(c)).OrderBy(c => c, StringComparer.Ordinal))
                    if (!kitMarkers.Contains(cls)) warns.Add("class not in kit CSS: " + cls);
            }

            // seen is filled in document order, so the second and every later copy of an id fails.
            // seen is reused below for link targets, the themeBtn check and the required section
            // ids.
            var seen = new HashSet<string>();
            foreach (string id in p.Ids) {
                if (seen.Contains(id)) fails.Add("duplicate id " + id);
                seen.Add(id);
            }
            // Every fragment link and data-target must name an existing id. Empty targets are
            // ignored.
            foreach (string t in p.Hrefs.Concat(p.Targets))
                if (t.Length > 0 && !seen.Contains(t)) fails.Add("link or copy target to missing id: " + t);

            // Messages number tables from 1 in the order they closed. Only the first row that
            // differs from its header width is reported for each table.
            for (int ti = 0; ti < p.Tables.Count; ti++) {
                var t = p.Tables[ti];
                if (t.Span || t.Head == null) continue; // spans or no header row: skip
                foreach (int r in t.Rows) {
                    if (r != t.Head.Value) {
                        fails.Add("table " + (ti + 1) + ": a row has " + r + " cells, header has " + t.Head.Value);
                        break;
                    }
                }
            }

            // The visible text: no style, no script, no tag. Markdown or an unfilled placeholder here means the
            // model wrote the page in chat instead of editing the kit.
            string body = Regex.Replace(h, "<(style|script)\\b.*?</\\1>", "", RegexOptions.Singleline);
            // Tags become spaces so that words on either side of a tag do not run together.
            // Entities are not decoded here, so the raw-& rule sees "&amp;" as fine while "R&D" or
            // "AT&T" fails.
            string text = Regex.Replace(body, "<[^>]+>", " ");
            foreach (var rule in new string[][] {
                new string[] { @"\*\*", "markdown ** in page" },
                new string[] { "```", "markdown code fence in page" },
                new string[] { @"(?m)^\s*\|.*\|\s*$", "markdown table row in page" },
                new string[] { @"@@|\{\{|\}\}|\bTODO\b|\bTBD\b|lorem ipsum|<[A-Z][A-Z ]{2,}>", "unfilled placeholder" },
                new string[] { @"\uD83C[\uDF00-\uDFFF]|\uD83D[\uDC00-\uDFFF]|\uD83E[\uDC00-\uDEFF]|[\u2600-\u27BF]", "emoji in page" },
                new string[] { @"&(?!amp;|lt;|gt;|quot;|#\d+;|#x[0-9a-fA-F]+;|[a-z]+;)", "raw & (write &amp;)" },
            }) if (Regex.IsMatch(text, rule[0])) fails.Add(rule[1]);
            // U+FFFD is the replacement character that appears where text was decoded with the
            // wrong encoding.
            if (text.IndexOf('�') >= 0) fails.Add("broken character (�) in page text: retype the punctuation around it");
            // Finds a lowercase word of two or more letters glued to a number with a unit, such as
            // "rated10%" or "about25 cfm". Only the first match is quoted in the message.
            var glue = Regex.Match(text, @"\b[a-z]{2,}\d{1,4}(?:%|kA\b|-year\b| ?feet\b| ?ft\b| ?psig\b| ?gpm\b| ?cfm\b)");
            if (glue.Success) fails.Add("missing space before a number: '" + glue.Value + "' (check every number in that section)");

            // The kit says: never repeat a specification sentence in several places, say each once, above its table.
            // A sentence of 40 or more characters counted in more than 3 table cells is a repeat; columns headed as
            // spec or source text and sentences that cite the spec are not counted.
            var citation = new Regex(@"\.pdf\b|\bpart [1-3]\b|(?<![\d.])[1-3]\.\d{2}\b|\bpdf\s?\d+\s*pp?\s?\d|§|(?<!\d)\d{2} ?\d{2} ?\d{2}(?:\.\d{2})?(?!\d)|^[""“‘']", RegexOptions.IgnoreCase);
            // Matched against the header text of a column. Cells in matching columns are left out
            // of the repeat count.
            var specSkip = new Regex(@"spec|quot|requirement|clause|source|reference|citation", RegexOptions.IgnoreCase);
            // Text of a fragment with tags turned into spaces, entities decoded and whitespace
            // collapsed, used for headers and row keys.
            string textOf(string c) {
                return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(c, "<[^>]+>", " ")), @"\s+", " ").Trim();
            }
            // <pre> blocks are removed first, so tabular text inside them is not taken as a table
            // here.
            var tables = Regex.Matches(Regex.Replace(body, "<pre\\b.*?</pre>", "", RegexOptions.Singleline),
                "<table\\b.*?</table>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Value).ToList();
            var tableCount = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string tbl in tables) {
                var rows = Regex.Matches(tbl, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline)
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                // Headers come from the first row that contains a <th>. The column index c counts
                // th and td cells alike, so headers[c] lines up with data cells as long as the
                // header row uses no colspans.
                var headers = Regex.Matches(rows.FirstOrDefault(r => Regex.IsMatch(r, @"<th\b")) ?? "", @"<th\b[^>]*>(.*?)</th>", RegexOptions.Singleline)
                    .Cast<Match>().Select(m => textOf(m.Groups[1].Value)).ToList();
                foreach (string r in rows) {
                    int c = -1;
                    foreach (Match cm in Regex.Matches(r, @"<(td|th)\b[^>]*>(.*?)</\1>", RegexOptions.Singleline)) {
                        c++;
                        if (cm.Groups[1].Value == "th") continue;
                        if (c < headers.Count && specSkip.IsMatch(headers[c])) continue;
                        string cell = WebUtility.HtmlDecode(Regex.Replace(cm.Groups[2].Value, "<[^>]+>", "\n"));
                        var seenCell = new HashSet<string>(StringComparer.Ordinal);
                        // Tags inside a cell become line breaks, so each tag boundary also splits
                        // sentences, as does whitespace after . ! ? or ;. A sentence counts at
                        // most once per cell because of seenCell. A 40-character sentence found in
                        // 4 cells anywhere on the page reaches 4, which is more than 3, and fails.
                        foreach (string raw in Regex.Split(cell, @"(?<=[.!?;])\s+|\n")) {
                            string s = Regex.Replace(raw, @"\s+", " ").Trim(' ', '.', ';', ':').ToLowerInvariant();
                            if (s.Length < 40 || citation.IsMatch(s) || !seenCell.Add(s)) continue;
                            tableCount.TryGetValue(s, out int repeat);
                            tableCount[s] = repeat + 1;
                        }
                    }
                }
            }
            // Sorted by count, highest first, then by text. At most 5 phrases are quoted, each cut
            // to 70 characters, but the message gives the full number of repeated phrases.
            var repeats = tableCount.Where(kv => kv.Value > 3).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            if (repeats.Count > 0) fails.Add("repeats itself in table cells (" + repeats.Count + " phrases): "
                + string.Join("; ", repeats.Take(5).Select(kv => "\"" + (kv.Key.Length > 70 ? kv.Key.Substring(0, 70) : kv.Key) + "\" x" + kv.Value))
                + " (say each once above its table; rows keep only what differs)");

            // The kit forbids a schedule as a table AND as a text block: one display only. A visible <pre> with at
            // least 5 first-column keys, 80% of which are first-column keys of one table, is the same schedule twice.
            var tableKeys = tables.Select(tbl => new HashSet<string>(
                Regex.Matches(tbl, @"<tr\b[^>]*>\s*<td\b[^>]*>(.*?)</td>", RegexOptions.Singleline)
                    .Cast<Match>().Select(m => textOf(m.Groups[1].Value).ToLowerInvariant()),
                StringComparer.Ordinal)).ToList();
            foreach (Match pre in Regex.Matches(body, @"<pre\b([^>]*)>(.*?)</pre>", RegexOptions.Singleline)) {
                if (Regex.IsMatch(pre.Groups[1].Value, @"\bhidden\b")) continue;
                // Tags are removed and entities decoded. The first line is skipped as a header,
                // and each later line contributes its first tab-separated field. With 10 keys, 8
                // found in one table meets the 0.8 × 10 = 8 threshold and fails. Only the first
                // such text block is reported.
                var keys = new HashSet<string>(WebUtility.HtmlDecode(Regex.Replace(pre.Groups[2].Value, "<[^>]+>", ""))
                    .Split('\n').Skip(1).Select(l => l.Split('\t')[0].Trim().ToLowerInvariant()).Where(k => k.Length > 0), StringComparer.Ordinal);
                if (keys.Count < 5) continue;
                if (tableKeys.Any(f => keys.Count(kk => f.Contains(kk)) >= 0.8 * keys.Count)) {
                    var label = Regex.Match(pre.Groups[1].Value, "aria-label=\"([^\"]*)\"");
                    fails.Add("the same schedule is on the page twice, as a table and as a text block" + (label.Success ? " (" + label.Groups[1].Value + ")" : "") + ": show it once, the table or the text block, not both");
                    break;
                }
            }

            // Counts bracket characters in each bare <script> body, including those inside strings
            // and comments, so a lone "(" in a string literal also fails.
            foreach (Match sc in Regex.Matches(h, "<script>(.*?)</script>", RegexOptions.Singleline)) {
                string js = sc.Groups[1].Value;
                if (Count(js, '{') != Count(js, '}') || Count(js, '(') != Count(js, ')') || Count(js, '[') != Count(js, ']'))
                    fails.Add("script has unbalanced brackets");
            }
            // Counts every "<script" in the raw HTML, including tags with attributes that the
            // balance check above does not inspect.
            int scriptCount = CountStr(h, "<script");
            if (scriptCount < 3) fails.Add("theme, usability and nav scripts are required (found " + scriptCount + " scripts)");

            // Number of tags that use class c, or 0 when no tag uses it.
            Func<string, int> Cc = c => { int v; return p.Counts.TryGetValue(c, out v) ? v : 0; };
            // max null means no upper bound. min == max means exactly that many.
            Action<string, int, int?> CheckClassCount = (c, min, max) => {
                int v = Cc(c);
                if (v < min || (max != null && v > max.Value))
                    fails.Add("class " + c + " count " + v + " (need " + (max != null && max.Value == min ? min.ToString() : min + " to " + (max != null ? max.Value.ToString() : "many")) + ")");
            };
            // Required on every kind of page: exactly one theme, hero and chips element, plus an
            // element with id themeBtn.
            if (Cc("theme") != 1 || !seen.Contains("themeBtn")) fails.Add("theme button missing or duplicated");
            if (Cc("hero") != 1) fails.Add("hero header missing");
            if (Cc("chips") != 1) fails.Add("sticky chips bar missing");
            string[] required;
            switch (kind) {
                case "est": required = new string[] { "summary", "groups", "terms" }; break;
                case "eng": required = new string[] { "summary", "pregame", "order", "approvals", "emails", "before", "blockers" }; break;
                case "inp": required = new string[] { "gate", "costnotes", "status", "rfis", "coverage" }; break;
                default: required = new string[] { "summary", "targets", "fit", "pitch", "specedits", "design", "outreach", "coverage" }; break;
            }
            // Matched against the raw HTML, so the ampersand must be written as "&amp;" exactly.
            if (CountStr(h, "AI Search tool created by QuaveVan, made for CyreVan &amp; Company.") != 1)
                fails.Add("credit line missing or repeated (need exactly once): AI Search tool created by QuaveVan, made for CyreVan &amp; Company.");
            // Checked after the kind switch, against ids collected from the whole page.
            foreach (string id in required) if (!seen.Contains(id)) fails.Add("missing section id " + id);

            // All three receive the page without its style and script blocks and add their
            // failures to the same list.
            DamperGroups(body, fails);
            SplitGroups(body, fails);
            FactsCodes(body, kind, fails);

            // Each email block runs from <div class="mail" to the first "</div>" followed only by
            // whitespace and another "</div>". The joined text is used only by the price check on
            // "bod" pages.
            string mails = string.Join(" ", Regex.Matches(body, "<div class=\"mail\".*?</div>\\s*</div>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Value));
            if (kind == "est") {
                CheckClassCount("next", 1, 1);
                CheckClassCount("cpq", 1, 1);
                CheckClassCount("kpi", 4, null);
                if (Cc("fold") > 0 || Cc("mail") > 0) fails.Add("Estimator page has folds or emails");
                var grp = Regex.Match(body, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline);
                if (grp.Success) {
                    // Data rows of the groups section, meaning rows with a <td>, that lack "We
                    // supply:". Each is named by its first bold text, cut to 40 characters, or "?"
                    // when it has none.
                    var noSupply = Regex.Matches(grp.Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline)
                        .Cast<Match>().Select(m => m.Groups[1].Value)
                        .Where(r => r.Contains("<td") && !r.Contains("We supply:"))
                        .Select(r => {
                            var bm = Regex.Match(r, "<b>(.*?)</b>", RegexOptions.Singleline);
                            string name = Regex.Replace(bm.Success ? bm.Groups[1].Value : "?", "<[^>]+>", "");
                            return name.Length <= 40 ? name : name.Substring(0, 40);
                        }).ToList();
                    if (noSupply.Count > 0)
                        fails.Add("group row without a \"We supply:\" line naming the product we give them (" + noSupply.Count + "): " + string.Join("; ", noSupply.Take(5)));
                }
                // grp is passed through, so PlainWords returns at once when the page has no groups
                // section.
                PlainWords(body, grp, fails);
            }
            if (kind == "eng") {
                CheckClassCount("next", 1, 1);
                if (Cc("mail") > 0 || Cc("clr") > 0 || Cc("fillp") > 0)
                    fails.Add("drafted email on the Engineer page: list each email in the Emails needed table (send to, about, why, attach, status) instead");
                var emails = Regex.Match(body, "<section id=\"emails\">.*?</section>", RegexOptions.Singleline);
                // An Emails section with no <table> fails, as does any "$" followed by a digit in
                // its tag-free text.
                if (emails.Success && emails.Value.IndexOf("<table", StringComparison.Ordinal) < 0)
                    fails.Add("Emails section has no Emails needed table");
                if (emails.Success && Regex.IsMatch(Regex.Replace(emails.Value, "<[^>]+>", " "), @"\$\s?\d"))
                    fails.Add("price in the Emails needed table");
            }
            if (kind == "bod") {
                CheckClassCount("next", 1, 1);
                CheckClassCount("kpi", 4, null);
                CheckClassCount("fold", 1, null);
                CheckClassCount("mail", 1, null);
                if (Cc("clr") > 0) fails.Add("BOD page has send-lock pills (.clr); outreach emails carry no send lock");
                if (Regex.IsMatch(mails, @"\$\s?\d")) fails.Add("price in an email");
                // Joins every <ol class="rfi"> whose id starts with "sw-", and checks that text in
                // any letter case for sole-source phrasing.
                string specWords = string.Join(" ", Regex.Matches(body, "<ol class=\"rfi\" id=\"sw-[^\"]*\">.*?</ol>", RegexOptions.Singleline)
                    .Cast<Match>().Select(m => m.Value));
                if (Regex.IsMatch(specWords, "no substitutions|sole[- ]source|proprietary", RegexOptions.IgnoreCase))
                    fails.Add("proposed spec wording contains sole-source or no-substitution language");
            }
            if (kind == "inp") {
                CheckClassCount("legend", 1, 1);
                CheckClassCount("pdbox", 1, null);
                CheckClassCount("fold", 1, null);
                CheckClassCount("wi", 1, null);
                if (Cc("next") > 0 || Cc("kpi") > 0 || Cc("vsw") > 0)
                    fails.Add("In-Process page has Do this next, count tiles or a view switch");
                // Counts sections whose id does not begin with one of the listed prefixes. Each
                // counted section is taken as a product group. The totals are compared, not each
                // section on its own: 5 group sections with 3 pdbox elements and 1 "No price
                // drivers found" line report 1 missing.
                int sections = Regex.Matches(body, "<section id=\"(?!gate|costnotes|status|rfis|coverage|notes|other|gnotes)").Count;
                int noDrivers = Regex.Matches(body, "No price drivers found").Count;
                if (Cc("pdbox") + noDrivers < sections)
                    fails.Add("price-drivers box (or the \"No price drivers found\" line) missing in " + (sections - Cc("pdbox") - noDrivers) + " product group(s)");
            }

            // Warnings come first and are capped at 8. The summary line shows the full failure
            // count even when only 25 failures are listed below it.
            var report = new StringBuilder();
            foreach (string wn in warns.Take(8)) report.AppendLine("warn: " + wn);
            report.AppendLine("kit check: " + fileName + " | tables " + p.Tables.Count + ", folds " + Cc("fold") + ", hcards " + Cc("hcard")
                + ", ids " + seen.Count + ", scripts " + scriptCount + " | " + (fails.Count != 0 ? "FAIL " + fails.Count : "PASS"));
            foreach (string fl in fails.Take(25)) report.AppendLine("FAIL: " + fl);
            pass = fails.Count == 0;
            return report.ToString().TrimEnd();
        }

        /// <summary>
        /// Group names are gathered from every &lt;h2&gt;, every eyebrow paragraph and the first
        /// bold text of each data row in the groups section. A name with two or more damper kinds
        /// fails as lumped. A name that mentions damper but has no kind and none of the exempt
        /// words fails as untyped.
        /// </summary>
        public static void DamperGroups(string body, List<string> fails) {
            var names = Regex.Matches(body, @"<h2\b[^>]*>(.*?)</h2>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(body, "<p class=\"eyebrow\">(.*?)</p>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value))
                .ToList();
            var grp = Regex.Match(body, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline);
            var rows = grp.Success
                ? Regex.Matches(grp.Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).Where(r => r.Contains("<td")).ToList()
                : new List<string>();
            foreach (string row in rows) {
                var bm = Regex.Match(row, "<b>(.*?)</b>", RegexOptions.Singleline);
                if (bm.Success) names.Add(bm.Groups[1].Value);
            }
            var lumped = names.Where(n => DamperKinds(n).Count > 1).Select(n => Plain(n, 60)).ToList();
            if (lumped.Count > 0)
                fails.Add("damper types lumped in one group (fire, smoke, combination fire/smoke, motorized and manual are separate groups): " + string.Join("; ", lumped.Take(4)));
            var untyped = names.Where(n => n.ToLowerInvariant().Contains("damper") && DamperKinds(n).Count == 0
                    && !Regex.IsMatch(n, "backdraft|gravity|relief|barometric|isolation|louver|access|curb|duct", RegexOptions.IgnoreCase))
                .Select(n => Plain(n, 60)).ToList();
            if (untyped.Count > 0)
                fails.Add("damper group not named by type (fire, smoke, combination fire/smoke, motorized, manual, backdraft): " + string.Join("; ", untyped.Take(4)));
            var noMode = new List<string>();
            // For the mode check, each section body and each groups row is a separate part. Its
            // name is its eyebrows and h2s joined, or its first bold text when it has neither. A
            // motorized part must say two-position, modulating or UNKNOWN somewhere inside it, in
            // any letter case.
            foreach (string part in Regex.Matches(body, "<section id=\"[^\"]+\">(.*?)</section>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).Concat(rows)) {
                var heads = Regex.Matches(part, "<p class=\"eyebrow\">(.*?)</p>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value)
                    .Concat(Regex.Matches(part, @"<h2\b[^>]*>(.*?)</h2>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value))
                    .ToList();
                if (heads.Count == 0) {
                    var bm = Regex.Match(part, "<b>(.*?)</b>", RegexOptions.Singleline);
                    if (bm.Success) heads.Add(bm.Groups[1].Value);
                }
                string name = string.Join(" ", heads);
                if (DamperKinds(name).Contains("motorized") && !Regex.IsMatch(part, @"two[\s-]position|modulating|UNKNOWN", RegexOptions.IgnoreCase))
                    noMode.Add(Plain(name, 50));
            }
            if (noMode.Count > 0)
                fails.Add("motorized damper group without TWO-POSITION or MODULATING (or UNKNOWN): " + string.Join("; ", noMode.Take(4)));
        }

        /// <summary>
        /// Normalizes the text the same way DamperKinds does. For each rule whose Det matches and
        /// whose Exc does not, the rule name is returned. "Roof exhaust fans" is found as fans;
        /// NeedIf (roof) matches but no Need word does, so "roof fans: upblast or downblast" goes
        /// to vague. "Supply and exhaust fans" adds "supply + exhaust" to lump. A null list skips
        /// that collection.
        /// </summary>
        public static List<string> SplitCheck(string h, List<string> lump, List<string> vague) {
            string s = Regex.Replace(Regex.Replace(h ?? "", "<[^>]+>", " "), @"\s+", " ").ToLowerInvariant();
            var found = new List<string>();
            foreach (SplitRule rule in Splits) {
                if (!Regex.IsMatch(s, rule.Det) || Regex.IsMatch(s, rule.Exc)) continue;
                found.Add(rule.Name);
                foreach (string[][] dim in rule.Dims) {
                    var hits = dim.Where(d => Regex.IsMatch(s, d[1])).Select(d => d[0]).ToList();
                    if (hits.Count > 1 && lump != null) lump.Add(string.Join(" + ", hits));
                }
                if (Regex.IsMatch(s, rule.NeedIf) && !Regex.IsMatch(s, rule.Need) && vague != null) vague.Add(rule.Msg);
            }
            return found;
        }

        /// <summary>
        /// Collects names the same way DamperGroups does and runs SplitCheck on each one. The first
        /// 4 lumped and the first 4 vague names are quoted with their reasons. A separate pass
        /// requires every fan part to mention direct, belt or UNKNOWN.
        /// </summary>
        public static void SplitGroups(string body, List<string> fails) {
            var names = Regex.Matches(body, @"<h2\b[^>]*>(.*?)</h2>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(body, "<p class=\"eyebrow\">(.*?)</p>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value))
                .ToList();
            var grp = Regex.Match(body, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline);
            var rows = grp.Success
                ? Regex.Matches(grp.Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).Where(r => r.Contains("<td")).ToList()
                : new List<string>();
            foreach (string row in rows) {
                var bm = Regex.Match(row, "<b>(.*?)</b>", RegexOptions.Singleline);
                if (bm.Success) names.Add(bm.Groups[1].Value);
            }
            var lumped = new List<string>();
            var vague = new List<string>();
            foreach (string name in names) {
                var lump = new List<string>();
                var need = new List<string>();
                SplitCheck(name, lump, need);
                if (lump.Count > 0) lumped.Add(Plain(name, 60) + " (" + string.Join(", ", lump) + ")");
                if (need.Count > 0) vague.Add(Plain(name, 60) + " (needs " + string.Join(", ", need) + ")");
            }
            if (lumped.Count > 0)
                fails.Add("product types lumped in one group (the estimators' splits; see GROUP SPLITS AND CALL-OUTS): " + string.Join("; ", lumped.Take(4)));
            if (vague.Count > 0)
                fails.Add("group not named by type (see GROUP SPLITS AND CALL-OUTS): " + string.Join("; ", vague.Take(4)));
            var noDrive = new List<string>();
            foreach (string part in Regex.Matches(body, "<section id=\"[^\"]+\">(.*?)</section>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).Concat(rows)) {
                var heads = Regex.Matches(part, "<p class=\"eyebrow\">(.*?)</p>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value)
                    .Concat(Regex.Matches(part, @"<h2\b[^>]*>(.*?)</h2>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value))
                    .ToList();
                if (heads.Count == 0) {
                    var bm = Regex.Match(part, "<b>(.*?)</b>", RegexOptions.Singleline);
                    if (bm.Success) heads.Add(bm.Groups[1].Value);
                }
                string name = string.Join(" ", heads);
                if (SplitCheck(name, null, null).Contains("fans") && !Regex.IsMatch(part, @"\bdirect\b|\bbelt\b|UNKNOWN", RegexOptions.IgnoreCase))
                    noDrive.Add(Plain(name, 50));
            }
            if (noDrive.Count > 0)
                fails.Add("fan group without DIRECT or BELT drive (or UNKNOWN): " + string.Join("; ", noDrive.Take(4)));
        }

        /// <summary>
        /// Terms are read from the bold texts after "Words on this page" in the terms section. A
        /// bold text defines a term when it equals the lowercased title or starts with the title
        /// plus a space: "Curb (roof):" defines Curb. Glossary patterns without (?i) are
        /// case-sensitive, so EC only counts in capitals. With no terms section, every term used
        /// counts as missing.
        /// </summary>
        public static void PlainWords(string body, Match grp, List<string> fails) {
            if (!grp.Success) return;
            var terms = Regex.Match(body, "<section id=\"terms\">(.*?)</section>", RegexOptions.Singleline);
            string words = "";
            if (terms.Success) {
                int at = terms.Groups[1].Value.IndexOf("Words on this page", StringComparison.Ordinal);
                if (at >= 0) words = terms.Groups[1].Value.Substring(at + "Words on this page".Length);
            }
            var defined = Regex.Matches(words, "<b>(.*?)</b>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => Regex.Replace(m.Groups[1].Value, "<[^>]+>", "").Trim().Trim(':').ToLowerInvariant()).ToList();
            string groupText = Regex.Replace(Regex.Replace(grp.Value, "<[^>]+>", " "), @"\s+", " ");
            var missing = Gloss.Where(w => Regex.IsMatch(groupText, w[1])
                    && !defined.Any(d => d == w[0].ToLowerInvariant() || d.StartsWith(w[0].ToLowerInvariant() + " ", StringComparison.Ordinal)))
                .Select(w => w[0]).ToList();
            if (missing.Count > 0)
                fails.Add("Words on this page missing in Scope and terms (meanings from PLAIN WORDS FOR THE ESTIMATORS) (" + missing.Count + "): " + string.Join("; ", missing.Take(8)));
            // Each data row in the groups section must contain the exact bold label "What it is".
            // Rows are named as in Run, by their first bold text cut to 40 characters.
            var noWhat = Regex.Matches(grp.Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(r => r.Contains("<td") && !r.Contains("<b>What it is</b>"))
                .Select(r => {
                    var bm = Regex.Match(r, "<b>(.*?)</b>", RegexOptions.Singleline);
                    string name = Regex.Replace(bm.Success ? bm.Groups[1].Value : "?", "<[^>]+>", "");
                    return name.Length <= 40 ? name : name.Substring(0, 40);
                }).ToList();
            if (noWhat.Count > 0)
                fails.Add("group row without a \"What it is\" line in plain words (" + noWhat.Count + "): " + string.Join("; ", noWhat.Take(5)));
        }

        /// <summary>
        /// When Facts.All is not empty, every &lt;kbd&gt; text on the page, with tags removed,
        /// entities decoded and whitespace trimmed, must be a code for which Facts.Get returns
        /// non-null. Each unknown code is listed with the first result of Facts.Search as a hint.
        /// The remaining checks run only on "est" pages.
        /// </summary>
        public static void FactsCodes(string body, string kind, List<string> fails) {
            if (Facts.All.Count > 0) {
                var unknown = Regex.Matches(body, "<kbd>(.*?)</kbd>", RegexOptions.Singleline).Cast<Match>()
                    .Select(m => WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", "")).Trim())
                    .Where(c => Facts.Get(c) == null).Distinct().ToList();
                if (unknown.Count > 0)
                    fails.Add("not a FACTS note code (find it with facts_note_codes and copy it exactly; <kbd> is only for FACTS codes) (" + unknown.Count + "): "
                        + string.Join("; ", unknown.Take(6).Select(c => {
                            var near = Facts.Search(c, null, 1);
                            return c + (near.Count > 0 ? " (closest: " + near[0].Id + ")" : "");
                        })));
            }
            if (kind != "est") return;
            var grp = Regex.Match(body, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline);
            if (!grp.Success) return;
            // A supplying row is one containing "We supply:" that is not followed, in any letter
            // case, by "nothing". Each such row must also contain the exact bold label "FACTS
            // code".
            var noCode = Regex.Matches(grp.Value, @"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(r => r.Contains("<td") && r.Contains("We supply:")
                    && !Regex.IsMatch(r, @"We supply:\s*(</b>)?\s*nothing", RegexOptions.IgnoreCase)
                    && !r.Contains("<b>FACTS code</b>"))
                .Select(r => {
                    var bm = Regex.Match(r, "<b>(.*?)</b>", RegexOptions.Singleline);
                    string name = Regex.Replace(bm.Success ? bm.Groups[1].Value : "?", "<[^>]+>", "");
                    return name.Length <= 40 ? name : name.Substring(0, 40);
                }).ToList();
            if (noCode.Count > 0)
                fails.Add("group we supply without a \"FACTS code\" line in its details (" + noCode.Count + "): " + string.Join("; ", noCode.Take(5)));
            // Raw <kbd> contents, trimmed but not decoded or tag-stripped, compared ordinally.
            // Codes must be written identically in the groups and facts sections to match.
            Func<string, HashSet<string>> codes = s => new HashSet<string>(
                Regex.Matches(s, "<kbd>(.*?)</kbd>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value.Trim()),
                StringComparer.Ordinal);
            var inGroups = codes(grp.Value);
            // When the group rows hold no <kbd> codes, there is nothing to cross-check, and the
            // facts section is not required.
            if (inGroups.Count == 0) return;
            var facts = Regex.Match(body, "<section id=\"facts\">(.*?)</section>", RegexOptions.Singleline);
            if (!facts.Success) {
                fails.Add("Enter in FACTS section (id facts) missing: the estimators type the FACTS lines from it");
                return;
            }
            var inList = codes(facts.Groups[1].Value);
            var notListed = inGroups.Where(k => !inList.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (notListed.Count > 0)
                fails.Add("FACTS code in the group rows but not in Enter in FACTS (" + notListed.Count + "): " + string.Join("; ", notListed.Take(6)));
        }
    }
}
