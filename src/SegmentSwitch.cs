/*
 * A pill-shaped selector over string items. Mouse clicks, the Left and Right keys and code all go
 * through Selected, which repaints and raises Changed. At turns a pointer x into an item index for
 * both hovering and clicking. Hover, focus and enabled state only change how it is painted, so
 * their handlers just invalidate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // A pill split into one segment per item; the selected one is lit. Plan review / Submittal.
  internal class SegmentSwitch : SmoothControl {
    public event EventHandler Changed;
    public string[] Items = new string[0];
    /// <summary>
    /// selected starts at 0 even while Items is empty; hover is -1 when the pointer is over no
    /// item.
    /// </summary>
    private int selected, hover = -1;

    public SegmentSwitch() {
      Size = new Size(252, 36);
      Cursor = Cursors.Hand;
      TabStop = true;
      Font = Theme.Bold;
    }

    public int Selected {
      get { return selected; }
      set {
        // Out-of-range values and the current value are ignored. A change made from code raises
        // Changed too: the demo leaves submittal mode only through it.
        if (value < 0 || value >= Items.Length || value == selected) return;
        selected = value;
        Invalidate();
        if (Changed != null) Changed(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// The index is x times the item count divided by the width, then clamped. With Width 252 and
    /// two items, x=130 gives 260/252=1 and x=125 gives 250/252=0. Math.Max(1, Width) keeps a zero
    /// width from dividing by zero.
    /// </summary>
    private int At(Point p) { return Items.Length == 0 ? -1 : Math.Max(0, Math.Min(Items.Length - 1, p.X * Items.Length / Math.Max(1, Width))); }
    protected override void OnMouseMove(MouseEventArgs e) { int i = At(e.Location); if (i != hover) { hover = i; Invalidate(); } base.OnMouseMove(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) { Focus(); int i = At(e.Location); if (i >= 0) Selected = i; }
      base.OnMouseDown(e);
    }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Without this, Windows Forms would use the arrow keys to move focus, and OnKeyDown would
    /// never see them.
    /// </summary>
    protected override bool IsInputKey(Keys k) {
      if (k == Keys.Left || k == Keys.Right) return true;
      return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      // At either end this asks for -1 or Items.Length, which the setter ignores, so the selection
      // stops there instead of wrapping.
      if (e.KeyCode == Keys.Left) Selected = selected - 1;
      else if (e.KeyCode == Keys.Right) Selected = selected + 1;
      base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
      using (GraphicsPath p = Draw.Round(track, track.Height / 2)) {
        using (SolidBrush b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
        using (Pen pen = new Pen(Focused && ShowFocusCues ? Theme.Accent : Theme.Line, 1.2f)) g.DrawPath(pen, p);
      }
      if (Items.Length == 0) return;
      // The segments share the width less 4 px on each side. At 252 px with two items, each is 122
      // wide, starting at x 4 and 126.
      float w = (Width - 8f) / Items.Length;
      for (int i = 0; i < Items.Length; i++) {
        RectangleF r = new RectangleF(4 + i * w, 4, w, Height - 8);
        bool on = i == selected;
        // The lit segment wears the primary button's gradient and dark label.
        if (on) using (GraphicsPath p = Draw.Round(r, r.Height / 2))
          using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(r.X - 1, r.Y, r.Width + 2, r.Height), Theme.Accent, Theme.Accent2, 0f)) g.FillPath(b, p);
        Draw.Text(g, Items[i], Font, on ? Color.FromArgb(29, 21, 13) : i == hover && Enabled ? Theme.Text : Theme.Muted, r, true);
      }
    }
  }
}
