/*
 * Takes three timed snapshots of the current user's windowed processes, two seconds apart, and
 * hands them to SlowAppRanking.Compare. Sample runs on a pool task: it finds its own session and
 * process ID, starts one Stopwatch that all three snapshots share, and calls Snapshot between
 * delays. Snapshot keeps processes in the same session that have a main window, skipping its own
 * process, and calls Read for each. Read opens a query handle to read processor times, start time
 * and private memory. A process that cannot be read clears the frame's Complete flag but does not
 * end the run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace RenveZa {
  internal static class ProgramProbe {
    /// <summary>
    /// Read sets Size to this struct's marshalled size before the call and checks it afterwards.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryCounters {
      internal uint Size, Faults;
      internal UIntPtr PeakWorking, Working, PeakPaged, Paged,
        PeakNonPaged, NonPaged, PageFile, PeakPageFile, PrivateUsage, PrivateWorking;
      internal ulong SharedCommit;
    }
    private const uint QueryLimited = 0x1000;
    [DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true)]
    private static extern bool GetProcessTimes(SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", ExactSpelling=true, SetLastError=true)]
    private static extern bool K32GetProcessMemoryInfo(
      SafeProcessHandle handle, ref MemoryCounters info, uint length);
    internal static string LocalLabel(string name, int id) {
      // Rejects blank names, names over 64 characters and names with characters outside letters,
      // digits and " ._()-+". Read returns null for a null label, so such a process counts as
      // unreadable. Example: "notepad" with ID 412 becomes "notepad (ID 412)".
      if (String.IsNullOrWhiteSpace(name) || name.Length > 64 || id < 1) return null;
      foreach (char c in name) {
        if (!(Char.IsLetterOrDigit(c) || " ._()-+".IndexOf(c) >= 0)) return null;
      }
      return name.Trim() + " (ID " + id.ToString(CultureInfo.InvariantCulture) + ")";
    }
    internal static SlowAppRanking.Sample Read(int pid, int session, string label, long snapshotStart) {
      if (pid <= 0 || session <= 0 || String.IsNullOrEmpty(label)) return null;
      using (SafeProcessHandle handle = OpenProcess(QueryLimited, false, pid)) {
        long created, exited, kernel, user; SlowAppRanking.Sample result;
        // A process that has exited, or was created after the snapshot began, is not sampled.
        if (handle == null || handle.IsInvalid || !GetProcessTimes(handle, out created, out exited, out kernel, out user) ||
            exited != 0 || created <= 0 || created > snapshotStart) return null;
        result = new SlowAppRanking.Sample {
          Pid = pid, Session = session, Label = label,
          StartUtcTicks = DateTime.FromFileTimeUtc(created).Ticks,
          LiveAndReadable = true,
          AppKey = pid.ToString(CultureInfo.InvariantCulture) + "/" +
            created.ToString(CultureInfo.InvariantCulture)
        };
        // Kernel and user times are added only when both are non-negative and the sum cannot
        // overflow; otherwise CpuTicks keeps its default.
        if (kernel >= 0 && user >= 0 && user <= Int64.MaxValue - kernel)
          result.CpuTicks = kernel + user;
        uint size = (uint)Marshal.SizeOf(typeof(MemoryCounters));
        MemoryCounters memory = new MemoryCounters { Size = size };
        if (K32GetProcessMemoryInfo(handle, ref memory, size) && memory.Size == size) {
          ulong privateWorking = memory.PrivateWorking.ToUInt64();
          // The private working set is kept only when it is positive, no larger than the whole
          // working set, and fits in a long.
          if (privateWorking > 0 && privateWorking <= memory.Working.ToUInt64() &&
              privateWorking <= Int64.MaxValue)
            result.PrivateResidentBytes = (long)privateWorking;
        }
        return result;
      }
    }
    private static SlowAppRanking.Frame Snapshot(
      int session, int self, Stopwatch watch, CancellationToken token) {
      token.ThrowIfCancellationRequested();
      List<SlowAppRanking.Sample> samples = new List<SlowAppRanking.Sample>();
      bool complete = true;
      // start is on the Stopwatch timeline, which all frames share. started is a file time,
      // comparable with process creation times.
      long start = watch.Elapsed.Ticks, started = DateTime.UtcNow.ToFileTimeUtc();
      Process[] processes = Process.GetProcesses();
      try {
        foreach (Process process in processes) {
          token.ThrowIfCancellationRequested();
          try {
            if (process.Id <= 0 || process.Id == self || process.SessionId != session ||
                process.MainWindowHandle == IntPtr.Zero) continue;
            SlowAppRanking.Sample one = Read(process.Id, session,
              LocalLabel(process.ProcessName, process.Id), started);
            if (one == null) complete = false; else samples.Add(one);
          } catch (InvalidOperationException) { complete = false;
          } catch (Win32Exception) { complete = false;
          } catch (UnauthorizedAccessException) { complete = false;
          } catch (NotSupportedException) { complete = false; } } } finally {
        // Every Process object is disposed, even when cancellation throws partway through.
        foreach (Process process in processes) process.Dispose(); }
      token.ThrowIfCancellationRequested();
      long elapsed = watch.Elapsed.Ticks - start;
      // The processor count is reported only if the pass took at most 5,000,000 ticks (half a
      // second) and there is one active processor group; otherwise it is 0.
      bool aligned = elapsed <= 5000000 && CpuProbe.GetActiveProcessorGroupCount() == 1;
      return new SlowAppRanking.Frame { Samples = samples.ToArray(),
        LogicalProcessors = aligned ? Environment.ProcessorCount : 0,
        MonotonicTicks = start + elapsed / 2, Complete = complete };
    }
    internal static Task<SlowAppRanking.Results> Sample(CancellationToken token) {
      return Task.Run(async () => {
        token.ThrowIfCancellationRequested();
        int session, self;
        using (Process process = Process.GetCurrentProcess()) {
          self = process.Id; session = process.SessionId; }
        // A session ID below 1 ends the run with an exception before any sampling.
        if (session < 1) throw new UnauthorizedAccessException();
        Stopwatch watch = Stopwatch.StartNew();
        SlowAppRanking.Frame first = Snapshot(session, self, watch, token);
        await Task.Delay(2000, token).ConfigureAwait(false);
        SlowAppRanking.Frame second = Snapshot(session, self, watch, token);
        await Task.Delay(2000, token).ConfigureAwait(false);
        SlowAppRanking.Frame third = Snapshot(session, self, watch, token);
        token.ThrowIfCancellationRequested();
        return SlowAppRanking.Compare(session, first, second, third);
      }, token); } } }
