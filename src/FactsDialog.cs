/*
 * Lets a user find a FACTS code and copy either the code or its note to the clipboard, across the
 * whole catalogue or within one saved job's list loaded from a team workbook. Typing restarts a
 * short timer whose tick runs Fill, and Fill hands off to FillJob when a job is active. Either one
 * rebuilds the row list and selects a row, and ShowItem then redraws the rich-text detail panel
 * for that row. The view picker holds "All" at index 0, one item per saved job, and a last item
 * that opens a file dialog. ShowJob rebuilds those items, and ShowView sets the job field that
 * Fill, CurrentCode and CurrentLine branch on. Only one window is kept in the static field; its
 * bounds and unticked categories are saved on closing and restored when it is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    // The FACTS note picker. You type what you are pricing, pick the code,
    // and it gives you the exact note to paste into FACTS and the box to
    // check first.
    internal class FactsDialog : Form
    {
        /// <summary>
        /// The one live window. Open reuses it while it is not disposed, and FormClosed clears it
        /// only if it still points at the window being closed.
        /// </summary>
        private static FactsDialog open;
        /// <summary>
        /// Text of the picker's last item. The picker handler compares the selected item with this
        /// string to decide between showing a file dialog and switching views.
        /// </summary>
        private const string OpenItem = "Open a team workbook...";

        // Standalone, or opened from inside a job. When opened from a job,
        // the dialog works on that job's own list of FACTS codes, not on the
        // whole catalogue.
        private readonly bool alone;
        /// <summary>
        /// The saved job on show, or null for the all-codes view. Only ShowView sets it, and Fill,
        /// Copy, Second and the detail panel all branch on it.
        /// </summary>
        private FactsJobs.Saved job;
        /// <summary>
        /// The job lines left after FillJob's filter, in the same order as the list rows, so
        /// list.SelectedIndex indexes straight into it.
        /// </summary>
        private List<FactsJobs.Line> lines = new List<FactsJobs.Line>();
        /// <summary>
        /// Picker index to go back to when the open-file dialog is cancelled or a workbook fails to
        /// load.
        /// </summary>
        private int lastView;

        /// <summary>
        /// Standalone entry point: builds the window, opens the first existing .xlsx path among the
        /// arguments once the window is shown, and runs the message loop until it closes.
        /// </summary>
        public static void RunAlone(string[] args)
        {
            var f = new FactsDialog(true);
            open = f;
            // LoadLook in the constructor may already have set Manual with the saved bounds; the
            // window is centred only when it did not.
            if (f.StartPosition != FormStartPosition.Manual)
                f.StartPosition = FormStartPosition.CenterScreen;
            // Shown fires inside Application.Run, so by then ShowJob(null) below has already
            // filled the picker that OpenWorkbook selects from.
            f.Shown += delegate
            {
                // Only the first argument that ends in .xlsx and names an existing file is used; a
                // null array means no workbook.
                string a = args == null
                    ? null
                    : args.FirstOrDefault(x => x.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) && File.Exists(x));
                if (a != null) f.OpenWorkbook(a);
            };
            f.ShowJob(null);
            Application.Run(f);
        }

        /// <summary>
        /// Entry point from inside a job. An open window is restored, brought forward, switched to
        /// the named job and given search focus. Otherwise a new non-standalone window is made and
        /// centred on the owner.
        /// </summary>
        public static void Open(Form owner, string job)
        {
            if (open != null && !open.IsDisposed)
            {
                if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
                open.Activate();
                open.ShowJob(job);
                open.search.Box.Focus();
                return;
            }
            open = new FactsDialog(false);
            if (owner != null && open.StartPosition != FormStartPosition.Manual)
            {
                open.StartPosition = FormStartPosition.Manual;
                // Centred on the owner and clamped so left and top never go negative. For example,
                // an owner at Left 100 and Width 800 with this window 1160 wide gives 100 + (800 -
                // 1160) / 2 = -80, which becomes 0.
                open.Location = new Point(
                    Math.Max(0, owner.Left + (owner.Width - open.Width) / 2),
                    Math.Max(0, owner.Top + (owner.Height - open.Height) / 2));
            }
            open.Show(owner);
            // If no saved job has this name, ShowJob leaves the picker on All codes.
            open.ShowJob(job);
        }

        /// <summary>
        /// One entry per category that has at least one code, in Facts.Groups order, keyed by group
        /// name. Picked, SaveLook and LoadLook all read this list.
        /// </summary>
        private readonly List<KeyValuePair<string, MiniCheck>> checks = new List<KeyValuePair<string, MiniCheck>>();
        /// <summary>
        /// Debounce for searching: every keystroke restarts it, so Fill runs 150 ms after the last
        /// keystroke.
        /// </summary>
        private readonly Timer wait = new Timer { Interval = 150 };
        /// <summary>
        /// A longer debounce used only for usage logging; loggedQ holds the last query logged so
        /// the same query is not logged twice in a row.
        /// </summary>
        private readonly Timer logWait = new Timer { Interval = 1500 };
        private string loggedQ = "";
        /// <summary>
        /// Turns the count line back to muted 3.5 s after a success message has turned it green.
        /// </summary>
        private readonly Timer calm = new Timer { Interval = 3500 };
        /// <summary>
        /// Puts the Copy code label back 1.3 s after Copy has changed it to "Copied!".
        /// </summary>
        private readonly Timer unsay = new Timer { Interval = 1300 };

        /// <summary>
        /// Code count per category, shown beside each checkbox while the search box is empty.
        /// </summary>
        private readonly Dictionary<string, int> groupTotal = new Dictionary<string, int>();

        private List<FactsJobs.Saved> jobs = new List<FactsJobs.Saved>();
        /// <summary>
        /// Codes in the list in the all-codes view, in row order, so the selected index picks from
        /// it.
        /// </summary>
        private List<Facts.Code> shown = new List<Facts.Code>();

        private readonly ToolTip tips = new ToolTip { InitialDelay = 500, ShowAlways = true };

        /// <summary>
        /// Builds the controls, adds a checkbox for each non-empty group, wires the events, then
        /// restores the saved look and lays everything out. LoadLook has to come after the
        /// checkboxes exist, because it sets their Checked state.
        /// </summary>
        private FactsDialog(bool alone)
        {
            this.alone = alone;
            Text = alone ? "FACTS Codes" : "Price it in FACTS";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowInTaskbar = true;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            DoubleBuffered = true;
            Size = alone ? new Size(1280, 820) : new Size(1160, 760);
            MinimumSize = new Size(940, 620);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            mascot = new Mascot(0.4f);
            title = new Label { UseMnemonic = false, Text = "Price it in FACTS", Font = Theme.H1, ForeColor = Theme.Text, BackColor = Theme.Bg, AutoSize = true };
            sub = new Label { UseMnemonic = false, Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Bg, AutoSize = false,
                Text = "Type what you are pricing, click a code to see its note, then Copy code. Have a job's list? Pick it at the top right." };
            view = new Picker { Size = new Size(340, 44) };
            search = new InputBox("What are you pricing?   For example: inline exhaust fan, VAV hot water, louver Miami-Dade, SQ");
            count = new Label { UseMnemonic = false, Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Bg, AutoSize = false, AutoEllipsis = true };

            side = new Card { Fill = Theme.Surface, Radius = 16 };
            catHead = Head("CATEGORIES");
            allLink = Link("All"); noneLink = Link("None");
            cats = new Panel { BackColor = Theme.Surface, AutoScroll = true };
            DarkMode.Scrollbars(cats, false);

            // Codes are counted per group once. A group in Facts.Groups with no codes gets no
            // checkbox and no groupTotal entry.
            var sizes = Facts.All.GroupBy(c => c.Group).ToDictionary(g => g.Key, g => g.Count());
            int y = 0;
            foreach (var g in Facts.Groups)
            {
                int n; sizes.TryGetValue(g, out n);
                if (n == 0) continue;
                groupTotal[g] = n;
                // The label starts with the full count; Fill later rewrites it with hit counts.
                // Boxes are stacked 28 px apart.
                var cb = new MiniCheck(g + "  (" + n + ")") { Location = new Point(2, y), Size = new Size(212, 26), Checked = true, BackColor = Theme.Surface };
                // settingChecks blocks a refill for each box while SetAll or LoadLook change many
                // boxes at once.
                cb.CheckedChanged += delegate { if (!settingChecks) Fill(); };
                cats.Controls.Add(cb);
                checks.Add(new KeyValuePair<string, MiniCheck>(g, cb));
                y += 28;
            }
            allLink.Click += delegate { SetAll(true); };
            noneLink.Click += delegate { SetAll(false); };
            side.Controls.Add(catHead); side.Controls.Add(allLink); side.Controls.Add(noneLink); side.Controls.Add(cats);

            list = new RowList { Selectable = true, RowH = 58, BackColor = Theme.Bg };
            detailCard = new Card { Fill = Theme.Surface, Radius = 16 };
            detail = new RichTextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Surface,
                ForeColor = Theme.Text, Font = Theme.Body, ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false, TabStop = false, WordWrap = true
            };
            DarkMode.Scrollbars(detail, false);
            detailCard.Controls.Add(detail);

            copyCode = new PillButton("Copy code", BtnKind.Primary) { Size = new Size(180, 44) };
            second = new PillButton("Copy note", BtnKind.Secondary) { Size = new Size(170, 44) };
            close = new PillButton("Close", BtnKind.Secondary) { Size = new Size(110, 44) };
            full = new PillButton("Full screen", BtnKind.Ghost) { Size = new Size(140, 44) };
            credit = new Label { UseMnemonic = false, Text = "AI Search tool created by Alex Morgan, made for Example Contracting.   ·   " + Version.Label, Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Bg, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
            // Name the seat, or change it, from the app itself; hovering says how.
            if (alone)
            {
                // Rebuilds the credit line, adding the known user's name. It runs again only when
                // WhoDialog.Change reports a change.
                Action whoText = () => credit.Text = "AI Search tool created by Alex Morgan, made for Example Contracting.   ·   " + Version.Label + (Who.Known ? "   ·   " + Who.Name + "  (not you?)" : "");
                whoText();
                credit.Cursor = Cursors.Hand;
                credit.Click += delegate { if (WhoDialog.Change(this)) whoText(); };
                tips.SetToolTip(credit, "Not you? Click to change the name or team.");
            }

            Controls.AddRange(new Control[] { mascot, title, sub, view, search, count, side, list, detailCard, copyCode, second, close, full, credit });

            copyCode.Click += delegate { Copy(); };
            second.Click += delegate { Second(); };
            close.Click += delegate { Close(); };
            full.Click += delegate { ToggleFull(); };
            calm.Tick += delegate { calm.Stop(); count.ForeColor = Theme.Muted; };
            unsay.Tick += delegate { unsay.Stop(); copyCode.Text = "Copy code"; copyCode.Invalidate(); };

            tips.SetToolTip(copyCode, "Copies the code. Or double-click a code, or press Enter.");
            tips.SetToolTip(second, "Copies the note: the heading and one line per bullet.");
            tips.SetToolTip(full, "Full screen (F11). Esc to leave.");
            tips.SetToolTip(allLink, "Tick every category");
            tips.SetToolTip(noneLink, "Untick every category");
            tips.SetToolTip(view, "All codes, a job's list, or open a team workbook");

            // Codes in the note are clickable. Click one and that code's own note
            // comes up: that is how an estimator looks up a similar code.
            detail.MouseUp += delegate(object sm, MouseEventArgs em)
            {
                // A click that ends a text selection is ignored, so selecting part of the note to
                // copy it does not jump to another code.
                if (em.Button != MouseButtons.Left || detail.SelectionLength > 0) return;
                int i = detail.GetCharIndexFromPosition(em.Location);
                string t = detail.Text;
                if (i < 0 || i >= t.Length) return;
                // From the clicked character, scan both ways to the nearest comma or newline and
                // look up the trimmed text in between as a code id. For example, in "X1, Y2\n" a
                // click on Y2 gives " Y2", trimmed to "Y2".
                int a = i; while (a > 0 && t[a - 1] != ',' && t[a - 1] != '\n') a--;
                int b = i; while (b < t.Length && t[b] != ',' && t[b] != '\n') b++;
                var c = Facts.Get(t.Substring(a, b - a).Trim());
                // Text that is not a known code, or the code already on show, does nothing.
                if (c == null || (CurrentCode != null && CurrentCode.Id == c.Id)) return;
                // The code may not be in the job's list, so the view goes to All first. Through
                // the picker event, that runs ShowView and clears the search. Setting the search
                // text only after that keeps it from being cleared again, and ticking every
                // category keeps the code from being filtered out.
                if (job != null) view.SelectedIndex = 0;
                SetAll(true);
                search.Box.Text = c.Id;
                // Setting the text restarted the debounce timer; stopping it avoids a second Fill
                // after this one.
                wait.Stop();
                Fill();
            };
            FormClosing += delegate { SaveLook(); };
            view.SelectedIndexChanged += delegate
            {
                // The open-workbook entry is the last item, so both the index and the text are
                // checked.
                if (view.Items.Count > 0 && view.SelectedIndex == view.Items.Count - 1 && view.Items[view.Items.Count - 1] == OpenItem)
                {
                    // The file dialog runs after this selection handler has returned.
                    BeginInvoke(new Action(() =>
                    {
                        using (var ofd = new OpenFileDialog())
                        {
                            ofd.Title = "Open a team workbook";
                            ofd.Filter = "Team workbook (*.xlsx)|*.xlsx";
                            ofd.CheckFileExists = true;
                            // A cancel puts the picker back on the previous view; that change
                            // fires this handler again, which runs ShowView for it.
                            if (ofd.ShowDialog(this) == DialogResult.OK) OpenWorkbook(ofd.FileName);
                            else view.SelectedIndex = lastView;
                        }
                    }));
                }
                else ShowView();
            };
            // Two TextChanged handlers drive two timers: a 150 ms refill and a 1.5 s log.
            search.Box.TextChanged += delegate { wait.Stop(); wait.Start(); };
            wait.Tick += delegate { wait.Stop(); Fill(); };
            // What people type when they are pricing is a useful answer to "which codes
            // are hardest to find fast": log the words, not every keystroke.
            search.Box.TextChanged += delegate { logWait.Stop(); logWait.Start(); };
            logWait.Tick += delegate
            {
                logWait.Stop();
                string q = search.Box.Text.Trim();
                // Only non-empty searches in the all-codes view are logged, and never the same
                // query twice in a row. The result count comes from shown as it stands when the
                // timer fires.
                if (q.Length == 0 || job != null || q == loggedQ) return;
                loggedQ = q;
                // The detail reads "1 result" or, for example, "3 results".
                Usage.Track("search", q, shown.Count + (shown.Count == 1 ? " result" : " results"));
            };
            list.SelectionChanged += delegate { ShowItem(); };
            // Activated is the list's double-click or Enter, per the tooltip, and it copies the
            // code.
            list.Activated += delegate { Copy(); };
            search.Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Down arrow moves focus from the search box into the list and selects the first
                // row if none is selected.
                if (e.KeyCode == Keys.Down && list.Rows.Count > 0)
                {
                    list.Focus();
                    if (list.SelectedIndex < 0) { list.SelectedIndex = 0; ShowItem(); }
                    e.Handled = true;
                }
                // Enter runs the search at once instead of waiting for the timer.
                if (e.KeyCode == Keys.Return) { wait.Stop(); Fill(); e.Handled = e.SuppressKeyPress = true; }
                // Escape clears the search only when it has text.
                if (e.KeyCode == Keys.Escape && search.Box.Text.Length > 0) { search.Box.Text = ""; e.Handled = e.SuppressKeyPress = true; }
            };
            // KeyPreview gives the form these shortcuts whichever child has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F11) { ToggleFull(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape && isFull) { ToggleFull(); e.Handled = true; }
                else if (e.KeyCode == Keys.F && e.Control) { search.Box.Focus(); search.Box.SelectAll(); e.Handled = true; }
                else if (e.KeyCode == Keys.C && e.Control && list.Focused) { Copy(); e.Handled = true; }
            };
            // Drop a team workbook anywhere on the window to open that job.
            AllowDrop = true;
            DragEnter += delegate(object s, DragEventArgs e)
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // The drag is accepted only if at least one dropped path ends in .xlsx.
                e.Effect = paths != null && paths.Any(p => p.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    ? DragDropEffects.Copy : DragDropEffects.None;
            };
            DragDrop += delegate(object s, DragEventArgs e)
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Only the first .xlsx among the dropped files is opened.
                string p = paths == null ? null : paths.FirstOrDefault(x => x.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase));
                if (p != null) OpenWorkbook(p);
            };
            // Children do not overlap the form's own drag surface, so each one
            // needs the handlers forwarded, or a drop missed by a pixel just
            // does nothing: which reads as "the drag-and-drop does not work."
            foreach (Control c in new Control[] { list, detail, detailCard, side })
            {
                // OnDragEnter and OnDragDrop raise the form's own handlers above, so a drop on any
                // of these children behaves like a drop on the form.
                c.AllowDrop = true;
                c.DragEnter += delegate(object s, DragEventArgs e) { OnDragEnter(e); };
                c.DragDrop += delegate(object s, DragEventArgs e) { OnDragDrop(e); };
            }
            HandleCreated += delegate { DarkMode.Window(this); };
            Shown += delegate { search.Box.Focus(); };
            FormClosed += delegate
            {
                // The timers and the tooltip are disposed here explicitly.
                wait.Dispose(); calm.Dispose(); unsay.Dispose(); tips.Dispose(); logWait.Dispose();
                if (open == this) open = null;
            };

            // Runs before the first Place, so the layout uses the restored size.
            LoadLook();
            Resize += delegate { Place(); };
            Place();
        }

        // The window's own size and where it was, remembered between openings.
        private static string LookPath { get { return Path.Combine(U.AppData, "facts_window.json"); } }

        /// <summary>
        /// Saves size, position, maximized state and unticked categories as JSON. In full screen,
        /// the bounds and maximized state from before full screen are saved instead. Any error is
        /// swallowed.
        /// </summary>
        private void SaveLook()
        {
            try
            {
                // RestoreBounds is used when minimized or maximized, so the normal-state rectangle
                // is saved.
                var b = isFull ? fullBounds : (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                var j = new Dictionary<string, object>
                {
                    { "x", b.X }, { "y", b.Y }, { "w", b.Width }, { "h", b.Height },
                    { "max", (isFull ? fullWas : WindowState) == FormWindowState.Maximized },
                    // Which categories are on is remembered too; new ones default on.
                    { "off", checks.Where(kv => !kv.Value.Checked).Select(kv => kv.Key).ToArray() },
                };
                U.WriteUtf8(LookPath, U.Json.Serialize(j));
            }
            catch { }
        }

        /// <summary>
        /// Restores what SaveLook wrote. A missing or unreadable file leaves the defaults, and a
        /// missing number reads as 0.
        /// </summary>
        private void LoadLook()
        {
            try
            {
                if (!File.Exists(LookPath)) return;
                var j = U.Json.Deserialize<object>(File.ReadAllText(LookPath, System.Text.Encoding.UTF8)) as System.Collections.Generic.IDictionary<string, object>;
                if (j == null) return;
                Func<string, int> n = k => j.ContainsKey(k) ? Convert.ToInt32(j[k], System.Globalization.CultureInfo.InvariantCulture) : 0;
                var r = new Rectangle(n("x"), n("y"), n("w"), n("h"));
                // Saved bounds are applied only if they are at least the minimum size and overlap
                // some screen's working area. A saved width of 800, below the 940 minimum, is
                // rejected.
                if (r.Width >= MinimumSize.Width && r.Height >= MinimumSize.Height && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                { StartPosition = FormStartPosition.Manual; Bounds = r; }
                // The saved flag is compared through its string form, "True".
                if (j.ContainsKey("max") && Convert.ToString(j["max"], System.Globalization.CultureInfo.InvariantCulture) == "True")
                    WindowState = FormWindowState.Maximized;
                var off = j.ContainsKey("off") ? j["off"] as System.Collections.IEnumerable : null;
                if (off != null)
                {
                    // Only categories named in "off" are unticked, so a category absent from the
                    // file starts ticked.
                    var set = new HashSet<string>(off.Cast<object>().Select(o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)));
                    // No Fill happens here, since this runs during construction.
                    settingChecks = true;
                    foreach (var kv in checks) kv.Value.Checked = !set.Contains(kv.Key);
                    settingChecks = false;
                }
            }
            catch { }
        }

        private Label Head(string t) { return new Label { UseMnemonic = false, Text = t, Font = Theme.Tiny, ForeColor = Theme.Muted, BackColor = Theme.Surface, AutoSize = true }; }
        private Label Link(string t) { return new Label { UseMnemonic = false, Text = t, Font = Theme.Small, ForeColor = Theme.Accent, BackColor = Theme.Surface, AutoSize = true, Cursor = Cursors.Hand }; }

        /// <summary>
        /// Ticks or unticks every category with a single refill at the end.
        /// </summary>
        private void SetAll(bool on)
        {
            settingChecks = true;
            foreach (var kv in checks) kv.Value.Checked = on;
            settingChecks = false;
            Fill();
        }

        private bool settingChecks;

        /// <summary>
        /// Fixed layout: a 24 px margin, a 252 px category sidebar, then the list and the detail
        /// card side by side, with the buttons along the bottom. Client sizes under 200 are
        /// skipped.
        /// </summary>
        private void Place()
        {
            int W = ClientSize.Width, H = ClientSize.Height, m = 24;
            if (W < 200 || H < 200) return;
            mascot.Location = new Point(m - 4, 14);
            title.Location = new Point(m + 64, 16);
            view.Location = new Point(W - m - view.Width, 22);
            sub.Location = new Point(m + 66, 56);
            sub.Size = new Size(Math.Max(200, view.Left - (m + 66) - 16), 20);
            search.Location = new Point(m, 90);
            search.Width = W - m * 2;

            int top = 148, bottom = H - 76;
            int fcW = 252;
            side.Bounds = new Rectangle(m, top, fcW, bottom - top);
            catHead.Location = new Point(14, 16);
            noneLink.Location = new Point(fcW - 14 - noneLink.PreferredWidth, 13);
            allLink.Location = new Point(noneLink.Left - 12 - allLink.PreferredWidth, 13);
            cats.Bounds = new Rectangle(12, 40, fcW - 18, side.Height - 52);

            int x = m + fcW + 16;
            // The detail card gets 44% of the width right of the sidebar, at least 360, and the
            // list gets the rest less a 16 px gap. At width 1160: x = 292, space = 844, detail =
            // 371, list = 457.
            int dW = Math.Max(360, (int)((W - x - m) * 0.44));
            int lW = W - x - m - 16 - dW;
            count.Bounds = new Rectangle(x + 2, top, lW, 20);
            list.Bounds = new Rectangle(x, top + 24, lW, bottom - top - 24);
            detailCard.Bounds = new Rectangle(x + lW + 16, top, dW, bottom - top);
            detail.Bounds = new Rectangle(20, 16, dW - 32, detailCard.Height - 28);

            int by = H - 62;
            close.Location = new Point(m, by);
            full.Location = new Point(m + close.Width + 10, by);
            copyCode.Location = new Point(W - m - copyCode.Width, by);
            second.Location = new Point(copyCode.Left - 10 - second.Width, by);
            // The credit line fills the gap between Full screen and Copy note, never narrower than
            // 10 px.
            credit.Bounds = new Rectangle(full.Right + 12, by, Math.Max(10, second.Left - full.Right - 24), 44);
        }

        // Full screen without losing where it was: borderless, at the current
        // monitor's full bounds, Normal state. Exit returns to where it was.
        private bool isFull;
        /// <summary>
        /// Window state and normal-state bounds from before full screen; ToggleFull and SaveLook
        /// both read them.
        /// </summary>
        private FormWindowState fullWas;
        private Rectangle fullBounds;

        /// <summary>
        /// Enters full screen by going borderless at the current monitor's full bounds, or goes
        /// back to the saved bounds and state.
        /// </summary>
        private void ToggleFull()
        {
            if (!isFull)
            {
                fullWas = WindowState;
                fullBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                isFull = true;
                FormBorderStyle = FormBorderStyle.None;
                // WindowState goes to Normal before Bounds is set, so the monitor bounds apply as
                // the window's normal bounds.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                full.Text = "Exit full screen";
            }
            else
            {
                isFull = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                // Bounds are restored before the state, so a window that was maximized keeps them
                // as its restore bounds.
                Bounds = fullBounds;
                WindowState = fullWas;
                full.Text = "Full screen";
            }
            full.Invalidate();
        }

        // Open a team workbook and show the job's list of codes from it.
        private void OpenWorkbook(string path)
        {
            string why;
            // On failure FromWorkbook returns null and fills why with the reason shown in the
            // count line.
            var loaded = FactsJobs.FromWorkbook(path, out why);
            if (loaded == null)
            {
                // The picker is still on the open-workbook item, so it goes back to the previous
                // view when that index is still valid.
                if (lastView < view.Items.Count) view.SelectedIndex = lastView;
                count.Text = "Could not open " + Path.GetFileName(path) + ": " + why + ".";
                return;
            }
            // ShowJob reloads the saved jobs and selects this one by name; if none matches, the
            // All view stays.
            ShowJob(loaded.Job);
            Usage.Track("open job", loaded.Job, loaded.Lines.Count + " lines");
            // Progress writes only when a job is on show.
            Progress("Opened " + Path.GetFileName(path) + ".");
        }

        // The views: All codes (the default), each saved job's own list, and
        // opening a team workbook.
        private void ShowJob(string name)
        {
            // Rebuilds the picker: index 0 is All, indexes 1 to n are the jobs, and the last is
            // the open item. A job reads as its clipped name plus entered/total, such as "Job A  ·
            // 3/10".
            jobs = FactsJobs.All();
            view.Items.Clear();
            view.Items.Add("All FACTS codes (" + Facts.All.Count + ")");
            foreach (var j in jobs)
                view.Items.Add(U.Clip(j.Job, 30) + "  ·  " + j.Lines.Count(l => l.Entered) + "/" + j.Lines.Count);
            view.Items.Add(OpenItem);
            int pick = 0;
            if (!string.IsNullOrEmpty(name))
            {
                // Names match case-insensitively, and the first match wins.
                int at = jobs.FindIndex(j => string.Equals(j.Job, name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) pick = at + 1;
            }
            lastView = pick;
            // Setting the index does not fire when it is already the value,
            // so that case is redone by hand.
            if (view.SelectedIndex == pick) ShowView();
            else view.SelectedIndex = pick;
        }

        // Shows the view the picker is on: its job, title and list, the search cleared.
        private void ShowView()
        {
            lastView = view.SelectedIndex;
            // Picker index i from 1 to jobs.Count maps to jobs[i - 1]; index 0 and the
            // open-workbook index give null.
            job = view.SelectedIndex > 0 && view.SelectedIndex <= jobs.Count ? jobs[view.SelectedIndex - 1] : null;
            Text = (alone ? "FACTS Codes" : "Price it in FACTS") + (job != null ? "  ·  " + job.Job : "");
            // Switching views clears the search so a new job's list starts unfiltered; Fill runs
            // now, so the refill that clearing queued is stopped and leaves the count line alone.
            search.Box.Text = "";
            wait.Stop();
            Fill();
        }

        /// <summary>
        /// The group names whose boxes are ticked, built fresh on each call.
        /// </summary>
        private HashSet<string> Picked()
        {
            return new HashSet<string>(checks.Where(kv => kv.Value.Checked).Select(kv => kv.Key));
        }

        /// <summary>
        /// All-codes view: search up to 900 codes, show per-category hit counts, keep the ticked
        /// categories, set the count line and select the first row.
        /// </summary>
        private void Fill()
        {
            string q = search.Box.Text.Trim();
            var groups = Picked();
            Func<Facts.Code, bool> keep = c => groups.Contains(c.Group);
            if (job != null) { FillJob(q, keep); ShowItem(); return; }
            if (Facts.All.Count == 0)
            {
                count.Text = "The FACTS note code list is not built into this copy.";
                list.SetRows(new RowList.Row[0]);
                ShowItem();
                return;
            }
            // The search runs over every category and filtering comes later, so unticked
            // categories still show their hit counts.
            var hits = Facts.Search(q, 900, null);
            var counts = hits.GroupBy(c => c.Group).ToDictionary(g => g.Key, g => g.Count());
            // Each category shows its number of hits; a checkbox is only
            // redrawn when its text changes.
            foreach (var kv in checks)
            {
                int n; counts.TryGetValue(kv.Key, out n);
                // An empty query shows each category's total; otherwise the hit count, or 0 when
                // none.
                string t = kv.Key + "  (" + (q.Length == 0 ? groupTotal[kv.Key] : n) + ")";
                if (kv.Value.Text != t) { kv.Value.Text = t; kv.Value.Invalidate(); }
            }
            shown = hits.Where(keep).ToList();
            list.SetRows(shown.Select(c => new RowList.Row { Title = c.Id, Sub = U.Clip(c.Title, 90) + "   ·   " + c.Group, Key = c.Id }));
            // The total counts codes in the ticked categories; a total below the catalogue size
            // means some are unticked, which the message then says.
            int total = Facts.All.Count(keep);
            count.ForeColor = Theme.Muted;
            count.Text = q.Length == 0
                ? total + " codes" + (total < Facts.All.Count ? " in the checked categories" : "") + ".  Click one to see its note; double-click to copy the code."
                : (shown.Count == 0
                    ? "Nothing found for \"" + q + "\"" + (total < Facts.All.Count ? " in the checked categories" : "") + ". Try fewer words, or just the model letters (SQ, CUBE, TH)."
                    : shown.Count + " codes for \"" + q + "\", best match first.");
            second.Text = "Copy note";
            // ShowItem also runs explicitly, so the detail is refreshed even when the selected
            // index does not change.
            list.SelectedIndex = shown.Count > 0 ? 0 : -1;
            ShowItem();
        }

        // A job's own list of codes, searchable, ticked off as they are keyed in.
        private void FillJob(string q, Func<Facts.Code, bool> keep)
        {
            // Ids of up to 400 search results; null when the query is empty.
            var hits = q.Length == 0 ? null : new HashSet<string>(Facts.Search(q, 400, null).Select(c => c.Id));
            string ql = q.ToLowerInvariant();
            lines = job.Lines.Where(l =>
            {
                var c = Facts.Get(l.Code);
                // A code missing from the catalogue is never hidden by the category filter.
                if (c != null && !keep(c)) return false;
                if (ql.Length > 0 && !(hits != null && hits.Contains(l.Code)))
                    return (l.Code + " " + l.Group + " " + l.Tags + " " + l.Check).ToLowerInvariant().Contains(ql);
                return true;
            }).ToList();
            list.SetRows(lines.Select(l => JobRow(l)));
            second.Text = "Mark entered";
            int next = lines.FindIndex(l => !l.Entered);
            // Selects the first line not yet entered, else the first line, or nothing when the
            // list is empty.
            list.SelectedIndex = lines.Count == 0 ? -1 : (next >= 0 ? next : 0);
            // When nothing is filtered out, an empty message leaves just the entered count.
            Progress(lines.Count < job.Lines.Count ? "Showing " + lines.Count + " of " + job.Lines.Count + " lines." : "");
        }

        /// <summary>
        /// The badge is DONE or the line's 1-based position in the whole job list, not in the
        /// filtered list, so numbers stay the same under a filter.
        /// </summary>
        private RowList.Row JobRow(FactsJobs.Line l)
        {
            return new RowList.Row
            {
                Title = l.Code + (l.Qty.Length > 0 ? "   ×  " + l.Qty : "") + "   ·   " + l.Group,
                Sub = (l.Entered ? "Entered.   " : "") + (l.Check.Length > 0 ? "Check: " + l.Check : l.Tags),
                Badge = l.Entered ? "DONE" : (job.Lines.IndexOf(l) + 1).ToString(),
                Key = l.Key
            };
        }

        /// <summary>
        /// Writes the entered tally to the count line and the matching picker item, which sits at
        /// the job's index plus one.
        /// </summary>
        private void Progress(string said)
        {
            if (job == null) return;
            int done = job.Lines.Count(l => l.Entered);
            count.Text = (said.Length > 0 ? said + "   " : "") + done + " of " + job.Lines.Count + " lines entered" + (done == job.Lines.Count ? ". All done." : ".");
            int i = jobs.IndexOf(job);
            if (i >= 0 && i + 1 < view.Items.Count)
            {
                view.Items[i + 1] = U.Clip(job.Job, 30) + "  ·  " + done + "/" + job.Lines.Count;
                view.Invalidate();
            }
        }

        /// <summary>
        /// In a job view the line's code is looked up with Facts.Get and may be null for a code not
        /// in the catalogue.
        /// </summary>
        private Facts.Code CurrentCode
        {
            get
            {
                int i = list.SelectedIndex;
                if (job != null) return i >= 0 && i < lines.Count ? Facts.Get(lines[i].Code) : null;
                return i >= 0 && i < shown.Count ? shown[i] : null;
            }
        }

        /// <summary>
        /// The selected job line, or null outside a job view.
        /// </summary>
        private FactsJobs.Line CurrentLine
        {
            get
            {
                int i = list.SelectedIndex;
                return job != null && i >= 0 && i < lines.Count ? lines[i] : null;
            }
        }

        /// <summary>
        /// Appends text at the end with its own font, colour and bullet settings; the caret moves
        /// to the end first so the format applies only to the new text.
        /// </summary>
        private void Put(string s, Font f, Color c, bool bullet = false, int indent = 0)
        {
            detail.SelectionStart = detail.TextLength; detail.SelectionLength = 0;
            detail.SelectionFont = f; detail.SelectionColor = c;
            detail.SelectionBullet = bullet;
            detail.SelectionIndent = indent;
            detail.SelectionHangingIndent = bullet ? 14 : 0;
            detail.AppendText(s);
        }

        /// <summary>
        /// Rebuilds the note panel for the selected row. A job line whose code is unknown shows the
        /// line's details followed by a notice in the bad colour.
        /// </summary>
        private void ShowItem()
        {
            var cur = CurrentLine;
            var c = CurrentCode;
            detail.SuspendLayout();
            detail.Clear(); detail.BulletIndent = 14;
            if (c == null && cur == null)
            {
                Put(job != null ? "Pick a line on the left to see its note." : "Type what you are pricing above, then click a code to see its note here.", Theme.Body, Theme.Muted);
                detail.ResumeLayout();
                return;
            }
            // At least one of c and cur is non-null here.
            string id = c != null ? c.Id : cur.Code;
            Put(id + "\n", CodeFont, Theme.Text);
            if (c != null) Put(c.Title + "   ·   " + c.Group + "\n", Theme.Small, Theme.Muted);
            if (cur != null)
            {
                Put("\n", Theme.Small, Theme.Text);
                Put((cur.Qty.Length > 0 ? "Qty " + cur.Qty + "  for  " : "For  ") + cur.Group + (cur.Tags.Length > 0 ? "  (" + cur.Tags + ")" : "") + "\n", Theme.Bold, Theme.Text);
                if (cur.Check.Length > 0) Put("Check before pricing: " + cur.Check + "\n", Theme.Body, Theme.Accent);
                if (cur.Entered) Put("Entered in FACTS.\n", Theme.Body, Theme.Good);
            }
            if (c == null)
            {
                Put("\nThis code is not in this copy's FACTS list. Look it up in FACTS.", Theme.Body, Theme.Bad);
                detail.ResumeLayout();
                return;
            }
            var p = c.Parts;
            if (p.Head.Length > 0)
            {
                Put("\nNOTE FOR FACTS\n", Theme.Tiny, Theme.Muted);
                Put(p.Head + "\n", Theme.Bold, Theme.Text);
                // Bullets use a 6 px indent and a 14 px hanging indent.
                foreach (var it in p.Items) Put(it + "\n", Theme.Body, Theme.Text, true, 6);
            }
            if (c.CheckText.Length > 0)
            {
                Put("\nCHECK FOR THIS JOB\n", Theme.Tiny, Theme.Muted);
                Put(c.CheckText + "\n", Theme.Body, Theme.Text);
            }
            if (c.Close.Length > 0)
            {
                Put("\nSIMILAR CODES  (click one to see it)\n", Theme.Tiny, Theme.Muted);
                // The similar codes go out as a comma-separated line, which the MouseUp handler
                // splits on commas and newlines to find the clicked code.
                Put(c.Close + "\n", Theme.Body, Theme.Sky);
            }
            if (cur != null && cur.Why.Length > 0)
            {
                Put("\nWHY THIS CODE\n", Theme.Tiny, Theme.Muted);
                Put(cur.Why + "\n", Theme.Body, Theme.Text);
            }
            // Scrolls the rebuilt note back to the top.
            detail.SelectionStart = 0;
            detail.ScrollToCaret();
            detail.ResumeLayout();
        }

        /// <summary>
        /// Copies the line's code in a job view, otherwise the selected code's id. A clipboard
        /// failure is reported in the count line, and nothing else happens.
        /// </summary>
        private void Copy()
        {
            var cur = CurrentLine;
            var c = CurrentCode;
            string id = cur != null ? cur.Code : (c != null ? c.Id : null);
            if (id == null) return;
            try { Clipboard.SetText(id); }
            catch (Exception ex) { count.Text = "Could not copy: " + ex.Message; return; }
            copyCode.Text = "Copied!"; copyCode.Invalidate();
            unsay.Stop(); unsay.Start();
            Usage.Track("copy code", id, cur != null ? "job: " + (job != null ? job.Job : "") : (search.Box.Text.Trim().Length > 0 ? "search: " + search.Box.Text.Trim() : ""));

            if (cur != null)
            {
                int at = list.SelectedIndex;
                // Copying only marks a line entered and never unmarks it; Mark entered toggles.
                if (!cur.Entered) FactsJobs.SetEntered(job, cur, true);
                // The row is updated in place instead of rebuilt, so the filter and scroll
                // position stay.
                Redraw(at, cur);
                // On to the next line that has not been keyed in yet: the whole
                // point of keeping the list is that "what is left" is always visible.
                int next = lines.FindIndex(at + 1, l => !l.Entered);
                if (next >= 0) { list.SelectedIndex = next; ShowItem(); }
                Progress("Copied " + id + (cur.Qty.Length > 0 ? " (qty " + cur.Qty + ")" : "") + ".");
                count.ForeColor = Theme.Good;
                calm.Stop(); calm.Start();
            }
            else Said("Copied " + id + ". Paste it into FACTS.");
        }

        /// <summary>
        /// In a job view, toggles the selected line's entered state. Otherwise it copies the code's
        /// ready note with newlines turned into the platform's, or the title when there is no note.
        /// </summary>
        private void Second()
        {
            var cur = CurrentLine;
            if (cur != null)
            {
                FactsJobs.SetEntered(job, cur, !cur.Entered);
                Redraw(list.SelectedIndex, cur);
                ShowItem();
                Progress(cur.Code + (cur.Entered ? " marked entered." : " marked not entered."));
                return;
            }
            var c = CurrentCode;
            if (c == null) return;
            try
            {
                Clipboard.SetText(c.Ready.Length > 0 ? c.Ready.Replace("\n", Environment.NewLine) : c.Title);
                Said("Copied the note for " + c.Id + ". Paste it into FACTS.");
                Usage.Track("copy note", c.Id, "");
            }
            catch (Exception ex) { count.Text = "Could not copy: " + ex.Message; }
        }

        /// <summary>
        /// Shows a green message that calm turns muted again after 3.5 s.
        /// </summary>
        private void Said(string s) { count.Text = s; count.ForeColor = Theme.Good; calm.Stop(); calm.Start(); }

        /// <summary>
        /// Updates only the badge and subtitle of one row; an index out of range is ignored.
        /// </summary>
        private void Redraw(int at, FactsJobs.Line l)
        {
            if (at < 0 || at >= list.Rows.Count) return;
            var r = JobRow(l);
            list.Rows[at].Badge = r.Badge;
            list.Rows[at].Sub = r.Sub;
            list.Invalidate();
        }

        private Panel cats;
        private RowList list;

        private Label catHead, allLink, noneLink, credit;
        /// <summary>
        /// Picker holding All codes, then the saved jobs, then the open-workbook item.
        /// </summary>
        private Picker view;
        private InputBox search;
        private Label count;
        private Card side, detailCard;
        private RichTextBox detail;
        private Mascot mascot;
        private Label title, sub;
        private PillButton copyCode, second, close, full;
        // The code headline in the note panel.
        private static readonly Font CodeFont = new Font("Segoe UI Semibold", 17f);
    }
}
