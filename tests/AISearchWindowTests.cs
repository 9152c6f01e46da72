using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyreVan.AISearch.Tests {
  // The AI Search window's pages through MainForm's own wiring, and the rules its controls carry.
  // MainForm keeps its parts private, so they are reached by name.
  public class AISearchWindowTests : IDisposable {
    static readonly string Data = Path.Combine(Path.GetTempPath(), "aisearch-window-tests");
    readonly string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AISearchWindowTests() {
      // settings.json lives under the local app data folder: a temp one, fresh for each test.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
      File.Delete(Path.Combine(U.AppData, "settings.json"));
    }
    public void Dispose() {
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
      try { Directory.Delete(Data, true); } catch { }
    }

    static T F<T>(object o, string name) {
      return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }
    static object Call(object o, string name, params object[] args) {
      return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(o, args);
    }
    static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }

    [Fact]
    public void SignIn_CardShowsInstallSignInOrTheEmail() {
      using (var f = new MainForm()) {
        var pr = Provider.Claude();
        Label status = new Label(); PillButton main = new PillButton("", BtnKind.Primary), signOut = new PillButton("", BtnKind.Secondary), alt = new PillButton("", BtnKind.Ghost);
        object[] args = { pr, status, main, signOut, alt };

        Call(f, "PaintAi", args);
        Assert.Equal("Install Claude Code", main.Text);
        Assert.Contains("Not installed", status.Text);
        Assert.False(alt.Visible);

        pr.Exe = "/bin/claude";
        Call(f, "PaintAi", args);
        Assert.Equal("Sign in with Claude", main.Text);
        Assert.True(alt.Visible);   // Reinstall, while installed but signed out

        pr.SignedIn = true; pr.Detail = "pat@example.com";
        Call(f, "PaintAi", args);
        Assert.Equal("●  Signed in  ·  pat@example.com", status.Text);
        Assert.False(main.Visible);
        Assert.True(signOut.Visible);
        Assert.False(alt.Visible);
        // Nothing is signed in on a new window, so Next waits.
        Assert.False(F<PillButton>(f, "signNext").Enabled);
      }
    }

    [Fact]
    public void Choose_ModelEffortAndAiAreSavedAndComeBack() {
      using (var f = new MainForm()) {
        F<Picker>(f, "claudeModel").SelectedIndex = 1;
        F<Picker>(f, "codexEffort").SelectedIndex = 2;
        // The two AI cards are a radio pair: checking one unchecks the other.
        CheckCard c = F<CheckCard>(f, "rClaude"), g = F<CheckCard>(f, "rGpt");
        c.Checked = true; g.Checked = true;
        Assert.False(c.Checked);
        // A click on the checked one leaves no AI picked, which Next answers with "Pick an AI".
        Click(g);
        Assert.False(c.Checked || g.Checked);
      }
      var us = UserSettings.Load();
      Assert.Equal("opus", us.claudeModel);
      Assert.Equal("high", us.codexEffort);
      using (var f = new MainForm()) {
        Assert.Equal(1, F<Picker>(f, "claudeModel").SelectedIndex);
        Assert.Equal(2, F<Picker>(f, "codexEffort").SelectedIndex);
      }
    }

    [Fact]
    public void Pick_ReadyLineSaysWhatIsMissingThenReady() {
      string doc = Path.Combine(Data, "M-101 plans.pdf");
      Directory.CreateDirectory(Data); File.WriteAllText(doc, "%PDF");
      using (var f = new MainForm()) {
        Label ready = F<Label>(f, "ready");
        var cards = F<List<CheckCard>>(f, "roleCards");
        InputBox name = F<InputBox>(f, "jobName");
        RowList files = F<RowList>(f, "files");
        MiniCheck all = F<MiniCheck>(f, "selectAll");
        SegmentSwitch mode = F<SegmentSwitch>(f, "modeSwitch");

        Assert.Equal("Check a search to start", ready.Text);
        Click(cards[0]);
        Assert.Equal("Name the job to start", ready.Text);
        Assert.False(all.Checked);
        name.Box.Text = "218121 - Riverside Clinic";
        Assert.Equal("Add the plans and specs to start", ready.Text);
        files.Add(RowList.ForPath(doc));
        Assert.Equal("●  Ready:  1 search  ·  1 document", ready.Text);
        // Every card checked by hand also ticks Select all.
        foreach (var c in cards.Skip(1)) Click(c);
        Assert.True(all.Checked);
        Assert.Equal("●  Ready:  4 searches  ·  1 document", ready.Text);

        // Submittal mode needs no search but its own documents; the mode is saved.
        mode.Selected = 1;
        Assert.Equal("●  Ready:  submittal  ·  1 document", ready.Text);
        Assert.Equal("submittal", UserSettings.Load().mode);
        files.SetRows(new RowList.Row[0]);
        Assert.Equal("Add the cut sheets to start", ready.Text);
      }
      // The next window opens in the last mode used.
      using (var f = new MainForm()) Assert.Equal(1, F<SegmentSwitch>(f, "modeSwitch").Selected);
    }

    [Fact]
    public void TitleBar_StepsFollowThePage() {
      using (var f = new MainForm()) {
        StepBar steps = F<StepBar>(f, "steps");
        Assert.Equal(0, steps.Current);
        Call(f, "GoChoose");
        Assert.Equal(1, steps.Current);
        Call(f, "ShowPage", F<Panel>(f, "pPick"), 2);
        Assert.Equal(2, steps.Current);
        // With no job on screen the FACTS window opens without one.
        Assert.Null(Call(f, "CurrentJobName"));
      }
    }

    [Fact]
    public void RunStates_MovesAndRowColours() {
      Assert.True(RunStates.CanMove(RunState.Idle, RunState.Working));
      Assert.True(RunStates.CanMove(RunState.Working, RunState.Finishing));
      Assert.False(RunStates.CanMove(RunState.Idle, RunState.Finishing));
      Assert.False(RunStates.CanMove(RunState.Working, RunState.Working));
      Assert.False(RunStates.CanMove(RunState.Working, RunState.Idle));
      Assert.False(RunStates.CanMove(RunState.Saved, RunState.Failed));
      Assert.Equal(Theme.Accent, Theme.Kind(RunStates.Tone(RunState.Working)));
      Assert.Equal(Theme.Good, Theme.Kind(RunStates.Tone(RunState.Saved)));
      Assert.Equal(Theme.Bad, Theme.Kind(RunStates.Tone(RunState.Failed)));
      Assert.Equal(Theme.Muted, Theme.Kind(RunStates.Tone(RunState.Skipped)));
    }

    [Fact]
    public void CheckCard_ChangedOnlyOnRealChange() {
      var c = new CheckCard("Estimator", "");
      int n = 0; c.CheckedChanged += (s, e) => n++;
      c.Checked = false; Assert.Equal(0, n);
      c.Checked = true; c.Checked = true; Assert.Equal(1, n);
      Click(c); Assert.False(c.Checked); Assert.Equal(2, n);
    }

    [Fact]
    public void SegmentSwitch_ChangedOnlyOnRealChange_OutOfRangeIgnored() {
      var s = new SegmentSwitch();
      int n = 0; s.Changed += (o, e) => n++;
      s.Selected = 1;                     // no items yet
      Assert.Equal(0, s.Selected);
      s.Items = new[] { "Plan review", "Submittal" };
      s.Selected = 0; s.Selected = -1; s.Selected = 2;
      Assert.Equal(0, n);
      Assert.Equal(0, s.Selected);
      s.Selected = 1; s.Selected = 1;
      Assert.Equal(1, n);
      Assert.Equal(1, s.Selected);
    }

    // A row removed from the end of a list that can also be selected leaves the selection on a
    // row that is still there, so Enter opens that row.
    [Fact]
    public void RowList_RemovingTheSelectedLastRow_EnterStillOpensARow() {
      var l = new RowList { Removable = true, Selectable = true, Size = new Size(400, 200) };
      l.SetRows(new[] { "a", "b", "c" }.Select(k => new RowList.Row { Title = k, Key = k }));
      l.SelectedIndex = 2;
      RowList.Row opened = null;
      l.Activated += r => opened = r;
      var x = new MouseEventArgs(MouseButtons.Left, 1, 400 - 27, 2 * 44 + 22, 0);
      Call(l, "OnMouseClick", x);
      Assert.Equal(2, l.Rows.Count);
      Call(l, "OnKeyDown", new KeyEventArgs(Keys.Return));
      Assert.Equal("b", opened.Key);
    }

    [Fact]
    public void JobsPill_HiddenWithNoJobs_WidthCapped() {
      var p = new JobsPill();
      p.Set(0, 0);
      Assert.False(p.Visible);
      p.Set(12345, 67890);
      Assert.Equal(156, p.Width);
    }
  }
}
