/*
 * Defines the review roles the program offers, shared helpers for logging, JSON reading, string
 * cleanup and file handling, per-user settings saved as JSON, and optional overrides for launch
 * options. Settings, overrides and the problem log all live in a per-user local app data folder
 * that U.AppData creates on demand. Read and write failures go to problems.log through U.Note
 * instead of being thrown. Overrides are read once and cached, and each override list is checked
 * as a whole before it replaces a provider's built-in arguments or choices.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Globalization;
using System.Media;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CyreVan.AISearch
{
// The four reviews plus their twin, the Submittal Package.
internal class Role {
    public string Key, Label, Short, Desc, File;
    public Role(string key, string label, string shortName, string desc, string file) {
        Key = key; Label = label; Short = shortName; Desc = desc; File = file;
    }
    /// <summary>
    /// Turns Short into display text, so "BOD_Attack" becomes "BOD Attack" and "InProcess" becomes
    /// "In-Process".
    /// </summary>
    public string Nice { get { return Short.Replace("_", " ").Replace("InProcess", "In-Process"); } }
    /// <summary>
    /// Searches All first and then Submittal; an unknown or null key returns null.
    /// </summary>
    public static Role ByKey(string k) { foreach (Role c in All) if (c.Key == k) return c; return k == Submittal.Key ? Submittal : null; }
    public static readonly Role[] All = new Role[] {
        new Role("est", "Pre-Bid Review: Estimator", "Estimator", "Are we approved? Product groups, approval status and price drivers for bid day.", "AI_SEARCH_NEW_ESTIMATOR.txt"),
        new Role("eng", "Pre-Bid Review: Engineer", "Engineer", "Approvals, who to email with what attached, and readiness for the engineer.", "AI_SEARCH_NEW_ENGINEER.txt"),
        new Role("inp", "In-Process Review", "InProcess", "Awarded job: schedules, specs, selections, RFIs and quote qualifications.", "AI_SEARCH_NEW_INPROCESS.txt"),
        new Role("bod", "BOD Attack", "BOD_Attack", "Design-phase sets: where we can become the basis of design, with pitch and spec wording.", "AI_SEARCH_NEW_BODATTACK.txt") };
    /// <summary>
    /// Kept out of All, so loops over All list only the four reviews, while ByKey still finds this
    /// one by "sub".
    /// </summary>
    public static readonly Role Submittal = new Role("sub", "Submittal Package", "Submittal", "Cut sheets and the spec section in; a bookmarked submittal PDF out.", "AI_SEARCH_NEW_SUBMITTAL.txt");
}

internal static class U {
    // The program's version, shown in the usage log, PDF properties and the FACTS window.
    public const string Version = "1.37.0";
    /// <summary>
    /// Appends one timestamped line and swallows every exception, so logging can never break the
    /// caller.
    /// </summary>
    public static void Note(string where, Exception ex = null) {
        try {
            string f = Path.Combine(AppData, "problems.log");
            // Once the log passes 200000 bytes it is deleted and starts fresh with this line.
            if (File.Exists(f) && new FileInfo(f).Length > 200000) File.Delete(f);
            File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  v1.37.0  " + where + ": " + (ex == null ? "" : ex.GetType().Name + ": " + ex.Message) + Environment.NewLine, Encoding.UTF8);
        } catch { }
    }
    /// <summary>
    /// Creates the folder on every read, so callers can write into it at once.
    /// </summary>
    public static string AppData { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreVan", "AISearch"); Directory.CreateDirectory(d); return d; } }
    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so large JSON text is not rejected by the
    /// serializer's default limit.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Returns null for a null dictionary, a missing key or a null value; otherwise the value as
    /// invariant-culture text.
    /// </summary>
    public static string Str(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
    /// <summary>
    /// Falls back to def unless the value's text parses as an integer, so "12" gives 12 while
    /// "12.5" or "abc" gives def.
    /// </summary>
    public static int Int(Dictionary<string, object> d, string k, int def) { object v; int n; return (d != null && d.TryGetValue(k, out v) && v != null && int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) ? n : def; }
    public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
    /// <summary>
    /// Line breaks become spaces before trimming; a null gives "", and a cut result is n characters
    /// plus "...".
    /// </summary>
    public static string Clip(string s, int n) { if (s == null) return ""; s = s.Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length <= n ? s : s.Substring(0, n) + "..."; }
    /// <summary>
    /// Wraps the text in double quotes and escapes inner quotes with a backslash; null gives a pair
    /// of empty quotes.
    /// </summary>
    public static string Q(string s) { return s == null ? "\"\"" : "\"" + s.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// Keeps letters, digits, space, '-', '_' and '.', replaces the rest with '_', trims outer
    /// spaces and dots, and caps at 60 characters; "A/B: x." becomes "A_B_ x".
    /// </summary>
    public static string SafeName(string s) {
        StringBuilder b = new StringBuilder();
        string t = (s ?? "").Trim();
        for (int i = 0; i < t.Length; i++) { char ch = t[i]; b.Append(char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' || ch == '.' ? ch : '_'); }
        string r = b.ToString().Trim(' ', '.');
        return r.Length > 60 ? r.Substring(0, 60).Trim() : r;
    }
    // True delete: a stray acl or virus scanner lock fails the first attempt, so read only flags come off first.
    public static bool DeleteTree(string dir) {
        if (!Directory.Exists(dir)) return true;
        // Up to four tries, pausing 700 ms after each failure so a passing lock can clear.
        for (int attempt = 0; attempt < 4; attempt++) {
            try {
                foreach (string p in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) { try { File.SetAttributes(p, FileAttributes.Normal); } catch { } }
                // Setting only Directory drops read-only and hidden flags on subfolders.
                foreach (string p in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)) { try { new DirectoryInfo(p).Attributes = FileAttributes.Directory; } catch { } }
                Directory.Delete(dir, true);
                return true;
            } catch { Thread.Sleep(700); }
        }
        // After four failures, the result still reports success if the folder has meanwhile gone.
        return !Directory.Exists(dir);
    }
    /// <summary>
    /// Creates the parent folder first and writes UTF-8 without a byte order mark.
    /// </summary>
    public static void WriteUtf8(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); }
}

internal class UserSettings {
    /// <summary>
    /// Public fields let JavaScriptSerializer round-trip them; any field missing from the file
    /// keeps these defaults.
    /// </summary>
    public string lastAi = "", lastTools = "", lastFolder = "", claudeModel = "sonnet", codexEffort = "medium", mode = "review", preparedBy = "";
    public bool keepWorkFiles, dataNoticeAccepted, showLog, cueOff, cueQuiet;
    static string PathOf() { return Path.Combine(U.AppData, "settings.json"); }
    public static UserSettings Load() {
        // A missing file, a null result or a parse error, which is logged, all yield default
        // settings.
        try { if (File.Exists(PathOf())) { UserSettings s = U.Json.Deserialize<UserSettings>(File.ReadAllText(PathOf())); if (s != null) return s; } } catch (Exception ex) { U.Note("settings load", ex); }
        return new UserSettings();
    }
    public void Save() { try { U.WriteUtf8(PathOf(), U.Json.Serialize(this)); } catch (Exception ex) { U.Note("settings save", ex); } }
}

// Optional edits in overrides.json in the app data folder. Absent, or any entry that fails the checks,
// and the running program uses its built-in settings.
internal static class Overrides {
    public class Data {
        public string[] claudeArgs, codexArgs;
        public string[][] claudeModels, codexEfforts;
    }
    public static string PathOf { get { return Path.Combine(U.AppData, "overrides.json"); } }
    /// <summary>
    /// read is set before parsing, so a bad or absent file is not retried and later edits are not
    /// seen until restart.
    /// </summary>
    static Data data; static bool read;
    public static Data Get() {
        if (read) return data;
        read = true;
        try { if (File.Exists(PathOf)) data = U.Json.Deserialize<Data>(File.ReadAllText(PathOf, Encoding.UTF8)); }
        catch (Exception ex) { U.Note("read overrides.json (using built-in settings)", ex); data = null; }
        return data;
    }
    // A bad entry, or one with the required brace token missing, is ignored as a whole rather
    // than half used.
    static string[] Args(string[] builtIn, string[] over, string mustHave) {
        if (over == null || over.Length == 0) return builtIn;
        // Every argument must contain the token: ["-p {PROMPT}"] passes, but ["-p","{PROMPT}"] is
        // rejected because "-p" lacks it.
        foreach (string a in over) if (string.IsNullOrWhiteSpace(a) || a.IndexOf(mustHave, StringComparison.Ordinal) < 0) { U.Note("overrides.json launch options ignored", null); return builtIn; }
        return over;
    }
    public static Provider Apply(Provider p) {
        Data d = Get();
        if (d == null) return p;
        // Any provider whose Id is not "claude" is treated as the codex one and needs {MCPCODEX}.
        if (p.Id == "claude") p.Args = Args(p.Args, d.claudeArgs, "{PROMPT}");
        else p.Args = Args(p.Args, d.codexArgs, "{MCPCODEX}");
        return p;
    }
    public static string[][] Choices(string[][] builtIn, bool claude) {
        Data d = Get();
        string[][] over = d == null ? null : (claude ? d.claudeModels : d.codexEfforts);
        if (over == null || over.Length == 0) return builtIn;
        // Every pair must hold exactly two non-blank strings; a single bad pair discards the whole
        // override list.
        foreach (string[] c in over) if (c == null || c.Length != 2 || string.IsNullOrWhiteSpace(c[0]) || string.IsNullOrWhiteSpace(c[1])) { U.Note("overrides.json choices ignored", null); return builtIn; }
        return over;
    }
}
}
