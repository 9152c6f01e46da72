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
  }
}
