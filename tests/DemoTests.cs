using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CyreVan.AISearch.Tests
{
    // The demo's saved output and the --selftest start.
    public class DemoTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "demotests-" + Guid.NewGuid().ToString("N"));

        public DemoTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        }
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void TheDemoSavesFourReportsTheWorkbookAndTheFactsList()
        {
            string job = "218121 - Riverside Clinic (demo)", outDir = Path.Combine(dir, "out");
            var saved = Demo.WriteReports(outDir, job);
            // One sample report per review, named so that FinishDemo marks each row Ready.
            foreach (Role r in Role.All)
                Assert.Single(saved, p => p.EndsWith(" - " + r.Nice + ".html", StringComparison.Ordinal) && new FileInfo(p).Length >= 10000);
            Assert.Equal(4, saved.Count);
            // The workbook opens in FACTS Codes with the sample job's lines, and the list is saved.
            string why;
            var book = FactsJobs.FromWorkbook(Path.Combine(outDir, TeamLists.BookName(job)), out why);
            Assert.True(book != null, why);
            Assert.Equal(job, book.Job);
            Assert.True(book.Lines.Count >= 10);
            Assert.Contains(book.Lines, l => l.Code == "CUBE");
            Assert.Contains(FactsJobs.All(), s => s.Job == job);
        }

        [Fact]
        public void SelfTestRunsEveryCheckAndSaysWhichFailed()
        {
            string exe = typeof(SelfTest).Assembly.Location;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --selftest") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            string report;
            int code;
            using (Process p = Process.Start(psi)) { report = p.StandardOutput.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; }
            // Every check the self-test names (names built from a role or office begin with their
            // literal part) has a PASS or FAIL line; a FAIL carries its reason.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "SelfTest.cs"))) root = Path.GetDirectoryName(root);
            string src = File.ReadAllText(Path.Combine(root, "src", "SelfTest.cs"));
            var names = Regex.Matches(src, "test\\(\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.True(names.Count > 30);
            string[] lines = report.Split('\n');
            foreach (string n in names)
                Assert.True(lines.Any(l => Regex.IsMatch(l, "^(PASS  |FAIL  )" + Regex.Escape(n))), n + " is not in the report:\n" + report);
            Assert.All(lines.Where(l => l.StartsWith("FAIL  ")), l => Assert.Matches("^FAIL  .+: .+", l));
            // The hidden guides and FACTS catalogue are not in this copy, so some checks fail.
            Assert.Equal(report.Contains("All checks passed.") ? 0 : 1, code);
        }
    }
}
