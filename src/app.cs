/*
 * Picks the log event nearest to a reported time from each source and nests crash companions under
 * their stop-error entry. When the original window had no crash evidence, it also checks
 * crash-file times from later on. Finished health reports are converted to a small printable-ASCII
 * file and read back. ClosestBySource keeps one event per check, sorts by distance, symptom fit
 * and source name, then GroupCrashes moves each BugCheck and its matching KernelPower or
 * DumpMetadata entries together. LocalCheckup checks every path before saving or loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RenveZa
{
    /// <summary>
    /// One candidate event, built per source by ClosestBySource and optionally linked to a BugCheck
    /// entry by GroupCrashes.
    /// </summary>
    internal sealed class IncidentTimeline
    {
        internal string Source;
        internal string Type;
        internal DateTimeOffset Time;
        internal long? RecordId;
        internal long? Code;
        /// <summary>
        /// Absolute gap between Time and the incident, in ticks, so events before and after compare
        /// equally.
        /// </summary>
        internal long Distance;
        /// <summary>
        /// Set only by GroupCrashes; a non-null value marks the entry as already claimed, so it
        /// cannot be attached to a second crash.
        /// </summary>
        internal IncidentTimeline CrashParent;
        internal string Reference
        {
            // Empty when there is no record id, otherwise for example ", record 42", formatted
            // without culture-specific digit grouping.
            get { return RecordId == null ? "" : ", record " + RecordId.Value.ToString(CultureInfo.InvariantCulture); }
        }
        internal static string StopCode(long code)
        {
            // The unchecked cast keeps only the low 32 bits, so -1 becomes "0xFFFFFFFF" and
            // 0x1000000D1 becomes "0x000000D1".
            return "0x" + unchecked((uint)code).ToString("X8", CultureInfo.InvariantCulture);
        }
        internal static bool SameCrash(IncidentTimeline crash, IncidentTimeline other)
        {
            // Only a BugCheck can be the parent, and only KernelPower or DumpMetadata entries can
            // be its companions.
            if (crash.Source != "BugCheck" ||
                (other.Source != "KernelPower" && other.Source != "DumpMetadata")) return false;
            // Companions may fall on either side of the crash, up to two minutes away.
            if ((other.Time - crash.Time).Duration() > CrashCompanionWindow) return false;
            // Differing codes reject the pair only when both codes are known; a missing code on
            // either side still matches.
            if (other.Source == "KernelPower" && other.Code.HasValue && crash.Code.HasValue &&
                other.Code.Value != crash.Code.Value) return false;
            // A KernelPower entry with code 0 is never grouped, even when the times are close.
            if (other.Source == "KernelPower" && other.Code.HasValue && other.Code.Value == 0) return false;
            return true;
        }
        internal static List<IncidentTimeline> GroupCrashes(List<IncidentTimeline> ordered)
        {
            // Works on a copy so that the positions in ordered stay fixed and can give companions
            // a stable order.
            var result = new List<IncidentTimeline>(ordered);
            foreach (IncidentTimeline crash in ordered.Where(delegate(IncidentTimeline e) { return e.Source == "BugCheck"; }))
            {
                var evidence = result.Where(delegate(IncidentTimeline e) { return e.CrashParent == null && SameCrash(crash, e); }).ToList();
                if (evidence.Count == 0) continue;
                foreach (IncidentTimeline item in evidence) item.CrashParent = crash;
                // The group starts at whichever comes first, the crash or its earliest companion.
                // With [A, KP, B, BugCheck], position is 1: the crash moves to give [A, BugCheck,
                // KP, B], KP is removed, then reinserted at 2. Only entries after position move,
                // so position stays valid.
                int position = Math.Min(result.IndexOf(crash), evidence.Min(delegate(IncidentTimeline c) { return result.IndexOf(c); }));
                result.Remove(crash);
                result.Insert(position, crash);
                foreach (IncidentTimeline item in evidence.OrderBy(delegate(IncidentTimeline c) { return ordered.IndexOf(c); })) result.Remove(item);
                result.InsertRange(position + 1, evidence.OrderBy(delegate(IncidentTimeline c) { return ordered.IndexOf(c); }));
            }
            return result;
        }
        internal static List<IncidentTimeline> ClosestBySource(Snapshot normalized, DateTimeOffset incident, string symptom)
        {
            var candidates = new List<IncidentTimeline>();
            foreach (Check check in normalized.checks)
            {
                // Each check contributes at most one entry. Ties on distance go to the earlier
                // time, then the lower record id, with a null id sorting first. An unparsable
                // timeUtc throws out of this method.
                IncidentTimeline closest = check.events.Select(delegate(Observation e)
                {
                    DateTimeOffset time = DateTimeOffset.Parse(e.timeUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    return new IncidentTimeline { Source = check.source, Type = e.type, Time = time,
                        RecordId = e.@ref, Code = e.code, Distance = (time - incident).Duration().Ticks };
                }).OrderBy(delegate(IncidentTimeline e) { return e.Distance; })
                  .ThenBy(delegate(IncidentTimeline e) { return e.Time; })
                  .ThenBy(delegate(IncidentTimeline e) { return e.RecordId; }).FirstOrDefault();
                // A check with no events adds nothing.
                if (closest != null) candidates.Add(closest);
            }
            // Equal distances put entries that fit the symptom first, because true sorts after
            // false. Ordinal source names then make the order fully repeatable.
            return GroupCrashes(candidates.OrderBy(delegate(IncidentTimeline e) { return e.Distance; })
                .ThenByDescending(delegate(IncidentTimeline e) { return FitsSymptom(e.Source, symptom); })
                .ThenBy(delegate(IncidentTimeline e) { return e.Source; }, StringComparer.Ordinal).ToList());
        }
        internal static bool FitsSymptom(string source, string symptom)
        {
            // Symptoms must match these exact strings; any other symptom fits no source.
            if (symptom == "An app froze or closed") return source == "AppCrash" || source == "AppHang";
            if (string.Equals(symptom, "My screen went black", StringComparison.Ordinal)) return source == "Display";
            return string.Equals(symptom, "My PC restarted unexpectedly", StringComparison.Ordinal) &&
                (source == "BugCheck" || source == "KernelPower" || source == "PlannedRestart");
        }
        internal static string Offset(DateTimeOffset stamp, DateTimeOffset incident)
        {
            TimeSpan difference = stamp - incident;
            // The reported minute counts only forward. At 30 seconds after, it returns this
            // phrase; at 30 seconds before, it returns "less than a minute before".
            if (difference >= TimeSpan.Zero && difference < TimeSpan.FromMinutes(1))
                return "in the reported minute";
            string direction = difference < TimeSpan.Zero ? " before" : " after";
            double minutes = difference.Duration().TotalMinutes;
            if (minutes < 1) return "less than a minute" + direction;
            // At 2.5 minutes after, the value rounds to 3 and is not exact, giving "about 3
            // minutes after"; exactly 60 seconds before gives "1 minute before".
            double rounded = Math.Round(minutes, MidpointRounding.AwayFromZero);
            return (Math.Abs(rounded - minutes) < 0.001 ? "" : "about ") +
                rounded.ToString("0", CultureInfo.CurrentCulture) + (rounded == 1 ? " minute" : " minutes") + direction;
        }
        /// <summary>
        /// Maximum gap, in either direction, for a KernelPower or DumpMetadata entry to join a
        /// BugCheck.
        /// </summary>
        internal static readonly TimeSpan CrashCompanionWindow = TimeSpan.FromMinutes(2);
    }

    // A second, read-only crash-file check after the original window.
    // It never claims a restart, a cause or an in-window dump count.
    internal sealed class LateDumpReview
    {
        internal readonly string Text;
        /// <summary>
        /// True only when the text lists at least one crash-file timestamp.
        /// </summary>
        internal readonly bool HasTimes;
        LateDumpReview(string text, bool hasTimes = false) { Text = text; HasTimes = hasTimes; }
        internal static LateDumpReview Find(Snapshot primary, string symptom, DateTimeOffset incident,
                                            RestartReview restart, Func<DateTimeOffset, DateTimeOffset, Check> read)
        {
            // Runs only for a live snapshot with one of three symptoms, when the restart review
            // has no match and reports no boot evidence.
            if (read == null || restart == null || restart.Match || !restart.NoBootEvidence ||
                primary.origin != "live" ||
                (symptom != "My PC froze" && symptom != "My PC restarted unexpectedly" && symptom != "I saw a blue screen"))
                return null;
            // Any crash-related event already found in the snapshot makes a later review
            // unnecessary.
            if (primary.checks.Any(delegate(Check c)
                { return (c.source == "BugCheck" || c.source == "KernelPower" || c.source == "DumpMetadata") && c.events.Count > 0; }))
                return null;
            // Starts one tick after incident plus ten minutes, so that exact instant is excluded.
            // The end is capped at restart.Through: with an incident at 12:00 and Through at
            // 12:05, last falls before first and nothing is returned.
            DateTimeOffset first = incident.AddMinutes(10).AddTicks(1);
            DateTimeOffset last = incident.AddHours(1);
            if (restart.Through < last) last = restart.Through;
            if (last < first) return null;
            string window = "Separate crash-file check after the original window through " +
                last.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.InvariantCulture) + ".";
            var fallback = new LateDumpReview(window +
                " Later timestamps could not be checked completely.");
            try
            {
                // The reader receives the window bounds. A null result or a result from another
                // source gives the fallback text.
                Check later = read(first, last);
                if (later == null || later.source != "DumpMetadata") return fallback;
                // Only an "empty" status with no events yields the definite no-timestamp message.
                if (later.status == "empty" && later.events.Count == 0)
                    return new LateDumpReview(window +
                        " No later timestamp was found in the locations checked. A freeze can leave no crash file.");
                if ((later.status != "ok" && later.status != "partial") || later.events.Count == 0) return fallback;
                var times = new SortedSet<DateTimeOffset>();
                // A single non-dump item, unparsable time or out-of-window stamp rejects the whole
                // batch instead of being skipped. The sorted set removes duplicates and keeps
                // ascending order, so Take(3) shows the earliest three.
                foreach (Observation item in later.events)
                {
                    DateTimeOffset stamp;
                    if (item.type != "dump" || !DateTimeOffset.TryParse(item.timeUtc, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out stamp) || stamp < first || stamp > last) return fallback;
                    times.Add(stamp);
                }
                var builder = new System.Text.StringBuilder(window).AppendLine();
                if (later.status == "partial") builder.AppendLine("Some crash-file timestamps could not be checked.");
                builder.AppendLine("Crash-file timestamps outside the original window");
                foreach (DateTimeOffset stamp in times.Take(3))
                    builder.AppendLine(stamp.ToLocalTime().ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", CultureInfo.InvariantCulture));
                if (times.Count > 3) builder.AppendLine("Only the first three available times are shown.");
                builder.Append("A file can be written later or belong to a different incident. These times do not confirm a restart, a cause or the number of crashes.");
                return new LateDumpReview(builder.ToString(), true);
            }
            catch (Exception ex)
            {
                // These three exception types are rethrown; every other failure becomes the
                // fallback text.
                if (ex is OutOfMemoryException || ex is AccessViolationException || ex is System.Threading.ThreadAbortException) throw;
                return fallback;
            }
        }
    }

    // Local file handling for a saved check result.
    internal static class LocalCheckup
    {
        /// <summary>
        /// Maps each result's state and Limited flag to a Mark, keeping item order. It throws
        /// ArgumentException for a null or example report, a null item, a NotApplicable item marked
        /// Limited, or an unknown state.
        /// </summary>
        internal static RenveZa.History.Checkup FromReport(HealthReport report)
        {
            if (report == null || report.Example) throw new ArgumentException("Choose a completed check of this PC.");
            var readings = new RenveZa.History.Reading[report.Items.Length];
            for (int i = 0; i < readings.Length; i++)
            {
                HealthResult item = report.Items[i];
                if (item == null) throw new ArgumentException("A result is missing.");
                RenveZa.History.Mark mark;
                switch (item.State)
                {
                    case HealthState.Review: mark = item.Limited ? RenveZa.History.Mark.LimitedReview : RenveZa.History.Mark.Review; break;
                    case HealthState.Clear: mark = item.Limited ? RenveZa.History.Mark.Incomplete : RenveZa.History.Mark.NoAlert; break;
                    case HealthState.Unknown: mark = RenveZa.History.Mark.Incomplete; break;
                    case HealthState.NotApplicable:
                        if (item.Limited) throw new ArgumentException("Conflicting battery coverage.");
                        mark = RenveZa.History.Mark.NotApplicable;
                        break;
                    default: throw new ArgumentException("Unsupported check result.");
                }
                readings[i] = new RenveZa.History.Reading(item.Key, mark);
            }
            return new RenveZa.History.Checkup(RenveZa.History.Origin.CompletedLocal, report.Started, readings);
        }
        internal static bool CanSave(HealthReport report)
        {
            // Uses the same validation as FromReport and catches only ArgumentException.
            try { FromReport(report); return true; }
            catch (ArgumentException) { return false; }
        }
        static string LocalPath(string path)
        {
            // Requires a drive-letter path such as "C:\x.tspcheck". Rejects any further colon,
            // such as "C:\a.tspcheck:s", and any other extension.
            if (string.IsNullOrWhiteSpace(path) || path.Length < 4 ||
                ((path[0] < 'A' || path[0] > 'Z') && (path[0] < 'a' || path[0] > 'z')) || path[1] != ':' || (path[2] != '\\' && path[2] != '/') ||
                path.IndexOf(':', 2) >= 0 ||
                !string.Equals(Path.GetExtension(path), ".tspcheck", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a local .tspcheck file in a private folder.");
            string full = Path.GetFullPath(path);
            // Checked again after normalization; for example "C:\a\.tspcheck" has an empty file
            // name and is rejected.
            if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(full)) ||
                !string.Equals(Path.GetExtension(full), ".tspcheck", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a local .tspcheck file in a private folder.");
            // Network, optical and unknown drives are refused.
            DriveType type = new DriveInfo(Path.GetPathRoot(full)).DriveType;
            if (type != DriveType.Fixed && type != DriveType.Removable && type != DriveType.Ram)
                throw new ArgumentException("Choose a local .tspcheck file in a private folder.");
            // An existing directory or reparse point is refused. A missing file is allowed so Save
            // can create it.
            try { if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new ArgumentException("Choose a local .tspcheck file in a private folder."); }
            catch (FileNotFoundException) { }
            return full;
        }
        internal static void Save(HealthReport report, string path)
        {
            // The report is validated and encoded before the path is checked, so a bad report
            // fails first.
            string data = FromReport(report).Encode();
            Core.WriteText(LocalPath(path), data);
        }
        internal static RenveZa.History.Checkup Load(string path)
        {
            using (var stream = new FileStream(LocalPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = stream.Length;
                // Files of 1 to 256 bytes are the only ones accepted.
                if (length <= 0 || length > 256)
                    throw new FormatException("Choose a compatible .tspcheck file saved by this app.");
                var bytes = new byte[(int)length]; int total = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full; an
                // early end of stream counts as a bad file.
                while (total < bytes.Length)
                {
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read == 0) throw new FormatException("Choose a compatible .tspcheck file saved by this app.");
                    total += read;
                }
                // An extra byte means the file grew after its length was read.
                if (stream.ReadByte() != -1) throw new FormatException("Choose a compatible .tspcheck file saved by this app.");
                // Only printable ASCII from 0x20 to 0x7E is allowed, which excludes line breaks
                // and makes the ASCII decoding lossless.
                foreach (byte item in bytes)
                    if (item < 0x20 || item > 0x7E) throw new FormatException("Choose a compatible .tspcheck file saved by this app.");
                return RenveZa.History.Checkup.Decode(System.Text.Encoding.ASCII.GetString(bytes));
            }
        }
    }
}
