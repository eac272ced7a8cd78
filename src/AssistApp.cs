/*
 * Builds a drives page that lists fixed drives with media type, free space and capacity, gives
 * advice for the selected drive, and shows the Windows maintenance schedule, plus a check before a
 * report is saved into a folder that may sync. The page starts three injected reads (volumes,
 * media types, schedule) on first show or on Refresh, waits for them up to a shared deadline, and
 * fills the grid in two passes. Reads that outlast one refresh are kept and reused by the next,
 * and a read pending too long is set aside so a fresh one can start. SavePrivacy is independent
 * and answers only by path matching and a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class DrivesPage : UserControl
    {
        /// <summary>
        /// Set on the first automatic read so that VisibleChanged and Load, which can both fire,
        /// start only one read.
        /// </summary>
        bool inspected;
        /// <summary>
        /// Blocks a second ReadStatus while one is awaiting, since Refresh is disabled only after
        /// the handler is already running.
        /// </summary>
        bool reading;
        /// <summary>
        /// False while a read runs or when the grid shows results from an earlier inspection;
        /// UpdateAdvice gives low-space advice only when this is true.
        /// </summary>
        bool currentCapacity;
        readonly Func<Task<List<DrivesInventory.Volume>>> readVolumes;
        readonly Func<Task<Dictionary<string, string>>> readMedia;
        readonly Func<Task<string>> readSchedule;
        readonly int waitMilliseconds;
        /// <summary>
        /// Pending read tasks survive across refreshes: a Refresh that finds them unfinished awaits
        /// the same tasks instead of starting new ones.
        /// </summary>
        Task<List<DrivesInventory.Volume>> volumeRead;
        Task<Dictionary<string, string>> mediaRead;
        DateTimeOffset driveReadStarted;
        Task<string> scheduleRead;
        /// <summary>
        /// Unfinished reads that were set aside after maxPendingAge; while either is set, no new
        /// read of that kind starts.
        /// </summary>
        Task hungVolumeRead;
        Task hungMediaRead;
        readonly TimeSpan maxPendingAge;
        /// <summary>
        /// The default wait is 6500 ms per refresh, and the two-argument chain below sets
        /// maxPendingAge to 20 seconds.
        /// </summary>
        public DrivesPage() : this(() => Task.Run(() => DrivesInventory.ReadVolumes()), () => Task.Run(() => DrivesInventory.ReadMedia()), () => Task.Run(() => DrivesInventory.ReadTask()), 6500) { }
        internal DrivesPage(Func<Task<List<DrivesInventory.Volume>>> volumes, Func<Task<Dictionary<string, string>>> media, Func<Task<string>> scheduleStatus, int timeout) : this(volumes, media, scheduleStatus, timeout, TimeSpan.FromSeconds(20))
        {
        }
        readonly Color ink = HomeStyle.Ink, teal = HomeStyle.Teal;
        readonly TableLayoutPanel layout = new TableLayoutPanel();
        readonly DataGridView grid = new DataGridView();
        readonly Label summary = new Label(), guidance = new Label(), schedule = new Label();
        readonly Button refresh = HomeStyle.Action("refreshDrives", "Refresh", true);
        internal DrivesPage(Func<Task<List<DrivesInventory.Volume>>> volumes, Func<Task<Dictionary<string, string>>> media, Func<Task<string>> scheduleStatus, int timeout, TimeSpan abandonAfter)
        {
            readVolumes = volumes;
            readMedia = media;
            readSchedule = scheduleStatus;
            waitMilliseconds = timeout;
            maxPendingAge = abandonAfter;
            // Rows are added top to bottom in this order, and AddRow makes each control's tab
            // index follow it.
            Name = "drivesPage"; Dock = DockStyle.Fill; BackColor = HomeStyle.Paper; ForeColor = ink; AutoScroll = true;
            layout.Dock = DockStyle.Top; layout.AutoSize = true; layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.ColumnCount = 1; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Padding = new Padding(26, 14, 26, 18); Controls.Add(layout);
            AddText(new Label(){Name="driveTitle", Text="Drives and storage", Font=HomeStyle.Head});
            AddText(new Label(){Name="drivePrivacy", Font=HomeStyle.Small, ForeColor=HomeStyle.Sub, Text="This guide uses disk IDs on this PC to match drive letters to SSDs or hard drives. The IDs stay out of reports and history."});
            summary.Name = "driveOverview"; summary.Text = "Choose a drive to check its free space. This guide makes no changes."; AddText(summary);
            SetUpGrid(); AddRow(grid);
            guidance.Name = "driveAdvice"; guidance.ForeColor = ink; guidance.BackColor = Color.FromArgb(225, 245, 238); guidance.Padding = new Padding(12, 10, 12, 10); guidance.Text = "Select a drive to see the next step."; AddText(guidance);
            AddText(new Label(){Text="Windows maintenance schedule", Font=HomeStyle.Title});
            schedule.Name = "driveSchedule"; schedule.Text = "Waiting to read the Windows optimization task."; AddText(schedule);
            refresh.Anchor=AnchorStyles.Left; refresh.AutoSize=true; refresh.AutoSizeMode=AutoSizeMode.GrowAndShrink; refresh.Padding=new Padding(13,5,13,5); refresh.Margin=new Padding(2,4,0,6); refresh.AccessibleDescription="Read the drive list and schedule again without changing them."; AddRow(refresh);
            // Handle must exist before a read starts, so both Load and later visibility changes
            // try to start it.
            Resize += delegate { SizeLabels(); };
            VisibleChanged += delegate { StartWhenShown(); };
            Load += delegate { SizeLabels(); StartWhenShown(); };
            refresh.Click += delegate { ReadStatus(); };
            grid.CurrentCellChanged += delegate { UpdateAdvice(); };
        }
        void StartWhenShown()
        {
            // The flag is set before ReadStatus so a nested visibility change cannot start a
            // second automatic read.
            if (Visible && IsHandleCreated && !inspected) { inspected = true; ReadStatus(); }
        }
        void AddRow(Control control)
        {
            // RowCount++ yields the old count, so the first control goes in row 0 and RowCount
            // stays one past the last row.
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.TabIndex = row;
            layout.Controls.Add(control, 0, row);
        }
        void AddText(Label label)
        {
            label.AutoSize = true; label.Anchor = AnchorStyles.Top | AnchorStyles.Left; label.Margin = new Padding(2, 2, 2, 7); label.UseMnemonic = false;
            // Height 0 leaves height free, so the 650 width makes long text wrap until SizeLabels
            // replaces it with the real width.
            label.MaximumSize = new Size(650, 0);
            AddRow(label);
        }
        void SizeLabels()
        {
            // For an 800-pixel client width, padding 26+26 and a 17-pixel scroll bar give 800 - 52
            // - 17 - 10 = 721; very narrow pages still get 150.
            int width = Math.Max(150, ClientSize.Width - layout.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10);
            foreach (Control control in layout.Controls)
            {
                if (control is Label) control.MaximumSize = new Size(width, 0);
            }
        }
        void SetUpGrid()
        {
            grid.Name="driveList"; grid.Dock=DockStyle.Fill; grid.MinimumSize=new Size(0,150); grid.Height=150; grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=false; grid.ReadOnly=true;
            grid.MultiSelect=false; grid.RowHeadersVisible=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.BackgroundColor=Color.White; grid.BorderStyle=BorderStyle.FixedSingle; grid.EnableHeadersVisualStyles=false;
            grid.ColumnHeadersDefaultCellStyle.BackColor=ink; grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
            grid.DefaultCellStyle.SelectionBackColor=teal; grid.DefaultCellStyle.SelectionForeColor=Color.White;
            grid.RowTemplate.Height=26;
            grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
            grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
            string[] names = new string[] { "Drive", "Media type", "Available", "Capacity" };
            // Fill weights sum to 100, so each reads as a percentage of the grid width.
            int[] widths = new int[] { 13, 41, 23, 23 };
            for (int i = 0; i < names.Length; i++)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.HeaderText = names[i]; column.Name = names[i]; column.FillWeight = widths[i]; column.MinimumWidth = 45; column.SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns.Add(column);
            }
            grid.AccessibleName = "Fixed drives and available space";
        }
        void UpdateAdvice()
        {
            DataGridViewRow row = grid.CurrentRow;
            DrivesInventory.Volume volume = row == null ? null : row.Tag as DrivesInventory.Volume;
            // Computed before the null check below; with no row, volume is null and this is false.
            bool lowSpace = currentCapacity && volume != null && volume.NeedsSpaceReview;
            if (row == null) { guidance.Text = "If your drive is missing here, check This PC in File Explorer. This list only covers fixed drives with a drive letter."; return; }
            if (lowSpace)
            {
                guidance.Text = volume.Letter + ":  " + DrivesInventory.Capacity(volume.Free) + " available to your account out of " + DrivesInventory.Capacity(volume.Total) + ". In Windows Settings, choose System, then Storage. If another drive appears, select " + volume.Letter + ": and check which categories use space. Back up important files before moving or deleting anything. Low space alone cannot tell you whether a drive is failing.";
                return;
            }
            string status = "";
            // Stale readings get no space advice, because free space may have changed since they
            // were taken.
            if (!currentCapacity) { guidance.Text = row.Cells[0].Value + "  Previous reading. Choose Refresh for current details."; return; }
            if (volume != null && !volume.HasUsableCapacity) status = "Space could not be assessed from these readings. ";
            // Advice is chosen from the media-type text in the second cell, whatever ShowVolumes
            // put there (a type, a fallback note or "Checking...").
            guidance.Text = row.Cells[0].Value + "  " + status + DrivesInventory.Advice(Convert.ToString(row.Cells[1].Value));
        }
        void ShowVolumes(List<DrivesInventory.Volume> volumes, Dictionary<string, string> media, string fallback, bool previousInspection)
        {
            // The selected drive is remembered by its letter text so it stays selected after the
            // rows are rebuilt.
            string wanted = grid.CurrentRow == null ? null : Convert.ToString(grid.CurrentRow.Cells[0].Value);
            currentCapacity = !previousInspection;
            grid.Rows.Clear();
            foreach (DrivesInventory.Volume volume in volumes)
            {
                string type = DrivesInventory.MediaFor(volume.Letter, media, fallback);
                // Free space is blanked when the total is known but zero or negative, or smaller
                // than the free figure; for example Total 100 and Free 150 passes null. An unknown
                // total keeps Free.
                long? value = volume.Total.HasValue && (volume.Total <= 0 || volume.Free > volume.Total) ? (long?)null : volume.Free;
                // Capacity gets null when Total is missing or not positive, since a null
                // comparison is false.
                int index = grid.Rows.Add(volume.Letter + ":", type, DrivesInventory.Capacity(value), DrivesInventory.Capacity(volume.Total > 0 ? volume.Total : (long?)null));
                grid.Rows[index].Tag = volume;
                if (volume.Letter + ":" == wanted) grid.CurrentCell = grid.Rows[index].Cells[0];
            }
            summary.Text = volumes.Count == 0 ? "The app could not list any fixed drives. You can still check them in Windows." : "Choose a drive to review the space available to your Windows account. This guide makes no changes.";
            if (!previousInspection)
            {
                List<DrivesInventory.Volume> lowSpace = volumes.FindAll(v => v.NeedsSpaceReview);
                // Low-space drives are named only for a fresh reading, e.g. "Low space on C:, D:.
                // " before the usual text.
                if (lowSpace.Count > 0) summary.Text = "Low space on " + string.Join(", ", lowSpace.ConvertAll(v => v.Letter + ":")) + ". " + summary.Text;
            }
            // For an earlier inspection this replaces all of the text above, including the
            // no-drives message.
            if (previousInspection) summary.Text = "Showing drive data from the previous inspection, started " + driveReadStarted.ToString("g") + ".";
            UpdateAdvice();
        }
        /// <summary>
        /// Async void runs on the UI thread; each await can resume after the control is closed,
        /// hence the disposal checks after each wait.
        /// </summary>
        async void ReadStatus()
        {
            if (reading || IsDisposed || Disposing) return;
            // Clearing currentCapacity first keeps low-space advice from the last reading off
            // screen while this read runs.
            reading = true; currentCapacity = false; UpdateAdvice(); refresh.Enabled = false; summary.Text = "Reading local drive information..."; schedule.Text = "Checking the Windows optimization task...";
            try
            {
                if (hungVolumeRead != null && hungVolumeRead.IsCompleted) hungVolumeRead = null;
                if (hungMediaRead != null && hungMediaRead.IsCompleted) hungMediaRead = null;
                bool abandoned = false;
                // volumeRead and mediaRead are always set and cleared together, so mediaRead is
                // non-null here too.
                if (volumeRead != null && DateTimeOffset.Now - driveReadStarted >= maxPendingAge)
                {
                    if (!volumeRead.IsCompleted) hungVolumeRead = volumeRead;
                    if (!mediaRead.IsCompleted) hungMediaRead = mediaRead;
                    volumeRead = null; mediaRead = null; abandoned = true;
                }
                // Tasks still held from an earlier refresh are reused, so their results date from
                // driveReadStarted, not from now.
                bool previousInspection = volumeRead != null;
                if (!previousInspection)
                {
                    driveReadStarted = DateTimeOffset.Now;
                    // While an abandoned volume read still runs, an already-failed task takes its
                    // place so the page reports no response at once instead of queuing another
                    // read.
                    volumeRead = hungVolumeRead == null ? readVolumes() : NoResponse<List<DrivesInventory.Volume>>();
                    mediaRead = hungMediaRead == null ? readMedia() : Task.FromResult(new Dictionary<string, string>{{"*", "Not checked: Windows did not respond"}});
                }
                Task<List<DrivesInventory.Volume>> volumes = volumeRead; Task<Dictionary<string, string>> media = mediaRead; Task<string> state = scheduleRead ?? (scheduleRead = readSchedule());
                // One deadline serves both waits, so a refresh waits at most waitMilliseconds in
                // total, not twice that.
                Task all = Task.WhenAll(volumes, media, state); Task deadline = Task.Delay(waitMilliseconds);
                // Handles the combined task's exception whenever any read faults, so the fault is
                // observed even if the page returns early.
                ObserveFaults(all);
                await Task.WhenAny(volumes, deadline);
                if (IsDisposed || Disposing) return;
                // First pass: drives appear as soon as the volume list is in, with "Checking..."
                // as the type until media results arrive.
                if (volumes.Status == TaskStatus.RanToCompletion) ShowVolumes(volumes.Result, null, "Checking...", previousInspection);
                await Task.WhenAny(all, deadline);
                if (IsDisposed || Disposing) return;
                bool volumesDone = volumes.IsCompleted, mediaDone = media.IsCompleted, stateDone = state.IsCompleted;
                Dictionary<string, string> identified = null; string typeNote; string allTypeNote = null;
                if (!mediaDone) typeNote = "Not checked: Windows did not respond";
                else if (media.Status == TaskStatus.RanToCompletion)
                {
                    identified = media.Result; typeNote = "Not identified by Windows";
                    if (identified != null && identified.ContainsKey("*")) allTypeNote = identified["*"];
                }
                else typeNote = media.IsFaulted ? DrivesInventory.NotChecked(media.Exception) : "Not checked: Windows did not respond";
                if (mediaDone && media.Status != TaskStatus.RanToCompletion) allTypeNote = typeNote;
                if (volumesDone && volumes.Status == TaskStatus.RanToCompletion) ShowVolumes(volumes.Result, identified, typeNote, previousInspection);
                else
                {
                    // The exception text has the "Not checked: " prefix length cut from its front
                    // so it reads inside the parentheses.
                    string reason = volumes.IsFaulted ? DrivesInventory.NotChecked(volumes.Exception).Substring("Not checked: ".Length) : "Windows did not respond";
                    if (grid.Rows.Count == 0) summary.Text = "Drive capacity could not be read (" + reason + "). You can still check the drives in Windows.";
                    else summary.Text = "Showing the previous drive list. Updated capacity was unavailable (" + reason + ").";
                }
                if (abandoned) summary.Text = "The earlier drive check did not finish, so the app started a new one. " + summary.Text;
                // Turns e.g. "Not checked: Windows did not respond" into "not checked, Windows did
                // not respond".
                if (allTypeNote != null && volumes.Status == TaskStatus.RanToCompletion) summary.Text = summary.Text + " Drive types: " + allTypeNote.Replace("Not checked: ", "not checked, ") + ".";
                schedule.Text = stateDone && state.Status == TaskStatus.RanToCompletion ? state.Result : "The Windows maintenance schedule was unavailable. The last maintenance date is unknown.";
                if (previousInspection && volumes.Status == TaskStatus.RanToCompletion && mediaDone) summary.Text = summary.Text + " Choose Refresh again to check for newly connected or changed drives.";
                if (!volumesDone || !mediaDone || !stateDone) summary.Text = summary.Text + " Some Windows details are still pending. Choose Refresh to check again.";
                // Unfinished reads are kept so the next Refresh awaits them; they are cleared only
                // when both volumes and media are done.
                if (volumesDone && mediaDone) { volumeRead = null; mediaRead = null; }
                if (stateDone) scheduleRead = null;
            }
            finally
            {
                // Runs on every exit, including the early returns after disposal, so reading never
                // stays stuck at true.
                reading = false;
                if (!IsDisposed && !Disposing) refresh.Enabled = true;
            }
        }
        /// <summary>
        /// Returns an already-faulted task, so WhenAny finishes at once and its timeout message
        /// becomes the shown reason.
        /// </summary>
        static Task<T> NoResponse<T>()
        {
            TaskCompletionSource<T> source = new TaskCompletionSource<T>();
            source.SetException(new TimeoutException("Windows did not finish the previous drive check."));
            return source.Task;
        }
        static void ObserveFaults(Task work)
        {
            // The two exclusions leave only faulted tasks; Handle returning true marks every inner
            // exception handled.
            work.ContinueWith(delegate(Task t) { t.Exception.Handle(delegate { return true; }); }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    internal static class SavePrivacy
    {
        /// <summary>
        /// Returns false for null or empty paths. A root matches only on a whole folder boundary:
        /// both sides get a trailing separator, so root "C:\Users\a\OneDrive" matches
        /// "C:\Users\a\OneDrive\Docs" but not "C:\Users\a\OneDrive2". Blank or null roots are
        /// skipped, and the comparison ignores case.
        /// </summary>
        internal static bool MaySync(string path, params string[] roots)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A root path has no directory name, so folder becomes empty and only the root list
            // can match.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            if (roots.Where(delegate (string x) { return !string.IsNullOrWhiteSpace(x); })
                .Any(delegate (string x) { return (folder + Path.DirectorySeparatorChar).StartsWith(x.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }))
                return true;
            // Without a root match, any folder segment named "OneDrive" or starting "OneDrive - "
            // still counts, e.g. "D:\OneDrive - Team\Reports".
            return folder.Split(Path.DirectorySeparatorChar).Any(delegate(string p) { return p.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) || p.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase); });
        }
        internal static bool Confirm(IWin32Window owner, string path)
        {
            // The environment variables may be unset; their null values are skipped by MaySync. A
            // path that matches nothing returns true without a prompt.
            if (!MaySync(path, Environment.GetEnvironmentVariable("OneDrive"), Environment.GetEnvironmentVariable("OneDriveConsumer"), Environment.GetEnvironmentVariable("OneDriveCommercial"))) return true;
            // No is the default button, so pressing Enter cancels the save.
            return MessageBox.Show(owner, "OneDrive may upload this unencrypted report. Choose No to cancel and select a private folder instead. Save here anyway?",
              "Check where you save", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
