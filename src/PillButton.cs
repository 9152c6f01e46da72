/*
 * A pill-shaped button whose look comes from its kind, fixed at construction, and from its hover,
 * pressed, focus and enabled state. Mouse, focus, enable and text events update the two flags and
 * call Invalidate, and OnPaint redraws everything from these values. Enter and Space reach
 * OnClick, just as a mouse click does.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  internal enum BtnKind { Primary, Secondary, Ghost }

  // A rounded pill button: Primary is the amber gradient of the main action, Secondary a quiet
  // outlined one, Ghost only text until hovered. The look is that of the helper's choice buttons.
  internal class PillButton : SmoothControl {
    /// <summary>
    /// Readonly, so it picks one of the three paint branches in OnPaint for the button's whole
    /// life.
    /// </summary>
    private readonly BtnKind kind;
    /// <summary>
    /// Both flags only steer painting. down is set only by the left button and is cleared on mouse
    /// up, on leave and on an enabled change.
    /// </summary>
    private bool hover, down;

    public PillButton(string text, BtnKind kind) {
      this.kind = kind;
      Text = text;
      Font = Theme.Bold;
      Cursor = Cursors.Hand;
      Size = new Size(140, 40);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a press dragged off the button stops looking pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Clearing both flags keeps a disabled button from holding a stale hover or pressed look.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { hover = down = false; Invalidate(); base.OnEnabledChanged(e); }
    // Callers change Text without invalidating.
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    // Space and Enter press a focused button, so focusing one makes Enter mean it.
    protected override bool IsInputKey(Keys k) { return k == Keys.Return || k == Keys.Space || base.IsInputKey(k); }
    protected override void OnKeyDown(KeyEventArgs e) {
      // Calling OnClick directly raises Click without a mouse press, so down stays false and a key
      // press never draws the button pressed.
      if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
      base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
      bool h = hover && Enabled;
      Color label;
      // A radius of half the height turns both ends into semicircles. At the default height of 40,
      // r.Height is 38.5 and the radius is 19.25.
      using (GraphicsPath p = Draw.Round(r, r.Height / 2)) {
        if (kind == BtnKind.Primary) {
          // Hover mixes in some white and a disabled button mixes in the background. Pressing then
          // darkens either colour with black.
          Color a = Enabled ? Draw.Mix(Theme.Accent, Color.White, h ? 0.12 : 0) : Draw.Mix(Theme.Accent, Theme.Bg, 0.6);
          Color b = Enabled ? Draw.Mix(Theme.Accent2, Color.White, h ? 0.1 : 0) : Draw.Mix(Theme.Accent2, Theme.Bg, 0.6);
          if (down) { a = Draw.Mix(a, Color.Black, 0.1); b = Draw.Mix(b, Color.Black, 0.1); }
          // An angle of 0 runs the gradient horizontally, from a on the left to b on the right.
          using (var lb = new LinearGradientBrush(new RectangleF(r.X - 1, r.Y, r.Width + 2, r.Height), a, b, 0f)) g.FillPath(lb, p);
          label = Enabled ? Color.FromArgb(29, 21, 13) : Draw.Mix(Color.FromArgb(29, 21, 13), Theme.Muted, 0.3);
        } else if (kind == BtnKind.Secondary) {
          using (var b = new SolidBrush(down ? Theme.Line2 : h ? Theme.Line : Theme.Surface)) g.FillPath(b, p);
          using (var pen = new Pen(h ? Theme.Line2 : Theme.Line, 1.2f)) g.DrawPath(pen, p);
          label = Enabled ? Theme.Text : Draw.Mix(Theme.Muted, Theme.Bg, 0.4);
        } else {
          // Ghost is filled only while hovered, so at rest only its label shows.
          if (h) using (var b = new SolidBrush(down ? Theme.Line : Theme.Surface2)) g.FillPath(b, p);
          label = !Enabled ? Draw.Mix(Theme.Muted, Theme.Bg, 0.4) : h ? Theme.Text : Theme.Muted;
        }
        // The focus ring is drawn last, over the fill and outline. Primary uses the text colour
        // because an accent ring would not stand out on its accent gradient.
        if (Focused && ShowFocusCues && Enabled)
          using (var pen = new Pen(kind == BtnKind.Primary ? Theme.Text : Theme.Accent, 1.6f)) g.DrawPath(pen, p);
      }
      Draw.Text(g, Text, Font, label, new RectangleF(8, 0, Width - 16, Height), true);
    }
  }
}
