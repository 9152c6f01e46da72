using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // An in-window notice under the jobs pill: a title, a line of text, an optional action
  // ("View") and a coloured stripe. It hides itself after the given seconds or on a click.
  internal class Toast : SmoothControl {
    private string title = "", text = "", action = "";
    private Color tint = Theme.Accent;
    private Action onAction;
    private bool overAction;
    private readonly Timer life = new Timer();

    public Toast() {
      Size = new Size(360, 84);
      Font = Theme.Small;
      Cursor = Cursors.Hand;
      Visible = false;
      // Its parent is the form, whose colour is the 1 px window border; a rounded region keeps
      // that colour out of the corners.
      using (GraphicsPath p = Draw.Round(new RectangleF(0, 0, Width, Height), 14)) Region = new Region(p);
      life.Tick += (s, e) => { life.Stop(); Visible = false; };
    }

    public void Show(string title, string text, Color tint, string action, Action onAction, int seconds) {
      this.title = title ?? ""; this.text = text ?? ""; this.tint = tint;
      this.action = action ?? ""; this.onAction = onAction;
      life.Stop(); life.Interval = Math.Max(1, seconds) * 1000; life.Start();
      Visible = true;
      // It is added to the form after the page host, so it would sit behind it.
      BringToFront();
      Invalidate();
    }

    private bool HasAction { get { return action != "" && onAction != null; } }
    private RectangleF ActionR { get { return new RectangleF(Width - 84, 10, 70, 26); } }

    protected override void OnMouseMove(MouseEventArgs e) {
      bool o = HasAction && ActionR.Contains(e.Location);
      if (o != overAction) { overAction = o; Invalidate(); }
      base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { overAction = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
      // Any click dismisses it; a click on the action also runs it.
      bool act = HasAction && ActionR.Contains(e.Location);
      life.Stop(); Visible = false;
      if (act) onAction();
      base.OnMouseClick(e);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) life.Dispose();
      base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      g.Clear(Theme.Surface2);
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14))
      using (Pen pen = new Pen(Theme.Line2, 1.2f)) g.DrawPath(pen, p);
      using (GraphicsPath p = Draw.Round(new RectangleF(12, 14, 4, Height - 28), 2))
      using (SolidBrush b = new SolidBrush(tint)) g.FillPath(b, p);
      float tw = Width - 28 - (HasAction ? 96 : 16);
      Draw.Text(g, title, Theme.Bold, Theme.Text, new RectangleF(28, 10, tw, 26));
      TextRenderer.DrawText(g, text, Theme.Small, Rectangle.Round(new RectangleF(28, 38, Width - 44, Height - 44)), Theme.Muted,
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
      if (HasAction) {
        RectangleF a = ActionR;
        using (GraphicsPath p = Draw.Round(a, 13))
        using (SolidBrush b = new SolidBrush(Color.FromArgb(overAction ? 70 : 46, tint))) g.FillPath(b, p);
        Draw.Text(g, action, Theme.Bold, tint, a, true);
      }
    }
  }
}
