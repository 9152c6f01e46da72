/*
 * Loads a table of codes from an embedded tab-separated resource, caches it, and serves ranked
 * fuzzy search, note reformatting and a text panel over it. All reads the rows once under a lock
 * and builds an id index that Get uses. Search tokenises the query and scores each filtered code
 * against a cached lower-cased haystack from HayOf, using WordScore with synonyms, id and token
 * prefixes and edit distance. Split turns a code's Note into a head line plus bullets; Parts
 * caches that per code, and Ready, HayOf and Describe render it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch {
/// <summary>
/// The pricing-admin FACTS note library: codes, their audit/close criteria, and
/// a tolerant search. Read-only.
/// </summary>
internal static class Facts {
  /// <summary>
  /// Guards the lazy loading of all and byId, and the hay cache.
  /// </summary>
  private static readonly object gate = new object();
  private static List<Code> all;
  private static Dictionary<string, Code> byId;
  /// <summary>
  /// Query words start with a letter or digit and may carry dots, slashes and hyphens, so a term
  /// like "fire/smoke" stays one word; only lower case is matched because the query is lowered
  /// first.
  /// </summary>
  private static readonly Regex Word = new Regex(@"[a-z0-9][a-z0-9./-]*", RegexOptions.Compiled);
  /// <summary>
  /// Keyed by the Code instance, filled on first search of each code and never cleared.
  /// </summary>
  private static Dictionary<Code, Hay> hay;

  /// <summary>
  /// Each query word is also tried as these variants. Variants with a space or slash match only as
  /// substrings of the text, and every variant scores at 0.9 of its raw score.
  /// </summary>
  private static readonly Dictionary<string, string[]> Syn = new Dictionary<string, string[]> {
    {"vav", new[] {"single duct", "variable air volume", "terminal"}},
    {"tu", new[] {"terminal"}}, {"box", new[] {"terminal"}}, {"boxes", new[] {"terminal"}},
    {"fpb", new[] {"fan powered"}}, {"fan-powered", new[] {"fan powered"}},
    {"mua", new[] {"make-up", "makeup"}}, {"makeup", new[] {"make-up"}},
    {"erv", new[] {"energy recovery", "erv"}}, {"doas", new[] {"dedicated outdoor", "make-up"}},
    {"rtu", new[] {"rooftop"}}, {"louvre", new[] {"louver"}}, {"grill", new[] {"grille"}},
    {"fsd", new[] {"fire/smoke", "combination"}}, {"combo", new[] {"combination"}},
    {"ec", new[] {"vari-green", "ecm", "electronically commutated"}},
    {"ecm", new[] {"vari-green", "electronically commutated"}},
    {"vfd", new[] {"variable frequency", "drive"}}, {"hurricane", new[] {"miami-dade", "noa", "florida product"}},
    {"noa", new[] {"miami-dade"}}, {"dade", new[] {"miami-dade"}},
    {"upblast", new[] {"up-blast"}}, {"downblast", new[] {"down-blast"}},
    {"inline", new[] {"in-line"}}, {"hw", new[] {"hot water"}},
    {"eh", new[] {"electric heat"}}, {"dx", new[] {"dx"}},
    {"stainless", new[] {"ss", "304", "316"}}, {"bdd", new[] {"backdraft"}},
    {"relief", new[] {"relief", "gravity"}}
  };
  /// <summary>
  /// Words dropped from a query before scoring.
  /// </summary>
  private static readonly HashSet<string> Stop = new HashSet<string> {
    "a", "an", "and", "the", "with", "for", "of", "to", "in", "on", "or", "w", "per",
    "each", "ea", "type", "model", "series"
  };

  public sealed class Code {
    public string Id, Category, What, When, Verify, Close, Inventory, Wording, Bible, Note, History, Review;

    /// <summary>
    /// Drops the model prefix before " • " and shortens long text at a word break. For a
    /// 100-character title with a space at index 60, it keeps 60 characters plus "..."; if the last
    /// space is at or before index 40, it cuts hard at 78. Empty text falls back to Id.
    /// </summary>
    public string Title {
      get {
        var t = What;
        int sep = t.IndexOf(" • ", StringComparison.Ordinal);
        if (sep > 0) t = t.Substring(sep + 3);
        if (t.Length > 80) {
          int cut = t.LastIndexOf(' ', 78);
          t = t.Substring(0, cut > 40 ? cut : 78).TrimEnd(',', ':', ';') + "...";
        }
        return t.Length == 0 ? Id : char.ToUpperInvariant(t[0]) + t.Substring(1);
      }
    }

    /// <summary>The consolidated note, split into its owner-facing parts.</summary>
    public NoteParts Parts { get { return parts ?? (parts = Split(this)); } }

    /// <summary>Paste-ready cleaned note for FACTS.</summary>
    public string Ready {
      // With no bullets this is just the head; otherwise each item becomes a "- " line under the
      // head.
      get {
        var p = Parts;
        if (p.Items.Count == 0) return p.Head;
        return p.Head + "\n" + string.Join("\n", p.Items.Select(i => "- " + i));
      }
    }

    public string Group { get { return GroupOf(Category); } }
    /// <summary>
    /// Uses the same test as Split: true when any line after the first, once trimmed, starts with
    /// "- ".
    /// </summary>
    public bool Fixed { get { return Note.Replace("\r", "").Split('\n').Skip(1).Any(l => l.Trim().StartsWith("- ", StringComparison.Ordinal)); } }
    /// <summary>
    /// Computed on first read of Parts and then reused.
    /// </summary>
    private NoteParts parts;

    /// <summary>The audit line without its "Check/Verify/Confirm" lead-in.</summary>
    public string CheckText {
      get {
        // Removes one leading Check, Verify or Confirm plus its whitespace, then capitalises what
        // remains.
        var t = Regex.Replace(Verify.Trim(), @"^(Check|Verify|Confirm)\s+", "", RegexOptions.IgnoreCase);
        return t.Length == 0 ? "" : char.ToUpperInvariant(t[0]) + t.Substring(1);
      }
    }
  }

  /// <summary>
  /// Lower-cased search fields for one code, built once by HayOf.
  /// </summary>
  private sealed class Hay {
    public string Id, Text, Group;
    public string[] IdTok, Tok;
  }

  /// <summary>The publisher strings kept whole when the note wording is lower-cased.</summary>
  private static readonly string[] Proper = {
    "Florida Product Approval", "Florida Product Approved", "Miami-Dade", "Vari-Green",
    "Greenheck", "Belimo", "Honeywell", "Siemens", "Ansul", "ANSUL", "Amerex", "Bray",
    "Bettis", "TRIAC", "Genesis"
  };

  /// <summary>
  /// Undoes backslash escapes: "\n" becomes a newline and any other escaped character is kept as
  /// itself, so "a\tb" gives "atb". A lone trailing backslash is kept, and null gives "".
  /// </summary>
  private static string Un(string s) {
    if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
    var b = new StringBuilder(s.Length);
    for (int i = 0; i < s.Length; i++) {
      if (s[i] == '\\' && i + 1 < s.Length) {
        i++;
        b.Append(s[i] == 'n' ? '\n' : s[i]);
      } else b.Append(s[i]);
    }
    return b.ToString();
  }

  /// <summary>The codes, embedded as tab-separated escaped rows.</summary>
  public static List<Code> All {
    // Loads on first use only. If reading the resource throws, the error goes to U.Note and an
    // empty list is cached like a full one, so the resource is not read again.
    get {
      lock (gate) {
        if (all != null) return all;
        var list = new List<Code>();
        string raw = null;
        try { raw = Prompts.Resource("facts.bin"); } catch (Exception ex) { U.Note("FACTS codes", ex); }
        foreach (var line in (raw ?? "").Split('\n')) {
          var f = line.Split('\t');
          // Rows with fewer than 12 fields or an empty id are skipped; any fields past the twelfth
          // are ignored.
          if (f.Length < 12 || f[0].Length == 0) continue;
          list.Add(new Code {
            Id = Un(f[0]), Category = Un(f[1]), What = Un(f[2]), When = Un(f[3]),
            Verify = Un(f[4]), Close = Un(f[5]), Inventory = Un(f[6]), Wording = Un(f[7]),
            Bible = Un(f[8]), Note = Un(f[9]), History = Un(f[10]), Review = Un(f[11])
          });
        }
        byId = new Dictionary<string, Code>(StringComparer.Ordinal);
        // On a duplicate id the first row wins the lookup, but both rows stay in the list and can
        // appear in search.
        foreach (var c in list) if (!byId.ContainsKey(c.Id)) byId[c.Id] = c;
        all = list;
        return all;
      }
    }
  }

  /// <summary>
  /// Reading All first makes sure byId is built. The id is trimmed and matched case-sensitively; a
  /// null or unknown id gives null.
  /// </summary>
  public static Code Get(string id) { var a = All; Code c; return id != null && byId.TryGetValue(id.Trim(), out c) ? c : null; }

  private static string Low(string s) { return (s ?? "").ToLowerInvariant(); }

  private static Hay HayOf(Code c) {
    lock (gate) {
      if (hay == null) hay = new Dictionary<Code, Hay>();
      Hay h;
      if (hay.TryGetValue(c, out h)) return h;
      // Reading Ready runs Split, so bullet text is searchable in the same cleaned form that is
      // pasted.
      string text = Low(c.Title + " " + c.What + " " + c.Ready + " " + c.Bible);
      // IdTok splits the id on whitespace, slashes, dots and hyphens; Tok splits the text on any
      // non-alphanumeric run and drops duplicates.
      h = new Hay {
        Id = Low(c.Id), Text = text, Group = Low(c.Category + " " + c.Group),
        IdTok = Regex.Split(Low(c.Id), @"[\s/.-]+").Where(x => x.Length > 0).ToArray(),
        Tok = Regex.Split(text, @"[^a-z0-9]+").Where(x => x.Length > 0).Distinct().ToArray()
      };
      hay[c] = h;
      return h;
    }
  }

  /// <summary>Levenshtein with an early-out bail; small inputs only.</summary>
  private static int Dist(string a, string b, int max) {
    // Edit distance that also counts an adjacent swap as one edit, so "fnas" to "fans" is 1. A
    // length gap larger than max already proves the limit is passed.
    if (Math.Abs(a.Length - b.Length) > max) return max + 1;
    var d = new int[a.Length + 1, b.Length + 1];
    for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
    for (int j = 0; j <= b.Length; j++) d[0, j] = j;
    for (int i = 1; i <= a.Length; i++) {
      int rowMin = int.MaxValue;
      for (int j = 1; j <= b.Length; j++) {
        int cost = a[i - 1] == b[j - 1] ? 0 : 1;
        int v = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
        if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) v = Math.Min(v, d[i - 2, j - 2] + 1);
        d[i, j] = v;
        rowMin = Math.Min(rowMin, v);
      }
      // Each cell in a row is at least the smallest cell of the row above, so once a whole row
      // passes max the result cannot come back under it.
      if (rowMin > max) return max + 1;
    }
    return d[a.Length, b.Length];
  }

  /// <summary>
  /// Scores one query word against one code by tiers: exact id token 60, id prefix 40, id-token
  /// prefix 30, phrase substring 18, exact or singular/plural token 14, token prefix 10, text
  /// substring 6, near-miss spelling 5. The best variant counts, not their sum. For "dampers" on a
  /// code with token "damper" and category DAMPERS: the plural tier gives 14, "damper" is found in
  /// the group text for +8, total 22.
  /// </summary>
  private static double WordScore(Hay h, string w) {
    var variants = new List<string> { w };
    string[] syn;
    if (Syn.TryGetValue(w, out syn)) variants.AddRange(syn);
    double best = 0, group = 0;
    foreach (var term in variants) {
      double s = 0;
      if (h.IdTok.Contains(term) || h.Id == term) s = 60;
      else if (term.Length >= 2 && h.Id.StartsWith(term, StringComparison.Ordinal)) s = 40;
      else if (term.Length >= 2 && h.IdTok.Any(x => x.StartsWith(term, StringComparison.Ordinal))) s = 30;
      // Phrase and slash variants skip the token tiers and only test the full text.
      if (term.IndexOf(' ') >= 0 || term.IndexOf('/') >= 0) {
        if (h.Text.IndexOf(term, StringComparison.Ordinal) >= 0) s = Math.Max(s, 18);
      } else if (h.Tok.Contains(term) || h.Tok.Contains(term + "s") ||
                 (term.EndsWith("s") && h.Tok.Contains(term.Substring(0, term.Length - 1)))) s = Math.Max(s, 14);
      else if (term.Length >= 3 && h.Tok.Any(x => x.StartsWith(term, StringComparison.Ordinal))) s = Math.Max(s, 10);
      else if (term.Length >= 4 && h.Text.IndexOf(term, StringComparison.Ordinal) >= 0) s = Math.Max(s, 6);
      else if (term.Length >= 5) {
        // Words of 5 to 7 characters allow one edit and words of 8 or more allow two, so "louvr"
        // still reaches "louver".
        int md = term.Length >= 8 ? 2 : 1;
        if (h.Tok.Any(x => Math.Abs(x.Length - term.Length) <= md && Dist(x, term, md) <= md)) s = Math.Max(s, 5);
      }
      if (term.Length >= 3 && h.Group.IndexOf(term.TrimEnd('s'), StringComparison.Ordinal) >= 0) group = 8;
      // Only the best single variant counts, with synonyms discounted to 0.9 of their score.
      best = Math.Max(best, term == w ? s : s * 0.9);
    }
    return best + (best > 0 || group > 0 ? group : 0);
  }

  /// <summary>Ranked FACTS-code search, limited to a category.</summary>
  public static List<Code> Search(string query, string category, int max) {
    // An empty category keeps every code; otherwise the lowered category text must appear in the
    // code's category, bible or group.
    string cat = Low(category).Trim();
    return Search(query, max, c => cat.Length == 0 ||
      Low(c.Category).IndexOf(cat, StringComparison.Ordinal) >= 0 ||
      Low(c.Bible).IndexOf(cat, StringComparison.Ordinal) >= 0 ||
      Low(c.Group).IndexOf(cat, StringComparison.Ordinal) >= 0);
  }

  /// <summary>Ranked search with a caller filter.</summary>
  public static List<Code> Search(string query, int max, Func<Code, bool> keep) {
    string q = Low(query).Trim();
    // Edge punctuation is trimmed off each word, and stop words and repeats are removed.
    var words = Word.Matches(q).Cast<Match>().Select(m => m.Value.Trim('.', '-', '/'))
      .Where(w => w.Length > 0 && !Stop.Contains(w)).Distinct().ToList();
    IEnumerable<Code> pool = All.Where(c => keep == null || keep(c));
    // A query with no usable words lists the pool by id, case-insensitively; max is raised to at
    // least 1.
    if (words.Count == 0) return pool.OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase).Take(Math.Max(1, max)).ToList();
    var scored = new List<KeyValuePair<Code, double>>();
    foreach (var c in pool) {
      var h = HayOf(c);
      double s = 0;
      int matched = 0;
      // An exact id gets 1000 and an id prefix 300, so a typed code always tops word-only matches;
      // the check below keeps such a prefix hit even when no single word scores.
      if (h.Id == q) s += 1000; else if (q.Length > 1 && h.Id.StartsWith(q, StringComparison.Ordinal)) s += 300;
      foreach (var w in words) {
        double ws = WordScore(h, w);
        if (ws <= 0) continue;
        matched++;
        s += ws;
      }
      // A code with no matching word stays only when it got an id bonus.
      if (matched == 0 && s < 300) continue;
      // +20 when the remaining words appear together, in order, in the text.
      if (words.Count > 1 && h.Text.IndexOf(string.Join(" ", words), StringComparison.Ordinal) >= 0) s += 20;
      // Matching every word adds 200 and a partial match adds 30 per word, so for "fire damper" a
      // code hitting both words gets +200 while one hitting only "fire" gets +30.
      s += matched == words.Count ? 200 : matched * 30;
      scored.Add(new KeyValuePair<Code, double>(c, s));
    }
    // Equal scores fall back to id order, ignoring case.
    return scored.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.Id, StringComparer.OrdinalIgnoreCase)
      .Take(Math.Max(1, max)).Select(kv => kv.Key).ToList();
  }

  /// <summary>Lower-case capitalised words, but keep the publisher names intact.</summary>
  private static string LowWords(string s) {
    // Each publisher name is swapped for a control-character placeholder so the lowering pass
    // cannot touch it, then restored. Words with a single capital at the start are lowered
    // ("Stainless" becomes "stainless"); "UL" or "NEMA" stay as they are.
    for (int i = 0; i < Proper.Length; i++) s = s.Replace(Proper[i], "\u0001" + i + "\u0002");
    s = Regex.Replace(s, @"[A-Za-z]+", m => {
      var w = m.Value;
      return w.Count(char.IsUpper) < 2 && char.IsUpper(w[0]) ? char.ToLowerInvariant(w[0]) + w.Substring(1) : w;
    });
    return Regex.Replace(s, "\u0001(\\d+)\u0002", m => Proper[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]);
  }

  /// <summary>"A and B" / "A, B and C" list joining.</summary>
  private static string Join(List<string> items) {
    // Empty items are dropped first; one item is returned as is and none gives "". For "a", "b",
    // "c" the result is "a, b and c".
    items = items.Where(x => x.Length > 0).ToList();
    return items.Count <= 1 ? string.Join("", items) : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
  }

  /// <summary>
  /// Lowers the words through LowWords, then capitalises only the first character.
  /// </summary>
  private static string Sentence(string s) { s = LowWords(s.Trim()); return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

  public sealed class NoteParts { public string Head = ""; public readonly List<string> Items = new List<string>(); }

  /// <summary>Split the consolidated note into the head + bullets the FACTS
  /// pricing screen wants; adders are sentence case.</summary>
  public static NoteParts Split(Code c) {
    var parts = new NoteParts();
    var lines = c.Note.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    // An empty note leaves both Head and Items empty, and Describe then prints no note section.
    if (lines.Count == 0) return parts;
    // Without bullets the whole note becomes the head. A run of four or more spaces marks spacing
    // worth keeping, so the raw trimmed note is used; otherwise the non-empty trimmed lines are
    // rejoined.
    if (!lines.Skip(1).Any(l => l.StartsWith("- ", StringComparison.Ordinal))) {
      parts.Head = Regex.IsMatch(c.Note, @" {4,}") ? c.Note.Trim() : string.Join("\n", lines);
      return parts;
    }
    string head = lines[0];
    var adders = new List<string>();
    bool act = false, noAct = false;
    foreach (var raw in lines.Skip(1)) {
      // Strips a "-", "•" or "*" marker and any trailing periods, then shortens a few fixed
      // phrasings.
      string item = Regex.Replace(raw, @"^[-•*]\s*", "").Trim().TrimEnd('.');
      item = Regex.Replace(item, @"(\d+)-inch-high", "$1\" high", RegexOptions.IgnoreCase);
      item = Regex.Replace(item, @"UL/cUL (\d+) electrical listing", "UL/cUL $1 listing", RegexOptions.IgnoreCase);
      item = Regex.Replace(item, @"NEMA-rated disconnect switch", "NEMA-rated disconnect", RegexOptions.IgnoreCase);
      // A bullet like "Blade seals. Actuated pricing configuration" becomes "Blade seals" and sets
      // a flag; the flag adds its own bullet at the end.
      var auto = Regex.Match(item, @"\.\s*(actuated|manual) pricing configuration$", RegexOptions.IgnoreCase);
      if (auto.Success) {
        item = item.Substring(0, auto.Index);
        if (auto.Groups[1].Value.ToLowerInvariant() == "actuated") act = true; else noAct = true;
      }
      if (item.Length > 0) adders.Add(item);
    }
    string model = null, tail = null;
    // What is read as "model • description" when the separator appears after its start.
    int sep = c.What.IndexOf(" • ", StringComparison.Ordinal);
    if (sep > 0) {
      model = c.What.Substring(0, sep).Trim();
      tail = c.What.Substring(sep + 3).Trim();
    }
    string fw;
    // The first line stays the head unless it equals the model, or it is at most two words with no
    // product noun; then the head is rebuilt as "Model <model> <wording>".
    if (!((model != null && head == model) || head.Split(' ').Length <= 2 && !Noun.IsMatch(head))) {
      fw = head;
      parts.Head = char.ToUpperInvariant(head[0]) + head.Substring(1);
    } else {
      model = model ?? head;
      // The first bullet becomes the wording, and leaves the bullets, when it names a product noun
      // and is either the only bullet or at least two words long. Otherwise the wording is the
      // description from What or "unit", and wording ending in "air" gets " units", so "make-up
      // air" reads "make-up air units".
      if (adders.Count > 0 && Noun.IsMatch(adders[0]) && (adders.Count == 1 || adders[0].Split(' ').Length >= 2)) {
        fw = adders[0];
        adders = adders.Skip(1).ToList();
      } else {
        fw = tail ?? "unit";
        if (Regex.IsMatch(fw, @"\bair$", RegexOptions.IgnoreCase)) fw += " units";
      }
      parts.Head = "Model " + model + " " + LowWords(fw);
    }
    // Words of the head wording, used to drop bullets that only repeat it.
    var lw = new HashSet<string>(Regex.Split(fw.ToLowerInvariant(), @"[^a-z0-9-]+"));
    foreach (var a in adders) {
      // A bullet fully inside the head's wording is a repeat, not an adder.
      if (fw.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) continue;
      // A bullet whose every word, ignoring "construction", is already in the wording is skipped;
      // with wording "galvanized steel damper", "Galvanized construction" is dropped.
      if (Regex.Split(a.ToLowerInvariant(), @"[^a-z0-9-]+")
          .Where(w => w.Length > 0 && w != "construction").All(lw.Contains)) continue;
      parts.Items.Add(Sentence(a));
    }
    // Flag bullets always come after the adders, and both can appear.
    if (act) parts.Items.Add("Actuator included");
    if (noAct) parts.Items.Add("No actuator (manual)");
    return parts;
  }

  /// <summary>
  /// Whole-word, case-insensitive product nouns that decide whether a line already names the item.
  /// </summary>
  private static readonly Regex Noun = new Regex(@"\b(damper|dampers|fan|fans|louver|louvers|curb|curbs|hood|hoods|unit|units|filter|filters|ventilator|ventilators|diffuser|grille|register|support|extension|rail|rails|adapter|cap|controller|sensor|station|panel|door|heater|coil|box|terminal|valve|actuator|system|kit|package|penthouse|blower|monitor|transmitter|probe|starter|drive|duct|fitting|silencer|attenuator|family|collar|sleeve|cabinet|housing|base)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

  /// <summary>The owner's FACTS groups; bible div codes fold into one group.</summary>
  public static readonly string[][] GroupMap = {
    new[] { "Fans", "FANS" },
    new[] { "Dampers", "DAMPERS", "FIRE DAMPERS", "ZONE DAMPERS" },
    new[] { "Louvers and vents", "LOUVERS" },
    new[] { "Terminal units", "TERMINAL UNITS" },
    new[] { "Air devices", "AD" },
    new[] { "Duct accessories", "SPININS", "CROWN", "SOUND ATT", "ACDOOR", "ACDOORTM" },
    new[] { "Duct and flex", "SPIRAL", "FLEX", "FABRIC DUCT", "THERMADUCT", "GREASE DUCT", "BOILER FLUE" },
    new[] { "Make-up air and ERV", "OAU", "ERV", "HEAT PIPES", "PRECISION AIR" },
    new[] { "Kitchen hoods", "KITCHEN HOODS" },
    new[] { "Curbs and supports", "CURBS" },
    new[] { "Filters and air cleaning", "FILTERS", "GPS" },
    new[] { "Drives and starters", "VFD", "ABB DRIVES", "STARTERS" },
    new[] { "Controls and monitoring", "AIRMON", "LEXV", "GAS DETECTION", "MSA" },
    new[] { "Heating, coils and HVLS", "HEATERS", "FCU", "HUMIDIFIERS", "AIR CURTAINS", "BIGASS" },
    new[] { "Adders and other" }
  };
  /// <summary>
  /// Display names in GroupMap order, including the catch-all group.
  /// </summary>
  public static IEnumerable<string> Groups { get { return GroupMap.Select(g => g[0]); } }
  public static string GroupOf(string category) {
    // Matching is exact after trimming and upper-casing, so "fire dampers" gives "Dampers"; a null
    // or unlisted category falls into "Adders and other".
    string c = (category ?? "").Trim().ToUpperInvariant();
    foreach (var g in GroupMap) if (g.Skip(1).Contains(c)) return g[0];
    return "Adders and other";
  }

  /// <summary>Readable panel for a FACTS code.</summary>
  public static string Describe(Code c, bool full) {
    var sb = new StringBuilder();
    // Header line with id, title and group.
    sb.Append(c.Id).Append("  ·  ").Append(c.Title).Append("  ·  ").Append(c.Group).Append('\n');
    var parts = c.Parts;
    if (parts.Head.Length > 0) {
      sb.Append('\n').Append("Note for FACTS:").Append('\n').Append(parts.Head).Append('\n');
      foreach (var i in parts.Items) sb.Append("  • ").Append(i).Append('\n');
    }
    sb.Append('\n');
    if (c.CheckText.Length > 0) sb.Append("Check: ").Append(c.CheckText).Append('\n');
    if (c.Close.Length > 0) sb.Append("Similar: ").Append(c.Close).Append('\n');
    // Only in full mode, and generic guidance starting with these lead-ins is left out.
    if (full && c.When.Length > 0 && !Regex.IsMatch(c.When, @"^(Look for project evidence|Match |Use only when)")) sb.Append("Use it when: ").Append(c.When).Append('\n');
    // Older wording is folded onto one line.
    if (full && c.History.Length > 0) sb.Append("Older wording: ").Append(Regex.Replace(c.History.Trim(), @"\s*\n\s*", " ")).Append('\n');
    return sb.ToString();
  }
}

}
