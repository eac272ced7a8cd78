/*
 * Measures machine-wide processor load on request by reading Windows' cumulative idle, kernel and
 * user times twice, about two seconds apart. CpuProbe.Sample takes both snapshots as CpuTicks and
 * times the gap with a Stopwatch. CpuReading.Calculate then turns the tick differences into a
 * whole percent, or into a Gap reading whose text says why no figure is given. Cancelling the
 * request ends the wait with an exception rather than a reading.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;

namespace RenveZa {
    /// <summary>Machine-wide CPU utilization between two idle-state samples.</summary>
    internal sealed class CpuReading {
        internal readonly int? Percent;
        internal readonly string Description;
        /// <summary>
        /// False for every gap, because Percent is null there; a reading counts as high at 90 or
        /// more.
        /// </summary>
        internal bool High { get { return Percent != null && Percent.Value >= 90; } }

        private CpuReading(int? percent, string text) {
            Percent = percent; Description = text;
        }

        /// <summary>An honest general gap rather than a wrong or invented measurement.</summary>
        internal static CpuReading Gap(string reason) {
            return new CpuReading(null, "CPU unavailable " + reason);
        }

        /// <summary>
        /// Rejects the sample when the measured gap falls outside 1.8 to 4 seconds around the
        /// intended two, or when any counter went backwards between the two snapshots.
        /// </summary>
        internal static CpuReading Calculate(CpuTicks a, CpuTicks b, long elapsedMs) {
            if (elapsedMs < 1800 || elapsedMs > 4000) return Gap("(timing changed)");
            if (b.Kernel < a.Kernel || b.User < a.User || b.Idle < a.Idle) {
                return Gap("(counters reset)");
            }
            decimal kernel = b.Kernel - a.Kernel,
                idle = b.Idle - a.Idle, total = kernel +
                (b.User - a.User);
            // Kernel ticks already include idle ticks on Windows, so dividing by
            // their sum would double-count idle. Keep the denominator equal to
            // kernel plus user.
            if (total == 0 || idle > kernel) return Gap("(invalid counters)");
            // The busy share is total minus idle, divided by total and floored. Example: kernel
            // rose 1000 (600 of it idle) and user rose 200, so total is 1200 and busy is 600,
            // which gives "50% CPU over 2.0 s".
            int pct = (int)decimal.Floor(100m * (total - idle) / total);
            double seconds = elapsedMs / 1000d;
            return new CpuReading(pct, pct.ToString() + "% CPU over " +
                seconds.ToString("0.0") + " s");
        }
    }

    internal struct CpuTicks {
        internal ulong Idle, Kernel, User;
        internal CpuTicks(ulong idle, ulong kernel, ulong user) {
            Idle = idle; Kernel = kernel; User = user;
        }
    }

    internal static class CpuProbe {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out ulong idle,
            out ulong kernel, out ulong user);
        // GetSystemTimes does not cover a multi-group machine, and this probe
        // is defined for the one active group it supports.
        [DllImport("kernel32.dll")]
        internal static extern ushort GetActiveProcessorGroupCount();

        /// <summary>
        /// stamp is assigned first so the out parameter is set even when the call fails; the result
        /// is true only when GetSystemTimes succeeded.
        /// </summary>
        private static bool Read(out CpuTicks stamp) {
            stamp = new CpuTicks();
            return GetSystemTimes(out stamp.Idle, out stamp.Kernel, out stamp.User);
        }

        /// <summary>Samples only on a user request, and waits for GetSystemTimes
        /// against the Stopwatch's own elapsed time rather than trusting an
        /// awaited Delay to end exactly two seconds later.</summary>
        internal static async Task<CpuReading> Sample(
            CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            if (GetActiveProcessorGroupCount() != 1) {
                return CpuReading.Gap("(processor groups)");
            }
            // The clock starts before the first read and is read after the second, so the elapsed
            // time covers both snapshots and Calculate can reject a stretched interval.
            Stopwatch clock = Stopwatch.StartNew();
            CpuTicks first;
            if (!Read(out first)) return CpuReading.Gap("(read failed)");
            // A cancelled token makes the delay throw instead of taking the second reading;
            // ConfigureAwait(false) means the rest may run without returning to the caller's
            // context.
            await Task.Delay(2000, cancel).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            CpuTicks second;
            if (!Read(out second)) return CpuReading.Gap("(read failed)");
            return CpuReading.Calculate(first, second, clock.ElapsedMilliseconds);
        }
    }
}
