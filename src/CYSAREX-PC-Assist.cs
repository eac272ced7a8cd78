/*
 * Runs six fixed read-only checks side by side, each with a time limit, and collects them into a
 * report whose text summary can be saved. HealthScan.Run starts one RunOne per key. Each RunOne
 * races a thread-pool call to GuardedRead against a delay and turns any failure or timeout into an
 * Unknown gap result. Results go to the progress callback in the order they finish, and are then
 * handed to HealthReport, which rejects any set that is not exactly one result per category. The
 * workers dictionary persists across calls on one HealthScan, so a read still running from an
 * earlier call blocks a new read of the same key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenveZa {
    /// <summary>Read-only quick-check summary. Constructing one performs no Windows work.</summary>
    internal sealed class HealthReport {
        internal readonly DateTimeOffset Started;
        internal readonly bool Example;
        internal readonly HealthResult[] Items;

        /// <summary>
        /// These counts are recomputed on every access. The Limited flag is counted separately from
        /// State, so one item can appear in both ToReview and Limited.
        /// </summary>
        internal int ToReview { get { return Items.Count(r => r.State == HealthState.Review); } }
        internal int Limited { get { return Items.Count(r => r.Limited); } }
        internal int Skipped { get { return Items.Count(r => r.State == HealthState.NotApplicable); } }
        /// <summary>
        /// The quoted 'UTC' is literal text followed by the offset. The fictional start time
        /// formats as "Jan 22, 2026  10:15 AM  UTC-05:00" in an English culture.
        /// </summary>
        internal string Time { get { return Started.ToString("MMM d, yyyy  h:mm tt  'UTC'zzz", CultureInfo.CurrentCulture); } }
        internal string Headline {
            get {
                // Items to review take priority over incomplete checks, which take priority over
                // an all-not-applicable set. For example, two Review items give "2 items to
                // review" even if other checks were incomplete.
                if (ToReview > 0) { return ToReview + (ToReview == 1 ? " item to review" : " items to review"); }
                if (Limited > 0) { return "Some checks were incomplete"; }
                if (Skipped == Items.Length) { return "No applicable checks"; }
                return "No alerts in these checks";
            }
        }
        internal string Coverage {
            get {
                var parts = new List<string>();
                // For the fictional report (six items, none Limited, one NotApplicable) this gives
                // "5 complete   ·   1 not applicable".
                int ok = Items.Length - Limited - Skipped;
                parts.Add(ok + " complete");
                if (Limited != 0) { parts.Add(Limited + " incomplete"); }
                if (Skipped != 0) { parts.Add(Skipped + " not applicable"); }
                return String.Join("   ·   ", parts);
            }
        }

        internal HealthReport(DateTimeOffset time, bool example, IEnumerable<HealthResult> items) {
            Started = time;
            Example = example;
            // The input is materialized once so the validation and sorting below do not enumerate
            // the caller's sequence more than once.
            var rows = items.ToArray();
            // A length of six plus each known key appearing exactly once leaves no room for
            // unknown keys, so duplicates, omissions and strangers all throw.
            if (rows.Length != HealthScan.Keys.Length
                || HealthScan.Keys.Any(k => rows.Count(r => r.Key == k) != 1)) {
                throw new InvalidDataException("Every category needs a result.");
            }
            // Sort ranks are: battery under review -1, other Review items 0, Limited items 1,
            // remaining items such as Clear or Unknown 2, and NotApplicable 3. A Review item ranks
            // by its review state even if it is also Limited. OrderBy is stable, so ties keep the
            // incoming order, which Run supplies in Keys order.
            Items = rows.OrderBy(r => r.State == HealthState.Review
                ? (r.Key == "battery" ? -1 : 0) : r.Limited ? 1 : r.State == HealthState.NotApplicable ? 3 : 2).ToArray();
        }

        internal string Summary() {
            var b = new StringBuilder();
            b.AppendLine((Example ? "FICTIONAL EXAMPLE | " : "Read-only PC check | ") + "T's PC Assist 0.5.4");
            // Only the fictional report gets this disclaimer line, directly under the header.
            if (Example) { b.AppendLine("All results below are fictional. This example did not check the PC."); }
            b.AppendLine("Check started   " + Time);
            b.AppendLine(Headline);
            b.AppendLine(Coverage);
            b.AppendLine("Requested current resource readings and the last seven days of selected Windows events. Check each result for gaps.");
            b.AppendLine("This check made no repairs. A single check cannot rule out faults.");
            // Each result becomes a block of five lines, separated from the one before by a blank
            // line, in the sorted Items order.
            foreach (HealthResult r in Items) {
                b.AppendLine();
                b.AppendLine(r.Title + " | " + r.Status);
                b.AppendLine(r.Brief);
                b.AppendLine(r.Detail);
                b.AppendLine("Next step   " + r.Next);
                b.AppendLine("Source   " + r.Source);
            }
            return b.ToString();
        }

        internal void Save(string path) {
            // The extension test ignores case, so "report.TXT" passes. Any other extension throws
            // before anything is written.
            if (!String.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Choose a filename ending in .txt.");
            }
            Core.WriteText(path, Summary());
        }

        internal static HealthReport Fictional() {
            // The fixed time and results make the example independent of the PC. It still passes
            // through the constructor check, so it must keep exactly one result per key. After
            // sorting it lists storage and stability first, then memory, hardware and updates,
            // then battery, with the headline "2 items to review".
            DateTimeOffset time = new DateTimeOffset(2026, 1, 22, 10, 15, 0, TimeSpan.FromHours(-5));
            return new HealthReport(time, true, new[] {
                new HealthResult("storage", HealthState.Review, "6 GiB free on C:",
                    "The Windows drive has 6 GiB free out of 256 GiB. This leaves little space for updates and temporary files. Other drives had space available.",
                    "Check Storage in Windows Settings to see what takes up space. Review files before deleting anything.",
                    "Example drive capacities", false),
                new HealthResult("stability", HealthState.Review, "1 stop error in the last 7 days",
                    "Windows recorded a stop error on Jan 20 at 9:31 AM. The code was 0x0000009F. A nearby shutdown could be part of the same incident.",
                    StopCodeGuide.Explain(0x0000009F),
                    "Example Windows System log", false),
                new HealthResult("memory", HealthState.Clear, "8 of 16 GiB available",
                    "Half of the physical memory was available at the time of the check. This is a single reading.",
                    "If your PC slows down, check again while it feels slow.",
                    "Example Windows memory reading", false),
                new HealthResult("battery", HealthState.NotApplicable, "No battery reported",
                    "This example desktop has no battery. No charge reading is expected.",
                    "No action is needed on a desktop without a battery.",
                    "Example power status", false),
                new HealthResult("hardware", HealthState.Clear, "No matching events in 7 days",
                    "No display recovery or selected hardware error events appeared in the seven-day sample.",
                    "Keep a note of the time if a new screen problem occurs.",
                    "Example Windows System log", false),
                new HealthResult("updates", HealthState.Unknown, "Update history was unavailable",
                    "Windows denied access to the update records. The result cannot tell you whether an update failed.",
                    "Review Update history in Windows Settings.",
                    "Example Windows System log", false)
            });
        }
    }

    /// <summary>Keeps every requested category on exactly one valid result, including scan gaps.</summary>
    internal sealed class HealthScan {
        /// <summary>
        /// This array defines the set of categories. The constructor check and the final ordering
        /// in Run both depend on it.
        /// </summary>
        internal static readonly string[] Keys = { "storage", "memory", "stability", "hardware", "updates", "battery" };
        /// <summary>
        /// This can be injected through the constructor. When it is null, ReadWindows is used.
        /// </summary>
        private readonly Func<string, DateTimeOffset, HealthResult> read;
        private readonly int timeout;
        /// <summary>
        /// Holds the most recent task for each key, including reads abandoned after a timeout. It
        /// is accessed only under a lock on itself.
        /// </summary>
        private readonly Dictionary<string, Task<HealthResult>> workers = new Dictionary<string, Task<HealthResult>>();

        internal static string Title(string key) {
            switch (key) {
                case "storage": return "Drive space";
                case "memory": return "Memory use";
                case "stability": return "Crashes & restarts";
                case "hardware": return "Hardware & display";
                case "updates": return "Windows Update";
                case "battery": return "Battery & power";
                default: throw new ArgumentException("Unknown health check.");
            }
        }
        internal HealthScan(Func<string, DateTimeOffset, HealthResult> reader = null, int timeoutMs = 16000) {
            read = reader ?? ReadWindows;
            // The reader is assigned before this check, but a zero or negative timeout still
            // throws, so the constructor never completes with it.
            if (timeoutMs < 1) { throw new ArgumentOutOfRangeException("timeoutMs"); }
            timeout = timeoutMs;
        }
        private static HealthResult ReadWindows(string key, DateTimeOffset time) {
            switch (key) {
                case "storage": return HealthBasics.Storage(time);
                case "memory": return HealthBasics.Memory(time);
                case "battery": return HealthBasics.Battery(time);
                case "stability": return HealthEvents.Stability(time);
                case "hardware": return HealthEvents.Hardware(time);
                case "updates": return HealthEvents.Updates(time);
                default: throw new ArgumentException("Unknown health check.");
            }
        }
        private static HealthResult Gap(string key, string reason) {
            // Every gap is Unknown with its Limited flag false. The reason becomes the short
            // status text shown in the report.
            return new HealthResult(key, HealthState.Unknown, reason,
                "The app could not finish this check. Other results can still be useful.",
                "Try again in a moment. If the check remains unavailable, keep this summary for a technician.",
                "Windows · " + Title(key), false);
        }
        private HealthResult GuardedRead(string key, DateTimeOffset now) {
            try {
                HealthResult result = read(key, now);
                // A reader result is accepted only if it is non-null, for the requested key, and
                // has a State that is a defined enum value. A cast integer such as (HealthState)99
                // becomes a gap.
                if (result == null || result.Key != key || !Enum.IsDefined(typeof(HealthState), result.State)) {
                    return Gap(key, "Incomplete Windows response");
                }
                return result;
            } catch (UnauthorizedAccessException) {
                return Gap(key, "Windows denied access");
            } catch (System.Security.SecurityException) {
                return Gap(key, "Windows denied access");
            } catch (TimeoutException) {
                return Gap(key, "Windows took too long to respond");
            } catch (Exception e) {
                // These severe runtime failures are rethrown. Every other exception becomes a gap
                // named by its type.
                if (e is OutOfMemoryException || e is ThreadAbortException || e is AccessViolationException) {
                    throw;
                }
                return Gap(key, "Check unavailable (" + e.GetType().Name + ")");
            }
        }
        private async Task<HealthResult> RunOne(string key, DateTimeOffset now, CancellationToken stop) {
            stop.ThrowIfCancellationRequested();
            Task<HealthResult> worker;
            lock (workers) {
                // If an earlier read of this key, for example one that timed out, is still
                // running, this request returns a gap instead of starting a second read.
                if (workers.TryGetValue(key, out worker) && !worker.IsCompleted) {
                    return Gap(key, "A previous check is still finishing");
                }
                // The worker gets no cancellation token. A timeout or cancel stops the waiting,
                // but the read keeps running until it returns.
                worker = Task.Run<HealthResult>(() => GuardedRead(key, now));
                workers[key] = worker;
            }
            // The linked source makes the delay end early when stop is cancelled. Cancelling it
            // after the race releases the timer whichever task won.
            using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                Task delay = Task.Delay(timeout, wait.Token);
                Task finished = await Task.WhenAny(worker, delay).ConfigureAwait(false);
                wait.Cancel();
                // Cancellation wins even when the worker finished first, so the caller gets
                // OperationCanceledException and not a result.
                stop.ThrowIfCancellationRequested();
                return finished == worker ? await worker.ConfigureAwait(false)
                    : Gap(key, "Windows took too long to respond");
            }
        }

        /// <summary>
        /// A single memory reading outside a full scan. It shares workers with Run, so it returns a
        /// gap while a scan's memory read is still running, and the reverse also holds.
        /// </summary>
        internal Task<HealthResult> SampleMemory() {
            return RunOne("memory", DateTimeOffset.Now, CancellationToken.None);
        }
        internal async Task<HealthReport> Run(CancellationToken stop, Action<HealthResult> progress) {
            // One timestamp is given to every check and becomes the report's start time.
            DateTimeOffset now = DateTimeOffset.Now;
            List<Task<HealthResult>> pending = Keys.Select(key => RunOne(key, now, stop)).ToList();
            var completed = new List<HealthResult>();
            while (pending.Count != 0) {
                // Results are handled in the order they finish, so progress reports the fastest
                // checks first.
                Task<HealthResult> finished = await Task.WhenAny(pending);
                pending.Remove(finished);
                HealthResult result = await finished;
                // Cancellation is checked after each result, so progress is never called once stop
                // has fired.
                stop.ThrowIfCancellationRequested();
                completed.Add(result);
                if (progress != null) { progress(result); }
            }
            stop.ThrowIfCancellationRequested();
            // This restores Keys order before HealthReport's stable sort, so ties in the display
            // order do not depend on finish timing.
            return new HealthReport(now, false, completed.OrderBy(r => Array.IndexOf(Keys, r.Key)));
        }
    }
}
