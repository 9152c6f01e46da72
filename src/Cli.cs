/*
 * Finds the AI command-line tools on the process PATH, runs them either hidden with captured
 * output or in a visible console, and installs or reinstalls them through the Windows package
 * manager. Find reads only the current process PATH, so RefreshPath must run after an install
 * before Find can see the new tool. Probe uses Find and then RunQuiet to run the tool's status
 * command, and reads the exit code and output into the Provider. RunReinstall builds a
 * package-manager command line and hands it to RunVisible. RunQuiet builds on Psi and uses
 * KillTree when a command runs past its time limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace CyreVan.AISearch {
    // How the AI assistants are found, asked, and run.
    internal static class Cli {
        // Removes the install scripts that older versions left in the app folder.
        public static void CleanOldScripts() {
            // The outer try only logs a failure to list the folder. Each delete has its own empty
            // catch, so one locked script does not stop the rest from being removed.
            try {
                string dir = Path.Combine(U.AppData, "install");
                if (!Directory.Exists(dir)) return;
                foreach (string p in Directory.GetFiles(dir, "*.cmd")) {
                    try { File.Delete(p); } catch { }
                }
                // The folder is removed only when nothing at all is left in it, including files
                // that are not .cmd and any subfolders. A non-recursive Directory.Delete would
                // throw on a non-empty folder anyway.
                if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            } catch (Exception ex) { U.Note("old install scripts", ex); }
        }

        // A package that was just installed is not on the PATH this process
        // started with. This rebuilds it from the machine and user values plus
        // the usual install folders, so the next check finds it.
        public static void RefreshPath() {
            try {
                // Missing variables become empty strings so the joins below still work. Machine
                // entries come before user entries, and Find returns the first match, so a tool in
                // a machine folder wins over one in a user folder.
                string machine = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "";
                string user = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
                // CODEX_HOME overrides the Codex home folder. When it is unset or empty, the
                // folder is .codex under the user profile.
                if (string.IsNullOrEmpty(codexHome)) codexHome = Path.Combine(home, ".codex");
                string extra =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links") + ";" +
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps") + ";" +
                    Path.Combine(home, ".local", "bin") + ";" +
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm") + ";" +
                    Path.Combine(codexHome, "packages", "standalone", "current");
                // Only this process's environment changes. Child processes started after this call
                // inherit the new value. Blank machine or user values leave empty segments, and
                // Find skips those.
                Environment.SetEnvironmentVariable("Path", machine + ";" + user + ";" + extra);
            } catch (Exception ex) { U.Note("refresh PATH", ex); }
        }

        /// <summary>
        /// The extension loop is the outer loop, so an .exe anywhere on PATH beats a .cmd that sits
        /// in an earlier folder. Example: with Path "A;B", A\tool.cmd and B\tool.exe, the result is
        /// B\tool.exe. Returns null when no folder has the name with any of the three extensions.
        /// </summary>
        public static string Find(string name) {
            string path = Environment.GetEnvironmentVariable("Path") ?? "";
            foreach (string ext in new string[] { ".exe", ".cmd", ".bat" }) {
                foreach (string dir in path.Split(';')) {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try {
                        // Spaces and surrounding quotes are stripped from quoted PATH entries.
                        // Path.Combine throws on invalid characters, and the empty catch just
                        // skips that entry.
                        string f = Path.Combine(dir.Trim().Trim('"'), name + ext);
                        if (File.Exists(f)) return f;
                    } catch { }
                }
            }
            return null;
        }

        // .cmd and .bat need cmd.exe in front of them.
        public static ProcessStartInfo Psi(string exe, string args, string workDir) {
            ProcessStartInfo psi = new ProcessStartInfo();
            string ext = Path.GetExtension(exe).ToLowerInvariant();
            // /d skips cmd's AutoRun commands. /s with /c makes cmd strip only the outer pair of
            // quotes, so the quoted script path and any quotes inside args survive.
            if (ext == ".cmd" || ext == ".bat") {
                psi.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                psi.Arguments = "/d /s /c \"" + U.Q(exe) + " " + args + "\"";
            } else {
                psi.FileName = exe;
                psi.Arguments = args;
            }
            // A null workDir means the user profile folder. RunQuiet always passes null.
            psi.WorkingDirectory = workDir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // UseShellExecute must be false for RunQuiet to redirect the pipes. CreateNoWindow
            // keeps a console from flashing up.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            return psi;
        }

        // Reading both pipes before waiting, so a long answer cannot fill one
        // and hang.
        public static int RunQuiet(string exe, string args, int timeoutMs, out string output) {
            // The out value is set before anything can fail, so callers always get a string back.
            output = "";
            try {
                ProcessStartInfo psi = Psi(exe, args, null);
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Standard input is redirected and closed at once. A tool that waits for input
                // then sees end of input instead of blocking until the timeout.
                psi.RedirectStandardInput = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi)) {
                    p.StandardInput.Close();
                    var t1 = p.StandardOutput.ReadToEndAsync();
                    var t2 = p.StandardError.ReadToEndAsync();
                    // On timeout the whole process tree is killed (the cmd wrapper and the tool
                    // under it), and the method returns -2 with "timed out". Any exception returns
                    // -1 with its message. Callers can therefore see 0, the tool's own exit codes,
                    // -1 or -2.
                    if (!p.WaitForExit(timeoutMs)) { KillTree(p.Id); output = "timed out"; return -2; }
                    // Standard output comes first and standard error after it. The two are joined,
                    // not interleaved in the order they were written.
                    output = t1.Result + t2.Result;
                    return p.ExitCode;
                }
            } catch (Exception ex) { output = ex.Message; return -1; }
        }

        // Runs a command in a visible console window that closes itself after a pause.
        public static Process RunVisible(string commandLine, string title) {
            // The parts are joined with &, so the closing message and the 8-second countdown still
            // run when the command itself fails.
            string cmd = "title " + title + " & " + commandLine + " & echo. & echo You can close this window now. & timeout /t 8";
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"" + cmd + "\"");
            // CreateNoWindow is not set, so the console window shows.
            psi.UseShellExecute = false;
            Process p = new Process();
            p.StartInfo = psi;
            // EnableRaisingEvents lets the Exited event fire. MainForm.Watch relies on this to
            // recheck sign-in when the window closes.
            p.EnableRaisingEvents = true;
            p.Start();
            return p;
        }

        public static void KillTree(int pid) {
            try {
                // /T also ends child processes and /F forces them to end. The wait is capped at 10
                // seconds, and any failure is only logged.
                ProcessStartInfo k = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + pid + " /T /F");
                k.CreateNoWindow = true; k.UseShellExecute = false;
                using (Process t = Process.Start(k)) t.WaitForExit(10000);
            } catch (Exception ex) { U.Note("run quiet", ex); }
        }

        // For Claude the JSON status decides: loggedIn false or authMethod none
        // means signed out, and the email is shown as the detail. The others are
        // signed in on a zero exit code without "not logged in" in the output.
        public static void Probe(Provider pr) {
            // The Provider fields are reset first, so a tool that is not found leaves SignedIn
            // false and Detail empty.
            pr.Exe = Find(pr.Command);
            pr.SignedIn = false;
            pr.Detail = "";
            if (pr.Exe == null) return;
            string o;
            // Claude uses "auth status" and every other provider uses "login status", each with a
            // 30-second limit.
            int c = RunQuiet(pr.Exe, pr.Id == "claude" ? "auth status" : "login status", 30000, out o);
            o = o ?? "";
            if (pr.Id == "claude") {
                // The exit code gives the starting answer, and the JSON fields below can only turn
                // it off. Example: exit 0 with {"loggedIn":true,"authMethod":"none"} ends signed
                // out.
                pr.SignedIn = c == 0;
                try {
                    // When the output is not JSON, the exception is logged and SignedIn keeps the
                    // exit-code answer.
                    Dictionary<string, object> d = U.Json.Deserialize<Dictionary<string, object>>(o.Trim());
                    object v;
                    // Only a real JSON false counts here. A string "false" fails the bool type
                    // test and is ignored.
                    if (d != null && d.TryGetValue("loggedIn", out v) && v is bool && !(bool)v) pr.SignedIn = false;
                    if (d != null && d.TryGetValue("authMethod", out v) && Convert.ToString(v) == "none") pr.SignedIn = false;
                    if (d != null && d.TryGetValue("email", out v) && v != null) pr.Detail = v.ToString();
                } catch (Exception ex) { U.Note("read Claude sign-in status", ex); }
            } else {
                // The text check ignores case, so "Not Logged In" counts the same as "not logged
                // in".
                pr.SignedIn = c == 0 && !o.ToLowerInvariant().Contains("not logged in");
                // Detail is the first line of the trimmed output, set only when the tool is signed
                // in.
                if (pr.SignedIn) pr.Detail = o.Trim().Split('\n')[0].Trim();
            }
        }

        public static Process RunReinstall(Provider pr, bool again) {
            // Old install scripts are cleared before each install attempt.
            CleanOldScripts();
            string winget = Find("winget");
            // A null return tells the caller that no package manager or package id is available.
            // MainForm then offers the install page in the browser instead.
            if (winget == null || string.IsNullOrEmpty(pr.WingetId)) {
                return null;
            }
            string id = pr.WingetId;
            // A reinstall removes the old package before putting the new one in.
            string uninstall = again ? (U.Q(winget) + " uninstall --id " + id + " --exact --disable-interactivity & ") : "";
            // --exact stops a partial id from matching another package. The agreement flags and
            // --disable-interactivity keep the visible window from stopping to ask questions.
            string install = U.Q(winget) + " install --id " + id + " --exact --source winget --accept-package-agreements --accept-source-agreements --disable-interactivity";
            return RunVisible(uninstall + install, (again ? "Reinstall " : "Install ") + (pr.Id == "claude" ? "Claude Code" : "Codex"));
        }
    }
}
