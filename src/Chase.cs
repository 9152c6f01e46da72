/*
 * Plays a one-shot animation in a borderless, click-through overlay: the cue fan judders, then
 * bolts off to the right while a trotting monster follows and throws up debris and smoke.
 * Positions come from closed-form functions of t, the seconds since construction, so a slow frame
 * moves nothing off its path. Only the debris and the fan's spin integrate the clamped frame step.
 * Run shows the form and starts a roughly 30 fps timer. Each Step either finishes (stop, close,
 * invoke the callback once) or renders a premultiplied bitmap and hands it to Buddy.PushLayered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    /// <summary>
    /// Borderless layered overlay: the cue fan flees along the bottom of the screen, chased by a trotting
    /// monster. When both have left the overlay, it closes and calls back.
    /// </summary>
    internal class Chase : Form
    {
        private readonly Action done;
        /// <summary>
        /// With a working area from 0 to 1040 and the cue's bottom at 900, the overlay top is
        /// min(720, 600) = 600, so ground is 300.
        /// </summary>
        private readonly float ground;             // y of the cue's bottom edge in overlay coordinates
        private readonly float cueStartX;
        private readonly float monStartX;
        private readonly Timer tick = new Timer { Interval = 33 };
        /// <summary>
        /// Starts at construction, not in Run, so any delay before Run is already counted in t and
        /// shortens the opening judder.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Random rnd = new Random();
        private readonly List<Bit> bolts = new List<Bit>();
        /// <summary>
        /// Seconds since construction, sampled once per Step; MonX, CueX and every animation phase
        /// read it.
        /// </summary>
        private double t;
        /// <summary>
        /// Accumulated fan rotation, passed to Draw.CueFan each frame.
        /// </summary>
        private double angle;
        private bool finished;
        private const float CueS = 0.78f, MonS = 0.95f;

        /// <summary>
        /// A debris particle in overlay pixels, with velocities in pixels per second.
        /// </summary>
        private class Bit { public float X, Y, Vx, Vy, Spin; }

        public Chase(Form host, Rectangle cueOnScreen, Action done)
        {
            this.done = done;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Spans the working area's width, 320 px high, its bottom 20 px below the cue's bottom
            // but never below the working area.
            StartPosition = FormStartPosition.Manual;
            var work = Screen.FromRectangle(cueOnScreen).WorkingArea;
            int height = 320;
            // With the working area 0 to 1040 and the cue's bottom at 1030, the candidates are 720
            // and 730, so the overlay is clamped to 720 and ground becomes 310.
            Bounds = new Rectangle(work.Left, Math.Min(work.Bottom - height, cueOnScreen.Bottom - height + 20), work.Width, height);
            ground = cueOnScreen.Bottom - Top;
            // For example, with cueStartX 1200 and the host 900 px from the overlay's left,
            // monStartX = min(440, 660) = 440; at 620 px/s the monster covers that gap in well
            // under two seconds.
            cueStartX = cueOnScreen.Left - Left;
            // the monster starts well to the left of the cue and of the host form
            monStartX = Math.Min(cueStartX - 760, host.Left - Left - 240);
            // The timer only drives Step; all timing comes from the stopwatch, so late ticks do
            // not slow the chase.
            tick.Tick += (s, e) => Step();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                cp.ExStyle |= 0x00080000 | 0x00000020 | 0x08000000 | 0x00000080;
                return cp;
            }
        }
        /// <summary>
        /// Showing the overlay does not take focus from the host window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void Dispose(bool disposing)
        {
            // The timer is owned here, so it goes with the form, which Close disposes once the
            // chase ends.
            if (disposing) tick.Dispose();
            base.Dispose(disposing);
        }

        public void Run(IWin32Window owner)
        {
            // Shows before the first Step because Render skips drawing until a handle exists.
            Show(owner);
            tick.Start();
            // Draws the first frame at once rather than waiting 33 ms for the first tick.
            Step();
        }

        // the monster trots right at a steady pace; the cue jitters from 0.35 s and bolts off from 0.75 s
        private float MonX { get { return monStartX + (float)(t * 620); } }
        /// <summary>
        /// Continuous at t = 0.75, where both branches give cueStartX; one second later the cue is
        /// 900 + 700 = 1600 px past its start, accelerating at 1800 px/s².
        /// </summary>
        private float CueX
        {
            get
            {
                // Between 0.35 s and 0.75 s it shivers up to ±3 px, about five cycles per second.
                if (t < 0.75) return cueStartX - (t > 0.35 ? (float)(Math.Sin((t - 0.35) * 30.0) * 3) : 0f);
                return cueStartX + (float)((t - 0.75) * (t - 0.75) * 900 + (t - 0.75) * 700);
            }
        }

        private void Step()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The step is held to 4–100 ms: the first call (now ≈ 0) gives 0.004, and a 500 ms
            // stall gives 0.10, so debris cannot leap through the ground.
            double dt = Math.Max(0.004, Math.Min(0.10, now - t));
            t = now;
            angle += (t < 0.75 ? 4 : 20) * dt; // the fan spins up once the cue bolts
            // About a 25% chance per tick, so at ~30 ticks/s roughly seven or eight bits per
            // second fly up near the monster's front, 150 px above the ground.
            if (t > 0.30 && rnd.NextDouble() < 0.25)
            {
                bolts.Add(new Bit
                {
                    X = MonX + 60 + (float)rnd.NextDouble() * 90,
                    Y = ground - 150,
                    Vx = -60 + (float)rnd.NextDouble() * 120,
                    Vy = -180 - (float)rnd.NextDouble() * 120,
                    Spin = (float)rnd.NextDouble() * 6,
                });
            }
            foreach (var b in bolts)
            {
                // Gravity of 900 px/s², applied before position so each frame uses the updated
                // speed.
                b.Vy += (float)(900 * dt);
                b.X += (float)(b.Vx * dt);
                b.Y += (float)(b.Vy * dt);
                b.Spin += (float)(12 * dt);
                // Bounce on the ground line: each hit keeps 35% of the vertical speed (reversed)
                // and 70% of the horizontal, so bits settle and slide to rest.
                if (b.Y > ground - 4) { b.Y = ground - 4; b.Vy *= -0.35f; b.Vx *= 0.7f; }
            }
            // Caps the list at 60 by dropping the oldest bits, which sit at the front.
            if (bolts.Count > 60) bolts.RemoveRange(0, bolts.Count - 60);

            // MonX and CueX are the left edges of their drawings, so a 40 px margin past the right
            // edge means both are out of sight; the finished flag keeps the callback from running
            // twice.
            if (!finished && MonX > Width + 40 && CueX > Width + 40)
            {
                finished = true;
                tick.Stop();
                Close();
                if (done != null) done();
                // Returning here skips Render on a form that Close has just disposed.
                return;
            }
            Render();
        }

        private void Render()
        {
            // Guards the frames before Show creates the window handle.
            if (!IsHandleCreated) return;
            // A fresh full-overlay bitmap each frame; the premultiplied alpha format goes to
            // Buddy.PushLayered along with the form.
            using (var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    Draw.Smooth(g);
                    foreach (var b in bolts)
                        using (var bk = new SolidBrush(Color.FromArgb(85, 88, 94)))
                            g.FillEllipse(bk, b.X - 3, b.Y - 3, 6, 6);

                    float cx = CueX;
                    // After the bolt the cue hops up to 16 px about five times a second; earlier,
                    // one half-sine hop from 0.35 s to 0.55 s peaks at 22 px at t = 0.45.
                    float jolt = t > 0.75 ? (float)(Math.Abs(Math.Sin(t * 16)) * 16) : (t > 0.35 && t < 0.55 ? (float)(Math.Sin((t - 0.35) / 0.2 * Math.PI) * 22) : 0f);
                    // jolt is subtracted, so it raises the cue above its resting line.
                    float baseY = ground - 118.56f - jolt;
                    if (t > 0.75)
                        using (var lp = new Pen(Color.FromArgb(150, Color.White), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            for (int i = 0; i < 4; i++)
                            {
                                // Four speed streaks trail the bolting cue, each 16 px lower and 4
                                // px longer than the last (38, 42, 46, 50 px).
                                float ly = baseY + 30 + i * 16;
                                g.DrawLine(lp, cx - 16 - i * 6, ly, cx - 54 - i * 10, ly);
                            }
                    // The mood switches at 0.35 s, when the judder starts; effort jumps to full at
                    // the bolt.
                    Draw.CueFan(g, cx, baseY, CueS, angle, mood: t > 0.35 ? 2 : 0, eyesShut: false, glow: true, effort: t > 0.75 ? 1f : 0.2f, lookDx: -2.6f, lookDy: 0.4f);

                    if (t > 0.35)
                    {
                        using (var bang = new Font("Segoe UI Black", 26, FontStyle.Bold))
                        using (var br = new SolidBrush(Theme.Accent))
                            g.DrawString("!", bang, br, cx + 54.6f - 8, baseY - 46);
                        for (int i = 0; i < 3; i++)
                        {
                            // Three sweat drops share one 2.2-per-second cycle, offset by a third,
                            // each falling 26 px and fading from alpha 220 to 0; drop 1 drifts
                            // left from the 0.15 point, the other two drift right from the 0.85
                            // point.
                            double ph = (t * 2.2 + i / 3.0) % 1;
                            using (var sw = new SolidBrush(Color.FromArgb((int)(220 * (1 - ph)), Theme.Sky)))
                                g.FillEllipse(sw, cx + 109.2f * (i == 1 ? 0.15f : 0.85f) + (float)(ph * 14 * (i == 1 ? -1 : 1)),
                                    baseY + 18 + (float)(ph * 26), 5, 8);
                        }
                    }

                    // The monster is drawn at MonS, so ground − 222·MonS puts local y 222 on the
                    // ground line; that is about where the soles (209–223) end.
                    float mx = MonX, mbase = ground - 222 * MonS;
                    // Rage 0.4 while the cue judders, 1 once it bolts, which pitches the body
                    // forward and opens the mouth further.
                    Monster(g, mx, mbase, MonS, t, t > 0.75 ? 1 : 0.4);
                    Smoke(g, mx + 120 * MonS, mbase + 26 * MonS, t);
                }
                // The bitmap is only borrowed for this call; the using block disposes it
                // afterwards.
                Buddy.PushLayered(this, bmp);
            }
        }

        private static void Smoke(Graphics g, float x, float y, double t)
        {
            for (int i = 0; i < 7; i++)
            {
                // Seven puffs with phases staggered by 1/7; each loops in about 1.1 s, rising 70
                // px, drifting 40 px left, and growing from radius 8 to 30.
                double ph = (t * 0.9 + i / 7.0) % 1;
                float px = x + (float)(Math.Sin(i * 2.1 + t) * 12 * ph) - (float)(ph * 40);
                float py = y - (float)(ph * 70);
                float r = 8 + (float)(ph * 22);
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(px - r, py - r, r * 2, r * 2);
                    using (var b = new PathGradientBrush(path))
                    {
                        // Alpha falls from 190 to 0 over a puff's life, and the rim is fully
                        // transparent, so each puff is a soft blob.
                        b.CenterColor = Color.FromArgb((int)(190 * (1 - ph)), 25, 22, 20);
                        b.SurroundColors = new[] { Color.FromArgb(0, 25, 22, 20) };
                        g.FillPath(b, path);
                    }
                }
            }
        }

        // ---------------------------------------------------------------------------- the rig

        // local coords: feet at x 70/140, body rect (48,150)-(172,190), a back outline above it, and a head
        // that pitches on its neck; rage 0..1 tilts the body and widens the mouth
        private static System.Drawing.PointF P(float x, float y) { return new System.Drawing.PointF(x, y); }
        /// <summary>
        /// Adds a quadratic Bézier from a through control (cx, cy) to (x, y) as a cubic, with the
        /// cubic controls two thirds of the way toward (cx, cy); from (0,0) via (30,30) to (60,0)
        /// they are (20,20) and (40,20).
        /// </summary>
        private static void Quad(GraphicsPath p, System.Drawing.PointF a, float cx, float cy, float x, float y)
        {
            p.AddBezier(a, P(a.X + (2f / 3f) * (cx - a.X), a.Y + (2f / 3f) * (cy - a.Y)),
                P(x + (2f / 3f) * (cx - x), y + (2f / 3f) * (cy - y)), P(x, y));
        }

        /// <summary>
        /// Draws in local rig coordinates placed at (x, y) and scaled by s; t drives every periodic
        /// motion, and rage only changes the body's lean and the mouth's depth.
        /// </summary>
        public static void Monster(Graphics g, float x, float y, float s, double t, double rage)
        {
            // Every transform below is undone by the Restore at the end, so the caller's Graphics
            // comes back unchanged.
            var st = g.Save();
            g.TranslateTransform(x, y);
            g.ScaleTransform(s, s);
            Color line = Color.FromArgb(42, 22, 13);
            // one vertical light-to-shadow gradient for every fleshy piece
            Func<float, float, LinearGradientBrush> body = (y0, y1) =>
            {
                // Each call returns a new brush, and every caller disposes it with using.
                var b = new LinearGradientBrush(P(0, y0), P(0, y1), Color.FromArgb(154, 86, 48), Color.FromArgb(61, 32, 20));
                var cb = new ColorBlend(3);
                cb.Colors = new[] { Color.FromArgb(154, 86, 48), Color.FromArgb(110, 58, 32), Color.FromArgb(61, 32, 20) };
                cb.Positions = new[] { 0f, 0.45f, 1f };
                b.InterpolationColors = cb;
                return b;
            };
            using (var sh = new SolidBrush(Color.FromArgb(76, 0, 0, 0))) g.FillEllipse(sh, 18, 213, 184, 18);
            // the two feet, lifted in turn as it trots
            foreach (var f in new[] { new { x = 70f, ph = 0.0 }, new { x = 140f, ph = Math.PI } })
            {
                // The feet are half a cycle apart, so one is up to 14 px in the air while the
                // other stays planted; a full step takes about 0.45 s.
                float lift = (float)Math.Max(0, Math.Sin(t * 14 + f.ph)) * 14;
                using (var fill = new SolidBrush(Color.FromArgb(74, 42, 27))) g.FillRectangle(fill, f.x - 9, 180 - lift, 18, 36);
                using (var edge = new SolidBrush(Color.FromArgb(46, 26, 16))) g.FillEllipse(edge, f.x - 14, 209 - lift, 34, 14);
            }
            // then the body, trotting
            double bob = Math.Sin(t * 14);
            // In radians: a ±0.05 sway plus a forward lean of 0.08·rage (about 4.6° at rage 1);
            // 57.3 converts to degrees below.
            double pitch = Math.Sin(t * 7) * 0.05 + 0.08 * rage;
            // Translating, rotating and translating back pivots the body about (110,190), and the
            // last step also lifts it by up to 4 px with the trot's bob.
            g.TranslateTransform(110, 190);
            g.RotateTransform((float)(pitch * 57.3));
            g.TranslateTransform(-110, -190 - (float)(Math.Abs(bob) * 4));
            using (var pen = new Pen(line, 2f))
            {
                // body gradient rect
                using (var b = body(150, 190)) g.FillRectangle(b, 48, 150, 124, 40);
                g.DrawRectangle(pen, 48, 150, 124, 40);
                // back outline above the body
                using (var spine = new GraphicsPath())
                {
                    spine.AddLine(14, 152, 206, 152);
                    spine.AddLine(206, 152, 184, 96);
                    Quad(spine, P(184, 96), 160, 90, 150, 100);
                    spine.AddLine(150, 100, 140, 92);
                    spine.AddLine(140, 92, 36, 96);
                    spine.CloseFigure();
                    using (var b = body(90, 152)) g.FillPath(b, spine);
                    g.DrawPath(pen, spine);
                }
                // head, nodding on its neck
                var head = g.Save();
                g.TranslateTransform(110, 96);
                // A tilt of −0.12 rad, nodding ±0.05 rad, about the neck point (110,96); the head
                // path below is drawn relative to that pivot.
                g.RotateTransform((float)((-0.12 + Math.Sin(t * 9) * 0.05) * 57.3));
                using (var skull = new GraphicsPath())
                {
                    // The skull's top arc; the Quads and lines below close it along a jagged jaw
                    // back to (−86,0).
                    skull.AddBezier(P(-86, 0), P(-80, -70), P(80, -78), P(92, -4));
                    Quad(skull, P(92, -4), 60, 8, 20, 2);
                    skull.AddLine(20, 2, 6, 10);
                    skull.AddLine(6, 10, -10, 2);
                    Quad(skull, P(-10, 2), -50, 6, -86, 0);
                    skull.CloseFigure();
                    using (var hb = new PathGradientBrush(skull))
                    {
                        hb.CenterPoint = P(-20, -45);
                        hb.CenterColor = Color.FromArgb(184, 106, 58);
                        hb.SurroundColors = new[] { Color.FromArgb(58, 29, 16) };
                        g.FillPath(hb, skull);
                    }
                    g.DrawPath(pen, skull);
                }
                using (var brow = new Pen(Color.FromArgb(205, 30, 14, 8), 2.5f)) g.DrawArc(brow, 26, -52, 28, 28, 126, 137);
                // ear swinging on its joint
                var ear = g.Save();
                // Nested inside the head's state, so the ear rides the head's nod as well as its
                // own swing, from −0.9 to +0.1 rad.
                g.TranslateTransform(10, -58);
                g.RotateTransform((float)((Math.Sin(t * 23) * 0.5 - 0.4) * 57.3));
                var earPts = new[] { P(0, 0), P(8, -38), P(20, -46), P(14, -30), P(6, 2) };
                using (var ef = new SolidBrush(Color.FromArgb(140, 143, 148))) g.FillPolygon(ef, earPts);
                using (var ep = new Pen(Color.FromArgb(59, 61, 64), 2f)) g.DrawPolygon(ep, earPts);
                g.Restore(ear);
                // tiny studs along the lower edge of the head
                using (var tooth = new SolidBrush(Color.FromArgb(43, 23, 13)))
                    for (int i = 0; i < 7; i++) g.FillEllipse(tooth, -70 + i * 24 - 2.6f, -6 - Math.Abs(i - 3) - 2.6f, 5.2f, 5.2f);
                // Back in the pitched, bobbing body frame: everything from here to the end moves
                // with the body but not with the head's nod.
                g.Restore(head);
                // scattered embers down the back
                using (var ember = new SolidBrush(Color.FromArgb(140, 196, 110, 50)))
                    foreach (var e in new[] { new[] { 40f, 125f, 9f }, new[] { 160f, 118f, 12f }, new[] { 96f, 138f, 6f }, new[] { 180f, 140f, 7f } })
                        g.FillEllipse(ember, e[0] - e[2], e[1] - e[2] * 0.7f, e[2] * 2, e[2] * 1.4f);
                using (var cr = new Pen(Color.FromArgb(150, 40, 20, 10), 2f))
                    foreach (float cx in new[] { 30f, 62f, 150f, 176f }) g.DrawLine(cr, cx, 100, cx - 4, 150);
                // big eye (blinks briefly every 2.3 s)
                bool blink = t % 2.3 > 2.15;
                {
                    var eyeWhite = Color.FromArgb(243, 233, 184);
                    using (var eyeLine = new Pen(line, 2.5f))
                    {
                        // While blinking, the eye squashes to a 4 px slit with the same centre
                        // line, y 114, as the open eye (97 + 17 = 112 + 2).
                        using (var eb = new SolidBrush(eyeWhite)) g.FillEllipse(eb, 59, blink ? 112 : 97, 38, blink ? 4 : 34);
                        g.DrawEllipse(eyeLine, 59, blink ? 112 : 97, 38, blink ? 4 : 34);
                        if (!blink)
                        {
                            using (var rd = new Pen(Color.FromArgb(180, 200, 30, 30), 1f))
                                for (int i = 0; i < 6; i++)
                                {
                                    // Six veins about 60° apart, each running from radius 16 by 14
                                    // in to radius 8 by 7 around the point (78,114).
                                    double a = i * 1.05;
                                    g.DrawLine(rd, 78 + (float)Math.Cos(a) * 16, 114 + (float)Math.Sin(a) * 14, 78 + (float)Math.Cos(a) * 8, 114 + (float)Math.Sin(a) * 7);
                                }
                            // The iris drifts ±2 px left and right around x 83.
                            float iris = 83 + (float)Math.Sin(t * 3) * 2;
                            using (var ib = new SolidBrush(Color.FromArgb(192, 24, 24))) g.FillEllipse(ib, iris - 7.5f, 108.5f, 15, 15);
                            using (var black = new SolidBrush(Color.FromArgb(18, 6, 6))) g.FillEllipse(black, iris - 2.6f, 112.4f, 7.2f, 7.2f);
                        }
                        // second, smaller eye
                        var e2 = g.Save();
                        // The small eye is tilted 8.6° about its own centre; its pupil is drawn
                        // after the Restore, unrotated, centred at (142,117).
                        g.TranslateTransform(140, 116);
                        g.RotateTransform(8.6f);
                        using (var b = new SolidBrush(eyeWhite)) g.FillEllipse(b, -13, -6, 26, 12);
                        g.DrawEllipse(eyeLine, -13, -6, 26, 12);
                        g.Restore(e2);
                        using (var black = new SolidBrush(Color.FromArgb(18, 6, 6))) g.FillEllipse(black, 138.5f, 113.5f, 7, 7);
                    }
                    // angry brows
                    using (var brow = new Pen(Color.FromArgb(27, 13, 6), 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    { g.DrawLine(brow, 56, 92, 98, 104); g.DrawLine(brow, 124, 108, 160, 98); }
                    // mouth gaping wider as rage climbs
                    using (var mouth = new GraphicsPath())
                    {
                        // The lower lip's control point drops with rage: 172.4 at rage 0.4, 176 at
                        // rage 1; the upper lip returns through a fixed control at y 146.
                        Quad(mouth, P(66, 136), 110, 170 + (float)(rage * 6), 160, 132);
                        Quad(mouth, P(160, 132), 112, 146, 66, 136);
                        mouth.CloseFigure();
                        using (var mb = new SolidBrush(Color.FromArgb(26, 9, 5))) g.FillPath(mb, mouth);
                    }
                    // small high-contrast teeth along the mouth
                    using (var teeth = new SolidBrush(Color.FromArgb(216, 207, 138)))
                        for (int i = 0; i < 7; i++)
                        {
                            float tx = 72f + i * 12.5f;
                            // Seven teeth from x 72 to 147, with tips alternating between y 150
                            // and 154.
                            g.FillPolygon(teeth, new[] { P(tx, 138f + i * 0.4f), P(tx + 6, 150 + i % 2 * 4), P(tx + 12, 138f + i * 0.4f) });
                        }
                    // brand plate
                    var plate = g.Save();
                    // The plate text is centred at (110,170), on the body rectangle, and tilted
                    // −2.3°.
                    g.TranslateTransform(110, 170);
                    g.RotateTransform(-2.3f);
                    using (var f = new Font("Impact", 16))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (var text = new SolidBrush(Color.FromArgb(235, 240, 228, 190)))
                    { g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; g.DrawString("ZEPHYR WORKS", f, text, new RectangleF(-80, -14, 160, 28), sf); }
                    using (var rivet = new Pen(Color.FromArgb(205, 60, 30, 15), 1f)) { g.DrawLine(rivet, -30, -12, -22, 10); }
                    g.Restore(plate);
                }
            }
            // Restores the state saved on entry, clearing the translation, scale and lean.
            g.Restore(st);
        }
    }
}
