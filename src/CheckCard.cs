using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // A selectable card: icon, title, description and a check box, or a radio dot for a card of a
  // pick-one group. It also holds controls, such as the model Picker on the AI cards.
  internal class CheckCard : SmoothControl {
    public event EventHandler CheckedChanged;
    // "C" or "G" draws the AI badge; a role key draws that role's tile.
    public string IconKind;
    public Color Tint = Theme.Accent;
    // Where the text stops, to leave room for a child control; 0 means up to the check box.
    public int TextRight;
    // Written by callers, who invalidate after; "\n" starts a new line.
    public string Desc;
    // A small green tag after the title ("done for this job"), or null.
    public string Badge;

    private readonly string title;
    private readonly bool group;
    private bool on, hover;

    public CheckCard(string title, string desc, bool group = false) {
      this.title = title; Desc = desc; this.group = group;
      Size = new Size(436, 100);
      Cursor = Cursors.Hand;
      TabStop = true;
      Font = Theme.Body;
    }

    public bool Checked {
      get { return on; }
      set {
        // Only a real change raises the event. The AI cards uncheck each other from their
        // handlers, which would go round for ever otherwise.
        if (value == on) return;
        on = value;
        Invalidate();
        if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
      }
    }

    // A click on a child (the Picker) does not reach here. A radio card clicked again is
    // unchecked too, so no AI may be picked (the choose page then asks for one); the caller
    // unchecks the other card of the pair.
    private void Toggle() { if (Enabled) Checked = !on; }
    protected override void OnClick(EventArgs e) { Focus(); Toggle(); base.OnClick(e); }
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) Toggle(); base.OnKeyDown(e); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      bool hot = hover && Enabled;
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16)) {
        using (SolidBrush b = new SolidBrush(on ? Draw.Mix(Theme.Surface, Tint, 0.08) : hot ? Theme.Surface2 : Theme.Surface)) g.FillPath(b, p);
        using (Pen pen = new Pen(on ? Tint : Focused && ShowFocusCues ? Theme.Accent : hot ? Theme.Line2 : Theme.Line, on ? 1.6f : 1.2f)) g.DrawPath(pen, p);
      }
      RectangleF icon = new RectangleF(18, 18, 48, 48);
      if (IconKind == "C" || IconKind == "G") Draw.AiBadge(g, icon, IconKind, true);
      else TileIcon.Tile(g, icon, IconKind, Tint);

      int right = TextRight > 0 ? TextRight : Width - 56;
      Draw.Text(g, title, Theme.Title, Theme.Text, new RectangleF(80, 14, right - 80, 28));
      if (!string.IsNullOrEmpty(Badge)) {
        float x = 80 + TextRenderer.MeasureText(title, Theme.Title).Width + 8;
        RectangleF r = new RectangleF(x, 18, TextRenderer.MeasureText(Badge, Theme.Tiny).Width + 16, 20);
        using (GraphicsPath p = Draw.Round(r, 8)) using (SolidBrush b = new SolidBrush(Color.FromArgb(46, Theme.Good))) g.FillPath(b, p);
        Draw.Text(g, Badge, Theme.Tiny, Theme.Good, r, true);
      }
      TextRenderer.DrawText(g, Desc ?? "", Theme.Small, new Rectangle(80, 44, right - 80, Height - 50), Theme.Muted,
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

      // the check box, or the radio dot for a group
      RectangleF c = new RectangleF(Width - 40, 18, 22, 22);
      if (group) {
        using (Pen pen = new Pen(on ? Tint : Theme.Line2, 1.6f)) g.DrawEllipse(pen, c);
        if (on) using (SolidBrush b = new SolidBrush(Tint)) g.FillEllipse(b, c.X + 5, c.Y + 5, 12, 12);
      } else using (GraphicsPath p = Draw.Round(c, 7)) {
        if (on) {
          using (SolidBrush b = new SolidBrush(Tint)) g.FillPath(b, p);
          using (Pen k = new Pen(Color.FromArgb(29, 21, 13), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(k, new[] { new PointF(c.X + 6, c.Y + 11.5f), new PointF(c.X + 9.5f, c.Y + 15f), new PointF(c.X + 16, c.Y + 7.5f) });
        } else using (Pen pen = new Pen(Theme.Line2, 1.6f)) g.DrawPath(pen, p);
      }
      // A signed-out AI's card is greyed over, so it reads as not pickable.
      if (!Enabled) using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16))
        using (SolidBrush b = new SolidBrush(Color.FromArgb(130, Theme.Bg))) g.FillPath(b, p);
    }
  }

  // A tinted rounded tile with a role's glyph, as on the submittal card.
  internal class TileIcon : SmoothControl {
    public string Kind;
    public Color Tint = Theme.Accent;

    public TileIcon() { Size = new Size(48, 48); }

    protected override void OnPaint(PaintEventArgs e) {
      Draw.Smooth(e.Graphics);
      Tile(e.Graphics, new RectangleF(0, 0, Width - 1, Height - 1), Kind, Tint);
    }

    // Shared with CheckCard and ReviewRows, so a search has the same mark everywhere.
    // The glyphs are drawn on a 48-unit square scaled to r.
    internal static void Tile(Graphics g, RectangleF r, string kind, Color tint) {
      using (GraphicsPath p = Draw.Round(r, r.Width * 0.3f)) using (SolidBrush b = new SolidBrush(Color.FromArgb(40, tint))) g.FillPath(b, p);
      float u = r.Width / 48f, cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
      using (Pen pen = new Pen(tint, 2.4f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
        switch (kind) {
          case "est": // what to bid
            Draw.Text(g, "$", Theme.Icon, tint, r, true);
            break;
          case "eng": // approvals: a tick in a ring
            g.DrawEllipse(pen, cx - 11 * u, cy - 11 * u, 22 * u, 22 * u);
            g.DrawLines(pen, new[] { new PointF(cx - 5 * u, cy), new PointF(cx - 1 * u, cy + 4 * u), new PointF(cx + 5.5f * u, cy - 4 * u) });
            break;
          case "inp": // the awarded job's check list
            for (int i = -1; i <= 1; i++) {
              g.DrawLine(pen, cx - 10 * u, cy + i * 7 * u, cx - 8 * u, cy + i * 7 * u);
              g.DrawLine(pen, cx - 3 * u, cy + i * 7 * u, cx + 10 * u, cy + i * 7 * u);
            }
            break;
          case "bod": // becoming the basis of design: a target
            g.DrawEllipse(pen, cx - 11 * u, cy - 11 * u, 22 * u, 22 * u);
            g.DrawEllipse(pen, cx - 4.5f * u, cy - 4.5f * u, 9 * u, 9 * u);
            break;
          default: // the submittal package: a page with a folded corner
            g.DrawLines(pen, new[] { new PointF(cx + 3 * u, cy - 11 * u), new PointF(cx - 8 * u, cy - 11 * u), new PointF(cx - 8 * u, cy + 11 * u),
                                     new PointF(cx + 9 * u, cy + 11 * u), new PointF(cx + 9 * u, cy - 5 * u), new PointF(cx + 3 * u, cy - 11 * u),
                                     new PointF(cx + 3 * u, cy - 5 * u), new PointF(cx + 9 * u, cy - 5 * u) });
            break;
        }
      }
    }
  }
}
