/*
 * Ranks apps in one session from three process snapshots taken in order: before, middle and
 * latest. Index reduces each frame to valid samples keyed by Pid. MarkDepartures flags apps whose
 * processes left or changed by the latest frame. Window checks each interval and returns its
 * processor capacity. Compare sums each app's CPU deltas over both intervals and its memory from
 * the latest frame. Any doubt skips the app and sets a Limited flag instead of guessing, and
 * TopThree trims each ranking.
 */
using System;
using System.Collections.Generic;

namespace RenveZa {
    // Ranks apps in one session by sustained CPU use over two back-to-back windows and by current private memory.
    internal static class SlowAppRanking {
        /// <summary>
        /// CpuTicks and PrivateResidentBytes are null when they could not be read. StartUtcTicks,
        /// AppKey and Label together let SameWorker tell a reused Pid from the same process.
        /// </summary>
        internal sealed class Sample {
            public int Session;
            public int Pid;
            public long StartUtcTicks;
            public string AppKey;
            public string Label;
            public bool LiveAndReadable;
            public long? CpuTicks;
            public long? PrivateResidentBytes;
        }

        /// <summary>
        /// Complete false marks the whole frame as partial.
        /// </summary>
        internal sealed class Frame {
            public long MonotonicTicks;
            public int LogicalProcessors;
            public bool Complete;
            public Sample[] Samples;
        }

        internal sealed class Entry {
            public readonly string Label;
            public readonly decimal Value;
            internal Entry(string label, decimal value) {
                Label = label; Value = value;
            }
        }

        /// <summary>
        /// The Limited flags tell the caller that a ranking may be missing apps. CurrentCount is
        /// the number of valid processes in the latest frame.
        /// </summary>
        internal sealed class Results {
            internal int CurrentCount;
            internal bool CpuLimited;
            internal bool MemoryLimited;
            internal readonly List<Entry> SustainedCpuPercent = new List<Entry>();
            internal readonly List<Entry> CurrentMemoryBytes = new List<Entry>();
        }

        /// <summary>
        /// Partial means this frame's data is doubtful. Incomplete holds the AppKeys that must not
        /// be ranked from it.
        /// </summary>
        private sealed class Set {
            internal bool Partial;
            internal readonly Dictionary<int, Sample> Members = new Dictionary<int, Sample>();
            internal readonly HashSet<string> Incomplete = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// First and Second sum CPU ticks across the app's processes for the two windows. Memory
        /// sums their private bytes.
        /// </summary>
        private sealed class App {
            internal string Label;
            internal decimal First;
            internal decimal Second;
            internal long Memory;
            internal bool SkipCpu;
            internal bool SkipMemory;
        }

        // Keeps readable processes of the selected session; anything doubtful marks its app incomplete.
        private static Set Index(Frame frame, int selected) {
            var set = new Set();
            // A missing frame yields an empty, partial set instead of throwing.
            if (frame == null || frame.Samples == null) {
                set.Partial = true;
                return set;
            }
            set.Partial = !frame.Complete;
            var seen = new HashSet<int>();
            foreach (var sample in frame.Samples) {
                if (sample == null) { set.Partial = true; continue; }
                if (sample.Session != selected) continue;
                // A repeated Pid also removes the member already stored under it. For example, Pid
                // 40 seen twice leaves neither sample, and both apps are marked incomplete.
                if (sample.Pid <= 0 || !seen.Add(sample.Pid) || sample.StartUtcTicks <= 0 || !sample.LiveAndReadable ||
                    string.IsNullOrWhiteSpace(sample.AppKey) || string.IsNullOrWhiteSpace(sample.Label)) {
                    set.Partial = true;
                    Sample earlier;
                    if (set.Members.TryGetValue(sample.Pid, out earlier)) {
                        set.Incomplete.Add(earlier.AppKey);
                        set.Members.Remove(sample.Pid);
                    }
                    if (sample.AppKey != null) set.Incomplete.Add(sample.AppKey);
                } else {
                    set.Members.Add(sample.Pid, sample);
                }
            }
            return set;
        }

        private static bool SameWorker(Sample a, Sample b) {
            // Matching the start time as well as the Pid keeps a new process that reuses an old
            // Pid from being treated as the same process.
            return a.Pid == b.Pid && a.StartUtcTicks == b.StartUtcTicks && a.AppKey == b.AppKey && a.Label == b.Label;
        }

        private static bool Window(Frame left, Frame right, out decimal capacity) {
            capacity = 0m;
            // The processor count must be between 1 and 64 and the same in both frames, and time
            // must move forward.
            if (left == null || right == null || left.MonotonicTicks < 0 || right.MonotonicTicks <= left.MonotonicTicks ||
                left.LogicalProcessors < 1 || left.LogicalProcessors > 64 ||
                left.LogicalProcessors != right.LogicalProcessors)
                return false;
            long span = right.MonotonicTicks - left.MonotonicTicks;
            // Intervals outside 18,000,000 to 40,000,000 ticks are rejected. For example, a span
            // of 20,000,000 on 8 processors gives a capacity of 160,000,000. Percentages compare
            // CpuTicks with this capacity, so both must use the same tick unit.
            if (span < 18000000L || span > 40000000L) return false;
            capacity = (decimal)span * left.LogicalProcessors;
            return true;
        }

