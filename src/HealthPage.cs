/*
 * A Windows Forms panel that runs a six-part PC check through an injected scan delegate, shows
 * progress while results arrive, then lists the six results as selectable rows beside or above a
 * detail pane. StartScan stores its CancellationTokenSource in waiting. Stop clears that field
 * before cancelling, and every continuation compares waiting with its own request, so late output
 * from an abandoned scan is dropped. Present installs a report as current and selects the first
 * row. SelectResult fills the detail labels and picks the guide key raised through Guide. Arrange
 * and ArrangeDetail place every control in DisplayScale units, using either a waiting layout or a
 * side-by-side or stacked result layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class HealthPage : Panel
    {
        /// <summary>
        /// Called with a cancellation token and a per-result callback, and returns the finished
        /// report.
        /// </summary>
        private readonly Func<CancellationToken, Action<HealthResult>, Task<HealthReport>> runScan;
        private readonly Label headline = HomeStyle.Label("", HomeStyle.Head, HomeStyle.Ink);
        private readonly Label meta = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Sub);
        private readonly Label message = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Sub);
        private readonly Button run = HomeStyle.Action("healthAgain", "Check again", true);
        private readonly Button save = HomeStyle.Action("healthSave", "Save summary", false);
        private readonly Button history = HomeStyle.Action("healthHistory", "Check history", false);
        private readonly Button action = HomeStyle.Action("healthAction", "", true);
        private readonly Button cancel = HomeStyle.Action("healthStop", "Stop waiting", false);
        private readonly ProgressBar progress = new ProgressBar
        {
            Minimum = 0, Maximum = 6, Name = "healthProgress", Style = ProgressBarStyle.Continuous
        };
        /// <summary>
        /// Always six rows, and Present and SelectResult index report.Items by row, so a report
        /// must carry at least six items.
        /// </summary>
        private readonly HealthRow[] rows = new HealthRow[6];
        private readonly Panel detail = new Panel
        {
            Name = "healthDetail", BackColor = Color.White, AutoScroll = true
        };
        private readonly Label category = HomeStyle.Label("", HomeStyle.Meta, HomeStyle.Teal);
        private readonly Label finding = HomeStyle.Label("", HomeStyle.Title, HomeStyle.Ink);
        private readonly Label body = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Ink);
        private readonly Label nextHead = HomeStyle.Label("What to do next", HomeStyle.Strong, HomeStyle.Teal);
        private readonly Label next = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Ink);
        private readonly Label origin = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Sub);
        /// <summary>
        /// Titles returned so far in the running scan; its count drives the progress bar, whose
        /// maximum is 6.
        /// </summary>
        private readonly List<string> finished = new List<string>();

        /// <summary>
        /// current is the report on screen and is null while scanning or after a failure; last is
        /// the latest live report with at least one usable reading, which ShowLast redisplays.
        /// </summary>
        private HealthReport current, last;
        /// <summary>
        /// Key passed to Guide from the action button; null hides the button.
        /// </summary>
        private string guide;
        /// <summary>
        /// Non-null while a scan is awaited; it blocks a second StartScan and identifies which
        /// request is still wanted.
        /// </summary>
        private CancellationTokenSource waiting;
        private int focusIndex;
        /// <summary>
        /// Stops Arrange from re-entering itself while it is moving controls.
        /// </summary>
        private bool busyLayout;

        /// <summary>
        /// Incident time of the selected row, or null when nothing is shown or the report is a
        /// sample.
        /// </summary>
        internal DateTimeOffset? SelectedEvent { get { return current != null && !current.Example ? current.Items[focusIndex].Incident : null; } }

        internal event Action<string> Guide;
        internal event Action<HealthReport> Changed;
        /// <summary>Abandon a running scan and move to a new screen.</summary>
        internal event Action Stopped;

        internal HealthPage(HealthScan engine)
            : this(engine.Run)
        {
        }

        internal HealthPage(Func<CancellationToken, Action<HealthResult>, Task<HealthReport>> read)
        {
            runScan = read;
            Name = "healthPage"; Dock = DockStyle.Fill; DoubleBuffered = true;
            BackColor = HomeStyle.Paper; AutoScroll = true; ResizeRedraw = true;
            headline.Name = "healthTitle"; meta.Name = "healthMeta"; message.Name = "healthMessage";
            category.Name = "healthCategory"; finding.Name = "healthFinding";
            body.Name = "healthObservation"; next.Name = "healthNext"; origin.Name = "healthSource";
            SuspendLayout();
            Controls.AddRange(new Control[] { headline, meta, message, run, save, history, cancel, progress, detail });
            detail.Controls.AddRange(new Control[] { category, finding, body, nextHead, next, origin, action });
            for (int i = 0; i < rows.Length; i++)
            {
                // Each closure needs its own copy, because the for variable is shared across
                // iterations; capturing i would make every row pass 6 and overrun the six-item
                // arrays.
                int index = i;
                rows[i] = new HealthRow(i); Controls.Add(rows[i]);
                rows[i].Click += delegate { SelectResult(index, true); };
            }
            run.TabIndex = 0; save.TabIndex = 1; history.TabIndex = 2; detail.TabIndex = 10;
            // Rows take tab stops 3 to 8, between the history button (2) and the detail pane (10).
            for (int i = 0; i < rows.Length; i++) rows[i].TabIndex = 3 + i;
            history.AccessibleDescription = "Save this check for later, or compare it with a file you saved on this PC.";
            history.Click += delegate
            {
                if (waiting != null || current == null || !LocalCheckup.CanSave(current)) return;
                using (var open = new HistoryWindow(current)) open.ShowDialog(this);
                history.Focus();
            };
            run.Click += delegate { StartScan(); };
            // Stop is a no-op when nothing is running, so this button also works as "Back to home"
            // after a failure.
            cancel.Click += delegate { Stop(); if (Stopped != null) Stopped(); };
            action.Click += delegate
            {
                // Guides open only for a live report, never for the fictional sample.
                if (guide != null && current != null && !current.Example && Guide != null) Guide(guide);
            };
            save.Click += delegate { SaveSummary(); };
            ResumeLayout(false);
        }

        private void SaveSummary()
        {
            // The report is captured once so the suggested file name and the saved content come
            // from the same report.
            var report = current;
            if (report == null) return;
            using (var picker = new SaveFileDialog
            {
                Title = "Save PC check summary",
                Filter = "Text summary (*.txt)|*.txt", DefaultExt = "txt",
                RestoreDirectory = true,
                FileName = report.Example
                    ? "CYSAREX-PC-Assist-fictional-PC-check.txt"
                    : "CYSAREX-PC-Assist-PC-check-" + report.Started.ToString("yyyy-MM-dd-HHmm") + ".txt"
            })
            {
                // Nothing is written unless the user both picks a file and accepts the privacy
                // confirmation.
                if (picker.ShowDialog(this) != DialogResult.OK || !SavePrivacy.Confirm(this, picker.FileName)) return;
                try
                {
                    report.Save(picker.FileName);
                    message.Text = report.Example ? "Fictional example saved." : "Summary saved. Review the file before sharing.";
                }
                catch (InvalidDataException ex) { message.Text = ex.Message; }
                catch (Exception ex) { message.Text = IncidentPage.SaveFailure(ex, ".txt"); }
            }
        }
        #region Scan lifecycle

        /// <summary>
        /// Clears the screen into waiting mode and awaits runScan. A live report is then presented,
        /// and if it has usable readings it is also kept in last. Any failure shows an interrupted
        /// state instead.
        /// </summary>
        internal async void StartScan()
        {
            if (waiting != null) return;
            // Clearing current makes Arrange use the waiting layout and makes row clicks, save and
            // history do nothing until a report arrives.
            current = null;
            var request = new CancellationTokenSource();
            waiting = request;
            finished.Clear(); progress.Value = 0;
            headline.Text = "Checking this PC";
            meta.Text = "Reading storage, memory, power and selected events from the last 7 days.";
            message.Text = "Waiting for Windows. No repairs or settings changes.";
            ShowMode(false);
            // Focus moves to the cancel button because the rows and the run button are hidden in
            // waiting mode.
            cancel.Focus();
            try
            {
                var report = await runScan(request.Token, delegate(HealthResult row)
                {
                    // Progress from a scan that was stopped, replaced or outlived by a disposed
                    // page is ignored.
                    if (waiting != request || IsDisposed || Disposing) return;
                    finished.Add(row.Title);
                    progress.Value = finished.Count;
                    // For example, after the third result titled Memory this reads "3 of 6
                    // returned · Memory".
                    message.Text = finished.Count.ToString() + " of 6 returned    ·    " + row.Title;
                });
                // The page may have been stopped or disposed during the await; an abandoned scan
                // leaves the screen alone.
                if (waiting != request || IsDisposed || Disposing) return;
                // A missing or sample report is turned into an exception so it ends in the "Check
                // interrupted" state.
                if (report == null || report.Example) throw new InvalidDataException("A PC check requires a live report.");
                Present(report);
                // Checked again because Present runs UI code before the result is recorded.
                if (waiting != request || IsDisposed || Disposing) return;
                // Readings that could be made this time replace the earlier ones;
                // if nothing at all could be read, the earlier set is kept.
                if (report.Items.Any(delegate(HealthResult row) { return row.State == HealthState.Clear || row.State == HealthState.Review; }))
                {
                    // For example, if all six results come back neither Clear nor Review, last
                    // keeps the earlier report and Changed is not raised.
                    last = report;
                    if (Changed != null) Changed(report);
                }
                else if (last != null)
                {
                    message.Text = "No usable readings this time. Last check still shows the earlier results.";
                }
                // Cleared only after the report is handled, so Check again and history stay
                // blocked until then.
                waiting = null;
            }
            catch (Exception ex)
            {
                // Cancellation caused by Stop arrives here with waiting already changed, so it
                // exits silently instead of showing an error.
                if (IsDisposed || Disposing || waiting != request) return;
                waiting = null;
                current = null;
                ShowMode(false);
                headline.Text = "Check interrupted";
                meta.Text = last == null ? "No new summary is available. You can try again." : "No new summary is available. Choose Last check on the home screen for the previous results.";
                message.Text = "The check could not finish (" + ex.GetType().Name + ").";
                progress.Visible = false; cancel.Text = "Back to home";
                cancel.AccessibleDescription = "Return home to try again.";
            }
            finally
            {
                // The token source is released on every path.
                request.Dispose();
            }
        }

        internal void Stop()
        {
            // waiting is cleared before Cancel so that callbacks triggered by cancelling already
            // see this scan as abandoned; the Windows read itself may keep running.
            var request = waiting;
            waiting = null;
            if (request != null) request.Cancel();
        }

        /// <summary>
        /// Abandons any scan and shows the fictional report, which disables guides and the history
        /// button.
        /// </summary>
        internal void ShowSample() { Stop(); Present(HealthReport.Fictional()); }

        /// <summary>
        /// Redisplays the kept report only while no scan is waiting, and labels it with its start
        /// time.
        /// </summary>
        internal void ShowLast() { if (waiting == null && last != null) Present(last, true); }

        private void Present(HealthReport report, bool previous = false)
        {
            current = report;
            headline.Text = (report.Example ? "Sample   ·   " : "") + report.Headline;
            meta.Text = previous
                ? "Previous check  |  " + report.Started.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + "  |  " + report.Coverage
                : report.Coverage;
            message.Text = report.Example
                ? "Fictional example   ·   No checks ran on your PC."
                : "Checked " + report.Time + "   ·   No changes made";
            // Sample reports get a distinct message colour; ShowMode restores the normal one on
            // the next scan.
            message.ForeColor = report.Example ? Color.FromArgb(127, 72, 16) : HomeStyle.Sub;
            run.Text = report.Example ? "Check my PC" : "Check again";
            for (int i = 0; i < rows.Length; i++) rows[i].SetResult(report.Items[i]);
            // ShowMode must run first so the detail pane is visible and sized; ArrangeDetail skips
            // a pane narrower than 100.
            ShowMode(true); SelectResult(0, false); FocusRow();
        }

        private void ShowMode(bool complete)
        {
            // Arrange adds AutoScrollPosition into its coordinates, so the scroll is reset before
            // switching modes.
            AutoScrollPosition = Point.Empty;
            SuspendLayout();
            foreach (var r in rows) r.Visible = complete;
            run.Visible = save.Visible = detail.Visible = complete;
            // History is offered only for a live report that LocalCheckup.CanSave accepts.
            history.Visible = complete && current != null && !current.Example && LocalCheckup.CanSave(current);
            progress.Visible = cancel.Visible = !complete;
            cancel.Text = "Stop waiting";
            cancel.AccessibleDescription = "Return home. A Windows read already in progress can finish in the background.";
            if (!complete) message.ForeColor = HomeStyle.Sub;
            ResumeLayout(); Arrange();
        }
        #endregion


        internal void FocusRow() { if (current != null) rows[focusIndex].Focus(); }

        private void SelectResult(int index, bool manual)
        {
            if (current == null) return;
            focusIndex = index;
            for (int i = 0; i < rows.Length; i++) rows[i].Selected = i == index;
            HealthResult r = current.Items[index];
            category.Text = (current.Example ? "EXAMPLE   /   " : "")
                + r.Title.ToUpperInvariant() + "   /   " + r.Status.ToUpperInvariant();
            finding.Text = r.Brief; body.Text = r.Detail; next.Text = r.Next;
            origin.Text = "Source   " + r.Source;
            // Only the five keys below get a guide; any other key leaves the action button hidden
            // and its old text unused.
            guide = null;
            if (!current.Example)
            {
                switch (r.Key)
                {
                    case "storage": guide = "drives"; action.Text = "Open drive guide"; break;
                    case "memory": guide = "performance"; action.Text = "Compare CPU and memory"; break;
                    case "updates": guide = "updates"; action.Text = "Check update history"; break;
                    case "stability": case "hardware": guide = "incident"; action.Text = "Review an incident"; break;
                }
            }
            action.Visible = guide != null;
            detail.AutoScrollPosition = Point.Empty;
            ArrangeDetail();
            // In the stacked layout the detail pane sits below the rows, so a click scrolls it
            // into view.
            if (manual && Stacked) ScrollControlIntoView(detail);
        }

        // Matches the responsive break in Arrange(): grid and detail side by
        // side while there is room, stacked when the window gets narrow.
        private bool Stacked { get { return ClientSize.Width < DisplayScale.Pixels(790); } }

        #region Responsive layout

        protected override void OnLayout(LayoutEventArgs e) { Arrange(); base.OnLayout(e); }

        /// <summary>
        /// Lays out in DisplayScale units. At 1400 units wide the margin is max(30, (1400 − 1140) /
        /// 2) = 130, giving a fit width of 1140. At 800 units it is max(30, −170) = 30, giving a
        /// fit width of 740.
        /// </summary>
        private void Arrange()
        {
            // Returns until all six rows exist and the panel has a usable width.
            if (busyLayout || ClientSize.Width < 250 || rows == null || rows[5] == null) return;
            busyLayout = true;
            try
            {
                SuspendLayout();
                int wide = DisplayScale.Units(ClientSize.Width);
                int margin = Math.Max(Stacked ? 18 : 30, (wide - 1140) / 2);
                // Adding the scroll offset, which is negative when scrolled down, moves the
                // controls with the scrollbar.
                int top = DisplayScale.Units(AutoScrollPosition.Y) + 16;
                int fit = wide - margin * 2;
                bool stacked = Stacked;
                int detailTop = top + (stacked ? 133 : 89);

                if (current == null)
                {
                    AutoScrollMinSize = Size.Empty;
                    DisplayScale.SetLayoutBounds(headline, margin, top + 26, fit, 48);
                    DisplayScale.SetLayoutBounds(meta, margin, top + 82, fit, 46);
                    DisplayScale.SetLayoutBounds(progress, margin, top + 146, fit, 12);
                    DisplayScale.SetLayoutBounds(message, margin, top + 170, fit, 48);
                    DisplayScale.SetLayoutBounds(cancel, margin, top + 233, 155, 41);
                }
                else
                {
                    bool exported = LocalCheckup.CanSave(current);
                    // Width of the button group: history 132 + gap 10 + save 141 + gap 10 + run
                    // 131 = 424; without history it is 141 + 10 + 131 = 282.
                    int controls = exported ? 424 : 282;
                    bool stackedHead = stacked || fit - controls - 10 < DisplayScale.Units(TextRenderer.MeasureText(headline.Text, headline.Font).Width);
                    // The stacked layout's 133 already leaves room for buttons below the headline;
                    // the wide layout needs an extra 44 when the headline takes the full width.
                    if (stackedHead && !stacked) detailTop += 44;
                    DisplayScale.SetLayoutBounds(headline, margin, top, stackedHead ? fit : fit - controls - 8, 42);
                    // Meta is measured with word wrap, never less than 25 units high; any extra
                    // height pushes the rows and detail pane down.
                    int metaHeight = Math.Max(25, DisplayScale.Units(TextRenderer.MeasureText(meta.Text, meta.Font, new Size(DisplayScale.Pixels(fit - 6), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height) + 4);
                    int metaExtra = metaHeight - 25;
                    DisplayScale.SetLayoutBounds(meta, margin, top + 41, fit, metaHeight);
                    detailTop += metaExtra;
                    int right = margin + fit;
                    int actionLeft = stackedHead ? margin : right - controls;
                    int actionTop = top + (stackedHead ? 77 + metaExtra : 5);
                    DisplayScale.SetLayoutBounds(history, actionLeft, actionTop, 132, 38);
                    if (exported) actionLeft += 142;
                    DisplayScale.SetLayoutBounds(save, actionLeft, actionTop, 141, 38);
                    DisplayScale.SetLayoutBounds(run, actionLeft + 151, actionTop, 131, 38);
                    // Beside the detail pane the grid takes 44.5% of the fit width but at least
                    // 354, for example 507 when the fit width is 1140.
                    int gridWidth = stacked ? fit : Math.Max(354, (int)(fit * 0.445));
                    for (int i = 0; i < rows.Length; i++) DisplayScale.SetLayoutBounds(rows[i], margin, detailTop + i * 73, gridWidth, 65);
                    if (!stacked) DisplayScale.SetLayoutBounds(detail, margin + gridWidth + 17, detailTop, fit - gridWidth - 17, 430);
                    else DisplayScale.SetLayoutBounds(detail, margin, detailTop + 445, fit, 395);
                    // Wide layout: six rows at 73 units each = 438, plus a small gap = 442.
                    // Stacked layout: detail top 445 + detail height 395 + 10 = 850.
                    int contentBottom = detailTop + (stacked ? 850 : 442);
                    DisplayScale.SetLayoutBounds(message, margin, contentBottom, fit, 30);
                    AutoScrollMinSize = new Size(0, DisplayScale.Pixels(contentBottom - top + 68));
                    ArrangeDetail();
                }
                ResumeLayout();
            }
            finally { busyLayout = false; }
        }

        /// <summary>
        /// Stacks the six detail labels top to bottom, each measured at the wrapped text width. It
        /// then places the action button and sets the pane's scroll height, leaving more room when
        /// the button is shown.
        /// </summary>
        private void ArrangeDetail()
        {
            if (current == null || detail.Width < 100) return;
            int textWidth = DisplayScale.Units(detail.ClientSize.Width) - 50;
            // Positions include the pane's own scroll offset, and the scroll height below
            // subtracts it back, so it covers the full content.
            int y = DisplayScale.Units(detail.AutoScrollPosition.Y) + 20;
            detail.SuspendLayout();
            foreach (var l in new Label[] { category, finding, body, nextHead, next, origin })
            {
                int height = DisplayScale.Units(TextRenderer.MeasureText(l.Text, l.Font, new Size(DisplayScale.Pixels(textWidth - 6), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height) + 5;
                DisplayScale.SetLayoutBounds(l, 21, y, textWidth, height);
                // Gaps grow to 14 after the observation and 13 after the next steps to separate
                // the sections; other labels get 7.
                y += height + (l == body ? 14 : l == next ? 13 : 7);
            }
            DisplayScale.SetLayoutBounds(action, 21, y + 6, Math.Min(228, textWidth), 39);
            detail.AutoScrollMinSize = new Size(0, DisplayScale.Pixels(y + (guide == null ? 18 : 65)) - detail.AutoScrollPosition.Y);
            detail.ResumeLayout();
        }


        #endregion
        protected override void Dispose(bool disposing)
        {
            // A scan still running is abandoned so its callbacks do not touch a disposed page.
            if (disposing) Stop();
            base.Dispose(disposing);
        }
    }
}
