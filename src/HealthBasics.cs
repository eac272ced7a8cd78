/*
 * The three current readings of the PC check: space on the Windows drive, memory in use and the
 * battery. Memory and battery come from kernel32 (GlobalMemoryStatusEx, GetSystemPowerStatus);
 * a failed call leaves as an exception, which HealthScan turns into a gap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenveZa
{
    /// <summary>
    /// Each reading has a method that calls Windows and a separate Result method that takes plain
    /// values. The thresholds and wording can therefore be exercised without the native calls.
    /// </summary>
    internal static class HealthBasics
    {
        /// <summary>
        /// Sequential layout keeps the fields in the order of the native MEMORYSTATUSEX structure
        /// that GlobalMemoryStatusEx fills in. Reordering or retyping a field would shift every
        /// value after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            internal uint Length, Load;
            internal ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Mirrors SYSTEM_POWER_STATUS field for field: four bytes, then the two lifetimes in
        /// seconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PowerStatus
        {
            internal byte LineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            internal uint BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemPowerStatus(out PowerStatus status);

        /// <summary>
        /// BatteryFlag values: 128 means no system battery and 255 an unknown status. Bit 8 is set
        /// while the battery charges and can appear together with other bits.
        /// </summary>
        private const byte NoBattery = 128, UnknownStatus = 255, Charging = 8;

        private static MemoryStatus ReadMemory()
        {
            // GlobalMemoryStatusEx requires Length to hold the structure size before the call.
            // Without it the call fails and a Win32Exception is thrown.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            // SetLastError on the import lets GetLastWin32Error return the reason, which travels
            // to the caller inside the exception.
            if (!GlobalMemoryStatusEx(ref status)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return status;
        }

        private static PowerStatus ReadPower()
        {
            PowerStatus status;
            if (!GetSystemPowerStatus(out status)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return status;
        }

        /// <summary>Total physical memory, or null when Windows does not give it.</summary>
        internal static ulong? UsableMemoryBytes()
        {
            // Only Win32Exception becomes null. Any other exception still reaches the caller.
            try { return ReadMemory().TotalPhysical; }
            catch (Win32Exception) { return null; }
        }

        /// <summary>
        /// Unlike UsableMemoryBytes, a failed power reading is not caught here; it leaves as a
        /// Win32Exception.
        /// </summary>
        internal static bool NoSystemBattery() { return ReadPower().BatteryFlag == NoBattery; }

        internal static HealthResult Storage(DateTimeOffset now)
        {
            // Takes the SystemDrive of the first instance, such as "C:". The result is null when
            // the query returns no rows or the value is not a string.
            string system = DrivesInventory.Query(@"root\cimv2", "Win32_OperatingSystem", "SystemDrive").Select(r => r[0] as string).FirstOrDefault();
            return StorageResult(system, DrivesInventory.ReadVolumes());
        }

        /// <summary>The Windows drive among the volumes: Review when it NeedsSpaceReview.</summary>
        internal static HealthResult StorageResult(string systemDrive, IEnumerable<DrivesInventory.Volume> volumes)
        {
            const string source = "Windows WMI / Win32_OperatingSystem, Win32_LogicalDisk";
            // A volume matches when the system drive begins with its letter and a colon: for "C:",
            // volume "C" matches. A null systemDrive matches no volume and leads to the Unknown
            // result.
            DrivesInventory.Volume drive = volumes.FirstOrDefault(v => systemDrive != null && systemDrive.StartsWith(v.Letter + ":", StringComparison.OrdinalIgnoreCase));
            // A missing Windows drive and a capacity that cannot be used give Unknown rather than
            // a guess at the space.
            if (drive == null || !drive.HasUsableCapacity)
                return new HealthResult("storage", HealthState.Unknown, "Windows drive space unavailable",
                    "Windows did not report usable free space for the drive it runs from.",
                    "Check Storage in Windows Settings to see the free space.", source, false);
            // For example, 40 GiB free out of 500 GiB: 40 × 10 = 400, which is less than 500, so
            // the result is Review. At 50 GiB free it is Clear.
            bool low = drive.NeedsSpaceReview;
            return new HealthResult("storage", low ? HealthState.Review : HealthState.Clear,
                DrivesInventory.Capacity(drive.Free) + " free on " + drive.Letter + ":",
                "The Windows drive has " + DrivesInventory.Capacity(drive.Free) + " free out of " + DrivesInventory.Capacity(drive.Total) + "."
                    + (low ? " This leaves little space for updates and temporary files." : " That leaves room for updates and temporary files."),
                low ? "Check Storage in Windows Settings to see what takes up space. Review files before deleting anything."
                    : "No action is needed for drive space now.", source, false);
        }

        internal static HealthResult Memory(DateTimeOffset now)
        {
            MemoryStatus status = ReadMemory();
            return MemoryResult(status.Load, status.AvailablePhysical, status.TotalPhysical);
        }

        /// <summary>Review at a memory load of 90% or more.</summary>
        internal static HealthResult MemoryResult(uint load, ulong available, ulong total)
        {
            // Load is the percentage of physical memory in use that Windows reports, so 90 or more
            // means at most a tenth is left.
            bool high = load >= 90;
            // Under 10 GiB one decimal place is kept, and whole numbers are shown from there up.
            // For example, 7.5 GiB prints "7.5", 8 GiB prints "8" and 15.6 GiB prints "16".
            Func<ulong, string> gib = bytes => (bytes / 1073741824.0).ToString(bytes < 10737418240UL ? "0.#" : "0", CultureInfo.CurrentCulture);
            return new HealthResult("memory", high ? HealthState.Review : HealthState.Clear,
                gib(available) + " of " + gib(total) + " GiB available",
                load.ToString(CultureInfo.CurrentCulture) + "% of the physical memory was in use at the time of the check. This is a single reading.",
                high ? "Save your work and close apps you are not using. If the PC stays slow, use the slowdown guide."
                    : "If your PC slows down, check again while it feels slow.",
                "Windows memory status", false);
        }

        internal static HealthResult Battery(DateTimeOffset now)
        {
            PowerStatus status = ReadPower();
            return BatteryResult(status.BatteryFlag, status.BatteryLifePercent, status.LineStatus);
        }

        /// <summary>No system battery is NotApplicable, an unknown status Unknown, and 20% or less while not charging Review.</summary>
        internal static HealthResult BatteryResult(byte flag, byte percent, byte line)
        {
            const string source = "Windows power status";
            if (flag == NoBattery)
                return new HealthResult("battery", HealthState.NotApplicable, "No battery reported",
                    "Windows reports no system battery, as on a desktop PC. No charge reading is expected.",
                    "No action is needed on a PC without a battery.", source, false);
            // Windows reports 255 for an unknown percentage. Any value above 100 is treated the
            // same way, so only 0 to 100 reaches the charge wording.
            if (flag == UnknownStatus || percent > 100)
                return new HealthResult("battery", HealthState.Unknown, "Battery status unknown",
                    "Windows could not tell the battery's charge level.",
                    "Check the battery icon in the taskbar. If it stays unknown, keep this summary for a technician.", source, false);
            // Only the charging bit is tested, so high or low battery bits set alongside it do not
            // change the outcome.
            bool charging = (flag & Charging) != 0;
            // For example, 20% while not charging gives Review, while 15% while charging gives
            // Clear.
            bool low = percent <= 20 && !charging;
            // Charging takes precedence in the brief. Otherwise a LineStatus of 1 (AC power) reads
            // "plugged in" and any other value reads "on battery".
            return new HealthResult("battery", low ? HealthState.Review : HealthState.Clear,
                percent + "% charged" + (charging ? ", charging" : line == 1 ? ", plugged in" : ", on battery"),
                "The battery was at " + percent + "%" + (charging ? " and charging." : " and not charging.") + " This is a single reading.",
                low ? "Plug in the charger soon and save your work." : "No action is needed for the battery now.", source, false);
        }
    }
}
