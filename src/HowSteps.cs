using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // "How it works" on the sign-in page: numbered steps across the width, each a title and a
  // line under it. Only for reading; it takes no clicks.
  internal class HowSteps : SmoothControl {
    private readonly string[][] steps;

    public HowSteps(string[][] steps) { this.steps = steps; Size = new Size(848, 84); }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      float w = Width / (float)steps.Length;
      for (int i = 0; i < steps.Length; i++) {
        float x = i * w;
        RectangleF n = new RectangleF(x + 2, 4, 30, 30);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(46, Theme.Accent))) g.FillEllipse(b, n);
        Draw.Text(g, (i + 1).ToString(), Theme.Bold, Theme.Accent, n, true);
        Draw.Text(g, steps[i][0], Theme.Bold, Theme.Text, new RectangleF(x + 42, 6, w - 62, 26));
        TextRenderer.DrawText(g, steps[i].Length > 1 ? steps[i][1] : "", Theme.Small, Rectangle.Round(new RectangleF(x + 42, 34, w - 62, Height - 34)), Theme.Muted,
          TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        // a chevron leads on to the next step
        if (i < steps.Length - 1)
          using (Pen p = new Pen(Theme.Line2, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(p, new[] { new PointF(x + w - 14, 13), new PointF(x + w - 9, 19), new PointF(x + w - 14, 25) });
      }
    }
  }

  // A bullet: a small filled circle in the middle of its bounds, level with a line of text.
  internal class Dot : SmoothControl {
    private readonly Color color;

    public Dot(Color c) { color = c; Size = new Size(10, 20); }

    protected override void OnPaint(PaintEventArgs e) {
      Draw.Smooth(e.Graphics);
      using (SolidBrush b = new SolidBrush(color)) e.Graphics.FillEllipse(b, (Width - 7) / 2f, (Height - 7) / 2f, 7, 7);
    }
  }
}
