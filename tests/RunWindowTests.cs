using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyreVan.AISearch.Tests {
  // Faults the AI Search runs showed on screen, through the window's own controls.
  public class RunWindowTests {
    // The jobs pill keeps its right edge 100 px in from the title bar's, clear of the window
    // buttons, as its text grows from "1 running" to "1 running · 1 done" and shrinks again.
    [Fact]
    public void JobsPill_StaysClearOfTheWindowButtonsAsItsTextChanges() {
      using (var f = new Form { Width = 940, Height = 200 }) {
        var bar = new TitleBar(f);
        f.Controls.Add(bar);
        f.Show();
        foreach (var jobs in new[] { new[] { 1, 0 }, new[] { 1, 1 }, new[] { 0, 2 } }) {
          bar.Jobs.Set(jobs[0], jobs[1]);
          for (int i = 0; i < 10; i++) Application.DoEvents();
          Assert.Equal(bar.Width - 100, bar.Jobs.Right);
        }
      }
    }

    // Cue's picture reaches the screen: its layered window shows the fan, drawn over the page
    // colour, not a bare box in the control colour.
    [Fact]
    public void Cue_ItsPictureIsDrawnIntoItsWindow() {
      using (var host = new Form { Bounds = new Rectangle(100, 100, 700, 600), BackColor = Theme.Bg })
      using (var cue = new Buddy(host)) {
        host.Show();
        cue.Appear();
        for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        using (var shot = new Bitmap(cue.Width, cue.Height)) {
          using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(cue.Location, Point.Empty, cue.Size);
          var seen = Enumerable.Range(0, shot.Width * shot.Height).Select(i => shot.GetPixel(i % shot.Width, i / shot.Width).ToArgb()).ToList();
          Assert.Contains(Theme.Bg.ToArgb(), seen);
          Assert.True(seen.Count(c => c != Theme.Bg.ToArgb()) > 2000, "the fan is missing");
          Assert.DoesNotContain(SystemColors.Control.ToArgb(), seen);
        }
      }
    }

    // A finish notice's tray icon and balloon go when the window closes, not from a timer or the
    // finalizer after Mono's X11 connection is gone.
    [Fact]
    public void Notify_TheTrayIconGoesWithTheWindow() {
      using (var other = new Form())
      using (var f = new Form()) {
        f.Show();
        other.Show();
        other.Activate();
        for (int i = 0; i < 10; i++) Application.DoEvents();
        System.Func<int> balloons = () => Application.OpenForms.Cast<Form>().Count(x => x.GetType().Name == "BalloonWindow");
        Notify.Done(f, "Done", "Your reports are ready.", true);
        Assert.Equal(1, balloons());
        f.Close();
        Assert.Equal(0, balloons());
      }
    }
  }
}
