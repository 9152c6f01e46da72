/*
 * Implements a themed dropdown: Picker paints a rounded trigger showing Items[SelectedIndex], and
 * a click or key opens a PickerPopup form just below it, or above it near the screen bottom. The
 * popup reads the owner's Items and SelectedIndex to paint, and a pick writes SelectedIndex back,
 * which raises SelectedIndexChanged. The popup's FormClosed handler clears Picker's open flag and
 * stamps closedAt, which blocks a reopen in the instant after closing. Items must be filled before
 * the list can open, since an empty list never shows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // A dropdown: a rounded trigger button that opens a custom popup list
  // styled like the rest of the program.
  internal class Picker : SmoothControl {
    public event EventHandler SelectedIndexChanged;

    /// <summary>
    /// Editing Items does not repaint or adjust the selection, and painting guards against an index
    /// that has fallen out of range.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Items = new System.Collections.Generic.List<string>();
    /// <summary>
    /// -1 means nothing is chosen, and the trigger then shows no text.
    /// </summary>
    private int selected = -1;

    public Picker() {
      Size = new Size(260, 40);
      Cursor = Cursors.Hand;
      TabStop = true;
      Font = Theme.Body;
    }

    public int SelectedIndex {
      get { return selected; }
      set {
        // Out-of-range and unchanged values are ignored, so the event fires only on a real change;
        // with 3 items a value of 3 is dropped, while -1 clears the selection.
        if (value < -1 || value >= Items.Count || value == selected) return;
        selected = value;
        Invalidate();
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// open stays true while the popup is showing and drives the accent border, the hover fill and
    /// the upward chevron.
    /// </summary>
    private bool hover, open;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left) ShowList();
    }
    protected override bool IsInputKey(Keys k) {
      // Arrow keys would otherwise move focus between controls; claiming them routes them to
      // OnKeyDown.
      if (k == Keys.Up || k == Keys.Down) return true;
      return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (!Enabled) return;
      // From -1, Down selects item 0 and Up does nothing; the ends of the list do not wrap.
      if (e.KeyCode == Keys.Down && selected < Items.Count - 1) SelectedIndex = selected + 1;
      else if (e.KeyCode == Keys.Up && selected > 0) SelectedIndex = selected - 1;
      else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space || e.KeyCode == Keys.F4) ShowList();
      base.OnKeyDown(e);
    }

    // hiding the popup re-activates this window, which would immediately
    // reopen it; remembering the last close swallows that instant re-click
    private DateTime closedAt = DateTime.MinValue;

    private void ShowList() {
      if (!Enabled || open || Items.Count == 0) return;
      if ((DateTime.Now - closedAt).TotalMilliseconds < 250) return;
      Focus();
      open = true;
      Invalidate();
      var pop = new PickerPopup(this, selected);
      // This runs however the popup closes, whether by a pick, Escape or losing activation.
      pop.FormClosed += delegate { open = false; closedAt = DateTime.Now; Invalidate(); };
      // Shown as owned by the containing form, so the popup stays above it.
      pop.Show(FindForm());
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      // The half-pixel inset centres the one-pixel stroke on pixels; radius 14 matches the popup's
      // 28-wide corner ellipse.
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14)) {
        using (SolidBrush b = new SolidBrush(!Enabled ? Theme.Surface : hover || open ? Theme.Line : Theme.Surface2)) g.FillPath(b, p);
        using (Pen pen = new Pen(open || (Focused && ShowFocusCues && Enabled) ? Theme.Accent : hover && Enabled ? Theme.Line2 : Theme.Line, open ? 1.6f : 1.2f)) g.DrawPath(pen, p);
      }
      string text = selected >= 0 && selected < Items.Count ? Items[selected] : "";
      // The text box spans 16 to Width-36, which leaves room for the chevron centred at Width-22;
      // at the default width of 260 the text ends at 224 and the chevron spans 233 to 243.
      Draw.Text(g, text, Font, Enabled ? Theme.Text : Draw.Mix(Theme.Muted, Theme.Bg, 0.4), new RectangleF(16, 0, Width - 52, Height), false, false);

      // chevron
      float cx = Width - 22, cy = Height / 2f;
      // The chevron is 10 wide and 5 tall and points up while the list is open.
      using (Pen pen = new Pen(Enabled ? (open ? Theme.Accent : Theme.Muted) : Theme.Line2, 2f) {
        StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        g.DrawLines(pen, open ? new[] { new PointF(cx - 5, cy + 2.5f), new PointF(cx, cy - 2.5f), new PointF(cx + 5, cy + 2.5f) }
                              : new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) });
    }
  }

  // the list the Picker opens: frameless and rounded
  internal class PickerPopup : Form {
    /// <summary>
    /// Popup height is Items.Count*RowH + 2*Pad, so 3 items give 132 pixels.
    /// </summary>
    private const int RowH = 40, Pad = 6;
    private readonly Picker owner;
    /// <summary>
    /// Highlighted row used by the keys and painting; it starts at the current selection, or row 0
    /// when nothing is selected.
    /// </summary>
    private int hover;

    public PickerPopup(Picker owner, int current) {
      this.owner = owner;
      this.hover = Math.Max(0, current);
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Theme.Surface;
      Font = Theme.Body;
      KeyPreview = true;
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Size = new Size(owner.Width, owner.Items.Count * RowH + Pad * 2);

      // Placed 6 pixels below the trigger; if that would cross the bottom of the working area, it
      // moves to end 6 pixels above the trigger instead.
      Point screen = owner.PointToScreen(new Point(0, owner.Height + 6));
      Rectangle work = Screen.FromControl(owner).WorkingArea;
      if (screen.Y + Height > work.Bottom) screen = owner.PointToScreen(new Point(0, -Height - 6));
      Location = screen;
      // CreateRoundRectRgn leaves out the right and bottom edges, hence the +1. An ellipse of 28
      // matches the radius 14 of the painted border.
      // Region keeps its own copy, so the handle is deleted here.
      IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 28, 28);
      Region = Region.FromHrgn(rgn);
      DeleteObject(rgn);
      // Clicking anywhere else closes the list, and this is the close that Picker's closedAt
      // window absorbs.
      Deactivate += (s, e) => Close();
      HandleCreated += (s, e) => DarkMode.Window(this);
    }
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    private int At(Point pt) {
      // The Pad check is needed because integer division truncates toward zero: y=3 gives (3-6)/40
      // = 0, which would otherwise count as row 0. y=50 gives (50-6)/40 = 1.
      int i = (pt.Y - Pad) / RowH;
      return pt.Y < Pad || i < 0 || i >= owner.Items.Count ? -1 : i;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      int i = At(e.Location);
      // Over the padding the last highlight is kept rather than cleared.
      if (i >= 0 && i != hover) { hover = i; Invalidate(); }
      Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
      base.OnMouseMove(e);
    }
    protected override void OnMouseClick(MouseEventArgs e) {
      int i = At(e.Location);
      if (i >= 0) Pick(i);
      base.OnMouseClick(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Escape) Close();
      else if (e.KeyCode == Keys.Down) { hover = Math.Min(owner.Items.Count - 1, hover + 1); Invalidate(); }
      else if (e.KeyCode == Keys.Up) { hover = Math.Max(0, hover - 1); Invalidate(); }
      else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) Pick(hover);
      base.OnKeyDown(e);
    }
    /// <summary>
    /// Closing first runs the FormClosed handler, so the Picker is marked closed before
    /// SelectedIndexChanged handlers run; focus then goes back to the trigger.
    /// </summary>
    private void Pick(int i) {
      Close();
      owner.SelectedIndex = i;
      owner.Focus();
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      g.Clear(Theme.Surface);
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14))
      using (Pen pen = new Pen(Theme.Line2, 1.2f)) g.DrawPath(pen, p);

      for (int i = 0; i < owner.Items.Count; i++) {
        // Rows are RowH-2 tall, leaving a 2-pixel gap, and one pixel narrower so the highlight
        // stays clear of the border.
        RectangleF r = new RectangleF(Pad, Pad + i * RowH, Width - Pad * 2 - 1, RowH - 2);
        // The check mark follows the owner's actual selection, not the keyboard highlight.
        bool on = i == owner.SelectedIndex;
        if (i == hover) using (GraphicsPath p = Draw.Round(r, 10))
          using (SolidBrush b = new SolidBrush(Theme.Surface2)) g.FillPath(b, p);
        if (on) {
          // drawn check mark
          using (Pen k = new Pen(Theme.Accent, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(k, new[] { new PointF(r.X + 12, r.Y + r.Height / 2f), new PointF(r.X + 16, r.Y + r.Height / 2f + 4f),
                                   new PointF(r.X + 23, r.Y + r.Height / 2f - 4f) });
        }
        // Every label starts 34 pixels in, so text lines up whether or not the row carries a check
        // mark.
        Draw.Text(g, owner.Items[i], on ? Theme.Bold : Theme.Body, on ? Theme.Text : i == hover ? Theme.Text : Theme.Muted,
          new RectangleF(r.X + 34, r.Y, r.Width - 40, r.Height), false, false);
      }
    }
  }
}
