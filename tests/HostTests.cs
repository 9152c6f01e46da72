/*
 * Each test gets a fresh temporary HOME with data and config folders beneath it, and a PATH read
 * back from a bash shell that sourced stubs/setup.sh; Dispose restores all four variables and
 * deletes the folder. Tests install an assistant through winget with Cli.RunQuiet, then call
 * Cli.Probe on a Provider and read its Exe, SignedIn and Detail. Ours scans /proc for processes
 * whose environment carries this test's HOME, which is how the timeout test checks that a killed
 * run leaves nothing behind. Cli.RefreshPath is called after PATH is set and again after a
 * reinstall, before probing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyreVan.AISearch.Tests
{
    // The host programs' jobs, run through Cli and Usage as the window runs them, with the stand-ins
    // from stubs/ put in place by stubs/setup.sh for a HOME of each test's own. Mono reads HOME once
    // per process, so LocalApplicationData (winget, the installed assistants, the app's data) follows
    // XDG_DATA_HOME, which is set beside it.
    public class HostTests : IDisposable
    {
        static readonly string[] Vars = { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "PATH" };
        /// <summary>
        /// These are the four variables the constructor overwrites. A field initializer runs before
        /// the constructor body, so saved holds the values from before this test, null included,
        /// and Dispose puts them back.
        /// </summary>
        readonly Dictionary<string, string> saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        /// <summary>
        /// A new GUID for each instance gives every test its own HOME, so a sign-in left by one
        /// test is not seen by the next.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "aisearch-host-" + Guid.NewGuid().ToString("N"));
        readonly Provider claude = Provider.Claude(), codex = Provider.Codex();

        public HostTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "setup.sh"))) dir = Path.GetDirectoryName(dir);
            // The script path arrives as $0 and is sourced, so its PATH edits stay in that shell.
            // printf %s then prints PATH with no trailing newline, so ReadToEnd returns exactly
            // the value.
            var psi = new ProcessStartInfo("bash", "-c '. \"$0\" && printf %s \"$PATH\"' " + U.Q(Path.Combine(dir, "stubs", "setup.sh")))
                { UseShellExecute = false, RedirectStandardOutput = true };
            // Output is read to the end before WaitForExit, the usual order that keeps a full pipe
            // from stalling the child.
            using (Process p = Process.Start(psi)) { Environment.SetEnvironmentVariable("PATH", p.StandardOutput.ReadToEnd()); p.WaitForExit(); }
            Cli.RefreshPath();
        }

        public void Dispose()
        {
            foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            try { Directory.Delete(home, true); } catch { }
        }

        /// <summary>
        /// Claude signs in with auth login and any other provider with login; logout follows the
        /// same split in the sign-out test.
        /// </summary>
        static string LoginArgs(Provider pr) { return pr.Id == "claude" ? "auth login" : "login"; }

        void Install(Provider pr)
        {
            string o;
            // Install must exit 0 within 30 seconds; the probe that follows is what fills pr.Exe.
            Assert.Equal(0, Cli.RunQuiet(Cli.Find("winget"), "install --id " + pr.WingetId, 30000, out o));
            Cli.Probe(pr);
        }

        // Processes started for this test carry its HOME in their environment.
        List<int> Ours()
        {
            // /proc/<pid>/environ holds NUL-separated entries. Ending the mark with NUL and
            // prefixing the read text with NUL means only a whole entry matches: for HOME=/tmp/a,
            // an entry HOME=/tmp/ab or XHOME=/tmp/a does not.
            string mark = "HOME=" + home + "\0";
            var found = new List<int>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                // Processes that end or deny access during the scan throw and are skipped.
                try { if (("\0" + Encoding.UTF8.GetString(File.ReadAllBytes(d + "/environ"))).Contains("\0" + mark)) found.Add(pid); } catch { }
            }
            return found;
        }

        [Fact]
        public void ProbeTellsNotInstalledThenSignedOutThenSignedInWithDetail()
        {
            foreach (Provider pr in new[] { claude, codex })
            {
                Cli.Probe(pr);
                Assert.Null(pr.Exe);
                Install(pr);
                Assert.Equal(Path.Combine(home, ".local", "share", "Microsoft", "WinGet", "Links", pr.Command + ".exe"), pr.Exe);
                Assert.False(pr.SignedIn);
                Assert.Equal("", pr.Detail);
                string o;
                // The exit code is ignored here; the next probe shows whether the sign-in took.
                Cli.RunQuiet(pr.Exe, LoginArgs(pr), 30000, out o);
                Cli.Probe(pr);
                Assert.True(pr.SignedIn);
                Assert.Equal(pr.Id == "claude" ? "tester@example.com" : "Logged in using ChatGPT", pr.Detail);
            }
        }

        [Fact]
        public void ReinstallOpensCmdRunningWingetAndTheNextProbeFindsIt()
        {
            foreach (bool again in new[] { false, true })
            {
                Process p = Cli.RunReinstall(claude, again);
                Assert.Equal("cmd.exe", p.StartInfo.FileName);
                // The window hears the console close through Exited (MainForm.Watch).
                var closed = new ManualResetEventSlim();
                p.Exited += (s, e) => closed.Set();
                Assert.True(closed.Wait(30000));
                Cli.RefreshPath();
                Cli.Probe(claude);
                Assert.NotNull(claude.Exe);
            }
        }

        [Fact]
        public void SignInOpensAConsoleAndSignOutRunsQuietly()
        {
            foreach (Provider pr in new[] { claude, codex })
            {
                Install(pr);
                Process p = Cli.RunVisible(U.Q(pr.Exe) + " " + LoginArgs(pr), "Sign in to " + pr.Label);
                Assert.True(p.WaitForExit(30000));
                Cli.Probe(pr);
                Assert.True(pr.SignedIn);
                string o;
                Assert.Equal(0, Cli.RunQuiet(pr.Exe, pr.Id == "claude" ? "auth logout" : "logout", 30000, out o));
                Cli.Probe(pr);
                Assert.False(pr.SignedIn);
            }
        }

        [Fact]
        public async Task AProbeThatNeverAnswersIsKilledWithItsTree()
        {
            Install(claude);
            Directory.CreateDirectory(Path.Combine(home, ".local", "share", "stubs"));
            File.WriteAllText(Path.Combine(home, ".local", "share", "stubs", "no-answer"), "");
            // Runs on a pool thread so the test can watch /proc while RunQuiet waits out its 3000
            // ms limit.
            var run = Task.Run(() => { string o; int c = Cli.RunQuiet(claude.Exe, "auth status", 3000, out o); return c + " " + o; });
            // The stand-in and the wait it started are both running before the time is up.
            Assert.True(SpinWait.SpinUntil(() => Ours().Count >= 2, 2500));
            Assert.Equal("-2 timed out", await run);
            // Within 5 seconds no process carrying this HOME may remain; the message lists any
            // that do.
            Assert.True(SpinWait.SpinUntil(() => Ours().Count == 0, 5000), "left running: " + string.Join(", ", Ours()));
        }

        [Fact]
        public void UsageCountsActiveTimeWhileTheProgramIsInFront()
        {
            // An unknown user sends nothing, so no test posts to the usage log.
            Who.Load();
            string team = Who.Team;
            Who.Team = "";
            // Reads the active count by building a usage body from an empty event list and taking
            // s.active from it.
            Func<int> active = () => Convert.ToInt32(((Dictionary<string, object>)U.Json.Deserialize<Dictionary<string, object>>(
                Usage.Body(new List<Dictionary<string, object>>()))["s"])["active"]);
            // Usage.Stop runs and the saved team is restored even when the assertion fails.
            try
            {
                Usage.Start("AI Search (test)");
                int before = active();
                Thread.Sleep(6000);
                // Six seconds asleep must add at least five, which leaves a second of slack for
                // timing.
                Assert.True(active() >= before + 5);
            }
            finally { Usage.Stop(); Who.Team = team; }
        }
    }
}
