using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  // Cue at rest: the fan turning slowly and blinking now and then, at the given scale of its
  // 140 x 152 figure. Clicks and drags are the parent's to handle.
  internal class Mascot : SmoothControl {
    private readonly float scale;
    private readonly Timer tick = new Timer { Interval = 50 };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double angle, last;

    public Mascot(float scale) {
      this.scale = scale;
      Size = new Size((int)Math.Ceiling(140 * scale), (int)Math.Ceiling(152 * scale));
      SetStyle(ControlStyles.Selectable, false);
      TabStop = false;
      tick.Tick += delegate {
        double now = clock.Elapsed.TotalSeconds;
        angle += 0.8 * Math.Min(0.2, now - last);
        last = now;
        Invalidate();
      };
    }

    // Turns only while it can be seen.
    protected override void OnVisibleChanged(EventArgs e) { tick.Enabled = Visible; base.OnVisibleChanged(e); }
    protected override void OnHandleCreated(EventArgs e) { tick.Enabled = Visible; base.OnHandleCreated(e); }

    protected override void Dispose(bool disposing) {
      if (disposing) tick.Dispose();
      base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Draw.Smooth(g);
      // A 0.15 s blink every 4 s.
      bool blink = clock.Elapsed.TotalSeconds % 4 > 3.85;
      Draw.CueFan(g, 0, 0, scale, angle, 0, blink, false, 0.1f, 0, 0);
    }
  }
}
