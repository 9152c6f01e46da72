/*
 * Animates a progress bar as smoke that a fan pushes through a duct made of a short vertical drop,
 * a quarter-turn corner and a long horizontal run. A 33 ms timer calls Step, which eases the shown
 * progress, fan speed and displayed percent toward the public Target, Done, Failed and Status
 * fields. Step also advances the puffs, notch pulses, rings, confetti and background motes, then
 * invalidates. OnPaint reads that same state to draw the duct, smoke, fan, rolling percent and
 * status line. Puffs live in a path distance that At turns into screen points. Jump sets the state
 * at once without easing, and the puff sprites and duct outlines are cached until the failure
 * colour or the width changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace CyreVan.AISearch {
  /// <summary>
  /// An animated progress display: a fan drives smoke along a duct. Paddle speed and
  /// the smoke's flow answer to the progress. At 100% the smoke runs out of the whole
  /// duct with rings and confetti and the fan slows to a stop. On a failure it winds
  /// down. Only alive while shown and running.
  /// </summary>
  internal class FanProgress : SmoothControl {
    /// <summary>
    /// Fill for the duct's interior, and also the colour of the mask that hides the duct ahead of
    /// the smoke front.
    /// </summary>
    static readonly Color Channel = Color.FromArgb(11, 15, 21);
    /// <summary>
    /// Confetti colours, handed out in turn by piece index in Celebrate.
    /// </summary>
    static readonly Color[] Party = { Theme.Accent, Theme.Good, Theme.Pink, Theme.Sky, Theme.Accent2 };

    /// <summary>
    /// Goal for the eased progress. Step uses it as given; only Jump clamps it to 0..1.
    /// </summary>
    public double Target;
    /// <summary>
    /// Once set, Step drives the goal to 1 and fires Celebrate on the first step that sees it;
    /// clearing it re-arms the celebration.
    /// </summary>
    public bool Done;
    /// <summary>
    /// Stops puff emission, winds the fan down and recolours the smoke; Done takes precedence over
    /// it in Step.
    /// </summary>
    public bool Failed;
    /// <summary>
    /// Read on every Step; a change starts the status crossfade.
    /// </summary>
    public string Status = "";

    /// <summary>
    /// shown is the eased progress in 0..1; t is animation seconds and only advances while the
    /// control is visible.
    /// </summary>
    double shown, angle, speed, t;
    /// <summary>
    /// disp is the percent actually drawn, eased toward shown times 100.
    /// </summary>
    double flow, disp;
    /// <summary>
    /// Animation time at which Done or Failed was first seen, or -1 while not in that state; the
    /// one-time effects are all timed from these.
    /// </summary>
    double doneAt = -1, failAt = -1;
    /// <summary>
    /// Front x from the previous step, so Step can tell when the front has just crossed a notch.
    /// </summary>
    double lastFront;
    double lastTick;
    /// <summary>
    /// Start of the next eye blink; each blink lasts 0.16 s.
    /// </summary>
    double blinkAt = 2.5;
    /// <summary>
    /// The rolling-digit animation goes from pctFrom to pctTo, starting at pctAt; -9 puts the start
    /// far in the past so no roll shows.
    /// </summary>
    int pctFrom, pctTo;
    double pctAt = -9;
    string statusNow = "", statusOld = "";
    /// <summary>
    /// Start of the status crossfade; -9 means it is already complete.
    /// </summary>
    double statusAt = -9;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so Step and OnPaint never run at the same
    /// time.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 33 };
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The fixed seed gives every instance the same mote layout and the same particle sequence.
    /// </summary>
    readonly Random rnd = new Random(7);
    readonly List<Part> parts = new List<Part>();
    readonly List<Conf> confetti = new List<Conf>();
    /// <summary>
    /// Each entry is {notch x, birth time}.
    /// </summary>
    readonly List<double[]> pulses = new List<double[]>();
    /// <summary>
    /// Ring birth times, which may lie in the future to stagger the rings.
    /// </summary>
    readonly List<double> rings = new List<double>();

    /// <summary>
    /// S is the distance along the duct path, V the sideways offset in -1..1, U the speed along the
    /// path in px/s, and Kind the sprite row (0..2).
    /// </summary>
    class Part { public float S, V, U, R, Age, Life, Seed; public int Kind; }
    /// <summary>
    /// Vx and Vy are in px/s; W is the spin rate; Ribbon draws a thin upright strip instead of a
    /// flipping square.
    /// </summary>
    class Conf { public float X, Y, Vx, Vy, Spin, W, R; public Color C; public bool Ribbon; }
    /// <summary>
    /// Background specks that drift upward and wrap around; P is a phase for sway and brightness.
    /// </summary>
    class Mote { public float X, Y, R, V, P; }
    readonly List<Mote> motes = new List<Mote>();

    public FanProgress() {
      Height = 260;
      // The motes start scattered over an 860 by 260 area; once they wrap they respawn across the
      // real Width.
      for (int i = 0; i < 14; i++)
        motes.Add(new Mote {
          X = (float)rnd.NextDouble() * 860f, Y = (float)rnd.NextDouble() * 260f,
          R = 0.8f + 1.6f * (float)rnd.NextDouble(), V = 4f + 8f * (float)rnd.NextDouble(),
          P = 6.28f * (float)rnd.NextDouble()
        });
      timer.Tick += delegate {
        double now = clock.Elapsed.TotalSeconds;
        // The step is clamped to 4..50 ms, so after a stall (for example a 200 ms gap) the
        // animation advances only 0.05 s instead of jumping.
        double dt = Math.Max(0.004, Math.Min(0.05, now - lastTick));
        lastTick = now;
        // Step returns at once while hidden, so the timer keeps running but t stays frozen.
        Step(dt);
      };
      timer.Start();
    }

    protected override void Dispose(bool disposing) {
      // Frees the timer, the puff bitmaps and both cached outline paths.
      if (disposing) { timer.Dispose(); FreeSprites();
        if (shell0 != null) shell0.Dispose();
        if (shellW != null) shellW.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Shows a state at once. For example, Jump(0.4, false, false, s) sets shown to 0.4 and disp to
    /// 40 with no roll.
    /// </summary>
    public void Jump(double target, bool done, bool failed, string status) {
      Target = target; Done = done; Failed = failed; Status = status ?? "";
      shown = done ? 1 : Math.Max(0, Math.Min(1, target));
      disp = shown * 100; pctFrom = pctTo = (int)Math.Round(disp); pctAt = -9;
      // Putting doneAt and failAt 10 s in the past keeps Step from calling Celebrate and lets
      // every timed effect (glow, sweep, pop, sparkles) count as already over.
      doneAt = done ? t - 10 : -1; failAt = failed ? t - 10 : -1;
      statusNow = Status; statusOld = ""; statusAt = -9;
      parts.Clear(); confetti.Clear(); rings.Clear(); pulses.Clear();
      // Syncing lastFront stops the jump from firing notch pulses for every notch it skipped.
      lastFront = FrontX(); Invalidate();
    }

    /// <summary>
    /// Position and scale passed to Draw.CueFan.
    /// </summary>
    const float FanX = 14f, FanY = 2f, FanS = 0.95f;
    /// <summary>
    /// Wall is the duct wall thickness, RI the corner's inner radius and Half the half-width of the
    /// band the puffs weave in.
    /// </summary>
    const float Wall = 6f, RI = 12f, Half = 20f;

    /// <summary>
    /// Outer bounds of the horizontal run, which follows Width; it ends 20 px short of the right
    /// edge.
    /// </summary>
    RectangleF DuctOuter { get { return new RectangleF(200f, 164f, Width - 220f, 56f); } }
    float CurbX { get { return 80.5f; } }              // fan centre and the hangers
    float DropTop { get { return 138.8f; } }
    /// <summary>
    /// Together with the next three properties, the run's inner edges, inset by Wall.
    /// </summary>
    float IT { get { return DuctOuter.Y + Wall; } }
    float IB { get { return DuctOuter.Bottom - Wall; } }
    float IL { get { return DuctOuter.X + Wall; } }
    float IR { get { return DuctOuter.Right - Wall; } }
    /// <summary>
    /// The drop is 56 px wide, centred on CurbX.
    /// </summary>
    float LX { get { return CurbX - 28f; } }
    float RX { get { return CurbX + 28f; } }
    /// <summary>
    /// Outer corner radius, which is the inner radius plus the duct height: 12 + 56 = 68.
    /// </summary>
    float RO { get { return RI + DuctOuter.Height; } }
    /// <summary>
    /// The corner's centre lies RI to the right of the drop and RI above the run: ECX = 120.5 and
    /// ECY = 152.
    /// </summary>
    float ECX { get { return RX + RI; } }
    float ECY { get { return DuctOuter.Y - RI; } }
    /// <summary>
    /// Radius of the path's centre line through the corner: (12 + 68) / 2 = 40.
    /// </summary>
    float RC { get { return (RI + RO) / 2; } }
    float YC { get { return (DuctOuter.Y + DuctOuter.Bottom) / 2; } }
    /// <summary>
    /// About 13.2 px of straight drop before the corner begins.
    /// </summary>
    float DropLen { get { return ECY - DropTop; } }
    float ArcLen { get { return (float)(Math.PI / 2) * RC; } }
    /// <summary>
    /// Full path length, ending Half past the run's inner right edge. At Width 860 that is about
    /// 13.2 + 62.8 + 733.5 ≈ 809.5 px.
    /// </summary>
    float Total { get { return DropLen + ArcLen + (IR + Half - ECX); } }

    /// <summary>
    /// Inverse of At on the run only; x values left of ECX clamp to the start of the run.
    /// </summary>
    float SOfX(float x) { return DropLen + ArcLen + Math.Max(0, x - ECX); }

    /// <summary>
    /// Maps the path distance s and sideways offset v to a point: straight down the drop, then
    /// round the corner, then right along the run. Positive v is always toward the outer wall.
    /// </summary>
    PointF At(float s, float v) {
      float drop = DropLen;
      if (s < drop) return new PointF(CurbX - v * Half, DropTop + s);
      s -= drop;
      if (s < ArcLen) {
        // The angle sweeps from π to π/2 (screen y points down). At the arc's start this gives
        // (ECX − 40, 152) = (80.5, 152), which joins the drop exactly at CurbX.
        double ang = Math.PI - s / RC;
        float rr = RC + v * Half;
        return new PointF(ECX + (float)Math.Cos(ang) * rr, ECY + (float)Math.Sin(ang) * rr);
      }
      s -= ArcLen;
      return new PointF(ECX + s, YC + v * Half);
    }

    /// <summary>
    /// Smooth pseudo-noise from three sine waves; its magnitude never exceeds 1.
    /// </summary>
    static double Noise(double x, double y) {
      return Math.Sin(x * 1.7 + y * 1.3) * 0.5 + Math.Sin(x * 0.9 - y * 2.1 + 1.3) * 0.3
           + Math.Sin(x * 3.1 + y * 0.7 + 4.0) * 0.2;
    }

    float FrontX() {
      // At 100% the front moves past the end of the duct, so the smoke flows out unbroken.
      if (Done && shown > 0.995) return IR + 60;
      // Linear across the run's interior: 0 maps to IL and 1 maps to IR.
      return IL + (IR - IL) * (float)shown;
    }

    // Pre-rendered puffs: a soft radial falloff, eight alpha steps per kind.
    System.Drawing.Bitmap[][] sprites;
    /// <summary>
    /// Records whether the cached sprites were built in the failure colour.
    /// </summary>
    bool spritesBad;

    void FreeSprites() {
      if (sprites == null) return;
      foreach (var row in sprites) foreach (var b in row) b.Dispose();
      sprites = null;
    }

    /// <summary>
    /// A PathGradientBrush blends from its boundary (position 0) to its centre (position 1). The
    /// puff is therefore transparent at the rim, 55% at mid-radius and fully at the given alpha in
    /// the middle.
    /// </summary>
    static System.Drawing.Bitmap Sprite(Color c, int alpha) {
      var b = new System.Drawing.Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      using (Graphics g = Graphics.FromImage(b))
      using (GraphicsPath p = new GraphicsPath()) {
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        p.AddEllipse(0, 0, 64, 64);
        using (var br = new PathGradientBrush(p)) {
          br.CenterPoint = new PointF(32, 32);
          br.InterpolationColors = new ColorBlend(3) {
            Colors = new[] { Color.FromArgb(0, c), Color.FromArgb(alpha * 55 / 100, c), Color.FromArgb(alpha, c) },
            Positions = new[] { 0f, 0.5f, 1f }
          };
          g.FillPath(br, p);
        }
      }
      return b;
    }

    void BuildSprites(Color smoke) {
      FreeSprites();
      // The three kinds are a lightened smoke, a darkened smoke and pure white.
      Color[] bases = { Draw.Mix(smoke, Color.White, 0.45), Draw.Mix(smoke, Color.Black, 0.55), Color.White };
      sprites = new System.Drawing.Bitmap[3][];
      for (int k = 0; k < 3; k++) {
        sprites[k] = new System.Drawing.Bitmap[8];
        // The alphas are 31, 63, …, 255, one step per 32.
        for (int a = 0; a < 8; a++) sprites[k][a] = Sprite(bases[k], (a + 1) * 32 - 1);
      }
    }

    // A sprite per distinct alpha step (8), looked up per puff - still cheap.
    void Puff(Graphics g, int kind, float x, float y, float r, double alpha) {
      // Faint or tiny puffs, and any call made before the sprites exist, draw nothing.
      if (alpha < 6 || r < 1 || sprites == null) return;
      // Picks the nearest step. For example, alpha 115 gives round(3.59) − 1 = 3, which is the 127
      // sprite; small alphas clamp to step 0.
      int idx = Math.Max(0, Math.Min(7, (int)Math.Round(alpha / 32.0) - 1));
      g.DrawImage(sprites[kind][idx], new RectangleF(x - r, y - r, r * 2, r * 2));
    }

    void Step(double dt) {
      if (!Visible) return;
      t += dt;
      double goal = Done ? 1 : Target;
      // Exponential approach toward the goal. At dt = 0.033 and not done, each tick closes about
      // 7% of the gap.
      shown += (goal - shown) * Math.Min(1, dt * (Done ? 3.2 : 2.2));
      // Snaps to 1 so FrontX's completion test and the full-duct flow are reached exactly.
      if (Done && shown > 0.999) shown = 1;

      // Target fan speed is 14 for the first 0.9 s after completion and then 0, 0 on failure, and
      // 9 otherwise.
      double want = Done ? (t - doneAt < 0.9 ? 14 : 0) : Failed ? 0 : 9;
      // Eases at 1.4 per second, so the fan spins up and coasts down rather than switching.
      speed += (want - speed) * Math.Min(1, dt * 1.4);
      angle += speed * dt;
      flow += (speed / 9.0) * dt;

      // These must run before the effects below read doneAt and failAt, so the first Done frame
      // already times from now.
      if (Done && doneAt < 0) { doneAt = t; Celebrate(); }
      if (!Done) doneAt = -1;
      if (Failed && failAt < 0) failAt = t;
      if (!Failed) failAt = -1;

      disp += ((Done ? 100 : shown * 100) - disp) * Math.Min(1, dt * 3);
      string status = Status ?? "";
      // The outgoing text is kept so it can fade out while the new one fades in.
      if (status != statusNow) { statusOld = statusNow; statusNow = status; statusAt = t; }

      float front = FrontX();
      float sFront = SOfX(front);
      float total = Total;
      // Fan strength relative to normal running speed; it can reach 1.4 during the completion
      // burst.
      double body = Math.Min(1.4, speed / 9.0);

      // Emit puffs at the supply, at a rate that follows the fan.
      if (shown > 0.003 && !Failed) {
        // The expected puff count this step is 60 per second at body 1. For a rate of 2.3 the loop
        // tries k = 2.3 and 1.3 (both certain) and then 0.3 (a 30% chance), so about 2.3 on
        // average.
        double rate = dt * 60.0 * body;
        for (double k = rate; k > 0; k--) if (rnd.NextDouble() < k) Emit();
      }

      // Puffs move downstream and bounce back from the front.
      for (int i = parts.Count - 1; i >= 0; i--) {
        Part p = parts[i];
        p.Age += (float)dt;
        if (p.Age > p.Life) { parts.RemoveAt(i); continue; }
        // Even a stopping fan keeps 15% of each puff's own speed.
        double drift = p.U * Math.Max(0.15, body);
        // Just after completion the wall at the front is lifted and puffs may run past the end of
        // the path.
        float limit = Done && t - doneAt > 0.2 ? total + 40 : sFront;
        float gap = limit - p.S;
        // Within 70 px of the wall the puff slows down (gap 35 gives half speed); past the wall it
        // is pushed back at up to 40%.
        if (gap < 70) drift *= Math.Max(-0.4, gap / 70);
        // On touching the wall the puff bounces back at 18..48 px/s, swells slightly and is held 4
        // px short of the wall.
        if (p.S >= limit - 4) { p.U = -(18 + 30 * (float)rnd.NextDouble()); p.R *= 1f + (float)dt * 0.6f; p.S = limit - 4; }
        // Backward speed recovers at 90 px/s², so a −48 bounce turns forward again after about
        // half a second.
        if (p.U < 0) p.U = p.U + (float)dt * 90f;
        p.S = Math.Max(0, p.S + (float)(drift * dt));
        // A slow weave across the duct, held inside its walls.
        p.V = Math.Max(-0.95f, Math.Min(0.95f, p.V + (float)(Noise(p.S * 0.012 + p.Seed, t * 0.6) * dt * 0.9)));
        // Puffs that have run well past the end of the path are dropped.
        if (p.S > total + 30) parts.RemoveAt(i);
      }

      RectangleF d = DuctOuter;
      // These are the same positions as the divider notches in DrawDuct. A pulse fires only when
      // the front moves rightward over one, and not in the first half second.
      for (float s = d.X + 56; s < d.Right - 24; s += 64)
        if (lastFront < s && front >= s && t > 0.5) pulses.Add(new[] { s, t });
      lastFront = front;
      // Pulses last 0.9 s and rings last 1.6 s from their birth.
      pulses.RemoveAll(p => t - p[1] > 0.9);
      rings.RemoveAll(r => t - r > 1.6);

      // Per-second decay raised to dt keeps the motion independent of frame rate; after 1 s, Vx
      // keeps 35% of its value.
      double drag = Math.Pow(0.35, dt), grav = Math.Pow(0.6, dt);
      for (int i = confetti.Count - 1; i >= 0; i--) {
        Conf c = confetti[i];
        // Gravity of 520 px/s², with the vertical damping acting as air drag.
        c.Vy += (float)(520 * dt); c.Vx *= (float)drag; c.Vy *= (float)grav;
        c.X += (float)(c.Vx * dt + Math.Sin(t * 6 + c.Spin) * 0.4);
        c.Y += (float)(c.Vy * dt); c.Spin += (float)(c.W * dt);
        // A piece is removed once it falls 20 px below the control.
        if (c.Y > Height + 20) confetti.RemoveAt(i);
      }

      foreach (var m in motes) {
        m.Y -= (float)(m.V * dt); m.X += (float)(Math.Sin(t * 0.4 + m.P) * 0.12);
        // A mote that rises off the top reappears at the bottom at a random x.
        if (m.Y < -4) { m.Y = Height + 4; m.X = (float)rnd.NextDouble() * Width; }
      }
      // Once a blink ends, the next one is scheduled 2.2..4.7 s later.
      if (t > blinkAt + 0.16) blinkAt = t + 2.2 + rnd.NextDouble() * 2.5;
      Invalidate();
    }

    void Emit() {
      if (parts.Count > 260) return;       // a hard ceiling, even if the cloud stalls
      // Chooses the kind: 55% light, 27% dark and 18% white.
      double r = rnd.NextDouble();
      parts.Add(new Part {
        S = 6 * (float)rnd.NextDouble(),                        // just inside the supply
        V = (float)(rnd.NextDouble() * 2 - 1) * 0.85f,
        U = 150 + 90 * (float)rnd.NextDouble(),
        R = 9 + 13 * (float)rnd.NextDouble(), Life = 2.2f + 2.4f * (float)rnd.NextDouble(),
        Kind = r < 0.55 ? 0 : r < 0.82 ? 1 : 2, Seed = (float)rnd.NextDouble() * 50
      });
    }

    /// <summary>
    /// Bursts 110 pieces from near the run's top-right corner at angles between −160° and −30°,
    /// which all point upward, at 220..580 px/s.
    /// </summary>
    void Celebrate() {
      RectangleF d = DuctOuter;
      float ox = d.Right - 14, oy = d.Y + 20;
      for (int i = 0; i < 110; i++) {
        double a = (-160 + rnd.NextDouble() * 130) * Math.PI / 180;
        double s = 220 + rnd.NextDouble() * 360;
        confetti.Add(new Conf {
          X = ox + (float)(rnd.NextDouble() * 8 - 4), Y = oy + (float)(rnd.NextDouble() * 8),
          Vx = (float)(Math.Cos(a) * s), Vy = (float)(Math.Sin(a) * s),
          Spin = (float)(rnd.NextDouble() * 6.28), W = 6 + 10 * (float)rnd.NextDouble(),
          R = 3 + 3.5f * (float)rnd.NextDouble(), C = Party[i % Party.Length],
          Ribbon = rnd.NextDouble() < 0.25
        });
      }
      for (int i = 0; i < 3; i++) rings.Add(t + i * 0.28);   // three decaying cloud rings
    }

    /// <summary>
    /// Paint order sets the layering: motes, duct and smoke, fan, rising smoke, number, status,
    /// badge, and finally confetti on top.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; Draw.Smooth(g);
      g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
      // Holds the failure colour for as long as Failed is set.
      Color smoke = Failed ? Theme.Bad : Theme.Smoke;
      // Failure recolours the smoke: the same alphas, a different hue.
      if (sprites == null || spritesBad != Failed) { BuildSprites(smoke); spritesBad = Failed; }
      // The channel stroke is rebuilt per width, not per frame.
      if (shellFor != Width) {
        // The old paths are released before being replaced.
        if (shell0 != null) shell0.Dispose();
        if (shellW != null) shellW.Dispose();
        // shell0 is the outer outline and shellW the interior outline inset by Wall. DrawDuct
        // needs both, so this must run before it.
        shell0 = Shell(0); shellW = Shell(Wall); shellFor = Width;
      }
      // Mote opacity breathes between about 3 and 28.
      foreach (var m in motes)
        using (var b = new SolidBrush(Color.FromArgb((int)(255 * (0.06 + 0.05 * Math.Sin(t + m.P))), Color.White)))
          g.FillEllipse(b, m.X - m.R, m.Y - m.R, m.R * 2, m.R * 2);
      DrawDuct(g, smoke);

      bool blink = t >= blinkAt && t < blinkAt + 0.16;
      // The fan receives a state code (1 done, 2 failed, otherwise 0, with Done winning), the
      // blink flag and its speed as a 0..1 fraction.
      Draw.CueFan(g, FanX, FanY, FanS, angle,
        Done ? 1 : Failed ? 2 : 0, blink,
        false, (float)Math.Min(1, speed / 9.0),
        0f, 0f);

      DrawRising(g);
      DrawNumber(g);
      DrawStatus(g);

      RectangleF db = DuctOuter;
      // The badge sits above the start of the run.
      RectangleF badge = new RectangleF(db.X + 14f, db.Y - 26, 66, 22);
      using (var p = Draw.Round(badge, 7)) {
        using (var b = new SolidBrush(Theme.Surface2)) g.FillPath(b, p);
        using (var pen = new Pen(Theme.Line2)) g.DrawPath(pen, p);
      }
      Draw.Text(g, "EF-AI", Theme.Tiny, Theme.Accent, badge, true, false, false);

      foreach (var c in confetti) {
        // The width follows |cos Spin| so squares appear to flip, and the shade darkens them by up
        // to 35% while edge-on.
        float w = Math.Abs((float)Math.Cos(c.Spin)) * c.R * 2 + 1, sh = 0.65f + 0.35f * (float)Math.Cos(c.Spin);
        GraphicsState gs = g.Save();
        // Spin × 0.4 radians, converted to degrees by the factor 57.3.
        g.TranslateTransform(c.X, c.Y); g.RotateTransform(c.Spin * 0.4f * 57.3f);
        using (var b = new SolidBrush(Draw.Mix(c.C, Color.Black, (1 - sh) * 0.5))) {
          if (c.Ribbon) g.FillRectangle(b, -1, -c.R * 1.6f, 2.2f, c.R * 3.2f);
          else g.FillRectangle(b, -w / 2, -c.R / 2, w, c.R);
        }
        g.Restore(gs);
      }
    }

    GraphicsPath Shell(float w) {
      // The duct's outline: a straight drop from the hangers, a rounded outer corner,
      // and a run to the right end with small rounded corners. It depends only on the width.
      RectangleF d = DuctOuter;
      // w = 0 traces the outer wall and w = Wall the inner one. Every edge moves inward by w, and
      // the corner radii shrink or grow by w.
      float left = LX + w, right = RX - w, top = d.Y + w, bottom = d.Bottom - w;
      float xr = d.Right - w, hy = DropTop, farRadius = RO - w, innerR = RI + w;
      // The far-end corner radius is 10 at w = 0 and 6.4 at Wall, never below 2.
      float h2 = Math.Max(2f, 10 - w * 0.6f);
      var p = new GraphicsPath();
      p.AddLine(left, hy, left, ECY);
      // GDI+ angles run clockwise from +x, so 180 with a sweep of −90 goes from the drop's left
      // wall down to the run's bottom.
      p.AddArc(ECX - farRadius, ECY - farRadius, farRadius * 2, farRadius * 2, 180, -90);
      p.AddLine(ECX, bottom, xr - h2, bottom);
      p.AddArc(xr - h2 * 2, bottom - h2 * 2, h2 * 2, h2 * 2, 90, -90);
      p.AddLine(xr, bottom - h2, xr, top + h2);
      p.AddArc(xr - h2 * 2, top, h2 * 2, h2 * 2, 0, -90);
      p.AddLine(xr - h2, top, ECX, top);
      // The inner corner runs from the run's top edge (angle 90) to the drop's right wall (angle
      // 180).
      p.AddArc(ECX - innerR, ECY - innerR, innerR * 2, innerR * 2, 90, 90);
      p.AddLine(right, ECY, right, hy);
      p.CloseFigure();
      return p;
    }

    static ColorBlend Stops(Color[] c, float[] at) {
      return new ColorBlend(c.Length) { Colors = c, Positions = at };
    }

    // The duct is one LIT TUBE: the same three-stop shading across the run, the
    // corner and the drop.
    void Shade(Graphics g, Color c1, Color c2, Color c3, float w) {
      // All three pieces put c1 on the inner side (the run's top and the drop's right) and c3 on
      // the outer side.
      RectangleF d = DuctOuter;
      Color[] cs = { c1, c2, c3 }; float[] at = { 0f, 0.45f, 1f };
      using (var hr = new LinearGradientBrush(
          new PointF(0, d.Y + w - 0.5f), new PointF(0, d.Bottom - w + 0.5f), c1, c3)) {
        // Mirrored tiling means the rectangle, which overhangs the gradient line by 2 px, does not
        // wrap to the opposite colour.
        hr.InterpolationColors = Stops(cs, at); hr.WrapMode = WrapMode.TileFlipXY;
        g.FillRectangle(hr, ECX - 1f, d.Y - 2, d.Right - ECX + 5, d.Height + 4);
      }
      // Radial positions are measured from the ellipse edge inward, so radius ir sits at 1 − ir/R.
      // At w = 0 this gives a ≈ 0.824 and b ≈ 0.453, matching the run's 0/0.45/1 stops across the
      // wall.
      float R = RO - w, ir = RI + w, a = 1f - ir / R, b = 1f - (ir + 0.45f * (R - ir)) / R;
      using (var p = new GraphicsPath()) {
        p.AddEllipse(ECX - R, ECY - R, R * 2, R * 2);
        using (var c = new PathGradientBrush(p)) {
          c.CenterPoint = new PointF(ECX, ECY);
          c.InterpolationColors = Stops(new[] { c3, c2, c1, c1 }, new[] { 0f, b, a, 1f });
          // The 90..180 pie is the lower-left quarter, which is the corner.
          g.FillPie(c, ECX - R - 1f, ECY - R - 1f, R * 2 + 2, R * 2 + 2, 90, 90);
        }
      }
      using (var vr = new LinearGradientBrush(
          new PointF(RX - w + 0.5f, 0), new PointF(LX + w - 0.5f, 0), c1, c3)) {
        vr.InterpolationColors = Stops(cs, at); vr.WrapMode = WrapMode.TileFlipXY;
        // Extends 2 px past the corner's start so no seam shows.
        g.FillRectangle(vr, LX - 4, DropTop - 2, RX - LX + 8, ECY - DropTop + 2);
      }
    }

    // The glass across its opening: a highlight on one side and a shadow on the other.
    void Glass(Graphics g) {
      Color hi = Color.FromArgb(56, Color.White), hz = Color.FromArgb(0, Color.White);
      Color sh = Color.FromArgb(0, Color.Black), shd = Color.FromArgb(90, Color.Black);
      // A highlight along the run's top edge and a shadow along its bottom.
      float it = IT, ib = IB, ir = IR;
      using (var lg = new LinearGradientBrush(new PointF(0, it - 1), new PointF(0, it + 10), hi, hz))
        g.FillRectangle(lg, ECX, it, ir - ECX, 9);
      using (var lg = new LinearGradientBrush(new PointF(0, ib - 9), new PointF(0, ib + 0.5f), sh, shd))
        g.FillRectangle(lg, ECX, ib - 8, ir - ECX, 8);
      // o is the interior's outer radius and h the highlight reach from the corner centre.
      float o = RO - Wall, h = 18;
      using (var p = new GraphicsPath()) {
        p.AddEllipse(ECX - o, ECY - o, o * 2, o * 2);
        using (var b = new PathGradientBrush(p)) {
          b.CenterPoint = new PointF(ECX, ECY);
          // A shadow fades over the outer 9 px of the corner; the highlight covers everything
          // within radius 18, the interior's inner edge, and fades out by radius 28.
          b.InterpolationColors = Stops(new[] { shd, sh, hz, hi, hi },
            new[] { 0f, 9 / o, 1 - (h + 10) / o, 1 - h / o, 1f });
          g.FillPie(b, ECX - o - 1, ECY - o - 1, o * 2 + 2, o * 2 + 2, 90, 90);
        }
      }
      // The drop gets its highlight on the right (inner) wall and its shadow on the left.
      using (var lg = new LinearGradientBrush(new PointF(RX - Wall + 1, 0), new PointF(RX - Wall - 10, 0), hi, hz))
        g.FillRectangle(lg, RX - Wall - 10, DropTop, 10, ECY - DropTop);
      using (var lg = new LinearGradientBrush(new PointF(LX + Wall + 9, 0), new PointF(LX + Wall - 0.5f, 0), sh, shd))
        g.FillRectangle(lg, LX + Wall, DropTop, 9, ECY - DropTop);
    }

    /// <summary>
    /// The caller owns and disposes the brush.
    /// </summary>
    static LinearGradientBrush Blend(RectangleF r, float angle, Color a, Color b, Color c) {
      var lg = new LinearGradientBrush(r, a, c, angle);
      lg.InterpolationColors = new ColorBlend(3) { Colors = new[] { a, b, c }, Positions = new[] { 0f, 0.45f, 1f } };
      lg.WrapMode = WrapMode.TileFlipXY;
      return lg;
    }

    /// <summary>
    /// Truncates and clamps alpha, so 300 becomes 255 and −5 becomes 0.
    /// </summary>
    static Color A(Color c, double alpha) {
      return Color.FromArgb(Math.Max(0, Math.Min(255, (int)alpha)), c);
    }

    void DrawDuct(Graphics g, Color smoke) {
      RectangleF d = DuctOuter;
      float x0 = LX, y0 = DropTop, top = IT, h = IB - top, rr = IR;

      // A fading glow around the duct once the job is done.
      if (doneAt >= 0) {
        double fade = Math.Max(0, 1 - (t - doneAt) / 1.8);
        // Six strokes from 18 px down to 3 px, the wider ones fainter, build a soft halo that
        // fades over 1.8 s.
        if (fade > 0) for (int i = 6; i >= 1; i--) using (var pen = new Pen(A(Theme.Smoke, 60 * fade * (1 - i / 7.0)), i * 3)) {
          pen.LineJoin = LineJoin.Round;
          g.DrawPath(pen, shell0);
        }
      }
      GraphicsState st = g.Save();
      g.SetClip(shell0, CombineMode.Intersect);
      Shade(g, Color.FromArgb(167, 177, 189), Color.FromArgb(111, 122, 135), Color.FromArgb(67, 75, 87), 0);
      // One slow glint sweeping the duct.
      double sweep = (t * 0.22) % 1.6;
      if (sweep < 1) {
        float gx = x0 - 80 + (d.Right - x0 + 160) * (float)sweep;
        using (var lg = Blend(new RectangleF(gx - 40, y0, 80, 10), 0,
            A(Color.White, 0), A(Color.White, 56), A(Color.White, 0)))
          g.FillRectangle(lg, gx - 40, y0, 80, d.Bottom - y0);
      }
      g.Restore(st);

      using (var pen = new Pen(Color.FromArgb(140, 200, 210, 222), 1.2f)) g.DrawPath(pen, shell0);
      // Divider notches along the duct.
      for (float x = d.X + 56; x < d.Right - 24; x += 64) {
        using (var b = new SolidBrush(Color.FromArgb(79, 89, 102))) g.FillRectangle(b, x - 1.5f, d.Y, 3, d.Height);
        using (var b = new SolidBrush(Color.FromArgb(178, 205, 214, 224))) g.FillRectangle(b, x + 1.5f, d.Y + 1, 1, d.Height - 2);
      }

      // The inside of the duct is filled dark, and the smoke and the glass are
      // clipped to that same outline.
      using (var br = new SolidBrush(Channel)) g.FillPath(br, shellW);
      st = g.Save();
      g.SetClip(shellW, CombineMode.Intersect);
      float front = FrontX();
      // Strength of the mask ahead of the front; it fades out over 0.5 s after completion.
      double openK = Done && doneAt >= 0 ? Math.Max(0, 1 - (t - doneAt) * 2) : 1;
      // On failure the smoke dims linearly, reaching its 35% floor after about 1.6 s.
      double fail = Failed && failAt >= 0 ? Math.Max(0.35, 1 - (t - failAt) / 2.5) : 1;

      // The smoke column, clipped to the front.
      if (shown > 0.003) {
        int a = (int)(255 * fail);
        GraphicsState sc = g.Save();
        // The clip only limits x. Since front is never less than IL, the drop and corner are
        // always fully filled once any progress shows.
        g.SetClip(new RectangleF(0, 0, front, Height), CombineMode.Intersect);
        Shade(g, A(Draw.Mix(smoke, Color.Black, 0.45), a),
                 A(Draw.Mix(smoke, Color.White, 0.12), a),
                 A(Draw.Mix(smoke, Color.Black, 0.55), a), Wall);
        g.Restore(sc);

        // Bilinear for the puffs, not the frame default.
        InterpolationMode prev = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.Bilinear;
        foreach (var p in parts) {
          // Each puff fades in over 0.35 s and out over its last 0.9 s.
          double fadeIn = Math.Min(1, p.Age / 0.35) * Math.Min(1, (p.Life - p.Age) / 0.9) * fail;
          PointF pt = At(p.S, p.V);
          Puff(g, p.Kind, pt.X, pt.Y, p.R, (p.Kind == 0 ? 115 : p.Kind == 1 ? 95 : 65) * fadeIn);
        }
        if (openK > 0) {
          // Ahead of the front, a 46 px ramp from clear to Channel, then solid to past the end, so
          // the column meets the dark without a hard edge.
          using (var gr = new LinearGradientBrush(new RectangleF(front - 47, top, 48, h),
              A(Channel, 0), A(Channel, 255 * openK), 0f))
            g.FillRectangle(gr, front - 46, top, 46, h);
          using (var b = new SolidBrush(A(Channel, 255 * openK)))
            g.FillRectangle(b, front, top, rr + 40 - front, h);
          // Five puffs wobble on the front edge so it reads as billowing smoke instead of a cut.
          for (int i = 0; i < 5; i++) {
            double ph = t * (1.3 + 0.25 * i) + i * 1.9;
            float bx = front - 14f + 9f * (float)Math.Sin(ph) + 4f * (float)Math.Sin(ph * 2.3);
            float by = top + h * (0.12f + 0.19f * i) + 3f * (float)Math.Sin(ph * 1.4);
            Puff(g, 0, bx, by, 15 + 5 * (float)Math.Sin(ph * 0.8 + i), 120 * openK * fail);
            Puff(g, 2, bx + 4, by - 2, 8 + 3 * (float)Math.Sin(ph + 1), 45 * openK * fail);
          }
        }
        g.InterpolationMode = prev;

        // A bright sweep along the duct on completion.
        if (doneAt >= 0 && t - doneAt < 1.1) {
          // The band travels from the drop to past the run's end over 1.1 s.
          float bx = x0 + (rr + 60 - x0) * (float)((t - doneAt) / 1.1);
          using (var lg = new LinearGradientBrush(new RectangleF(bx - 51, top, 72, h),
              A(Color.White, 0), A(Color.White, 0), 0f)) {
            // Peaking at 80% gives the band a bright leading edge and a long tail.
            lg.InterpolationColors = new ColorBlend(3) {
              Colors = new[] { A(Color.White, 0), A(Color.White, 115), A(Color.White, 0) },
              Positions = new[] { 0f, 0.8f, 1f }
            };
            g.FillRectangle(lg, bx - 50, top, 70, h);
          }
        }
      }
      Glass(g);
      g.Restore(st);

      // Outlines last, around the whole structure.
      using (var pen = new Pen(Color.FromArgb(128, Color.Black), 1)) g.DrawPath(pen, shellW);
      // A 5 px cap across the top of the drop.
      using (var b = new SolidBrush(Color.FromArgb(107, 118, 131))) g.FillRectangle(b, LX - 4, DropTop, RX - LX + 8, 5);

      // Pulses where the front has crossed a notch.
      foreach (var pu in pulses) {
        // Age as a 0..1 fraction of the pulse's 0.9 s life.
        double k = (t - pu[1]) / 0.9;
        float px = (float)pu[0];
        // Three layered halos on the top and bottom walls at each crossed notch, fading as the
        // pulse ages.
        for (int i = 3; i >= 1; i--) using (var b = new SolidBrush(A(Draw.Mix(smoke, Color.White, 0.5), 70 * (1 - k) / i))) {
          g.FillRectangle(b, px - 2 - i * 2, d.Y - 1 - i, 4 + i * 4, 7 + i);
          g.FillRectangle(b, px - 2 - i * 2, d.Bottom - 6, 4 + i * 4, 7 + i);
        }
        using (var b = new SolidBrush(A(Draw.Mix(smoke, Color.White, 0.7), 200 * (1 - k))))
          { g.FillRectangle(b, px - 1.5f, d.Y, 3, 6); g.FillRectangle(b, px - 1.5f, d.Bottom - 6, 3, 6); }
      }
    }

    void DrawRising(Graphics g) {
      // Capped at 1 here, unlike Step's 1.4.
      double body = Math.Min(1.0, speed / 9.0);
      // Smoke rising above the fan while it runs.
      if (shown > 0.003 && body > 0.05) {
        InterpolationMode prev = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.Bilinear;
        for (int i = 0; i < 9; i++) {
          // Nine puffs staggered by 1/9 of a cycle (about 1.8 s each); each one rises from y 36 to
          // −20, widens and fades.
          double ph = (t * 0.55 + i / 9.0) % 1;
          Puff(g, 0, CurbX + 14f * (float)(Math.Sin(i * 2.3 + t * 0.8) * ph), 36 - 56 * (float)ph, 6 + 15 * (float)ph,
            115 * (1 - ph) * body);
        }
        g.InterpolationMode = prev;
      }
      foreach (double born in rings) {
        double age = (t - born) / 1.6;
        // Rings staggered into the future wait here until their start.
        if (age < 0) continue;
        // Each ring expands and rises as it ages, thinning from 4 px to 1 px and fading to
        // nothing.
        using (var p = new Pen(A(Draw.Mix(Theme.Smoke, Color.White, 0.4), 150 * (1 - age)),
          (float)(3 * (1 - age) + 1)))
          g.DrawEllipse(p, CurbX - (float)(20 + 40 * age), 28 - (float)(60 * age) - (float)(6 + 12 * age),
            (float)(40 + 80 * age), (float)(12 + 24 * age));
      }
    }

    void DrawNumber(Graphics g) {
      RectangleF d = DuctOuter;
      // Text right-aligns to endX.
      float endX = d.Right - 4, baseY = 110;

      if (Done || Failed) {
        string result = Done ? "Done!" : "Stopped";
        // Pop progress runs 0..1 over 0.6 s; without a timed Done it is 1.
        double pop = Done && doneAt >= 0 ? Math.Min(1, (t - doneAt) / 0.6) : 1;
        // A damped overshoot then a settle: it lands, it doesn't just appear.
        double grow = Done ? 1 + 0.35 * Math.Exp(-6 * pop) * Math.Cos(pop * 14) * (1 - pop)
                           - 0.4 * (1 - Math.Min(1, pop * 3)) : 1;
        using (GraphicsPath p = new GraphicsPath()) {
          // If constructing the font family throws, a generic sans serif is used instead.
          try { using (var ff = new FontFamily("Segoe UI")) p.AddString(result, ff, 1, 30f,
            PointF.Empty, StringFormat.GenericTypographic); }
          catch { p.AddString(result, FontFamily.GenericSansSerif, 1, 30f,
            PointF.Empty, StringFormat.GenericTypographic); }
          RectangleF b = p.GetBounds();
          using (Matrix m = new Matrix()) {
            m.Translate(endX, baseY + 34);
            m.Scale((float)grow, (float)grow);
            // Places the word's bottom-right corner at (endX, baseY + 34) and scales about that
            // point, so growth stays anchored there.
            m.Translate(-b.Right, -b.Bottom);
            p.Transform(m);
          }
          // A soft bloom under the word, not just a colour change.
          Color c = Done ? Theme.Good : Theme.Bad;
          if (Done) for (int i = 5; i >= 1; i--) using (var pen = new Pen(A(c, 26 * (1 - pop * 0.6)), i * 2.4f)) {
            pen.LineJoin = LineJoin.Round;
            g.DrawPath(pen, p);
          }
          using (var sb = new SolidBrush(c)) g.FillPath(sb, p);
        }
        if (Done && doneAt >= 0 && t - doneAt < 2.2)
          for (int i = 0; i < 7; i++) {
            // Each of the seven sparkles twinkles on its own phase, and all of them fade out over
            // 2.2 s.
            double age = (t - doneAt) * 3 + i, fl = Math.Max(0, Math.Sin(age)) * (1 - (t - doneAt) / 2.2);
            Sparkle(g, endX - 116 + i * 17 + 6 * (float)Math.Sin(i * 5),
                    baseY + 2 + 18 * (float)Math.Sin(i * 3.7), 3 + 3 * (float)fl, fl);
          }
        return;
      }

      int cur = (int)Math.Round(Math.Max(0, Math.Min(100, disp)));
      // A change restarts the roll from the previous target, not from the digit shown mid-roll.
      if (cur != pctTo) { pctFrom = pctTo; pctTo = cur; pctAt = t; }
      double k = Math.Min(1, (t - pctAt) / 0.3);
      // A cubic ease-out: fast at first, settling at the end.
      double eased = 1 - Math.Pow(1 - k, 3);
      // Digits are equal width, so a digit that repeats holds still and one that
      // changes rolls in from below. Right-aligned as one string so the "%" never moves.
      string prev = pctFrom.ToString(CultureInfo.InvariantCulture), nw = pctTo.ToString(CultureInfo.InvariantCulture);
      int n = Math.Max(prev.Length, nw.Length);
      // Padding aligns the columns; for example 9 → 10 compares " 9" with "10", so both digits
      // roll.
      string oldDigits = prev.PadLeft(n), newDigits = nw.PadLeft(n);
      Font f = Theme.Big;
      StringFormat sf = StringFormat.GenericTypographic;
      float cw = g.MeasureString("0", f, PointF.Empty, sf).Width;
      float pw = g.MeasureString("%", f, PointF.Empty, sf).Width;
      float ch = f.GetHeight(g) * 0.85f;
      // Starts far enough left that the digits plus the "%" end at endX.
      float x = endX - pw - cw * n;
      for (int i = 0; i < n; i++) {
        GraphicsState gs = g.Save();
        // Clipping each digit to its own cell makes rolling digits vanish above and below it.
        g.SetClip(new RectangleF(x - 2, baseY + 2, cw + 4, ch), CombineMode.Intersect);
        if (oldDigits[i] == newDigits[i] || k >= 1) {
          using (var br = new SolidBrush(Theme.Text))
            g.DrawString(newDigits[i].ToString(), f, br, x, baseY, sf);
        } else {
          // The old digit slides up and fades while the new one rises from below and fades in.
          using (var br = new SolidBrush(A(Theme.Text, 255 * (1 - eased))))
            g.DrawString(oldDigits[i].ToString(), f, br, x, baseY - (float)(eased * ch), sf);
          using (var br = new SolidBrush(A(Theme.Text, 255 * eased)))
            g.DrawString(newDigits[i].ToString(), f, br, x, baseY + (float)((1 - eased) * ch), sf);
        }
        g.Restore(gs);
        x += cw;
      }
      using (var br = new SolidBrush(Theme.Text)) g.DrawString("%", f, br, x, baseY, sf);
    }

    /// <summary>
    /// Four Béziers with control points at the centre form a four-pointed star with concave sides;
    /// nearly transparent sparkles are skipped.
    /// </summary>
    static void Sparkle(Graphics g, float x, float y, float r, double a) {
      if (a <= 0.02) return;
      using (var p = new GraphicsPath()) {
        p.AddBezier(x, y - r, x, y, x, y, x + r, y);
        p.AddBezier(x + r, y, x, y, x, y, x, y + r);
        p.AddBezier(x, y + r, x, y, x, y, x - r, y);
        p.AddBezier(x - r, y, x, y, x, y, x, y - r);
        using (var b = new SolidBrush(A(Color.White, 255 * a))) g.FillPath(b, p);
      }
    }

    void DrawStatus(Graphics g) {
      RectangleF d = DuctOuter;
      RectangleF r = new RectangleF(d.X + 4, d.Bottom + 8, d.Width - 8, 24);
      // The crossfade takes 0.45 s: the old text drifts up 8 px and fades, while the new text
      // rises from 8 px below. Both stay on one line and are trimmed with an ellipsis.
      double k = Math.Min(1, (t - statusAt) / 0.45);
      using (StringFormat sfs = new StringFormat(StringFormatFlags.NoWrap)) {
        sfs.Trimming = StringTrimming.EllipsisCharacter;
        if (k < 1 && statusOld.Length > 0) using (var b = new SolidBrush(A(Theme.Muted, 255 * (1 - k))))
          g.DrawString(statusOld, Theme.Body, b, new RectangleF(r.X, r.Y - (float)(8 * k), r.Width, r.Height), sfs);
        using (var b = new SolidBrush(A(Theme.Muted, 255 * k)))
          g.DrawString(statusNow, Theme.Body, b, new RectangleF(r.X, r.Y + (float)(8 * (1 - k)), r.Width, r.Height), sfs);
      }
    }

    // The channel structure is rebuilt per width, not per frame.
    GraphicsPath shell0, shellW;
    /// <summary>
    /// −1 forces both paths to be built on the first paint.
    /// </summary>
    int shellFor = -1;
  }
}
