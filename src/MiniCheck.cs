using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // A small checkbox with its text, drawn like the Picker's check mark.
  internal class MiniCheck : SmoothControl {
    public event EventHandler CheckedChanged;
    private bool on, hover;

    public MiniCheck(string text) {
      Text = text;
      Font = Theme.Body;
      Cursor = Cursors.Hand;
      // Wide enough for its text when the caller gives no Size (the "keep files" box).
      Size = new Size(28 + TextRenderer.MeasureText(text ?? "", Font).Width, 24);
    }

    // Set from code it raises CheckedChanged only on a real change and never Click, so callers
    // can set boxes in bulk behind their own guard.
    public bool Checked {
      get { return on; }
      set {
        if (value == on) return;
        on = value;
        Invalidate();
        if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
      }
    }

    // A click toggles first, so Click handlers read the new value.
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
      base.OnKeyDown(e);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      var box = new RectangleF(3.5f, (Height - 17) / 2f, 16, 16);
      using (GraphicsPath p = Draw.Round(box, 5)) {
        using (var b = new SolidBrush(on ? Theme.Accent : hover ? Theme.Line : Theme.Surface2)) g.FillPath(b, p);
        using (var pen = new Pen(Focused && ShowFocusCues ? Theme.Accent : on ? Theme.Accent : hover ? Theme.Line2 : Theme.Line, 1.2f)) g.DrawPath(pen, p);
      }
      if (on)
        using (var k = new Pen(Color.FromArgb(29, 21, 13), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
          g.DrawLines(k, new[] { new PointF(box.X + 4, box.Y + 8.5f), new PointF(box.X + 7, box.Y + 11.5f), new PointF(box.X + 12, box.Y + 5) });
      Draw.Text(g, Text, Font, on || hover ? Theme.Text : Theme.Muted, new RectangleF(28, 0, Width - 28, Height));
    }
  }
}
