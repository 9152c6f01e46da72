/*
 * Measures how long and how the app is used and posts it in batches as JSON to LogUrl. Start opens
 * a visit and a five second timer. On each tick, Beat adds active seconds while this process's
 * window is in front and input is recent, starts a new visit after a long gap, and hands Send to
 * the thread pool. Track tallies each event and queues it; Take removes up to 50 events and Body
 * wraps them with the visit's totals. Bodies that can't be sent go to a pending file, which Resend
 * posts at the next Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CyreVan.AISearch {
    // A count of who is using the app, and for how long, sent to a web app.
    //   A visit is one sitting, a machine that wakes is a new visit, and only
    //   time in front while the mouse has moved in the last 60 seconds counts.
    static class Usage {
        public const string LogUrl = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";

        /// <summary>
        /// Timer period in seconds; each tick spent in front with recent input adds exactly this
        /// much to active.
        /// </summary>
        const int TickSec = 5;
        const int IdleSec = 60;
        /// <summary>
        /// sinceFlush grows by TickSec each tick, so a routine send is queued every 12 ticks.
        /// </summary>
        const int FlushSec = 60;
        /// <summary>
        /// Minutes away, or between ticks, after which the next tick in front starts a new visit.
        /// </summary>
        const int NewVisitMin = 30;

        static readonly object gate = new object();
        // Bounded: a network that never returns must not grow memory without limit.
        const int MaxPending = 500;
        static readonly List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
        static string app = "";
        static string sid = "";
        static double active;
        /// <summary>
        /// MinValue while the window is in front; otherwise the time it was first seen elsewhere.
        /// </summary>
        static DateTime awaySince = DateTime.MinValue;
        static int searches, copies, reports, other;
        static bool started;
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked, so at most one Send runs at a time.
        /// </summary>
        static int sending;
        static int sinceFlush;
        /// <summary>
        /// Until a post succeeds, every tick queues a Send.
        /// </summary>
        static bool firstSent;
        /// <summary>
        /// Limits error notes from Beat and Post to the first failure, so an offline machine writes
        /// one note.
        /// </summary>
        static bool noted;
        /// <summary>
        /// Set when the tallies or active change, so Take builds a body with fresh totals even when
        /// no events are queued.
        /// </summary>
        static bool dirty;
        static System.Threading.Timer beat;
        /// <summary>
        /// Time of the previous tick; a gap longer than NewVisitMin means the timer did not run, as
        /// while the machine sleeps.
        /// </summary>
        static DateTime lastBeat;

        static readonly int myPid = Process.GetCurrentProcess().Id;

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput li);
        [StructLayout(LayoutKind.Sequential)]
        struct LastInput { public uint cbSize, dwTime; }
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);

        public static bool Started { get { return started; } }
        public static string App { get { return app; } }

        /// <summary>
        /// Only the first call takes effect. Pending bodies from an earlier run are resent off the
        /// calling thread, and the first Beat comes one tick after Start.
        /// </summary>
        public static void Start(string appName) {
            lock (gate) {
                if (started) return;
                started = true;
                app = appName;
                NewVisit();
                lastBeat = DateTime.UtcNow;
            }
            Track("open", "v" + U.Version, "");
            ThreadPool.QueueUserWorkItem(delegate { Resend(); });
            beat = new System.Threading.Timer(delegate { Beat(); }, null, TickSec * 1000, TickSec * 1000);
        }

        public static void Stop() {
            if (!started) return;
            try { if (beat != null) beat.Dispose(); } catch { }
            Track("close", "", "");
            // At most six batches of 50 are posted on close with a short timeout; on the first
            // failure the failed body and everything still queued are written to disk, and so is
            // what the six batches leave.
            for (int tries = 0; tries < 6; tries++) {
                List<Dictionary<string, object>> batch;
                var body = Take(out batch);
                // Take returns null when nothing is new or the person is not known, which ends
                // Stop at once.
                if (body == null) return;
                if (!Post(body, 4000)) { Keep(body); break; }
            }
            lock (gate) { if (queue.Count > 0) Keep(Body(queue.ToList())); queue.Clear(); }
        }

        public static void Track(string what, string detail, string more) { Track(what, detail, more, 1); }

        public static void Track(string what, string detail, string more, int n) {
            try {
                lock (gate) {
                    if (!started) return;
                    // Picks the tally by lowercase prefix: "AI Search run" adds to searches, "Copy
                    // link" to copies, "open" and "close" to none, and anything else to other. n
                    // lets one call count several.
                    var w = (what ?? "").ToLowerInvariant();
                    if (w.StartsWith("search") || w.StartsWith("ai search")) searches += n;
                    else if (w.StartsWith("copy")) copies += n;
                    else if (w.StartsWith("report saved") || w.StartsWith("submittal saved")) reports += n;
                    else if (w != "open" && w != "close") other += n;
                    queue.Add(Ev(what, detail, more));
                    // Past MaxPending the oldest event is dropped, so the newest 500 remain.
                    if (queue.Count > MaxPending) queue.RemoveAt(0);
                    dirty = true;
                }
            } catch { }  // caught: normal condition/optional only
        }

        public static void PersonChanged(string oldName) {
            if (!started) return;
            // Posts queued events on the calling thread before the visit may reset. A team change
            // alone keeps the visit, because only a different name, ignoring case, starts a new
            // one.
            Send();
            lock (gate) { if (!string.Equals(oldName, Who.Name, StringComparison.OrdinalIgnoreCase)) NewVisit(); }
            Track("changed person", Who.Name, Who.Team);
        }

        static void NewVisit() {
            // Twenty hex characters: fourteen from one NewId and the first six of another. Callers
            // hold gate.
            sid = Who.NewId() + Who.NewId().Substring(0, 6);
            active = 0; searches = copies = reports = other = 0; dirty = true;
        }

        static Dictionary<string, object> Ev(string what, string a, string b) {
            return new Dictionary<string, object> {
                { "t", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "e", Clip(what, 30) }, { "a", Clip(a, 200) }, { "b", Clip(b, 200) } };
        }
        static string Clip(string s, int n) {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        public static string Body(List<Dictionary<string, object>> ev) {
            // The totals are read when the body is built, so each batch carries the visit's latest
            // counts, not those at event time.
            var session = new Dictionary<string, object> {
                { "id", sid }, { "app", app }, { "pid", Who.Id }, { "name", Who.Name },
                { "team", Who.Team }, { "device", "Computer" },
                { "browser", "Windows app v" + U.Version },
                { "screen", ScreenSize() }, { "active", (int)Math.Round(active) },
                { "searches", searches }, { "copies", copies },
                { "reports", reports }, { "other", other } };
            return U.Json.Serialize(new Dictionary<string, object> {
                                { "k", "YOUR_LOG_KEY" }, { "s", session }, { "ev", ev } });
        }

        static string Take(out List<Dictionary<string, object>> batch) {
            lock (gate) {
                batch = null;
                if (!Who.Known || (!dirty && queue.Count == 0)) return null;
                // Events leave the queue before posting, so Track can keep adding during the post;
                // Send puts a failed batch back and Stop writes the body to disk.
                batch = queue.Take(50).ToList();
                queue.RemoveRange(0, batch.Count);
                dirty = queue.Count > 0;          // something arrived while sending
                return Body(batch);
            }
        }

        // One sender at a time; a failed batch is put back.
        static void Send() {
            if (Interlocked.CompareExchange(ref sending, 1, 0) != 0) return;
            try {
                // New work that arrives while we are sending starts another pass.
                for (int pass = 0; pass < 10; pass++) {
                    List<Dictionary<string, object>> batch;
                    var body = Take(out batch);
                    if (body == null) return;
                    if (!Post(body, 20000)) {
                        // Reinserted at the front so events still arrive in order.
                        lock (gate) { queue.InsertRange(0, batch); dirty = true; }  // keep for the next attempt
                        return;
                    }
                    firstSent = true;
                }
            } finally { Interlocked.Exchange(ref sending, 0); }
        }

        static void Beat() {
            try {
                bool front = OursInFront();
                // IdleSeconds returns 0 when its call fails, which counts as moving.
                bool moving = IdleSeconds() < IdleSec;
                lock (gate) {
                    if (front) {
                        // back again after more than 30 minutes: a machine
                        // that slept, not one that was merely in use. One that slept with
                        // this window in front shows as that long a gap between ticks.
                        if ((awaySince != DateTime.MinValue && (DateTime.UtcNow - awaySince).TotalMinutes > NewVisitMin)
                            || (DateTime.UtcNow - lastBeat).TotalMinutes > NewVisitMin) {
                            NewVisit();
                            queue.Add(Ev("open", "v" + U.Version, "back after a break"));
                        }
                        awaySince = DateTime.MinValue;
                        if (moving) { active += TickSec; dirty = true; }
                    } else if (awaySince == DateTime.MinValue) {
                        awaySince = DateTime.UtcNow;
                    }
                    lastBeat = DateTime.UtcNow;
                    sinceFlush += TickSec;
                    // Posting runs on a pool thread; posting here would hold gate, and block every
                    // Track, for the whole request.
                    if (sinceFlush >= FlushSec || !firstSent || queue.Count >= 10) { sinceFlush = 0; ThreadPool.QueueUserWorkItem(delegate { Send(); }); }
                }
            } catch (Exception ex) { if (!noted) { noted = true; U.Note("usage", ex); } }
        }

        static bool Post(string body, int timeoutMs) {
            try {
                // Adds TLS 1.2 to the process-wide set without removing any other protocol.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var r = (HttpWebRequest)WebRequest.Create(LogUrl);
                r.Method = "POST"; r.ContentType = "text/plain;charset=utf-8";
                r.UserAgent = "AISearch/" + U.Version;
                r.Timeout = r.ReadWriteTimeout = timeoutMs;
                r.AllowAutoRedirect = false;      // the server's answer is read, not its destination
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentLength = b.Length;
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var resp = (HttpWebResponse)r.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        // A 3xx counts as delivered without reading its reply. A 2xx needs
                        // "ok":true in the reply, and GetResponse throws on 4xx and 5xx, which the
                        // catch turns into false.
                        int code = (int)resp.StatusCode;
                        if (code >= 300 && code < 400) return true;
                        var reply = sr.ReadToEnd();
                        return code < 300 && reply.Contains("\"ok\":true");
                    }
                }
            } catch (Exception ex) { if (!noted) { noted = true; U.Note("usage log (offline?)", ex); } return false; }
        }

        static string PendingPath { get { return Path.Combine(U.AppData, "usage_pending.txt"); } }
        static void Keep(string body) {
            try {
                var lines = File.Exists(PendingPath) ? File.ReadAllLines(PendingPath, Encoding.UTF8).ToList() : new List<string>();
                lines.Add(body);
                // Keeps the newest 200 bodies, one per line.
                if (lines.Count > 200) lines = lines.Skip(lines.Count - 200).ToList();   // small
                File.WriteAllLines(PendingPath, lines.ToArray(), new UTF8Encoding(false));
            } catch { }  // caught: normal condition/optional only
        }
        static void Resend() {
            try {
                if (!File.Exists(PendingPath)) return;
                var lines = File.ReadAllLines(PendingPath, Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList();
                // Deletes the file before posting. On the first failure, that body and every later
                // one go back through Keep in order.
                File.Delete(PendingPath);
                for (int i = 0; i < lines.Count; i++) if (!Post(lines[i], 20000)) { for (int j = i; j < lines.Count; j++) Keep(lines[j]); return; }
            } catch (Exception ex) { U.Note("usage resend", ex); }
        }

        static bool OursInFront() {
            try { IntPtr h = GetForegroundWindow(); uint pid; GetWindowThreadProcessId(h, out pid); return (int)pid == myPid; }
            catch { return false; }
        }
        static double IdleSeconds() {
            try {
                var li = new LastInput { cbSize = (uint)Marshal.SizeOf(typeof(LastInput)) };
                if (!GetLastInputInfo(ref li)) return 0;
                // Both values are milliseconds since boot, and unsigned subtraction stays right
                // when the tick count wraps: 5000 minus 4294966296 gives 6000.
                return ((uint)Environment.TickCount - li.dwTime) / 1000.0;
            } catch { return 0; }
        }
        /// <summary>
        /// Metrics 0 and 1 are the primary screen's width and height in pixels, for example
        /// "1920x1080".
        /// </summary>
        static string ScreenSize() { try { return GetSystemMetrics(0) + "x" + GetSystemMetrics(1); } catch { return ""; } }
    }
}
