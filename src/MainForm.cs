/*
 * Runs the whole app as a four-page wizard in one fixed-size window: sign in, choose the AI and
 * line card, pick searches and documents, then watch the run. Pages are panels inside host, and
 * ShowPage shows one and moves the step bar. Each started run gets a RunSlot that holds everything
 * it displays. Job callbacks reach the UI thread through SlotLog and SlotRow, and a 250 ms timer
 * polls running jobs. Only the slot in view is drawn, and ShowSlot replays a stored slot when the
 * user switches. A floating helper reacts to page changes, added files, progress marks and
 * finished runs.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CyreVan.AISearch {
    // The whole app, drawn in one borderless window (Theme, TitleBar.cs).
    // Four steps: sign in, pick your AI, pick what to look for, watch it run.
    internal class MainForm : Form {
        Panel host, pSign, pChoose, pPick, pRun;
        StepBar steps;
        Label cStatus, gStatus;
        PillButton cMain, gMain, cOut, gOut, cAlt, gAlt, signNext;
        CheckCard rClaude, rGpt;
        Picker claudeModel, codexEffort;
        MiniCheck selectAll, keepWork;
        InputBox jobName, notes;
        RowList files;
        Label dropHint, saveTo;
        Mascot dropMascot;
        SegmentSwitch modeSwitch;
        Card subCard;
        InputBox subTo, subBy, subNo;
        Label pickTitle, docsLabel;
        PillButton runBtn;
        Label runHead, runSub, elapsed;
        FanProgress fan;
        ReviewRows rows;
        Card logCard;
        RichTextBox log;
        PillButton detailsBtn, cancelBtn, openBtn, doneBtn;
        bool demo;
        string demoName;
        Label pickSub;
        /// <summary>
        /// The slot drawn on the run page. Other slots keep updating their own fields and are
        /// painted only when ShowSlot makes them the view.
        /// </summary>
        RunSlot view;
        // A run lives inside its own slot, so more than one can go at once.
        sealed class RunSlot {
            public Job Job;
            public List<Role> Roles;
            /// <summary>
            /// Base is the fixed subtitle for the run. Line is Base plus the time-left text that
            /// TickSlot adds on each tick.
            /// </summary>
            public string Name, Out, Base = "", Line = "", Head = "", FanStatus = "Warming up the fan...";
            /// <summary>
            /// Running starts true and is set false when the run ends. Seen records that a finished
            /// slot was shown on screen.
            /// </summary>
            public bool Sub, IsDemo, Running = true, Cancelling, Cancelled, Seen;
            /// <summary>
            /// Sniffed makes the document text scan run at most once per slot.
            /// </summary>
            public bool Sniffed;
            public int Ok;
            public TimeSpan Took;
            /// <summary>
            /// FanTarget is the progress fraction from 0 to 1, shared by the fan, the jobs popover
            /// and the halfway mark.
            /// </summary>
            public double FanTarget;
            public bool FanDone, FanFailed;
            public System.Windows.Forms.Timer DemoTimer;
            /// <summary>
            /// The clock starts when the slot is created, so elapsed time counts from AddSlot, not
            /// from when the AI starts working.
            /// </summary>
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public readonly List<ReviewRows.Item> Items = new List<ReviewRows.Item>();
            /// <summary>
            /// Log lines are stored with their colour kind so ShowSlot can replay them. SlotLog
            /// caps this list.
            /// </summary>
            public readonly List<KeyValuePair<string, int>> Lines = new List<KeyValuePair<string, int>>();
        }
        /// <summary>
        /// The job currently loaded on the pick page, from Recent jobs or from Done. StartRun
        /// resumes it when the name and documents still match.
        /// </summary>
        Job pickJob;
        JobsPill jobsPill;
        Toast toast;
        PillButton anotherBtn;
        Buddy cue;
        int cueFiles;
        /// <summary>
        /// Set during bulk check changes, so each card's handler does not recompute the Select all
        /// box on every card.
        /// </summary>
        bool settingAll;
        /// <summary>
        /// W is the content width. RowsY is the top of the progress rows and the log. NavY is the y
        /// position of each page's bottom buttons.
        /// </summary>
        const int W = 884, RowsY = 358, NavY = 586;
        List<Smell.Whiff> lastWhiffs;
        string lastWhiffJob;
        bool chasing;
        Label ready;
        const string PickHint = "Check one or more. The first one reads the documents; the rest start from its notes.";
        /// <summary>
        /// Treats the form as plan-review mode until the switch has been built, so handlers that
        /// run early do not fail.
        /// </summary>
        bool SubMode { get { return modeSwitch != null && modeSwitch.Selected == 1; } }

        readonly UserSettings us = UserSettings.Load();
        readonly Provider claude = Provider.Claude();
        readonly Provider codex = Provider.Codex();
        readonly List<CheckCard> roleCards = new List<CheckCard>();
        readonly System.Windows.Forms.Timer uiTick = new System.Windows.Forms.Timer { Interval = 250 };
        readonly List<RunSlot> slots = new List<RunSlot>();

        /// <summary>
        /// Each pair is the stored value, then the shown label. Combo matches the saved value
        /// against the first item to pick the starting row.
        /// </summary>
        static readonly string[][] ClaudeModels = Overrides.Choices(new[] {
            new[] { "sonnet", "Sonnet  ·  recommended" },
            new[] { "opus", "Opus  ·  deepest, uses more of your plan" }
        }, true);
        static readonly string[][] CodexEfforts = Overrides.Choices(new[] {
            new[] { "low", "Low effort  ·  lightest on your plan" },
            new[] { "medium", "Medium effort  ·  recommended" },
            new[] { "high", "High effort  ·  deepest, uses the most" }
        }, false);

        public MainForm() {
            Text = "CyreVan AI Search 1.37.0";
            BackColor = Theme.Line;
            ForeColor = Theme.Text; Font = Theme.Body;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            Size = new Size(940, 760);
            // Setting the minimum and maximum to the same size fixes the window size. Every page
            // is laid out in absolute pixels.
            MinimumSize = MaximumSize = Size;
            // The 1-pixel padding lets the form's line-coloured background show as a border around
            // the docked content.
            Padding = new Padding(1);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var bar = new TitleBar(this);
            steps = bar.Steps;
            jobsPill = bar.Jobs;
            jobsPill.Click += (s, e) => ShowJobs();
            bar.MascotClick += () => CueSummon();
            var foot = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Theme.Surface };
            foot.Controls.Add(new Label { UseMnemonic = false, Text = "AI Search tool created by QuaveVan, made for CyreVan & Company.", Dock = DockStyle.Fill,
                ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleCenter });

            var whoLine = new Label { UseMnemonic = false, Dock = DockStyle.Right, AutoSize = false, Width = 230, Font = Theme.Small, ForeColor = Theme.Muted,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0), AutoEllipsis = true, Cursor = Cursors.Hand };
            // The footer shows the known user's name with a change link, or nothing when no one is
            // known yet.
            Action whoText = () => whoLine.Text = Who.Known ? Who.Name + "  ·  Not you?" : "";
            whoText();
            whoLine.MouseEnter += (s, e) => whoLine.ForeColor = Theme.Accent;
            whoLine.MouseLeave += (s, e) => whoLine.ForeColor = Theme.Muted;
            // Nothing changes unless the dialog reports a change. Then the footer text refreshes
            // and the helper greets the new first name.
            whoLine.Click += (s, e) => { if (!WhoDialog.Change(this)) return; whoText();
                if (CueOn) { cue.Mood(1, 2); cue.Say("Hi " + Who.First + "!", "Got it. This computer will remember you.", 5); } };
            foot.Controls.Add(whoLine);
            // An empty label as wide as the name label keeps the credit line centred between the
            // two.
            foot.Controls.Add(new Label { Dock = DockStyle.Left, Width = 230 });

            host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 16, 26, 12), BackColor = Theme.Bg };
            // The filling host is added before the bar and footer. Controls added later are docked
            // first, so the bar and footer take the edges and host fills what is left.
            Controls.Add(host);
            Controls.Add(bar); Controls.Add(foot);
            toast = new Toast();
            Controls.Add(toast);
            HandleCreated += (s, e) => DarkMode.Window(this);

            // All four pages are built up front and hidden. Later code assumes every control on
            // every page exists.
            BuildSign(); BuildChoose(); BuildPick(); BuildRun();
            // Old job folders and old install scripts are cleaned up in the background without
            // waiting.
            Task.Run(() => Job.Purge());
            Task.Run(() => Cli.CleanOldScripts());

            // The sign-in page shows while the first sign-in check runs.
            ShowPage(pSign, 0);
            // The handler is attached here, but the timer only starts when AddSlot adds a run.
            uiTick.Tick += (s, e) => TickRun();
            Shown += async (s, e) => {
                await RefreshAuth();
                // GoChoose sets up the choose page's cards and saved choice first. ShowPage then
                // jumps straight on to the pick page.
                if (claude.SignedIn || codex.SignedIn) { // already set up from an earlier visit
                    GoChoose(); UpdateSaveTo(); ShowPage(pPick, 2);
                }
                // The helper is created only after the first page change. ShowPage calls made
                // before this point found no helper and said nothing.
                CueStart();
                // The page that ended up visible is announced now, so the greeting matches what
                // the user actually sees.
                var shown = host.Controls.OfType<Panel>().FirstOrDefault(c => c.Visible);
                if (shown != null) CueOnPage(shown);
            };
            FormClosing += OnClosing;
        }

        // The job on screen, for the FACTS codes lookup.
        string CurrentJobName() {
            // When the run page is showing, the viewed run's name is used. Otherwise the job
            // loaded on the pick page is used, and then the last viewed run. Returns null when
            // there is none of these.
            if (pRun != null && pRun.Visible && view != null) return view.Name;
            if (pickJob != null) return pickJob.Name;
            return view != null ? view.Name : null;
        }

        // Ctrl+K, wherever the focus is, same as the top bar icon.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Returning true marks Ctrl+K as handled, so the focused control does not also receive
            // it.
            if (keyData == (Keys.K | Keys.Control)) { FactsDialog.Open(this, CurrentJobName()); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.Style |= 0x000A0000 /* WS_MINIMIZEBOX | WS_SYSMENU */; p.ClassStyle |= 0x00020000; return p; } }

        // common factories so every page looks the same
        static Label L(string text, Font f, Color c, int x, int y, int w = 0, int h = 0) {
            // With a width, the label has a fixed size, and its height defaults to 22 when none is
            // given. Without a width it sizes to its text. Example: L(text, f, c, 0, 40, W, 44)
            // gives a fixed 884 by 44 label.
            var l = new Label { UseMnemonic = false, Text = text, Font = f, ForeColor = c, Location = new Point(x, y), BackColor = Color.Transparent };
            if (w > 0) { l.AutoSize = false; l.Size = new Size(w, h > 0 ? h : 22); } else l.AutoSize = true;
            return l;
        }
        static PillButton B(string text, BtnKind kind, int x, int y, int w = 140) {
            // Every button made here is 40 pixels tall, and the width defaults to 140.
            return new PillButton(text, kind) { Location = new Point(x, y), Size = new Size(w, 40) };
        }
        Panel Page() {
            // Pages start hidden and fill the host. Only ShowPage makes one visible.
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, AutoScroll = false };
            host.Controls.Add(p);
            return p;
        }

        void ShowPage(Panel p, int step) {
            // Every host child except p is hidden, so exactly one page shows.
            foreach (Control c in host.Controls) c.Visible = c == p;
            steps.Current = step; steps.Invalidate();
            // Records when the pick page appeared, for the 40-second drop-files nudge in CueNudge.
            if (p == pPick) pickShownAt = DateTime.Now;
            CueOnPage(p);
        }

        // ---------- The floating coach ----------
        bool CueOn { get { return cue != null && cue.Visible; } }

        void CueStart() {
            cue = new Buddy(this);
            cue.CueClicked += new Action(CueHelp);
            // The wake line is skipped when jokes are turned off or the helper is already
            // speaking.
            cue.Woke += () => { if (!us.cueQuiet && !cue.Talking) { var q = Quips.Pick("wake", Quips.Wake); cue.Say(q[0], q[1], 6); } };
            cue.Poked += () => CueChase(() => { cue.Mood(2, 3); cue.Say("Did you see that?!", "That was the Loren Cook monster. Poke me five times and it comes back. Please don't.", 7); });
            // The file-count handler is attached only once the helper exists, so CueFilesChanged
            // never sees a null helper.
            files.Changed += (s, e) => CueFilesChanged();
            // The one-second timer drives CueNudge for the whole session, whether the helper is
            // visible or not.
            cueTimer.Tick += (s, e) => CueNudge();
            cueTimer.Start();
            // The helper is always created, but it is shown only if the user has not hidden it
            // before.
            if (!us.cueOff) cue.Appear();
        }

        void CueSummon() {
            if (cue == null) return;
            if (cue.Visible) { CueHelp(); return; }
            // Summoning clears the saved hidden setting, so the helper returns on the next start
            // too.
            us.cueOff = false; us.Save(); cue.Appear();
            cue.Mood(1, 2.5); cue.Say("I'm back!", "Click me any time you need a hand.", 5);
        }

        // the greeting comes once, on the first screen Cue speaks on
        readonly HashSet<string> cueTold = new HashSet<string>();
        /// <summary>
        /// Time of the last reaction to added files, used to hold further reactions off for 3
        /// seconds.
        /// </summary>
        DateTime cueFilesAt = DateTime.MinValue;
        /// <summary>
        /// MaxValue makes the elapsed time negative, so the 40-second nudge cannot fire before the
        /// pick page has been shown once.
        /// </summary>
        DateTime pickShownAt = DateTime.MaxValue;
        readonly System.Windows.Forms.Timer cueTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly Random cueRnd = new Random();
        /// <summary>
        /// Time of the last idle joke. The 5-minute gap counts from form creation until the first
        /// one.
        /// </summary>
        DateTime cueIdleAt = DateTime.Now;
        /// <summary>
        /// Keys such as "&lt;job name&gt;|half" make each progress mark fire once per job name. A
        /// second run with the same name is not announced again.
        /// </summary>
        readonly HashSet<string> cueMarks = new HashSet<string>();
        string CueHi(string title) {
            // HashSet.Add returns false once "hi" is present. The first caller gets the greeting
            // as its title, and every later caller keeps its own title.
            if (!cueTold.Add("hi")) return title;
            return Quips.Greeting() + " I'm Cue.";
        }

        void CueOnPage(Panel p) {
            if (!CueOn) return;
            // The pick page has three variants (demo, submittal, review). Any other page gives
            // null and nothing is said. Each id is spoken at most once per session.
            string id = p == pSign ? "sign" : p == pChoose ? "choose" : p == pPick ? (demo ? "demo" : SubMode ? "sub" : "pick") : null;
            if (id == null || !cueTold.Add(id)) return;
            if (id == "sign") cue.Say(CueHi("Let's get you signed in"), "Sign in with Claude or ChatGPT, then click Next. Want a quick tour of how this works?", 0,
                new Buddy.Choice("Show me", () => CueTour(0), true), new Buddy.Choice("No thanks", null));
            else if (id == "choose") cue.Say(CueHi("Pick your AI"), "Sonnet, or Medium effort, is right for most jobs. Pick the line card for the office selling this job.", 9);
            else if (id == "pick") cue.Say(CueHi("Starting a review?"), "Check the searches you need, name the job, then drag the plans and specs onto the dashed box.", 0,
                new Buddy.Choice("Which search?", CueSearches), new Buddy.Choice("Got it", null, true));
            else if (id == "sub") cue.Say(CueHi("Building a submittal?"), "Add the cut sheets and the job's spec section. I'll check every requirement and mark up the pages.", 10);
            else cue.Say(CueHi("Demo time!"), "Click Start AI Search and I'll show you a sample run with real reports. Nothing goes to an AI.", 9);
        }

        void CueHelp() {
            if (!CueOn) return;
            cue.Say("What do you need?", Quips.Help[cueRnd.Next(Quips.Help.Length)], 0,
                new Buddy.Choice("Quick tour", () => CueTour(0), true),
                new Buddy.Choice("FACTS codes", () => FactsDialog.Open(this, CurrentJobName())),
                new Buddy.Choice("Selection tips", () => CueTip(-1)),
                new Buddy.Choice("The competition", CueCompetition),
                new Buddy.Choice("The searches", CueSearches),
                new Buddy.Choice("My reports", CueReports),
                new Buddy.Choice(us.cueQuiet ? "More jokes" : "Fewer jokes", () => { us.cueQuiet = !us.cueQuiet; us.Save();
                    cue.Say(us.cueQuiet ? "Strictly business." : "The comedy is back.", us.cueQuiet ? "I'll only speak up when there's something you need to know." : "Jokes on, help still included.", 5); }),
                new Buddy.Choice("Hide Cue", CueHide));
        }

        void CueTour(int i) {
            if (!CueOn) return;
            var pages = new[] {
                new[] { "1 of 4: Pick your searches", "Estimator says what to bid. Engineer says if we're approved and who to email. In-Process is the bid safety gate. BOD Attack finds where we can be the basis of design." },
                new[] { "2 of 4: Add the documents", "Drag the plans, specs and addenda onto the dashed box, or click Add files. PDFs work best." },
                new[] { "3 of 4: Start and walk away", "Click Start. You can start another job while one runs; the button at the top right keeps track, and I'll tell you when each one is done." },
                new[] { "4 of 4: Open your reports", "They land in Desktop, AI REVIEW, then the job's folder, with any forms, question lists and calendar files next to them." } };
            // The last step offers Done and passes null for the second choice. Earlier steps offer
            // Next, which calls the tour with i + 1, and Skip.
            bool last = i == pages.Length - 1;
            cue.Say(pages[i][0], pages[i][1], 0,
                last ? new Buddy.Choice("Done", () => cue.Mood(1, 2), true) : new Buddy.Choice("Next", () => CueTour(i + 1), true),
                last ? null : new Buddy.Choice("Skip", null));
        }

        DateTime cueTipAt = DateTime.Now;
        void CueTip(int i) {
            if (!CueOn) return;
            // -1 picks a random tip. The modulo wraps "Another one" back to the start. Example:
            // with 5 tips, i 4 goes on to 5 % 5 = 0, shown as "tip 1 of 5".
            if (i < 0) i = cueRnd.Next(Smell.Tips.Length);
            i = i % Smell.Tips.Length;
            cueTipAt = DateTime.Now;
            cue.Say("Selection tip " + (i + 1) + " of " + Smell.Tips.Length, Smell.Tips[i], 0,
                new Buddy.Choice("Another one", () => CueTip(i + 1), true), new Buddy.Choice("Thanks", null));
        }

        void CueCompetition() {
            // Before any job has been scanned it only explains. After that it replays the last
            // job's findings from the first one.
            if (lastWhiffs == null || lastWhiffs.Count == 0) cue.Say("Nothing to smell yet", "Start a job and I'll sniff its specs and schedules for Loren Cook, Twin City, PennBarry, Ruskin, Pottorff, Titus, Krueger, Nailor, Carnes and Acme.", 0, new Buddy.Choice("OK", null, true));
            else CueSmellOne(lastWhiffs, 0, lastWhiffJob);
        }

        void CueSmell(RunSlot s, List<Smell.Whiff> whiffs) {
            if (whiffs == null || whiffs.Count == 0) return;
            // The findings are stored even while the helper is hidden, so The competition can
            // replay them later.
            lastWhiffs = whiffs; lastWhiffJob = s.Name;
            if (!CueOn) return;
            var cook = whiffs.FirstOrDefault(w => w.Who.Key == "cook");
            // The entry keyed "cook" gets a special sequence when it is the basis of design or is
            // named three or more times: a pause, then the chase, then that entry with a relieved
            // lead line.
            if (cook != null && (cook.Bod || cook.Count >= 3)) {
                cue.Mood(2, 3);
                cue.Say("Wait...", "Do you smell that?", 0);
                // One-shot timer: it stops and disposes itself on its first tick.
                var tm = new System.Windows.Forms.Timer { Interval = 1800 };
                tm.Tick += (o, e) => {
                    tm.Stop(); tm.Dispose();
                    CueChase(() => CueSmellOne(whiffs, whiffs.IndexOf(cook), s.Name, "Is it gone? Phew. "));
                };
                tm.Start();
            }
            else CueSmellOne(whiffs, 0, s.Name);
        }

        void CueSmellOne(List<Smell.Whiff> whiffs, int i, string job, string lead = "") {
            // The bounds check covers IndexOf returning -1 and the Next smell chain running past
            // the end.
            if (!CueOn || i < 0 || i >= whiffs.Count) return;
            var w = whiffs[i];
            string joke = w.Who.Jokes[cueRnd.Next(w.Who.Jokes.Length)];
            // A basis-of-design entry uses its prepared text. Otherwise a count sentence is built,
            // with "time" for a count of 1 and "times" above that.
            string why = w.Bod ? w.Who.Why :
                w.Who.Name + " is named " + w.Count + (w.Count == 1 ? " time" : " times") + " in " + job + "'s documents. Where it's the basis of design we need approval; where it's only listed as acceptable, our equal goes right in.";
            // The other names are listed only for the first entry shown, so later steps in the
            // chain do not repeat them.
            var rest = whiffs.Where((x, k) => k != i).Select(x => x.Who.Name).ToList();
            cue.Mood(2, 4);
            // With a lead, the lead becomes the title and the joke is left out.
            cue.Say(lead != "" ? lead.Trim() : "Sniff sniff...", (lead != "" ? "" : joke + " ") + why + (rest.Count > 0 && i == 0 ? " I also smell " + string.Join(", ", rest) + "." : ""), 0,
                new Buddy.Choice("How do we beat it?", () => { cue.Mood(1, 3); cue.Say("Beating " + w.Who.Name, w.Who.How, 0,
                    i + 1 < whiffs.Count ? new Buddy.Choice("Next smell", () => CueSmellOne(whiffs, i + 1, job), true) : new Buddy.Choice("Got it", null, true),
                    new Buddy.Choice("Selection tips", () => CueTip(-1))); }, true),
                new Buddy.Choice("Later", null));
        }

        void CueChase(Action after) {
            // The chasing flag stops a second chase from starting while one runs. CueNudge also
            // stays quiet during a chase.
            if (!CueOn || chasing) return;
            chasing = true;
            // The helper's place on screen is taken before it hides, so the chase starts from
            // where it stood.
            var guy = cue.CueOnScreen;
            cue.HideNow();
            // When the chase ends, the flag clears. After 0.9 seconds the helper comes back and
            // runs the follow-up, unless the user hid it in the meantime.
            var c = new Chase(this, guy, () => {
                chasing = false;
                var tm = new System.Windows.Forms.Timer { Interval = 900 };
                tm.Tick += (o, e) => {
                    tm.Stop(); tm.Dispose();
                    if (us.cueOff || cue == null) return;
                    cue.Appear(); cue.Mood(2, 2); if (after != null) after();
                };
                tm.Start();
            });
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            c.Run(this);
        }

        void CueSearches() {
            cue.Say("The searches", "Estimator: what to bid and what drives the price. Engineer: approvals, who to email, and the substitution forms. In-Process: the bid safety gate. BOD Attack: design-phase jobs where we can be the basis of design. Submittal: the package for a won job.", 0,
                new Buddy.Choice("Thanks!", null, true));
        }

        void CueReports() {
            cue.Say("Your reports", "Every job gets its own folder in Desktop, AI REVIEW. Each search is a web page you open in your browser.", 0,
                new Buddy.Choice("Open the folder", () => OpenFolder(ReviewRoot()), true), new Buddy.Choice("Thanks", null));
        }

        void CueHide() {
            us.cueOff = true; us.Save();
            cue.Mood(1, 3); cue.Say("See you!", "Click the little fan at the top left any time to bring me back.", 0);
            var tm = new System.Windows.Forms.Timer { Interval = 2600 };
            tm.Tick += (s, e) => { tm.Stop(); tm.Dispose(); if (us.cueOff && cue != null) cue.GoAway(); };
            tm.Start();
        }

        void CueFilesChanged() {
            // The count is always updated, even when nothing is said. Growth is therefore measured
            // from the latest count, and removing files then adding one still counts as growth.
            int n = files.Rows.Count;
            bool grew = n > cueFiles;
            cueFiles = n;
            // A reaction needs all of these: more files than before, the helper visible, the pick
            // page showing, not demo, and at least 3 seconds since the last reaction.
            if (!grew || !CueOn || !pPick.Visible || demo || (DateTime.Now - cueFilesAt).TotalSeconds < 3) return;
            cueFilesAt = DateTime.Now;
            cue.Mood(1, 2);
            // The hint suggests the next missing step: first a job name, then Start if submittal
            // mode or any search is checked, otherwise checking searches.
            string next = jobName.Box.Text.Trim() == "" ? "Now give the job a name." : (SubMode || roleCards.Any(c => c.Checked)) ? "Click Start when you're ready." : "Now check the searches you need.";
            // Lines are picked by count: exactly 1, 2 to 9, 10 to 49, or 50 and up. Example: 12
            // files picks the many set.
            var pick = Quips.Pick("files", n == 1 ? Quips.Files1 : n < 10 ? Quips.FilesSome : n < 50 ? Quips.FilesMany : Quips.FilesHuge);
            // Only real files are checked. Folders fail File.Exists and so are skipped, and demo
            // rows have keys that are not paths.
            string odd = files.Rows.Any(r => r.Key != null && File.Exists(r.Key) && !r.Key.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ?
                " Heads up: some aren't PDFs. Word and Excel files are read as text; drawings work best as PDFs." : "";
            // {next} is replaced after Fill, so Fill never sees it.
            cue.Say(pick[0], Quips.Fill(pick[1], "", n).Replace("{next}", next) + odd, 6);
        }

        void CueNudge() {
            // Running jobs: the halfway mark and the half-hour mark; idle: a joke now and then
            if (CueOn && !cue.Talking && !chasing) {
                // At most one message per tick: each branch returns once it speaks. The halfway
                // mark is skipped in quiet mode, but the 30-minute offer still shows.
                foreach (var s in slots.Where(x => x.Running && !x.IsDemo)) {
                    if (!us.cueQuiet && s.FanTarget >= 0.5 && cueMarks.Add(s.Name + "|half")) {
                        var q = Quips.Pick("half", Quips.Halfway); cue.Say(q[0], Quips.Fill(q[1], s.Name, 0), 8); return;
                    }
                    if (s.Clock.Elapsed.TotalMinutes >= 30 && cueMarks.Add(s.Name + "|long")) {
                        var q = Quips.Pick("long", Quips.Long);
                        cue.Say(q[0], Quips.Fill(q[1], s.Name, 0), 0,
                            new Buddy.Choice("Sure, a tip", () => CueTip(-1), true), new Buddy.Choice("Later", null)); return;
                    }
                }
                // An idle joke needs no run at all, 5 minutes since the last idle joke, and 3
                // minutes since the last tip.
                if (!us.cueQuiet && !slots.Any(s => s.Running) && (DateTime.Now - cueIdleAt).TotalMinutes >= 5 && (DateTime.Now - cueTipAt).TotalMinutes >= 3) {
                    cueIdleAt = DateTime.Now;
                    var q = Quips.Pick("idle", Quips.Idle);
                    cue.Say(q[0], q[1], 12); return;
                }
            }
            // While a job runs, a selection tip every few minutes
            if (CueOn && !cue.Talking && !chasing && slots.Any(s => s.Running && !s.IsDemo) && (DateTime.Now - cueTipAt).TotalMinutes >= 4) {
                // A tip comes at most every 4 minutes while a real run goes on, even in quiet
                // mode.
                cueTipAt = DateTime.Now;
                int i = cueRnd.Next(Smell.Tips.Length);
                cue.Say("While we wait...", Smell.Tips[i], 14,
                    new Buddy.Choice("Another one", () => CueTip(i + 1)));
                return;
            }
            // A one-time nudge, given when the pick page has been up for 40 seconds with no files,
            // outside demo mode.
            if (!CueOn || cue.Talking || !pPick.Visible || demo || files.Rows.Count > 0 || (DateTime.Now - pickShownAt).TotalSeconds < 40 || !cueTold.Add("nudge")) return;
            cue.Say("Psst...", "Drag the PDFs right onto the dashed box. Or click Add files.", 8);
        }

        /// <summary>
        /// The picker shows the labels and selects by stored value. An unknown value falls back to
        /// the middle item when there are three, or to the first otherwise. Example: a saved effort
        /// not in the list of three selects Medium.
        /// </summary>
        static Picker Combo(string[][] items, string current, int x, int y, int w) {
            var b = new Picker { Location = new Point(x, y), Size = new Size(w, 40) };
            foreach (var m in items) b.Items.Add(m[1]);
            int at = System.Array.FindIndex(items, m => m[0] == current);
            b.SelectedIndex = at < 0 ? (items.Length == 3 ? 1 : 0) : at;
            return b;
        }

        // ---------- Step 1: the door ----------
        void BuildSign() {
            pSign = Page();
            pSign.Controls.Add(L("Hi! Let's get you signed in", Theme.H2, Theme.Text, 0, 0));
            pSign.Controls.Add(L("Use Claude, ChatGPT or both. Each one opens its own sign-in page with your own plan, so AI Search never sees your password.", Theme.Body, Theme.Muted, 0, 40, W, 44));

            Card c, g;
            // The out parameters fill the status label and buttons that RefreshAuth later passes
            // to PaintAi.
            ProviderCard(claude, 'C', Theme.Accent, 92, out c, out cStatus, out cMain, out cOut, out cAlt);
            ProviderCard(codex, 'G', Theme.Good, 232, out g, out gStatus, out gMain, out gOut, out gAlt);
            pSign.Controls.Add(c); pSign.Controls.Add(g);

            var how = new Card { Location = new Point(0, 372), Size = new Size(W, 150), BackColor = Theme.Surface };
            how.Controls.Add(L("How it works", Theme.Bold, Theme.Text, 22, 16));
            how.Controls.Add(new HowSteps(new[] { new[] { "Sign in once", "Claude or ChatGPT, your own plan" },
                new[] { "Pick the AI", "and the office line card" }, new[] { "Add plans and specs", "check the searches you need" },
                new[] { "Open your reports", "Desktop  ›  AI REVIEW" } }) { Location = new Point(18, 50), Size = new Size(848, 84) });
            pSign.Controls.Add(how);

            var check = B("Check again", BtnKind.Ghost, 0, NavY, 140);
            check.Click += async (s, e) => await RefreshAuth();
            var tryBtn = B("Try a demo", BtnKind.Secondary, 150, NavY, 150);
            tryBtn.Click += (s, e) => EnterDemo();
            pSign.Controls.Add(tryBtn);
            signNext = B("Next", BtnKind.Primary, W - 150, NavY, 150);
            // Next stays off until RefreshAuth finds at least one provider signed in.
            signNext.Enabled = false;
            signNext.Click += (s, e) => GoChoose();
            pSign.Controls.Add(check); pSign.Controls.Add(signNext);
        }

        void ProviderCard(Provider pr, char letter, Color tint, int y, out Card card, out Label status,
                          out PillButton main, out PillButton signOut, out PillButton alt) {
            card = new Card { Location = new Point(0, y), Size = new Size(W, 124) };
            card.Controls.Add(new Avatar(letter, tint) { Location = new Point(22, 35) });
            card.Controls.Add(L(pr.Label, Theme.H2, Theme.Text, 92, 20));
            card.Controls.Add(L("Your own " + pr.Label + " account  ·  " + pr.Plans, Theme.Small, Theme.Muted, 94, 52, 530, 20));
            status = L("Checking...", Theme.Bold, Theme.Muted, 94, 80, 530, 24);
            card.Controls.Add(status);
            // Sign in and Sign out share the right side of the card. PaintAi shows one or the
            // other.
            main = B("Sign in with " + pr.Label, BtnKind.Primary, 644, 42, 214);
            signOut = B("Sign out", BtnKind.Secondary, 724, 42, 134);
            signOut.Visible = false;
            main.Click += (s, e) => OnAiMain(pr);
            signOut.Click += async (s, e) => {
                if (pr.Exe == null) return;
                // The logout command differs by provider and its output is ignored. Sign-in is
                // rechecked afterwards.
                await Task.Run(() => Cli.RunQuiet(pr.Exe, pr.Id == "claude" ? "auth logout" : "logout", 30000, out string junk));
                await RefreshAuth();
            };
            alt = B("Reinstall", BtnKind.Ghost, 644, 70, 214);       // shows when it's installed but not signed in
            alt.Visible = false;
            alt.Click += (s, e) => OnAiAltInstall(pr);
            card.Controls.Add(main); card.Controls.Add(signOut); card.Controls.Add(alt);
        }

        // Reinstall opens its own window; Watch tells the app when it is done.
        void Reinstall(Provider pr, bool again) {
            string name = pr.Id == "claude" ? "Claude Code" : "Codex";
            // A reinstall adds a sentence about when to use it, and says "a fresh copy of".
            string text = (again
                ? "Use this when " + name + " will not start or sign in. "
                : "") + "A window opens and Windows installs " + (again ? "a fresh copy of " : "") + name + " from " + (pr.Id == "claude" ? "Anthropic" : "OpenAI") + "'s official package. Your sign-in is kept.\n\nCome back here when the window says you can close it.";
            if (!AskDialog.Ask(this, (again ? "Reinstall " : "Install ") + name + "?", text,
                again ? "Reinstall" : "Install", "Not now")) return;
            try {
                Process p = Cli.RunReinstall(pr, again);
                // A null process means no package manager is available, so the provider's install
                // page is offered in the browser instead.
                if (p == null) {
                    if (AskDialog.Ask(this, "Install from the official page", "This computer doesn't have the Windows Package Manager, so the official " + name + " install page opens in your browser. If your PC doesn't let you install programs, ask IT to install " + name + ".", "Open the page", "Close"))
                        try { Process.Start(new ProcessStartInfo(pr.InstallHelp) { UseShellExecute = true }); } catch { }
                    return;
                }
                // The status is rechecked automatically when the install window closes.
                Watch(p);
            } catch (Exception ex) { U.Note("reinstall " + pr.Id, ex); AskDialog.Ask(this, "Could not start the install", ex.Message, "OK", "Close"); }
        }

        void OnAiAltInstall(Provider pr) {
            Reinstall(pr, true);
        }

        void OnAiMain(Provider pr) {
            // With no tool found, Install runs. A signed-in provider has this button hidden by
            // PaintAi.
            if (pr.Exe == null) { Reinstall(pr, false); return; }
            // Sign-in runs in a visible console, and the status refreshes when that window exits.
            if (!pr.SignedIn) Watch(Cli.RunVisible(U.Q(pr.Exe) + (pr.Id == "claude" ? " auth login" : " login"), "Sign in to " + pr.Label));
        }

        void Watch(Process p) {
            if (p == null) return;
            // Exited is raised off the UI thread, so the recheck is posted with BeginInvoke. It is
            // dropped when the form can no longer take it.
            p.Exited += (s, e) => { try { BeginInvoke(new Action(async () => await RefreshAuth())); } catch { } };
        }

        async Task RefreshAuth() {
            cStatus.Text = gStatus.Text = "Checking...";
            cStatus.ForeColor = gStatus.ForeColor = Theme.Muted;
            // PATH is rebuilt first, so a tool installed in the meantime is found by the probes.
            Cli.RefreshPath();
            // Both probes run at the same time. Each writes only to its own Provider object.
            await Task.WhenAll(Task.Run(() => Cli.Probe(claude)), Task.Run(() => Cli.Probe(codex)));
            PaintAi(claude, cStatus, cMain, cOut, cAlt);
            PaintAi(codex, gStatus, gMain, gOut, gAlt);
            // Next is enabled when either provider is signed in.
            signNext.Enabled = claude.SignedIn || codex.SignedIn;
        }

        static void PaintAi(Provider pr, Label status, PillButton main, PillButton signOut, PillButton alt) {
            bool installed = pr.Exe != null;
            // Reinstall shows only when the tool is installed, signed out, and has a package id.
            // Sign in then moves up from y 42 to 24 to make room for it.
            alt.Visible = installed && !pr.SignedIn && !string.IsNullOrEmpty(pr.WingetId);
            main.Location = new Point(main.Left, alt.Visible ? 24 : 42);
            if (!installed) {
                status.Text = "●  Not installed on this computer";
                status.ForeColor = Theme.Bad;
                main.Text = "Install " + (pr.Id == "claude" ? "Claude Code" : "Codex");
                main.Enabled = true; signOut.Visible = false;
            } else if (pr.SignedIn) {
                // The signed-in case returns early so the final line does not show Sign in again.
                status.Text = "●  Signed in" + (pr.Detail != "" ? "  ·  " + pr.Detail : "");
                status.ForeColor = Theme.Good;
                main.Visible = false; signOut.Visible = true;
                return;
            } else {
                status.Text = "●  Not signed in yet";
                status.ForeColor = Theme.Accent;
                main.Text = "Sign in with " + pr.Label;
                main.Enabled = true; signOut.Visible = false;
            }
            main.Visible = true;
        }

        // ---------- Step 2: which AI, which line ----------
        void BuildChoose() {
            pChoose = Page();
            pChoose.Controls.Add(L("Who's doing the review today?", Theme.H2, Theme.Text, 0, 0));
            pChoose.Controls.Add(L("Pick one. Only signed-in AIs can be picked.", Theme.Body, Theme.Muted, 0, 40, W, 24));

            rClaude = new CheckCard("Claude", "", group: true) { Location = new Point(0, 76), Size = new Size(W, 100), IconKind = "C", Tint = Theme.Accent, TextRight = 488 };
            // The model and effort pickers sit inside their cards and save the chosen value as
            // soon as it changes.
            claudeModel = Combo(ClaudeModels, us.claudeModel, 504, 30, 320);
            claudeModel.SelectedIndexChanged += (s, e) => { us.claudeModel = ClaudeModels[claudeModel.SelectedIndex][0]; us.Save(); };
            rClaude.Controls.Add(claudeModel);

            rGpt = new CheckCard("ChatGPT", "", group: true) { Location = new Point(0, 190), Size = new Size(W, 100), IconKind = "G", Tint = Theme.Good, TextRight = 488 };
            codexEffort = Combo(CodexEfforts, us.codexEffort, 504, 30, 320);
            codexEffort.SelectedIndexChanged += (s, e) => { us.codexEffort = CodexEfforts[codexEffort.SelectedIndex][0]; us.Save(); };
            rGpt.Controls.Add(codexEffort);

            // Checking one card unchecks the other. Both can still end up unchecked, and Next
            // checks for that.
            rClaude.CheckedChanged += (s, e) => { if (rClaude.Checked) rGpt.Checked = false; };
            rGpt.CheckedChanged += (s, e) => { if (rGpt.Checked) rClaude.Checked = false; };

            pChoose.Controls.Add(rClaude); pChoose.Controls.Add(rGpt);
            pChoose.Controls.Add(L("Line card", Theme.Bold, Theme.Text, 2, 312));
            // Each office name serves as both the stored value and the label.
            var lcBox = Combo(LineCard.Offices.Select(o => new[] { o, o }).ToArray(), LineCard.Office, 120, 302, 260);
            pChoose.Controls.Add(L("The office whose products we sell on this job", Theme.Small, Theme.Muted, 396, 313, 488, 20));
            // lcPrev holds the last accepted office, so a failed load can put the picker back.
            string lcPrev = LineCard.Office;
            lcBox.SelectedIndexChanged += (s, e) => {
                string o = LineCard.Offices[lcBox.SelectedIndex];
                // Putting the picker back raises this handler again with the old office, and this
                // check ends that call.
                if (o == lcPrev) return;
                if (!LineCard.Has(o)) {
                    // No line card for that office yet: ask for their PDF once
                    using (var fd = new OpenFileDialog { Title = "Pick the " + o + " line card (PDF)", Filter = "Line card|*.pdf;*.txt|All files|*.*" }) {
                        bool loaded = false;
                        if (fd.ShowDialog(this) == DialogResult.OK) {
                            try { LineCard.Load(o, fd.FileName); loaded = true; }
                            catch (Exception ex) { AskDialog.Ask(this, "Could not read it", ex.Message, "OK", "Close"); }
                        }
                        // A cancelled dialog or a file that failed to load restores the earlier
                        // office and leaves LineCard unchanged.
                        if (!loaded) { lcBox.SelectedIndex = Array.IndexOf(LineCard.Offices, lcPrev); return; }
                    }
                }
                LineCard.Office = lcPrev = o;
            };
            pChoose.Controls.Add(lcBox);

            var tips = new Card { Location = new Point(0, 364), Size = new Size(W, 150), BackColor = Theme.Surface };
            tips.Controls.Add(L("Which one should I pick?", Theme.Bold, Theme.Text, 22, 16));
            string[] lines = {
                "Sonnet, or Low or Medium effort, is right for most jobs.",
                "Opus, or High effort, reads deeper on big spec books. It takes longer and uses more of your plan.",
                "The line card decides which makers count as ours, so pick the office whose products we sell on this job."
            };
            for (int i = 0; i < lines.Length; i++) {
                tips.Controls.Add(new Dot(Theme.Accent) { Location = new Point(24, 54 + i * 28), Size = new Size(10, 20) });
                tips.Controls.Add(L(lines[i], Theme.Body, Theme.Muted, 42, 52 + i * 28, 814, 24));
            }
            pChoose.Controls.Add(tips);

            var back = B("Back", BtnKind.Secondary, 0, NavY, 120);
            back.Click += (s, e) => ShowPage(pSign, 0);
            var next = B("Next", BtnKind.Primary, W - 150, NavY, 150);
            next.Click += (s, e) => {
                // A checked card that is disabled because its provider signed out does not count.
                if (!(rClaude.Checked && rClaude.Enabled) && !(rGpt.Checked && rGpt.Enabled)) { AskDialog.Ask(this, "Pick an AI", "Pick Claude or ChatGPT to continue.", "OK", "Close"); return; }
                // The chosen AI is saved, so GoChoose selects it again next time.
                us.lastAi = rClaude.Checked ? "claude" : "chatgpt"; us.Save();
                UpdateSaveTo();
                ShowPage(pPick, 2);
            };
            pChoose.Controls.Add(back); pChoose.Controls.Add(next);
        }

        void GoChoose() {
            rClaude.Enabled = claude.SignedIn; claudeModel.Enabled = claude.SignedIn;
            rGpt.Enabled = codex.SignedIn; codexEffort.Enabled = codex.SignedIn;
            rClaude.Desc = claude.SignedIn ? "Uses your Claude plan" + (claude.Detail != "" ? "\n" + claude.Detail : "") : "Not signed in";
            rGpt.Desc = codex.SignedIn ? "Uses your ChatGPT plan" + (codex.Detail != "" ? "\n" + codex.Detail : "") : "Not signed in";
            // Claude is the default whenever it is signed in. ChatGPT is chosen when only it is
            // signed in, or when both are and the last choice was "chatgpt".
            bool useClaude = claude.SignedIn && (!codex.SignedIn || us.lastAi != "chatgpt");
            rClaude.Checked = useClaude; rGpt.Checked = !useClaude && codex.SignedIn;
            rClaude.Invalidate(); rGpt.Invalidate();
            ShowPage(pChoose, 1);
        }

        // ---------- Step 3: pick the searches, then the job ----------
        void BuildPick() {
            pPick = Page();
            pickTitle = L("What should we look for?", Theme.H2, Theme.Text, 0, 0);
            pPick.Controls.Add(pickTitle);
            pickSub = L(PickHint, Theme.Body, Theme.Muted, 0, 40, W - 130, 22);
            pPick.Controls.Add(pickSub);
            modeSwitch = new SegmentSwitch { Items = new[] { "Plan review", "Submittal" }, Location = new Point(632, 0), Size = new Size(252, 36) };
            pPick.Controls.Add(modeSwitch);
            selectAll = new MiniCheck("Select all") { Location = new Point(W - 94, 42), Size = new Size(94, 24) };
            // Select all sets every card to its own state, with settingAll stopping each card from
            // recomputing it.
            selectAll.Click += (s, e) => { settingAll = true; foreach (var c in roleCards) c.Checked = selectAll.Checked; settingAll = false; };
            pPick.Controls.Add(selectAll);

            // Cards whose key was in the saved comma list from the last run start checked.
            var last = new HashSet<string>((us.lastTools ?? "").Split(','));
            int colW = 436;
            for (int i = 0; i < Role.All.Length; i++) {
                var r = Role.All[i];
                // Cards go into two 436-wide columns 12 pixels apart, in rows 106 pixels apart
                // starting at y 74. Example: card 3 lands at x 448, y 180.
                var c = new CheckCard(r.Label, r.Desc) {
                    Location = new Point((i % 2) * (colW + 12), 74 + (i / 2) * 106), Size = new Size(colW, 100),
                    Tag = r, Checked = last.Contains(r.Key), IconKind = r.Key, Tint = RoleTint(r)
                };
                // Any single change rechecks whether every card is checked, except during a bulk
                // change.
                c.CheckedChanged += (s, e) => { if (!settingAll) selectAll.Checked = roleCards.All(q => q.Checked); };
                pPick.Controls.Add(c); roleCards.Add(c);
            }
            selectAll.Checked = roleCards.All(q => q.Checked);

            // Submittal builder: cut sheets + spec section + schedules
            subCard = new Card { Location = new Point(0, 74), Size = new Size(W, 206), Visible = false, BackColor = Theme.Surface };
            subCard.Controls.Add(new TileIcon { Kind = "sub", Tint = RoleTint(Role.Submittal), Location = new Point(18, 18) });
            subCard.Controls.Add(L("Submittal package", Theme.Title, Theme.Text, 80, 18));
            subCard.Controls.Add(L("Add the manufacturer cut sheets with the job's spec section and schedule. AI Search checks each spec requirement, highlights the model and options, and builds one bookmarked PDF for each spec section: cover, transmittal, contents, compliance review and the marked-up cut sheets.", Theme.Small, Theme.Muted, 80, 46, 774, 42));
            const int subW = 277;
            subCard.Controls.Add(L("Contractor", Theme.Small, Theme.Muted, 16, 110));
            subCard.Controls.Add(L("Prepared by", Theme.Small, Theme.Muted, 16 + subW + 12, 110));
            subCard.Controls.Add(L("SW&Co. job no. (optional)", Theme.Small, Theme.Muted, 16 + (subW + 12) * 2, 110));
            subTo = new InputBox("Contractor, e.g. ABC Mechanical") { Location = new Point(14, 130), Width = subW };
            // The preparer's name is filled in from the last submittal.
            subBy = new InputBox("Your name") { Location = new Point(14 + subW + 12, 130), Width = subW }; subBy.Box.Text = us.preparedBy ?? "";
            subNo = new InputBox("e.g. 33426142") { Location = new Point(14 + (subW + 12) * 2, 130), Width = subW };
            subCard.Controls.Add(subTo); subCard.Controls.Add(subBy); subCard.Controls.Add(subNo);
            pPick.Controls.Add(subCard);

            const int leftW = 436, rightW = W - leftW - 12;
            int jy = 290;
            pPick.Controls.Add(L("Job name", Theme.Small, Theme.Muted, 2, jy));
            pPick.Controls.Add(L("Notes for the AI (optional)", Theme.Small, Theme.Muted, leftW + 14, jy));
            jobName = new InputBox("e.g. 218121 - Riverside Clinic") { Location = new Point(0, jy + 20), Width = leftW };
            // Each edit to the job name refreshes the save-to preview.
            jobName.Box.TextChanged += (s, e) => UpdateSaveTo();
            notes = new InputBox("SW job no., bid date, products to focus on") { Location = new Point(leftW + 12, jy + 20), Width = rightW };
            pPick.Controls.Add(jobName); pPick.Controls.Add(notes);

            jy += 76;
            docsLabel = L("Plans, specs and addenda", Theme.Small, Theme.Muted, 2, jy);
            pPick.Controls.Add(docsLabel);
            var drop = new Card { Location = new Point(0, jy + 20), Size = new Size(W, 128), Dashed = true, Border = Theme.Line2 };
            files = new RowList { Removable = true, RowH = 40, Location = new Point(14, 12), Size = new Size(674, 104), AllowDrop = true };
            files.Changed += (s, e) => SyncHint();
            dropHint = new Label { UseMnemonic = false, Text = "Feed me plans, specs and addenda!\nDrag them here or click to browse. PDF works best.",
                Font = Theme.Body, ForeColor = Theme.Muted, BackColor = Theme.Surface, TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(84, 12), Size = new Size(594, 104), AllowDrop = true };
            dropMascot = new Mascot(0.46f) { Location = new Point(20, 30) };
            // All four controls in the box accept file drops, so a drop anywhere on the box works.
            foreach (Control c in new Control[] { files, dropHint, drop, dropMascot }) {
                c.AllowDrop = true;
                // Only file drops get the Copy effect. Anything else is refused.
                c.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
                // In demo mode dropped files are ignored and the sample documents are loaded
                // instead.
                c.DragDrop += (s, e) => { if (demo) AddDemoFiles(); else foreach (var f in (string[])e.Data.GetData(DataFormats.FileDrop)) AddPath(f); };
            }
            dropHint.Click += (s, e) => AddFiles();
            dropMascot.Click += (s, e) => AddFiles();
            var addFiles = B("Add files", BtnKind.Secondary, 702, 18, 168);
            addFiles.Click += (s, e) => AddFiles();
            var addFolder = B("Add folder", BtnKind.Secondary, 702, 68, 168);
            addFolder.Click += (s, e) => AddFolder();
            drop.Controls.Add(dropMascot); drop.Controls.Add(dropHint); drop.Controls.Add(files);
            drop.Controls.Add(addFiles); drop.Controls.Add(addFolder);
            pPick.Controls.Add(drop);
            SyncHint();

            jy += 158;
            keepWork = new MiniCheck("Keep this job's files longer than " + Job.KeepDays + " days") { Location = new Point(2, jy), Checked = us.keepWorkFiles };
            keepWork.CheckedChanged += (s, e) => { us.keepWorkFiles = keepWork.Checked; us.Save(); };
            pPick.Controls.Add(keepWork);
            saveTo = L("", Theme.Small, Theme.Muted, 330, jy + 2, 554, 20);
            saveTo.TextAlign = ContentAlignment.MiddleRight;
            pPick.Controls.Add(saveTo);

            jy = NavY;
            var back = B("Back", BtnKind.Secondary, 0, jy, 120);
            // Back ends a demo and returns to sign-in. Otherwise it goes to the choose page
            // through GoChoose, which resyncs the cards.
            back.Click += (s, e) => { if (demo) { ExitDemo(); ShowPage(pSign, 0); } else GoChoose(); };
            var recent = B("Recent jobs", BtnKind.Secondary, 130, jy, 150);
            recent.Click += (s, e) => OpenRecent();
            var facts = B("FACTS codes", BtnKind.Secondary, 290, jy, 140);
            facts.Click += (s, e) => FactsDialog.Open(this, CurrentJobName());
            runBtn = B("Start AI Search", BtnKind.Primary, W - 200, jy, 200);
            runBtn.Click += (s, e) => StartRun();
            pPick.Controls.Add(back); pPick.Controls.Add(recent); pPick.Controls.Add(facts); pPick.Controls.Add(runBtn);
            ready = L("", Theme.Small, Theme.Muted, 440, jy, 230, 40);
            ready.TextAlign = ContentAlignment.MiddleRight;
            pPick.Controls.Add(ready);
            // The ready line is recomputed whenever checks, the job name or the file list change.
            foreach (var c in roleCards) c.CheckedChanged += (s, e) => UpdateReady();
            jobName.Box.TextChanged += (s, e) => UpdateReady();
            files.Changed += (s, e) => UpdateReady();
            modeSwitch.Changed += (s, e) => { us.mode = SubMode ? "submittal" : "review"; us.Save(); ApplyMode(); };
            // The saved mode is applied, and ApplyMode runs directly so the page matches it.
            modeSwitch.Selected = us.mode == "submittal" ? 1 : 0;
            ApplyMode();
        }

        static Color RoleTint(Role r) {
            // Any role key not listed here gets the pink tint.
            switch (r.Key) {
                case "est": return Theme.Accent;
                case "eng": return Theme.Sky;
                case "inp": return Theme.Good;
                case "sub": return Theme.Accent2;
                default: return Theme.Pink;
            }
        }

        void ApplyMode() {
            bool sub = SubMode;
            foreach (var c in roleCards) c.Visible = !sub;
            selectAll.Visible = !sub;
            subCard.Visible = sub;
            pickTitle.Text = sub ? "Build a submittal" : "What should we look for?";
            // In demo mode the demo banner is left in place.
            if (!demo) { pickSub.Text = sub ? "One package per run. Everything you add below goes to the AI." : PickHint; pickSub.ForeColor = Theme.Muted; }
            docsLabel.Text = sub ? "Cut sheets, spec section and schedules" : "Plans, specs and addenda";
            dropHint.Text = (sub ? "Feed me cut sheets and the spec section!" : "Feed me plans, specs and addenda!") + "\nDrag them here or click to browse. PDF works best.";
            runBtn.Text = sub ? "Build submittal" : "Start AI Search";
            if (sub) subTo.Box.Focus();
            UpdateReady();
        }

        void UpdateReady() {
            if (ready == null) return;
            bool sub = SubMode;
            int n = roleCards.Count(c => c.Checked), docs = files.Rows.Count;
            // Checks run in order: a review with no search checked, then a missing job name, then
            // no documents. Demo skips the last two, and submittal mode ignores the check count.
            string wait = !sub && n == 0 ? "Check a search to start"
                : jobName.Box.Text.Trim() == "" && !demo ? "Name the job to start"
                : docs == 0 && !demo ? (sub ? "Add the cut sheets to start" : "Add the plans and specs to start")
                : null;
            if (wait != null) { ready.Text = wait; ready.ForeColor = Theme.Muted; return; }
            // Example: review mode, 2 searches checked and 1 file gives "●  Ready:  2 searches  ·
            // 1 document".
            ready.Text = "●  Ready:  " + (sub ? "submittal" : n.ToString() + (n == 1 ? " search" : " searches")) + (demo ? "" : "  ·  " + docs.ToString() + (docs == 1 ? " document" : " documents"));
            ready.ForeColor = Theme.Good;
        }

        // ---------- Demo mode (sample project, no AI, no work files) ----------
        void EnterDemo() {
            demo = true;
            // The demo starts with no loaded job and an empty file list, so nothing real is mixed
            // in.
            pickJob = null; files.SetRows(new RowList.Row[0]); SyncHint();
            demoName = jobName.Box.Text = "218121 - Riverside Clinic (demo)";
            // The demo forces review mode and hides the mode switch until ExitDemo.
            notes.Box.Text = ""; modeSwitch.Selected = 0; modeSwitch.Visible = false; RoleBadges(null);
            settingAll = true; foreach (var c in roleCards) c.Checked = true; settingAll = false;
            selectAll.Checked = true;
            pickSub.Text = "Demo mode: sample documents and reports, nothing goes to an AI.  Back ends the demo."; pickSub.ForeColor = Theme.Accent;
            UpdateSaveTo(); UpdateReady();
            ShowPage(pPick, 2);
        }

        void ExitDemo() {
            demo = false; modeSwitch.Visible = true;
            files.SetRows(new RowList.Row[0]); SyncHint();
            // The name is cleared only if it is still the demo name, so a name the user typed
            // stays.
            if (jobName.Box.Text == "218121 - Riverside Clinic (demo)") jobName.Box.Text = "";
            pickSub.Text = PickHint; pickSub.ForeColor = Theme.Muted;
            UpdateSaveTo(); UpdateReady();
        }

        void AddDemoFiles() {
            // Demo rows have "demo:" keys that never match a real path.
            files.SetRows(Demo.Documents.Select(d => new RowList.Row { Title = d[0], Sub = d[1], Badge = "PDF", Key = "demo:" + d[0] }));
            SyncHint(); UpdateReady();
        }

        void RunDemo(List<Role> roles, string name) {
            demoName = name;
            Usage.Track("demo", string.Join(", ", roles.Select(r => r.Nice)), "");
            var s = new RunSlot { Roles = roles, Name = name, IsDemo = true, Base = name + "  ·  demo, no AI used" };
            foreach (var r in roles) s.Items.Add(new ReviewRows.Item { Role = r, Tint = RoleTint(r), State = RunState.Idle, Status = "Waiting in line" });
            s.Head = "Demo: running " + (roles.Count == 1 ? "the " + roles[0].Nice + " search" : roles.Count + " AI Searches");
            s.Line = s.Base;
            s.Lines.Add(new KeyValuePair<string, int>("Demo mode: sample documents and the Riverside Clinic sample reports. Nothing is sent to an AI.", 1));
            AddSlot(s);
            string[] steps = { "Reading the plans", "Reading the specs", "Checking schedules against the specs", "Writing the report", "Checking the report" };
            // The 100 ms timer drives a five-second fake run: p is elapsed seconds over 5.
            s.DemoTimer = new System.Windows.Forms.Timer { Interval = 100 };
            s.DemoTimer.Tick += (o, e) => {
                double p = s.Clock.Elapsed.TotalSeconds / 5.0;
                if (p >= 1) { s.DemoTimer.Stop(); FinishDemo(s, false); return; }
                // The step is floor(p times 5), clamped to the last one. Example: p 0.5 gives step
                // 2, "Checking schedules against the specs".
                string st = steps[Math.Min(steps.Length - 1, (int)(p * steps.Length))];
                s.FanTarget = p; s.FanStatus = st;
                for (int i = 0; i < s.Items.Count; i++) {
                    var it = s.Items[i];
                    // Each row runs 15% faster than p and starts 5% after the row before it.
                    // Example: at p 0.5, row 2 is 0.575 - 0.1 = 0.475.
                    double v = Math.Max(0.0, Math.Min(1.0, p * 1.15 - i * 0.05));
                    it.Value = v; it.Status = v <= 0 ? "Waiting in line" : st;
                }
                // Off-screen demo slots only update their fields, and ShowSlot draws them later.
                if (view == s) { fan.Target = s.FanTarget; fan.Status = s.FanStatus; rows.Invalidate(); elapsed.Text = s.Clock.Elapsed.ToString("h\\:mm\\:ss"); }
            };
            s.DemoTimer.Start();
        }

        void FinishDemo(RunSlot s, bool cancelled) {
            var saved = new List<string>();
            if (!cancelled) {
                // The sample reports go into a new timestamped folder under the review root.
                s.Out = Path.Combine(ReviewRoot(), s.Name + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
                try { saved = Demo.WriteReports(s.Out, s.Name); } catch (Exception ex) { SlotLog(s, "! Could not save the sample reports: " + ex.Message, 3); }
            }
            foreach (var it in s.Items) {
                // Each row's file is the saved path ending in " - <role name>.html". A row with no
                // match is marked Failed.
                var f = saved.FirstOrDefault(p => p.EndsWith(" - " + it.Role.Nice + ".html", StringComparison.Ordinal));
                it.Value = 1; it.State = cancelled ? RunState.Cancelled : f != null ? RunState.Saved : RunState.Failed;
                it.File = f; it.Status = cancelled ? "Cancelled" : f != null ? "Ready  ·  sample report" : "No sample report in this build";
            }
            s.Ok = saved.Count; s.Cancelled = cancelled; bool any = saved.Count > 0;
            // The fan shows done when any sample report was saved, and failed when none were.
            s.FanDone = any; s.FanFailed = !any; s.FanTarget = 1;
            s.FanStatus = cancelled ? "Demo stopped." : any ? "Demo done! The Riverside Clinic sample reports are in the folder." : "The sample reports are missing from this build.";
            s.Head = cancelled ? "Stopped" : any ? "Your demo reports are ready!" : "Demo finished, with a hiccup";
            s.Line = any ? "Saved in Desktop  ›  AI REVIEW  ›  " + Path.GetFileName(s.Out) : s.Name + "  ·  demo";
            if (any) SlotLog(s, "Saved " + saved.Count + " sample reports.", 2);
            Finished(s, any, any ? "Your demo reports are ready" : "The demo finished with a hiccup", s.Name + ": " + saved.Count + " sample report(s) saved.");
        }

        void OpenRecent() {
            if (demo) { AskDialog.Ask(this, "Demo mode", "Recent jobs are not part of the demo. Click Back to end the demo first.", "OK", "Close"); return; }
            var jobs = Job.Recent();
            if (jobs.Count == 0) { AskDialog.Ask(this, "No recent jobs", "Jobs are kept for " + Job.KeepDays + " days after a run (or longer with \"Keep this job's working files\").", "OK", "Close"); return; }

            var labels = jobs.Select(kv => {
                var m = kv.Value;
                // Finished search keys are shown by name. Keys with no matching role are shown as
                // they are.
                var done = (m.Done ?? new string[0]).Select(k => { var r = Role.ByKey(k); return r == null ? k : r.Nice; });
                string line = m.Name + "   ·   " + m.Created + "   ·   " + (m.Ai == "claude" ? "Claude" : "ChatGPT") + "   ·   " + m.Inputs.Length + " document(s)";
                return line + (done.Any() ? "   ·   done: " + string.Join(", ", done) : "");
            }).ToList();
            int pick = ListDialog.Pick(this, "Recent jobs", "Reopen a job to run more searches without reading the documents again. To add an addendum, reopen the job, add the new files, then start.", labels, "Reopen");
            // A negative index means the list was closed without picking a job.
            if (pick < 0) return;

            // The job is restored with the provider currently checked on the choose page.
            var ai = rClaude.Checked ? claude : codex;
            Job job = Job.Restore(jobs[pick].Key, ai);
            if (job == null) { AskDialog.Ask(this, "Could not reopen", "That job's files are missing or damaged.", "OK", "Close"); return; }

            // The job loaded before is cleaned up, unless it is the same job or still running.
            if (pickJob != null && pickJob != job && !IsRunning(pickJob)) pickJob.Cleanup();
            pickJob = job; jobName.Box.Text = job.Name;
            files.SetRows(job.Inputs.Select(RowList.ForPath));
            SyncHint();
            RoleBadges(job);
            settingAll = true;
            // Every search is unchecked, so the user picks what to run next.
            foreach (var c in roleCards) c.Checked = false;  // pick what to run next
            settingAll = false;
            selectAll.Checked = false;
            UpdateReady();
        }

        void SyncHint() {
            // The hint and mascot show only while the list is empty. The list shows otherwise.
            dropHint.Visible = dropMascot.Visible = files.Rows.Count == 0;
            files.Visible = files.Rows.Count > 0;
        }

        void AddPath(string f) {
            // Paths that exist are added, whether file or folder. A path already listed is
            // skipped, and a missing path is dropped without a message.
            if ((Directory.Exists(f) || File.Exists(f)) && !files.Rows.Any(r => r.Key == f)) files.Add(RowList.ForPath(f));
            SyncHint();
        }

        void AddFiles() {
            if (demo) { AddDemoFiles(); return; }
            using (var dlg = new OpenFileDialog {
                Multiselect = true, Title = "Add plans, specs and addenda",
                Filter = "Documents|*.pdf;*.docx;*.xlsx;*.txt;*.csv|All files|*.*"
            }) {
                if (Directory.Exists(us.lastFolder)) dlg.InitialDirectory = us.lastFolder;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (var f in dlg.FileNames) AddPath(f);
                // The folder of the first picked file is remembered for next time.
                us.lastFolder = Path.GetDirectoryName(dlg.FileNames[0]); us.Save();
                // An empty job name takes that folder's name. Example: picking C:\Jobs\218121
                // Clinic\specs.pdf names the job "218121 Clinic".
                if (jobName.Box.Text.Trim() == "") jobName.Box.Text = new DirectoryInfo(us.lastFolder).Name;
            }
        }

        void AddFolder() {
            if (demo) { AddDemoFiles(); return; }
            string path = FolderPicker.Pick(this, "Add a folder of plans and specs", us.lastFolder);
            // A null path means the folder picker was cancelled.
            if (path == null) return;
            AddPath(path);
            us.lastFolder = path; us.Save();
            if (jobName.Box.Text.Trim() == "") jobName.Box.Text = new DirectoryInfo(path).Name;
        }

        static string ReviewRoot() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AI REVIEW"); }

        void UpdateSaveTo() {
            if (saveTo == null) return;
            // The preview uses the cleaned name clipped to 40 characters, or "job name" when it is
            // empty.
            string name = U.SafeName(jobName == null ? "" : jobName.Box.Text);
            saveTo.Text = "Reports save to Desktop  ›  AI REVIEW  ›  " + (name == "" ? "job name" : U.Clip(name, 40));
        }

        void RoleBadges(Job j) {
            foreach (var c in roleCards) {
                var r = (Role)c.Tag;
                // A card gets the badge when its role key is in the job's finished list. Passing
                // null clears every badge.
                c.Badge = j != null && j.Done.Contains(r.Key) ? "done for this job" : null;
                c.Invalidate();
            }
        }

        // ---------- Step 4: run ----------
        void BuildRun() {
            pRun = Page();
            runHead = L("Running", Theme.H2, Theme.Text, 0, 0, 724, 32);
            elapsed = L("", Theme.H2, Theme.Accent, 724, 0, W - 724, 32);
            elapsed.TextAlign = ContentAlignment.TopRight;
            runSub = L("", Theme.Small, Theme.Muted, 0, 36, W, 20);

            var prog = new Card { Location = new Point(0, 62), Size = new Size(W, 284) };
            fan = new FanProgress { Location = new Point(10, 12), Size = new Size(W - 20, 260) };
            prog.Controls.Add(fan);

            rows = new ReviewRows { Location = new Point(0, RowsY), Width = W };
            detailsBtn = B("Show details", BtnKind.Ghost, 0, 0, 150);
            // The toggle between rows and log is saved, so the choice holds for later runs.
            detailsBtn.Click += (s, e) => { us.showLog = !us.showLog; us.Save(); Relayout(); };
            anotherBtn = B("+  Start another job", BtnKind.Secondary, 0, 0, 200);
            anotherBtn.Click += (s, e) => GoAnother();
            cancelBtn = B("Cancel", BtnKind.Secondary, 0, 0, 120);
            cancelBtn.Click += (s, e) => CancelRun();
            openBtn = B("Open folder", BtnKind.Secondary, 0, 0, 160);
            // Opens the viewed run's folder, or the review root when there is none.
            openBtn.Click += (s, e) => OpenFolder(view != null && view.Out != null ? view.Out : ReviewRoot());
            doneBtn = B("Done", BtnKind.Primary, 0, 0, 130);
            doneBtn.Visible = false;
            doneBtn.Click += (s, e) => DoneWith(view);

            logCard = new Card { Fill = Color.FromArgb(11, 14, 18) };
            log = new RichTextBox { ReadOnly = true, BackColor = Color.FromArgb(11, 14, 18), ForeColor = Theme.Muted,
                Font = Theme.Mono, BorderStyle = BorderStyle.None, Location = new Point(14, 10) };
            logCard.Controls.Add(log);
            DarkMode.Scrollbars(log, false);

            rows.Open += it => OpenFile(it.File);
            pRun.Controls.AddRange(new Control[] { runHead, elapsed, runSub, prog, rows, detailsBtn, anotherBtn, cancelBtn, openBtn, doneBtn, logCard });
            pRun.Resize += (s, e) => Relayout();
        }

        void Relayout() {
            if (rows == null) return;
            // The button row sits 42 pixels above the bottom, but never above y 400. Example: a
            // 600-pixel-high page puts it at 558.
            int barY = Math.Max(400, pRun.ClientSize.Height - 42);   // the bottom button row
            rows.Location = new Point(0, RowsY); rows.Fit(); rows.Visible = !us.showLog;
            logCard.Location = new Point(0, RowsY);
            // The log fills the space from RowsY down to 12 pixels above the buttons.
            logCard.Size = new Size(W, barY - 12 - RowsY);
            log.Size = new Size(logCard.Width - 28, logCard.Height - 20);
            logCard.Visible = us.showLog;
            detailsBtn.Text = us.showLog ? "Show progress" : "Show details";
            detailsBtn.Location = new Point(0, barY);
            bool run = view != null && view.Running;
            anotherBtn.Location = new Point(detailsBtn.Right + 10, barY);
            // Start another job shows only while a real (not demo) run is in view.
            anotherBtn.Visible = run && !view.IsDemo;
            doneBtn.Visible = view != null && !view.Running;
            int rx = W; // right edge left over
            // Right-side buttons are placed leftwards from W with 10-pixel gaps: Done if shown,
            // then Open folder, then Cancel.
            if (doneBtn.Visible) { doneBtn.Location = new Point(rx - doneBtn.Width, barY); rx -= doneBtn.Width + 10; }
            openBtn.Location = new Point(rx - openBtn.Width, barY); rx -= openBtn.Width + 10;
            cancelBtn.Location = new Point(rx - cancelBtn.Width, barY); cancelBtn.Visible = run;
            cancelBtn.Enabled = run && !view.Cancelling;
            // Open folder shows during a real run, or after a finish once something was saved.
            openBtn.Visible = view != null && (run ? !view.IsDemo : view.Ok > 0);
        }

        // Clicking the report name opens the file itself (or a folder in Explorer).
        static void OpenFolder(string p) { try { Directory.CreateDirectory(p); Process.Start("explorer.exe", "\"" + p + "\""); } catch { } }
        /// <summary>
        /// A folder opens in Explorer and a file opens with its associated program. Null or missing
        /// paths do nothing.
        /// </summary>
        static void OpenFile(string f) { try { if (f != null && Directory.Exists(f)) Process.Start("explorer.exe", "\"" + f + "\""); else if (f != null && File.Exists(f)) Process.Start(new ProcessStartInfo(f) { UseShellExecute = true }); } catch { } }

        /// <summary>
        /// A job counts as running when a running slot holds the same object or the same work
        /// folder, compared without case. That also catches a restored copy of a running job.
        /// </summary>
        bool IsRunning(Job j) { return j != null && slots.Any(s => s.Running && s.Job != null && (s.Job == j || string.Equals(s.Job.Work, j.Work, StringComparison.OrdinalIgnoreCase))); }

        void AddSlot(RunSlot s) {
            var done = slots.Where(x => !x.Running).ToList();
            // Finished slots are trimmed, oldest first in list order, until four or fewer remain
            // before the new one is added. Running slots are never removed.
            while (done.Count >= 5) { slots.Remove(done[0]); done.RemoveAt(0); }
            slots.Add(s);
            ShowSlot(s);
            jobsPill.Flash(Theme.Accent);
            // The poll timer starts with each new slot, and TickRun stops it once nothing runs.
            uiTick.Start();
            if (CueOn) {
                cue.Mood(1, 2.5);
                var q = Quips.Pick("start", Quips.Start);
                // A demo gets its own line, and the picked quip is not used.
                if (s.IsDemo) { cue.Say("Demo time!", "Watch the duct fill up. This one takes five seconds.", 8); return; }
                cue.Say(q[0], Quips.Fill(q[1], s.Name, 0), 9);
            }
        }

        void ShowSlot(RunSlot s) {
            // Slots that were already removed by DoneWith or trimming are ignored.
            if (s == null || !slots.Contains(s)) return;
            view = s;
            runHead.Text = s.Head; runSub.Text = s.Line;
            // A running slot shows its live clock. A finished slot shows the time it took.
            elapsed.Text = (s.Running ? s.Clock.Elapsed : s.Took).ToString("h\\:mm\\:ss");
            fan.Jump(s.FanTarget, s.FanDone, s.FanFailed, s.FanStatus);
            // The rows share the slot's Item objects, so later changes to them show on the next
            // repaint.
            rows.Items.Clear(); rows.Items.AddRange(s.Items);
            log.Clear();
            // The stored log is replayed into the box with its colours.
            foreach (var e in s.Lines) AppendLog(e.Key, e.Value);
            if (!s.Running) s.Seen = true;
            ShowPage(pRun, 3);
            Relayout(); rows.Invalidate();
            UpdateJobs();
            if (!s.Running) doneBtn.Focus();
        }

        void AppendLog(string s, int kind) {
            log.SelectionStart = log.TextLength; log.SelectionColor = Theme.Kind(kind);
            log.AppendText(s + Environment.NewLine);
            // Once the box holds more than 400,000 characters, the first 100,000 are cut.
            if (log.TextLength > 400000) { log.Select(0, 100000); log.SelectedText = ""; }
            log.SelectionStart = log.TextLength; log.ScrollToCaret();
        }

        void SlotLog(RunSlot slot, string s, int kind) {
            // Job threads call this. The call is re-posted to the UI thread, and dropped if the
            // form can no longer take it.
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SlotLog(slot, s, kind))); } catch { } return; }
            slot.Lines.Add(new KeyValuePair<string, int>(s, kind));
            // Above 6000 stored lines, the oldest 1000 are dropped.
            if (slot.Lines.Count > 6000) slot.Lines.RemoveRange(0, 1000);
            if (slot == view) AppendLog(s, kind);
        }

        void SlotRow(RunSlot slot, Role r, string status, RunState state) {
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SlotRow(slot, r, status, state))); } catch { } return; }
            foreach (ReviewRows.Item it in slot.Items)
                if (it.Role.Key == r.Key) {
                    it.State = state; it.Status = status; it.File = null;
                    if (status.StartsWith("Saved: ") && slot.Job != null) {
                        string fname = status.Substring(7); int cut = fname.IndexOf("  ·", StringComparison.Ordinal);
                        it.File = Path.Combine(slot.Job.Out, cut > 0 ? fname.Substring(0, cut) : fname);
                        it.Status = "Ready" + (cut > 0 ? fname.Substring(cut) : "");
                    }
                }
            // Only the viewed slot is repainted.
            if (slot == view) rows.Invalidate();
        }

        void TickSlot(RunSlot s) {
            if (s.Job == null) return;
            // The document text is scanned once per slot, after preparation has ended, 3 seconds
            // in, and once extracted PDF*.txt files exist.
            if (!s.Sniffed && !s.Job.Preparing && s.Clock.Elapsed.TotalSeconds > 3) {
                string textDir = Path.Combine(s.Job.Work, "text");
                if (Directory.Exists(textDir) && Directory.GetFiles(textDir, "PDF*.txt").Length > 0) {
                    s.Sniffed = true;
                    // The scan runs on the thread pool and its result is posted back to the UI
                    // thread.
                    Task.Run(() => Smell.Sniff(textDir)).ContinueWith(task => {
                        try { BeginInvoke(new Action(() => CueSmell(s, task.Result))); } catch { }
                    });
                }
            }
            string act;
            // Overall returns the whole job's progress fraction and sets the current activity
            // text.
            s.FanTarget = s.Job.Overall(out act);
            s.FanStatus = s.Cancelling ? "Stopping..." : act;
            foreach (var it in s.Items) {
                Job.RoleProg rp = s.Job.ProgOf(it.Role);
                it.Value = rp.Value;
                // The AI's own status line, until the row has settled into Ready/Failed/Cancelled
                if (!RunStates.IsEnded(it.State) && !rp.Ended) it.Status = rp.Activity;
            }
            double? left = s.Job.MinutesLeft();
            // Under 1.5 minutes left reads "almost done". Otherwise the minutes are rounded.
            // Example: 7.6 reads "about 8 min left".
            s.Line = s.Base + (left.HasValue ? "  ·  " + (left.Value < 1.5 ? "almost done" : "about " + (int)Math.Round(left.Value) + " min left") : "");
        }

        void TickRun() {
            // Demo slots are skipped because their own timer moves them.
            foreach (RunSlot s in slots.Where(x => x.Running && !x.IsDemo)) TickSlot(s);
            if (view != null && view.Running) {
                if (!view.IsDemo) { fan.Target = view.FanTarget; fan.Status = view.FanStatus; runSub.Text = view.Line; rows.Invalidate(); }
                elapsed.Text = view.Clock.Elapsed.ToString("h\\:mm\\:ss");
            }
            UpdateJobs();
            // The timer stops once no slot is running, and AddSlot starts it again.
            if (!slots.Any(x => x.Running)) uiTick.Stop();
        }

        void UpdateJobs() {
            jobsPill.Set(slots.Count(s => s.Running), slots.Count(s => !s.Running));
        }

        // Live lines for the jobs popover: %, type, elapsed; then took, reports saved.
        List<JobsPopup.Entry> JobEntries() {
            return slots.Select(s => {
                int n = s.Roles.Count;
                // A running line shows the progress capped at 100%. Example: 0.426 shows "43%".
                string line = s.Running
                    ? (s.Cancelling ? "Stopping" : ((int)Math.Round(Math.Min(1, s.FanTarget) * 100)) + "%") + "  ·  " + (s.Sub ? "submittal" : n == 1 ? s.Roles[0].Nice : n + " searches") + "  ·  " + s.Clock.Elapsed.ToString("h\\:mm\\:ss")
                    : (s.Cancelled ? "Stopped  ·  " : "") + s.Ok + " of " + n + (s.Sub ? " submittal" : n == 1 ? " report" : " reports") + " saved  ·  took " + s.Took.ToString("h\\:mm\\:ss");
                // State 0 is running, 1 is finished with every report and not stopped, and 2 is
                // anything else.
                return new JobsPopup.Entry { Title = s.Name + (s.IsDemo ? "  (demo)" : ""), Line = line, Value = s.Running ? s.FanTarget : 1,
                    State = s.Running ? 0 : (s.Ok == n && !s.Cancelled ? 1 : 2), Current = s == view && pRun.Visible };
            }).ToList();
        }

        void ShowJobs() {
            if (slots.Count == 0) return;
            // A copy is taken so the popover's row indexes still match after slots change.
            var shown = slots.ToList(); // same order as the popover's rows
            var pop = new JobsPopup(jobsPill, JobEntries, i => {
                // A negative index stands for the popover's start-another entry.
                if (i < 0) { GoAnother(); return; }
                if (i < shown.Count) ShowSlot(shown[i]);
            });
            pop.Show(this);
        }

        void GoAnother() {
            // While a demo runs, this only switches pages.
            if (demo && slots.Any(s => s.Running && s.IsDemo)) { ShowPage(pPick, 2); return; }
            ShowPage(pPick, 2); UpdateReady(); jobName.Box.Focus();
            if (slots.Any(s => s.Running)) {
                jobsPill.Flash(Theme.Accent);
                if (CueOn) cue.Say("Your job keeps running", "Find it with the button at the top right any time. Start the next one here.", 7);
                else ShowToastTop("Your job keeps running", "Find it up here any time. Start the next one below.");
            }
        }

        void ShowToastTop(string title, string text) {
            toast.Location = new Point(ClientSize.Width - toast.Width - 96, 74);
            toast.Show(title, text, Theme.Accent, "", null, 6);
        }

        void ShowToastDone(RunSlot s, bool ok, string title, string text) {
            toast.Location = new Point(ClientSize.Width - toast.Width - 96, 74);
            toast.Show(title, text, ok ? Theme.Good : Theme.Bad, "View", () => ShowSlot(s), 10);
        }

        // Done with this slot: load its job back onto the Searches page, so the
        // next search can run on it without reading the documents again.
        void DoneWith(RunSlot s) {
            // With no slot, Done just returns to the pick page.
            if (s == null) { ShowPage(pPick, 2); return; }
            if (s.Running) return; // use Cancel to stop a running slot
            if (!s.IsDemo && s.Job != null) {
                var j = s.Job;
                string typed = U.SafeName(jobName.Box.Text);
                // The user is asked only when a different name is typed and files are listed.
                bool conflict = typed != "" && typed != j.Name && files.Rows.Count > 0;
                if (!conflict || AskDialog.Ask(this, "Load this job?", "The Searches page has another job filled in (" + jobName.Box.Text.Trim() + "). Load " + j.Name + " in its place?", "Load " + U.Clip(j.Name, 24), "Keep mine")) {
                    // The job loaded before is cleaned up in the background, unless it is this job
                    // or still running.
                    if (pickJob != null && pickJob != j && !IsRunning(pickJob)) {
                        Job old = pickJob;
                        Task.Run(() => old.Cleanup());
                    }
                    pickJob = j; jobName.Box.Text = j.Name;
                    files.SetRows(j.Inputs.Select(RowList.ForPath));
                    SyncHint();
                    notes.Box.Text = j.Notes ?? "";
                    RoleBadges(j);
                    settingAll = true;
                    // Searches from this run that are not yet finished are checked again for a
                    // retry. Nothing is checked when the run was stopped.
                    foreach (var c in roleCards) c.Checked = s.Roles.Contains((Role)c.Tag) && !j.Done.Contains(((Role)c.Tag).Key) && !s.Cancelled;
                    settingAll = false;
                    selectAll.Checked = roleCards.All(c => c.Checked);
                }
            }
            // The slot is dropped from the list, and the run page forgets it if it was in view.
            slots.Remove(s);
            if (view == s) view = null;
            UpdateJobs();
            UpdateReady();
            ShowPage(pPick, 2);
        }

        void ResetPick() {
            // Clears the job, files, name and notes but leaves the checks and the mode as they
            // are.
            pickJob = null; files.SetRows(new RowList.Row[0]); SyncHint();
            jobName.Box.Text = ""; notes.Box.Text = "";
            RoleBadges(null);
            UpdateSaveTo(); UpdateReady();
        }

        async void StartRun() {
            // Demo mode always runs as a review.
            bool sub = SubMode && !demo;
            var roles = sub ? new List<Role> { Role.Submittal } : roleCards.Where(c => c.Checked).Select(c => (Role)c.Tag).ToList();
            if (roles.Count == 0) { AskDialog.Ask(this, "Nothing checked", "Check at least one AI Search to run.", "OK", "Close"); return; }
            if (sub && files.Rows.Count == 0) { AskDialog.Ask(this, "Add the documents", "Add the manufacturer cut sheets and the job's spec section first.", "OK", "Close"); return; }
            // The name is cleaned first, so a name made only of characters that are not allowed
            // counts as empty.
            string name = U.SafeName(jobName.Box.Text);
            if (name == "") { AskDialog.Ask(this, "Job name", "Enter a job name first.", "OK", "Close"); jobName.Box.Focus(); return; }

            if (demo) {
                // Only one demo can run at a time. A demo with no files gets the samples.
                if (slots.Any(s => s.Running && s.IsDemo)) { AskDialog.Ask(this, "Demo running", "The demo is already running. Find it in the jobs list at the top right.", "OK", "Close"); return; }
                if (files.Rows.Count == 0) AddDemoFiles();
                RunDemo(roles, name); return;
            }
            // A review with no files can still run after confirming. Submittal mode was already
            // refused above.
            if (files.Rows.Count == 0 && !AskDialog.Ask(this, "No documents", "No plans or specs were added. Run anyway?", "Run anyway", "Go back")) return;
            // The data notice is asked until it is accepted once.
            if (!us.dataNoticeAccepted) {
                if (!AskDialog.Ask(this, "Documents go to the AI", "The AI you pick (Anthropic or OpenAI) will process these project documents. Confirm your company's data rules allow this. (Asked once.)", "I confirm", "Cancel")) return;
                us.dataNoticeAccepted = true;
            }

            // The AI comes from the choose page and must still be installed and signed in.
            Provider ai = rClaude.Checked ? claude : codex;
            if (ai.Exe == null || !ai.SignedIn) { AskDialog.Ask(this, "Not signed in", ai.Label + " is not signed in.", "OK", "Close"); return; }
            if (sub) { us.preparedBy = subBy.Box.Text.Trim(); us.Save(); }
            else { us.lastTools = string.Join(",", roles.Select(r => r.Key)); us.Save(); }

            string[] inputs = files.Rows.Select(r => r.Key).ToArray();
            Job job = pickJob;
            // The same job with all of its documents still listed picks up where it left off.
            bool resuming = job != null && job.Name == name
                && Directory.Exists(job.Work) && job.Inputs.All(x => inputs.Contains(x));
            if (resuming && IsRunning(job)) { AskDialog.Ask(this, "Still running", name + " is still running. Wait for it to finish (watch it from the jobs list at the top right), then run the next search on it.", "OK", "Close"); return; }

            if (resuming) {
                // New documents are added only after the user agrees.
                string[] added = inputs.Where(x => !job.Inputs.Contains(x)).ToArray();
                if (added.Length > 0) {
                    if (!AskDialog.Ask(this, "Add to this job?", added.Length + " new document(s) will be added to " + name + ". The first search updates the fact sheet with what they change; earlier reports move to 'Earlier versions'.", "Add and run", "Go back")) return;
                    job.AddDocuments(added);
                }
                // Keep stays on once any run of this job asked for it.
                job.Ai = ai; job.CleanedUp = false; job.KeepWork = job.Keep = keepWork.Checked || job.Keep;
            }
            if (!resuming) {
                // A different job (or none): clean up the old one and make the new job's folders.
                if (job != null && !IsRunning(job)) { Job old = job; await Task.Run(() => old.Cleanup()); }

                // Time plus six GUID hex digits gives each run its own work folder, even for
                // starts in the same second.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                job = new Job { Ai = ai, Name = name, Inputs = inputs, KeepWork = keepWork.Checked };
                job.Out = Path.Combine(ReviewRoot(), name + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
                job.Work = Path.Combine(U.AppData, "jobs", stamp);
            }
            // Notes, model, effort and submittal fields are copied into the job on every run,
            // resumed or new.
            job.Notes = notes.Box.Text.Trim();
            job.ClaudeModel = us.claudeModel; job.CodexEffort = us.codexEffort;
            job.SubTo = subTo.Box.Text.Trim(); job.SubBy = subBy.Box.Text.Trim(); job.SubNo = subNo.Box.Text.Trim();
            // The job asks from its own thread. Invoke blocks it until the user answers on the UI
            // thread.
            job.Confirm = (t, q) => (bool)Invoke(new Func<bool>(() => AskDialog.Ask(this, t, q, "Run it anyway", "Skip it")));
            var mySlot = new RunSlot { Job = job, Roles = roles, Name = name, Sub = sub, Out = job.Out };
            // Log and row updates from the job go to this run's slot only.
            job.Log = (text, kind) => SlotLog(mySlot, text, kind);
            job.Row = (r, st, state) => SlotRow(mySlot, r, st, state);
            foreach (var r in roles) mySlot.Items.Add(new ReviewRows.Item { Role = r, Tint = RoleTint(r) });
            mySlot.Head = "On it! " + (sub ? "Building the submittal" : roles.Count != 1 ? "Running " + roles.Count + " AI Searches" : "Running the " + roles[0].Nice + " search");
            mySlot.Base = mySlot.Line = name + "  ·  " + job.AiLine;
            AddSlot(mySlot);
            foreach (var r in roles) Usage.Track(sub ? "submittal started" : "ai search started", r.Nice, name + "  ·  " + job.AiLine + (files.Rows.Count > 0 ? "  ·  " + files.Rows.Count + " document(s)" : ""));
            // The pick page is cleared so the next job can be set up while this one runs.
            ResetPick();
            // The job runs off the UI thread, and the code after the await runs back on the UI
            // thread.
            await Task.Run(() => job.RunRoles(roles));
            // A last tick captures the final progress before the slot is closed.
            TickSlot(mySlot);
            mySlot.Running = false; mySlot.Took = mySlot.Clock.Elapsed;
            // Success counts only the requested searches that are now in the job's finished list.
            int ok = roles.Count(r => job.Done.Contains(r.Key));
            mySlot.Ok = ok; mySlot.Cancelled = job.Cancelled;
            mySlot.FanTarget = 1; mySlot.FanDone = !job.Cancelled && ok > 0; mySlot.FanFailed = job.Cancelled || ok == 0;
            mySlot.FanStatus = job.Cancelled ? (ok > 0 ? "Stopped. The reports already saved are in the folder." : "Stopped. Nothing was saved.") : (ok != roles.Count ? (ok <= 0 ? "No report was saved. The row below says why." : ok + " of " + roles.Count + " reports saved. The rows below say what happened.") : (sub ? "All done! The submittal passed every check and is saved." : "All done! Every report passed the check and is saved."));
            // Example: 3 searches with 2 saved and not stopped gives "Finished, with a hiccup" and
            // "2 of 3 reports saved".
            mySlot.Head = job.Cancelled ? "Stopped" : (ok == roles.Count ? (sub ? "Your submittal is ready!" : "Your reports are ready!") : "Finished, with a hiccup");
            mySlot.Line = ok > 0 ? "Saved in Desktop  ›  AI REVIEW  ›  " + Path.GetFileName(job.Out) : name + "  ·  " + job.AiLine;
            Finished(mySlot, ok == roles.Count && !job.Cancelled,
                job.Cancelled ? name + " stopped" : ok == roles.Count ? name + " is done" : name + " finished with a hiccup",
                ok + " of " + roles.Count + (sub ? " submittal" : " report(s)") + " saved." + (mySlot.Took.TotalMinutes >= 1 ? " Took " + (int)Math.Round(mySlot.Took.TotalMinutes) + " min." : ""));
            // Work files are tidied only after the result has been shown.
            await Task.Run(() => job.Cleanup()); // tidy this run's work files, now that its reports are saved
        }

        void Finished(RunSlot s, bool ok, string title, string text) {
            s.Running = false;
            // Took is set here only when the caller has not set it, as on the demo path.
            if (s.Took == TimeSpan.Zero) s.Took = s.Clock.Elapsed;
            // on means this run is in view. active also needs the window to have focus, and only
            // then does the folder open by itself.
            bool on = view == s && pRun.Visible, active = on && ActiveForm == this;
            if (view == s) ShowSlotQuiet(s);
            if (on) s.Seen = true;
            UpdateJobs();
            jobsPill.Flash(ok ? Theme.Good : Theme.Bad);
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            if (CueOn) {
                cue.Mood(ok ? 1 : 2, 8);
                string n = s.Ok + " of " + s.Roles.Count;
                // Lines are chosen in this order: stopped, demo, all saved (fast under 10
                // minutes), partly saved, nothing saved.
                string[] q = s.Cancelled ? new[] { "Stopped.", "{name} was stopped. Reports already saved stay saved." }
                    : s.IsDemo ? new[] { ok ? "Ta-da!" : "Hmm, a hiccup", title + ". " + text }
                    : ok ? Quips.Pick("done", s.Took.TotalMinutes < 10 ? Quips.DoneFast : Quips.DoneOk)
                    : s.Ok > 0 ? Quips.Pick("partial", Quips.DonePartial)
                    : Quips.Pick("none", Quips.DoneNone);
                // Null choices leave those buttons out. {n} is replaced before Fill.
                cue.Say(q[0], Quips.Fill(q[1].Replace("{n}", n), s.Name, 0), 0,
                    s.Ok > 0 && s.Out != null ? new Buddy.Choice("Open folder", () => OpenFolder(s.Out), true) : null,
                    !on ? new Buddy.Choice("Show me", () => ShowSlot(s), s.Ok == 0) : null,
                    ok ? null : new Buddy.Choice("What happened?", () => { ShowSlot(s); if (!us.showLog) { us.showLog = true; us.Save(); Relayout(); } }));
            } else if (!on) ShowToastDone(s, ok, title, text);
            Notify.Done(this, title, text, ok, () => ShowSlot(s));
            if (active && s.Ok > 0 && s.Out != null) OpenFolder(s.Out);
        }

        void ShowSlotQuiet(RunSlot s) {
            // Refreshes the run page in place, without replaying the log, switching pages or
            // marking the slot seen.
            runHead.Text = s.Head; runSub.Text = s.Line;
            elapsed.Text = s.Took.ToString("h\\:mm\\:ss");
            fan.Target = s.FanTarget; fan.Status = s.FanStatus;
            fan.Done = s.FanDone; fan.Failed = s.FanFailed; rows.Invalidate(); Relayout();
            if (pRun.Visible) doneBtn.Focus();
        }

        void CancelRun() {
            RunSlot s = view;
            if (s == null || !s.Running) return;
            if (s.IsDemo) {
                // A demo stops at once, with no confirmation.
                if (s.DemoTimer != null) s.DemoTimer.Stop();
                FinishDemo(s, true); return;
            }
            if (!AskDialog.Ask(this, "Stop now?", "Stop " + s.Name + "? Reports already saved stay saved.", "Stop", "Keep going")) return;
            s.Cancelling = true;
            Job j = s.Job;
            // CancelAll runs on the thread pool. StartRun finishes the slot when RunRoles returns.
            Task.Run(() => j.CancelAll());
            SlotLog(s, "Cancelling...", 3);
            s.FanStatus = fan.Status = "Stopping...";
            Relayout();
        }

        void OnClosing(object sender, FormClosingEventArgs e) {
            var running = slots.Where(s => s.Running && !s.IsDemo).ToList();
            if (running.Count > 0) {
                string q = running.Count == 1 ? running[0].Name + " is still running. Stop it and close?"
                    : running.Count + " jobs are still running (" + string.Join(", ", running.Select(s => s.Name)) + "). Stop them and close?";
                // Declining keeps the form open and the runs going.
                if (!AskDialog.Ask(this, "Close AI Search?", q, "Stop and close", "Keep going")) { e.Cancel = true; return; }
                // Running jobs are stopped on the UI thread before the cleanup below.
                foreach (var s in running) s.Job.CancelAll();
            }
            foreach (RunSlot s in slots) if (s.Job != null) s.Job.Cleanup();
            // The job loaded on the pick page is cleaned up too, unless a slot already covered it.
            if (pickJob != null && !slots.Any(s => s.Job == pickJob)) pickJob.Cleanup();
        }
    }
}
