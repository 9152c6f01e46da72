using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CyreVan.AISearch.Tests {
  // The FACTS Codes program's jobs through its own classes: the who-are-you dialog, a team
  // workbook opened in the window, the job's list worked, full screen and the remembered look.
  // FactsDialog keeps its parts private, so they are reached by name.
  public class FactsCodesTests : IDisposable {
    readonly string data = Path.Combine(Path.GetTempPath(), "facts-codes-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<Form> forms = new List<Form>();

    public FactsCodesTests() {
      // who.json, facts/ and facts_window.json live under the local app data folder.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
      // Who loads its file once per process: start each test as a machine that has never asked.
      typeof(Who).GetField("loaded", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
      Who.Name = Who.Team = Who.Id = Who.Since = "";
    }
    public void Dispose() {
      foreach (var f in forms) f.Dispose();
      try { Directory.Delete(data, true); } catch { }
    }

    static T F<T>(object o, string name) {
      return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }
    static object Call(object o, string name, params object[] args) {
      return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
    }
    static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }
    static IEnumerable<Control> Under(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Under(k))); }
    static PillButton Button(Control c, string text) { return Under(c).OfType<PillButton>().First(b => b.Text == text); }

    // Runs act on the who-are-you dialog once it shows; the dialog is modal, so a timer on this
    // thread reaches it from inside its own loop.
    static void OnWho(Action<Form> act) {
      var t = new Timer { Interval = 30 };
      t.Tick += delegate {
        var d = Application.OpenForms.OfType<WhoDialog>().FirstOrDefault(x => x.Visible);
        if (d == null) return;
        t.Dispose();
        act(d);
      };
      t.Start();
    }
    static void Answer(Form d, string name, string team, string button) {
      Under(d).OfType<InputBox>().First().Box.Text = name;
      if (team != null) Under(d).OfType<Picker>().First().SelectedIndex = Array.IndexOf(Who.Teams, team);
      Click(Button(d, button));
    }

    FactsDialog Window() {
      var f = (FactsDialog)typeof(FactsDialog).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null).Invoke(new object[] { true });
      forms.Add(f);
      f.Show();
      Call(f, "ShowJob", (string)null);
      return f;
    }

    // A team workbook as AI Search writes it: the list on an "Enter in FACTS" sheet behind a
    // first sheet, shared strings, a title row above the header, a spacer row without a code.
    string Book(string name, string job = "Harbor School") {
      var rows = new[] {
        new[] { job + ": Enter in FACTS" },
        new[] { "Group", "Tags", "FACTS code", "Qty", "Why it fits (source)", "Check before pricing", "Entered" },
        new[] { "Fans", "EF-1", "EFUB12", "2", "M-601 schedule", "Curb height", "yes" },
        new[] { "", "", "", "", "", "", "" },
        new[] { "Terminal units", "VAV-1..6", "VAVHW8", "6", "M-201 plan", "Coil rows", "" },
        new[] { "Dampers", "FSD-3", "FSD24", "4", "M-301 plan", "", "" },
      };
      var shared = new List<string>();
      var sheet = new StringBuilder("<worksheet><sheetData>");
      for (int r = 0; r < rows.Length; r++) {
        sheet.Append("<row r=\"" + (r + 1) + "\">");
        for (int c = 0; c < rows[r].Length; c++) {
          if (rows[r][c].Length == 0) continue;
          shared.Add(rows[r][c]);
          sheet.Append("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"s\"><v>" + (shared.Count - 1) + "</v></c>");
        }
        sheet.Append("</row>");
      }
      sheet.Append("</sheetData></worksheet>");
      Func<string, byte[]> u = Encoding.UTF8.GetBytes;
      string path = Path.Combine(data, name);
      Directory.CreateDirectory(data);
      using (var s = File.Create(path))
        Zip.Write(s, new List<KeyValuePair<string, byte[]>> {
          new KeyValuePair<string, byte[]>("xl/workbook.xml", u("<workbook><sheets><sheet name=\"Questions\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"Enter in FACTS\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>")),
          new KeyValuePair<string, byte[]>("xl/_rels/workbook.xml.rels", u("<Relationships><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Target=\"/xl/worksheets/sheet2.xml\" Id=\"rId2\"/></Relationships>")),
          new KeyValuePair<string, byte[]>("xl/sharedStrings.xml", u("<sst>" + string.Concat(shared.Select(x => "<si><t>" + System.Net.WebUtility.HtmlEncode(x) + "</t></si>")) + "</sst>")),
          new KeyValuePair<string, byte[]>("xl/worksheets/sheet1.xml", u("<worksheet><sheetData/></worksheet>")),
          new KeyValuePair<string, byte[]>("xl/worksheets/sheet2.xml", u(sheet.ToString())),
        });
      return path;
    }
    string NotABook() { Directory.CreateDirectory(data); string p = Path.Combine(data, "notes.xlsx"); File.WriteAllText(p, "just notes"); return p; }

    [Fact]
    public void FirstStart_AsksRefusesOneWordSavesNameAndTeam_QuitSavesNothing() {
      OnWho(d => Answer(d, "Alex Rivera", "Sales", "Quit"));
      Assert.False(WhoDialog.Ensure());
      Assert.False(File.Exists(Path.Combine(U.AppData, "who.json")));

      bool stayed = false; string hint = null;
      OnWho(d => {
        Answer(d, "Alex", "Estimator", "OK");
        stayed = d.Visible && d.DialogResult != DialogResult.OK;
        hint = string.Join("|", Under(d).OfType<Label>().Select(l => l.Text));
        Answer(d, "  alex   rivera ", "Estimator", "OK");
      });
      Assert.True(WhoDialog.Ensure());
      Assert.True(stayed);
      Assert.Contains("Please type your first and last name.", hint);
      var saved = File.ReadAllText(Path.Combine(U.AppData, "who.json"));
      Assert.Contains("\"name\":\"Alex Rivera\"", saved);
      Assert.Contains("\"team\":\"Estimator\"", saved);
      // Known now: no dialog the next time (a shown one would wait here for ever).
      Assert.True(WhoDialog.Ensure());
    }

    [Fact]
    public void CreditLine_ChangesWhoYouAre_CancelKeepsTheOldOne() {
      Who.Set("Alex Rivera", "Estimator");
      string id = Who.Id;
      var f = Window();
      var credit = F<Label>(f, "credit");
      OnWho(d => Answer(d, "Jamie Lee", "Sales", "Cancel"));
      Click(credit);
      Assert.Equal("Alex Rivera", Who.Name);
      Assert.Contains("Alex Rivera  (not you?)", credit.Text);

      OnWho(d => Answer(d, "jamie lee", "Sales", "OK"));
      Click(credit);
      Assert.Equal("Jamie Lee", Who.Name);
      Assert.Equal("Sales", Who.Team);
      Assert.NotEqual(id, Who.Id);   // another person, another identity
      Assert.Contains("Jamie Lee  (not you?)", credit.Text);
      Assert.Contains("\"name\":\"Jamie Lee\"", File.ReadAllText(Path.Combine(U.AppData, "who.json")));
    }

    [Fact]
    public void Workbook_ReadsTheEnterInFactsSheet_AndRefusesOtherFiles() {
      string why;
      var job = FactsJobs.FromWorkbook(Book("harbor.xlsx"), out why);
      Assert.Null(why);
      Assert.Equal("Harbor School", job.Job);
      Assert.Equal(new[] { "EFUB12", "VAVHW8", "FSD24" }, job.Lines.Select(l => l.Code));
      var l0 = job.Lines[0];
      Assert.Equal(new[] { "2", "Fans", "EF-1", "Curb height", "M-601 schedule" }, new[] { l0.Qty, l0.Group, l0.Tags, l0.Check, l0.Why });
      Assert.Equal(new[] { true, false, false }, job.Lines.Select(l => l.Entered));

      Assert.Null(FactsJobs.FromWorkbook(NotABook(), out why));
      Assert.Equal("not a zip file", why);
      string zipOnly = Path.Combine(data, "other.xlsx");
      using (var s = File.Create(zipOnly)) Zip.Write(s, new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>("readme.txt", new byte[] { 65 }) });
      Assert.Null(FactsJobs.FromWorkbook(zipOnly, out why));
      Assert.Equal("this file is not an Excel workbook", why);
    }

    [Fact]
    public void Window_OpensADroppedWorkbook_AndSaysWhyAFileIsNot() {
      var f = Window();
      var count = F<Label>(f, "count");
      var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Book("harbor.xlsx") }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
      Call(f, "OnDragEnter", drop);
      Assert.Equal(DragDropEffects.Copy, drop.Effect);
      Call(f, "OnDragDrop", drop);
      Assert.Equal("Harbor School  ·  1/3", F<Picker>(f, "view").Items[1]);
      Assert.Equal(1, F<Picker>(f, "view").SelectedIndex);
      Assert.Equal("Opened harbor.xlsx.   1 of 3 lines entered.", count.Text);

      // As from the picker's "Open a team workbook...": the picker rests on that item while the
      // file opens (set quietly here: choosing it would open the file dialog), and going back to
      // the view before must not wipe the reason off the line.
      // With a search typed, clearing it on the way back must not refill the line later either.
      var view = F<Picker>(f, "view");
      F<InputBox>(f, "search").Box.Text = "damp";
      typeof(Picker).GetField("selected", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, view.Items.Count - 1);
      Call(f, "OpenWorkbook", NotABook());
      Assert.Equal(1, view.SelectedIndex);
      for (var until = DateTime.Now.AddMilliseconds(400); DateTime.Now < until; System.Threading.Thread.Sleep(20)) Application.DoEvents();
      Assert.Equal("Could not open notes.xlsx: not a zip file.", count.Text);
    }

    // A second workbook that lands on the picker index already shown (the newest job replaced by
    // a newer one) fires no change event, yet the window shows it as a switch would.
    [Fact]
    public void Window_AWorkbookOnTheIndexShown_RetitlesAndClearsTheSearch() {
      var f = Window();
      Call(f, "OpenWorkbook", Book("harbor.xlsx"));
      var older = FactsJobs.All().Single();
      older.When = older.When.AddDays(-1);
      FactsJobs.SetEntered(older, older.Lines[0], older.Lines[0].Entered);
      F<InputBox>(f, "search").Box.Text = "damp";
      Call(f, "OpenWorkbook", Book("pier.xlsx", "Pier Clinic"));
      Assert.Equal(1, F<Picker>(f, "view").SelectedIndex);
      Assert.Equal("FACTS Codes  ·  Pier Clinic", f.Text);
      Assert.Equal("", F<InputBox>(f, "search").Box.Text);
    }

    [Fact]
    public void JobList_SwitchFilterCopyCodeAndMarkEntered() {
      var f = Window();
      Call(f, "OpenWorkbook", Book("harbor.xlsx"));
      var view = F<Picker>(f, "view");
      var list = F<RowList>(f, "list");
      var search = F<InputBox>(f, "search");
      view.SelectedIndex = 0;
      Assert.Empty(list.Rows);
      Assert.Equal("The FACTS note code list is not built into this copy.", F<Label>(f, "count").Text);
      view.SelectedIndex = 1;
      Assert.Equal(3, list.Rows.Count);
      Assert.Equal(1, list.SelectedIndex);   // the first line not yet entered

      search.Box.Text = "damp";
      Call(f, "Fill");
      Assert.Equal("FSD24", list.Rows.Single().Key.Split('|')[0]);
      search.Box.Text = "";
      Call(f, "Fill");

      Click(F<PillButton>(f, "copyCode"));
      Assert.Equal("VAVHW8", Clipboard.GetText());
      Assert.Equal("DONE", list.Rows[1].Badge);
      Assert.Equal(2, list.SelectedIndex);
      Click(F<PillButton>(f, "second"));   // "Mark entered"
      Assert.Equal("DONE", list.Rows[2].Badge);
      Assert.Equal(new[] { true, true, true }, FactsJobs.All().Single().Lines.Select(l => l.Entered));
      Click(F<PillButton>(f, "second"));   // and back
      Assert.False(FactsJobs.All().Single().Lines[2].Entered);
    }

    [Fact]
    public void FullScreen_F11ThenEsc_AndTheLookComesBackOnReopen() {
      // Two codes made up here, so that two category boxes exist; the real list is not in this copy.
      var made = new[] { "FANS", "CURBS" }.Select(c => new Facts.Code { Id = "T-" + c, Category = c, What = "", When = "", Verify = "", Close = "",
        Inventory = "", Wording = "", Bible = "", Note = "", History = "", Review = "" }).ToList();
      Facts.All.AddRange(made);
      try {
        var f = Window();
        var r = new Rectangle(90, 70, 1000, 680);
        f.Bounds = r;
        var key = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        key.Invoke(f, new object[] { new KeyEventArgs(Keys.F11) });
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
        Assert.Equal("Exit full screen", F<PillButton>(f, "full").Text);
        key.Invoke(f, new object[] { new KeyEventArgs(Keys.Escape) });
        Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
        Assert.Equal(r, f.Bounds);

        var boxes = Under(f).OfType<MiniCheck>().ToList();
        Assert.Equal(new[] { "Fans  (1)", "Curbs and supports  (1)" }, boxes.Select(b => b.Text));
        boxes[1].Checked = false;
        f.Close();

        var again = Window();
        Assert.Equal(r, again.Bounds);
        Assert.Equal(new[] { true, false }, Under(again).OfType<MiniCheck>().Select(b => b.Checked));
      } finally { foreach (var c in made) Facts.All.Remove(c); }
    }

    [Fact]
    public void MiniCheck_CodeRaisesCheckedChangedOnlyOnARealChange_AClickTogglesFirst() {
      var m = new MiniCheck("Select all");
      int changed = 0, clicks = 0; bool seen = false;
      m.CheckedChanged += delegate { changed++; };
      m.Click += delegate { clicks++; seen = m.Checked; };
      m.Checked = false;
      Assert.Equal(0, changed);
      m.Checked = true; m.Checked = true;
      Assert.Equal(1, changed);
      Assert.Equal(0, clicks);
      Click(m);
      Assert.False(m.Checked);
      Assert.False(seen);   // Click handlers already see the new value
      Assert.Equal(2, changed);
      Assert.Equal(1, clicks);
    }
  }
}
