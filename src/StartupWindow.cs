/*
 * Builds a two-tab dialog for judging one sign-in app and for comparing two sign-in times. On the
 * review tab, an injected async reader can fill a drop-down with startup entries. The chosen
 * entry, the Task Manager status answer and the role answer then go to StartupReview.Decide, whose
 * heading and next step fill the advice card. On the compare tab, every edit to either box sends
 * both typed values to StartupReview.Compare. The `request` token source marks a read in flight,
 * and the `filling` flag silences selection handlers while the code sets combo indexes itself.
 * Read names are dropped whenever the window is minimized, hidden or disposed, and a read whose
 * request was cancelled or replaced is ignored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class StartupWindow : Form
    {
        /// <summary>
        /// Receives the token of the current request; the parameterless constructor passes
        /// StartupReview.Read here.
        /// </summary>
        private readonly Func<CancellationToken, Task<StartupReview.Result>> read;
        private readonly Button scan = ButtonFor("startupRead", "Show startup names", true);
        private readonly Button clear = ButtonFor("startupClear", "Clear list", false);
        private readonly ComboBox apps = Choice("startupNames", "Optional startup name");
        private readonly ComboBox impact = Choice("startupImpact", "Status and startup impact in Task Manager");
        private readonly ComboBox role = Choice("startupRole", "Do you need this app at sign-in?");
        private readonly Label status = TextBlock("startupStatus", "", false);
        private readonly Label source = TextBlock("startupSource", "", false);
        private readonly Label headline = TextBlock("startupHeading", "", true);
        private readonly Label guidance = TextBlock("startupNext", "", false);
        private readonly Label delta = TextBlock("startupDelta", "", false);
        private readonly TextBox first = Seconds("startupBefore", "Before, in seconds");
        private readonly TextBox second = Seconds("startupAfter", "After, in seconds");
        private readonly TabControl pages = new TabControl { Name = "startupPages", Dock = DockStyle.Fill };
        /// <summary>
        /// Non-null only while a read is in flight. BeginRead applies a result only if this still
        /// holds the same source that started that read, and UpdateAdvice locks the status question
        /// while it is set.
        /// </summary>
        private CancellationTokenSource request;
        /// <summary>
        /// True while code changes combo items or indexes, so the SelectedIndexChanged handlers
        /// skip their own reset and advice work; ResetChoices clears it and then refreshes the
        /// advice once.
        /// </summary>
        private bool filling;
        private const string Prompt = "Optional. Read labels from common Windows startup lists and folders. Names may be private. They stay in this window.";
        /// <summary>
        /// Always the first and default item of the apps list, so selecting it gives UpdateAdvice a
        /// string rather than an Entry, and the generic note is shown.
        /// </summary>
        private const string Manual = "Use Task Manager without selecting a name";

        internal StartupWindow()
            : this(StartupReview.Read)
        {
        }

        /// <summary>
        /// The handlers are attached before ClearEntries and CompareTimes run, so the starting
        /// state comes from the same code paths as later edits.
        /// </summary>
        internal StartupWindow(Func<CancellationToken, Task<StartupReview.Result>> reader)
        {
            read = reader;
            Name = "startupWindow";
            Text = "Robin's PC Assist   |   Startup apps";
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = HomeStyle.Paper;
            ForeColor = HomeStyle.Ink;
            Font = HomeStyle.Small;
            MinimumSize = new Size(510, 390);
            ClientSize = new Size(786, 665);
            TableLayoutPanel frame = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 10) };
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(frame);

            Label title = TextBlock("startupTitle", "Slow after sign-in?", true);
            title.Font = HomeStyle.Head;
            title.ForeColor = HomeStyle.Ink;
            frame.Controls.Add(title, 0, 0);
            frame.Controls.Add(pages, 0, 1);

            TableLayoutPanel review = NewPage("Review one app");
            TableLayoutPanel timing = NewPage("Compare sign-ins");
            ReviewPage(review);
            ComparePage(timing);

            TableLayoutPanel footer = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Button close = ButtonFor("startupClose", "Done", false);
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            footer.Controls.Add(TextBlock("startupReminder", "Read-only. This guide never changes which apps start.", false), 0, 0);
            footer.Controls.Add(close, 1, 0);
            frame.Controls.Add(footer, 0, 2);

            // BeginRead returns at once while a read is pending or the window is hidden or
            // minimized, so repeated clicks start at most one read.
            scan.Click += async delegate { await BeginRead(); };
            // During a read this button reads "Cancel"; ClearEntries stops the pending read
            // through CancelPending before it resets the list.
            clear.Click += delegate { ClearEntries(); scan.Focus(); };
            apps.SelectedIndexChanged += delegate { if (!filling) ResetChoices(); };
            // A new status answer sends the role back to its prompt, because the role question is
            // enabled only for the high-impact answer.
            impact.SelectedIndexChanged += delegate { if (filling) return; role.SelectedIndex = 0; UpdateAdvice(); };
            role.SelectedIndexChanged += delegate { if (!filling) UpdateAdvice(); };
            first.TextChanged += CompareTimes;
            second.TextChanged += CompareTimes;
            // Minimizing or hiding the window drops any names that were read. The disposal checks
            // keep ClearEntries away from the controls during teardown.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) ClearEntries(); };
            VisibleChanged += delegate { if (!Visible && !Disposing && !IsDisposed) ClearEntries(); };
            ClearEntries();
            // Runs once with both boxes empty, so the comparison shows Compare's text for blank
            // input before anything is typed.
            CompareTimes(null, EventArgs.Empty);
            DisplayScale.Fit(this, true);
        }

        /// <summary>
        /// The panel docks to the top of a scrolling tab page, so tall content scrolls instead of
        /// being squeezed; tabs appear in the order NewPage is called.
        /// </summary>
        private TableLayoutPanel NewPage(string caption)
        {
            TabPage page = new TabPage(caption) { BackColor = Color.White, AutoScroll = true };
            pages.TabPages.Add(page);
            TableLayoutPanel panel = Stack(Color.White, new Padding(16, 10, 16, 14));
            panel.Dock = DockStyle.Top;
            page.Controls.Add(panel);
            return panel;
        }

        private void ReviewPage(TableLayoutPanel content)
        {
            Add(content, TextBlock("startupStepOne", "1    Find one app in Task Manager", true));
            Add(content, TextBlock("startupWhere", "Press Ctrl + Shift + Esc. Choose Startup apps (or Startup), then sort by Startup impact. You can follow this guide without sharing any names.", false));
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 0) };
            buttons.Controls.Add(scan);
            buttons.Controls.Add(clear);
            Add(content, buttons);
            status.AccessibleRole = AccessibleRole.StatusBar;
            Add(content, status);
            Add(content, apps);
            Add(content, source);

            Add(content, TextBlock("startupStepTwo", "2    Check the same entry in Windows", true));
            Add(content, TextBlock("startupCaution", "Leave security, drivers, backups, sync, accessibility and work tools alone. If you don't recognize the app, keep its settings.", false));
            Add(content, Question("What does Task Manager show?", impact));
            // Each answer's position is the value that UpdateAdvice casts to StartupReview.Impact,
            // so reordering these strings changes what Decide receives; index 0 is the prompt.
            impact.Items.AddRange(new object[] { "Choose status and impact", "Enabled, high impact", "Enabled, medium or low impact", "Enabled, impact not measured", "Disabled", "I can't match this entry" });
            Add(content, Question("What is it used for?", role));
            // As with impact, the item index is cast to StartupReview.Role, so the order of these
            // strings is part of the contract with Decide.
            role.Items.AddRange(new object[] { "Choose the app's role", "Required, protective or work software", "I'm not sure", "An optional personal app I can open later" });
            TableLayoutPanel card = Stack(Color.FromArgb(232, 248, 241), new Padding(12, 6, 12, 9));
            card.Margin = new Padding(0, 10, 0, 0);
            Add(card, headline);
            guidance.ForeColor = HomeStyle.Ink;
            Add(card, guidance);
            Add(content, card);
        }

        private void ComparePage(TableLayoutPanel content)
        {
            Add(content, TextBlock("startupTimeTitle", "Time the same task twice", true));
            Add(content, TextBlock("startupTimeIntro", "Use a phone timer. Start when you submit your Windows sign-in and stop when you can type in the same app, such as Notepad. Keep the workload similar.", false));
            Add(content, TextBlock("startupTimeKeep", "Write both times down. Signing out closes this window. Reopen this guide and enter the seconds here. Nothing is recorded automatically.", false));
            Add(content, Question("Before (seconds)", first));
            Add(content, Question("After (seconds)", second));
            TableLayoutPanel result = Stack(Color.FromArgb(232, 248, 241), new Padding(12, 10, 12, 12));
            result.Margin = new Padding(0, 10, 0, 8);
            Add(result, TextBlock("startupTimeHeading", "Your comparison", true));
            Add(result, delta);
            Add(content, result);
            Button reset = ButtonFor("startupResetTimes", "Clear times", false);
            reset.Click += delegate { first.Clear(); second.Clear(); first.Focus(); };
            Add(content, reset);
            Add(content, TextBlock("startupUndo", "To restore an app, open Task Manager, choose Startup apps, select the same entry and choose Enable. Leave unfamiliar entries alone.", false));
        }

        /// <summary>
        /// Both boxes share this handler, so editing either one recomputes the result. The text is
        /// trimmed, which means " 12 " arrives as "12"; parsing and wording belong to
        /// StartupReview.Compare.
        /// </summary>
        private void CompareTimes(object sender, EventArgs args)
        {
            delta.Text = StartupReview.Compare(first.Text.Trim(), second.Text.Trim());
        }

        /// <summary>
        /// Returns both questions to their prompts without letting the impact handler run its own
        /// update, then refreshes the advice exactly once.
        /// </summary>
        private void ResetChoices()
        {
            filling = true;
            impact.SelectedIndex = 0;
            role.SelectedIndex = 0;
            filling = false;
            UpdateAdvice();
        }

        /// <summary>
        /// Recomputes the source note, which questions are enabled and the advice card, all from
        /// the current selections.
        /// </summary>
        private void UpdateAdvice()
        {
            StartupReview.Entry app = apps.SelectedItem as StartupReview.Entry;
            bool duplicate = app != null && app.Duplicate;
            // Distinct shows a location that appears twice for one entry only once in the note.
            source.Text = app == null ? "This list can miss apps and include disabled entries. Windows shows status and impact." : "Found in " + string.Join(", ", app.Locations.Distinct().ToArray()) + ". Confirm the match in Task Manager.";
            StartupReview.Impact selected = (StartupReview.Impact)impact.SelectedIndex;
            // The status question stays locked during a read and for an entry flagged as a
            // duplicate, so a duplicate gets Decide's advice with the status still at its prompt.
            impact.Enabled = request == null && !duplicate;
            // The role question only applies to a high-impact answer, so it stays disabled for
            // every other answer.
            role.Enabled = impact.Enabled && selected == StartupReview.Impact.High;
            StartupReview.Advice advice = StartupReview.Decide(selected, (StartupReview.Role)role.SelectedIndex, duplicate);
            headline.Text = advice.Heading;
            guidance.Text = advice.Next;
            // The accessible description follows Decide's CanTest flag, giving screen readers a
            // short summary of the card.
            guidance.AccessibleDescription = advice.CanTest ? "Optional one-app comparison with undo instructions" : "No change recommended";
        }

        /// <summary>
        /// Brings the list back to the single manual row and disables it. The drop-down is closed
        /// before its items change, and filling keeps the handlers quiet until ResetChoices does a
        /// single refresh.
        /// </summary>
        private void RemoveLabels()
        {
            filling = true;
            apps.DroppedDown = false;
            apps.Items.Clear();
            apps.Items.Add(Manual);
            apps.SelectedIndex = 0;
            apps.Enabled = false;
            filling = false;
            ResetChoices();
        }

        /// <summary>
        /// CancelPending runs before the disposal check, so a pending read is stopped even when the
        /// controls are already gone. The rest restores the idle button texts and the prompt.
        /// </summary>
        internal void ClearEntries()
        {
            CancelPending();
            if (IsDisposed || Disposing || apps.IsDisposed) return;
            RemoveLabels();
            scan.Enabled = true;
            scan.Text = "Show startup names";
            clear.Enabled = false;
            clear.Text = "Clear list";
            status.Text = Prompt;
        }

        /// <summary>
        /// request is set to null before Cancel, so when the awaited read resumes, BeginRead's
        /// identity check fails and the result is dropped. The source itself is disposed in
        /// BeginRead's finally block.
        /// </summary>
        private void CancelPending()
        {
            CancellationTokenSource current = request;
            request = null;
            if (current != null) current.Cancel();
        }

        /// <summary>
        /// Starts a single read, shows a working state, then shows the entries only if this request
        /// is still current and the window is still visible.
        /// </summary>
        internal async Task BeginRead()
        {
            if (request != null || IsDisposed || !Visible || WindowState == FormWindowState.Minimized) return;
            // The local copy keeps the source that started this read, so later checks can tell it
            // apart from a newer request.
            CancellationTokenSource current = request = new CancellationTokenSource();
            // Old names are removed before reading, so the list never mixes two reads.
            RemoveLabels();
            scan.Enabled = false;
            clear.Text = "Cancel";
            clear.Enabled = true;
            status.Text = "Checking local startup names once…";
            StartupReview.Result result = null;
            // A cancelled read or any other caught exception leaves result null; only
            // out-of-memory, thread-abort and access-violation exceptions propagate. The finally
            // block disposes the token source however the call ends.
            try { result = await read(current.Token); }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (error is OutOfMemoryException || error is ThreadAbortException || error is AccessViolationException) throw; }
            finally { current.Dispose(); }
            // If this read was cancelled or replaced while it was awaited, or the form is being
            // torn down, nothing is shown.
            if (!ReferenceEquals(request, current) || IsDisposed || Disposing) return;
            request = null;
            // If the window was hidden or minimized during the read, the names are discarded
            // instead of displayed.
            if (!Visible || WindowState == FormWindowState.Minimized) { ClearEntries(); return; }
            scan.Enabled = true;
            scan.Text = "Check names again";
            clear.Text = "Clear list";
            // A null result that reaches this point leaves only the manual row and shows the
            // unavailable message.
            if (result == null) { status.Text = "The list was unavailable. Try again or use Task Manager directly."; ResetChoices(); return; }
            // BeginUpdate and EndUpdate group the additions into one redraw; the finally block
            // ends the batch even if an add throws.
            apps.BeginUpdate();
            try { foreach (StartupReview.Entry item in result.Items) apps.Items.Add(item); }
            finally { apps.EndUpdate(); }
            // An empty read keeps the list disabled, so only the manual row is available.
            apps.Enabled = result.Items.Count != 0;
            status.Text = result.Summary;
            ResetChoices();
        }

        private static TableLayoutPanel Stack(Color background, Padding padding)
        {
            return new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = background, Padding = padding, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) } };
        }

        /// <summary>
        /// Row count doubles as tab index. For example, the third control added to a new panel
        /// lands in row 2 with TabIndex 2, so tab order follows the order of Add calls.
        /// </summary>
        private static void Add(TableLayoutPanel area, Control c)
        {
            int n = area.RowCount++;
            c.TabIndex = n;
            area.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            area.Controls.Add(c, 0, n);
        }

        /// <summary>
        /// Places the question text in a 38% column and the choice in a 62% column; the label's
        /// name is the choice's name followed by "Question".
        /// </summary>
        private static TableLayoutPanel Question(string text, Control choice)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true, Margin = new Padding(0, 5, 0, 0), ColumnStyles = { new ColumnStyle(SizeType.Percent, 38), new ColumnStyle(SizeType.Percent, 62) }, Controls = { { TextBlock(choice.Name + "Question", text, false), 0, 0 }, { choice, 1, 0 } } };
        }

        /// <summary>
        /// MaxLength caps each entry at 8 characters, and ShortcutsEnabled false turns off the
        /// shortcut keys and context menu, so paste through those is blocked.
        /// </summary>
        private static TextBox Seconds(string name, string description)
        {
            return new TextBox { Name = name, AccessibleName = description, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 4), MaxLength = 8, ShortcutsEnabled = false, Font = HomeStyle.Strong };
        }

        private static Button ButtonFor(string id, string text, bool primary)
        {
            Button b = HomeStyle.Action(id, text, primary);
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(12, 4, 12, 4);
            b.Margin = new Padding(0, 3, 9, 4);
            return b;
        }

        private static Label TextBlock(string id, string text, bool heading)
        {
            Label l = HomeStyle.Label(text, heading ? HomeStyle.Title : HomeStyle.Small, heading ? HomeStyle.Teal : HomeStyle.Sub);
            l.Name = id;
            l.AutoSize = true;
            l.Dock = DockStyle.Fill;
            l.Margin = new Padding(0, heading ? 5 : 2, 0, 4);
            return l;
        }

        /// <summary>
        /// DropDownList limits the box to its listed items, which keeps SelectedIndex meaningful
        /// for the casts in UpdateAdvice.
        /// </summary>
        private static ComboBox Choice(string id, string description)
        {
            ComboBox choice = new ComboBox { Name = id, AccessibleName = description, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, IntegralHeight = true, MaxDropDownItems = 10, Margin = new Padding(0, 4, 0, 4) };
            // Each time the box opens, it widens to the longest item plus 32 pixels, capped at the
            // screen's working width minus 50. For example, a 300-pixel box whose longest item
            // measures 400 opens 432 wide on a 1920-wide working area, whose cap is 1870.
            choice.DropDown += delegate
            {
                int width = choice.Width;
                foreach (object item in choice.Items) width = Math.Max(width, TextRenderer.MeasureText(item.ToString(), choice.Font).Width + 32);
                choice.DropDownWidth = Math.Min(width, Screen.FromControl(choice).WorkingArea.Width - 50);
            };
            return choice;
        }

        /// <summary>
        /// Cancelling here means a pending BeginRead resumes, finds request no longer matching and
        /// returns without touching disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) CancelPending();
            base.Dispose(disposing);
        }
    }
}
