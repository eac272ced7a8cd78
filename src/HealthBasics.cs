/*
 * The three current readings of the PC check: space on the Windows drive, memory in use and the
 * battery. Memory and battery come from kernel32 (GlobalMemoryStatusEx, GetSystemPowerStatus);
 * a failed call leaves as an exception, which HealthScan turns into a gap.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenveZa
{
    internal static class HealthBasics
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            internal uint Length, Load;
            internal ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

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

        private const byte NoBattery = 128, UnknownStatus = 255, Charging = 8;

        private static MemoryStatus ReadMemory()
        {
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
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
            try { return ReadMemory().TotalPhysical; }
            catch (Win32Exception) { return null; }
        }

        internal static bool NoSystemBattery() { return ReadPower().BatteryFlag == NoBattery; }

        internal static HealthResult Storage(DateTimeOffset now)
        {
            const string source = "Windows WMI / Win32_OperatingSystem, Win32_LogicalDisk";
            string system = DrivesInventory.Query(@"root\cimv2", "Win32_OperatingSystem", "SystemDrive").Select(r => r[0] as string).FirstOrDefault();
            DrivesInventory.Volume drive = DrivesInventory.ReadVolumes().FirstOrDefault(v => system != null && system.StartsWith(v.Letter + ":", StringComparison.OrdinalIgnoreCase));
            if (drive == null || !drive.HasUsableCapacity)
                return new HealthResult("storage", HealthState.Unknown, "Windows drive space unavailable",
                    "Windows did not report usable free space for the drive it runs from.",
                    "Check Storage in Windows Settings to see the free space.", source, false);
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
            bool high = status.Load >= 90;
            Func<ulong, string> gib = bytes => (bytes / 1073741824.0).ToString(bytes < 10737418240UL ? "0.#" : "0", CultureInfo.CurrentCulture);
            return new HealthResult("memory", high ? HealthState.Review : HealthState.Clear,
                gib(status.AvailablePhysical) + " of " + gib(status.TotalPhysical) + " GiB available",
                status.Load.ToString(CultureInfo.CurrentCulture) + "% of the physical memory was in use at the time of the check. This is a single reading.",
                high ? "Save your work and close apps you are not using. If the PC stays slow, use the slowdown guide."
                    : "If your PC slows down, check again while it feels slow.",
                "Windows memory status", false);
        }

        internal static HealthResult Battery(DateTimeOffset now)
        {
            const string source = "Windows power status";
            PowerStatus status = ReadPower();
            if (status.BatteryFlag == NoBattery)
                return new HealthResult("battery", HealthState.NotApplicable, "No battery reported",
                    "Windows reports no system battery, as on a desktop PC. No charge reading is expected.",
                    "No action is needed on a PC without a battery.", source, false);
            if (status.BatteryFlag == UnknownStatus || status.BatteryLifePercent > 100)
                return new HealthResult("battery", HealthState.Unknown, "Battery status unknown",
                    "Windows could not tell the battery's charge level.",
                    "Check the battery icon in the taskbar. If it stays unknown, keep this summary for a technician.", source, false);
            bool charging = (status.BatteryFlag & Charging) != 0;
            bool low = status.BatteryLifePercent <= 20 && !charging;
            return new HealthResult("battery", low ? HealthState.Review : HealthState.Clear,
                status.BatteryLifePercent + "% charged" + (charging ? ", charging" : status.LineStatus == 1 ? ", plugged in" : ", on battery"),
                "The battery was at " + status.BatteryLifePercent + "%" + (charging ? " and charging." : " and not charging.") + " This is a single reading.",
                low ? "Plug in the charger soon and save your work." : "No action is needed for the battery now.", source, false);
        }
    }
}
