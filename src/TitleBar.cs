/*
 * Builds the app's custom window chrome and two borderless modal prompts. TitleBar replaces the
 * native caption: it paints the logo, the name and the minimize and close glyphs, and hit-tests
 * those glyphs with rectangles computed from its current width. It hands any other left press to
 * Windows as a caption drag of the owning form. DarkMode wraps uxtheme and DWM calls that theme
 * scrollbars and the window frame, and both dialogs call its Window method once their handle
 * exists. AskDialog and ListDialog share the same card layout, rounded region and Escape handling,
 * and each returns its result through a static method that shows the dialog modally and then
 * disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
// ================================== app chrome ===================================

internal class TitleBar : Panel
{
    /// <summary>
    /// The form that dragging, minimize and close act on; it is set once in the constructor.
    /// </summary>
    private readonly Form form;
    /// <summary>
    /// The logo cache is shared by every title bar, and logoTried makes the decode run at most
    /// once, so a missing or broken logo is not retried on each paint.
    /// </summary>
    private static Image logo; private static bool logoTried;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    public event Action MascotClick;

    public readonly StepBar Steps = new StepBar();
    public readonly JobsPill Jobs = new JobsPill();

    public TitleBar(Form f)
    {
        form = f;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Top; Height = 72; BackColor = Theme.Bg;
        Mascot badge = new Mascot(0.38f) { Location = new Point(20, 8), Cursor = Cursors.Hand };
        Controls.Add(badge);
        Controls.Add(Steps);
        Controls.Add(Jobs);

        // a click on the mascot raises MascotClick, a drag moves the window
        Point downAt = Point.Empty; bool pressed = false;
        // Only the left button arms a press, and its start point is kept so that later movement
        // can be measured from it.
        badge.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { pressed = true; downAt = e.Location; } };
        // A move of more than 4 pixels on either axis turns the press into a window drag and
        // disarms it, so the later mouse-up does not also count as a click.
        badge.MouseMove += (s, e) => { if (pressed && (Math.Abs(e.X - downAt.X) > 4 || Math.Abs(e.Y - downAt.Y) > 4)) { pressed = false; DragWindow(e); } };
        // A release while the press is still armed means the pointer stayed within 4 pixels, so it
        // counts as a click.
        badge.MouseUp += (s, e) => { if (pressed && e.Button == MouseButtons.Left) { pressed = false; if (MascotClick != null) MascotClick(); } };
        Resize += (s, e) => Place();
        Jobs.SizeChanged += (s, e) => Place();
    }

    private void Place()
    {
        // Jobs is right-aligned with 100 pixels kept free at the right edge for the window
        // buttons; for a 1200-wide bar and a 120-wide pill it lands at x = 980.
        Jobs.Location = new Point(Width - 100 - Jobs.Width, 15);
        // Steps ends 270 pixels from the right edge whatever the pill's width, so a 200-wide step
        // bar in a 1200-wide title bar starts at 1200 - 270 - 200 = 730.
        Steps.Location = new Point(Width - 100 - 156 - 14 - Steps.Width, 16);
    }

    // the studio logo, read from the CSS variable in the first role's prompt
    private static Image Logo()
    {
        // Returns the cached result, which stays null if an earlier attempt found or decoded
        // nothing.
        if (logoTried) return logo;
        logoTried = true;
        try
        {
            // A null prompt becomes an empty string, so the match simply fails and the logo stays
            // null.
            string css = Prompts.Get(Role.All[0]) ?? "";
            Match m = Regex.Match(css, @"--sw-logo:url\(""data:image/png;base64,([A-Za-z0-9+/=]+)""\)");
            // The decoded image is copied into a new Bitmap because a GDI+ image read from a
            // stream needs that stream to stay open; the copy lets both the stream and the source
            // image be disposed here.
            if (m.Success)
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(m.Groups[1].Value)))
                using (Image src = Image.FromStream(ms))
                    logo = new Bitmap(src);
        }
        catch { }
        return logo;
    }

    /// <summary>
    /// The button rectangles are recomputed from Width on every call, so they follow resizes; in a
    /// 1200-wide bar minimize spans x 1108 to 1144 and close spans 1150 to 1186, leaving 14 pixels
    /// at the right edge.
    /// </summary>
    private Rectangle MinR { get { return new Rectangle(Width - 36 - 56, 16, 36, 30); } }
    private Rectangle CloseR { get { return new Rectangle(Width - 36 - 28 + 14, 16, 36, 30); } }

    private void DragWindow(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        // Releasing capture and then sending a non-client left-button-down on the caption
        // (hit-test value 2) makes Windows run its own move loop for the form, as if the native
        // title bar had been pressed.
        SendMessage(form.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Presses on the buttons skip the drag, so the panel still receives the mouse-up that
        // OnMouseUp turns into minimize or close.
        if (MinR.Contains(e.Location) || CloseR.Contains(e.Location)) { base.OnMouseDown(e); return; }
        DragWindow(e);
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Tracks which button is hovered: -1 for none, 0 for minimize, 1 for close. OnPaint draws the
    /// highlight from this value.
    /// </summary>
    private int hot = -1;
    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = MinR.Contains(e.Location) ? 0 : CloseR.Contains(e.Location) ? 1 : -1;
        // The cursor and the repaint change only when the hovered button changes, not on every
        // mouse move.
        if (h != hot) { hot = h; Cursor = h < 0 ? Cursors.Default : Cursors.Hand; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            if (MinR.Contains(e.Location)) form.WindowState = FormWindowState.Minimized;
            else if (CloseR.Contains(e.Location)) form.Close();
        }
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; Draw.Smooth(g);
        g.Clear(Theme.Bg);
        // The accent wash covers the left three fifths of the bar, fading from alpha 26 to fully
        // transparent. Its brush rectangle is one pixel wider on each side than the filled area,
        // so the filled pixels stay inside a single run of the gradient.
        int fadeW = Width * 3 / 5;
        using (LinearGradientBrush wash = new LinearGradientBrush(new Rectangle(-1, 0, fadeW + 2, Height),
            Color.FromArgb(26, Theme.Accent), Color.FromArgb(0, Theme.Accent), 0f))
            g.FillRectangle(wash, 0, 0, fadeW, Height);
        using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);

        Image logo = Logo(); float x = 78f;
        // The logo is scaled to 22 pixels high with its aspect ratio kept, so a 200×50 image is
        // drawn 88 wide and x advances to 166; the rule then sits at 180 and the name starts at
        // 194. Without a logo, the text wordmark is measured and drawn instead.
        if (logo != null) { float h = 22f; float lw = logo.Width * h / logo.Height;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(logo, new RectangleF(x, 14f, lw, h)); x += lw; }
        else { Size lw = TextRenderer.MeasureText("CYREVAN", Theme.H2);
            Draw.Text(g, "CYREVAN", Theme.H2, Theme.Text, new RectangleF(x, 8f, lw.Width + 4, 34f)); x += lw.Width; }
        // thin rule then the AI Search name, just right of the logo
        using (Pen sep = new Pen(Theme.Line2, 1.4f)) g.DrawLine(sep, x + 14, 13f, x + 14, 37f);
        Draw.Text(g, "AI Search", Theme.H2, Theme.Accent, new RectangleF(x + 28, 8f, 160f, 34f));
        Draw.Text(g, "HVAC plan and spec review  ·  v1.37.0", Theme.Small, Theme.Muted, new RectangleF(79f, 42f, 360f, 22f));

        // window controls
        Rectangle mn = MinR, cl = CloseR;
        // The hovered button gets a rounded backdrop, neutral for minimize and red for close, and
        // its glyph below is drawn in a brighter colour.
        if (hot == 0) using (GraphicsPath rp = Draw.Round(mn, 9)) using (SolidBrush b = new SolidBrush(Theme.Surface2)) g.FillPath(b, rp);
        if (hot == 1) using (GraphicsPath rp = Draw.Round(cl, 9)) using (SolidBrush b = new SolidBrush(Color.FromArgb(229, 72, 77))) g.FillPath(b, rp);
        using (Pen p = new Pen(hot == 0 ? Theme.Text : Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(p, mn.X + 12, mn.Y + 15, mn.Right - 12, mn.Y + 15);
        // The close glyph is two diagonals inset 13 pixels sideways and 10 vertically, which makes
        // a 10 by 10 cross centred in the 36 by 30 box.
        using (Pen p = new Pen(hot == 1 ? Color.White : Theme.Muted, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        { g.DrawLine(p, cl.X + 13, cl.Y + 10, cl.Right - 13, cl.Bottom - 10); g.DrawLine(p, cl.Right - 13, cl.Y + 10, cl.X + 13, cl.Bottom - 10); }
    }
}

internal static class DarkMode
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(IntPtr h, string app, string idList);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

    // Native dark scrollbars — ComboBox needs the dropdown-list theme, plain controls the Explorer one.
    public static void Scrollbars(Control c, bool combo = false)
    {
        // Exceptions from the native call are swallowed, which leaves the default scrollbars in
        // place.
        EventHandler apply = (s, e) => { try { SetWindowTheme(c.Handle, combo ? "DarkMode_CFD" : "DarkMode_Explorer", null); } catch { } };
        // SetWindowTheme needs a live handle, so without one the call waits for HandleCreated.
        // Only that deferred path stays subscribed, so only it reapplies the theme if the handle
        // is created again.
        if (c.IsHandleCreated) apply(c, EventArgs.Empty); else c.HandleCreated += apply;
    }

    public static void Window(Form f)
    {
        // Return codes are ignored, so an attribute the system does not support simply has no
        // effect; the catch covers only a call that throws.
        try
        {
            int v = 2; DwmSetWindowAttribute(f.Handle, 33, ref v, 4);            // rounded corners (Win11)
            int dark = 1; DwmSetWindowAttribute(f.Handle, 20, ref dark, 4);       // immersive dark title bar
            // DWM expects a COLORREF, which holds red in the low byte and blue in the third, so
            // the theme's line colour is packed in B, G, R order.
            int border = Theme.Line.B << 16 | Theme.Line.G << 8 | Theme.Line.R;
            DwmSetWindowAttribute(f.Handle, 34, ref border, 4);                   // DWMWA_BORDER_COLOR (Win11)
        }
        catch { }
    }
}

internal class AskDialog : Form
{
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    /// <summary>
    /// Returns true only when the primary button was pressed; the secondary button, Escape or any
    /// other close gives false. The using disposes the dialog, which a modal ShowDialog leaves
    /// undisposed.
    /// </summary>
    public static bool Ask(IWin32Window owner, string title, string text, string yes, string no)
    {
        using (AskDialog d = new AskDialog(title, text, yes, no)) return d.ShowDialog(owner) == DialogResult.Yes;
    }
    private AskDialog(string title, string text, string yes, string no)
    {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; BackColor = Theme.Bg; Size = new Size(500, 250); Font = Theme.Body;
        Card card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface, Border = Theme.Accent, Radius = 20 };
        Controls.Add(card);
        card.Controls.Add(new Mascot(0.50f) { Location = new Point(22, 26) });
        card.Controls.Add(new Label { UseMnemonic = false, Text = title, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Surface, Location = new Point(110, 24), Size = new Size(370, 32) });
        card.Controls.Add(new Label { UseMnemonic = false, Text = text, Font = Theme.Body, ForeColor = Theme.Muted, BackColor = Theme.Surface, Location = new Point(112, 64), Size = new Size(366, 100) });
        PillButton b1 = new PillButton(yes, BtnKind.Primary) { Location = new Point(300, 186), Size = new Size(180, 44) };
        PillButton b2 = new PillButton(no, BtnKind.Secondary) { Location = new Point(144, 186), Size = new Size(150, 44) };
        b1.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };
        b2.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };
        card.Controls.Add(b1); card.Controls.Add(b2);
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.No; Close(); } };
        // DWM attributes need a window handle, so they are applied when the handle is created
        // rather than directly in the constructor.
        HandleCreated += (s, e) => DarkMode.Window(this);
        // The rounded region is built from the fixed size set above, so the dialog must not be
        // resized later. The extra pixel makes the right and bottom edges fall inside the region.
        // Region keeps its own copy, so the handle is deleted here.
        IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 40, 40);
        Region = Region.FromHrgn(rgn);
        DeleteObject(rgn);
    }
}

/// <summary>Dark picker dialog that lists jobs in a scrollable row list and returns the chosen index.</summary>
internal class ListDialog : Form
{
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    /// <summary>
    /// Returns the selected row index on confirm, or -1 when the dialog is cancelled or dismissed.
    /// </summary>
    public static int Pick(IWin32Window owner, string title, string text, IList<string> items, string yes)
    {
        using (ListDialog d = new ListDialog(title, text, items, yes))
            return d.ShowDialog(owner) == DialogResult.Yes ? d.list.SelectedIndex : -1;
    }
    /// <summary>
    /// The list is kept in a field so that Pick can read the selection after the dialog closes.
    /// </summary>
    private readonly RowList list;
    private ListDialog(string title, string text, IList<string> items, string yes)
    {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; BackColor = Theme.Bg; Size = new Size(640, 430); Font = Theme.Body;
        Card card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface, Border = Theme.Accent, Radius = 20 };
        Controls.Add(card);
        card.Controls.Add(new Mascot(0.42f) { Location = new Point(22, 20) });
        card.Controls.Add(new Label { UseMnemonic = false, Text = title, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Surface, Location = new Point(96, 20), Size = new Size(520, 32) });
        card.Controls.Add(new Label { UseMnemonic = false, Text = text, Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Surface, Location = new Point(98, 54), Size = new Size(516, 40) });
        list = new RowList { Selectable = true, RowH = 54, Location = new Point(24, 100), Size = new Size(592, 250) };
        list.SetRows(items.Select(it =>
        {
            // Each item splits at the first "   ·   " separator, which is seven characters long,
            // hence i + 7. For example, "Tower   ·   2 files" gives the title "Tower" and the
            // subtitle "2 files", while a separator at index 0, or none at all, leaves the whole
            // item as the title.
            int i = it.IndexOf("   ·   ", StringComparison.Ordinal);
            return new RowList.Row { Title = i > 0 ? it.Substring(0, i) : it, Sub = i > 0 ? it.Substring(i + 7) : "", Badge = "JOB" };
        }));
        // The first row is preselected, so confirming straight away returns 0; an empty list
        // leaves no selection.
        if (list.Rows.Count > 0) list.SelectedIndex = 0;
        card.Controls.Add(list);
        PillButton b1 = new PillButton(yes, BtnKind.Primary) { Location = new Point(436, 364), Size = new Size(180, 44) };
        PillButton b2 = new PillButton("Cancel", BtnKind.Secondary) { Location = new Point(280, 364), Size = new Size(150, 44) };
        // Confirm and row activation both close the dialog only while a row is selected, so a Yes
        // result always comes with a selected row.
        b1.Click += (s, e) => { if (list.SelectedIndex >= 0) { DialogResult = DialogResult.Yes; Close(); } };
        b2.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };
        list.Activated += r => { if (list.SelectedIndex >= 0) { DialogResult = DialogResult.Yes; Close(); } };
        card.Controls.Add(b1); card.Controls.Add(b2);
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.No; Close(); } };
        HandleCreated += (s, e) => DarkMode.Window(this);
        // Region keeps its own copy, so the handle is deleted here.
        IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 40, 40);
        Region = Region.FromHrgn(rgn);
        DeleteObject(rgn);
    }
}
}
