using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CyreVan.AISearch {
 // One sample job with real documents, so a very first run can show every feature without any
 // sign-in: HTML reports that open in the browser, a facts table to extract from, and the
 // Team-Lists materials workbook.
 internal static class Demo {
  public const string JobName = "218121 - Riverside Clinic Building (demo)";

  // (file name, label source folder text) — every document the mechanical discipline is given
  public static readonly string[][] Documents = new string[][] {
   new[]{ "UF Dental - Mechanical Plans M001-M904.pdf", "Sample job  ·  Plans" },
   new[]{ "UF Dental - Div 23 HVAC Specifications.pdf", "Sample job  ·  Specs" },
   new[]{ "UF Dental - Div 25 Controls Specifications.pdf", "Sample job  ·  Specs" },
   new[]{ "UF Dental - Terminal Unit Schedules.pdf", "Sample job  ·  Plans" },
   new[]{ "UF Dental - Exterior Louvers 08 91 00.pdf", "Sample job  ·  Specs" },
   new[]{ "UF Dental - Addendum 1 Mechanical.pdf", "Sample job  ·  Addendum" },
  };

  // every sample report ships inside the app
  public static List<KeyValuePair<string,byte[]>> Reports() {
   // Only .html entries count as reports, so the facts table and any other bundled entry are never
   // written out as files.
   return Entries().Where(e => e.Key.EndsWith(".html", StringComparison.OrdinalIgnoreCase)).ToList();
  }

  // the embedded facts lines, six columns each, or empty when the bundle carries none
  public static List<string[]> FactsLines() {
   KeyValuePair<string,byte[]> f = Entries().FirstOrDefault(x => x.Key == "facts_lines.tsv");
   // A missing entry comes back as a default pair with a null Value, which is how absence is
   // detected here.
   if (f.Value == null) return new List<string[]>();
   return Encoding.UTF8.GetString(f.Value).Replace("\r","").Split('\n')
    .Where(l => l.Trim().Length > 0).Select(l => {
     // Short rows are padded with empty strings and long rows cut, so every row has exactly six
     // cells; "a\tb" becomes a, b and four empty cells.
     List<string> c = l.Split('\t').ToList();
     while (c.Count < 6) c.Add("");
     return c.Take(6).ToArray();
    }).ToList();
  }

  // the gzipped bundle: a header line, then per entry a name line, a length line and the raw bytes
  static List<KeyValuePair<string,byte[]>> Entries() {
   List<KeyValuePair<string,byte[]>> list = new List<KeyValuePair<string,byte[]>>();
   // No resource, or a header other than AISDEMO1, yields an empty list, so callers see no reports
   // rather than an error.
   using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("demo_uf_dental.gz")) {
    if (s == null) return list;
    byte[] all;
    using (GZipStream g = new GZipStream(s, CompressionMode.Decompress))
    using (MemoryStream m = new MemoryStream()) { g.CopyTo(m); all = m.ToArray(); }
    int pos = 0;
    // Reads up to the next LF byte and moves pos past it; a missing LF makes IndexOf return -1 and
    // GetString throw.
    Func<string> line = () => { int nl = Array.IndexOf(all, (byte)10, pos);
      string t = Encoding.UTF8.GetString(all, pos, nl - pos); pos = nl + 1; return t; };
    if (line() != "AISDEMO1") return list;
    while (pos < all.Length) {
     string name = line();
     // The length is parsed with the invariant culture so the bundle reads the same under any
     // locale.
     int len = int.Parse(line(), CultureInfo.InvariantCulture);
     byte[] data = new byte[len];
     // Raw bytes follow the length line directly, with no newline after them, so pos lands on the
     // next name line.
     Buffer.BlockCopy(all, pos, data, 0, len);
     pos += len;
     list.Add(new KeyValuePair<string,byte[]>(name, data));
    }
   }
   return list;
  }

  // unpack every sample report into the given folder, so they show in the file list like any
  // other; the facts lines go into the Team-Lists workbook and the saved facts too
  public static List<string> WriteReports(string outDir, string job) {
   List<string> writtenFiles = new List<string>();
   Directory.CreateDirectory(outDir);
   foreach (KeyValuePair<string,byte[]> r in Reports()) {
    string p = Path.Combine(outDir, r.Key);
    File.WriteAllBytes(p, r.Value);
    writtenFiles.Add(p);
   }
   List<string[]> facts = FactsLines();
   if (facts.Count > 0) {
    // A blank job name falls back to the demo name for both the workbook and the saved facts,
    // keeping the two in step.
    TeamLists.Book(outDir, string.IsNullOrWhiteSpace(job) ? JobName : job,
     new Dictionary<string,List<string[]>>{ {"facts",facts} });
    FactsJobs.Save(string.IsNullOrWhiteSpace(job) ? JobName : job, outDir, facts);
   }
   return writtenFiles;
  }
 }
}
