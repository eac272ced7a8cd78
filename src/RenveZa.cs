/*
 * Builds two read-only Windows Forms windows that run one background check and show its result.
 * ReadoutWindow<T> owns the shared flow: the Shown event or the retry button calls the subclass's
 * ReadCurrent, which calls StartCheck. StartCheck clears old output and starts a Pending task, and
 * a 50 ms timer calls UpdateRead until that task ends or the timeout passes. Present then fills
 * the subclass's labels on the UI thread. DeviceWindow shows a DeviceFacts value, while
 * DriveStatusWindow shows a DriveStatusResult that DriveStatus builds by counting the HealthStatus
 * value WMI gives for each physical disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa
{
    // ─── Read-only hardware and battery windows ───────────────────────────
    internal abstract class ReadoutWindow<T> : Form where T : class
    {
        /// <summary>
        /// A static field in a generic type exists once per closed type, so windows of the same T
        /// share these two slots. A task that overran the timeout keeps its slot until its read
        /// really returns, which can make the next check report that Windows is still busy.
        /// </summary>
        private static readonly SemaphoreSlim readers = new SemaphoreSlim(2, 2);
        private readonly Func<CancellationToken, T> read;
        private readonly int timeout;
        /// <summary>
        /// A Forms timer ticks on the UI thread, so UpdateRead and Present can touch controls
        /// without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly Panel scroll = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
        /// <summary>
        /// The check in flight, or null when none is running; StartCheck refuses to start while
        /// this is set.
        /// </summary>
        private Pending pending;
        protected readonly TableLayoutPanel body = Stack();
        private readonly Label status;
        private readonly Button refresh;
        private readonly Button close;

        protected ReadoutWindow(string id, string title, string privacy, Size preferred,
                                Func<CancellationToken, T> read, int milliseconds)
        {
            // milliseconds is measured from the task's start by its Stopwatch and is checked only
            // on timer ticks, so the real limit is rounded up to the next 50 ms tick.
            this.read = read; timeout = milliseconds;
            Name = id + "Window"; Text = "T's PC Assist  |  " + title;
            Font = HomeStyle.Small; BackColor = HomeStyle.Paper; ForeColor = HomeStyle.Ink;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(530, 390); ClientSize = preferred;
            MinimizeBox = false; ShowInTaskbar = false;
            SuspendLayout();
            scroll.Name = id + "Scroll";
            status = Line(id + "Status", HomeStyle.Strong, HomeStyle.Teal);
            refresh = HomeStyle.Action(id + "Refresh", "Check again", true);
            close = HomeStyle.Action(id + "Close", "Close", false);
            body.Padding = new Padding(24, 15, 24, 18);
            Add(body, Line(id + "Title", HomeStyle.Head, HomeStyle.Ink, title), 0);
            Add(body, Line(id + "Privacy", HomeStyle.Small, HomeStyle.Sub, privacy), 3);
            Add(body, status, 10);
            scroll.Controls.Add(body);
            // RightToLeft flow puts the first control added, close, at the far right, with refresh
            // to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel { Name = id + "Actions", Dock = DockStyle.Bottom,
                AutoSize = true, Padding = new Padding(8, 10, 24, 10), FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.White, WrapContents = false };
            refresh.TabIndex = 0; close.TabIndex = 1;
            refresh.Size = new Size(148, 38); close.Size = new Size(145, 38);
            refresh.Margin = new Padding(0, 0, 10, 0);
            // When the window is shown modally, the Cancel result closes it; CancelButton also
            // maps Escape to this button.
            close.DialogResult = DialogResult.Cancel; CancelButton = close;
            // A modeless window is not closed by DialogResult, so it is closed here.
            close.Click += delegate { if (!Modal) Close(); };
            actions.Controls.AddRange(new Control[] { close, refresh });
            Controls.Add(scroll); Controls.Add(actions);
            refresh.Click += delegate { ReadCurrent(); };
            poll.Tick += delegate { UpdateRead(); };
            // The first check waits for Shown because StartCheck does nothing while the form is
            // not yet Visible.
            Shown += delegate { ReadCurrent(); };
            ResumeLayout(true);
            DisplayScale.Fit(this, true);
        }

        /// <summary>
        /// One-column table that grows a row per Add call and sizes itself to its content, docked
        /// to the top.
        /// </summary>
        protected static TableLayoutPanel Stack()
        {
            return new TableLayoutPanel { ColumnCount = 1, RowCount = 0, AutoSize = true,
                Dock = DockStyle.Top, Margin = Padding.Empty, GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) } };
        }

        protected static TableLayoutPanel Card(string id)
        {
            TableLayoutPanel panel = Stack(); panel.Name = id; panel.BackColor = Color.White;
            panel.Padding = new Padding(18, 14, 18, 14);
            return panel;
        }

        protected static Label Line(string id, Font font, Color color, string text = "")
        {
            Label label = HomeStyle.Label(text, font, color);
            label.Name = id; label.AutoSize = true; label.Dock = DockStyle.Top;
            label.UseCompatibleTextRendering = true;
            return label;
        }

        /// <summary>
        /// Appends child as the next auto-sized row, with space pixels above it; RowCount++ both
        /// picks the new row index and grows the table.
        /// </summary>
        protected static void Add(TableLayoutPanel panel, Control child, int space)
        {
            child.Margin = new Padding(0, space, 0, 0);
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(child, 0, panel.RowCount++);
        }

        /// <summary>
        /// Time printed in the status line after a successful check; the default is when the task
        /// was started.
        /// </summary>
        protected virtual DateTimeOffset CheckedAt(T value, DateTimeOffset requested)
        {
            return requested;
        }

        protected void StartCheck(string message)
        {
            // Ignores extra clicks during a check and any call on a closing or hidden window.
            if (pending != null || IsDisposed || Disposing || !Visible) return;
            refresh.Enabled = false; close.Text = "Cancel and close";
            scroll.AutoScrollPosition = Point.Empty; ClearResult();
            status.ForeColor = HomeStyle.Teal; status.Text = message;
            // Pending starts the task at once, so pending is set before the timer's first tick can
            // read it.
            pending = new Pending(read);
            poll.Start();
        }

        /// <summary>
        /// Owns one background task together with its cancellation source and timing.
        /// </summary>
        private sealed class Pending
        {
            internal readonly Task<T> Job;
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            internal readonly DateTimeOffset Started = DateTimeOffset.Now;
            internal readonly Stopwatch Elapsed = Stopwatch.StartNew();

            internal Pending(Func<CancellationToken, T> read)
            {
                CancellationToken token = stop.Token;
                // Passing the token to Task.Run means a token cancelled before the task starts
                // leaves the task Canceled without running read.
                Job = Task.Run<T>(delegate { return ReadLocal(read, token); }, token);
            }

            /// <summary>
            /// Cancellation is only requested and never awaited, so the read may still be running
            /// after this returns.
            /// </summary>
            internal void Retire()
            {
                if (!Job.IsCompleted) stop.Cancel();
                // Waits for the task to end before disposing the source, so the token stays usable
                // while read runs; handling the exception marks it observed.
                Job.ContinueWith(delegate(Task<T> finished)
                {
                    if (finished.IsFaulted) finished.Exception.Handle(delegate { return true; });
                    stop.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        private static T ReadLocal(Func<CancellationToken, T> read, CancellationToken token)
        {
            // Wait(0) takes a slot only if one is free right now; returning null instead of
            // waiting is what UpdateRead reports as Windows still answering.
            if (!readers.Wait(0, token)) return null;
            try { return read(token); }
            finally { readers.Release(); }
        }

        /// <summary>
        /// Timer callback; returns early while the task runs within the limit. For example, with
        /// 12000 ms it keeps returning for about 240 ticks.
        /// </summary>
        private void UpdateRead()
        {
            Pending finished = pending; if (finished == null) return;
            if (!finished.Job.IsCompleted && finished.Elapsed.ElapsedMilliseconds < timeout) return;
            // Read before Retire, because Retire cancels an unfinished task and its state could
            // change to Canceled.
            bool hung = !finished.Job.IsCompleted;
            // Retire clears pending first, so every branch below leaves the window ready for
            // another check.
            Retire(); refresh.Enabled = true; close.Text = "Close";
            status.ForeColor = Color.FromArgb(134, 66, 18);
            if (hung) status.Text = "Windows took too long to respond. Wait a moment and try again.";
            else if (finished.Job.IsCanceled) status.Text = "The check stopped before it finished. You can try again.";
            else if (finished.Job.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException so that an access error raised
                // inside read is recognised.
                Exception error = finished.Job.Exception.GetBaseException();
                status.Text = error is UnauthorizedAccessException
                    ? "Windows denied access to these details. Check with whoever manages this PC."
                    : "Windows could not provide these details. Try again in a moment.";
            }
            else if (finished.Job.Result == null)
                status.Text = "Windows is still answering earlier requests. Wait a moment before trying again.";
            else
            {
                T result = finished.Job.Result;
                // Layout is suspended while Present changes many labels, then resumed once in
                // finally even if Present throws.
                body.SuspendLayout();
                try
                {
                    status.ForeColor = HomeStyle.Teal;
                    status.Text = "Check started  " + CheckedAt(result, finished.Started)
                        .ToLocalTime().ToString("MMM d, yyyy   h:mm:ss tt   'UTC'zzz");
                    Present(result); refresh.Text = "Check again";
                }
                finally { body.ResumeLayout(true); }
                // Scrolls back to the top so a new result is read from its heading.
                scroll.AutoScrollPosition = Point.Empty;
                return;
            }
            // Reached only by the failure branches; the success branch returns before this.
            refresh.Text = "Try again";
        }

        /// <summary>
        /// Stops polling and hands the running task to Pending.Retire; a second call finds pending
        /// null and does nothing.
        /// </summary>
        private void Retire()
        {
            poll.Stop(); Pending old = pending; pending = null;
            if (old != null) old.Retire();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Retire();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // IsDisposed guards against running the cleanup twice when Dispose is called again.
            if (disposing && !IsDisposed) { Retire(); poll.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Handles paging keys for the scrolled body only while its vertical bar is showing; other
        /// keys go to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            if (scroll.VerticalScroll.Visible)
            {
                // AutoScrollPosition reads back as negative offsets but is set with positive ones,
                // hence the sign flip.
                int y = -scroll.AutoScrollPosition.Y;
                // A page is the visible height less 36 pixels, so some lines stay in view; a 500
                // pixel view moves by 464.
                int page = Math.Max(1, scroll.ClientSize.Height - 36);
                switch (key)
                {
                    case Keys.PageDown: y += page; break;
                    case Keys.PageUp: y -= page; break;
                    case Keys.End: y = scroll.VerticalScroll.Maximum; break;
                    case Keys.Home: y = 0; break;
                    default: return base.ProcessCmdKey(ref msg, key);
                }
                // Negative targets from PageUp are clamped to zero; targets past the end are left
                // to the panel.
                scroll.AutoScrollPosition = new Point(0, Math.Max(0, y));
                return true;
            }
            return base.ProcessCmdKey(ref msg, key);
        }
        /// <summary>
        /// Subclasses call StartCheck here with their own status message.
        /// </summary>
        protected abstract void ReadCurrent();
        /// <summary>
        /// Called before every check so that a failed check never leaves an earlier result on
        /// screen.
        /// </summary>
        protected abstract void ClearResult();
        protected abstract void Present(T value);
    }

    /// <summary>
    /// Shows DeviceFacts fields in a hardware card and a battery card, both hidden until a check
    /// succeeds.
    /// </summary>
    internal sealed class DeviceWindow : ReadoutWindow<DeviceFacts>
    {
        private readonly TableLayoutPanel hardware = Card("deviceHardware");
        private readonly TableLayoutPanel battery = Card("deviceBattery");
        private readonly Label manufacturer = Line("deviceManufacturer", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label model = Line("deviceModel", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label processor = Line("deviceProcessor", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label memory = Line("deviceMemory", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label hardwareNote = Line("deviceHardwareNote", HomeStyle.Small, HomeStyle.Sub);
        private readonly Label hardwareSource = Line("deviceHardwareSource", HomeStyle.Small, HomeStyle.Sub);
        private readonly Label heading = Line("deviceBatteryHeading", HomeStyle.Title, HomeStyle.Teal);
        private readonly Label detail = Line("deviceBatteryDetail", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label advice = Line("deviceBatteryAdvice", HomeStyle.Small, HomeStyle.Ink);
        private readonly Label batterySource = Line("deviceBatterySource", HomeStyle.Small, HomeStyle.Sub);

        /// <summary>
        /// The parameterless form uses DeviceFacts.Read with a 12 second limit; the other
        /// constructor lets any reader and limit be passed in.
        /// </summary>
        internal DeviceWindow() : this(DeviceFacts.Read, 12000) { }
        internal DeviceWindow(Func<CancellationToken, DeviceFacts> read, int milliseconds)
            : base("device", "My PC & battery",
                   "These details stay on this screen. The app doesn't save, share or add them to reports.",
                   new Size(880, 610), read, milliseconds)
        {
            Add(hardware, Line("deviceHardwareTitle", HomeStyle.Title, HomeStyle.Teal, "Computer details"), 0);
            // Two-column grid: the name column fits its text and the value column takes the
            // remaining width.
            TableLayoutPanel grid = Stack(); grid.ColumnCount = 2;
            grid.ColumnStyles.Clear();
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Field(grid, "Manufacturer", manufacturer);
            Field(grid, "Model", model);
            Field(grid, "Processor", processor);
            Field(grid, "Memory (RAM)", memory);
            Add(hardware, grid, 3); Add(hardware, hardwareNote, 10); Add(hardware, hardwareSource, 4);
            Add(battery, heading, 0); Add(battery, detail, 8); Add(battery, advice, 6); Add(battery, batterySource, 9);
            Add(body, hardware, 13); Add(body, battery, 12);
            // Both cards stay hidden until Present shows them.
            hardware.Visible = battery.Visible = false;
        }

        /// <summary>
        /// Adds one name/value row; the name label is named after the value label plus "Label". Its
        /// 8 pixel top margin against the value's 6 lines up the two fonts.
        /// </summary>
        private static void Field(TableLayoutPanel grid, string key, Label value)
        {
            Label label = Line(value.Name + "Label", HomeStyle.Small, HomeStyle.Sub, key);
            label.Margin = new Padding(0, 8, 26, 0); value.Margin = new Padding(0, 6, 0, 0);
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int row = grid.RowCount++;
            grid.Controls.Add(label, 0, row); grid.Controls.Add(value, 1, row);
        }

        protected override void ReadCurrent()
        {
            StartCheck("Reading this PC's hardware and battery information from Windows.");
        }

        /// <summary>
        /// Uses the time carried in the facts rather than the task start time.
        /// </summary>
        protected override DateTimeOffset CheckedAt(DeviceFacts facts, DateTimeOffset requested)
        {
            return facts.CheckedAt;
        }

        protected override void ClearResult()
        {
            hardware.Visible = battery.Visible = false;
            foreach (Label field in new Label[] { manufacturer, model, processor, memory,
                hardwareNote, hardwareSource, heading, detail, advice, batterySource }) field.Text = "";
        }

        protected override void Present(DeviceFacts facts)
        {
            manufacturer.Text = facts.Manufacturer; model.Text = facts.Model;
            processor.Text = facts.Processor; memory.Text = facts.Memory;
            hardwareNote.Text = facts.HardwareNote; hardwareSource.Text = "Source   " + facts.HardwareSource;
            heading.Text = facts.BatteryHeading; detail.Text = facts.BatteryDetail;
            advice.Text = facts.BatteryAdvice; batterySource.Text = "Source   " + facts.BatterySource;
            hardware.Visible = battery.Visible = true;
        }
    }

    /// <summary>
    /// Immutable text for the drive health card, filled by Counts.Assess.
    /// </summary>
    internal sealed class DriveStatusResult
    {
        internal readonly string Heading, Detail, Advice, Source;

        internal DriveStatusResult(string heading, string detail, string advice, string source)
        {
            Heading = heading; Detail = detail; Advice = advice; Source = source;
        }
    }

    /// <summary>
    /// Counts the HealthStatus values WMI returns for physical disks and turns the counts and any
    /// failure into plain text.
    /// </summary>
    internal static class DriveStatus
    {
        /// <summary>
        /// A reader calls observe once per disk; Collect accepts any reader, and Read passes Query.
        /// </summary>
        internal delegate void Reader(Action<object> observe);
        private const string Origin = "Windows WMI · MSFT_PhysicalDisk.HealthStatus";
        private const string Denied = "Windows denied access.";
        private const string Timeout = "The Windows check timed out.";
        private const string Missing = "Windows did not provide this check.";
        private const string Unavailable = "Windows could not finish the check.";
        private const string LimitedAdvice =
            "Check your backup. If files do not open or copy normally, ask a technician for help.";

        internal static DriveStatusResult Read()
        {
            return Collect(Query);
        }

        /// <summary>
        /// Each WMI value is read and passed to observe as it arrives, so counts gathered before an
        /// exception are kept.
        /// </summary>
        private static void Query(Action<object> observe)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Two seconds limit the connection and each enumeration wait; a separate six second
            // check stops the loop as a whole.
            TimeSpan limit = TimeSpan.FromSeconds(2);
            ManagementScope scope = new ManagementScope(@"root\Microsoft\Windows\Storage",
                new ConnectionOptions { Timeout = limit });
            ObjectQuery query = new ObjectQuery("SELECT HealthStatus FROM MSFT_PhysicalDisk");
            EnumerationOptions options = new EnumerationOptions
            { ReturnImmediately = true, Rewindable = false, Timeout = limit };
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query, options))
            using (ManagementObjectCollection drives = search.Get())
                foreach (ManagementObject drive in drives)
                    using (drive)
                    {
                        // Checked only when a disk arrives, so a slow first item is limited by the
                        // enumeration timeout, not by this check.
                        if (clock.Elapsed.TotalSeconds >= 6) throw new TimeoutException();
                        object value;
                        try { value = drive["HealthStatus"]; }
                        catch (ManagementException error)
                        {
                            // A NotFound error is treated as a missing value and counted as
                            // unknown; any other WMI error ends the query.
                            if (error.ErrorCode != ManagementStatus.NotFound) throw;
                            value = null;
                        }
                        observe(value);
                    }
        }

        /// <summary>
        /// Sorts a numeric error code into one of the user messages using the named constants as
        /// given; any other code becomes the generic message.
        /// </summary>
        private static string Reason(int status)
        {
            const int DENIED = unchecked((int)0x80070005), DCOM_DENIED = unchecked((int)0x80041003),
                TIMEOUT = unchecked((int)0x80041069), TIMED_OUT = 0x00040004, NAMESPACE = unchecked((int)0x8004100E),
                PROVIDER = unchecked((int)0x80041010);
            if (status == DENIED || status == DCOM_DENIED) return Denied;
            if (status == TIMED_OUT || status == TIMEOUT) return Timeout;
            if (status == PROVIDER || status == NAMESPACE) return Missing;
            return Unavailable;
        }

        internal static DriveStatusResult Collect(Reader read)
        {
            // gap stays null when the reader finishes; otherwise it holds the message for the
            // exception that ended the reading.
            Counts counts = new Counts(); string gap = null;
            try
            {
                read(counts.Observe);
            }
            catch (UnauthorizedAccessException) { gap = Denied; }
            catch (System.Security.SecurityException) { gap = Denied; }
            catch (TimeoutException) { gap = Timeout; }
            catch (ManagementException error) { gap = Reason((int)error.ErrorCode); }
            catch (COMException error) { gap = Reason(error.ErrorCode); }
            catch (NotSupportedException) { gap = Missing; }
            catch (InvalidDataException) { gap = "Too many drive entries to review."; }
            catch (IOException) { gap = Unavailable; }
            return counts.Assess(gap);
        }

        /// <summary>
        /// Tallies of observed statuses; every call to Observe adds to total and to exactly one
        /// bucket.
        /// </summary>
        private sealed class Counts
        {
            private int total, healthy, warning, unhealthy, unknown;

            internal void Observe(object value)
            {
                // Limits the count to 256; the 257th value throws and the first 256 are kept.
                if (total >= 256) throw new InvalidDataException();
                total++;
                // WMI may return this property as ushort or int; null or any other type becomes -1
                // and is counted as unknown.
                int status = value is ushort ? (ushort)value : value is int ? (int)value : -1;
                switch (status) { case 0: healthy++; break; case 1: warning++; break; case 2: unhealthy++; break; default: unknown++; break; }
            }

            /// <summary>
            /// Picks the strongest case: no data, then any warning or unhealthy disk, then unknown
            /// values or a gap, then all healthy.
            /// </summary>
            internal DriveStatusResult Assess(string gap)
            {
                // With nothing counted, the gap message, if any, replaces the no-entries text.
                if (total == 0) return new DriveStatusResult("Drive status unavailable", gap ??
                    "Windows returned no drive entries. This does not mean your PC has no drives.",
                    LimitedAdvice, Origin);
                List<string> summary = new List<string>();
                if (healthy > 0) summary.Add(healthy + " healthy");
                if (warning > 0) summary.Add(warning + (warning == 1 ? " warning" : " warnings"));
                if (unhealthy > 0) summary.Add(unhealthy + " unhealthy");
                if (unknown > 0) summary.Add(unknown + " unknown");
                // For example, 2 healthy and 1 warning give "3 physical drives reported. 2
                // healthy, 1 warning. "; a gap adds "Partial results. " and its message in front.
                string counted = (gap == null ? "" : "Partial results. " + gap + " ") + total +
                    (total == 1 ? " physical drive reported. " : " physical drives reported. ") +
                    string.Join(", ", summary) + ". ";
                // Any flagged disk wins over a gap, since a warning counted before a failure is
                // still shown.
                if (warning + unhealthy > 0)
                    return new DriveStatusResult(unhealthy > 0
                            ? "Windows flagged a drive as unhealthy" : "Windows reported a drive warning",
                        counted + "This check cannot tell which drive letter is affected.",
                        "Check your backup first. If files are readable, back up important data to a different device. Ask a technician to identify the drive before any repair.",
                        Origin);
                // Any unknown value or interrupted reading means a calm summary cannot be given.
                if (unknown > 0 || gap != null)
                    return new DriveStatusResult("Drive status is incomplete", counted + "Some drive information is missing.",
                        LimitedAdvice, Origin);
                return new DriveStatusResult("No drive warnings reported", counted +
                        "Windows may not list every drive. This cannot predict a failure.",
                    "Keep regular backups. If you see errors opening or copying files, ask a technician to check the drive.",
                    Origin);
            }
        }
    }

    /// <summary>
    /// Shows one DriveStatusResult card, hidden until a check succeeds.
    /// </summary>
    internal sealed class DriveStatusWindow : ReadoutWindow<DriveStatusResult>
    {
        private readonly TableLayoutPanel result = Card("driveStatusResult");
        private readonly Label heading = Line("driveStatusHeading", HomeStyle.Title, HomeStyle.Ink);
        private readonly Label detail = Line("driveStatusDetail", HomeStyle.Small, HomeStyle.Ink);
        private readonly Label advice = Line("driveStatusAdvice", HomeStyle.Strong, HomeStyle.Ink);
        private readonly Label source = Line("driveStatusSource", HomeStyle.Small, HomeStyle.Sub);

        /// <summary>
        /// DriveStatus.Read takes no token, so the cancellation token is not passed on and a
        /// retired read ends only by Query's own limits.
        /// </summary>
        internal DriveStatusWindow()
            : this(delegate { return DriveStatus.Read(); }, 12000)
        { }

        internal DriveStatusWindow(Func<CancellationToken, DriveStatusResult> read, int milliseconds)
            : base("driveStatus", "Drive health",
                   "This check counts the statuses Windows reports. It does not read your files, collect drive IDs or save results.",
                   new Size(780, 475), read, milliseconds)
        {
            Add(result, heading, 0); Add(result, detail, 8);
            Add(result, Line("driveStatusNext", HomeStyle.Title, HomeStyle.Teal, "What to do next"), 14);
            Add(result, advice, 6); Add(result, source, 14);
            Add(body, result, 13);
            // Fixed note below the card, shown whether or not a check succeeds.
            Add(body, Line("driveStatusLimit", HomeStyle.Small, HomeStyle.Sub,
                "Windows reports on physical drives here. For free space by drive letter, use Drives & storage on the home screen."), 12);
            result.Visible = false;
        }

        protected override void ReadCurrent()
        {
            StartCheck("Asking Windows about the physical drives it can see.");
        }

        protected override void ClearResult()
        {
            result.Visible = false; heading.Text = detail.Text = advice.Text = source.Text = "";
        }

        protected override void Present(DriveStatusResult reading)
        {
            heading.Text = reading.Heading; detail.Text = reading.Detail;
            advice.Text = reading.Advice; source.Text = "Source   " + reading.Source;
            result.Visible = true;
        }
    }
}
