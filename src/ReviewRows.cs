using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // One row per search of the run on screen: its tile, name, status, progress, and once saved a
  // link to the report. The caller shares the Item objects with its run and invalidates after
  // changing them.
  internal class ReviewRows : SmoothControl {
    public class Item {
      public Role Role;
      public Color Tint;
      public RunState State;
      // A new item has no status until the first tick, and no file until its report is saved.
      public string Status = "", File;
      public double Value;
    }

    public readonly List<Item> Items = new List<Item>();
    // A click on a saved report's name: the file, or the folder of a submittal.
    public event Action<Item> Open;
    // Four rows of 54 fill the space between the fan card and the buttons.
    private const int RowH = 54;
    private int hotLink = -1;

    public ReviewRows() { Font = Theme.Body; Height = RowH; }

    public void Fit() { Height = Items.Count * RowH; Invalidate(); }

    private static string LinkText(Item it) { return "Open  " + Path.GetFileName(it.File.TrimEnd('\\', '/')); }
    private RectangleF LinkR(int i) {
      float w = Math.Min(224, TextRenderer.MeasureText(LinkText(Items[i]), Theme.Bold).Width + 4);
      return new RectangleF(Width - 16 - w, i * RowH + 14, w, 26);
    }
    private int LinkAt(Point p) {
      int i = p.Y / RowH;
      return i >= 0 && i < Items.Count && Items[i].File != null && LinkR(i).Contains(p) ? i : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      int i = LinkAt(e.Location);
      if (i != hotLink) { hotLink = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
      base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hotLink = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
      int i = LinkAt(e.Location);
      if (i >= 0 && Open != null) Open(Items[i]);
      base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      for (int i = 0; i < Items.Count; i++) {
        Item it = Items[i];
        RectangleF r = new RectangleF(0.5f, i * RowH + 2.5f, Width - 1.5f, RowH - 6);
        // running amber, ready green, failed red, cancelled or skipped grey
        Color tone = Theme.Kind(RunStates.Tone(it.State));
        bool ended = RunStates.IsEnded(it.State);
        using (GraphicsPath p = Draw.Round(r, 12)) {
          using (SolidBrush b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
          using (Pen pen = new Pen(Theme.Line, 1.2f)) g.DrawPath(pen, p);
        }
        TileIcon.Tile(g, new RectangleF(r.X + 10, r.Y + 7, 34, 34), it.Role.Key, it.Tint);
        float tw = Width - 58 - 260;
        Draw.Text(g, it.Role.Label, Theme.Bold, Theme.Text, new RectangleF(58, r.Y + 3, tw, 22));
        Draw.Text(g, it.Status ?? "", Theme.Small, ended ? tone : Theme.Muted, new RectangleF(58, r.Y + 24, tw, 20));

        if (it.File != null) {
          RectangleF l = LinkR(i);
          Draw.Text(g, LinkText(it), Theme.Bold, Theme.Accent, l);
          if (i == hotLink) using (Pen pen = new Pen(Theme.Accent, 1f)) g.DrawLine(pen, l.X, l.Bottom - 3, l.Right - 4, l.Bottom - 3);
        } else {
          RectangleF bar = new RectangleF(Width - 240, r.Y + r.Height / 2 - 3, 176, 6);
          using (GraphicsPath p = Draw.Round(bar, 3)) using (SolidBrush b = new SolidBrush(Theme.Line)) g.FillPath(b, p);
          float v = (float)Math.Max(0, Math.Min(1, it.Value));
          if (v > 0) using (GraphicsPath p = Draw.Round(new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * v), bar.Height), 3))
            using (SolidBrush b = new SolidBrush(tone)) g.FillPath(b, p);
          Draw.Text(g, (int)Math.Round(v * 100) + "%", Theme.Small, Theme.Muted, new RectangleF(Width - 56, r.Y, 44, r.Height));
        }
      }
    }
  }
}
