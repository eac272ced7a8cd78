/*
 * Turns raw startup names into a reviewed list and produces fixed advice text. Read starts one
 * background task per location and waits up to a time limit. It then merges the labels
 * case-insensitively into Entry objects sorted by name, and each Entry records every location that
 * showed it. Decide maps an impact, a role and a duplicate flag to one Advice. Compare describes
 * the difference between two timed sign-ins. Slots is static, so overlapping Read calls compete
 * for the same per-location slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IO = System.IO;
using Security = System.Security;

namespace RenveZa {
    internal static class StartupReview {
        /// <summary>
        /// Position matters: index i is both the argument to the source and the name shown for it.
        /// Index 2 is the 32-bit list, which Read can leave out.
        /// </summary>
        private static readonly string[] Locations = {
            "Your app list", "PC app list", "32-bit app list",
            "Your Startup folder", "Shared Startup folder" };
        internal enum Impact { Unset, High, Other, Unmeasured, Disabled, Missing }
        internal enum Role { Unset, Required, Unknown, Optional }

        internal sealed class Advice {
            internal readonly string Heading;
            internal readonly string Next;
            internal readonly bool CanTest;
            internal Advice(string heading, string next, bool canTest = false) {
                Heading = heading; Next = next; CanTest = canTest;
            }
        }

        /// <summary>
        /// The checks run in priority order, and the first match wins. Only High impact together
        /// with Role.Optional sets CanTest. For example, Impact.Unset with Role.Optional passes the
        /// role check and gets "Start with one app".
        /// </summary>
        internal static Advice Decide(Impact impact, Role role, bool duplicate) {
            if (duplicate) return new Advice("This name appears more than once",
                "Different entries can share a name. Leave them alone until you can verify which one Windows is showing.");
            if (impact == Impact.Disabled) return new Advice("Already disabled",
                "Leave this entry as it is. Check another enabled item if sign-in is still slow.");
            if (impact == Impact.Missing) return new Advice("No reliable match",
                "Leave it alone. A name here can be old or different from the one in Task Manager.");
            if (role == Role.Required || role == Role.Unknown) return new Advice(
                "Leave this app alone",
                "Keep required and unfamiliar apps in place. Ask the person who manages this PC if you need help.");
            if (impact == Impact.Unmeasured) return new Advice("Windows has no impact reading yet",
                "Check again after a normal sign-in. Missing data cannot tell you how much work this app does.");
            if (impact == Impact.Other) return new Advice(
                "Look for a higher-impact item first",
                "Leave this one alone for now. If the PC stays slow after sign-in, try Check now in the slowdown guide.");
            if (impact != Impact.High) return new Advice("Start with one app",
                "In Task Manager, check Status and Startup impact for the same entry. Keep settings unchanged while you check.");
            if (role != Role.Optional) return new Advice("High impact means more work at sign-in",
                "It does not prove a cause. Check that you recognize the app and can safely open it later.");
            return new Advice("Try one reversible change",
                "Note the app and time a normal sign-in first. In Task Manager, select that one optional app and choose Disable. It stays installed. Save your work before signing out. At your next sign-in, time the same task. To undo, choose Enable on that entry.", true);
        }

        /// <summary>
        /// Both values must pass Seconds. The text depends on the absolute difference and its
        /// direction. For example, "90" then "75" gives change 15, "took 15 seconds less.", plus
        /// the advice to repeat. Equal times take the "no measured improvement" branch, because b
        /// &lt; a is false.
        /// </summary>
        internal static string Compare(string before, string after) {
            int a, b;
            if (!Seconds(before, out a) || !Seconds(after, out b))
                return "Enter two whole numbers from 1 to 3600 seconds. Use the same starting point and the same task.";
            int change = Math.Abs(b - a);
            return (change == 0 ? "Both sign-ins took the same time." :
                       "The second sign-in took " + change + (change == 1 ? " second" : " seconds") +
                       (b < a ? " less." : " longer.")) +
                   (b < a ? " Repeat under similar conditions. One faster sign-in cannot prove why it changed." :
                            " There was no measured improvement. If you changed a startup app, restore it with Enable in Task Manager.") +
                   " If something you need stopped opening, restore it now.";
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces, decimal points and separators, so "+5", " 5"
        /// and "5.0" all fail. Zero and values above 3600 also fail.
        /// </summary>
        private static bool Seconds(string text, out int number) {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
                   number > 0 && number <= 3600;
        }

        // At most two reads of each location at a time, counting reads still running past a timeout.
        private static readonly SemaphoreSlim[] Slots =
            Locations.Select(x => new SemaphoreSlim(2, 2)).ToArray();

        // Returns the trimmed label, or null when it is unsafe or meaningless to show.
        internal static string DisplayName(string raw) {
            // Length and forbidden characters are checked on the raw text before trimming, so
            // surrounding spaces count toward the 80-character limit.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 80 ||
                raw.IndexOfAny(@"\/:""|<>@%;=#?*$`".ToCharArray()) >= 0) return null;
            // Surrogates are refused, so any character outside the Basic Multilingual Plane hides
            // the whole label, as do control and invisible format characters.
            foreach (char c in raw) {
                UnicodeCategory category = Char.GetUnicodeCategory(c);
                if (Char.IsControl(c) || Char.IsSurrogate(c) || category == UnicodeCategory.Format ||
                    category == UnicodeCategory.LineSeparator || category == UnicodeCategory.ParagraphSeparator)
                    return null;
            }
            string name = raw.Trim();
            Guid guid;
            // After trimming, GUIDs, option-like text and names without a letter are hidden. For
            // example, "123" and "App -x" both return null.
            return Guid.TryParse(name, out guid) || name.Contains(" -") || name.StartsWith("-", StringComparison.Ordinal) ||
                   !name.Any(char.IsLetter) ? null : name;
        }

        /// <summary>
        /// Duplicate is also true when one location yields the same label twice, for example a.lnk
        /// and a.exe in the same Startup folder.
        /// </summary>
        internal sealed class Entry {
            internal readonly string Label;
            internal readonly List<string> Locations = new List<string>();
            internal Entry(string label) { Label = label; }
            internal bool Duplicate { get { return Locations.Count > 1; } }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Completed counts only locations read without any gap. Total is the number of locations
        /// attempted.
        /// </summary>
        internal sealed class Result {
            internal int Completed;
            internal int Total;
            internal int Hidden;
            internal readonly List<Entry> Items = new List<Entry>();
            internal readonly List<string> Gaps = new List<string>();
            internal string Summary {
                get {
                    // For example, Completed 4, Total 5 and two items give "Checked 4 of 5
                    // locations. 2 possible startup names.", followed by any gap texts joined by
                    // two spaces.
                    var text = "Checked " + Completed + " of " + Total + " locations. " +
                               (Items.Count == 0 ? "No names to show." :
                                Items.Count + (Items.Count == 1 ? " possible startup name." : " possible startup names."));
                    if (Hidden > 0) text += " Some labels were hidden.";
                    if (Gaps.Count > 0) text += " " + String.Join("  ", Gaps);
                    return text;
                }
            }
        }

        /// <summary>
        /// One location's output from Inspect. A Gap can sit alongside labels that were gathered
        /// before the read stopped.
        /// </summary>
        private sealed class Batch {
            internal string Gap;
            internal int Hidden;
            internal readonly List<string> Labels = new List<string>();
        }

        // A task that ignores cancellation cannot block this snapshot.
        private static Batch Inspect(int index, Func<int, IEnumerable<string>> source, CancellationToken token) {
            var batch = new Batch();
            // Wait(0) never blocks. If two earlier reads of this location still hold both slots,
            // the location is reported busy instead of starting a third read.
            if (!Slots[index].Wait(0, token)) return new Batch { Gap = "still busy" };
            try {
                int seen = 0;
                // The source is called inside the try, so its exceptions become gap texts instead
                // of faulting the task.
                foreach (var raw in source(index)) {
                    token.ThrowIfCancellationRequested();
                    // The 101st name stops the loop, and the first 100 results are kept. The
                    // folder source has its own separate limit of 512 files.
                    if (++seen > 100) { batch.Gap = "item limit reached"; break; }
                    var label = DisplayName(raw);
                    if (label == null) batch.Hidden++; else batch.Labels.Add(label);
                }
            } catch (OperationCanceledException) { throw; } catch (UnauthorizedAccessException) {
                batch.Gap = "access denied";
            } catch (Security.SecurityException) { batch.Gap = "access denied";
            } catch (IO.DirectoryNotFoundException) { batch.Gap = "missing";
            } catch (IO.FileNotFoundException) { batch.Gap = "missing";
            } catch (NotSupportedException) { batch.Gap = "unsupported location";
            } catch (IO.InvalidDataException) { batch.Gap = "item limit reached";
            } catch (Exception x) {
                // These exceptions are rethrown and never turned into a gap text.
                if (x is OutOfMemoryException || x is ThreadAbortException || x is AccessViolationException) throw;
                batch.Gap = "unavailable";
            } finally { Slots[index].Release(); }
            return batch;
        }

        internal static Task<Result> Read(CancellationToken token) {
            // Uses the real sources, includes the 32-bit list only on a 64-bit OS, and waits at
            // most 5000 ms.
            return Read(StartupSources.Names, Environment.Is64BitOperatingSystem, 5000, token);
        }
        internal static async Task<Result> Read(Func<int, IEnumerable<string>> source, bool include32,
            int milliseconds, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            // For example, include32 false gives indexes {0, 1, 3, 4}, and Total becomes 4.
            var indexes = Enumerable.Range(0, Locations.Length).Where(i => include32 || i != 2).ToArray();
            // jobs[i] belongs to indexes[i]. That pairing is what the loop below relies on to name
            // each location.
            var jobs = indexes.Select(i => Task.Run(() => Inspect(i, source, token), token)).ToArray();
            var all = Task.WhenAll(jobs);
            // Attached before the wait, so exceptions from jobs that fail after this method has
            // returned are still observed.
            ObserveLateFailures(all);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                // WhenAny does not throw for faulted jobs or for a canceled delay. It only ends
                // the wait, and Cancel then stops the delay timer.
                await Task.WhenAny(all, Task.Delay(milliseconds, timeout.Token)).ConfigureAwait(false);
                timeout.Cancel();
            }
            // Caller cancellation can end the wait without throwing, so it is checked again here.
            token.ThrowIfCancellationRequested();
            var result = new Result { Total = indexes.Length };
            var compared = new SortedDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < jobs.Length; i++) {
                var area = Locations[indexes[i]];
                var job = jobs[i];
                // A job that is still running is reported as timed out. A faulted or canceled job
                // is reported as unavailable.
                if (job.Status != TaskStatus.RanToCompletion) {
                    result.Gaps.Add(area + (job.IsCompleted ? " unavailable." : " timed out."));
                    continue;
                }
                var batch = job.Result;
                // A location with a gap adds no Completed count, but its labels and hidden count
                // are still used.
                if (batch.Gap == null) result.Completed++;
                else result.Gaps.Add(area + " " + batch.Gap + ".");
                result.Hidden += batch.Hidden;
                foreach (var label in batch.Labels) {
                    Entry entry;
                    // Matching ignores case, so the spelling seen first becomes the Label. Entries
                    // come out in sorted label order.
                    if (!compared.TryGetValue(label, out entry)) compared.Add(label, entry = new Entry(label));
                    entry.Locations.Add(area);
                }
            }
            result.Items.AddRange(compared.Values);
            return result;
        }

        private static void ObserveLateFailures(Task job) {
            // Runs only when the job faulted. Handle with a true result marks every inner
            // exception as handled, so none is raised later as unobserved.
            job.ContinueWith(t => t.Exception.Handle(x => true),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
