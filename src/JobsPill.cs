using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // The button at the top right that keeps track of the jobs: "1 running  ·  2 done".
  // A click opens the jobs popover (MainForm.ShowJobs).
  internal class JobsPill : SmoothControl {
    private const int MaxW = 156, FlashMs = 1600;
    private string text = "";
    private bool running, hover;
    private Color flash;
    private DateTime flashAt = DateTime.MinValue;
    private readonly Timer pulse = new Timer { Interval = 40 };
    // Stamped by the popover when it closes. A click on the pill while the popover is open first
    // closes it (Deactivate), and without this the same click would open it again.
    internal DateTime ClosedAt = DateTime.MinValue;

    public JobsPill() {
      Size = new Size(110, 32);
      Cursor = Cursors.Hand;
      Font = Theme.Small;
      // Nothing to track until the first job starts.
      Visible = false;
      pulse.Tick += (s, e) => { if ((DateTime.Now - flashAt).TotalMilliseconds > FlashMs) pulse.Stop(); Invalidate(); };
    }

    public void Set(int running, int finished) {
      var parts = new List<string>();
      if (running > 0) parts.Add(running + " running");
      if (finished > 0) parts.Add(finished + " done");
      string t = string.Join("  ·  ", parts);
      Visible = t != "";
      // Called on every 250 ms tick, so it only repaints and resizes on a real change. The new
      // width raises SizeChanged, and the title bar re-places the pill by its right edge.
      if (t == text && (running > 0) == this.running) return;
      text = t; this.running = running > 0;
      Width = Math.Min(MaxW, TextRenderer.MeasureText(t, Font).Width + 42);
      Invalidate();
    }

    // A short glow in c that fades out, so the eye finds the pill when a job starts or ends.
    public void Flash(Color c) {
      flash = c; flashAt = DateTime.Now;
      pulse.Start();
      Invalidate();
    }

    // The title bar re-places the pill on SizeChanged. Raised from inside the resize, Mono then
    // puts back the old left edge, and a wider pill lay over the window buttons; so it is raised
    // once the resize is done.
    protected override void OnSizeChanged(EventArgs e) {
      if (IsHandleCreated) BeginInvoke(new Action(() => base.OnSizeChanged(e))); else base.OnSizeChanged(e);
    }

    protected override void OnClick(EventArgs e) {
      if ((DateTime.Now - ClosedAt).TotalMilliseconds < 250) return;
      base.OnClick(e);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void Dispose(bool disposing) {
      if (disposing) pulse.Dispose();
      base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      // k runs from 1 at the flash down to 0 over FlashMs.
      double k = Math.Max(0, 1 - (DateTime.Now - flashAt).TotalMilliseconds / FlashMs);
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1.5f) / 2)) {
        using (SolidBrush b = new SolidBrush(Draw.Mix(hover ? Theme.Line : Theme.Surface2, flash, 0.25 * k))) g.FillPath(b, p);
        using (Pen pen = new Pen(Draw.Mix(hover ? Theme.Line2 : Theme.Line, flash, k), 1.2f + (float)k)) g.DrawPath(pen, p);
      }
      // The dot is amber while anything runs and green once everything has finished.
      using (SolidBrush b = new SolidBrush(running ? Theme.Accent : Theme.Good)) g.FillEllipse(b, 13, Height / 2f - 4, 8, 8);
      Draw.Text(g, text, Font, Theme.Text, new RectangleF(27, 0, Width - 35, Height));
    }
  }

  // The jobs popover under the pill: one live row per job, then "+ Start another job".
  // Frameless and rounded like PickerPopup.
  internal class JobsPopup : Form {
    public class Entry {
      public string Title, Line;
      public double Value;
      // 0 running, 1 every report saved, 2 partial, failed or stopped.
      public int State;
      public bool Current;
    }

    private const int RowH = 58, FootH = 44, Pad = 6;
    private readonly JobsPill anchor;
    private readonly Func<List<Entry>> entries;
    private readonly Action<int> pick;
    private readonly Timer poll = new Timer { Interval = 500 };
    private List<Entry> list;
    // Row under the mouse; -1 is the footer, -2 nothing.
    private int hover = -2;

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    public JobsPopup(JobsPill anchor, Func<List<Entry>> entries, Action<int> pick) {
      this.anchor = anchor; this.entries = entries; this.pick = pick;
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Theme.Surface;
      Font = Theme.Body;
      KeyPreview = true;
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      list = entries();
      Place();
      // The lines are live (percent, elapsed time), so they are read again while it is open.
      // Row i stays the caller's index i, which is what pick receives.
      poll.Tick += (s, e) => { var now = entries(); bool resize = now.Count != list.Count; list = now; if (resize) Place(); Invalidate(); };
      poll.Start();
      Deactivate += (s, e) => Close();
      FormClosed += (s, e) => { poll.Stop(); anchor.ClosedAt = DateTime.Now; };
      HandleCreated += (s, e) => DarkMode.Window(this);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) poll.Dispose();
      base.Dispose(disposing);
    }

    private void Place() {
      Size = new Size(360, list.Count * RowH + FootH + Pad * 2);
      // Right-aligned to the pill, 6 px below it; flipped above it if it would leave the working
      // area, and pushed back inside it sideways.
      Point at = anchor.PointToScreen(new Point(anchor.Width - Width, anchor.Height + 6));
      Rectangle work = Screen.FromControl(anchor).WorkingArea;
      if (at.Y + Height > work.Bottom) at = anchor.PointToScreen(new Point(anchor.Width - Width, -Height - 6));
      at.X = Math.Max(work.Left, Math.Min(at.X, work.Right - Width));
      Location = at;
      // Region keeps its own copy, so the handle is deleted here.
      IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 28, 28);
      Region = Region.FromHrgn(rgn);
      DeleteObject(rgn);
    }

    private int At(Point p) {
      if (p.Y < Pad) return -2;
      int i = (p.Y - Pad) / RowH;
      if (i < list.Count) return i;
      return p.Y < Pad + list.Count * RowH + FootH ? -1 : -2;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      int i = At(e.Location);
      if (i != hover) { hover = i; Invalidate(); }
      Cursor = i > -2 ? Cursors.Hand : Cursors.Default;
      base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -2; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
      int i = At(e.Location);
      // Closing first, as PickerPopup does, so the page the pick shows is not under a closing
      // popover.
      if (i > -2) { Close(); pick(i); }
      base.OnMouseClick(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Escape) Close();
      base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      g.Clear(Theme.Surface);
      using (GraphicsPath p = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14))
      using (Pen pen = new Pen(Theme.Line2, 1.2f)) g.DrawPath(pen, p);

      for (int i = 0; i < list.Count; i++) {
        Entry en = list[i];
        RectangleF r = new RectangleF(Pad, Pad + i * RowH, Width - Pad * 2 - 1, RowH - 4);
        Color tone = Theme.Kind(en.State + 1);
        if (en.Current || i == hover) using (GraphicsPath p = Draw.Round(r, 10)) {
          using (SolidBrush b = new SolidBrush(en.Current ? Draw.Mix(Theme.Surface2, Theme.Accent, 0.1) : Theme.Surface2)) g.FillPath(b, p);
          if (en.Current) using (Pen pen = new Pen(Theme.Accent, 1.4f)) g.DrawPath(pen, p);
        }
        using (SolidBrush b = new SolidBrush(tone)) g.FillEllipse(b, r.X + 12, r.Y + 13, 8, 8);
        Draw.Text(g, en.Title ?? "", Theme.Bold, Theme.Text, new RectangleF(r.X + 28, r.Y + 4, r.Width - 40, 22));
        Draw.Text(g, en.Line ?? "", Theme.Small, Theme.Muted, new RectangleF(r.X + 28, r.Y + 25, r.Width - 40, 18));
        // a thin progress line in the state's colour
        RectangleF track = new RectangleF(r.X + 28, r.Bottom - 9, r.Width - 44, 3);
        using (SolidBrush b = new SolidBrush(Theme.Line)) g.FillRectangle(b, track);
        using (SolidBrush b = new SolidBrush(tone)) g.FillRectangle(b, track.X, track.Y, track.Width * (float)Math.Max(0, Math.Min(1, en.Value)), track.Height);
      }
      RectangleF f = new RectangleF(Pad, Pad + list.Count * RowH, Width - Pad * 2 - 1, FootH - 4);
      if (hover == -1) using (GraphicsPath p = Draw.Round(f, 10)) using (SolidBrush b = new SolidBrush(Theme.Surface2)) g.FillPath(b, p);
      Draw.Text(g, "+  Start another job", Theme.Bold, Theme.Accent, new RectangleF(f.X + 28, f.Y, f.Width - 40, f.Height));
    }
  }
}
