using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CyreVan.AISearch.Tests
{
    // AI Search runs, through Job as MainForm.StartRun builds it: a folder of PDFs drawn by the
    // program's own PdfEdit, read by DocIndex, up to the review guide this project does not carry.
    public class JobTests : IDisposable
    {
        const string NoGuide = "Review guide missing from the program";
        readonly string dir = Path.Combine(Path.GetTempPath(), "jobtests-" + Guid.NewGuid().ToString("N"));
        readonly string data;   // the data folder before, put back after
        readonly List<string> log = new List<string>();
        readonly Dictionary<string, KeyValuePair<string, RunState>> rows = new Dictionary<string, KeyValuePair<string, RunState>>();
        static readonly Role Est = Role.ByKey("est"), Eng = Role.ByKey("eng"), Bod = Role.ByKey("bod");

        public JobTests()
        {
            // The jobs, run logs and Recent jobs live under the app's data folder (no who.json
            // there, so Usage stays quiet); LocalApplicationData follows XDG_DATA_HOME.
            // PdfTests points it at its own folder on first use, so that runs first.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PdfTests).TypeHandle);
            data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        }
        public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); try { Directory.Delete(dir, true); } catch { } }

        // As StartRun: a new job's work folder under AppData/jobs and its own Out folder.
        Job NewJob(string name, params string[] inputs)
        {
            var job = new Job { Ai = Provider.Claude(), Name = name, Inputs = inputs };
            job.Out = Path.Combine(dir, "AI REVIEW", name + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
            job.Work = Path.Combine(U.AppData, "jobs", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            return Wire(job);
        }
        Job Wire(Job job)
        {
            job.Log = (s, kind) => { lock (log) log.Add(s); };
            job.Row = (r, status, state) => { lock (rows) rows[r.Key] = new KeyValuePair<string, RunState>(status, state); };
            return job;
        }

        // Plans with sheet numbers and a schedule, a spec section naming the basis of design, and
        // a page with almost no text, in one folder as the user adds it.
        string PlanSet()
        {
            string set = Path.Combine(dir, "Riverside Set");
            Directory.CreateDirectory(set);
            PdfTests.Make(Path.Combine(set, "M-601 plans.pdf"), 2592, 1728,
                new[] { "AIR HANDLING UNIT SCHEDULE", "AHU-1 LOBBY 4000 CFM", "AHU-2 OFFICES 6000 CFM", "AHU-3 GYM 8000 CFM", "AHU-4 KITCHEN 3500 CFM", "!M-601" },
                new[] { "MECHANICAL FLOOR PLAN LEVEL 1", "!M-101" });
            PdfTests.Make(Path.Combine(set, "23 34 23 spec.pdf"), 612, 792,
                new[] { "SECTION 23 34 23", "HVAC POWER VENTILATORS", "2.1 MANUFACTURERS", "A. Basis of design: Loren Cook, model 120C15DH." });
            PdfTests.Make(Path.Combine(set, "scan.pdf"), 612, 792, new[] { "p. 1" });
            return set;
        }

        void EndsWith(Role r, string status, RunState state)
        {
            Assert.True(rows.ContainsKey(r.Key), r.Key + " has no row");
            Assert.Equal(state, rows[r.Key].Value);
            Assert.StartsWith(status, rows[r.Key].Key);
        }

        [Fact]
        public void RunCopiesAndReadsTheDocumentsThenEachReviewStopsAtTheMissingGuide()
        {
            Job job = NewJob("Riverside Clinic", PlanSet());
            job.RunRoles(new List<Role> { Eng, Est });

            // Copied once, folders keeping their tree; every PDF read into text/PDF<n>.txt.
            string inputs = Path.Combine(job.Work, "inputs", "Riverside Set"), text = Path.Combine(job.Work, "text");
            Assert.Equal(3, Directory.GetFiles(inputs).Length);
            Assert.Contains("Copied 3 document(s) to a local working folder.", log);
            for (int i = 1; i <= 3; i++)
            {
                Assert.Contains(log, s => s.StartsWith("Reading PDF " + i + " of 3: Riverside Set"));
                Assert.True(File.Exists(Path.Combine(text, "PDF" + i + ".txt")), "PDF" + i + ".txt");
            }
            string inv = File.ReadAllText(Path.Combine(text, "inventory.txt"));
            Assert.Contains("sheets: p1 M-601, p2 M-101", inv);
            Assert.Contains("PDF 3 | Riverside Set" + Path.DirectorySeparatorChar + "scan.pdf | 1 pages", inv);
            Assert.Contains("little or no text", inv);
            Assert.False(job.Preparing);

            // The lead (Estimator, first in the program's order) stops at the guide; the other
            // then runs on its own and stops there too. Nothing is saved.
            EndsWith(Est, NoGuide, RunState.Failed);
            EndsWith(Eng, NoGuide, RunState.Failed);
            Assert.Contains("No fact sheet was saved; the other searches read the documents themselves.", log);
            Assert.Empty(job.Done);
            Assert.Empty(Directory.GetFileSystemEntries(job.Out));
            Assert.StartsWith("eng\n", File.ReadAllText(Path.Combine(job.Work, "subreq_owner.txt")));   // forms are the Engineer's

            // job.json remembers the job, and the run log shows each step.
            var meta = Job.ReadMeta(job.Work);
            Assert.Equal("Riverside Clinic", meta.Name);
            Assert.Equal(job.Inputs, meta.Inputs);
            Assert.StartsWith(dir, job.RunLogPath);
            string runLog = File.ReadAllText(job.RunLogPath);
            Assert.Contains("Reading PDF 2 of 3", runLog);
            Assert.Contains("(state) est Working -> Failed", runLog);
            Assert.Contains("(state) eng Working -> Failed", runLog);

            // The smell test, as the run page sniffs the job's text: the spec names Loren Cook
            // as the basis of design.
            var w = Smell.Sniff(text);
            Assert.Equal("cook", w.Single().Who.Key);
            Assert.True(w[0].Bod);
        }

        [Fact]
        public void BodAttackOnConstructionDocumentsAsksFirstAndSkippingMarksItSkipped()
        {
            string ifc = Path.Combine(dir, "ifc");
            Directory.CreateDirectory(ifc);
            var page = new[] { "ISSUED FOR CONSTRUCTION", "MECHANICAL PLAN" };
            PdfTests.Make(Path.Combine(ifc, "mech.pdf"), 612, 792, page, page, page);
            var asked = new List<string>();
            Job job = NewJob("Harbor School", ifc);
            job.Confirm = (t, q) => { asked.Add(t); return false; };
            job.RunRoles(new List<Role> { Est, Bod });

            Assert.Equal(new[] { "BOD Attack this late?" }, asked);
            EndsWith(Bod, "Skipped: construction documents", RunState.Skipped);
            EndsWith(Est, NoGuide, RunState.Failed);
            Assert.Contains("BOD Attack skipped: construction documents.", log);

            // A design-stage marking anywhere means it is not late: nothing is asked and BOD runs.
            string dd = Path.Combine(dir, "dd");
            Directory.CreateDirectory(dd);
            PdfTests.Make(Path.Combine(dd, "mech.pdf"), 612, 792, page, page, page, new[] { "DESIGN DEVELOPMENT" });
            asked.Clear(); rows.Clear();
            job = NewJob("Harbor School DD", dd);
            job.Confirm = (t, q) => { asked.Add(t); return false; };
            job.RunRoles(new List<Role> { Bod });
            Assert.Empty(asked);
            EndsWith(Bod, NoGuide, RunState.Failed);
        }

        [Fact]
        public void CancelWhileReadingEndsEveryRowCancelled()
        {
            Job job = NewJob("Riverside Clinic", PlanSet());
            // The user presses Cancel as the first PDF is read.
            job.Log = (s, kind) => { lock (log) log.Add(s); if (s.StartsWith("Reading PDF")) job.CancelAll(); };
            job.RunRoles(new List<Role> { Est, Eng });

            EndsWith(Est, "Cancelled", RunState.Cancelled);
            EndsWith(Eng, "Cancelled", RunState.Cancelled);
            Assert.True(job.Cancelled);
            Assert.False(job.Preparing);
            Assert.DoesNotContain(log, s => s.StartsWith("Reading PDF 2"));
            Assert.False(File.Exists(Path.Combine(job.Work, "text", "inventory.txt")));
            Assert.Contains("(state) est Idle -> Cancelled", File.ReadAllText(job.RunLogPath));
        }

        [Fact]
        public void RecentJobReopensPreparedAndAnAddedDocumentIsTheOnlyOneCopiedAndRead()
        {
            Job first = NewJob("Riverside Clinic", PlanSet());
            first.RunRoles(new List<Role> { Est });

            // Recent jobs lists it; Restore brings it back with the documents already read.
            var recent = Job.Recent().Single();
            Assert.Equal("Riverside Clinic", recent.Value.Name);
            Assert.Equal("claude", recent.Value.Ai);
            Job job = Wire(Job.Restore(recent.Key, Provider.Claude()));
            Assert.Equal(first.Out, job.Out);
            Assert.Equal(first.Inputs, job.Inputs);
            log.Clear();
            job.RunRoles(new List<Role> { Eng });
            Assert.Contains("Using the documents already read for this job.", log);
            Assert.DoesNotContain(log, s => s.StartsWith("Copied") || s.StartsWith("Reading PDF"));
            EndsWith(Eng, NoGuide, RunState.Failed);

            // An addendum: copied alone into zz_added_1, all PDFs read again, the new one named.
            string add = PdfTests.Make(Path.Combine(dir, "Addendum 1.pdf"), 612, 792, new[] { "ADDENDUM 1", "Revise AHU-2 to 6500 CFM." });
            log.Clear();
            job.AddDocuments(new[] { add });
            job.RunRoles(new List<Role> { Eng });
            string inputs = Path.Combine(job.Work, "inputs");
            Assert.Contains("Copied 1 document(s) to a local working folder.", log);
            Assert.Single(log, s => s.StartsWith("Copied"));
            Assert.Equal(4, Directory.GetFiles(inputs, "*", SearchOption.AllDirectories).Length);
            Assert.True(File.Exists(Path.Combine(inputs, "zz_added_1", "Addendum 1.pdf")));
            Assert.Contains(log, s => s.StartsWith("Reading PDF 4 of 4: zz_added_1"));
            Assert.Contains("p1| ADDENDUM 1", File.ReadAllText(Path.Combine(job.Work, "text", "PDF4.txt")));
            Assert.Contains(log, s => s.StartsWith("Added to this job: PDF 4 (Addendum 1.pdf)."));
            var meta = Job.ReadMeta(job.Work);
            Assert.Equal(1, meta.Added);
            Assert.Equal(add, meta.Inputs.Last());
        }

        [Fact]
        public void SmellFindsACompetitorNamedAsBasisOfDesignAndOnlyCountsOneThatIsNot()
        {
            string text = Path.Combine(dir, "text");
            Directory.CreateDirectory(text);
            // The basis-of-design words may sit on the line before the name.
            File.WriteAllText(Path.Combine(text, "PDF1.txt"), "p4| 2.1 MANUFACTURERS\np4| A. Basis of design:\np4| 1. Ruskin\np5| unrelated line\n");
            File.WriteAllText(Path.Combine(text, "PDF2.txt"), "p1| Diffusers by Titus, Krueger or equal.\np2| Titus TMS.\np9| Schedule notes\np9| Ruskin CD60\n");
            File.WriteAllText(Path.Combine(text, "notes.txt"), "Basis of design: Loren Cook");
            var w = Smell.Sniff(text);
            Assert.Equal(new[] { "ruskin", "titus", "krueger" }, w.Select(x => x.Who.Key));
            Assert.Equal(new[] { true, false, false }, w.Select(x => x.Bod));
            Assert.Equal(new[] { 2, 2, 1 }, w.Select(x => x.Count));

            // Specs naming no competitor, and a job not read yet, give nothing.
            Directory.Delete(text, true); Directory.CreateDirectory(text);
            File.WriteAllText(Path.Combine(text, "PDF1.txt"), "p1| Basis of design: Greenheck model G-120.\n");
            Assert.Empty(Smell.Sniff(text));
            Assert.Empty(Smell.Sniff(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void ReviewStatesMoveOneWay()
        {
            Job job = NewJob("States");
            Func<RunState, bool> to = s => job.Move(Est, s, s.ToString());
            Assert.False(to(RunState.Finishing));      // Finishing only from Working
            Assert.True(to(RunState.Working));
            Assert.False(to(RunState.Working));        // the same state again is refused
            Assert.False(to(RunState.Idle));           // never back to Idle
            Assert.True(job.Move(Est, RunState.Finishing, null));
            Assert.Equal(RunState.Working, rows["est"].Value);   // Finishing updates no row
            Assert.True(to(RunState.Saved));
            foreach (RunState s in new[] { RunState.Failed, RunState.Cancelled, RunState.Working, RunState.Idle })
                Assert.False(to(s));                   // nothing leaves an ended state
            Assert.Equal(RunState.Saved, job.ProgOf(Est).State);
            Assert.Equal(1.0, job.ProgOf(Est).Value);

            // Any running state may end, even straight from Idle.
            Assert.True(job.Move(Eng, RunState.Skipped, "Skipped"));
            Assert.False(job.Move(Eng, RunState.Working, "Running..."));
            Assert.Equal(RunState.Skipped, rows["eng"].Value);
        }
    }
}
