/*
 * Builds the home window of a desktop PC help tool and starts it. Program startup reads the
 * arguments and opens either the full home window or a window holding only the incident guide, and
 * a named mutex keeps one window open per mode. The home window holds a dashboard panel whose
 * buttons raise a Navigate event with an action word. The window turns that word into a health
 * check, a guide page or a modal details window. Pages are created on first use, kept, and swapped
 * by visibility inside one content panel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace RenveZa
{
    /// <summary>
    /// A card-style button that draws its own rounded box, a line icon, a title and a smaller hint.
    /// The kind value, 0 to 3, picks both the icon colour and the icon shape.
    /// </summary>
    internal sealed class GuideButton : Button
    {
        private readonly string subtitle;
        private readonly int kind;
        private bool hover;
        internal GuideButton(string id, string title, string hint, int index)
        {
            // The hint is kept in subtitle for painting and also set as the accessible
            // description, so screen readers get the same text.
            Name = id; Text = title; AccessibleName = title; AccessibleDescription = subtitle = hint;
            UseMnemonic = false; kind = index; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            // The tab index set here is index + 1, but HomeDashboard sets it again to i + 3 after
            // adding the buttons.
            DoubleBuffered = true; Cursor = Cursors.Hand; TabStop = true; TabIndex = index + 1;
        }
        /// <summary>
        /// Each hover or focus change repaints the button, so the border switches between the teal
        /// 2-pixel active style and the thin line style.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Below these sizes the icon box and text offsets would overlap, so nothing is drawn.
            if (Width < 50 || Height < 40) return;
            Graphics g = e.Graphics; g.Clear(HomeStyle.Paper);
            // After BeginDrawing, coordinates are in layout units, so Width and Height are
            // converted with Units before any geometry is worked out.
            g.SmoothingMode = SmoothingMode.AntiAlias; DisplayScale.BeginDrawing(g);
            int width = DisplayScale.Units(Width), height = DisplayScale.Units(Height);
            // Keyboard focus only counts as active when focus cues are showing, so a mouse click
            // alone does not leave the highlight on.
            bool active = hover || (Focused && ShowFocusCues);
            using (GraphicsPath path = HomeStyle.Rounded(new RectangleF(1, 1, width - 3, height - 3), 12))
            using (Pen pen = new Pen(active ? HomeStyle.Teal : HomeStyle.Line, active ? 2 : 1))
            { g.FillPath(Brushes.White, path); g.DrawPath(pen, path); }
            // Every element is placed relative to this vertical centre, so the card content stays
            // centred at any row height.
            int center = height / 2;
            Color color = kind == 0 ? HomeStyle.Teal : kind == 1 ? Color.FromArgb(57, 87, 157)
                : kind == 2 ? Color.FromArgb(127, 79, 139) : Color.FromArgb(155, 90, 27);
            HomeStyle.Box(g, Color.FromArgb(25, color), 17, center - 22, 44, 44, 11);
            // The origin moves to x = 39, the middle of the 44-wide icon box that starts at 17, so
            // each icon is drawn around (0, 0).
            GraphicsState scaled = g.Save(); g.TranslateTransform(39, center);
            using (var pen = new Pen(color, 2) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (kind == 0) { g.DrawArc(pen, -12, -10, 24, 24, 151, 238); g.DrawLine(pen, 0, 2, 7, -5);
                    g.DrawLine(pen, -7, 7, 7, 7); g.DrawEllipse(pen, -2, 0, 4, 4); }
                if (kind == 1) { g.DrawRectangle(pen, -12, -10, 24, 17); g.DrawLine(pen, 0, 7, 0, 11);
                    g.DrawLine(pen, -6, 11, 6, 11);
                    g.DrawLines(pen, new[] {new Point(-8,-1), new Point(-4,-1), new Point(-2,-5), new Point(2,3),
                        new Point(4,-1), new Point(8,-1)}); }
                if (kind == 2) { g.DrawRectangle(pen, -12, 0, 24, 9);
                    g.DrawLines(pen, new[] { new Point(-12, 0), new Point(-8, -9), new Point(8, -9), new Point(12, 0) });
                    g.DrawLine(pen, 5, 4, 8, 4); }
                if (kind == 3) { g.DrawArc(pen, -10, -10, 20, 20, 195, 133); g.DrawArc(pen, -10, -10, 20, 20, 15, 133);
                    g.DrawLines(pen, new[] { new Point(9, -11), new Point(9, -5), new Point(3, -5) });
                    g.DrawLines(pen, new[] { new Point(-9, 11), new Point(-9, 5), new Point(-3, 5) }); }
                // The same pen draws the right-hand chevron in the subdued colour. Because the
                // origin is at 39, width - 69 lands the chevron at width - 30 on the card.
                pen.Color = HomeStyle.Sub;
                g.DrawLines(pen, new[] { new Point(width - 69, -5), new Point(width - 64, 0), new Point(width - 69, 5) });
            }
            g.Restore(scaled);
            // The text starts at 77, right of the icon box, and is width - 119 wide, which leaves
            // room for the chevron on the right.
            HomeStyle.Text(g, Text, HomeStyle.Title, HomeStyle.Ink, 77, center - 28, width - 119, 26, false);
            HomeStyle.Text(g, subtitle, HomeStyle.Small, HomeStyle.Sub, 77, center - 2, width - 119, 35, true);
        }
    }

    /// <summary>
    /// The scrolling start page. It lays out a banner, a heading, two detail buttons, four guide
    /// cards, a last-check button and a fictional-case button, and it reports every click as an
    /// action word.
    /// </summary>
    internal sealed class HomeDashboard : Panel
    {
        /// <summary>
        /// Raised with the clicked button and its action word. HomeForm uses the button to put
        /// focus back after a dialog closes.
        /// </summary>
        internal event Action<Button, string> Navigate;
        private readonly HomeBanner hero = new HomeBanner();
        private readonly Label heading = HomeStyle.Label("Get help with a problem", HomeStyle.Title, HomeStyle.Ink);
        /// <summary>
        /// Starts hidden with empty text. SetReport shows it once a health report exists.
        /// </summary>
        private readonly Button previous = HomeStyle.Action("lastHealth", "", false);
        private readonly Button device = HomeStyle.Action("deviceNav", "My PC & battery", false);
        private readonly Button driveStatus = HomeStyle.Action("driveStatusNav", "Drive health", false);
        private readonly Button example = HomeStyle.Action("fictionalCaseNav", "Try a fictional crash case", false);
        private readonly GuideButton[] guides = {
            new GuideButton("performanceNav", "My PC feels slow", "Check startup apps, CPU and memory.", 0),
            new GuideButton("incidentNav", "Crashes & freezes", "Review a blue screen, blackout or restart.", 1),
            new GuideButton("drivesNav", "Drives & storage", "Review free space and drive types.", 2),
            new GuideButton("updatesNav", "Windows Update", "Get help with an update that keeps failing.", 3)};
        /// <summary>
        /// The bottom of the guide grid, measured from the top of the content. The last-row buttons
        /// and the scroll height are placed from it.
        /// </summary>
        private int rowsHeight;

        internal HomeDashboard()
        {
            Name = "homeStart"; Dock = DockStyle.Fill; BackColor = HomeStyle.Paper; AutoScroll = true;
            DoubleBuffered = true; ResizeRedraw = true; SuspendLayout();
            Controls.Add(hero); Controls.Add(heading); Register(hero.Check, "check"); Register(hero.Demo, "sample");
            string[] actions = { "performance", "incident", "drives", "updates" };
            for (int i = 0; i < 4; i++) { Controls.Add(guides[i]); Register(guides[i], actions[i]); }
            Controls.Add(previous); Controls.Add(example);
            // The tab order runs device 1, drive status 2, guide cards 3 to 6, last check 7 and
            // fictional case 8.
            device.TabIndex = 1; device.AccessibleName = "My PC and battery";
            device.AccessibleDescription = "Read this PC's make, model, processor, memory and battery capacity if Windows provides them. Results stay on screen.";
            Controls.Add(device); Register(device, "device");
            driveStatus.TabIndex = 2;
            driveStatus.AccessibleDescription = "Read the health status Windows reports for physical drives. No files are opened and results stay on screen.";
            Controls.Add(driveStatus); Register(driveStatus, "driveStatus");
            for (int i = 0; i < guides.Length; i++) guides[i].TabIndex = i + 3;
            previous.Visible = false; previous.TabIndex = 7; example.TabIndex = 8;
            Register(previous, "previous"); Register(example, "fictional"); ResumeLayout();
        }
        /// <summary>
        /// Each button keeps its own action word through the closure. Clicks do nothing until
        /// someone subscribes to Navigate.
        /// </summary>
        private void Register(Button button, string action)
        { button.Click += delegate { if (Navigate != null) Navigate(button, action); }; }
        internal void FocusPrimary() { hero.Check.Focus(); }
        /// <summary>
        /// A null report hides the last-check button and sets the banner button back to its
        /// first-run wording. Otherwise the button shows the report's start time, for example "Last
        /// check  ·  3:05 PM".
        /// </summary>
        internal void SetReport(HealthReport report)
        { previous.Visible = report != null; previous.Text = report == null ? "" : "Last check  ·  " + report.Started.ToString("h:mm tt");
          hero.Check.Text = report == null ? "Check my PC" : "Check again"; }
        protected override void OnLayout(LayoutEventArgs e)
        { if (hero != null && guides != null && Controls.Contains(hero)) Arrange(); base.OnLayout(e); }
        private void Arrange()
        {
            // Content is capped at 1140 units and centred. For example, full = 1000 gives content
            // 940 and left 30, and full = 700 gives content 664, because the margin drops to 36
            // below 750.
            int full = DisplayScale.Units(ClientSize.Width); if (full < 200) return;
            int content = Math.Min(1140, full - (full < 750 ? 36 : 60)), left = (full - content) / 2;
            // AutoScrollPosition.Y is zero or negative, so adding it moves every control up as the
            // panel scrolls.
            int top = DisplayScale.Units(AutoScrollPosition.Y) + 23;
            // Below 695 units the cards stack in one column. For example, content 940 gives two
            // columns of (940 - 14) / 2 = 463.
            bool narrow = content < 695; int columns = (content < 695) ? 1 : 2; int width = (content - 14 * (columns - 1)) / columns;
            int rowHeight = narrow ? 87 : 96;
            SuspendLayout(); DisplayScale.SetLayoutBounds(hero, left, top, content, 202);
            // Both detail buttons grow to fit their measured text plus 32 units of padding, but
            // never go below 173 and 135.
            int actionWidth = Math.Max(173, DisplayScale.Units(TextRenderer.MeasureText(device.Text, device.Font).Width) + 32);
            int driveWidth = Math.Max(135, DisplayScale.Units(TextRenderer.MeasureText(driveStatus.Text, driveStatus.Font).Width) + 32);
            int actionsWidth = actionWidth + 10 + driveWidth;
            int linkHeight = Math.Max(37, DisplayScale.Units(device.Font.Height) + 16);
            int headingHeight = Math.Max(43, DisplayScale.Units(heading.Font.Height) + 14);
            // The heading moves onto its own full-width line when it cannot share a row with both
            // detail buttons. The buttons themselves stack full width only when even the pair does
            // not fit.
            bool headingAbove = content < actionsWidth + DisplayScale.Units(TextRenderer.MeasureText(heading.Text, heading.Font).Width) + 20;
            bool actionsAbove = content < actionsWidth;
            DisplayScale.SetLayoutBounds(heading, left, top + 214, headingAbove ? content : content - actionsWidth - 10, headingHeight);
            int actionsTop = 216 + (headingAbove ? headingHeight : 0);
            // If the buttons stack, the drive-status button goes one link height plus 8 lower.
            // Otherwise guidesTop equals actionsTop and both buttons sit on one row.
            int guidesTop = actionsTop + (actionsAbove ? linkHeight + 8 : 0);
            DisplayScale.SetLayoutBounds(device, headingAbove ? left : left + content - actionsWidth, top + actionsTop,
                actionsAbove ? content : actionWidth, linkHeight);
            DisplayScale.SetLayoutBounds(driveStatus, actionsAbove ? left : headingAbove ? left + actionWidth + 10 : left + content - driveWidth,
                top + guidesTop, actionsAbove ? content : driveWidth, linkHeight);
            // The grid starts below whichever ends lower, the heading or the buttons. With the
            // default sizes both give 262, that is 214 + 43 + 5 and 216 + 37 + 9.
            int gridTop = Math.Max(214 + headingHeight + 5, guidesTop + linkHeight + 9);
            for (int i = 0; i < 4; i++) DisplayScale.SetLayoutBounds(guides[i], left + i % columns * (width + 14),
                top + gridTop + i / columns * (rowHeight + 12), width, rowHeight);
            // 4 / columns is the row count, 2 or 4. With two columns and rows of 96, the grid
            // takes 2 × 108 = 216 units.
            rowsHeight = gridTop + 4 / columns * (rowHeight + 12);
            DisplayScale.SetLayoutBounds(previous, left, top + rowsHeight + 5, 198, 36);
            DisplayScale.SetLayoutBounds(example, left + content - 222, top + rowsHeight + 5, 222, 36);
            // The scroll height covers the grid, the 36-unit bottom buttons and a margin,
            // converted back to pixels for AutoScrollMinSize.
            AutoScrollMinSize = new Size(0, DisplayScale.Pixels(rowsHeight + 81)); ResumeLayout(false);
        }
    }

    /// <summary>
    /// The main window. It has a header with a back button and a content panel that shows the
    /// dashboard or one cached page at a time.
    /// </summary>
    internal sealed class HomeForm : Form
    {
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly HomeDashboard landing;
        private readonly Button back = HomeStyle.Action("backHome", "Back to home", false);
        private readonly Font uiFont = new Font("Segoe UI", 10);
        private readonly HealthScan engine;
        /// <summary>
        /// Pages are null until first opened, then reused, so their state survives moving back and
        /// forth.
        /// </summary>
        private HealthPage check; private UpdatePage updates; private DrivesPage drives;
        private IncidentPage incident; private IncidentPage fictionalCase; private PerformancePage performance;
        /// <summary>
        /// lastChoice is the dashboard button that opened the current page and gets focus back on
        /// return. fromResults means the back button leads to the health results, not the
        /// dashboard.
        /// </summary>
        private Button lastChoice; private bool fromResults;
        public HomeForm() : this(null) {}
        internal HomeForm(HealthScan scan)
        {
            // With no scan passed in, the window builds its own.
            engine = scan ?? new HealthScan(null, 16000);
            Name = "HomeForm"; Text = "T's PC Assist"; Font = uiFont; BackColor = HomeStyle.Paper; ForeColor = HomeStyle.Ink;
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1024, 742); MinimumSize = new Size(650, 510);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            HomeHeader header = new HomeHeader(back) { Dock = DockStyle.Top, Height = DisplayScale.Pixels(64) };
            Controls.Add(content); Controls.Add(header);
            landing = new HomeDashboard();
            // Minimising the window clears the performance page's program list.
            Resize += delegate { if (WindowState == FormWindowState.Minimized && performance != null) performance.ClearPrograms(); };
            content.Controls.Add(landing);
            landing.Navigate += delegate(Button button, string action) {
                if (action == "device" || action == "driveStatus")
                {
                    // The device and drive windows are modal and disposed when closed. They do not
                    // change the current page, so lastChoice is left alone.
                    using (Form window = action == "device" ? (Form)new DeviceWindow() : new DriveStatusWindow()) window.ShowDialog(this);
                    // The form may have been closed while the dialog was open, so focus is
                    // restored only if it still exists and the button can take focus.
                    if (!IsDisposed && button.CanFocus) button.Focus();
                    return;
                }
                lastChoice = button;
                if (action == "check" || action == "sample" || action == "previous") OpenHealth(action);
                else OpenGuide(action, false);
            };
            back.Click += delegate {
                // When a guide was opened from the results, the first press goes back to the
                // results and resets the label. The next press goes home.
                if (fromResults && check != null)
                {
                    fromResults = false; SwitchTo(check); back.Text = "Back to home"; check.FocusRow();
                }
                else ShowLanding();
            };
            DisplayScale.Fit(this, false); ShowLanding();
        }
        private void OpenHealth(string action)
        {
            // Handlers are attached only when the page is first created, so reopening it never
            // adds duplicates.
            if (check == null)
            {
                check = new HealthPage(engine);
                check.Guide += delegate(string key) { OpenGuide(key, true); };
                check.Changed += delegate(HealthReport report) { landing.SetReport(report); };
                check.Stopped += ShowLanding;
            }
            // A health action always returns to home, so fromResults is cleared here.
            fromResults = false; SwitchTo(check); back.Text = "Back to home"; back.Visible = true;
            if (action == "check") check.StartScan();
            else if (action == "sample") check.ShowSample();
            else check.ShowLast();
        }
        private void OpenGuide(string key, bool returnToResults)
        {
            Control target;
            if (key == "updates") { if (updates == null) updates = new UpdatePage(); updates.Name = "updatePage"; target = updates; }
            else if (key == "drives") { if (drives == null) drives = new DrivesPage(); drives.Name = "drivesPage"; target = drives; }
            else if (key == "performance") { if (performance == null) performance = new PerformancePage(
                delegate { return engine.SampleMemory(); }, CpuProbe.Sample, null); performance.Name = "performancePage"; target = performance; }
            else if (key == "incident")
            { if (incident == null) incident = new IncidentPage();
              // A time from the results is passed only when the guide was opened from them. In
              // that case check is already set, because only its Guide event passes true.
              incident.OfferEventTime(returnToResults ? check.SelectedEvent : null);
              incident.Name = "incidentPage"; target = incident; }
            else if (key == "fictional") { if (fictionalCase == null) fictionalCase = new IncidentPage(true) { Name = "fictionalCasePage" }; target = fictionalCase; }
            else throw new ArgumentException("Unknown guide.");
            fromResults = returnToResults;
            back.Text = fromResults ? "Back to results" : "Back to home"; SwitchTo(target); back.Visible = true;
            if (key == "fictional") fictionalCase.OpenLandingExample();
            else target.SelectNextControl(null, true, true, true, false);
        }
        private void SwitchTo(Control page)
        {
            // Leaving the performance page clears its program list, just as minimising does.
            if (performance != null && !ReferenceEquals(page, performance)) performance.ClearPrograms();
            content.SuspendLayout();
            foreach (Control item in content.Controls) if (!ReferenceEquals(item, page)) item.Visible = false;
            // A page with no parent is being shown for the first time. It is sized, docked and
            // added only once, and later visits just toggle visibility.
            if (page.Parent == null)
            {
                if (page is UserControl) DisplayScale.SizeControls(page);
                page.Dock = DockStyle.Fill; content.Controls.Add(page);
            }
            page.Visible = true; page.BringToFront(); content.ResumeLayout(true);
        }
        private void ShowLanding()
        {
            // Going home stops any health scan that is running.
            if (check != null) check.Stop();
            fromResults = false; SwitchTo(landing); back.Visible = false;
            // Focus goes back to the button that opened the page if it is still visible. Otherwise
            // the banner's check button gets focus.
            if (lastChoice != null && lastChoice.Visible) lastChoice.Focus(); else landing.FocusPrimary();
        }
        /// <summary>
        /// The form's own font is disposed after the base dispose, once the controls that use it
        /// are gone.
        /// </summary>
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) uiFont.Dispose(); }
    }

    internal static class HomeProgram
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exactly one argument, --assessment in any letter case, selects the read-only mode.
            // Any other argument list gets a message and the program ends.
            bool incidentOnly = args.Length == 1 &&
                string.Equals(args[0], "--assessment", StringComparison.OrdinalIgnoreCase);
            if (args.Length != 0 && !incidentOnly)
            {
                MessageBox.Show("Open T's PC Assist without arguments for all guides, " +
                    "or use --assessment for the read-only incident guide.",
                    "T's PC Assist", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool createdNew;
            // Each mode has its own mutex name, so one of each can run at once. The Local\ prefix
            // limits the check to the current session.
            string name = incidentOnly ? @"Local\RenveZa.Home.Assessment.1"
                : @"Local\RenveZa.Home.Guides.1";
            using (Mutex instance = new Mutex(true, name, out createdNew))
            {
                // The mutex already exists, so another window of this mode is open. This one ends
                // without a second window.
                if (!createdNew)
                {
                    MessageBox.Show(incidentOnly
                        ? "A read-only assessment is already open. Switch to that window to continue."
                        : "T's PC Assist is already open. Switch to its window to continue your guide.",
                        "T's PC Assist", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The mutex is owned by this thread, and Application.Run blocks on the same
                // thread, so the release in finally happens from its owner after the window
                // closes.
                try { using (Form window = incidentOnly ? AssessmentWindow() : new HomeForm()) Application.Run(window); }
                finally { instance.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Builds the read-only window. It holds only an incident page, without the dashboard,
        /// header or back button.
        /// </summary>
        internal static Form AssessmentWindow()
        {
            Form window = new Form { Name = "assessmentWindow",
                Text = "T's PC Assist | Read-only assessment", AutoScaleMode = AutoScaleMode.Dpi,
                StartPosition = FormStartPosition.CenterScreen, Size = new Size(920, 715),
                MinimumSize = new Size(650, 510) };
            Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The icon is set only when one was found, so the form's default stays otherwise.
            if (icon != null) window.Icon = icon;
            window.Font = SystemFonts.MessageBoxFont;
            window.Controls.Add(new IncidentPage());
            DisplayScale.Fit(window, true);
            return window;
        }
    }
}
