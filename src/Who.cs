/*
 * Keeps the user's name, team, id and start time in static fields, filled once from who.json and
 * rewritten by Set. Known and First load lazily and need a valid name plus a listed team. Tidy
 * normalizes names before they are stored or checked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace CyreVan.AISearch {
    // Who is using the app: a first and last name plus a team, chosen once
    // from a short list and remembered on this machine.
    static class Who {
        public static readonly string[] Teams = { "Sales", "Engineer", "Estimator", "Other" };
        public static string Name = "";
        public static string Team = "";
        public static string Id = "";
        public static string Since = "";
        static bool loaded;

        /// <summary>
        /// Team must match a listed entry exactly, including case.
        /// </summary>
        public static bool Known { get { Load(); return Valid(Name) && Teams.Contains(Team); } }
        public static string First { get { return Known ? Name.Split(' ')[0] : ""; } }

        static string PathOf() { return Path.Combine(U.AppData, "who.json"); }

        public static void Load() {
            if (loaded) return;
            // Set before reading, so a missing or unreadable file is not tried again in this run.
            loaded = true;
            try {
                if (!File.Exists(PathOf())) return;
                var d = U.Obj(U.Json.DeserializeObject(File.ReadAllText(PathOf(), Encoding.UTF8)));
                Name = Tidy(U.Str(d, "name"));
                Team = U.Str(d, "team") ?? "";
                Id = U.Str(d, "id") ?? "";
                Since = U.Str(d, "since") ?? "";
            } catch (Exception ex) { U.Note("who load", ex); }
        }

        public static void Set(string name, string team) {
            Load();
            name = Tidy(name);
            // A different name, ignoring case, or no id yet gets a fresh Id and Since; a recased
            // name keeps both.
            bool same = Id.Length > 0 && string.Equals(name, Name, StringComparison.OrdinalIgnoreCase);
            Name = name;
            Team = team;
            if (!same) {
                Id = NewId();
                Since = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            try {
                U.WriteUtf8(PathOf(), U.Json.Serialize(new Dictionary<string, object> {
                    { "name", Name }, { "team", Team }, { "id", Id }, { "since", Since } }));
            } catch (Exception ex) { U.Note("who save", ex); }
        }

        // Single spaces; a word typed all in lower case gets a capital first letter.
        public static string Tidy(string s) {
            // "  ada  McKay " gives "Ada McKay": only words with no capital letters change.
            var words = (s ?? "").Replace('\t', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w == w.ToLowerInvariant() && w.Length > 0
                    ? char.ToUpperInvariant(w[0]) + w.Substring(1) : w);
            var t = string.Join(" ", words);
            // Cut to 60 characters and trimmed, so a cut just after a space leaves no trailing
            // space.
            return t.Length <= 60 ? t : t.Substring(0, 60).Trim();
        }

        public static bool Valid(string s) {
            s = Tidy(s);
            // Needs at least two words and three letters: "Al B" passes, while "Cher" and "A B"
            // fail.
            return s.Split(' ').Length >= 2 && s.Count(char.IsLetter) >= 3;
        }

        /// <summary>
        /// Fourteen hex digits taken from a GUID written without hyphens.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 14); }
    }
}
