using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // The four steps of the window in the title bar: sign in, pick the AI, pick the searches, run.
  // Steps before Current are done, Current is lit, later ones are dim.
  internal class StepBar : SmoothControl {
    // Set by MainForm.ShowPage, which invalidates after it, so a plain field is enough.
    public int Current;
    private const int Count = 4, D = 22, Gap = 32;

    public StepBar() {
      // Fixed size: the title bar places it from its Width only when the bar is resized.
      Size = new Size(D + (Count - 1) * Gap + 2, 30);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      float y = (Height - D) / 2f;
      // The joins go first so the circles cover their ends; a join is lit once the step it
      // leads to is reached.
      for (int i = 1; i < Count; i++)
        using (Pen p = new Pen(i <= Current ? Theme.Accent : Theme.Line2, 2f))
          g.DrawLine(p, 1 + (i - 1) * Gap + D, y + D / 2f, 1 + i * Gap, y + D / 2f);
      for (int i = 0; i < Count; i++) {
        RectangleF r = new RectangleF(1 + i * Gap, y, D, D);
        if (i < Current) {
          using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, r);
          using (Pen k = new Pen(Color.FromArgb(29, 21, 13), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(k, new[] { new PointF(r.X + 6.5f, r.Y + 11.5f), new PointF(r.X + 9.5f, r.Y + 14.5f), new PointF(r.X + 15.5f, r.Y + 8f) });
        } else if (i == Current) {
          using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, r);
          Draw.Text(g, (i + 1).ToString(), Theme.Tiny, Color.FromArgb(29, 21, 13), r, true);
        } else {
          using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillEllipse(b, r);
          using (Pen p = new Pen(Theme.Line2, 1.4f)) g.DrawEllipse(p, r);
          Draw.Text(g, (i + 1).ToString(), Theme.Tiny, Theme.Muted, r, true);
        }
      }
    }
  }
}
