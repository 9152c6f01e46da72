/*
 * Runs a fixed list of named checks against the rest of the program, covering the role guides,
 * name tidying, the usage-log payload, the search state machine, the report checker's rules, the
 * FACTS code list and search, spec section parsing, the line cards, and submittal PDF building. It
 * builds a text report with one PASS or FAIL line per check. Each check is a delegate that returns
 * null to pass or a reason to fail. The shared test helper runs each one at once, turns exceptions
 * into failures, counts failures and appends to a single StringBuilder, so report lines follow
 * call order. The report is returned and also written to disk, and the result is true only when
 * the failure count stays zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyreVan.AISearch {
    /// <summary>
    /// Static holder for the Run entry point and a small PDF builder. It has no fields, so nothing
    /// carries over from one run to the next.
    /// </summary>
    internal static class SelfTest {
        // Runs the self-diagnostic checks and saves the report as selftest.txt
        // in the program's data folder.
        public static bool Run(out string report) {
            // Both locals are captured by the test delegate below, so every check writes into this
            // one report and bumps this one counter.
            StringBuilder sb = new StringBuilder();
            int fails = 0;
            // A check body returns null for a pass or a reason for a failure. A thrown exception
            // becomes a failure reading "TypeName: message", so one crashing check never stops the
            // checks after it.
            Action<string, Func<string>> test = delegate(string name, Func<string> body) {
                string err;
                try { err = body(); } catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; }
                // PASS and FAIL are both four letters followed by two spaces, so the check names
                // line up in one column.
                if (err == null) sb.AppendLine("PASS  " + name);
                else { fails++; sb.AppendLine("FAIL  " + name + ": " + err); }
            };
            // Invariant culture keeps the timestamp in the same digit format whatever the
            // machine's regional settings are.
            sb.AppendLine("AI Search 1.37.0 self-test, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine();
            test("Credit line and version", delegate {
                // The version must be exactly three dot-separated numbers. For example "1.2.3"
                // passes, while "1.2" or "1.2.3-beta" fails.
                if (!Credit.Line.Contains("Michael Welsalio") || !Regex.IsMatch(Credit.Version, @"^\d+\.\d+\.\d+$")) return "missing or malformed";
                return null;
            });
            foreach (Role role in Role.All) {
                // The role is copied into a local so each delegate captures the value for its own
                // iteration.
                Role r = role;
                test("Guide opens: " + r.Nice, delegate {
                    string p = Prompts.Get(r);
                    if (p == null) return "not in the program";
                    if (!p.Contains(Credit.Line)) return "credit line missing";
                    // Both the validator code and the build code must be extractable from the
                    // guide text. A null from either extractor fails the role.
                    if (Prompts.ValidatorCode(p) == null || Prompts.BuildCode(p) == null) return "report kit or check code missing";
                    return null;
                });
            }
            // The submittal guide is checked on its own terms: it needs the credit line and the
            // compliance_table tool name rather than validator and build code.
            test("Guide opens: Submittal", delegate {
                string p = Prompts.Get(Role.Submittal);
                if (p == null) return "not in the program";
                if (!p.Contains(Credit.Line) || !p.Contains("compliance_table")) return "credit line or tool names missing";
                return null;
            });
            test("Who are you: names and teams", delegate {
                // Tidy must trim, collapse runs of spaces and capitalise each word's first letter.
                // The second case requires that capitals typed inside a word are kept.
                if (Who.Tidy("  mike   welsalio ") != "Mike Welsalio") return "names are not tidied";
                if (Who.Tidy("john McDonald") != "John McDonald") return "typed capitals were changed";
                // A single word fails, and so do two one-letter words, so Valid needs more than
                // two words' worth of initials.
                if (Who.Valid("Mike") || Who.Valid("A B")) return "a first name alone was accepted";
                if (!Who.Valid("Mike Welsalio")) return "a full name was refused";
                // Order matters here because the list is compared as one comma-joined string.
                if (string.Join(",", Who.Teams) != "Sales,Engineer,Estimator,Other") return "teams differ from the websites";
                return null;
            });
            test("Usage log: the note the sheet reads", delegate {
                // Only the address shape is checked, a fixed script-host prefix and an /exec
                // ending. No request is sent.
                if (!Usage.LogUrl.StartsWith("https://script.google.com/macros/s/") || !Usage.LogUrl.EndsWith("/exec")) return "log address malformed";
                // One sample event goes through Body and its JSON text is parsed back. The checks
                // therefore test the serialized shape the sheet receives, not the in-memory
                // objects.
                Dictionary<string, object> ev = U.Obj(U.Json.DeserializeObject(Usage.Body(
                    new List<Dictionary<string, object>> { new Dictionary<string, object> {
                        { "t", "2026-12-02T15:00:00Z" }, { "e", "report saved" },
                        { "a", "Estimator  ·  UF Dental" }, { "b", "12 min" } } })));
                // A missing "s" key throws here, and the test helper reports that as a failure.
                Dictionary<string, object> s = ev == null ? null : U.Obj(ev["s"]);
                // The envelope must carry the marker "k" equal to "sw1" plus a summary object.
                if (ev == null || U.Str(ev, "k") != "sw1" || s == null) return "wrong shape";
                // All thirteen summary keys must be present. Their values are not inspected.
                foreach (string k in new[] { "id", "app", "pid", "name", "team", "device", "browser", "screen", "active", "searches", "copies", "reports", "other" })
                    if (!s.ContainsKey(k)) return "missing " + k;
                // The event list must come back with exactly the one event passed in.
                IList list = ev["ev"] as IList;
                if (list == null || list.Count != 1) return "actions missing";
                return null;
            });
            test("Installs go through the Windows Package Manager (no scripts)", delegate {
                // A provider whose Id is "claude" must carry that provider's fixed package id. Any
                // other provider is expected to carry the second id.
                foreach (Provider p in new[] { Provider.Claude(), Provider.Codex() })
                    if (p.WingetId != (p.Id == "claude" ? "Anthropic.ClaudeCode" : "OpenAI.Codex")) return p.Label + ": wrong or missing winget id";
                return null;
            });
            test("Search states move one way only", delegate {
                // A fresh job starts each role in Waiting. The Row callback records every state
                // pushed to the on-screen row so the updates can be counted afterwards.
                Job j = new Job();
                Role r = Role.ByKey("est");
                List<RunState> seen = new List<RunState>();
                j.Row = delegate(Role rl, string status, RunState st) { seen.Add(st); };
                // The checks below read g after the moves, so they rely on the moves updating this
                // same progress object in place.
                Job.RoleProg g = j.ProgOf(r);
                // Waiting cannot jump straight to Finishing
                if (j.Move(r, RunState.Finishing, null, null)) return "Waiting jumped to Finishing";
                // Move returns false when it refuses a transition. The path tested here is
                // Waiting, then Working, then Finishing, then Saved.
                if (!j.Move(r, RunState.Working, "Running...", null)) return "could not start";
                if (!j.Move(r, RunState.Finishing, null, null)) return "could not reach Finishing";
                // Reaching Finishing must lift the bar to at least 0.9.
                if (g.Value < .9) return "Finishing bar below 90%";
                if (!j.Move(r, RunState.Saved, "Saved: x.html", "Report saved")) return "could not save";
                // a finished state never changes
                if (j.Move(r, RunState.Cancelled, "Cancelled", null)) return "a saved search was turned into Cancelled";
                // After Saved the progress must be ended, exactly 1, and must show the activity
                // text passed with the save.
                if (!g.Ended || g.Value != 1 || g.Activity != "Report saved") return "final progress wrong";
                // Only Working and Saved reach the row. Refused moves and the Finishing move,
                // which passes a null status, add nothing, so exactly two entries are expected.
                if (seen.Count != 2 || seen[0] != RunState.Working || seen[1] != RunState.Saved)
                    return "row updates wrong: " + string.Join(",", seen);
                // The tone numbers map states to row colours: Idle 1, Saved 2, Failed 3, and both
                // Skipped and Cancelled 0.
                if (RunStates.Tone(RunState.Idle) != 1 || RunStates.Tone(RunState.Saved) != 2 ||
                    RunStates.Tone(RunState.Failed) != 3 || RunStates.Tone(RunState.Skipped) != 0 ||
                    RunStates.Tone(RunState.Cancelled) != 0) return "row colours changed";
                return null;
            });
            test("Report check catches broken characters and glued numbers", delegate {
                string prompt = Prompts.Get(Role.ByKey("est"));
                bool okBroken;
                // Kit.Assemble wraps the body into a full page for the estimator guide.
                // Checker.Run runs that guide's validator code and returns its text along with a
                // pass flag. The body holds a replacement character and "rated65kA", a unit glued
                // to the word before it.
                string outBroken = Checker.Run(Kit.Assemble(prompt, "Self test", "<h1>Self test</h1><p>Broken � character, breaker rated65kA.</p>"), "est", Prompts.ValidatorCode(prompt), "self test.html", out okBroken);
                if (okBroken) return "a bad page passed";
                // These checks match the checker's own message wording, so rewording those
                // messages breaks this test.
                if (outBroken.IndexOf("broken character", StringComparison.Ordinal) < 0) return "broken character not caught";
                if (outBroken.IndexOf("missing space before a number", StringComparison.Ordinal) < 0) return "glued number not caught";
                return null;
            });
            // One phrase repeated across many table cells reads as padding, and a
            // schedule shown both as a table and as text is noise.
            test("Report check catches repeated wording and a schedule shown twice", delegate {
                string prompt = Prompts.Get(Role.ByKey("est"));
                // mk builds a six-row table in which the first n rows share one phrase and the
                // rest each get unique text. The extra markup is appended after the table.
                Func<string, string, int, string, string> mk = delegate(string head, string phrase, int n, string extra) {
                    StringBuilder b = new StringBuilder();
                    for (int k = 0; k < 6; k++) b.Append("<tr><td>EF-" + k + "</td><td>" + (k < n ? phrase : "Fan " + k + " runs on its own schedule today.") + "</td></tr>");
                    return Kit.Assemble(prompt, "Self test", "<h1>Self test</h1><div class=\"tw\"><table><thead><tr><th>Tag</th><th>" + head + "</th></tr></thead><tbody>" + b + "</tbody></table></div>" + extra);
                };
                Func<string, string> run = delegate(string pg) { bool ok; return Checker.Run(pg, "est", Prompts.ValidatorCode(prompt), "self test.html", out ok); };
                string note = "Carry this requirement where its condition applies.";
                // The threshold is pinned from both sides: four identical cells must be flagged
                // and three must not.
                if (run(mk("Note", note, 4, "")).IndexOf("repeats itself", StringComparison.Ordinal) < 0) return "a phrase in 4 table cells was not caught";
                if (run(mk("Note", note, 3, "")).IndexOf("repeats itself", StringComparison.Ordinal) >= 0) return "a phrase in 3 table cells was flagged";
                // Six identical cells pass when the column header marks them as quoted
                // requirements, because repeating a spec quote is not padding.
                if (run(mk("Requirement, as specified", "Sandwich style access doors are not acceptable here.", 6, "")).IndexOf("repeats itself", StringComparison.Ordinal) >= 0) return "a repeated spec quote was flagged";
                // A tab-separated text copy of the same six tags, used to trigger the
                // duplicate-schedule rule.
                string sch = "<pre aria-label=\"Schedule\">Tag\tCFM\nEF-0\t100\nEF-1\t100\nEF-2\t100\nEF-3\t100\nEF-4\t100\nEF-5\t100</pre>";
                if (run(mk("Note", note, 1, sch)).IndexOf("on the page twice", StringComparison.Ordinal) < 0) return "a schedule shown as a table and as text was not caught";
                // Adding the hidden attribute to the pre block must exempt it from the duplicate
                // rule.
                if (run(mk("Note", note, 1, sch.Replace("<pre ", "<pre hidden "))).IndexOf("on the page twice", StringComparison.Ordinal) >= 0) return "the hidden copy list was flagged";
                return null;
            });
            test("Substitution request forms: tool, owner rule and PDF", delegate {
                // A unique temp folder per run keeps runs apart. The finally block removes it even
                // when the check throws, and delete errors are swallowed so cleanup cannot change
                // the verdict.
                string baseDir = Path.Combine(Path.GetTempPath(), "ais_subreq_" + Guid.NewGuid().ToString("N"));
                try { return Mcp.SelfTestSubRequests(Path.Combine(baseDir, "work"), Path.Combine(baseDir, "out")); }
                finally { try { Directory.Delete(baseDir, true); } catch { } }
            });
            test("Team lists: questions and selections workbook, calendar files, bid list", delegate {
                string baseDir = Path.Combine(Path.GetTempPath(), "ais_lists_" + Guid.NewGuid().ToString("N"));
                try { return Mcp.SelfTestLists(Path.Combine(baseDir, "work"), Path.Combine(baseDir, "out")); }
                finally { try { Directory.Delete(baseDir, true); } catch { } }
            });
            test("Damper groups: fire, smoke, combination, motorized and manual apart; two-position or modulating", delegate {
                // DamperGroups appends one finding per problem to the list, so an empty list means
                // the page passes.
                Func<string, List<string>> scan = delegate(string html) { List<string> f = new List<string>(); Checker.DamperGroups(html, f); return f; };
                Func<string, string, string> grp = delegate(string name, string why) {
                    return "<tr><td data-label=\"Group\"><b>" + name + "</b></td><td>" + why + "</td></tr>"; };
                // The reference page keeps fire, smoke, combination, motorized and manual dampers
                // apart. Its motorized and combination rows state their control type, and the
                // backdraft row is left blank.
                string page = "<section id=\"groups\"><table>" +
                    grp("Fire dampers", "We supply: Greenheck DFD-150") +
                    grp("Smoke dampers", "two-position") +
                    grp("Combination fire/smoke dampers", "We supply: Greenheck FSD-211, two-position") +
                    grp("Motorized dampers", "We supply: Greenheck VCD-23, modulating") +
                    grp("Manual balancing dampers", "We supply: Greenheck MBD-15") +
                    grp("Backdraft dampers", "") +
                    "</table></section>";
                List<string> clean = scan(page);
                if (clean.Count > 0) return "a correctly split page failed: " + clean[0];
                // Each variant below changes exactly one thing on the clean page and must produce
                // at least one finding.
                if (scan(page.Replace("Fire dampers", "Fire and smoke dampers")).Count == 0) return "'Fire and smoke dampers' was not caught as lumped";
                if (scan(page.Replace("Manual balancing dampers", "Motorized and manual dampers")).Count == 0) return "'Motorized and manual dampers' was not caught";
                // Removing ", modulating" leaves the motorized group with no control type stated.
                if (scan(page.Replace(", modulating", "")).Count == 0) return "a motorized group without two-position or modulating passed";
                if (scan(page.Replace("Backdraft dampers", "Dampers")).Count == 0) return "a group called just 'Dampers' passed";
                return null;
            });
            test("Group splits: louvers, fans, air devices, terminal units, attenuators, access doors", delegate {
                // run returns two counts: headings flagged as lumping two groups, then headings
                // flagged as naming no product kind.
                Func<string, int[]> run = delegate(string h) { List<string> lump = new List<string>(), vague = new List<string>(); Checker.SplitCheck(h, lump, vague); return new[] { lump.Count, vague.Count }; };
                // Each of these names one group and passes.
                foreach (string h in new[] {
                    "Stationary louvers, hurricane-rated", "Motorized louvers, wind-driven rain",
                    "Roof upblast exhaust fans, direct drive EC", "Roof exhaust fans (discharge UNKNOWN)",
                    "Inline and cabinet exhaust fans", "Linear slot supply diffusers", "Return grilles",
                    "Series fan-powered terminal units, hot water reheat", "Single-duct terminal units, electric reheat",
                    "Rectangular elbow attenuators", "Packless rectangular attenuators",
                    "Fire-rated access doors", "Fan coil units" }) {
                    // A correct heading must produce no finding of either kind.
                    int[] n = run(h);
                    if (n[0] + n[1] > 0) return "a correct heading failed: " + h;
                }
                // One of these names two groups and is refused.
                foreach (string h in new[] { "Supply and return grilles", "Upblast and downblast fans",
                    "Supply and exhaust fans", "Single-duct and fan-powered terminal units",
                    "Stationary and motorized louvers", "Round and rectangular silencers",
                    "Fire-rated and standard access doors", "Single-duct terminal units, hot water and electric reheat" })
                    if (run(h)[0] == 0) return "not caught as lumped: " + h;
                // These name no kind of product at all.
                foreach (string h in new[] { "Exterior louvers", "Roof exhaust fans", "Diffusers, grilles and linears", "VAV boxes" })
                    if (run(h)[1] == 0) return "not caught as unnamed: " + h;
                // Fan groups must say direct or belt drive.
                List<string> fd = new List<string>();
                // SplitGroups also requires a fan group's row to state its drive. The same heading
                // passes once "direct drive EC" is added.
                Checker.SplitGroups("<section id=\"groups\"><table><tr><td><b>Ceiling exhaust fans</b></td><td>We supply: Greenheck SP</td></tr></table></section>", fd);
                if (fd.Count == 0) return "a fan group without direct or belt drive passed";
                fd.Clear();
                Checker.SplitGroups("<section id=\"groups\"><table><tr><td><b>Ceiling exhaust fans</b></td><td>We supply: Greenheck SP, direct drive EC</td></tr></table></section>", fd);
                if (fd.Count > 0) return "a fan group with direct drive failed: " + fd[0];
                return null;
            });
            test("Plain words for the estimators: What it is on every row, Words on this page", delegate {
                // The good row carries a "What it is" line, and its drive and fan wording is
                // defined in the terms list below.
                string good = "<tr><td><b>Roof exhaust fans, upblast</b></td><td>x</td><td><b>We supply:</b> Greenheck CUBE, direct drive EC" +
                    "<div class=\"ln\"><div><b>What it is</b><span>Roof fan that throws dirty air straight up</span></div></div></td></tr>";
                string page = "<section id=\"groups\"><table>" + good + "</table></section>" +
                    "<section id=\"terms\"><h2>Scope and terms</h2><h3>Words on this page</h3>" +
                    "<div class=\"ln tm\"><div><b>Direct drive</b><span>m</span></div><div><b>EC motor</b><span>m</span></div>" +
                    "<div><b>Upblast fan</b><span>m</span></div></div></section>";
                List<string> f = new List<string>();
                // The groups section is matched here and passed separately, so PlainWords works on
                // that slice together with the whole page.
                Checker.PlainWords(page, Regex.Match(page, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline), f);
                if (f.Count > 0) return "a correct page failed: " + f[0];
                // The variant drops the upblast term and renames the What it is label. f was empty
                // after the first call and is reused, so exactly two findings are expected: the
                // term first, then the label.
                string missing = page.Replace("<div><b>Upblast fan</b><span>m</span></div>", "").Replace("<b>What it is</b>", "<b>Use</b>");
                Checker.PlainWords(missing, Regex.Match(missing, "<section id=\"groups\">.*?</section>", RegexOptions.Singleline), f);
                if (f.Count != 2 || !f[0].Contains("Upblast fan") || !f[1].Contains("What it is")) return "missing word or What it is not caught: " + string.Join(" | ", f);
                return null;
            });
            test("Architectural plans: sheets sorted by discipline", delegate {
                foreach (string[] c in new[] { new[] { "M601", "Mechanical" }, new[] { "A201", "Architectural" }, new[] { "A0.01", "Architectural" },
                    new[] { "ID101", "Architectural" }, new[] { "LS101", "Life safety and general" }, new[] { "G001", "Life safety and general" },
                    new[] { "FS101", "Fire protection and alarm" }, new[] { "K101", "Food service" }, new[] { "E201", "Electrical" }, new[] { "S101", "Structural" } }) {
                    // Discipline works from the sheet number's prefix. For example "A0.01" and
                    // "ID101" both read as Architectural, while "LS101" and "G001" share one
                    // discipline.
                    string d = DocIndex.Discipline(c[0]);
                    if (d != c[1]) return c[0] + " read as " + (d ?? "nothing") + ", expected " + c[1];
                }
                // A prefix with no known discipline must give null rather than a guess.
                if (DocIndex.Discipline("XYZ") != null) return "an unknown prefix got a discipline";
                return null;
            });
            test("FACTS note codes: built in, exact, searchable", delegate {
                // A floor on the number of built-in codes catches a truncated or failed load.
                if (Facts.All.Count < 800) return "only " + Facts.All.Count + " codes";
                if (Facts.Get("BDF") == null || Facts.Get("CAMSORB 3CF G/P") == null || Facts.Get("000") == null) return "a known code is missing";
                // Lookup is case-sensitive, so a lowercase version of a known code must miss.
                if (Facts.Get("bdf") != null) return "codes must match exactly (case counts)";
                // If this code is missing, reading Note throws and the helper records a failure.
                // Otherwise its note must still contain "R-6", which shows it was not cut short.
                if (Facts.Get("ATCO-36").Note.IndexOf("R-6", StringComparison.Ordinal) < 0) return "a note was not read whole";
                // q searches with an optional category and a limit of six. It passes when any one
                // of the wanted ids is among the hits.
                Func<string, string, string[], string> q = delegate(string text, string cat, string[] want) {
                    List<string> hits = new List<string>(); foreach (Facts.Code c in Facts.Search(text, cat, 6)) hits.Add(c.Id);
                    if (!Array.Exists(want, delegate (string w) { return hits.Contains(w); })) return "'" + text + "' found " + string.Join(", ", hits);
                    return null;
                };
                // The ?? chain returns the first failure message, and the queries after a failure
                // are not run.
                return q("belt drive inline exhaust fan", "FANS", new[] { "BDF", "BSQ", "BCF" }) ??
                    q("Miami-Dade acoustical louver mill finish", null, new[] { "AFJ-M-D" }) ??
                    q("single duct terminal unit hot water coil", null, new[] { "TH-HWC", "SDV-WC" }) ??
                    q("series fan powered terminal electric heat", "TERMINAL UNITS", new[] { "FCI-EH", "FCL-EH", "FCQ-EH" }) ??
                    q("BDF", null, new[] { "BDF" });
            });
            test("FACTS notes keep their bullets, laid out cleanly", delegate {
                // Ready is the note as shown to users: the heading line, then one "- " bullet per
                // line, joined with newlines.
                Func<string, string, string> expect = delegate(string id, string s) {
                    Facts.Code c = Facts.Get(id);
                    return c == null ? id + " missing" : (c.Ready == s ? null : id + " reads: " + c.Ready.Replace("\n", " | "));
                };
                return
                    expect("MSX-DX-EH", "Model MSX non-gas-fired make-up air units\n- Packaged DX cooling\n- Electric heat\n- Birdscreen\n- 18\" galvanized roof curb\n- NEMA-rated disconnect\n- Aluminum mesh weatherhood\n- MERV 8 filters") ??
                    expect("ICD-45-MAN", "Model ICD-45 insulated control damper with thermally broken frame and blades\n- No actuator (manual)") ??
                    expect("ATE", "Model ATE curb extension providing added height and sound attenuation") ??
                    expect("BDF", "Model BDF centrifugal inline belt drive exhaust fans with UL-705, disconnect, vibration isolators and gravity backdraft damper.") ??
                    (Facts.All.Any(delegate(Facts.Code c) {
                        // No stored bullet item may still start with "-" or contain " / - ", the
                        // marks left over from the imported text.
                        return c.Parts.Items.Any(delegate(string i) { return i.StartsWith("-", StringComparison.Ordinal) || i.Contains(" / - "); });
                    }) ? "a bullet still carries import marks" : null) ??
                    (Facts.Get("CUBE").Parts.Items.Any(delegate (string i) { return i.StartsWith("Belt-drive construction", StringComparison.Ordinal); }) ? "a bullet repeats the heading" : null);
            });
            test("FACTS search: words in any order, other spellings, typos, categories", delegate {
                // This overload takes a limit of eight and a predicate filter in place of a
                // category name.
                Func<string, Func<Facts.Code, bool>, string[], string> q = delegate(string text, Func<Facts.Code, bool> keep, string[] want) {
                    List<string> hits = new List<string>();
                    foreach (Facts.Code c in Facts.Search(text, 8, keep)) hits.Add(c.Id);
                    if (!Array.Exists(want, delegate(string w) { return hits.Take(8).Contains(w); })) return "'" + text + "' found " + string.Join(", ", hits);
                    return null;
                };
                // The first two queries use the same words in different order and must both find a
                // belt-drive inline fan.
                return q("inline belt drive fan", null, new[] { "BSQ", "BDF", "TCB" }) ??
                    q("drive belt inline", null, new[] { "BSQ", "BDF", "TCB" }) ??
                    q("vav hot water", null, new[] { "TH-HWC", "SDV-WC" }) ??
                    q("upblsat fan", null, new[] { "CUBE", "CUE", "CUBE-D" }) ??
                    q("louver miami dade mill", null, new[] { "AFJ-M-D", "EVH-D-MF", "ESS-D-MF", "DC-SED5.1 - MF" }) ??
                    q("fire smoke", delegate(Facts.Code c) { return c.Group == "Dampers"; }, new[] { "FSD-E", "FSD-ACT", "CFSD-ACT" }) ??
                    q("MSX-DX", null, new[] { "MSX-DX-EH", "MSX-DX-HW" }) ??
                    (Facts.Search("fan", 900, delegate(Facts.Code c) { return c.Group == "Louvers and vents"; }).Any(delegate(Facts.Code c) { return c.Group != "Louvers and vents"; }) ? "the category filter let another category through" : null);
            });
            test("FACTS note codes on the page and in the team workbook", delegate {
                // FactsCodes checks the page under the estimator role key and appends one finding
                // per problem.
                Func<string, List<string>> scan = delegate(string html) { List<string> f = new List<string>(); Checker.FactsCodes(html, "est", f); return f; };
                string card = "<tr><td><b>Inline exhaust fans</b></td><td>x</td><td><b>We supply:</b> Greenheck BSQ" +
                    "<div class=\"ln\"><div><b>What it is</b><span>Fan inside the duct</span></div>" +
                    "<div><b>FACTS code</b><span><kbd>BSQ</kbd> belt drive inline</span></div></div></td></tr>";
                // The clean page has one supplied group with a FACTS code line, one group not
                // supplied, and an Enter in FACTS table listing the same code.
                string page = "<section id=\"groups\"><table>" + card + "<tr><td><b>Fume hoods</b></td><td>x</td><td><b>We supply:</b> nothing, not on our line card</td></tr></table></section>" +
                    "<section id=\"facts\"><h2>Enter in FACTS</h2><table><tr><th>#</th><th>FACTS code</th><th>Qty</th></tr>" +
                    "<tr><td>1</td><td><kbd>BSQ</kbd></td><td>4</td></tr></table></section>";
                List<string> clean = scan(page);
                if (clean.Count > 0) return "a correct page failed: " + clean[0];
                // The code must appear in kbd markup in the FACTS table. Plain cell text does not
                // count as entered.
                if (scan(page.Replace("<td><kbd>BSQ</kbd></td><td>4</td>", "<td>BSQ</td><td>4</td>")).Count == 0) return "a code missing from Enter in FACTS passed";
                // The page is cut just before the FACTS section, so the whole entry table is
                // missing.
                if (scan(page.Substring(0, page.IndexOf("<section id=\"facts\">", StringComparison.Ordinal))).Count == 0) return "a page without Enter in FACTS passed";
                if (scan(page.Replace("<kbd>BSQ</kbd>", "<kbd>BSQ-X</kbd>")).Count == 0) return "a made-up FACTS code passed";
                if (scan(page.Replace("<b>FACTS code</b>", "<b>Code</b>")).Count == 0) return "a group we supply without a FACTS code passed";
                // The same check for the team workbook, and the saved FACTS lines read back.
                string why;
                // First throws if no list kind has the key "facts", and the helper turns that into
                // a failure.
                TeamLists.Kind kind = TeamLists.Kinds.First(delegate (TeamLists.Kind x) { return x.Key == "facts"; });
                // Rows are pipe-separated. As the checks below read them, the third field is the
                // code, the fourth the quantity and the sixth the check note.
                List<string[]> rows = TeamLists.Parse(kind, "Inline exhaust fans | EF-1 to EF-4 | BSQ | 4 | Belt drive inline, M-601 | Confirm drive\nInline exhaust fans | EF-1 to EF-4 | VFD | 4 | VFDs by us, M-601 | Confirm voltage", out why);
                if (rows == null || rows.Count != 2) return "good FACTS rows were refused: " + why;
                // A single unknown code makes Parse refuse the whole text and return null.
                if (TeamLists.Parse(kind, "Inline exhaust fans | EF-1 | BSQX | 1 | x | y", out why) != null) return "a made-up code went into the workbook";
                // The random suffix keeps the name from matching any job already saved.
                string job = "AI Search self test FACTS " + Guid.NewGuid().ToString("N").Substring(0, 6);
                // Save writes into the program's own job store, so every path below deletes the
                // file it made.
                FactsJobs.Save(job, "", rows);
                FactsJobs.Saved sv = FactsJobs.All().FirstOrDefault(delegate(FactsJobs.Saved x) { return x.Job == job; });
                if (sv == null || sv.Lines.Count != 2 || sv.Lines[0].Code != "BSQ" || sv.Lines[0].Qty != "4" || sv.Lines[1].Code != "VFD")
                {
                    if (sv != null) try { File.Delete(sv.Path); } catch { }
                    return "the job's FACTS lines were not saved in order";
                }
                // Ticking one must survive a save.
                FactsJobs.SetEntered(sv, sv.Lines[0], true);
                FactsJobs.Save(job, "", rows);            // saving once more edits the one the job already has
                FactsJobs.Saved again = FactsJobs.Load(sv.Path);
                try { File.Delete(sv.Path); } catch { }   // nothing a test made is left in a place the program reads
                if (again == null || !again.Lines[0].Entered || again.Lines[1].Entered) return "the entered tick was not kept";
                // The workbook goes to its own temp folder, which U.DeleteTree removes in the
                // finally block.
                string dir = Path.Combine(Path.GetTempPath(), "ais_facts_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                try {
                    string book = "AI Search self test book " + Guid.NewGuid().ToString("N").Substring(0, 6);
                    // Book writes a workbook with one "facts" list, and BookName gives the file
                    // name it used.
                    TeamLists.Book(dir, book, new Dictionary<string, List<string[]>> { { "facts", rows } });
                    // FromWorkbook returns a saved job that carries a Path, and that file is
                    // deleted straight after. The job name must come from the book name.
                    FactsJobs.Saved fromBook = FactsJobs.FromWorkbook(Path.Combine(dir, TeamLists.BookName(book)), out why);
                    if (fromBook == null) return "the team workbook could not be opened: " + why;
                    try { File.Delete(fromBook.Path); } catch { }
                    if (fromBook.Job != book || fromBook.Lines.Count != 2 || fromBook.Lines[1].Code != "VFD" || fromBook.Lines[1].Qty != "4" || fromBook.Lines[0].Check != "Confirm drive")
                        return "the team workbook was read wrong: " + fromBook.Job + " / " + string.Join(", ", fromBook.Lines.Select(delegate(FactsJobs.Line l) { return l.Code + " x" + l.Qty; }));
                } finally { try { U.DeleteTree(dir); } catch { } }
                return null;
            });
            test("Cue's nose: competitors in the documents", delegate {
                // The sample text follows the page-prefixed line form, a page marker then "| "
                // then the text, as Sniff reads from the folder.
                string dir = Path.Combine(Path.GetTempPath(), "ais_smell_" + Guid.NewGuid().ToString("N"));
                try {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "PDF1.txt"),
                        "p12| 2.01 MANUFACTURERS\np12| A. Basis of design: Loren Cook Company, model ACE-D.\np12| B. Other acceptable: Greenheck.\np40| Fire dampers by Ruskin or equal.", Encoding.UTF8);
                    // Two whiffs are expected in order. The first rival appears beside
                    // basis-of-design wording and must be marked Bod. The second is named once
                    // with "or equal" and must not be marked.
                    List<Smell.Whiff> w = Smell.Sniff(dir);
                    if (w.Count != 2) return "found " + w.Count + " competitors, expected 2 (Loren Cook, Ruskin)";
                    if (w[0].Who.Key != "cook" || !w[0].Bod) return "Loren Cook was not read as the basis of design";
                    if (w[1].Who.Key != "ruskin" || w[1].Bod) return "Ruskin (named once, no basis-of-design words) was read as the basis of design";
                    // A manufacturer named in the message must match none of the rival patterns.
                    if (Smell.Rivals.Any(delegate(Smell.Rival r) { return r.Find.IsMatch("Price Industries"); }))
                        return "Price is a CyreVan line in South Florida and must not be on the list";
                    return null;
                } finally { try { Directory.Delete(dir, true); } catch { } }
            });
            test("Estimator rows must name the product we supply", delegate {
                string prompt = Prompts.Get(Role.ByKey("est"));
                // page wraps a single approved group row whose third cell is the text under test.
                Func<string, string> page = delegate(string cell) {
                    return Kit.Assemble(prompt, "Self test", "<h1>Self test</h1><section id=\"groups\"><h2>Group by group</h2><div class=\"tw cards lean g3\"><table><thead><tr><th>Group</th><th>Status</th><th>Why</th></tr></thead><tbody><tr><td><b>Flex duct</b></td><td><span class=\"pill bid\">APPROVED</span></td><td>" + cell + "</td></tr></tbody></table></div></section>");
                };
                bool ok;
                // A row lacking "We supply" must draw a checker message containing that phrase,
                // and a row that has it must not.
                if (Checker.Run(page("Named in the spec."), "est", Prompts.ValidatorCode(prompt), "self test.html", out ok).IndexOf("We supply", StringComparison.Ordinal) < 0) return "a row without We supply passed";
                if (Checker.Run(page("<b>We supply:</b> Atco 036 R-6 insulated flex duct. Named in the spec."), "est", Prompts.ValidatorCode(prompt), "self test.html", out ok).IndexOf("We supply", StringComparison.Ordinal) >= 0) return "a row with We supply was flagged";
                return null;
            });
            test("Scrambled-font text is repaired", delegate {
                string section = "EBTRON GOLD SERIES AIRFLOW STATION 25 35 16";
                StringBuilder scrambled = new StringBuilder();
                // Each non-space character is shifted down 29 code points, so 'E' (69) becomes 40,
                // while spaces stay as they are. Fix must undo this on a line that ends in a
                // newline.
                foreach (char c in section) scrambled.Append(c == ' ' ? ' ' : (char)(c - 29));
                string repaired = FontShift.Fix(scrambled + "\n");
                if (!repaired.Contains(section)) return "got '" + repaired.Trim() + "'";
                return null;
            });
            // One check is added per office. The loop copies the office into a local that the
            // delegate captures.
            foreach (string office in LineCard.Offices) {
                string o = office;
                test("Line card: " + o, delegate {
                    if (!LineCard.Has(o)) return "missing";
                    // The first office is exempt from the 500-character minimum card length.
                    if (o != LineCard.Offices[0] && LineCard.CardLength(o) < 500) return "card text too short";
                    return null;
                });
            }
            test("Line card badge on the report", delegate {
                // Stamp must add a "Line card:" badge to the page HTML.
                if (!LineCard.Stamp("<h1>Job</h1>").Contains("Line card:")) return "badge missing";
                return null;
            });
            test("Report file names", delegate {
                // On failure the actual name becomes the message. The expected form is "job -
                // role.html".
                if (Mcp.ReportName("218121 - UF", Role.ByKey("est")) != "218121 - UF - Estimator.html") return Mcp.ReportName("218121 - UF", Role.ByKey("est"));
                return null;
            });
            test("Submittal folder name", delegate {
                // A submittal produces a folder name with no extension.
                if (Mcp.ReportName("218121 - UF", Role.Submittal) != "218121 - UF - Submittals") return Mcp.ReportName("218121 - UF", Role.Submittal);
                return null;
            });
            test("Spec section numbers", delegate {
                // SectionKey gives the section number as three spaced pairs and drops any decimal
                // suffix. For example "233423" becomes "23 34 23", and text with no number gives
                // "".
                if (SubmittalData.SectionKey("23 37 13.13 - Air Diffusers") != "23 37 13") return "23 37 13.13";
                if (SubmittalData.SectionKey("Section 233423 HVAC Power Ventilators") != "23 34 23") return "233423";
                if (SubmittalData.SectionKey("08 91 19") != "08 91 19") return "08 91 19";
                if (SubmittalData.SectionKey("Qty 12") != "") return "no number";
                // SectionNumber keeps the decimal suffix that SectionKey drops.
                if (SubmittalData.SectionNumber("238239.13 Cabinet Unit Heater") != "23 82 39.13") return "23 82 39.13";
                if (SubmittalData.SectionKey("238239.13 Cabinet Unit Heater") != "23 82 39") return "key of 23 82 39.13";
                if (SubmittalData.SectionTitle("23 37 13 - Diffusers, Registers and Grilles") != "Diffusers, Registers and Grilles") return "title";
                return null;
            });
            // One temp folder is shared by the next three checks and removed once all of them are
            // done.
            string tmp = Path.Combine(Path.GetTempPath(), "AISearch selftest " + Guid.NewGuid().ToString("N").Substring(0, 8));
            try {
                Directory.CreateDirectory(tmp);
                test("Table rules (60 rows open, folded tables, 12 columns)", delegate {
                    return Mcp.TestTables(tmp);
                });
                test("PDF engine reads text", delegate {
                    string p = Path.Combine(tmp, "sample.pdf");
                    File.WriteAllBytes(p, SamplePdf("AI Search self test 123"));
                    // The engine is initialised before a document is opened. Page index 0 is the
                    // first page, and null text is treated as empty.
                    Pdfium.Init();
                    using (Pdfium.Doc d = new Pdfium.Doc(p)) {
                        string err; string s = d.Text(0, out err) ?? "";
                        return s.Contains("AI Search self test 123") ? null : "read '" + s.Trim() + "'";
                    }
                });
                test("Submittal PDF builds (cover, transmittal, contents, deviation statement, compliance, divider, highlight, bookmarks, links)", delegate {
                    string p = Path.Combine(tmp, "cut sheet.pdf");
                    File.WriteAllBytes(p, SamplePdf("Model FVI-10 self test 277V"));
                    SubmittalData data = new SubmittalData();
                    data.Info["project"] = "Self Test Project"; data.Info["title"] = "Terminal Units";
                    data.Info["spec_sections"] = "23 36 00";
                    // Item 1 points at page 1 of the first input PDF. It gives two highlights: one
                    // whose text is on the page and one whose text is not.
                    data.Items[1] = new Dictionary<string, string> {
                        { "number", "1" }, { "tags", "FPB-1" }, { "description", "Fan-powered terminal unit" },
                        { "manufacturer", "Greenheck" }, { "model", "FVI-10" }, { "quantity", "1" },
                        { "pages", "PDF 1 p1" }, { "highlights", "PDF 1 p1 | FVI-10\nPDF 1 p1 | not on the page" } };
                    // One compliance row: item number, spec reference, requirement, what was found
                    // and where, verdict, and a blank last column.
                    data.Rows.Add(new string[] { "1", "23 36 00 2.01.A", "277 V motor", "277V (PDF 1 p1)", "Complies", "" });
                    SubmittalPdf.Result r = SubmittalPdf.Build(data, new List<string> { p }, Path.Combine(tmp, "out.pdf"));
                    if (r.Problems.Count > 0) return string.Join(" ", r.Problems);
                    // Seven pages are expected: the one-page cut sheet plus the parts named in the
                    // check title, with the deviation statement fourth as checked below.
                    if (r.Pages != 7) return r.Pages + " pages, expected 7";
                    // The text that exists must be highlighted once, and the text that does not
                    // must be reported as missed.
                    if (r.Highlights != 1 || r.Missed.Count != 1) return "highlight found " + r.Highlights + ", missed " + r.Missed.Count + " (expected 1 and 1)";
                    // The saved bytes are decoded to a string only so the raw PDF keywords for
                    // bookmarks and link annotations can be searched.
                    string saved = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Path.Combine(tmp, "out.pdf")));
                    if (saved.IndexOf("/Outlines", StringComparison.Ordinal) < 0) return "bookmarks missing";
                    if (saved.IndexOf("/Subtype /Link", StringComparison.Ordinal) < 0) return "contents links missing";
                    // The file is reopened with the engine to confirm the saved bytes parse and
                    // hold seven pages.
                    using (Pdfium.Doc d = new Pdfium.Doc(Path.Combine(tmp, "out.pdf"))) if (d.Pages != 7) return "the saved file does not open with 7 pages";
                    using (Pdfium.Doc d = new Pdfium.Doc(Path.Combine(tmp, "out.pdf"))) {
                        string err;
                        // Index 3 is the fourth page, zero-based.
                        if (d.Text(3, out err).IndexOf("Specification Deviation Statement", StringComparison.Ordinal) < 0) return "page 4 is not the deviation statement";
                    }
                    return null;
                });
            } finally { try { U.DeleteTree(tmp); } catch { } }
            // The sample reports: four finished review pages, each passing the
            // report check for its review, and the sample job's FACTS lines.
            test("Demo sample reports", delegate {
                // Each sample pairs a file name with its bytes.
                List<KeyValuePair<string, byte[]>> reports = Demo.Reports();
                if (reports.Count != 4) return reports.Count + " sample reports in the program, expected 4";
                foreach (KeyValuePair<string, byte[]> r in reports) {
                    // Under 10000 bytes, or with no "<html" anywhere, a sample counts as damaged.
                    if (r.Value.Length < 10000 || Encoding.UTF8.GetString(r.Value).IndexOf("<html", StringComparison.OrdinalIgnoreCase) < 0) return r.Key + " looks damaged";
                }
                foreach (KeyValuePair<string, byte[]> r in reports) {
                    // Every sample must pass the report check for its review.
                    Role role = Role.All.FirstOrDefault(delegate (Role x) { return r.Key.EndsWith(" - " + x.Nice + ".html", StringComparison.Ordinal); });
                    if (role == null) return r.Key + " is not named for a review";
                    string prompt = Prompts.Get(role);
                    bool passedCheck;
                    string verdict = Checker.Run(Encoding.UTF8.GetString(r.Value), role.Key, Prompts.ValidatorCode(prompt), r.Key, out passedCheck);
                    if (!passedCheck) {
                        // Only the first FAIL line of the verdict goes into the message. The whole
                        // verdict is used when there is no such line.
                        string firstFail = Array.Find(verdict.Split('\n'), delegate (string l) { return l.StartsWith("FAIL", StringComparison.Ordinal); });
                        return r.Key + " no longer passes the report check: " + (firstFail ?? verdict.Trim());
                    }
                }
                List<string[]> facts = Demo.FactsLines();
                // There must be at least ten lines, and the third field of every line must be a
                // code found by Facts.Get.
                if (facts.Count < 10 || Array.Exists(facts.ToArray(), delegate(string[] l) { return Facts.Get(l[2]) == null; })) return "the sample job's FACTS lines are missing or name a code that is not in the FACTS list";
                return null;
            });
            test("Optional overrides.json", delegate {
                if (!File.Exists(Overrides.PathOf)) return null;           // optional, absent is normal
                // A null from Get on an existing file fails the check. The program then falls back
                // to its built-in settings.
                return Overrides.Get() == null ? "the file exists but could not be read (the built-in settings are used)" : null;
            });
            sb.AppendLine();
            sb.AppendLine(fails == 0 ? "All checks passed." : fails + " check(s) failed.");
            report = sb.ToString();
            // A failed write is ignored, so the report is still returned and the result still
            // reflects only the checks.
            try { U.WriteUtf8(Path.Combine(U.AppData, "selftest.txt"), report); } catch { }
            return fails == 0;
        }

        // A one-page PDF with text in 12 point Helvetica, for the engine check
        private static byte[] SamplePdf(string line) {
            // The content stream begins text, selects font F1 at 12 point, moves to (20, 50),
            // shows the line and ends text.
            string content = "BT /F1 12 Tf 20 50 Td (" + line + ") Tj ET";
            // The objects are numbered 1 to 5 by position: catalog, page tree, page, font and
            // content. The page refers to the font as 4 and its contents as 5.
            string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 100] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream" };
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++) {
                // The offset is taken before each object is written. With ASCII text the character
                // count equals the byte offset the cross-reference table needs.
                offsets.Add(sb.Length);
                sb.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = sb.Length;
            // The table starts with the free entry for object 0, then one in-use entry per object.
            // Offsets are padded to ten digits so each entry keeps a fixed width.
            sb.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
            // Size counts the free entry too, making six here. Root names the catalog, and
            // startxref gives the table's byte offset.
            sb.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
