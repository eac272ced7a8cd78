/*
 * Reads the fixed drives for the drive guide and the PC check: each drive letter's free space and
 * capacity (WMI Win32_LogicalDisk), its media type (the Storage namespace's partitions and physical
 * disks), and the state of Windows's drive optimization task with the date it last ran. It also
 * holds the wording shared by the pages that show drives: sizes, advice per media type and the
 * reason a reading could not be made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;

namespace RenveZa
{
    internal static class DrivesInventory
    {
        internal const string HardDisk = "Hard disk drive (HDD)", SolidState = "Solid-state drive (SSD)", StorageClass = "Storage-class memory (SCM)";
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

        internal sealed class Volume
        {
            /// <summary>The drive letter alone, such as "C".</summary>
            internal string Letter;
            internal long? Free, Total;
            /// <summary>Capacity known and positive, free space known and within it.</summary>
            internal bool HasUsableCapacity { get { return Total > 0 && Free >= 0 && Free <= Total; } }
            /// <summary>Under 10% of a known capacity is free.</summary>
            internal bool NeedsSpaceReview { get { return HasUsableCapacity && Free.Value * 10 < Total.Value; } }
        }

        /// <summary>One array of values per instance, in the order of props.</summary>
        internal static List<object[]> Query(string scope, string type, params string[] props)
        {
            var rows = new List<object[]>();
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope, new ConnectionOptions { Timeout = Limit }),
                new ObjectQuery("SELECT " + string.Join(",", props) + " FROM " + type),
                new EnumerationOptions { ReturnImmediately = true, Rewindable = false, Timeout = Limit }))
            using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject row in results)
                    using (row) rows.Add(props.Select(p => row[p]).ToArray());
            return rows;
        }

        private static long? Bytes(object value) { return value is ulong ? (long?)(long)(ulong)value : null; }

        /// <summary>Fixed disks (DriveType 3) with a drive letter, in letter order.</summary>
        internal static List<Volume> ReadVolumes()
        {
            return Query(@"root\cimv2", "Win32_LogicalDisk", "DeviceID", "DriveType", "FreeSpace", "Size")
                .Where(r => r[1] is uint && (uint)r[1] == 3 && r[0] is string && ((string)r[0]).Length == 2 && ((string)r[0])[1] == ':' && char.IsLetter(((string)r[0])[0]))
                .Select(r => new Volume { Letter = ((string)r[0]).Substring(0, 1).ToUpperInvariant(), Free = Bytes(r[2]), Total = Bytes(r[3]) })
                .OrderBy(v => v.Letter, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Drive letter to media type text. When no drive could be matched to a type, the "*" entry
        /// holds a note that covers every drive.
        /// </summary>
        internal static Dictionary<string, string> ReadMedia()
        {
            const string storage = @"root\Microsoft\Windows\Storage";
            var types = new Dictionary<string, string>();
            foreach (object[] disk in Query(storage, "MSFT_PhysicalDisk", "DeviceId", "MediaType"))
            {
                ushort media = disk[1] is ushort ? (ushort)disk[1] : (ushort)0;
                string text = media == 3 ? HardDisk : media == 4 ? SolidState : media == 5 ? StorageClass : null;
                if (disk[0] is string && text != null) types[(string)disk[0]] = text;
            }
            var letters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (object[] partition in Query(storage, "MSFT_Partition", "DriveLetter", "DiskNumber"))
            {
                string type;
                if (partition[0] is char && char.IsLetter((char)partition[0]) && partition[1] is uint
                    && types.TryGetValue(((uint)partition[1]).ToString(CultureInfo.InvariantCulture), out type))
                    letters[char.ToUpperInvariant((char)partition[0]).ToString()] = type;
            }
            if (letters.Count == 0) letters["*"] = "Not identified by Windows";
            return letters;
        }

        /// <summary>The drive optimization task's state and the last maintenance date that the Application log holds.</summary>
        internal static string ReadTask()
        {
            object[] task = Query(@"root\Microsoft\Windows\TaskScheduler", "MSFT_ScheduledTask", "TaskPath", "TaskName", "State")
                .FirstOrDefault(r => string.Equals(r[0] as string, @"\Microsoft\Windows\Defrag\", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r[1] as string, "ScheduledDefrag", StringComparison.OrdinalIgnoreCase));
            uint state = task != null && task[2] is uint ? (uint)task[2] : 0;
            string text = task == null ? "The Windows drive optimization task was not found."
                : state == 1 ? "Windows drive optimization is turned off."
                : state == 4 ? "Windows is optimizing drives now."
                : state == 2 || state == 3 ? "Windows optimizes drives on a schedule."
                : "The state of the Windows drive optimization task is unknown.";
            DateTime? last = null;
            var query = new EventLogQuery("Application", PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-Defrag'] and EventID=258]]") { ReverseDirection = true };
            try
            {
                using (var reader = new EventLogReader(query))
                using (EventRecord record = reader.ReadEvent(Limit))
                    if (record != null) last = record.TimeCreated;
            }
            catch (EventLogException) { return text + " The last maintenance date could not be read."; }
            return text + (last == null ? " No completed maintenance was recorded in the Application log."
                : " Last recorded maintenance: " + last.Value.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) + ".");
        }

        /// <summary>A size in binary units, such as "6 GiB" or "1.8 TiB"; "Unknown" without a value.</summary>
        internal static string Capacity(long? bytes)
        {
            if (bytes == null || bytes < 0) return "Unknown";
            double gib = bytes.Value / 1073741824.0;
            if (gib >= 1024) return (gib / 1024).ToString("0.#", CultureInfo.CurrentCulture) + " TiB";
            if (gib >= 10) return Math.Round(gib).ToString("0", CultureInfo.CurrentCulture) + " GiB";
            if (gib >= 1) return gib.ToString("0.#", CultureInfo.CurrentCulture) + " GiB";
            return Math.Round(bytes.Value / 1048576.0).ToString("0", CultureInfo.CurrentCulture) + " MiB";
        }

        internal static string Advice(string mediaText)
        {
            if (mediaText == SolidState || mediaText == StorageClass)
                return "Windows keeps this drive in shape with its own maintenance. Defragmenting it yourself is not needed.";
            if (mediaText == HardDisk)
                return "Windows defragments hard disk drives on its maintenance schedule. A hard disk drive slows down when it is nearly full.";
            return "Windows chooses the right maintenance for each drive type. Check the drive type in Optimize Drives if you need it.";
        }

        internal static string MediaFor(string letter, Dictionary<string, string> media, string fallback)
        {
            string type;
            return media != null && letter != null && media.TryGetValue(letter, out type) ? type : fallback;
        }

        /// <summary>Why a reading failed, after "Not checked: ".</summary>
        internal static string NotChecked(Exception error)
        {
            AggregateException many = error as AggregateException;
            if (many != null && many.InnerExceptions.Count > 0) error = many.Flatten().InnerExceptions[0];
            ManagementException wmi = error as ManagementException;
            string reason = error is UnauthorizedAccessException || error is System.Security.SecurityException
                || wmi != null && wmi.ErrorCode == ManagementStatus.AccessDenied ? "access denied"
                : error is TimeoutException || wmi != null && wmi.ErrorCode == ManagementStatus.Timedout ? "Windows did not respond"
                : wmi != null && (wmi.ErrorCode == ManagementStatus.InvalidNamespace || wmi.ErrorCode == ManagementStatus.InvalidClass) ? "not supported by this Windows version"
                : "Windows data unavailable";
            return "Not checked: " + reason;
        }
    }
}
