/*
 * Runs a before-and-after slowdown check in a Windows Forms page: each check starts a CPU reading
 * and a memory sample at the same time, shows both in a Before or After card, and after the second
 * good reading compares them and asks how the task felt. A revision counter and a cancellation
 * source tie each awaited check to the state it started from, so Start over or disposal makes late
 * results return without touching the page. A separate, opt-in panel runs the program probe once
 * per click and clears every name when hidden, cancelled, minimized or closed. The busy flag
 * `reading` and the pending program request block each other, and `ClearPrograms` restores the
 * button states they share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class PerformancePage : UserControl
    {
        static readonly Color Ink = Color.FromArgb(23, 53, 53);
        static readonly Color Teal = Color.FromArgb(12, 91, 83);
        static readonly Color Calm = Color.FromArgb(69, 97, 98);
        static readonly Color Mint = Color.FromArgb(224, 244, 234);
        static readonly Color Canvas = Color.FromArgb(246, 249, 247);
        /// <summary>
        /// Shown in the program panel before consent is given.
        /// </summary>
        const string Disclosure = "For about four seconds, check the Windows process list and show names, IDs, CPU and memory for programs with windows in your session. Names may be private. They stay out of saved reports. Nothing is closed.";
        /// <summary>
        /// Idle status text for the program summary, restored by every `ClearPrograms` call.
        /// </summary>
        const string Empty = "Keep your usual task running. This check is separate from Before and After.";
        readonly Func<Task<HealthResult>> sample;
        /// <summary>
        /// Never null after construction; the constructor substitutes a source that yields a gap
        /// reading when no processor delegate is passed.
        /// </summary>
        readonly Func<CancellationToken, Task<CpuReading>> cpu;
        readonly Font body = new Font("Segoe UI", 10.5f);
        readonly Font title = new Font("Segoe UI", 21f, FontStyle.Bold);
        readonly Font section = new Font("Segoe UI", 11f, FontStyle.Bold);
        readonly Font value = new Font("Segoe UI", 14f, FontStyle.Bold);
        /// <summary>
        /// Index 0 is the Before card and index 1 the After card in all three arrays.
        /// </summary>
        readonly Label[] processors = new Label[2];
        readonly Label[] readings = new Label[2];
        readonly Label[] stamps = new Label[2];
        readonly Label prompt, advice, outcome;
        readonly Button check, reset;
        readonly ComboBox response = new ComboBox();
        /// <summary>
        /// `first` is set only by a good Before reading and `last` only by a good After reading;
        /// `UpdateOutcome` shows a verdict only while `last` is set.
        /// </summary>
        HealthResult first, last;
        /// <summary>
        /// Generation counter bumped by every check, by Start over and by disposal; an awaited
        /// check whose captured value no longer matches drops its result.
        /// </summary>
        int revision;
        /// <summary>
        /// True while a Before or After check is awaiting its readings; blocks the program check,
        /// the startup review and a second check.
        /// </summary>
        bool reading;
        CancellationTokenSource pending;
        /// <summary>
        /// The CPU reading taken with `first`, kept so the After reading can be compared with it.
        /// </summary>
        CpuReading beforeCpu;
        TableLayoutPanel programPanel;
        Button showPrograms, consentPrograms, clearPrograms;
        Label programSummary, cpuList, ramList, interpretation;
        /// <summary>
        /// Non-null only while a program check is in flight; `CancelPrograms` nulls it, which is
        /// how `ReadPrograms` learns it was superseded.
        /// </summary>
        CancellationTokenSource programRequest;
        Func<CancellationToken, Task<SlowAppRanking.Results>> programProbe;

        internal PerformancePage(Func<Task<HealthResult>> sample,
			Func<CancellationToken, Task<CpuReading>> processor = null,
			Func<CancellationToken, Task<SlowAppRanking.Results>> programs = null)
        {
            if (sample == null) throw new ArgumentNullException("sample");
            this.sample = sample;
            // A missing processor source still produces a reading, so the CPU line shows a
            // description instead of staying blank.
            cpu = processor ?? delegate { return Task.FromResult(CpuReading.Gap("(no source)")); };
            Name = "performancePage";
            Dock = DockStyle.Fill;
            BackColor = Canvas;
            Font = body;
            ForeColor = Ink;
            AutoScroll = true;
            // Every section is stacked as a new auto-sized row of this single-column panel, in the
            // order the `Add` calls run, which also sets the tab order.
            TableLayoutPanel page = Stack(Canvas, new Padding(26, 14, 26, 18));
            page.Dock = DockStyle.Top;
            Controls.Add(page);

            Add(page, Caption("slowTitle", "My PC feels slow", title, Ink));
            Add(page, Caption("slowScope", "Compare processor (CPU) and memory use during the same task. Each before or after reading takes two seconds. No apps are closed.", body, Calm));

            TableLayoutPanel comparison = Stack(Canvas, Padding.Empty);
            comparison.Margin = new Padding(0, 16, 0, 14);
            comparison.ColumnCount = 2;
            comparison.ColumnStyles.Clear();
            comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            comparison.RowCount = 1;
            comparison.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int index = 0; index < 2; index++)
            {
                string role = index == 0 ? "Before" : "After";
                TableLayoutPanel card = Stack(Color.White, new Padding(15, 8, 12, 9));
                card.Margin = index == 0 ? new Padding(0, 0, 7, 0) : new Padding(7, 0, 0, 0);
                Add(card, Caption("slow" + role + "Title", role, section, Teal));
                Add(card, processors[index] = Caption("cpu" + role, "", value, Ink));
                Add(card, readings[index] = Caption("slow" + role, "", value, Ink));
                Add(card, stamps[index] = Caption("slow" + role + "Time", "", body, Calm));
                comparison.Controls.Add(card, index, 0);
            }
            Add(page, comparison);

            TableLayoutPanel cues = Stack(Mint, new Padding(15, 8, 15, 10));
            Add(cues, prompt = Caption("slowPrompt", "", section, Teal));
            Add(cues, advice = Caption("slowAdvice", "", body, Ink));
            Add(page, cues);

            FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 12, 0, 10) };
            check = ActionButton("slowCheck", "Check now", true);
            reset = ActionButton("slowReset", "Start over", false);
            commands.Controls.Add(check);
            commands.Controls.Add(reset);
			Add(page, commands);
			// Runs after Check now and Start over are added, so See busy programs follows them,
			// Review startup apps comes next, and the program panel sits directly under the
			// command row.
			SetupPrograms(page, commands, programs ?? ProgramProbe.Sample);
			var reviewStartup = ActionButton("startupReview", "Review startup apps", false);
			reviewStartup.AccessibleDescription = "Review one app in Task Manager or compare two sign-ins. Reading startup names is optional.";
			commands.Controls.Add(reviewStartup);
			// Ignored during a check; names are cleared first so they are not left on screen
			// behind the modal dialog.
			reviewStartup.Click += delegate {
				if (reading) return;
				ClearPrograms();
				using (var review = new StartupWindow()) review.ShowDialog(FindForm());
				// Focus returns only if the page survived the dialog and the button can still take
				// focus.
				if (!IsDisposed && reviewStartup.CanFocus) reviewStartup.Focus();
			};
			// Every change to Check now's enabled state also syncs this button, but to the busy
			// flag rather than to Check now, so it stays usable while a program check disables
			// Check now.
			check.EnabledChanged += delegate { reviewStartup.Enabled = !reading; };

            Add(page, Caption("slowQuestion", "How did the same task feel the second time?", section, Ink));
            response.Name = "slowResponse";
            response.AccessibleName = "How did the same task feel the second time?";
            response.DropDownStyle = ComboBoxStyle.DropDownList;
            response.Items.AddRange(new object[] { "Choose an answer", "Faster", "About the same", "Slower", "I'm not sure" });
            response.Width = 300;
            response.Anchor = AnchorStyles.Left;
            response.Margin = new Padding(0, 5, 0, 7);
            Add(page, response);

            Add(page, outcome = Caption("slowOutcome", "", body, Calm));

            Button startup = ActionButton("showStartup", "Slow at sign-in?", false);
            startup.Anchor = AnchorStyles.Left;
            startup.Margin = new Padding(0, 12, 0, 6);
            Add(page, startup);
            Label tips = Caption("startupHelp", "Press Ctrl + Shift + Esc to open Task Manager. Choose Startup apps (or Startup), then look for enabled apps with high startup impact. That measures work at sign-in. It cannot prove an app caused a slowdown. Leave security tools, drivers and unfamiliar entries alone.", body, Calm);
            tips.Visible = false;
            Add(page, tips);
            startup.Click += delegate {
                tips.Visible = !tips.Visible;
                startup.Text = tips.Visible ? "Hide startup tips" : "Slow at sign-in?";
                if (tips.Visible) ScrollControlIntoView(tips);
            };

            // The handler awaits the whole check; repeat clicks during it return early because of
            // the busy flag.
            check.Click += async delegate { await CaptureReading(); };
            reset.Click += delegate { StartOver(); check.Focus(); };
            response.SelectedIndexChanged += delegate { UpdateOutcome(); };
            // Sets the initial texts and button states through the same path as a user reset.
            StartOver();
        }

        /// <summary>
        /// Shows a compact program list only after another explicit disclosure,
        /// waits on a cancellable worker and clears every name on hide, cancel or close.
        /// </summary>
        void SetupPrograms(TableLayoutPanel page, FlowLayoutPanel actions,
			Func<CancellationToken, Task<SlowAppRanking.Results>> probe)
        {
            programProbe = probe;
            showPrograms = ActionButton("showPrograms", "See busy programs", false);
            actions.Controls.Add(showPrograms);
            programPanel = Stack(Color.White, new Padding(14, 10, 14, 13));
            programPanel.Margin = new Padding(0, 6, 0, 10);
            Add(programPanel, Caption("programTitle", "Which programs are using resources?", section, Teal));
            Add(programPanel, Caption("programPrivacy", Disclosure, body, Calm));
            FlowLayoutPanel programCommands = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 7, 0, 6) };
            consentPrograms = ActionButton("consentPrograms", "Allow one check", true);
            clearPrograms = ActionButton("clearPrograms", "Cancel", false);
            programCommands.Controls.Add(consentPrograms);
            programCommands.Controls.Add(clearPrograms);
            Add(programPanel, programCommands);
            Add(programPanel, programSummary = Caption("programSummary", "", section, Ink));
            programSummary.AccessibleRole = AccessibleRole.StatusBar;
            Add(programPanel, cpuList = Caption("programCpu", "", body, Ink));
            Add(programPanel, ramList = Caption("programRam", "", body, Ink));
            Add(programPanel, interpretation = Caption("programAdvice", "", body, Calm));
            Add(page, programPanel);

            showPrograms.Click += delegate {
                // The same button toggles the panel; hiding goes through `ClearPrograms` so a
                // running probe is cancelled and names are wiped.
                if (programPanel.Visible) { ClearPrograms(); return; }
                programPanel.Visible = true;
                showPrograms.Text = "Hide programs";
                consentPrograms.Focus();
                ScrollControlIntoView(consentPrograms);
            };
            clearPrograms.Click += delegate { ClearPrograms(); showPrograms.Focus(); };
            consentPrograms.Click += async delegate { await ReadPrograms(); };
            // Leaving the page hides the panel and wipes names; skipped during disposal, where
            // `Dispose` cancels the request itself.
            VisibleChanged += delegate { if (!Visible && !Disposing && !IsDisposed) ClearPrograms(); };
        }

        void CancelPrograms()
        {
            // The field is nulled before `Cancel` so any code resumed by the cancellation already
            // sees no active request.
            var request = programRequest;
            programRequest = null;
            if (request != null) request.Cancel();
        }

        void ClearNames()
        {
            cpuList.Text = ramList.Text = "";
            cpuList.Visible = ramList.Visible = false;
            interpretation.Text = "";
            interpretation.Visible = false;
        }

        internal void ClearPrograms()
        {
            CancelPrograms();
            // Cancellation runs first so a pending probe stops even when the controls are already
            // being disposed.
            if (Disposing || IsDisposed || programPanel == null || programPanel.IsDisposed) return;
            programPanel.Visible = false;
            ClearNames();
            showPrograms.Text = "See busy programs";
            // During a Before or After check the program button stays disabled and Check now stays
            // off.
            showPrograms.Enabled = !reading;
            consentPrograms.Text = "Allow one check";
            consentPrograms.Enabled = true;
            clearPrograms.Text = "Cancel";
            programSummary.Text = Empty;
            check.Enabled = !reading;
            // Start over is offered while a check runs, once a Before reading exists, or after a
            // failed check left the Retry label.
            reset.Enabled = reading || first != null || check.Text == "Retry check";
        }

        /// <summary>
        /// Builds a heading, an optional "(incomplete)" marker, an empty-list message and one line
        /// per entry; for example 52428800 bytes becomes 52428800 / 1048576 = 50 and shows as "50
        /// MiB   " plus the label, while anything under 0.1 shows as "&lt;0.1".
        /// </summary>
        static string ListText(List<SlowAppRanking.Entry> entries, bool cpu, bool partial)
        {
            var lines = new StringBuilder(cpu
                ? "CPU use across the PC • lower of two readings"
                : "Memory used only by this program • last reading");
            if (partial) lines.Append(" (incomplete)");
            if (entries.Count == 0) lines.AppendLine().Append(partial
                ? "Too little information to compare."
                : cpu ? "No measured program was busy in both readings." : "No memory reading available.");
            foreach (var entry in entries)
            {
                decimal amount = cpu ? entry.Value : entry.Value / 1048576;
                // The "0.#" format keeps at most one decimal, so 12.46 shows as 12.5 in the user's
                // culture.
                string shown = amount < 0.1m ? "<0.1" : amount.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
                lines.AppendLine().Append(shown).Append(cpu ? "%   " : " MiB   ").Append(entry.Label);
            }
            return lines.ToString();
        }

        async Task ReadPrograms()
        {
            // Only one program check at a time, never during a Before or After check, and only
            // while the panel is open after the user clicked consent.
            if (reading || programRequest != null || !programPanel.Visible) return;
            var request = programRequest = new CancellationTokenSource();
            // Check now is blocked while the probe runs, and Start over is enabled because it
            // cancels the probe through `ClearPrograms`.
            check.Enabled = consentPrograms.Enabled = false;
            reset.Enabled = true;
            clearPrograms.Text = "Cancel check";
            // Names from a previous check are removed before the new check begins.
            ClearNames();
            programSummary.Text = "Checking once. Keep your usual task running.";
            SlowAppRanking.Results result = null;
            // Generic message kept unless a specific exception below replaces it; any other
            // exception, except the rethrown fatal kinds, leaves `result` null and shows this
            // text.
            string failure = "Program details unavailable. Try Task Manager instead.";
            try
            {
                result = await programProbe(request.Token);
            }
            catch (OperationCanceledException) { failure = "Check stopped. Nothing was saved."; }
            catch (UnauthorizedAccessException) { failure = "Windows denied access. Keep your current permissions."; }
            catch (Exception ex)
            {
                // These exception kinds are rethrown rather than shown as a failed check.
                if (ex is OutOfMemoryException || ex is ThreadAbortException ||
                    ex is AccessViolationException) throw;
            }
            finally { request.Dispose(); }
            // A different or null request means Start over, Cancel, hide or disposal cancelled
            // this check; the page has already been reset, so nothing is shown.
            if (request != programRequest || Disposing || IsDisposed) return;
            programRequest = null;
            var window = FindForm();
            // Results are thrown away, not displayed, when the page or panel is hidden or the form
            // is minimized, so names only appear while someone can see them.
            if (!Visible || !programPanel.Visible || window != null && window.WindowState == FormWindowState.Minimized)
            {
                ClearPrograms();
                return;
            }
            check.Enabled = consentPrograms.Enabled = true;
            consentPrograms.Text = "Allow another check";
            clearPrograms.Text = "Clear and hide";
            // The failure text was set by whichever catch ran.
            if (result == null) { programSummary.Text = failure; return; }
            if (result.CurrentCount < 1)
            {
                programSummary.Text = "No other windowed programs could be measured. Background tasks can still use resources.";
                return;
            }
            // The "T" pattern gives the current culture's long time, with no date.
            programSummary.Text = "At " + DateTime.Now.ToString("T") + "  •  Up to three programs per reading";
            cpuList.Text = ListText(result.SustainedCpuPercent, true, result.CpuLimited);
            ramList.Text = ListText(result.CurrentMemoryBytes, false, result.MemoryLimited);
            interpretation.Text = "A busy program may be doing useful work. Each ID is one process. Other parts of the same app and background work may be missing. Save your work, close one unused app you recognize and try the same task again. Leave unfamiliar programs alone.";
            cpuList.Visible = ramList.Visible = interpretation.Visible = true;
            ScrollControlIntoView(programSummary);
        }

        static TableLayoutPanel Stack(Color color, Padding padding)
        {
            return new TableLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                BackColor = color,
                Padding = padding,
                Margin = Padding.Empty,
                ColumnCount = 1,
                ColumnStyles = {new ColumnStyle(SizeType.Percent, 100)}
            };
        }

        static void Add(TableLayoutPanel table, Control item)
        {
            // The new row index is the old row count, so each call appends below the previous item
            // and gives it the next tab index.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            item.TabIndex = row;
            table.Controls.Add(item, 0, row);
        }

        /// <summary>
        /// `UseMnemonic` is off so an ampersand in any text, including program labels, is shown
        /// literally instead of becoming an access key.
        /// </summary>
        static Label Caption(string name, string text, Font font, Color color)
        {
            return new Label {
                Name = name,
                Text = text,
                Font = font,
                ForeColor = color,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 3),
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Not static because it uses the instance `section` font; primary buttons are filled teal
        /// with white text, the rest are white with teal text.
        /// </summary>
        Button ActionButton(string name, string text, bool primary)
        {
            return new Button {
                Name = name,
                Text = text,
                Padding = new Padding(13, 5, 13, 5),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = section,
                Margin = new Padding(0, 2, 12, 3),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                ForeColor = primary ? Color.White : Teal,
                BackColor = primary ? Teal : Color.White,
                FlatAppearance = { BorderColor = primary ? Teal : Color.FromArgb(184, 207, 199) }
            };
        }

        void StartOver()
        {
            // Program names are cleared and any probe cancelled before the readings are reset.
            ClearPrograms();
            // Bumping the revision makes an in-flight check return at its revision test, because
            // the memory sample takes no token and may still finish later.
            revision++;
            if (pending != null)
            {
                pending.Cancel();
                pending = null;
            }
            first = last = null;
            beforeCpu = null;
            reading = false;
            processors[0].Text = processors[1].Text = "";
            readings[0].Text = "Ready to check";
            readings[1].Text = "Waiting for a retest";
            stamps[0].Text = "While the PC feels slow";
            stamps[1].Text = "After closing an unused app";
            prompt.Text = "1   Start with the slowdown";
            advice.Text = "Slow after you sign in? Choose Review startup apps. For a task that feels slow now, keep it running and choose Check now.";
            check.Text = "Check now";
            check.Enabled = showPrograms.Enabled = true;
            // Reset stays off until there is something to discard.
            reset.Enabled = false;
            ClearResponse();
        }

        void ClearResponse()
        {
            response.Enabled = false;
            // Index 0 is the placeholder, so `UpdateOutcome` falls back to the neutral message.
            response.SelectedIndex = 0;
            UpdateOutcome();
        }

        void UpdateOutcome()
        {
            // Items map as 0 placeholder, 1 Faster, 2 About the same, 3 Slower and 4 not sure;
            // indices 2 and 3 share the final message.
            if (last == null || response.SelectedIndex <= 0)
            {
                outcome.Text = "Your readings and answer stay in this window. Choose Start over to clear them.";
                return;
            }
            if (response.SelectedIndex == 1)
            {
                outcome.Text = "You noticed an improvement. Try the same task again later. These two readings alone can’t confirm the cause.";
                return;
            }
            if (response.SelectedIndex == 4)
            {
                outcome.Text = "Try the same task again when the slowdown is easier to notice. Start over for a fresh comparison.";
                return;
            }
            outcome.Text = "The slowdown is still present. Note which task feels slow and check free drive space from the Home screen.";
        }

        async Task<CpuReading> CaptureCpu(CancellationToken token)
        {
            // Every failure other than the rethrown fatal kinds becomes a gap reading with a
            // reason, and a null result becomes one too, so the later await cannot fail for
            // ordinary errors.
            try { return await cpu(token) ?? CpuReading.Gap("(missing reading)"); }
            catch (OperationCanceledException) { return CpuReading.Gap("(stopped)"); }
            catch (UnauthorizedAccessException) { return CpuReading.Gap("(access denied)"); }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is ThreadAbortException ||
                    ex is AccessViolationException) throw;
                return CpuReading.Gap("(read failed)");
            }
        }

        async Task CaptureReading()
        {
            // A running program check blocks a new reading, and `ClearPrograms` then hides any
            // names shown before the reading starts.
            if (reading || programRequest != null) return;
            ClearPrograms();
            reading = true;
            showPrograms.Enabled = false;
            int request = ++revision;
            var stop = pending = new CancellationTokenSource();
            // Slot 0 until a good Before reading exists, then always slot 1, so Repeat second
            // check overwrites the After card and a failed Before check is retried in slot 0.
            int slot = first == null ? 0 : 1;
            // Any earlier After result is dropped so the outcome and answer box reset until this
            // check succeeds.
            last = null;
            ClearResponse();
            check.Enabled = false;
            reset.Enabled = true;
            processors[slot].Text = "Measuring CPU…";
            readings[slot].Text = "Checking memory…";
            stamps[slot].Text = "";
            prompt.Text = "Keep the same task running";
            advice.Text = "Start over to discard this reading.";
            DateTime started = DateTime.Now;
            // The CPU task starts before the memory sample is awaited, so both run at the same
            // time.
            Task<CpuReading> processor = CaptureCpu(stop.Token);

            HealthResult result = null;
            string explanation = "The memory reading was unavailable. Try again in a moment.";
            // A cancelled sample keeps the generic explanation; timeouts and denied access replace
            // it.
            try { result = await sample(); }
            catch (OperationCanceledException) { }
			catch (TimeoutException) { explanation = "The memory check took too long. Try again in a moment."; }
			catch (UnauthorizedAccessException) { explanation = "Windows denied access to memory totals. Check Task Manager for a reading."; }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is ThreadAbortException ||
                    ex is AccessViolationException) throw;
            }
            // Awaited only after the memory sample; `CaptureCpu` turns ordinary failures into gap
            // readings.
            CpuReading processorReading = await processor;
            // Start over may already have nulled or replaced `pending`, so the field is cleared
            // only if it still holds this check's source.
            if (pending == stop) pending = null;
            stop.Dispose();
            // Superseded by Start over or disposal: the page was reset or is gone, so this result
            // is dropped.
            if (request != revision || IsDisposed || Disposing) return;
            reading = false;
            showPrograms.Enabled = true;
            check.Enabled = true;
            stamps[slot].Text = started.ToString("G");
            processors[slot].Text = processorReading.Description;
            // Gap readings carry a description rather than a percentage and use the smaller body
            // font.
            processors[slot].Font = processorReading.Percent == null ? body : value;

            // Only a memory result that is not limited, has state Clear or Review and has a
            // non-blank brief counts; anything else leaves `first` or `last` unchanged so the
            // check can be retried.
            if (result == null || result.Key != "memory" || result.Limited ||
                (result.State != HealthState.Clear && result.State != HealthState.Review) ||
                string.IsNullOrWhiteSpace(result.Brief))
            {
                readings[slot].Text = "Memory unavailable";
                prompt.Text = "Repeat this check for a memory comparison";
                // A memory result with detail shows its own detail and next step; otherwise the
                // explanation picked by the catch blocks is shown.
                advice.Text = result != null && result.Key == "memory" && !string.IsNullOrWhiteSpace(result.Detail)
                    ? result.Detail + " " + result.Next
                    : explanation;
                check.Text = "Retry check";
                return;
            }
            else
            {
                readings[slot].Text = result.Brief;
                if (slot == 0)
                {
                    first = result;
                    beforeCpu = processorReading;
                    // Review is the only state that counts as high memory here; Clear is the other
                    // accepted state.
                    bool memoryHigh = result.State == HealthState.Review;
                    prompt.Text = processorReading.High && memoryHigh ? "2   CPU and memory use were both high"
                        : processorReading.High ? "2   CPU use was high during this short check"
                        : memoryHigh ? "2   Memory use is high. Try a lighter workload"
                        : "2   Try one small change";
                    advice.Text = (processorReading.Percent == null ? "Only memory was measured. " : "")
                        + "Save your work. Close one unused app or a few spare tabs, repeat the slow task and choose Check again.";
                    check.Text = "Check again";
                }
                else
                {
                    last = result;
                    response.Enabled = true;
                    // `beforeCpu` is always set together with `first`, which must exist for slot 1
                    // to be chosen.
                    bool comparable = beforeCpu.Percent != null && processorReading.Percent != null;
                    prompt.Text = comparable ? "3   Compare the two readings" : "3   Compare memory only";
                    advice.Text = Compare(beforeCpu, processorReading,
                        first.State == HealthState.Review && last.State == HealthState.Review);
                    check.Text = "Repeat second check";
                }
            }

            // Focus moves only if it was already inside this page, so a check finishing in the
            // background does not pull focus from elsewhere.
            if (Visible && ContainsFocus) (slot == 0 ? (Control)check : response).Focus();
        }

        /// <summary>
        /// Builds a CPU sentence and then one of two closing advices; for example before 45 and
        /// after 30 gives changed = -15 and "CPU use fell 15 percentage points.", and a change of
        /// exactly 1 uses the singular.
        /// </summary>
        internal static string Compare(CpuReading before, CpuReading after, bool memoryHighTwice)
        {
            string cpuText;
            // A missing percentage on either side skips the arithmetic entirely, so `.Value` is
            // only read when both are present.
            if (before.Percent == null || after.Percent == null) cpuText = "One or both CPU readings are missing.";
            else if (before.High && after.High) cpuText = "CPU use was at least 90% in both short checks.";
            else
            {
                int changed = after.Percent.Value - before.Percent.Value;
                cpuText = changed == 0 ? "Both short checks showed the same CPU percentage."
                    : "CPU use " + (changed < 0 ? "fell " : "rose ") + Math.Abs(changed) +
                        (Math.Abs(changed) == 1 ? " percentage point." : " percentage points.");
            }
            string memory = memoryHighTwice ? " Memory use was also high in both checks." : "";
            // Repeated high use on either measure leads to the Task Manager advice; otherwise the
            // answer about how the task felt decides.
            if (memoryHighTwice || (before.High && after.High))
            {
                // When only memory was high twice, the word "also" is dropped because the CPU
                // sentence did not report high use.
                if (memoryHighTwice && !(before.High && after.High))
                    memory = " Memory use was high in both checks.";
                return cpuText + memory + " Look in Task Manager during the slowdown. These readings alone cannot identify the cause.";
            }
            return cpuText + " Short samples can miss a slowdown. Judge the change by how the same task felt.";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling and bumping the revision first means any awaited check or probe
                // returns at its guard instead of updating disposed controls.
                CancelPrograms();
                revision++;
                if (pending != null)
                {
                    pending.Cancel();
                    pending = null;
                }
            }
            base.Dispose(disposing);
            if (disposing)
            {
                // Fonts are released only after the base class has disposed the child controls
                // that use them.
                body.Dispose();
                title.Dispose();
                section.Dispose();
                value.Dispose();
            }
        }
    }
}
