/*
 * Keeps a short JSON history of finished runs in run_times.json and estimates a typical duration
 * from it. Add appends a record and rewrites the file, Typical reads matching records, and both go
 * through Load under the same lock, which serves later calls from an in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    // ==================================================================
    //  RUN TIME MEMORY. Remembers how long each run took, so the next
    //  job can be told roughly how long it will run.
    // ==================================================================
    internal static class RunStats
    {
        public class Rec
        {
            public string Role;
            public string Ai;
            public string When;
            public double Minutes;
            public long Tokens;
            public bool Lead;
        }
        static readonly object gate = new object();
        static List<Rec> cache;

        static string PathOf() { return Path.Combine(U.AppData, "run_times.json"); }

        static List<Rec> Load()
        {
            // Callers get a copy, so their edits never touch cache until a write succeeds. A
            // missing or unreadable file, or JSON that gives null, starts an empty history.
            if (cache != null) return cache.ToList();
            try
            {
                var s = File.ReadAllText(PathOf(), Encoding.UTF8);
                cache = U.Json.Deserialize<List<Rec>>(s) ?? new List<Rec>();
            }
            catch { cache = new List<Rec>(); }
            return cache.ToList();
        }

        public static void Add(string role, string ai, double minutes, long tokens, bool lead)
        {
            if (minutes < 1) return;                 // nothing worth remembering
            lock (gate)
            {
                try
                {
                    var all = Load();
                    all.Add(new Rec { Role = role, Ai = ai, Minutes = Math.Round(minutes, 1),
                                      Tokens = tokens, Lead = lead,
                                      When = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) });
                    // Only the newest 200 records are kept, so at 201 records the oldest one is
                    // dropped.
                    if (all.Count > 200) all = all.Skip(all.Count - 200).ToList();
                    U.WriteUtf8(PathOf(), U.Json.Serialize(all));
                    // cache is replaced only after the write, so a failed write leaves the
                    // remembered history as it was.
                    cache = all;
                }
                catch { }
            }
        }

        // typical minutes for this role/AI, from recent matching runs
        public static double? Typical(string role, string ai, bool? lead)
        {
            List<Rec> all;
            lock (gate) { all = Load(); }
            var m = all.Where(x => x.Role == role && x.Ai == ai).ToList();
            // The lead filter applies only when some matching record has that flag; otherwise
            // every role and AI match is used.
            if (lead.HasValue && m.Count(x => x.Lead == lead.Value) > 0)
                m = m.Where(x => x.Lead == lead.Value).ToList();
            if (m.Count == 0) return null;
            // These are the last six in stored order, which is oldest first. For an even count the
            // upper middle is taken: 5, 8, 9, 20 gives index 2, so 9.
            var recent = m.Skip(Math.Max(0, m.Count - 6)).Select(x => x.Minutes).OrderBy(x => x).ToList();
            return recent[recent.Count / 2];          // median of recent runs, so one odd run can't skew it
        }
    }
}
