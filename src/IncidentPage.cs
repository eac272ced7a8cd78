/*
 * Builds the incident review page. The user picks a symptom and a local time, or a custom date
 * range. The page turns that into a UTC window and reads Windows records on a background task
 * through capture functions passed to CheckLocal. It then writes a plain-language summary into a
 * read-only box. Nearly every input change calls ClearResult, which bumps a revision counter so
 * that a scan finishing after the inputs changed is discarded. Window and StartupWindow check
 * times, SummaryWithStartup and RangeSummary build the text, and Present prepares a CaseHandoff
 * for the ZIP preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa {
    /// <summary>
    /// Serves both the live review and, when built with exampleOnly, a read-only fictional case.
    /// The static Window, Summary and RangeSummary helpers need no instance and take all their
    /// inputs as arguments.
    /// </summary>
    internal sealed class IncidentPage : UserControl {
        private static readonly Color Ink = Color.FromArgb(27, 51, 55);
        private static readonly Color Teal = Color.FromArgb(20, 90, 86);
        /// <summary>
        /// Case built by Present for the text now shown. It is null whenever no result is shown or
        /// preparing it failed, and the handoff button stays disabled while it is null.
        /// </summary>
        private CaseHandoff caseForTechnician;
        /// <summary>
        /// Local time last offered by OfferEventTime. It is set only while the recorded-time button
        /// is visible and is cleared on every OfferEventTime call.
        /// </summary>
        private DateTimeOffset? suggested;
        /// <summary>
        /// Question wording that OfferEventTime restores. RangeAsk replaces it while Custom time
        /// range is checked.
        /// </summary>
        private const string Ask = "What happened, and about when? Use the time on this PC's clock.";
        private const string RangeAsk = "What happened? Choose the dates and times to check on this PC.";
        /// <summary>
        /// Fixed at construction. When true, the inputs and buttons stay hidden, and the scan,
        /// range, event-time and layout handlers return early.
        /// </summary>
        private readonly bool exampleOnly;
        private readonly ComboBox symptom = new ComboBox();
        private readonly DateTimePicker time = new DateTimePicker();
        private readonly ComboBox repeated = new ComboBox();
        private readonly CheckBox customRange = new CheckBox { Name = "incidentCustomRange", Text = "Custom time range", AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly ReviewRangePicker range = new ReviewRangePicker("incidentRange");
        private readonly Button scan = new Button();
        private readonly Button demo = new Button();
        private readonly Button save = new Button();
        private readonly Button handoff = new Button();
        private readonly Label status = new Label(), question = new Label();
        private readonly Button useEvent = new Button();
        private readonly RichTextBox result = new RichTextBox();
        private readonly CheckBox includeStartup = new CheckBox();
        private readonly DateTimePicker startupTime = new DateTimePicker();
        private readonly ComboBox startupRepeated = new ComboBox();
        /// <summary>
        /// True from the moment CheckLocal disables the inputs until its finally block. It blocks a
        /// second scan, the demo and the event-time offer in the meantime.
        /// </summary>
        private bool reading;
        /// <summary>
        /// Incremented by every ClearResult. CheckLocal keeps the value it started with and drops
        /// its result or error text if the counter has moved by the time it finishes.
        /// </summary>
        private int revision;
        /// <summary>
        /// Whether the shown summary is fictional. It chooses the saved file names and status
        /// wording, and ClearResult resets it.
        /// </summary>
        private bool example;
        /// <summary>
        /// Created by this page and released in Dispose.
        /// </summary>
        private readonly Font headingFont = new Font("Segoe UI", 14F, FontStyle.Bold);
        public IncidentPage() : this(false) { }
        internal IncidentPage(bool exampleOnly) {
            this.exampleOnly = exampleOnly;
            Dock = DockStyle.Fill; BackColor = Color.White; ForeColor = Ink;
            Padding = new Padding(12);
            AutoScroll = true;
            Name = "incidentPage";
            // There are ten rows: heading, question, symptom and time, startup, range picker,
            // scope hint, buttons, status, result box and save buttons. The example page needs
            // less minimum height because most rows are hidden.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10,
                MinimumSize = new Size(250, exampleOnly ? 280 : 460), Padding = Padding.Empty, Margin = Padding.Empty };
            // Matching the scroll minimum to the layout minimum plus padding makes the page scroll
            // instead of squeezing the result box when the window is short.
            AutoScrollMinSize = new Size(0, layout.MinimumSize.Height + Padding.Vertical);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows 0 to 7 size to their content. Only row 8, the result box, takes the leftover
            // height, and row 9 keeps the save buttons under it.
            for (int i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            Label heading = Hint(exampleOnly ? "Fictional black-screen case" : "Review a crash, freeze or restart (development build)");
            heading.Font = headingFont;
            layout.Controls.Add(heading, 0, 0);
            question.Name = "incidentQuestion"; question.AutoSize = true; question.Dock = DockStyle.Fill;
            question.Text = Ask; question.Margin = new Padding(3, 5, 3, 5); question.Visible = !exampleOnly;
            layout.Controls.Add(question, 0, 1);
            var choices = Row();
            symptom.Name = "incidentSymptom"; symptom.AccessibleName = "What happened";
            symptom.DropDownStyle = ComboBoxStyle.DropDownList;
            // These exact strings are compared literally in the symptom handler, ShowDemo and
            // SummaryWithStartup, so renaming one here silently changes which branch runs.
            symptom.Items.AddRange(new object[] {
                "My screen went black", "My PC restarted unexpectedly", "My PC froze",
                "I saw a blue screen", "An app froze or closed"
            });
            symptom.SelectedIndex = 0; symptom.Width = 224;
            choices.Controls.Add(symptom);
            time.Name = "incidentTime"; time.AccessibleName = "Approximate local date and time of the incident";
            time.Format = DateTimePickerFormat.Custom; time.CustomFormat = "MMM d, yyyy   h:mm tt"; time.Width = 216;
            choices.Controls.Add(time);
            // Stays empty and hidden unless UpdateRepeatedHour finds that the chosen wall-clock
            // time occurs twice, as when the clock is set back.
            repeated.Name = "incidentRepeatedHour"; repeated.AccessibleName = "Which occurrence of the repeated hour";
            repeated.Width = 220; repeated.DropDownStyle = ComboBoxStyle.DropDownList;
            choices.Controls.Add(repeated);
            choices.Controls.Add(customRange);
            choices.Visible = !exampleOnly;
            layout.Controls.Add(choices, 0, 2);
            FlowLayoutPanel startupInputs = Row();
            includeStartup.Name = "incidentIncludeStartup"; includeStartup.Text = "I know when the PC started again";
            includeStartup.AutoSize = true; startupInputs.Controls.Add(includeStartup);
            startupTime.Name = "incidentStartupTime"; startupTime.AccessibleName = "Approximate local date and time the PC started again";
            // Copies the incident picker's format and width so both time inputs read the same way.
            startupTime.Format = time.Format; startupTime.CustomFormat = time.CustomFormat; startupTime.Width = time.Width;
            startupTime.Visible = false; startupInputs.Controls.Add(startupTime);
            startupRepeated.Name = "incidentStartupRepeated"; startupRepeated.AccessibleName = "Which occurrence of the repeated startup hour";
            startupRepeated.Width = repeated.Width; startupRepeated.DropDownStyle = ComboBoxStyle.DropDownList;
            startupRepeated.Visible = false; startupInputs.Controls.Add(startupRepeated);
            startupInputs.Visible = !exampleOnly;
            layout.Controls.Add(startupInputs, 0, 3);
            range.Dock = DockStyle.Top; range.Visible = false; range.Margin = Padding.Empty;
            layout.Controls.Add(range, 0, 4);
            // This text mirrors Window (30 minutes before, 10 after) and StartupWindow (5 minutes
            // on each side). The range toggle handler restores the same text, so both places must
            // change together.
            Label scope = Hint("Checks 30 minutes before to 10 minutes after. Also looks for a restart within 24 hours and may check crash-file times up to one hour after, or checks the startup time you enter.");
            scope.Visible = !exampleOnly; layout.Controls.Add(scope, 0, 5);
            var buttons = Row();
            Configure(scan, "incidentScan", "Check this PC", true);
            Configure(demo, "incidentDemo", "Try a fictional example", false);
            buttons.Controls.Add(scan); buttons.Controls.Add(demo);
            // Hidden until OfferEventTime stores a suggestion.
            Configure(useEvent, "incidentUseEvent", "Use recorded time", false); useEvent.Visible = false;
            useEvent.Click += (s, e) => {
                // Ignored during a scan, on the example page, or once the suggestion has been
                // cleared.
                if (reading || suggested == null || exampleOnly) return;
                DateTimeOffset value = suggested.Value.ToLocalTime();
                // Unchecking first hides the startup inputs, so a startup time chosen for the old
                // incident is not checked against the new one.
                includeStartup.Checked = false;
                ClearResult();
                // The picker holds wall-clock time, so the local DateTime is passed with
                // Unspecified kind. Setting Value also fires ValueChanged, which rebuilds the
                // repeated-hour list and clears the result.
                time.Value = DateTime.SpecifyKind(value.DateTime, DateTimeKind.Unspecified);
                UpdateRepeatedHour(time, repeated, true);
                // The offsets are sorted the same way UpdateRepeatedHour orders its items, so the
                // index of the suggestion's offset picks the matching occurrence. For example,
                // with offsets +02:00 and +01:00, a suggestion at +01:00 selects index 1, the
                // second occurrence.
                if (repeated.Items.Count > 0) repeated.SelectedIndex = Array.IndexOf(
                    TimeZoneInfo.Local.GetAmbiguousTimeOffsets(value.DateTime).OrderByDescending(v => v).ToArray(), value.Offset);
                // Hides the button and restores the question now that the time has been copied
                // into the picker.
                OfferEventTime(null);
                status.Text = "Confirm the symptom and time above. Edit either before checking.";
                time.Focus();
            };
            buttons.Controls.Add(useEvent);
            buttons.Visible = !exampleOnly;
            layout.Controls.Add(buttons, 0, 6);
            status.Name = "incidentStatus"; status.AccessibleName = "Incident review status";
            status.AutoSize = true; status.Dock = DockStyle.Fill; status.Margin = new Padding(3, 5, 3, 6);
            layout.Controls.Add(status, 0, 7);
            result.Name = "incidentResult"; result.AccessibleName = "Incident summary and next step";
            result.Dock = DockStyle.Fill; result.BackColor = Color.FromArgb(246, 249, 248); result.ForeColor = Ink;
            result.BorderStyle = BorderStyle.FixedSingle; result.ReadOnly = true; result.DetectUrls = false;
            result.ScrollBars = RichTextBoxScrollBars.Vertical;
            layout.Controls.Add(result, 0, 8);
            // Grows the page's minimum height so the result row always has room for about six
            // lines of text, on top of whatever the other rows need after wrapping.
            layout.Layout += (s, e) => {
                if (exampleOnly || layout.IsDisposed || !layout.Visible) return;
                int[] heights = layout.GetRowHeights();
                // Guards the index into row 8 below.
                if (heights.Length != 10) return;
                // Example: other rows totalling 330 px, a 15 px font and 6 px of margin give 330 +
                // 90 + 6 = 426, so the minimum stays 460. If wrapping pushes the other rows to 420
                // px, the minimum becomes 516.
                int resultHeight = heights.Sum() - heights[8] + Font.Height * 6 + result.Margin.Vertical;
                int height = Math.Max(460, resultHeight);
                // Writing the size only when it changes stops this handler from resetting the
                // minimum on every layout pass it triggers.
                if (height == layout.MinimumSize.Height) return;
                layout.MinimumSize = new Size(250, height);
                AutoScrollMinSize = new Size(0, height + Padding.Vertical);
            };
            var handoffPanel = Row();
            Configure(handoff, "incidentHandoff", "Save for a technician...", true);
            handoff.AccessibleDescription = "Preview and save this case as a ZIP file for a technician.";
            Configure(save, "incidentSave", "Save text summary...", false);
            handoffPanel.Controls.Add(handoff); handoffPanel.Controls.Add(save);
            layout.Controls.Add(handoffPanel, 0, 9);
            // Switches between a single time and a date range. It hides the startup, time and
            // repeated-hour inputs and shows the range picker. It also hides the demo button,
            // because ShowDemo refuses range mode, and swaps the scope and question text.
            customRange.CheckedChanged += (s, e) => {
                if (exampleOnly) return;
                bool span = customRange.Checked;
                // Suspending layout lets all the visibility changes apply in one pass.
                layout.SuspendLayout();
                try {
                    // Unchecking goes through the includeStartup handler, which clears the startup
                    // repeated-hour list before the row is hidden.
                    includeStartup.Checked = false;
                    // The repeated-hour box comes back only if it still has occurrences to choose
                    // from.
                    startupInputs.Visible = !span; time.Visible = !span; repeated.Visible = !span && repeated.Items.Count > 0;
                    range.Visible = span; demo.Visible = !span;
                    scope.Text = span ? "Results cover the selected period. Includes System and Application logs. A shorter range can help if the list is cut short." :
                        "Checks 30 minutes before to 10 minutes after. Also looks for a restart within 24 hours and may check crash-file times up to one hour after, or checks the startup time you enter.";
                    // Withdraws any offered event time, which is never offered in range mode, and
                    // resets the question wording.
                    OfferEventTime(null);
                    ClearResult();
                } finally { layout.ResumeLayout(true); }
            };
            // Range edits matter only in range mode. Outside it the picker is hidden and its
            // changes leave the result alone.
            range.RangeChanged += (s, e) => { if (customRange.Checked) ClearResult(); };
            time.ValueChanged += (s, e) => {
                UpdateRepeatedHour(time, repeated, true);
                // UpdateRepeatedHour may have made the box visible, but in range mode it must stay
                // hidden.
                if (customRange.Checked) repeated.Visible = false;
                ClearResult();
            };
            includeStartup.CheckedChanged += (s, e) => {
                startupTime.Visible = includeStartup.Checked;
                // Seeding with the symptom time gives a default that passes StartupWindow's
                // at-or-after check.
                if (includeStartup.Checked) startupTime.Value = time.Value;
                // Passing the checkbox state clears and hides the startup repeated-hour list when
                // the box is unchecked.
                UpdateRepeatedHour(startupTime, startupRepeated, includeStartup.Checked);
                ClearResult();
            };
            startupTime.ValueChanged += (s, e) => { UpdateRepeatedHour(startupTime, startupRepeated, includeStartup.Checked); ClearResult(); };
            startupRepeated.SelectedIndexChanged += (s, e) => ClearResult();
            symptom.SelectedIndexChanged += (s, e) => {
                // Clearing first lets the hints below replace the ready message. In range mode,
                // ClearResult's own message is kept.
                ClearResult();
                bool blueScreen = symptom.Text == "I saw a blue screen";
                demo.Text = blueScreen ? "Try a fictional blue-screen case" :
                    symptom.Text == "An app froze or closed" ? "Try a fictional app hang" : "Try a fictional example";
                if (blueScreen && !customRange.Checked)
                    status.Text = "Use the time you saw the blue screen. A stop code is optional.";
                if (symptom.Text == "An app froze or closed" && !customRange.Checked)
                    status.Text = "Choose when the app stopped responding. App names stay out of this check.";
            };
            repeated.SelectedIndexChanged += (s, e) => ClearResult();
            // Range mode reads the whole period. The quick check also hands over restart and later
            // crash-file readers, which CheckLocal uses only when no manual startup time is given.
            scan.Click += async (s, e) => {
                await CheckLocal(customRange.Checked ? new Func<DateTimeOffset, DateTimeOffset, Snapshot>(Collector.CaptureRange) : new Func<DateTimeOffset, DateTimeOffset, Snapshot>(Collector.Capture),
                    (a, b) => Collector.ReadRestarts(a, b), (a, b) => Collector.ReadLaterDumps(a, b));
            };
            // Withdraws any pending event-time offer before the example fills the result.
            demo.Click += (s, e) => { OfferEventTime(null); ShowDemo(); };
            handoff.Click += (s, e) => PreviewHandoff();
            save.Click += (s, e) => SaveText();
            // Builds the repeated-hour list for the picker's starting value and sets the initial
            // status.
            UpdateRepeatedHour(time, repeated, true);
            ClearResult();
        }
        /// <summary>
        /// UseMnemonic is off so an ampersand in hint text shows as typed.
        /// </summary>
        private static Label Hint(string text) { return new Label { Text = text, Dock = DockStyle.Fill, AutoSize = true,
            UseMnemonic = false, Margin = new Padding(3, 5, 3, 5) }; }
        private static FlowLayoutPanel Row() { return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = Padding.Empty, Margin = Padding.Empty }; }
        /// <summary>
        /// Styles a flat button. Primary buttons get a teal fill, and the EnabledChanged handler
        /// swaps it for a pale fill while disabled, because a fixed BackColor does not change by
        /// itself when the button is disabled.
        /// </summary>
        private static void Configure(Button b, string name, string text, bool primary) {
            b.Name = name; b.Text = text; b.UseVisualStyleBackColor = false; b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? Teal : Color.White; b.ForeColor = primary ? Color.White : Ink;
            b.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(168, 188, 185);
            if (primary) b.EnabledChanged += (s, e) => { b.BackColor = b.Enabled ? Teal : Color.FromArgb(232, 239, 238);
                b.FlatAppearance.BorderColor = b.Enabled ? Teal : Color.FromArgb(181, 199, 197); };
            b.Padding = new Padding(8, 2, 8, 2);
            b.Margin = new Padding(3, 4, 7, 4);
            b.AutoSize = true;
            b.Anchor = AnchorStyles.Left;
        }
        /// <summary>
        /// Offers a logged event time as the incident time. It always withdraws the previous offer
        /// first, so passing null simply hides it. A new offer appears only in single-time mode,
        /// outside a scan, for a time not in the future that the picker can display, and only while
        /// no result is shown.
        /// </summary>
        internal void OfferEventTime(DateTimeOffset? logged) {
            suggested = null;
            question.Text = customRange.Checked ? RangeAsk : Ask;
            useEvent.Visible = false;
            if (exampleOnly || customRange.Checked || reading || logged == null || logged.Value > DateTimeOffset.Now) return;
            DateTimeOffset local = logged.Value.ToLocalTime();
            // The picker throws if given a value outside MinDate to MaxDate, so such times are not
            // offered.
            if (local.DateTime < time.MinDate || local.DateTime > time.MaxDate) return;
            // Save is enabled exactly while a result is displayed, so no offer competes with a
            // finished summary.
            if (save.Enabled) return;
            suggested = local;
            question.Text = "Windows logged an event on " + local.ToString("MMM d, yyyy 'at' h:mm tt (zzz)",
                CultureInfo.CurrentCulture) + ". Is that when you noticed the problem? A restart can be recorded later. Use the time you saw.";
            useEvent.Visible = true;
        }
        /// <summary>
        /// Every input change funnels here. Bumping revision orphans any scan in progress, and the
        /// result, save and handoff state go back to empty.
        /// </summary>
        private void ClearResult() {
            revision++;
            result.Clear(); example = false; save.Enabled = false; caseForTechnician = null; handoff.Enabled = false;
            status.Text = "Ready to check Windows records.";
            // Resolve returns an error message or null. A message means the chosen range is not
            // usable yet, and the status says so.
            if (customRange.Checked && range.Resolve(DateTimeOffset.Now, out _, out _) != null)
                status.Text = "Check the dates and times above before continuing.";
        }
        /// <summary>
        /// Rebuilds a list of occurrences for a wall-clock time that the local zone shows twice.
        /// Offsets are listed largest first, so for a zone moving from UTC+02:00 back to UTC+01:00,
        /// 02:30 gives "First occurrence (UTC+02:00)" then "Second occurrence (UTC+01:00)". Window
        /// and the useEvent handler rely on this order.
        /// </summary>
        private static void UpdateRepeatedHour(DateTimePicker picker, ComboBox repeated, bool enabled) {
            DateTime local = DateTime.SpecifyKind(picker.Value, DateTimeKind.Unspecified);
            repeated.Items.Clear();
            // When enabled is false, the list is just emptied and hidden.
            bool ambiguous = enabled && TimeZoneInfo.Local.IsAmbiguousTime(local);
            repeated.Visible = ambiguous;
            if (!ambiguous) return;
            foreach (TimeSpan offset in TimeZoneInfo.Local.GetAmbiguousTimeOffsets(local).OrderByDescending(v => v)) {
                var zone = new DateTimeOffset(local, offset);
                repeated.Items.Add((repeated.Items.Count == 0 ? "First occurrence" : "Second occurrence") +
                    " (UTC" + zone.ToString("zzz", CultureInfo.InvariantCulture) + ")");
            }
            // No occurrence is preselected, so Window rejects the time until the user picks one.
            repeated.SelectedIndex = -1;
        }
        /// <summary>
        /// Turns a wall-clock time into the incident instant and its UTC read window, returning an
        /// error message or null. Seconds are dropped, times skipped by a clock change are refused,
        /// and a repeated time needs occurrence 0 or 1 in largest-offset-first order. Example:
        /// 14:05 at UTC+01:00 is 13:05Z, giving a window of 12:35Z to 13:15Z; if now is 13:08Z, the
        /// end is cut to 13:08Z.
        /// </summary>
        internal static string Window(DateTime wallClock, TimeZoneInfo zone, int occurrence, DateTimeOffset now,
            out DateTimeOffset incident, out DateTimeOffset start, out DateTimeOffset end) {
            // The outputs hold default values whenever an error message is returned.
            incident = end = start = default(DateTimeOffset);
            var instant = new DateTime(wallClock.Year, wallClock.Month, wallClock.Day, wallClock.Hour, wallClock.Minute, 0, DateTimeKind.Unspecified);
            TimeSpan offset;
            if (zone.IsInvalidTime(instant)) return "The clock skipped that time. Choose a valid local time around the incident.";
            if (zone.IsAmbiguousTime(instant)) {
                TimeSpan[] offsets = zone.GetAmbiguousTimeOffsets(instant).OrderByDescending(x => x).ToArray();
                if (occurrence < 0 || occurrence >= offsets.Length) return "The clock showed this time twice. Select the first or second occurrence beside the time.";
                offset = offsets[occurrence];
            } else offset = zone.GetUtcOffset(instant);
            incident = new DateTimeOffset(instant, offset);
            // now is passed in, so callers such as ShowDemo decide what counts as the present.
            if (incident > now) return "Choose a time at or before the current time.";
            start = incident.ToUniversalTime().AddMinutes(-30);
            end = incident.ToUniversalTime().AddMinutes(10);
            if (end > now) end = now.ToUniversalTime();
            return null;
        }
        /// <summary>
        /// Runs one scan. It checks the inputs, locks them, and runs capture plus the optional
        /// restart and late crash-file readers on the thread pool one after another. The result is
        /// shown only if the page still exists and revision has not moved.
        /// </summary>
        internal async Task CheckLocal(Func<DateTimeOffset, DateTimeOffset, Snapshot> capture, Func<DateTimeOffset, DateTimeOffset, IEnumerable<RestartReview.Row>> restarts = null, Func<DateTimeOffset, DateTimeOffset, Check> readLaterDumps = null) {
            if (reading || exampleOnly) return;
            // Clears the old result and bumps revision before the checks, so an error message
            // below replaces the ready text.
            ClearResult();
            DateTimeOffset incident = default(DateTimeOffset);
            DateTimeOffset now = DateTimeOffset.Now; DateTimeOffset start, end;
            // The mode is read once, so nothing later in this scan mixes range and single-time
            // logic.
            bool span = customRange.Checked;
            string problem = span ? range.Resolve(now, out start, out end) :
                Window(time.Value, TimeZoneInfo.Local, repeated.SelectedIndex, now, out incident, out start, out end);
            if (problem != null) { status.Text = problem; return; }
            DateTimeOffset boot = default(DateTimeOffset), bootStart = default(DateTimeOffset), bootEnd = default(DateTimeOffset);
            // A manual startup time only applies to a single incident time.
            bool checkBoot = !span && includeStartup.Checked;
            if (checkBoot) {
                // The incident just resolved is passed so that a startup time before it is
                // rejected.
                problem = StartupWindow(startupTime.Value, TimeZoneInfo.Local, startupRepeated.SelectedIndex, now, incident,
                    out boot, out bootStart, out bootEnd);
                if (problem != null) { status.Text = "Startup time: " + problem; return; }
            }
            // The symptom text and revision are captured before the awaits; the result is later
            // compared against this revision.
            string account = symptom.Text; int request = revision; OfferEventTime(null);
            // Every input is disabled for the whole scan so the choices on screen keep matching
            // the scan in flight.
            reading = true; customRange.Enabled = range.Enabled = symptom.Enabled = time.Enabled = repeated.Enabled = scan.Enabled = demo.Enabled = includeStartup.Enabled = startupTime.Enabled = startupRepeated.Enabled = false;
            status.Text = "Reading Windows records on this PC...";
            try {
                Snapshot captured = await Task.Run(() => capture(start, end));
                Snapshot bootCapture = null;
                RestartReview later = null;
                LateDumpReview lateFiles = null;
                // The automatic restart review runs only when the user gave no startup time.
                // SummaryWithStartup rejects restart evidence combined with a manual startup.
                if (!span && !checkBoot && restarts != null && !Disposing && !IsDisposed && request == revision) {
                    later = await Task.Run(() => RestartReview.Check(incident, now, restarts));
                    // The crash-file check takes the restart review as input, so it runs after it.
                    if (!Disposing && !IsDisposed && request == revision && readLaterDumps != null)
                        lateFiles = await Task.Run(() => LateDumpReview.Find(captured, account, incident, later, readLaterDumps));
                }
                if (checkBoot && !Disposing && !IsDisposed) bootCapture = await Task.Run(() => Collector.CaptureStartup(bootStart, bootEnd));
                // A disposed page or a changed revision means the inputs have moved on, so the
                // finished data is dropped rather than shown against them.
                if (!Disposing && !IsDisposed && request == revision) {
                    if (span) ShowRange(captured, account, start, end);
                    else ShowResult(captured, account, incident, checkBoot ? (DateTimeOffset?)boot : null, bootCapture, later, lateFiles);
                }
            }
            catch (Exception error) { if (!Disposing && !IsDisposed && request == revision) status.Text = ScanFailure(error); }
            finally {
                // reading is cleared before the controls are re-enabled, so the guards and
                // controls agree.
                reading = false;
                if (!Disposing && !IsDisposed) {
                    customRange.Enabled = range.Enabled = true;
                    symptom.Enabled = time.Enabled = repeated.Enabled = scan.Enabled = demo.Enabled = includeStartup.Enabled = startupTime.Enabled = startupRepeated.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Entry point for the example-only page; on the normal page the demo runs through its
        /// button instead.
        /// </summary>
        internal void OpenLandingExample() {
            if (!exampleOnly) throw new InvalidOperationException("Open the fictional case on its dedicated page.");
            ShowDemo();
            result.Focus();
        }
        /// <summary>
        /// Shows a fixed fictional case and returns whether it succeeded. It refuses during a scan
        /// or in range mode. It sets the demo snapshot's window from Window, using the snapshot's
        /// collection time as now, and for the app and blue-screen symptoms edits the snapshot to
        /// match. Any exception, including a Single that finds no match, becomes a status message
        /// and false.
        /// </summary>
        internal bool ShowDemo() {
            if (reading || customRange.Checked) return false;
            ClearResult();
            try {
                DateTimeOffset displayIncident = new DateTimeOffset(2026, 1, 20, 14, 30, 0, TimeSpan.Zero);
                Snapshot snapshot = Core.Demo();
                // The snapshot's own collection time serves as now, so Window judges the example
                // against its own period rather than the real clock.
                DateTimeOffset expected = DateTimeOffset.Parse(snapshot.collectedUtc, CultureInfo.InvariantCulture);
                DateTimeOffset incident, start, end;
                // UTC has no repeated times, so the occurrence of -1 is never consulted.
                if (Window(displayIncident.UtcDateTime, TimeZoneInfo.Utc, -1, expected, out incident, out start, out end) != null)
                    throw new InvalidDataException("The example's symptom time falls outside its collection period.");
                // Rewrites the snapshot's window to the 30-minutes-before, 10-minutes-after range
                // from Window, in round-trip format.
                snapshot.startUtc = start.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                snapshot.endUtc = end.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
                if (!exampleOnly && symptom.Text == "An app froze or closed") {
                    snapshot.schemaVersion = 2;
                    // Every existing check is emptied and one empty check per guide is added. This
                    // leaves a single AppHang record, 75 seconds after the example incident.
                    foreach (var check in snapshot.checks) { check.events.Clear(); check.status = "empty"; check.detail = ""; }
                    foreach (var guide in IncidentGuide.All) snapshot.checks.Add(new Check { source = guide.Name, status = "empty" });
                    // Single throws unless exactly one AppHang check exists after the guides are
                    // added, and the catch below turns that into the failure message.
                    Check hang = snapshot.checks.Single(c => c.source == "AppHang");
                    hang.status = "ok";
                    hang.events.Add(new Observation
                        { type = "hang", timeUtc = "2026-01-20T14:31:15Z", @ref = 33 });
                    ShowResult(snapshot, "An app froze or closed", incident.ToLocalTime());
                }
                else if (!exampleOnly && symptom.Text == "I saw a blue screen") {
                    // Adds a stop-error record 105 seconds after the example incident to the
                    // existing BugCheck check.
                    Check bugCheck = snapshot.checks.Single(c => c.source == "BugCheck");
                    bugCheck.status = "ok";
                    bugCheck.events.Add(new Observation
                        { type = "bugcheck", timeUtc = "2026-01-20T14:31:45Z", @ref = 24, code = 159 });
                    // The demo's only unexpected-shutdown record gets the same code as the added
                    // stop error and the next record number.
                    Observation shutdown = snapshot.checks.Single(c => c.source == "KernelPower").events.Single();
                    shutdown.@ref = 25; shutdown.code = 159;
                    ShowResult(snapshot, "I saw a blue screen", incident.ToLocalTime());
                }
                else ShowResult(snapshot, "The screen went black. The owner held the power button to restart.", incident.ToLocalTime());
            }
            catch (Exception) {
                status.Text = "The built-in example could not be opened.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the incident summary and lets Present prepare the case from the same inputs plus
        /// the text actually displayed. A demo origin marks the result as fictional.
        /// </summary>
        private void ShowResult(Snapshot snapshot, string account, DateTimeOffset incident, DateTimeOffset? boot = null, Snapshot bootCapture = null, RestartReview later = null, LateDumpReview lateFiles = null) {
            string text = SummaryWithStartup(snapshot, account, incident, boot, bootCapture, later, lateFiles);
            Present(text, snapshot.origin == "demo", saved => CaseHandoff.Create(snapshot, account, incident, boot, bootCapture, saved, later));
        }
        /// <summary>
        /// Range results are never fictional, because ShowDemo refuses range mode.
        /// </summary>
        private void ShowRange(Snapshot snapshot, string account, DateTimeOffset start, DateTimeOffset end) {
            Present(RangeSummary(snapshot, account, start, end), false,
                saved => CaseHandoff.CreateRange(snapshot, account, start, end, saved, snapshot.Restarts));
        }
        /// <summary>
        /// Shows a finished summary and enables saving the text. The handoff button is enabled only
        /// if prepare succeeds. An InvalidDataException leaves it off with an explanation, and any
        /// other exception goes back to the caller.
        /// </summary>
        private void Present(string text, bool synthetic, Func<string, CaseHandoff> prepare) {
            example = synthetic; result.Text = text; result.Select(0, 0); result.ScrollToCaret(); save.Enabled = true;
            status.Text = exampleOnly ? "Fictional example. No checks ran on this PC." :
                synthetic ? "Fictional example. No checks ran on this PC." : "Review from this PC";
            caseForTechnician = null; handoff.Enabled = false;
            // prepare receives the box's own text, so the case holds what the user sees.
            try { caseForTechnician = prepare(result.Text); handoff.Enabled = true; }
            catch (InvalidDataException error) { status.Text = (synthetic ? "Fictional example. " : "") + "The ZIP could not be prepared. " + error.Message + " You can still save the text summary."; }
        }
        internal static string Summary(Snapshot snapshot, string account, DateTimeOffset incident) { return SummaryWithStartup(snapshot, account, incident, null, null); }

        /// <summary>
        /// Builds the single-incident summary text, throwing InvalidDataException when the inputs
        /// contradict each other. Sections follow a fixed order: heading and account, file-safety
        /// priority, matched delayed restart, recorded evidence, code guidance, startup notes,
        /// unmatched delayed restart and crash files, next step, coverage, then record references.
        /// </summary>
        internal static string SummaryWithStartup(Snapshot snapshot, string account, DateTimeOffset incident, DateTimeOffset? boot, Snapshot bootCapture, RestartReview later = null, LateDumpReview lateFiles = null) {
            // Crash-file results are accepted only when the restart review ran and found neither
            // startup evidence nor a match.
            if (lateFiles != null && (later == null || !later.NoBootEvidence || later.Match)) throw new InvalidDataException("A later file check requires an unresolved startup check.");
            // Automatic restart evidence is accepted only with live data and no manual startup
            // time.
            if (later != null && (snapshot.origin != "live" || boot != null)) throw new InvalidDataException("Automatic restart evidence requires a live quick check without a manual startup.");
            if (snapshot.origin != "demo" && snapshot.origin != "live") throw new InvalidDataException("This view requires a live check or the built-in fictional example.");
            // The normalized copy feeds the guides, timeline and code lists. The assessment of the
            // original snapshot supplies the coverage counts and the checked window.
            Snapshot normalized = Rules.Normalize(snapshot); Assessment assessment = Core.Assess(snapshot);
            var text = new StringBuilder();
            text.AppendLine((snapshot.origin == "demo" ? "Fictional example" : "Checked on this PC") + " | T's PC Assist").AppendLine();
            BlueScreenReview blueScreen = account == "I saw a blue screen" ? BlueScreenReview.From(normalized, incident) : null;
            text.AppendLine(blueScreen == null ? "What happened" : "What you reported");
            text.AppendLine(account + " (" + ClockStamp(incident) + ")").AppendLine();
            bool laterMatch = later != null && later.Match;
            string priority = IncidentGuide.PriorityAction(normalized);
            if (priority != null) text.AppendLine("Protect your files first").AppendLine(priority).AppendLine();
            if (laterMatch) text.AppendLine("Separate check for a delayed restart").AppendLine(later.Text).AppendLine();
            text.AppendLine(laterMatch ? "Original symptom window" : "What Windows recorded");
            var startup = new StringBuilder(); string startupWarning = null;
            // Startup text is built in its own builder and appended after the code guidance, but
            // its coverage warning goes right under the evidence heading. AppendStartup returns
            // true only when a startup record was found.
            bool hasStartup = boot != null && AppendStartup(startup, snapshot.origin, boot.Value, bootCapture, normalized, out startupWarning);
            if (startupWarning != null) text.AppendLine(startupWarning);
            List<IncidentTimeline> records = IncidentTimeline.ClosestBySource(normalized, incident, account);
            // Maps each source to how many records it returned, for the "closest of N" wording and
            // the reference counts.
            Dictionary<string, int> available = assessment.coverage.ToDictionary(c => c.source, c => c.count);
            // Any status other than ok or empty counts as a check with limits.
            List<Coverage> unavailable = assessment.coverage.Where(c => c.status != "ok" && c.status != "empty").ToList();
            int gaps = unavailable.Count, sourceCount = assessment.coverage.Count;
            // Example: seven sources, two limited and no records gives "No matching records were
            // available. 5 of 7 checks completed. 2 checks had limits." If all seven are limited,
            // the count is spelled out as "All seven checks had limits".
            if (records.Count == 0) {
                if (laterMatch && gaps == 0) text.AppendLine("The standard checks returned no records. The separate restart check appears above.");
                else if (gaps == 0) text.AppendLine("The checks returned no matching records for this time window. The cause is still unknown.");
                else if (gaps == sourceCount) text.AppendLine("No usable records were returned. All " + CountWord(sourceCount) + " checks had limits. The cause is still unknown.");
                else text.AppendFormat("No matching records were available. {0} of {1} checks completed. {2} {3} had limits. The cause is still unknown.",
                    sourceCount - gaps, sourceCount, gaps, gaps == 1 ? "check" : "checks").AppendLine();
            } else if (gaps > 0) text.AppendFormat("Limited review: {0} of {1} checks completed. {2} {3} had limits: {4}. The cause may be in records the app could not read.",
                sourceCount - gaps, sourceCount, gaps, gaps == 1 ? "check" : "checks", JoinNames(unavailable.Select(c => MidSentence(SourceName(c.source))).ToList())).AppendLine();
            if (blueScreen != null) text.AppendLine(blueScreen.Observation);
            foreach (IncidentTimeline entry in records) {
                // The timeline shows one closest record per source; this count says how many that
                // source returned.
                int matches = available[entry.Source];
                string grouped = matches > 1 ? ", closest of " + matches + " matching records available" : "";
                string code = entry.Source == "BugCheck" && entry.Code != null ? ", stop code " + IncidentTimeline.StopCode(entry.Code.Value) : "";
                string relation = "";
                if (entry.CrashParent != null) relation = entry.Source == "DumpMetadata" ? " Its timestamp is close to the Windows stop error. A technician can check whether the file belongs to that crash." : " This shutdown was recorded close to the Windows stop error and may be related.";
                // When a restart-review row has Id 41 and this record's exact time, the reported
                // prior stop is added, with a note if it does not match the symptom.
                if (entry.Source == "KernelPower" && later != null && later.Previous != null && later.Rows.Any(r => r.Id == 41 && r.At == entry.Time)) relation += " Windows reported the prior stop at " + later.Previous.Value.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt zzz", CultureInfo.InvariantCulture) + (later.Match ? "." : ". That time differs from your symptom.");
                // Hardware errors with a specific type use the hardware guide; everything else
                // uses ObservationText.
                string meaning = entry.Source == "WHEA" && entry.Type != "hardware" ? HardwareGuide.Label(entry.Type) + ". " + HardwareGuide.Meaning(entry.Type) : ObservationText(entry.Source);
                // Each line gives the meaning, then the local time, the offset from the incident,
                // the grouped count, the reference and any stop code, then the relation note.
                text.AppendLine(meaning + " (" + LocalStamp(entry.Time) + ", " + IncidentTimeline.Offset(entry.Time, incident) + grouped + entry.Reference + code + ")" + relation);
            }
            Observation serious = IncidentGuide.MostSerious(normalized);
            // The most serious hardware type is added only when the timeline shows hardware
            // records of a different type, so it is not mentioned twice.
            if (serious != null && records.Any(e => e.Source == "WHEA" && e.Type != serious.type)) text.AppendLine("Also in this window: " + HardwareGuide.Label(serious.type) + " at " + LocalStamp(DateTimeOffset.Parse(serious.timeUtc, CultureInfo.InvariantCulture)) + ". " + HardwareGuide.Meaning(serious.type));
            // Codes come from stop-error and shutdown records with a positive code. Codes the
            // restart review already lists are skipped, and the rest are ordered by distance from
            // the incident before AppendCodeGuidance removes duplicates.
            AppendCodeGuidance(text, normalized.checks.Where(c => c.source == "BugCheck" || c.source == "KernelPower")
                .SelectMany(c => c.events).Where(e => e.code > 0 && (later == null || !later.Codes.Contains(e.code.Value)))
                .OrderBy(e => (DateTimeOffset.Parse(e.timeUtc, CultureInfo.InvariantCulture) - incident).Duration()).Select(e => e.code.Value));
            if (records.Any(e => e.Source == "AppCrash" || e.Source == "AppHang")) text.AppendLine("App counts can include different programs. App names are not collected.");
            if (priority != null && account == "An app froze or closed") text.AppendLine("App details in View reliability history can wait until your files are safe.");
            // The startup section built earlier goes here, after the code guidance.
            text.Append(startup).AppendLine();
            // An unmatched restart review is reported after the startup notes rather than at the
            // top.
            if (later != null && !later.Match) text.AppendLine("Separate check for a delayed restart").AppendLine(later.Text);
            if (lateFiles != null) text.AppendLine(lateFiles.Text);
            if (lateFiles != null || later != null && !later.Match) text.AppendLine();
            text.AppendLine("Next step");
            bool filesFound = lateFiles != null && lateFiles.HasTimes;
            bool closedBoot = later != null && later.Previous != null && !later.Match;
            // The first true case wins: file safety, then a matched restart, crash files found, an
            // unmatched recorded shutdown, and the app symptom. Only when none of these applies
            // does nextStepNeeded stay true for the blue-screen or timeline advice below.
            bool nextStepNeeded = priority == null && !laterMatch && !filesFound && !closedBoot;
            if (priority != null) text.AppendLine("Protect your files first using the advice above. Only continue if it is safe.");
            else if (laterMatch) text.AppendLine("Compare the startup time with when the PC came back on. Note whether you held the power button. Keep the shutdown and startup times together for review.");
            else if (filesFound) text.AppendLine("Compare these times with when the PC came back on. If they line up, use Custom time range from the symptom through the last time shown to check for other records.");
            else if (closedBoot) text.AppendLine("Compare your symptom with the recorded shutdown. If that stop was the event you meant, check again using its time.");
            else if (account == "An app froze or closed") {
                var appRecords = records.Where(e => e.Source == "AppCrash" || e.Source == "AppHang").ToList();
                nextStepNeeded = false;
                if (appRecords.Count == 0) text.AppendLine("An app may have closed without a matching record. Check View reliability history for that date and note the program and time.");
                else {
                    if (appRecords.Count > 1) text.AppendLine("The crash and hang may involve different programs. Timing alone cannot connect them.");
                    // Distance is in ticks and is compared with five minutes' worth of ticks.
                    if (!appRecords.Any(e => e.Distance <= TimeSpan.FromMinutes(5).Ticks)) text.AppendLine("The app records are more than five minutes away. Check the reported time first.");
                    text.AppendLine("Search Start for View reliability history. Open the failures near that time. Compare the app names and check for repeats on other days.");
                    nextStepNeeded = false;
                }
            }
            if (nextStepNeeded && blueScreen != null) {
                text.AppendLine(blueScreen.Next);
                if (hasStartup) text.AppendLine("Keep the separate startup time with this summary and note whether you held the power button.");
            }
            else if (nextStepNeeded) text.AppendLine(!hasStartup || records.Any(e => e.Distance <= TimeSpan.FromMinutes(5).Ticks) ? TimelineAdvice(records, account, gaps) : "Write down whether you held the power button and what happened before you restarted. Keep both reported times with this summary.");
            if (nextStepNeeded && records.Count > 0 && gaps > 0) text.AppendLine("Some checks were incomplete, so save this summary for a technician before acting on the record above.");
            text.AppendLine().AppendLine("What this review covered");
            text.AppendLine("Symptom window on this PC: " + LocalStamp(DateTimeOffset.Parse(assessment.startUtc, CultureInfo.InvariantCulture)) + " to " + LocalStamp(DateTimeOffset.Parse(assessment.endUtc, CultureInfo.InvariantCulture)) + ".");
            if (later != null) text.AppendLine("Separate restart check: from the reported time through " + LocalStamp(later.Through) + ". Looks for a shutdown within five minutes of the symptom, reported within five minutes of the first available startup.");
            // The wording names the original window when a restart review was also run.
            if (gaps == 0) text.AppendLine("All " + CountWord(sourceCount) + (later == null ? " checks completed for this window." : " checks completed for the original symptom window."));
            else foreach (Coverage coverage in assessment.coverage.Where(c => c.status != "ok" && c.status != "empty")) text.AppendLine(SourceName(coverage.source) + " - " + CoverageDetail(coverage));
            // The reference section appears only when the timeline found something.
            if (records.Count > 0) {
                text.AppendLine();
                text.AppendLine("Record references for a technician");
                foreach (Finding finding in assessment.findings) {
                    // Each finding is labelled by the source of its first evidence and lists only
                    // evidence from that source.
                    string source = finding.evidence[0].source;
                    var grouped = finding.evidence.Where(e => e.source == source).ToList();
                    // Only the heading wording depends on the source and the normalized schema
                    // version; the order of the evidence itself comes from the assessment.
                    text.AppendFormat(source == "WHEA" && normalized.schemaVersion == 2 ?
                        "{0} ({1} of {2} shown, most serious first)" : "{0} ({1} of {2} shown, newest first)",
                        SourceName(source), grouped.Count, available[source]).AppendLine();
                foreach (Evidence evidence in grouped)
                    text.AppendLine((evidence.HardwareType == null ? evidence.source : HardwareGuide.Label(evidence.HardwareType)) + "  " + evidence.timeUtc +
                        (evidence.@ref == null ? "" : "  Record " + evidence.@ref.Value.ToString(CultureInfo.InvariantCulture)) +
                        (evidence.code == null ? "" : "  Stop code " + IncidentTimeline.StopCode(evidence.code.Value)));
                }
            }
            text.AppendLine().Append("Prepared by T's PC Assist.");
            // TrimEnd drops the trailing line breaks left by the last AppendLine.
            return text.ToString().TrimEnd();
        }
        /// <summary>
        /// Maps scan exceptions to fixed user messages. Anything not about access or a timeout gets
        /// the general retry message.
        /// </summary>
        internal static string ScanFailure(Exception error) {
            if (error is UnauthorizedAccessException || error is SecurityException) return "Windows denied access to its records. The review could not finish. Keep your security settings unchanged.";
            if (error is TimeoutException) return "Windows did not answer in time. The review could not finish. Try again in a minute.";
            return "This review could not finish. Check the incident time and try again.";
        }
        /// <summary>
        /// File-in-use is tested first; the extension only changes the wording of the general
        /// message.
        /// </summary>
        internal static string SaveFailure(Exception error, string extension = ".txt") {
            if (Core.IsFileInUse(error)) return "That file is open in another program. Close it there, then save again. The existing file was not changed.";
            if (error is UnauthorizedAccessException || error is SecurityException) return "Windows denied access to that file or folder. It may be read-only. Choose a different name or folder.";
            if (error is DirectoryNotFoundException) return "That folder is no longer available. Choose another folder.";
            return "The file could not be saved. Choose a writable folder and a " + extension + " filename.";
        }
        /// <summary>
        /// Spells 0 to 10 as words and leaves other counts as digits, so 7 gives "seven" and 12
        /// gives "12".
        /// </summary>
        private static string CountWord(int n) {
            string[] words = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
            return n >= 0 && n < words.Length ? words[n] : n.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Lowercases the first letter for use inside a sentence unless the name begins with
        /// "Windows ". For example, "Hardware error records" becomes "hardware error records".
        /// </summary>
        private static string MidSentence(string name) { return !name.StartsWith("Windows ", StringComparison.Ordinal) ? char.ToLowerInvariant(name[0]) + name.Substring(1) : name; }
        /// <summary>
        /// No names gives an empty string and one name is returned unchanged; three names give "a,
        /// b and c".
        /// </summary>
        private static string JoinNames(List<string> names) { return names.Count <= 1 ? string.Concat(names) : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1]; }
        private static string LocalStamp(DateTimeOffset date) { return ClockStamp(date.ToLocalTime()); }
        /// <summary>
        /// Uses the current culture with a literal UTC before the offset, so a time at +01:00 ends
        /// in "UTC+01:00".
        /// </summary>
        internal static string ClockStamp(DateTimeOffset time) { return time.ToString("MMM d, yyyy h:mm tt 'UTC'zzz", CultureInfo.CurrentCulture); }
        /// <summary>
        /// A guide for the source takes priority over the built-in wording. Unknown sources,
        /// including crash-file timestamps, fall to the default.
        /// </summary>
        private static string ObservationText(string source) {
            IncidentGuide guide = IncidentGuide.Find(source);
            if (guide != null) return guide.Label + ". " + guide.Meaning;
            switch (source) {
                case "KernelPower": return "Windows recorded an unexpected shutdown. It can write this record at the next startup. The original cause is still unknown.";
                case "BugCheck": return "Windows recorded a crash with a stop error. The record alone cannot identify the cause.";
                case "Display": return "Windows recorded a display recovery. Its timing may help explain what appeared on screen.";
                case "WHEA": return "Windows recorded a hardware error. More detail is needed to identify the affected part.";
                case "Update": return "Windows recorded an update. Its timing alone cannot explain the incident.";
                case "PlannedRestart": return "Windows recorded a request to shut down or restart. Check whether you expected it.";
                default: return "Windows has a crash-file timestamp in this window. The app checked the time only.";
            }
        }
        /// <summary>
        /// Picks the next step for the lead record: a guide's advice first, then a positive stop
        /// code, then a typed hardware error, then fixed advice per source. A BugCheck lead with a
        /// null or zero code reaches the second switch and gets the no-usable-code advice. A null
        /// lead gets the default, worded by whether any check had gaps.
        /// </summary>
        private static string NextStep(IncidentTimeline lead, int gaps) {
            if (lead != null) {
                IncidentGuide guide = IncidentGuide.Find(lead.Source);
                if (guide != null) return guide.Next;
                if (lead.Code > 0 && lead.Source == "BugCheck") return "Compare this code with the code you saw. If the times differ, keep the records separate. Windows saved the stop code in this summary.";
                if (lead.Source == "WHEA" && lead.Type != null && lead.Type != "hardware") return HardwareGuide.Next(lead.Type);
            }
            switch (lead == null ? null : lead.Source) {
                case "KernelPower": case "Display": return "If it happens again, note the exact time and whether audio keeps playing. Compare the new incident with this summary.";
                case "BugCheck": return "The crash record did not include a usable stop code. If a blue screen appears again, write down the code it shows. Note what you were doing before the crash.";
                case "WHEA": return "Save this summary so a technician can inspect the specific hardware-error record before recommending a part.";
                case "PlannedRestart": return "Compare the recorded request time with when you chose Restart, installed an update, or saw the problem.";
                case "Update": return "Check whether this same problem also happened before the recorded update.";
                case "DumpMetadata": return "Save this summary so a technician can compare the crash-file time with the incident.";
                default: return gaps > 0 ? "Write down the time and what was happening if it recurs. Save this summary so a technician can see which checks were incomplete." : "Check the incident time, then repeat this review if you remember a more precise time.";
            }
        }
        /// <summary>
        /// Plural label for a source, used in coverage lists and reference headings; RangeEventName
        /// gives the singular label for the timeline.
        /// </summary>
        internal static string SourceName(string source) {
            IncidentGuide guide = IncidentGuide.Find(source);
            if (guide != null) return guide.Label;
            switch (source) {
                case "KernelPower": return "Unexpected shutdown records";
                case "BugCheck": return "Windows crash records";
                case "Display": return "Display recovery records";
                case "WHEA": return "Hardware error records";
                case "Update": return "Update installation records";
                case "PlannedRestart": return "Restart requests";
                default: return "Crash-file timestamps";
            }
        }
        /// <summary>
        /// Rewrites the standard access-denied wording into the page's own phrasing and keeps
        /// whatever detail follows it. Any other detail is returned unchanged.
        /// </summary>
        private static string CoverageDetail(Coverage coverage) {
            if (coverage.status == "denied" && coverage.detail.StartsWith("Access was denied. This source could not be assessed.", StringComparison.Ordinal))
                return "Windows denied access. The app could not check this source." + coverage.detail.Substring("Access was denied. This source could not be assessed.".Length);
            return coverage.detail;
        }
        /// <summary>
        /// Does nothing when no case was prepared. The status changes only if the preview dialog
        /// returns OK.
        /// </summary>
        private void PreviewHandoff() {
            if (caseForTechnician == null) return;
            using (var preview = new HandoffPreview(caseForTechnician))
                if (preview.ShowDialog(this) == DialogResult.OK) status.Text = example ? "Fictional example ZIP saved." : "Case ZIP saved. You can now share it with your technician.";
        }
        /// <summary>
        /// Saves exactly the displayed text, with a default name that reflects whether the result
        /// is fictional or a range. SavePrivacy.Confirm must agree before anything is written.
        /// Names not ending in .txt are refused rather than renamed.
        /// </summary>
        private void SaveText() {
            if (!save.Enabled || string.IsNullOrEmpty(result.Text)) return;
            using (var dialog = new SaveFileDialog { Filter = "Text summary (*.txt)|*.txt", DefaultExt = "txt",
                FileName = example ? "CYSAREX-PC-Assist-fictional-example.txt" : (customRange.Checked ? "CYSAREX-PC-Assist-range.txt" : "CYSAREX-PC-Assist-incident.txt"),
                Title = "Save your incident summary", RestoreDirectory = true })
            if (dialog.ShowDialog(this) == DialogResult.OK && SavePrivacy.Confirm(this, dialog.FileName)) {
                if (!string.Equals(Path.GetExtension(dialog.FileName), ".txt", StringComparison.OrdinalIgnoreCase)) {
                    status.Text = "Choose a filename ending in .txt."; return; }
                try { Core.WriteText(dialog.FileName, result.Text); status.Text = example ? "Fictional example saved." : "Your incident summary was saved." ; }
                catch (Exception error) { status.Text = SaveFailure(error); }
            }
        }
        /// <summary>
        /// The heading font was created by this page, so it is released here along with the
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) headingFont.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Tests membership in a fixed set of codes that AppendCodeGuidance lists first.
        /// </summary>
        private static bool StoragePriority(long code) { return code == 36 || code == 122 || code == 119 || code == 244 || code == 239; }
        private static void AppendCodeGuidance(StringBuilder text, IEnumerable<long> values) {
            // Duplicates are removed, then codes in the set move to the front. OrderByDescending
            // on a bool puts true first and is stable, so the other codes keep their incoming
            // order, such as closeness to the incident.
            long[] unique = values.Distinct().OrderByDescending(StoragePriority).ToArray();
            if (unique.Length == 0) return;
            text.AppendLine().AppendLine("What the codes mean");
            if (unique.Length > 1) text.AppendLine(unique.Length + " different stop codes were recorded. Review each separately.");
            foreach (long code in unique) text.AppendLine(StopCodeGuide.Explain(code));
        }
        /// <summary>
        /// Builds the custom-range summary. It throws unless the normalized snapshot is live,
        /// covers exactly start to end, and was collected no earlier than end. All events from
        /// every check are flattened and sorted by time, then record number, then source name,
        /// giving the earliest-first timeline at the end.
        /// </summary>
        internal static string RangeSummary(Snapshot snapshot, string account, DateTimeOffset start, DateTimeOffset end) {
            Snapshot normalized = Rules.Normalize(snapshot);
            if (normalized.origin != "live" || DateTimeOffset.Parse(normalized.startUtc, CultureInfo.InvariantCulture) != start || DateTimeOffset.Parse(normalized.endUtc, CultureInfo.InvariantCulture) != end ||
                DateTimeOffset.Parse(normalized.collectedUtc, CultureInfo.InvariantCulture) < end) throw new InvalidDataException("The checked period does not match the selected range.");
            List<Coverage> coverage = Core.Assess(snapshot).coverage;
            List<Coverage> incomplete = coverage.Where(c => c.status != "ok" && c.status != "empty").ToList();
            var records = normalized.checks.SelectMany(c => c.events.Select(e => new {
                Source = c.source, Time = DateTimeOffset.Parse(e.timeUtc, CultureInfo.InvariantCulture),
                Id = e.@ref, Code = e.code, Type = e.type
            })).OrderBy(e => e.Time).ThenBy(e => e.Id).ThenBy(e => e.Source, StringComparer.Ordinal).ToList();
            var text = new StringBuilder().AppendLine(CaseHandoff.RangeHeading(account, start, end)).AppendLine();
            string priority = IncidentGuide.PriorityAction(normalized);
            if (priority != null) text.AppendLine("Protect your files first").AppendLine(priority).AppendLine();
            if (incomplete.Count > 0) {
                text.AppendFormat("Limited review. {0} of {1} checks completed.",
                    coverage.Count - incomplete.Count, coverage.Count).AppendLine();
                foreach (Coverage item in incomplete) text.AppendLine(SourceName(item.source) + " - " + CoverageDetail(item));
                text.AppendLine();
            } else text.AppendLine("All " + CountWord(coverage.Count) + (snapshot.Restarts == null ? " checks completed for this range." : " standard checks completed. Startup coverage is shown separately."));
            if (snapshot.Restarts != null) {
                text.AppendLine().AppendLine(snapshot.Restarts.EvidenceText());
                // When restart data is present but no other records were found, the restart
                // evidence ends the summary without the no-records advice.
                if (records.Count == 0) return text.ToString().TrimEnd();
            }
            if (records.Count == 0) {
                text.AppendLine(incomplete.Count == 0 ?
                    "No matching records were found in this range." :
                    "No matching records were available. Missing information may hide relevant events.");
                text.AppendLine("The cause is unknown. Check the dates and the clock on this PC. If it happens again, write down the time.");
                return text.ToString().TrimEnd();
            }
            text.AppendLine(records.Count + (records.Count == 1 ? " record available" : " records available"));
            // Lists only the sources that returned records, for example "Windows crash records (2)
            // |   Hardware error records (1)".
            text.AppendLine(String.Join("   |   ", coverage.Where(c => c.count > 0).Select(c => SourceName(c.source) + " (" + c.count + ")")));
            text.AppendLine("Several records can describe one event. Timing alone cannot identify the cause.");
            if (records.Any(e => e.Source == "KernelPower")) text.AppendLine("Windows may log an unexpected shutdown at the next startup.");
            AppendCodeGuidance(text, records.Where(e => e.Code > 0).Select(e => e.Code.Value));
            // Typed hardware errors are grouped by type and shown in HardwareGuide priority order,
            // highest first.
            foreach (var hardware in records.Where(e => e.Source == "WHEA" && e.Type != "hardware")
                .GroupBy(e => e.Type).OrderByDescending(g => HardwareGuide.Priority(g.Key))) {
                text.AppendLine(HardwareGuide.Label(hardware.Key) + " (" + hardware.Count() + "). " +
                    HardwareGuide.Meaning(hardware.Key) + " " + HardwareGuide.Next(hardware.Key));
            }
            // Guides appear in IncidentGuide.All order, and urgent guides leave out their Next
            // text.
            foreach (IncidentGuide guide in IncidentGuide.All.Where(g => records.Any(e => e.Source == g.Name)))
                text.AppendLine(guide.Label + ". " + guide.Meaning + (guide.Urgent ? "" : " " + guide.Next));
            if (records.Any(e => e.Source == "AppCrash" || e.Source == "AppHang"))
                text.AppendLine("These counts may include different apps. App names are not collected.");
            text.AppendLine().AppendLine("Next step");
            text.AppendLine("Compare the times below with what you remember. If you recognize the time, turn off Custom time range and check that incident.");
            if (incomplete.Count > 0) text.AppendLine("A shorter range may help if the list was cut short. Keep the limits with your summary.");
            text.AppendLine().AppendLine("Timeline on this PC, earliest first");
            foreach (var record in records) {
                text.Append(record.Time.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.CurrentCulture))
                    .Append("  |  ").Append(record.Source == "WHEA" && record.Type != "hardware" ? HardwareGuide.Label(record.Type) : RangeEventName(record.Source));
                // A positive code is shown as a stop code for stop errors and as a reported code
                // otherwise. Zero gets its own note, and a null code adds nothing, because null >
                // 0 is false.
                if (record.Code > 0) text.Append(record.Source == "BugCheck" ? ", stop code " : ", reported code ")
                    .Append(IncidentTimeline.StopCode(record.Code.Value));
                else if (record.Code == 0) text.Append(", no usable stop code (0)");
                if (record.Id != null) text.Append(", record ").Append(record.Id.Value.ToString(CultureInfo.InvariantCulture));
                text.AppendLine();
            }
            return text.ToString().TrimEnd();
        }
        private static string RangeEventName(string source) {
            IncidentGuide guide = IncidentGuide.Find(source);
            if (guide != null) return guide.Label;
            switch (source) {
                case "KernelPower": return "Unexpected shutdown";
                case "BugCheck": return "Windows stop error";
                case "Display": return "Display recovered";
                case "WHEA": return "Hardware error record";
                case "Update": return "Update installation";
                case "PlannedRestart": return "Shutdown or restart requested";
                default: return "Crash file (timestamp only)";
            }
        }
        /// <summary>
        /// Checks the startup time with Window, then requires it to be no earlier than the incident
        /// and replaces the window with five minutes on either side, cut at now. Example: a startup
        /// at 09:12Z reads 09:07Z to 09:17Z, or to 09:15Z if now is 09:15Z.
        /// </summary>
        internal static string StartupWindow(DateTime wallClock, TimeZoneInfo zone, int occurrence,
            DateTimeOffset now, DateTimeOffset incident, out DateTimeOffset boot,
            out DateTimeOffset start, out DateTimeOffset end) {
            string problem = Window(wallClock, zone, occurrence, now, out boot, out start, out end);
            if (problem != null) return problem;
            if (boot < incident) return "Choose a startup time at or after the symptom.";
            start = boot.ToUniversalTime().AddMinutes(-5);
            end = boot.ToUniversalTime().AddMinutes(5);
            if (end > now) end = now.ToUniversalTime();
            return null;
        }
        /// <summary>
        /// Chooses advice from records within five minutes of the symptom. Update, crash-file and
        /// crash-linked records are set aside, falling back to their crash parents or to all close
        /// records. The lead is the first remaining record in ClosestBySource order, and records
        /// within one minute of its distance count as tied (for example 2:00 and 2:40 away). With
        /// ties, a single record that fits the symptom decides; otherwise generic wording is used.
        /// </summary>
        private static string TimelineAdvice(List<IncidentTimeline> records, string symptom, int gaps) {
            if (records.Count == 0) return NextStep(null, gaps);
            List<IncidentTimeline> close = records.Where(e => e.Distance <= TimeSpan.FromMinutes(5).Ticks).ToList();
            if (close.Count == 0) return "The records shown are more than five minutes from the reported symptom. Confirm the time or note the exact time if it happens again.";
            List<IncidentTimeline> meaningful = close.Where(e => e.Source != "Update" && e.Source != "DumpMetadata" && e.CrashParent == null).ToList();
            if (meaningful.Count == 0) {
                if (close.Any(e => e.CrashParent != null))
                    meaningful = close.Where(e => e.CrashParent != null).Select(e => e.CrashParent).Distinct().ToList();
                else meaningful = close;
            }
            IncidentTimeline lead = meaningful[0];
            List<IncidentTimeline> tied = meaningful.Where(e => Math.Abs(e.Distance - lead.Distance) < TimeSpan.FromMinutes(1).Ticks).ToList();
            if (tied.Count > 1) {
                List<IncidentTimeline> fitting = tied.Where(e => IncidentTimeline.FitsSymptom(e.Source, symptom)).ToList();
                if (fitting.Count != 1 && tied.Any(e => e.Source == "AppCrash") && tied.Any(e => e.Source == "AppHang"))
                    return "Several kinds of records are close to the reported time. Compare the app names in View reliability history. A crash and a hang can involve different programs. Timing alone cannot identify the cause.";
                if (fitting.Count != 1) return "Several kinds of records are close to the reported time. Compare what you saw with the timestamps and keep this summary for a technician. Timing alone cannot identify the cause.";
                lead = fitting[0]; return "Several kinds of records are close to the reported time. Timing alone cannot identify the cause. " + NextStep(lead, gaps);
            }
            return "Timing alone cannot identify the cause. " + NextStep(lead, gaps);
        }
        /// <summary>
        /// Writes the startup section and returns true only when a startup record was found; both
        /// snapshots must share an origin. The record nearest the reported startup is shown. Its
        /// code is explained only if no symptom-window record has the same code. If that record is
        /// also among the symptom window's first three shutdown records, its reference line is left
        /// out.
        /// </summary>
        private static bool AppendStartup(StringBuilder text, string origin, DateTimeOffset boot, Snapshot captured, Snapshot onset, out string coverageWarning) {
            if (captured == null || origin != captured.origin) throw new InvalidDataException("The startup review requires evidence of the same origin as the symptom review.");
            Assessment assessment = Core.Assess(captured);
            // Single throws unless the startup assessment has exactly one KernelPower coverage
            // entry.
            Coverage startupCheck = assessment.coverage.Single(c => c.source == "KernelPower");
            text.AppendLine().AppendLine("When the PC started again");
            text.AppendLine("Reported startup: " + ClockStamp(boot) + ".");
            text.AppendLine("Startup window on this PC: " + LocalStamp(DateTimeOffset.Parse(assessment.startUtc, CultureInfo.InvariantCulture)) + " to " + LocalStamp(DateTimeOffset.Parse(assessment.endUtc, CultureInfo.InvariantCulture)) + ". Only unexpected shutdown records were checked here.");
            bool limited = startupCheck.status != "ok" && startupCheck.status != "empty";
            coverageWarning = limited ? "Limited startup check. " + CoverageDetail(startupCheck) : null;
            // An empty check returns false, so the caller treats the startup as having no record.
            if (startupCheck.count == 0) { text.AppendLine(limited ? "No usable startup record was available." : "No unexpected shutdown record was found in the startup window."); return false; }
            Check check = Rules.Normalize(captured).checks.Single(c => c.source == "KernelPower");
            // The nearest record is chosen by absolute distance from the reported startup, in
            // either direction.
            Observation nearest = check.events.OrderBy(e => (DateTimeOffset.Parse(e.timeUtc, CultureInfo.InvariantCulture) - boot).Duration()).First();
            DateTimeOffset recorded = DateTimeOffset.Parse(nearest.timeUtc, CultureInfo.InvariantCulture);
            text.AppendLine("Windows recorded an unexpected shutdown near startup. This can record the end of the previous session, even if the owner held the power button. The cause of the original symptom is still unknown.");
            string label = startupCheck.count == 1 ? "One matching startup record" : "Closest of " + startupCheck.count.ToString(CultureInfo.InvariantCulture) + " matching startup records";
            text.AppendLine(label + ": " + LocalStamp(recorded) + " (" + IncidentTimeline.Offset(recorded, boot) + ", relative to startup).");
            if (nearest.code > 0 && !onset.checks.SelectMany(c => c.events).Any(e => e.code == nearest.code)) text.AppendLine("Startup code only. " + StopCodeGuide.Explain(nearest.code));
            Check onsetCheck = onset.checks.Single(c => c.source == "KernelPower");
            // A record with the same time and record number in the symptom window is the same
            // shutdown seen twice.
            if (onsetCheck.events.Any(e => e.timeUtc == nearest.timeUtc && e.@ref == nearest.@ref)) {
                text.AppendLine("The same record is also in the symptom window. It describes one shutdown.");
                if (onsetCheck.events.Take(3).Any(e => e.timeUtc == nearest.timeUtc && e.@ref == nearest.@ref)) return true;
            }
            text.AppendLine("KernelPower  " + nearest.timeUtc + (nearest.@ref == null ? "" : "  Record " + nearest.@ref.Value.ToString(CultureInfo.InvariantCulture)) + (nearest.code == null ? "" : "  Stop code " + IncidentTimeline.StopCode(nearest.code.Value)));
            return true;
        }
    }
}
