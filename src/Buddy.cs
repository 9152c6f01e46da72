/*
 * Draws an animated helper and its speech bubble into an off-screen premultiplied ARGB bitmap and
 * pushes that to a layered window pinned beside a host form. A 33 ms timer runs Step, which
 * advances a private clock t, applies timed transitions (auto-hide, mood expiry, leaving), eases
 * spin speed and eye direction toward targets, then calls Render. Say, Quiet, Mood, Appear and
 * GoAway only set state on that clock and re-layout, and the next frame animates from it. Mouse
 * handlers hit-test the rectangles LayoutBubble computed and refresh lastStir, which keeps the
 * helper from falling asleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    /// <summary>
    /// An animated helper pinned next to the host dialog in a layered, non-activating tool window.
    /// It speaks in a bubble that prints a little at a time, offers choices, wiggles when clicked,
    /// reacts with moods and falls asleep when left alone.
    ///
    ///   t       - the helper's own clock in seconds, advanced in clamped steps; the times below are on it
    ///   talkAt  - when the cue was last clicked or began speaking (drives the wiggle); -9 = never
    ///   sayAt   - when the current bubble began printing; -9 = not talking
    ///   hideAt  - when to dismiss on its own; -1 = waiting for an answer
    ///   moodUntil - an expression override and when it ends; -1 = normal
    ///   leaveAt - when goodbye began — the cue drops away and the window hides; -1 = staying
    /// </summary>
    class Buddy : Form
    {
        /// <summary>
        /// One bubble button: its label, the callback run when clicked, and whether it gets the
        /// accent gradient fill instead of the plain surface fill.
        /// </summary>
        public sealed class Choice
        {
            public string Label;
            public Action Act;
            public bool Primary;
            public Choice(string label, Action act, bool primary = false) { Label = label; Act = act; Primary = primary; }
        }

        /// <summary>
        /// Packed byte layout so the four blend fields match the native blend-function struct
        /// passed to UpdateLayeredWindow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLEND { public byte Op, Flags, Alpha, Format; }

        [StructLayout(LayoutKind.Sequential)]
        private struct SZ { public int W, H; }

        [StructLayout(LayoutKind.Sequential)]
        private struct PT { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref PT pptDst,
            ref SZ psize, IntPtr hdcSrc, ref PT pprSrc, int crKey, ref BLEND pblend, int dwFlags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

        // Window size, and the scale the cue is drawn at.
        private const int BW = 340;
        private const int BH = 380;
        /// <summary>
        /// With S = 0.78 the cue's 140×150 design box becomes 109.2×117 pixels.
        /// </summary>
        private const float S = 0.78f;

        public event Action CueClicked;
        /// <summary>
        /// Choices alone do not count as talking; a bubble needs a title or body to be drawn or
        /// hit-tested.
        /// </summary>
        public bool Talking { get { return title.Length > 0 || body.Length > 0; } }

        private readonly Form host;
        /// <summary>
        /// Interval 33 gives about 30 frames per second; Step stops it whenever the window is
        /// hidden.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 33 };
        /// <summary>
        /// Real elapsed time; Step turns its deltas into the clamped steps that advance t.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        private double t, last, angle;
        private double speed = 2;
        private double talkAt = -9, sayAt = -9, appearAt;
        private double hideAt = -1, moodUntil = -1, lastStir;
        private double leaveAt = -1;
        private int mood;
        private bool mirrored;

        private string title = "", body = "";
        private List<Choice> choices = new List<Choice>();
        private List<string> lines = new List<string>();
        private RectangleF bubbleR;
        private readonly List<RectangleF> choiceR = new List<RectangleF>();
        private RectangleF closeR;
        private bool hoverCue, hoverClose;
        private int hoverChoice = -1;
        private float lookX, lookY;

        /// <summary>
        /// Host moves and resizes re-run Place so the window follows the host, including before it
        /// is first shown.
        /// </summary>
        public Buddy(Form host)
        {
            this.host = host;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(BW, BH);
            tick.Tick += delegate { Step(); };
            host.Move += delegate { Place(); };
            host.Resize += delegate { Place(); };
            appearAt = 0;
        }

        protected override CreateParams CreateParams
        {
            // The extended style bits are ORed onto the base set each time the handle is created,
            // so a recreated handle keeps them.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x80000 | 0x00000080 | 0x8000000; return p; }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tick.Dispose();
            base.Dispose(disposing);
        }

        public void Appear()
        {
            // Already shown: a second call neither restarts the arrival animation nor re-places
            // the window.
            if (Visible) return;
            leaveAt = -1;
            // Restarting appearAt replays DrawCue's half-second slide-in, and resetting lastStir
            // wakes a helper that was asleep before it hid.
            appearAt = t;
            lastStir = t;
            Place();
            // Show with an owner keeps this window above the host and tied to it.
            Show(host);
            tick.Start();
            Render();
        }

        public void GoAway()
        {
            // Hidden or already leaving: repeating the call would restart the drop animation.
            if (!Visible || leaveAt >= 0) return;
            Quiet();
            // Step hides the window 0.7 s after this; DrawCue drops the cue by gone² × 400 pixels,
            // about 196 px by then.
            leaveAt = t;
        }

        // Shows a bubble sized by the text it carries; seconds <= 0 keeps it until answered or closed.
        public void Say(string title, string body, double seconds, params Choice[] choices)
        {
            this.title = title ?? "";
            this.body = body ?? "";
            // Null choices are dropped.
            this.choices = (choices ?? new Choice[0]).Where(c => c != null).ToList();
            // Setting talkAt too makes every new message start a wiggle; sayAt restarts the typing
            // at zero characters.
            sayAt = talkAt = t;
            lastStir = t;
            // Longer text stays up longer, one extra second per 45 characters: seconds 4 with a
            // 90-character body hides at t + 6.
            hideAt = seconds > 0 ? t + seconds + this.body.Length / 45.0 : -1;
            LayoutBubble();
            if (Visible) Render();
        }

        public void Quiet()
        {
            title = body = "";
            choices.Clear();
            lines.Clear();
            hideAt = -1;
            hoverChoice = -1;
            if (Visible) Render();
        }

        // An expression for `seconds`, then back to normal.
        public void Mood(int m, double seconds) { mood = m; moodUntil = t + seconds; lastStir = t; }

        // --- layout ---

        private void Place()
        {
            // Minimized hosts have no useful bounds, so the window keeps its last spot.
            if (host.WindowState == FormWindowState.Minimized) return;
            Rectangle wa = Screen.FromControl(host).WorkingArea;
            Rectangle hb = host.Bounds;
            // The window's bottom sits 26 px above the host's bottom, so the cue overlaps the
            // host's lower corner.
            int by = hb.Bottom - 26 - BH;
            // Preference order is right side, then mirrored left side, then a clamped spot inside
            // the working area: a host ending at x 1000 on a 1920-wide area places the window at x
            // 970.
            if (hb.Right - 30 + BW <= wa.Right) { mirrored = false; Location = new Point(hb.Right - 30, by); }
            else if (hb.Left + 30 - BW >= wa.Left) { mirrored = true; Location = new Point(hb.Left + 30 - BW, by); }
            else
            {
                mirrored = false;
                Location = new Point(Math.Max(wa.Left, hb.Right - BW - 20), Math.Max(wa.Top, hb.Bottom - BH - 110));
            }
            // Mirroring changes CueX, so the bubble and choice rectangles are recomputed.
            LayoutBubble();
            if (Visible) Render();
        }

        /// <summary>
        /// Mirrored X is 340 − 8 − 109.2, so the cue keeps an 8 px margin from whichever side it
        /// sits on.
        /// </summary>
        private float CueX { get { return mirrored ? 222.8f : 8; } }
        private float CueY { get { return 255.44f; } }
        private RectangleF CueRect { get { return new RectangleF(CueX, CueY, 140 * S, 150 * S); } }

        private void LayoutBubble()
        {
            // Cleared first so a silent helper leaves no stale lines or choice rectangles to
            // hit-test.
            lines.Clear();
            choiceR.Clear();
            if (!Talking) return;
            const float W = 324;
            const float Pad = 16;
            // Text width is 324 − 32 padding − 14 = 278 px, keeping text clear of the close button
            // column.
            float textW = W - Pad * 2 - 14;
            // A throwaway 1×1 bitmap provides a Graphics with the same text hint Render uses, so
            // measured widths match drawn ones.
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                foreach (string para in body.Replace("\r", "").Split('\n'))
                {
                    string cur = "";
                    foreach (string w in para.Split(' '))
                    {
                        string test = cur.Length == 0 ? w : cur + " " + w;
                        // A line breaks only when it already holds a word, so a single word wider
                        // than 278 px gets a line of its own and overflows it.
                        if (cur.Length > 0 && g.MeasureString(test, Theme.Body, PointF.Empty, StringFormat.GenericTypographic).Width > textW)
                        { lines.Add(cur); cur = w; }
                        else cur = test;
                    }
                    // Empty paragraphs still add an empty line, which keeps blank lines from the
                    // body as vertical space.
                    lines.Add(cur);
                }
                // Height is padding, 22 px for a title, 19 px per line and padding: a title plus
                // three lines gives 16 + 22 + 57 + 16 = 111.
                float textH = Pad + (title.Length > 0 ? 22 : 0) + lines.Count * 19 + Pad;
                // Choices wrap into rows by their measured width, right-aligned in the bubble.
                List<float> widths = choices.Select(c =>
                    g.MeasureString(c.Label, Theme.Bold, PointF.Empty, StringFormat.GenericTypographic).Width + 28).ToList();
                var rows = new List<List<int>>();
                List<int> curRow = new List<int>();
                float curW = 0;
                for (int i = 0; i < widths.Count; i++)
                {
                    // A row wraps when the next button plus an 8 px gap exceeds 292 px: widths
                    // 120, 100, 90 give 228 on the first row and push 90 to a second row.
                    if (curRow.Count > 0 && curW + 8 + widths[i] > W - Pad * 2)
                    { rows.Add(curRow); curRow = new List<int>(); curW = 0; }
                    curW += (curRow.Count > 0 ? 8 : 0) + widths[i];
                    curRow.Add(i);
                }
                if (curRow.Count > 0) rows.Add(curRow);
                // Each row adds 36 px (30 px button plus 6 px gap); 111 plus 4 plus one row gives
                // 151.
                if (rows.Count > 0) textH += 4 + rows.Count * 36;
                // Bubble bottom is 247.44, just above the cue: 151 high puts its top at 96.44, and
                // its top is never above y 2.
                float lastBottom = CueY + 6f - 14f;
                bubbleR = new RectangleF(8, Math.Max(2, lastBottom - textH), W, Math.Min(textH, lastBottom - 2));
                closeR = new RectangleF(bubbleR.Right - 28, bubbleR.Y + 8, 20, 20);
                // Choice rows are stacked from the bubble's bottom edge upward, so they stay under
                // the text whatever the title does.
                float y = bubbleR.Bottom - Pad - rows.Count * 36 + 4;
                var all = new RectangleF[widths.Count];
                foreach (var row in rows)
                {
                    // Starting x is the right edge minus the row's total width and gaps, which
                    // right-aligns every row.
                    float x = bubbleR.Right - Pad - row.Sum(i => widths[i]) - 8 * (row.Count - 1);
                    foreach (int i in row)
                    {
                        all[i] = new RectangleF(x, y, widths[i], 30);
                        x += widths[i] + 8;
                    }
                    y += 36;
                }
                // Indexed by choice position, so choiceR[i] matches choices[i] for drawing and
                // clicks.
                choiceR.AddRange(all);
            }
        }

        // --- motion ---

        private void Step()
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each step is clamped to 4–100 ms, so a stalled timer or the first tick (last starts
            // at 0) cannot make animations jump.
            double dt = Math.Max(0.004, Math.Min(0.1, now - last));
            last = now;
            t += dt;
            // t still advances while hidden; the timer stops here and Appear restarts it.
            if (!Visible) { tick.Stop(); return; }

            if (leaveAt >= 0 && t - leaveAt > 0.7) { leaveAt = -1; Hide(); tick.Stop(); return; }
            // Hovering a choice or the close button holds the bubble open past its deadline;
            // hideAt of -1 never expires.
            if (hideAt > 0 && t > hideAt && hoverChoice < 0 && !hoverClose) Quiet();
            if (moodUntil > 0 && t > moodUntil) { mood = 0; moodUntil = -1; }

            bool wiggle = (t - talkAt) < 1.4;
            // Spin speed targets: 14 while leaving, 9 for 1.4 s after a click or new message, 0.6
            // asleep, 2.2 otherwise.
            double target = leaveAt >= 0 ? 14.0 : wiggle ? 9.0 : Asleep ? 0.6 : 2.2;
            // Eases toward the target by dt × 2 per step, about 6.6% at 33 ms, so speed changes
            // take roughly a second.
            speed += (target - speed) * Math.Min(1, dt * 2);
            angle += speed * dt;

            RectangleF cr = CueRect;
            // Screen position of the cue's centre, used as the origin for where the eyes look.
            Point spinner = PointToScreen(new Point((int)(cr.X + 70 * S), (int)(cr.Y + 76 * S)));
            Point m = Cursor.Position;
            double dx = m.X - spinner.X, dy = m.Y - spinner.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Gaze grows with cursor distance and caps at 2.6 × 2.2: a cursor 30 px to the right
            // gives 0.5, 300 px gives 2.6.
            float lx = len < 1 ? 0 : (float)(dx / len * Math.Min(2.6, len / 60));
            float ly = len < 1 ? 0 : (float)(dy / len * Math.Min(2.2, len / 60));
            // Quarter-step smoothing keeps the eyes from snapping to fast cursor moves.
            lookX += (lx - lookX) * 0.25f;
            lookY += (ly - lookY) * 0.25f;

            Render();
        }

        /// <summary>
        /// Sleep begins after 75 s without a stir; Appear, Say, Mood and mouse moves or clicks all
        /// reset lastStir.
        /// </summary>
        private bool Asleep { get { return !Talking && t - lastStir > 75; } }

        // --- rendering ---

        private void Render()
        {
            // Place and Say call Render before the window exists; with no handle there is nothing
            // to push to.
            if (!IsHandleCreated) return;
            // The whole window is redrawn each frame into a premultiplied bitmap, whose per-pixel
            // alpha is what makes the areas outside the cue and bubble see-through.
            using (Bitmap bmp = new Bitmap(BW, BH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    Draw.Smooth(g);
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    DrawCue(g);
                    if (Talking) DrawBubble(g);
                }
                PushLayered(this, bmp);
            }
        }

        public Rectangle CueOnScreen
        {
            // Height is a fixed 118 px, close to the cue's scaled 117.
            get { RectangleF cr = CueRect; return new Rectangle(Left + (int)cr.X, Top + (int)cr.Y, (int)cr.Width, 118); }
        }

        /// <summary>
        /// Unlike GoAway this hides at once with no drop animation, and clears leaveAt so a pending
        /// leave cannot hide it again later.
        /// </summary>
        public void HideNow() { Quiet(); leaveAt = -1; Hide(); tick.Stop(); }
        public event Action Poked;

        private void DrawCue(Graphics g)
        {
            double age = t - appearAt;
            double gone = leaveAt >= 0 ? t - leaveAt : 0;
            // Arrival offset: 60 px below at age 0, 30 − 10 = 20 px at 0.25 s, and 0 from 0.5 s
            // on, with a sine term easing the approach.
            double show = Math.Min(1, age / 0.5);
            double arrive = (1 - show) * 60.0 - Math.Sin(Math.Min(1, age / 0.5) * Math.PI) * 10.0;
            // Shake starts at up to 5 px after a click or new message and fades to nothing over
            // 1.2 s.
            double shake = Math.Max(0, 1 - (t - talkAt) / 1.2) * Math.Abs(Math.Sin((t - talkAt) * 9)) * 5;
            double idle = Asleep ? Math.Sin(t * 0.8) * 1.2 : Math.Sin(t * 2.1) * 1.4;
            float y = CueY + (float)(arrive - shake + idle + gone * gone * 400);
            float x = CueX;
            // Leaving forces expression 1 regardless of any mood.
            int emo = leaveAt >= 0 ? 1 : mood;
            // Eyes close 0.15 s out of every 3.7 s, and stay closed while asleep.
            bool blink = Asleep || (t % 3.7) > 3.55;
            if (hoverCue && leaveAt < 0)
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
                    g.FillEllipse(sh, x + 6, CueY + 140 * S - 6, 128 * S, 18);
            System.Drawing.Drawing2D.GraphicsState clip = g.Save();
            // Clipping at 378 px hides the cue as it drops out of the window while leaving.
            g.SetClip(new RectangleF(0, 0, BW, 378));
            // Motion blur scales with speed up to full at 9, the wiggle target; gaze is zeroed
            // while asleep.
            Draw.CueFan(g, x, y, S, angle, emo, blink, true, (float)Math.Min(1, speed / 9.0), Asleep ? 0 : lookX, Asleep ? 0 : lookY);
            g.Restore(clip);
            if (Asleep)
                for (int i = 0; i < 3; i++)
                {
                    // Each z's phase cycles every 1 / 0.35 ≈ 2.9 s, the three offset by a third,
                    // so one is always rising.
                    double ph = (t * 0.35 + i / 3.0) % 1.0;
                    float zx = x + 140 * S * (mirrored ? 0.15f : 0.85f) + (float)(ph * 18) * (mirrored ? -1 : 1);
                    float zy = CueY + 10 - (float)(ph * 34);
                    // As phase runs from 0 to 1 the z grows from 8 to 14 points and fades in then
                    // out, brightest halfway.
                    using (Font zf = new Font("Segoe UI Semibold", 8f + (float)ph * 6))
                    using (SolidBrush zb = new SolidBrush(Color.FromArgb((int)(220 * Math.Sin(ph * Math.PI)), Theme.Sky)))
                        g.DrawString("z", zf, zb, zx, zy);
                }
        }

        private void DrawBubble(Graphics g)
        {
            // Bubble opens over 0.22 s with a cubic ease-out, sliding up 10 px as it fades in.
            double open = Math.Min(1, (t - sayAt) / 0.22);
            double ease = 1 - Math.Pow(1 - open, 3);
            RectangleF r = bubbleR;
            float grow = (float)((1 - ease) * 10);
            r.Offset(0, grow);
            int a = (int)(255 * ease);
            // The tail runs from the bubble's lower edge down to the cue, on the side nearer it.
            float cx = CueX + 70 * S + (mirrored ? -16 : 16);
            // Base centre is kept at least 40 px inside the bubble's rounded corners.
            float nx = mirrored ? Math.Min(r.Right - 40, cx + 6) : Math.Max(r.X + 40, cx - 6);
            using (GraphicsPath path = Draw.Round(r, 16))
            using (GraphicsPath tail = new GraphicsPath())
            {
                tail.AddPolygon(new[] { new PointF(nx - 12, r.Bottom - 1), new PointF(nx + 12, r.Bottom - 1),
                                        new PointF(cx, CueY + 6 + grow) });
                for (int i = 3; i >= 1; i--)
                    using (GraphicsPath sp = Draw.Round(new RectangleF(r.X - i, r.Y + 2 + i, r.Width + 2 * i, r.Height), 16 + i))
                    using (SolidBrush sh = new SolidBrush(Color.FromArgb(a * 22 / 255 / i, 0, 0, 0)))
                        g.FillPath(sh, sp);
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(a, Theme.Surface2))) { g.FillPath(sb, path); g.FillPath(sb, tail); }
                using (Pen pen = new Pen(Color.FromArgb(a, Theme.Line2), 1.2f)) g.DrawPath(pen, path);
                // Painting over the outline where the tail's base lies merges tail and bubble into
                // one shape.
                using (SolidBrush cover = new SolidBrush(Color.FromArgb(a, Theme.Surface2))) g.FillRectangle(cover, nx - 11, r.Bottom - 2, 22, 3);
                // the seams where the tail meets the bubble are traced as well
                using (Pen edge = new Pen(Color.FromArgb(a, Theme.Line2), 1.2f))
                { g.DrawLine(edge, nx - 12, r.Bottom - 0.5f, cx, CueY + 6 + grow); g.DrawLine(edge, nx + 12, r.Bottom - 0.5f, cx, CueY + 6 + grow); }
                GraphicsState s2 = g.Save();
                // Clipping to the rounded path bends the 3 px accent bar to the corners.
                g.SetClip(path, CombineMode.Intersect);
                using (SolidBrush bar = new SolidBrush(Color.FromArgb(a, Theme.Accent))) g.FillRectangle(bar, r.X, r.Y, r.Width, 3);
                g.Restore(s2);
            }

            float x = r.X + 16, y = r.Y + 16;
            if (title.Length > 0)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(a, Theme.Text)))
                    g.DrawString(title, Theme.Bold, b, new RectangleF(x, y - 2, r.Width - 56, 22), StringFormat.GenericTypographic);
                y += 22;
            }

            // Typing runs at 75 characters per second; each line spends its length plus one,
            // counting the dropped space or break.
            int shown = (int)((t - sayAt) * 75);
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(a, Draw.Mix(Theme.Text, Theme.Muted, 0.25))))
                foreach (string line in lines)
                {
                    // Lines not yet reached are skipped: after 0.5 s, 37 characters are shown, all
                    // from the first line if it is at least that long.
                    if (shown <= 0) break;
                    string seg = shown >= line.Length ? line : line.Substring(0, shown);
                    g.DrawString(seg, Theme.Body, bb, x, y, StringFormat.GenericTypographic);
                    shown -= line.Length + 1;
                    y += 19;
                }

            RectangleF cl = closeR; cl.Offset(0, grow);
            if (hoverClose) using (SolidBrush hb = new SolidBrush(Color.FromArgb(a, Theme.Line))) g.FillEllipse(hb, cl);
            using (Pen px = new Pen(Color.FromArgb(a, hoverClose ? Theme.Text : Theme.Muted), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { g.DrawLine(px, cl.X + 6.5f, cl.Y + 6.5f, cl.Right - 6.5f, cl.Bottom - 6.5f); g.DrawLine(px, cl.Right - 6.5f, cl.Y + 6.5f, cl.X + 6.5f, cl.Bottom - 6.5f); }

            // Choices draw at a third of the opacity until typing ends, matching the hover test
            // that ignores them until then.
            bool done = (t - sayAt) * 75 >= body.Length;
            for (int i = 0; i < choices.Count && i < choiceR.Count; i++)
            {
                RectangleF br = choiceR[i]; br.Offset(0, grow);
                int al = done ? a : a / 3;
                bool h = i == hoverChoice;
                using (GraphicsPath bp = Draw.Round(br, 15))
                {
                    if (choices[i].Primary)
                    {
                        using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(br.X - 1, br.Y, br.Width + 2, br.Height),
                            Color.FromArgb(al, Draw.Mix(Theme.Accent, Color.White, h ? 0.12 : 0)),
                            Color.FromArgb(al, Draw.Mix(Theme.Accent2, Color.White, h ? 0.1 : 0)), 0f))
                            g.FillPath(lb, bp);
                    }
                    else
                        using (SolidBrush sb = new SolidBrush(Color.FromArgb(al, h ? Theme.Line : Theme.Surface)))
                        { g.FillPath(sb, bp); using (Pen p = new Pen(Color.FromArgb(al, h ? Theme.Line2 : Theme.Line), 1.2f)) g.DrawPath(p, bp); }
                }
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush cb = new SolidBrush(Color.FromArgb(al, choices[i].Primary ? Color.FromArgb(29, 21, 13) : Theme.Text)))
                    g.DrawString(choices[i].Label, Theme.Bold, cb, br, sf);
            }
        }

        // --- input ---

        public event Action Woke;

        /// <summary>
        /// Hovering may wake the helper and raise Woke; any move then resets lastStir anyway, so
        /// sleep always ends once the mouse moves over the window.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point p = e.Location;
            if (Asleep)
            {
                // hovering the cue wakes it
                if (CueRect.Contains(p)) { lastStir = t; if (Woke != null) Woke(); }
            }
            bool onCue = CueRect.Contains(p);
            bool onClose = Talking && closeR.Contains(p);
            int onChoice = -1;
            // Choices cannot be hovered while the text is still typing, so they cannot hold the
            // bubble open then either.
            if (Talking && (t - sayAt) * 75 >= body.Length)
                for (int i = 0; i < choiceR.Count; i++) if (choiceR[i].Contains(p)) onChoice = i;
            if (onCue != hoverCue || onClose != hoverClose || onChoice != hoverChoice)
            { hoverCue = onCue; hoverClose = onClose; hoverChoice = onChoice; }
            Cursor = (onCue || onClose || onChoice >= 0) ? Cursors.Hand : Cursors.Default;
            lastStir = t;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { hoverCue = hoverClose = false; hoverChoice = -1; base.OnMouseLeave(e); }

        /// <summary>
        /// Order matters: close button, then skipping the typing, then choices, then the cue, so
        /// one click does exactly one thing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            lastStir = t;
            Point p = e.Location;
            if (Talking && closeR.Contains(p)) { Quiet(); return; }
            if (Talking && (t - sayAt) * 75 < body.Length && bubbleR.Contains(p))
            {
                // a click on a bubble still typing shows its whole text at once
                sayAt = t - body.Length / 75.0 - 0.30;
                return;
            }
            for (int i = 0; i < choiceR.Count && i < choices.Count; i++)
                if (choiceR[i].Contains(p)) { Action a = choices[i].Act; Quiet(); if (a != null) a(); return; }
            if (CueRect.Contains(p))
            {
                talkAt = t;
                pokes.Add(t);
                // Only clicks from the last 2.5 s are kept; the fifth within that window raises
                // Poked instead of CueClicked and starts the count again.
                pokes.RemoveAll(x => t - x > 2.5);
                if (pokes.Count >= 5 && Poked != null) { pokes.Clear(); Poked(); return; }
                if (CueClicked != null) CueClicked();
            }
            base.OnMouseDown(e);
        }

        private readonly List<double> pokes = new List<double>();

        /// <summary>
        /// Copies the bitmap to the layered window in one call and sets the window's screen
        /// position to the form's at the same time.
        /// </summary>
        public static void PushLayered(Form f, Bitmap bmp)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                // GetHbitmap gives a new GDI bitmap that this method owns and must delete.
                hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(memDc, hBmp);
                SZ size = new SZ { W = bmp.Width, H = bmp.Height };
                PT src = new PT(), top = new PT { X = f.Left, Y = f.Top };
                // Constant alpha 255 leaves the bitmap's own per-pixel alpha unscaled.
                BLEND blend = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                UpdateLayeredWindow(f.Handle, screenDc, ref top, ref size, memDc, ref src, 0, ref blend, 2);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screenDc);
                // The previous object is selected back in before the bitmap is deleted, since a
                // bitmap still selected into a DC is not deleted.
                if (hBmp != IntPtr.Zero) { SelectObject(memDc, old); DeleteObject(hBmp); }
                DeleteDC(memDc);
            }
        }
    }
}
