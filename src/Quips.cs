/*
 * Supplies the lines for Cue's speech bubbles: phrase tables, a picker, a placeholder filler and a
 * time-based greeting. Every table except Help holds title and body pairs, and Help holds single
 * strings. Pick draws from a table while remembering, per caller-supplied key, the index it
 * returned last, in a dictionary shared by all callers for the life of the process. Bodies carry
 * {name}, {n} and in some tables {next} markers, which stay in the returned strings until Fill or
 * other code replaces them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyreVan.AISearch
{
    /// Variety for Cue's speech bubbles. Picks never repeat the same one twice in a row.
    internal static class Quips
    {
        /// <summary>
        /// One shared Random serves all picks, because creating one per call could reseed from the
        /// same clock value and repeat results.
        /// </summary>
        private static readonly Random rnd = new Random();
        /// <summary>
        /// The dictionary is keyed by the caller's string, so two tables picked under the same key
        /// share one history and can suppress each other's indices.
        /// </summary>
        private static readonly Dictionary<string, int> last = new Dictionary<string, int>();

        /// <summary>Picks one phrase; remembers the last index per key so the same one never shows twice running.</summary>
        public static string[] Pick(string key, string[][] list)
        {
            int previous;
            // An unseen key leaves previous at 0, so the first pick for any key skips index 0 in
            // lists of two or more entries.
            last.TryGetValue(key, out previous);
            // Draws from one slot fewer than the list, then shifts past the previous index. With 3
            // entries and previous 1, Next(2) gives 0 or 1, and the 1 becomes 2, so the result is
            // 0 or 2. A single-entry list always gives 0, and an empty list reaches list[0] and
            // throws IndexOutOfRangeException.
            int n = list.Length < 2 ? 0 : rnd.Next(list.Length - 1);
            if (list.Length > 1 && n >= previous) n++;
            // The index is saved even for single-entry lists, where it is always 0.
            last[key] = n;
            return list[n];
        }

        /// <summary>Fills {name} and {n}; other placeholders stay literal.</summary>
        public static string Fill(string s, string name, int n)
        {
            // A null name becomes empty text, and n is formatted with the invariant culture so its
            // form does not vary with the user's locale.
            return s.Replace("{name}", name ?? "").Replace("{n}", n.ToString(CultureInfo.InvariantCulture));
        }

        // Time-aware greeting, with the operator's first name when it is known.
        public static string Greeting()
        {
            // Reads the clock once, so every check below sees the same moment.
            DateTime now = DateTime.Now;
            // An empty first name adds no comma, so the greeting still reads cleanly.
            string name = Who.First.Length > 0 ? ", " + Who.First : "";
            // The order of checks decides overlaps: Friday wins at any hour, and Monday gets its
            // line only before noon. After that come 17:00 and later, then 12:00 to 16:59, and
            // morning otherwise. Monday at 13:30 therefore gets "Good afternoon".
            if (now.DayOfWeek == DayOfWeek.Friday) return "Happy Friday" + name + "!";
            if (now.DayOfWeek == DayOfWeek.Monday && now.Hour < 12) return "Monday again" + name + "? I've got you.";
            if (now.Hour >= 17) return "Working late" + name + "?";
            if (now.Hour >= 12) return "Good afternoon" + name + "!";
            return "Good morning" + name + "!";
        }

        // Idle speech
        public static readonly string[][] Idle = {
            new[]{"Fun fact", "A fan curve is like a dating profile: great at the design point, falls apart at the edges. Select in the stable part of the curve."},
            new[]{"Hot take", "Static pressure is just air being dramatic. Take it from the schedule before you select, not after."},
            new[]{"Pro tip", "Read the schedule notes. That's where engineers hide the expensive stuff: stainless, special finishes, spark-resistant builds."},
            new[]{"Confession", "I've never met a damper I didn't want to close. Fire dampers: check dynamic or static before you price."},
            new[]{"Life advice", "Measure twice, select once. Make sure the schedule, the spec and the addenda all agree on the CFM."},
            new[]{"Fan humor", "Why did the exhaust fan get promoted? It really knew how to clear a room. Kitchen exhaust fans need UL 762, by the way."},
            new[]{"Sound check", "If the room is a library, NC matters more than CFM. Ask what the room is before you pick the diffuser."},
            new[]{"Just saying", "The cheapest damper is the one you didn't oversize. Size it to the duct, not the dream."},
            new[]{"Weather report", "Hurricanes don't care about our margins. Coastal louvers usually need AMCA 550 wind-driven rain and impact ratings."},
            new[]{"Hydration reminder", "Drink some water. Also: DOAS units are judged on dehumidification, not tons."},
            new[]{"Breaking news", "Addenda change schedules. If one came out, reopen the job in Recent jobs, add it, and run again. Earlier reports get saved aside."},
            new[]{"Unpopular opinion", "Flex duct deserves respect. We always bid it: Thermaflex MK-E when it's named, otherwise Atco R6."},
            new[]{"Real talk", "If the spec says 'no substitutions', a great price won't save us. The Engineer search says who to ask before bid day."},
            new[]{"Dear diary", "Today someone priced a two-position actuator on a modulating damper. I'm still shaking. Get the actuator type right."},
            new[]{"Cue's rule #1", "Select from the schedule first, then read the spec for the options the schedule forgot."},
            new[]{"Cue's rule #2", "Write the tag on every selection. Future you, building the submittal, will want to hug present you."},
            new[]{"Did you know?", "You can run several jobs at once. Start one, click Start another job, and I'll keep score at the top right."},
            new[]{"Shortcut", "Recent jobs reopens a job with its documents already read, so the next search starts right away."},
            new[]{"Ask me anything", "Click me for selection tips, the competition, or where your reports went."},
            new[]{"Motivational poster", "Every bid you win starts with a schedule you actually read. Go get 'em."}
        };

        // Wake
        public static readonly string[][] Wake = {
            new[]{"Huh? I wasn't sleeping.", "I was... balancing the airflow. What do you need? Click me for help."},
            new[]{"I'm up! I'm up!", "Just resting my bearings. Click me if you need a hand."},
            new[]{"Zzz... oh, hi.", "I dreamed I was a 3-ton rooftop unit. Weird. Anyway, click me for tips."}
        };

        // Searching ({name})
        public static readonly string[][] Start = {
            new[]{"Spinning up!", "Fans on, smoke flowing. I'll tell you when {name} is done. You can start another job meanwhile."},
            new[]{"Here we go", "Grab a coffee, I've got {name}. The first search reads the documents; the rest start from its notes, so they go faster."},
            new[]{"On it!", "I'm reading every page so you don't have to. I'll ping you when {name} is done."}
        };

        // Progress while the searches run
        public static readonly string[][] Halfway = {
            new[]{"Halfway there!", "{name} is about half done. Reports land in the job's folder as each search finishes."},
            new[]{"50% and climbing", "{name} is past the halfway joint. Click Open folder any time to see what's already saved."}
        };

        // Still going long after the search started ({name})
        public static readonly string[][] Long = {
            new[]{"Still going", "{name} is a big one. That's normal for full spec books. Want a selection tip while we wait?"},
            new[]{"Patience, grasshopper", "{name} has a lot of pages. Good things take time; so do 1,700-page spec books."}
        };

        // Finished, by outcome
        public static readonly string[][] DoneFast = {
            new[]{"Done already?", "{name}: every report passed the check and is saved. That was quicker than a submittal turnaround."},
            new[]{"Speed run!", "{name} is done and every report passed. Open the folder and take a look."}
        };

        /// <summary>
        /// Entries are {title, body} pairs, and {name} in a body is replaced only when the caller
        /// passes it through Fill.
        /// </summary>
        public static readonly string[][] DoneOk = {
            new[]{"Nailed it.", "{name}: every report passed the check and is saved."},
            new[]{"All done!", "{name} is finished. Every report passed. Treat yourself to a snack."},
            new[]{"Ta-da!", "{name} is ready. Open the folder; each search is a web page you open in your browser."}
        };

        // {name} {n}
        public static readonly string[][] DonePartial = {
            new[]{"Mostly done", "{name}: {n} saved. The one that didn't finish is already checked on the Searches page: click Done, then Start, to run just that one again."},
            new[]{"Almost a clean sweep", "{name}: {n} saved. Click Done and Start to retry the rest; the documents are already read, so it's quicker."}
        };

        /// <summary>
        /// Fill still replaces {name} here, and no {n} appears in these entries.
        /// </summary>
        public static readonly string[][] DoneNone = {
            new[]{"Ouch.", "Nothing was saved for {name}. Click 'What happened?' to read why in the details."},
            new[]{"That didn't go to plan", "{name} didn't save a report. 'What happened?' shows the details; most problems are fixed by running it again."}
        };

        // Files added, by count ({n} {next})
        public static readonly string[][] Files1 = {
            new[]{"Just one? Bold.", "One document ready. If there are more specs, plans or addenda, add them too; the searches only know what you give them."}
        };

        /// <summary>
        /// {next} is not one of Fill's placeholders, so it stays literal unless the caller replaces
        /// it separately.
        /// </summary>
        public static readonly string[][] FilesSome = {
            new[]{"Got them!", "{n} documents ready. {next}"},
            new[]{"Yum, documents.", "{n} of them. {next}"}
        };

        /// <summary>
        /// With one entry, Pick always returns index 0 here, as it does for Files1 and FilesHuge.
        /// </summary>
        public static readonly string[][] FilesMany = {
            new[]{"Ooh, a hefty set.", "{n} documents. Reading takes a few minutes, and you can start another job while it works. {next}"}
        };

        public static readonly string[][] FilesHuge = {
            new[]{"That's a LOT of paper.", "{n} documents! If some are old or superseded, take them out; the search gets faster and the reports cleaner. {next}"}
        };

        // Help
        public static readonly string[] Help = {
            "Pick one. I've got 44 tips and zero coffee.",
            "Pick one and I'll walk you through it.",
            "Ask away. I run on 115 volts and good vibes."
        };
    }
}