        private static void MarkDepartures(Set earlier, Set latest) {
            foreach (var sample in earlier.Members.Values) {
                Sample now;
                // An earlier process that is gone or replaced in the latest frame makes its whole
                // app incomplete for that earlier frame.
                if (!latest.Members.TryGetValue(sample.Pid, out now) || !SameWorker(sample, now)) {
                    earlier.Incomplete.Add(sample.AppKey);
                    earlier.Partial = true;
                }
            }
        }

        internal static Results Compare(int selectedSession, Frame before, Frame middle, Frame latest) {
            if (selectedSession <= 0) throw new ArgumentOutOfRangeException("selectedSession");
            Set first = Index(before, selectedSession);
            Set second = Index(middle, selectedSession);
            Set current = Index(latest, selectedSession);
            MarkDepartures(first, current);
            MarkDepartures(second, current);
            decimal firstCapacity, secondCapacity;
            bool firstTimed = Window(before, middle, out firstCapacity);
            bool secondTimed = Window(middle, latest, out secondCapacity);
            // The non-short-circuit & still computes both capacities. A failed window leaves its
            // capacity at 0, but timed is then false, so every app skips CPU.
            bool timed = firstTimed & secondTimed;
            var results = new Results {
                CurrentCount = current.Members.Count,
                MemoryLimited = current.Partial || current.Members.Count == 0,
                CpuLimited = !timed || first.Partial || second.Partial || current.Partial || current.Members.Count == 0
            };
            var apps = new Dictionary<string, App>(StringComparer.Ordinal);
            var byLabel = new Dictionary<string, App>(StringComparer.OrdinalIgnoreCase);

            foreach (var sample in current.Members.Values) {
                App app;
                if (!apps.TryGetValue(sample.AppKey, out app)) {
                    app = new App { Label = sample.Label };
                    apps.Add(sample.AppKey, app);
                }
                // Processes sharing an AppKey but showing different labels cannot be named safely,
                // so the app is skipped.
                if (app.Label != sample.Label || current.Incomplete.Contains(sample.AppKey))
                    app.SkipCpu = app.SkipMemory = true;

                // Two different apps showing the same label cannot be told apart, so neither is ranked.
                App other;
                string label = sample.Label.Trim();
                if (byLabel.TryGetValue(label, out other) && other != app) {
                    other.SkipCpu = other.SkipMemory = true;
                    app.SkipCpu = app.SkipMemory = true;
                } else {
                    byLabel[label] = app;
                }

                long? bytes = sample.PrivateResidentBytes;
                // Negative values and sums that would overflow long skip memory for the app
                // instead of wrapping.
                if (!bytes.HasValue || bytes.Value < 0 || bytes.Value > long.MaxValue - app.Memory)
                    app.SkipMemory = true;
                else
                    app.Memory += bytes.Value;

                Sample start, mid;
                // CPU use needs the same process in all three frames, with counters that never go
                // down. Otherwise the app is skipped.
                if (!timed || first.Incomplete.Contains(sample.AppKey) || second.Incomplete.Contains(sample.AppKey) ||
                    !first.Members.TryGetValue(sample.Pid, out start) || !second.Members.TryGetValue(sample.Pid, out mid) ||
                    !SameWorker(start, sample) || !SameWorker(mid, sample) ||
                    !start.CpuTicks.HasValue || !mid.CpuTicks.HasValue || !sample.CpuTicks.HasValue ||
                    start.CpuTicks.Value < 0 || mid.CpuTicks.Value < start.CpuTicks.Value ||
                    sample.CpuTicks.Value < mid.CpuTicks.Value) {
                    app.SkipCpu = true;
                    continue;
                }
                app.First += mid.CpuTicks.Value - start.CpuTicks.Value;
                app.Second += sample.CpuTicks.Value - mid.CpuTicks.Value;
            }

            decimal firstTotal = 0m, secondTotal = 0m;
            foreach (var app in apps.Values) {
                if (app.SkipMemory) results.MemoryLimited = true;
                else if (app.Memory > 0) results.CurrentMemoryBytes.Add(new Entry(app.Label, app.Memory));

                // An app using more than the whole machine's capacity in either window is treated
                // as bad data.
                if (app.SkipCpu || app.First > firstCapacity || app.Second > secondCapacity) {
                    results.CpuLimited = true;
                } else {
                    firstTotal += app.First;
                    secondTotal += app.Second;
                    // Sustained means the lower share of the two windows.
                    decimal percent = Math.Min(100m * app.First / firstCapacity, 100m * app.Second / secondCapacity);
                    if (percent > 0m) results.SustainedCpuPercent.Add(new Entry(app.Label, percent));
                }
            }
            // Ranked apps that together exceed capacity make the counters doubtful, so the whole
            // CPU ranking is discarded.
            if (firstTotal > firstCapacity || secondTotal > secondCapacity) {
                results.SustainedCpuPercent.Clear();
                results.CpuLimited = true;
            }
            TopThree(results.SustainedCpuPercent);
            TopThree(results.CurrentMemoryBytes);
            return results;
        }

        // Highest value first, ties by label, then keeps three.
        private static void TopThree(List<Entry> entries) {
            entries.Sort((x, y) => {
                // Reversing x and y puts the highest value first. Equal values are ordered by an
                // ordinal label comparison, so the result does not depend on input order.
                int order = y.Value.CompareTo(x.Value);
                return order == 0 ? string.CompareOrdinal(x.Label, y.Label) : order;
            });
            if (entries.Count > 3) entries.RemoveRange(3, entries.Count - 3);
        }
    }
}
