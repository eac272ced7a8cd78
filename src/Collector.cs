/*
 * Gathers crash, unexpected power loss, display, hardware error, update and restart evidence into
 * Snapshot objects, with one Check per Source holding a status word, a capped list of observations
 * and joined notes. Live capture runs one XPath query per Source through EventLogReader under a
 * five-second budget and adds dump file metadata from the Windows directory. An .evtx import uses
 * the same query path against the file, while an .xml import is streamed with XmlReader and
 * matched to Sources by channel, provider and event ID. Reason turns known exceptions into status
 * words, and any exception it doesn't recognize is rethrown rather than recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace RenveZa
{
    internal static class Collector
    {
        /// <summary>
        /// Wall-clock limit for each query loop, the retention probe and the dump scan. ReadEvent
        /// waits at most what is left of it, and running past it raises TimeoutException, which
        /// Reason reports as "timeout".
        /// </summary>
        private static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The XML import has its own longer limit, checked at every visited node and once more
        /// after the document ends.
        /// </summary>
        private static readonly TimeSpan XmlBudget = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Cap on observations per check. ReadGroup stops reading at it, KeepNewest keeps it by
        /// dropping the oldest row, and the note text in ReadGroup repeats the number 50.
        /// </summary>
        private const int MaxEvents = 50;
        /// <summary>
        /// Counts every file entry visited across both dump roots, including entries later skipped
        /// for their extension.
        /// </summary>
        private const int MaxDumpEntries = 500;
        private const string FileScope = "Exported event records only. The export may have been filtered.";
        private const string FileDumpLimit = "Exported event logs do not include dump file metadata.";
        private const string FutureLimit = "Part of the requested interval is in the future.";
        /// <summary>
        /// Event Viewer XML exports put their elements in this namespace, and only elements in it
        /// are read.
        /// </summary>
        private const string EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
        /// <summary>
        /// Used twice: against the stream length in bytes and as MaxCharactersInDocument in
        /// characters.
        /// </summary>
        private const long XmlSizeLimit = 32L * 1024 * 1024;
        private const int XmlRecordLimit = 20000;
        /// <summary>
        /// Order matters: Capture and CaptureXml add one Check per Source in this order, and
        /// AddExportEvent writes to snapshot.checks at the index FindExportSource returns. That
        /// index lines up only because CaptureXml adds these checks before any other. Where two
        /// entries overlap, FindExportSource takes the earlier one.
        /// </summary>
        private static readonly Source[] Sources = new[] {
            new Source("BugCheck", "bugcheck", "Microsoft-Windows-WER-SystemErrorReporting", 1001),
            new Source("KernelPower", "unclean", "Microsoft-Windows-Kernel-Power", 41),
            new Source("Display", "display", "Display", 4101),
            new Source("WHEA", "hardware", "Microsoft-Windows-WHEA-Logger", 1, 17, 18, 19, 20, 46, 47),
            new Source("PlannedRestart", "planned", "User32", 1074),
            new Source("Update", "update", "Microsoft-Windows-WindowsUpdateClient", 19)
        }.Concat(IncidentGuide.All.Select(g => new Source(g))).ToArray();

        /// <summary>
        /// Gives each distinct update title a small number, so rows can be compared by key without
        /// carrying the title. ReadHealthPair shares one instance across its Update and
        /// UpdateFailure reads, so one title gets the same number in both checks.
        /// </summary>
        internal sealed class UpdateNames
        {
            /// <summary>
            /// Case-insensitive, so titles that differ only in letter case share one number.
            /// </summary>
            private readonly Dictionary<string, int> names = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Used as the classify callback of ReadGroup. The fields arrive in selector order:
            /// updateTitle first, errorCode second.
            /// </summary>
            internal void Tag(Observation row, IList<object> fields)
            {
                // A missing or non-string title is treated as empty.
                string title = fields.Count > 0 ? (fields[0] as string ?? "").Trim() : "";

                // An empty title, or one over 2048 characters, gets no number. The method returns
                // before PackageBusy is set, so that flag keeps its default.
                if (title.Length == 0 || title.Length > 2048)
                {
                    row.UpdateKey = "unknown:";
                    return;
                }

                int id;

                // Numbers start at 1 in first-seen order. The third distinct title gets 3, and a
                // repeated title keeps the number it was first given.
                if (!names.TryGetValue(title, out id))
                {
                    names[title] = id = names.Count + 1;
                }

                const RegexOptions where = RegexOptions.CultureInvariant
                    | RegexOptions.IgnoreCase;
                // The first matching pattern wins. Twelve letters or digits followed by a hyphen
                // at the start gives "app:". Otherwise a KB number with four or more digits, or
                // one of the listed phrases as a whole word, gives "os:", and anything else gives
                // "unknown:". For example, "Security Update KB5000001" seen as the third distinct
                // title becomes "os:3".
                string area = Regex.IsMatch(title, @"^[0-9A-Z]{12}-.+", where)
                    ? "app:"
                    : Regex.IsMatch(title, @"\b(KB[0-9]{4,}|"
                        + @"cumulative update|security intelligence|"
                        + @"Microsoft Defender|Windows (10|11))\b", where)
                    ? "os:"
                    : "unknown:";
                row.UpdateKey = area + id;

                // Null when the record supplied fewer than two fields.
                string code = fields.Count > 1
                    ? Convert.ToString(fields[1], CultureInfo.InvariantCulture)
                    : null;
                // True only for one of three fixed strings. The two decimal spellings must match
                // exactly, and the hex spelling is compared without regard to letter case.
                row.PackageBusy = code == "-2147009278" || code == "2147958018"
                    || string.Equals(code, "0x80073D02", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads two named sources from the live System log over the seven days ending at now, and
        /// returns the checks in argument order. A name that is neither "UpdateFailure" nor a
        /// Source name makes Single throw.
        /// </summary>
        internal static Check[] ReadHealthPair(DateTimeOffset now, string first,
            string second)
        {
            DateTime end = now.UtcDateTime;
            // The retention probe runs once here and its note is shared by both reads.
            DateTime start = end.AddDays(-7);
            string retention = RetentionLimit(start);
            // Compared with the real clock, so passing a now that is ahead of it adds FutureLimit
            // to both checks and makes them partial.
            bool future = end > DateTime.UtcNow;
            UpdateNames names = new UpdateNames();

            return new[] { first, second }.Select(name => {
                // UpdateFailure is not in Sources. It is built here for event 20, so Capture and
                // the XML matcher never produce it.
                Source spec = name == "UpdateFailure"
                    ? new Source("UpdateFailure", "updateFailure",
                        "Microsoft-Windows-WindowsUpdateClient", 20)
                    : Sources.Single(s => s.Name == name);

                // Only the update sources go through the shared names.Tag. Other names go through
                // ReadSource, which also splits WHEA into groups.
                if (name == "UpdateFailure" || name == "Update") {
                    return ReadGroup("System", PathType.LogName, spec,
                        Stamp(start), Stamp(end), retention, future, names.Tag);
                }

                return ReadSource("System", PathType.LogName, spec,
                    Stamp(start), Stamp(end), retention, future);
            }).ToArray();
        }

        /// <summary>
        /// Passes future as false, so no FutureLimit note is added even when end lies ahead of the
        /// clock.
        /// </summary>
        internal static Check ReadLaterDumps(DateTimeOffset start, DateTimeOffset end)
        {
            return ReadDumps(start.UtcDateTime, end.UtcDateTime, false);
        }

        /// <summary>
        /// Builds a snapshot with a single KernelPower check. The read parameter lets a caller
        /// replace the default ReadStartupRecords.
        /// </summary>
        internal static Snapshot CaptureStartup(DateTimeOffset start, DateTimeOffset end,
            Func<DateTimeOffset, DateTimeOffset, Check> read = null)
        {
            Snapshot snapshot = new Snapshot {
                origin = "live",
                startUtc = Stamp(start.UtcDateTime),
                endUtc = Stamp(end.UtcDateTime),
                collectedUtc = Stamp(DateTime.UtcNow)
            };

            try {
                snapshot.checks.Add((read ?? ReadStartupRecords)(start, end));
            } catch (Exception ex) {
                // These three are rethrown untouched. Every other exception becomes a recorded
                // check.
                if (ex is OutOfMemoryException || ex is ThreadAbortException
                    || ex is AccessViolationException)
                {
                    throw;
                }

                // Unlike ReadGroup, an exception that Reason doesn't recognize (null) is recorded
                // as "failed" here instead of being rethrown.
                snapshot.checks.Add(new Check {
                    source = "KernelPower",
                    status = Reason(ex) ?? "failed"
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Unlike Capture, this probes retention and tests for a future end on every call.
        /// </summary>
        private static Check ReadStartupRecords(DateTimeOffset start, DateTimeOffset end)
        {
            Source spec = Sources.Single(s => s.Name == "KernelPower");
            return ReadSource("System", PathType.LogName, spec,
                Stamp(start.UtcDateTime), Stamp(end.UtcDateTime),
                RetentionLimit(start.UtcDateTime), end.UtcDateTime > DateTime.UtcNow);
        }

        /// <summary>
        /// Exposes Reason's mapping to restart callers: "denied", "timeout", "unavailable",
        /// "failed", or null for an unrecognized exception.
        /// </summary>
        internal static string RestartFailure(Exception error)
        {
            return Reason(error);
        }

        /// <summary>
        /// Returns a lazy iterator. Nothing is queried until enumeration starts, and timeouts or
        /// reader errors surface from MoveNext.
        /// </summary>
        internal static IEnumerable<RestartReview.Row> ReadRestarts(DateTimeOffset start,
            DateTimeOffset end)
        {
            return ReadRestartRows(start, end, false);
        }

        /// <summary>
        /// Runs a full Capture first, then lets RestartReview.Range call back for each sub-window,
        /// asking for the wider set of boundary events.
        /// </summary>
        internal static Snapshot CaptureRange(DateTimeOffset start, DateTimeOffset end)
        {
            Snapshot snapshot = Capture(start, end);
            snapshot.Restarts = RestartReview.Range(start, end,
                (from, to) => ReadRestartRows(from, to, true));
            return snapshot;
        }

        /// <summary>
        /// Yields oldest first. Kernel-General 12 and EventLog 6008 are always included. Range mode
        /// adds 13, 6005 and 6006; otherwise Kernel-Power 41 and WER 1001 are added so their stop
        /// codes can be read.
        /// </summary>
        private static IEnumerable<RestartReview.Row> ReadRestartRows(
            DateTimeOffset start, DateTimeOffset end, bool range)
        {
            // All provider and ID pairs are joined with "or" inside one System filter, with the
            // time bounds inclusive at both ends.
            string query = "*[System[Channel='System' and TimeCreated[@SystemTime >= '"
                + Stamp(start.UtcDateTime) + "' and @SystemTime <= '"
                + Stamp(end.UtcDateTime) + "'] and ((Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12) or (Provider[@Name='EventLog'] and EventID=6008) or "
                + (range ? "(Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=13) or (Provider[@Name='EventLog'] and (EventID=6005 or EventID=6006))"
                : "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001)") + ")]]";
            // The iterator body starts only on the first MoveNext, and the stopwatch keeps running
            // while the consumer holds a yielded row. The budget therefore covers the consumer's
            // time between rows as well.
            Stopwatch clock = Stopwatch.StartNew();

            using (EventLogReader reader = Open("System", PathType.LogName, query, false))
            using (EventLogPropertySelector binary = new EventLogPropertySelector(
                new[] { "Event/EventData/Binary" }))
            using (EventLogPropertySelector power = StopCodeField("unclean"))
            using (EventLogPropertySelector stop = StopCodeField("bugcheck")) {
                while (true) {
                    // ReadEvent is given only the time left in the budget.
                    TimeSpan remaining = Budget - clock.Elapsed;
                    if (remaining <= TimeSpan.Zero) {
                        throw new TimeoutException();
                    }

                    using (EventRecord raw = reader.ReadEvent(remaining)) {
                        // Checked after every read, including the one that returns null. An end of
                        // log reached past the budget therefore throws instead of ending normally.
                        if (clock.Elapsed >= Budget) {
                            throw new TimeoutException();
                        }

                        if (raw == null) {
                            break;
                        }

                        EventLogRecord record = (EventLogRecord)raw;

                        // One undated record ends the whole sequence with
                        // InvalidOperationException, which Reason maps to "failed". ReadGroup
                        // skips such records instead.
                        if (!record.TimeCreated.HasValue) {
                            throw new InvalidOperationException();
                        }

                        var when = new DateTimeOffset(record.TimeCreated.Value.ToUniversalTime());

                        // Boundary events carry no extra payload.
                        if (record.Id == 12 || record.Id == 13 || record.Id == 6005 || record.Id == 6006) {
                            yield return new RestartReview.Row(
                                record.Id, when, null, null);
                        } else {
                            // The selector depends on the ID: the Binary element for 6008,
                            // BugcheckCode for 41, and param1 for 1001.
                            IList<object> values = record.GetPropertyValues(
                                    record.Id == 6008 ? binary
                                    : record.Id == 41 ? power : stop);
                            // Anything other than exactly one value is passed on as null, meaning
                            // missing.
                            object value = values.Count == 1 ? values[0] : null;
                            if (record.Id == 6008) {
                                // The raw value is passed with the machine's local time zone.
                                yield return new RestartReview.Row(6008, when,
                                    RestartReview.PreviousShutdown(value,
                                        TimeZoneInfo.Local),
                                    null);
                            } else {
                                yield return new RestartReview.Row(record.Id, when,
                                    null, ReadStopCode(value));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Live capture from the System log and each Source's own channel.
        /// </summary>
        public static Snapshot Capture(DateTimeOffset start, DateTimeOffset end)
        {
            return Capture("System", PathType.LogName, start, end);
        }

        /// <summary>
        /// The extension picks the reader: .xml goes to the streamed parser, and .evtx goes to the
        /// query path with a file PathType. Both receive the full path.
        /// </summary>
        public static Snapshot CaptureFile(string path, DateTimeOffset start, DateTimeOffset end)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose an exported event log.", "path");

            if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase)) {
                return CaptureXml(Path.GetFullPath(path), start, end);
            }

            if (!string.Equals(Path.GetExtension(path), ".evtx", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Choose an exported Windows event log (.evtx or .xml).", "path");
            }

            return Capture(Path.GetFullPath(path), PathType.FilePath, start, end);
        }

        /// <summary>
        /// Shared by live and .evtx capture: one Check per Source, then DumpMetadata last. A start
        /// equal to end is rejected along with a reversed window.
        /// </summary>
        private static Snapshot Capture(string path, PathType kind, DateTimeOffset start, DateTimeOffset end)
        {
            if (start >= end) throw new ArgumentException("The review window must have an increasing start and end.");
            DateTime now = DateTime.UtcNow;
            // Uses the same now as collectedUtc, so the future test and the stamp agree.
            bool future = end.UtcDateTime > now;
            Snapshot snapshot = new Snapshot {
                schemaVersion = 2,
                origin = kind == PathType.FilePath ? "imported" : "live",
                startUtc = Stamp(start.UtcDateTime), endUtc = Stamp(end.UtcDateTime), collectedUtc = Stamp(now)
            };

            bool file = kind == PathType.FilePath;
            // For a file, the scope note replaces the retention probe. Because any note makes
            // ReadGroup report "partial", every file check is partial, even when it finds no
            // events.
            string retention = file ? FileScope : RetentionLimit(start.UtcDateTime);
            // Application-channel sources get their own retention probe.
            string applicationRetention = file ? FileScope : RetentionLimit(start.UtcDateTime, "Application");

            foreach (Source spec in Sources) {
                // In file mode every source queries the same file, and the Channel test inside the
                // query still separates System from Application records.
                snapshot.checks.Add(ReadSource(file ? path : spec.Channel, kind, spec, snapshot.startUtc, snapshot.endUtc,
                    spec.Channel == "Application" ? applicationRetention : retention, future));
            }

            // Exported logs carry no dump files, so that check is marked unavailable.
            snapshot.checks.Add(file
                ? new Check { source = "DumpMetadata", status = "unavailable", detail = FileDumpLimit }
                : ReadDumps(start.UtcDateTime, end.UtcDateTime, future));

            return snapshot;
        }

        /// <summary>
        /// Round-trip "o" format in UTC, always with seven fraction digits and a trailing Z. The
        /// fixed width lets ReadGroup and KeepNewest order these strings by time with an ordinal
        /// comparison. ToUniversalTime treats an Unspecified kind as local time.
        /// </summary>
        private static string Stamp(DateTime utc)
        {
            return utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        private static EventLogReader Open(string path, PathType kind, string filter, bool reverse)
        {
            EventLogQuery query = new EventLogQuery(path, kind, filter) { ReverseDirection = reverse };
            EventLogReader reader = new EventLogReader(query);
            // A small batch size keeps each ReadEvent call short within the budget.
            reader.BatchSize = 16;
            return reader;
        }

        /// <summary>
        /// Reads the oldest record of the channel in forward order. Returns null when that record
        /// is at or before start, and a note otherwise. Any note it returns later makes the checks
        /// partial.
        /// </summary>
        private static string RetentionLimit(DateTime start, string channel = "System")
        {
            try {
                using (EventLogReader reader = Open(channel, PathType.LogName, "*", false))
                using (EventRecord record = reader.ReadEvent(Budget)) {
                    return record == null || !record.TimeCreated.HasValue
                        ? "No dated oldest " + channel + " record was available to verify retention."
                        : record.TimeCreated.Value.ToUniversalTime() > start
                        ? "The requested start precedes the oldest retained " + channel + " record."
                        : null;
                }
            } catch (Exception ex) {
                // Exceptions that Reason doesn't recognize propagate to the capture caller.
                if (Reason(ex) == null) {
                    throw;
                }

                return channel + " log retention could not be verified.";
            }
        }

        /// <summary>
        /// WHEA is split by ReadHardware into priority groups, and every other source is read in
        /// one query.
        /// </summary>
        private static Check ReadSource(string path, PathType kind, Source spec, string start, string end,
            string retention, bool future)
        {
            if (spec.Name != "WHEA") {
                return ReadGroup(path, kind, spec, start, end, retention, future, null);
            }

            return ReadHardware(ids => ReadGroup(path, kind,
                new Source(spec.Name, spec.Type, spec.Provider, ids), start, end, retention, future, null));
        }

        /// <summary>
        /// Groups the WHEA IDs by HardwareGuide.Priority of their event type and runs one read per
        /// group, highest key first. Each group gets its own 50-row cap and its own budget. Notes
        /// are merged without repeats, and HardwareGuide.SelectEvidence picks the combined events,
        /// adding any notes it raises through AddOnce.
        /// </summary>
        internal static Check ReadHardware(Func<int[], Check> read)
        {
            Source spec = Sources.Single(s => s.Name == "WHEA");
            List<Check> groups = spec.Ids
                .GroupBy(id => HardwareGuide.Priority(spec.EventType(id)))
                .OrderByDescending(group => group.Key)
                .Select(group => read(group.ToArray())).ToList();
            List<string> notes = groups.Select(g => g.detail)
                .Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
            List<Observation> events = HardwareGuide.SelectEvidence(
                groups.SelectMany(g => g.events),
                note => AddOnce(notes, note));
            // "partial" if there is any note or any group ended other than ok or empty. Otherwise
            // "empty" or "ok", depending on whether events survived.
            string status = notes.Count > 0 || groups.Any(g => g.status != "ok" && g.status != "empty")
                ? "partial" : events.Count == 0 ? "empty" : "ok";

            // When nothing was found and every group ended with the same failure word, that word
            // replaces "partial". For example, two groups both "denied" give "denied", even though
            // their failure notes first made the status partial.
            if (events.Count == 0 && groups.All(g => g.status == groups[0].status)
                && groups[0].status != "empty" && groups[0].status != "ok")
            {
                status = groups[0].status;
            }

            return new Check { source = spec.Name, status = status, events = events, detail = string.Join(" ", notes) };
        }

        /// <summary>
        /// Runs one newest-first query for a source and stops after MaxEvents. Notes begin with the
        /// retention and future limits. A recognized failure is recorded in the check, and an
        /// unrecognized one is rethrown.
        /// </summary>
        private static Check ReadGroup(string path, PathType kind, Source spec, string start, string end,
            string retention, bool future, Action<Observation, IList<object>> classify = null)
        {
            Check check = new Check { source = spec.Name };
            List<string> notes = new List<string>();

            if (retention != null) {
                notes.Add(retention);
            }

            if (future) {
                notes.Add(FutureLimit);
            }

            string temporal = "TimeCreated[@SystemTime >= '" + start + "' and @SystemTime <= '" + end + "']";
            // For Display this gives "*[System[Channel='System' and (Provider[@Name='Display'])
            // and (EventID=4101) and TimeCreated[...]]]".
            string query = "*[System[Channel='" + spec.Channel + "' and " + spec.ProviderFilter
                + " and (" + spec.IdFilter + ") and " + temporal + "]]";
            Stopwatch clock = Stopwatch.StartNew();

            try {
                // Reverse order returns the newest records first, so the cap keeps the newest
                // ones.
                using (EventLogReader reader = Open(path, kind, query, true))
                using (EventLogPropertySelector message = classify == null
                    ? null : new EventLogPropertySelector(new[] {
                        "Event/EventData/Data[@Name='updateTitle']",
                        "Event/EventData/Data[@Name='errorCode']" }))
                using (EventLogPropertySelector code = StopCodeField(spec.Type)) {
                    while (true) {
                        TimeSpan remaining = Budget - clock.Elapsed;
                        if (remaining <= TimeSpan.Zero) {
                            throw new TimeoutException();
                        }

                        using (EventRecord raw = reader.ReadEvent(remaining)) {
                            if (raw == null) {
                                // Here the budget is rechecked only when the read returns null. A
                                // late end of log counts as a timeout rather than a normal end.
                                if (clock.Elapsed >= Budget) {
                                    throw new TimeoutException();
                                }

                                break;
                            }

                            // Records without a time or a usable record ID are skipped, with one
                            // note no matter how many are skipped.
                            if (!raw.TimeCreated.HasValue || !raw.RecordId.HasValue || raw.RecordId.Value < 0) {
                                AddOnce(notes, "Undated or unidentified records were omitted.");
                                continue;
                            }

                            string when = Stamp(raw.TimeCreated.Value);

                            // Records are checked again against the window. Both sides use the
                            // fixed-width Stamp format, so an ordinal comparison orders them by
                            // time. Records outside the window are skipped without a note.
                            if (string.CompareOrdinal(when, start) < 0 || string.CompareOrdinal(when, end) > 0) {
                                continue;
                            }

                            // The cap note is added only when a 51st in-window record actually
                            // appears, so exactly 50 matches produce no note. For WHEA, the note
                            // depends on the priority of the record that hit the cap.
                            if (check.events.Count == MaxEvents) {
                                notes.Add(spec.Name != "WHEA"
                                    ? "Only the first 50 matches in reverse log order were included."
                                    : HardwareGuide.Priority(spec.EventType(raw.Id)) == 3
                                        ? "The 50-record WHEA limit omitted fatal events."
                                        : "The 50-record WHEA limit omitted corrected events.");

                                break;
                            }

                            Observation item = new Observation { type = spec.EventType(raw.Id), timeUtc = when, @ref = raw.RecordId };

                            // Classify runs before the item joins the list and may set its update
                            // key and flag.
                            if (classify != null) {
                                classify(item,
                                    ((EventLogRecord)raw).GetPropertyValues(message));
                            }

                            check.events.Add(item);

                            // Stop codes are read only for the bugcheck and unclean types, and
                            // only when exactly one value comes back.
                            if (code != null) {
                                IList<object> fields = ((EventLogRecord)raw).GetPropertyValues(code);
                                if (fields.Count == 1) {
                                    item.code = ReadStopCode(fields[0]);
                                }
                            }
                        }
                    }
                }

                // Any note, even a retention note, makes the status "partial" despite complete
                // results.
                check.status = notes.Count > 0 ? "partial" : check.events.Count == 0 ? "empty" : "ok";
            } catch (Exception ex) {
                string reason = Reason(ex);
                if (reason == null) {
                    throw;
                }

                // The status becomes the reason word when nothing was read. Otherwise it is
                // "partial", and the events read so far are kept.
                check.status = check.events.Count == 0 ? reason : "partial";
                notes.Add(spec.Channel + " event query did not complete (" + reason + ").");
            }

            check.detail = string.Join(" ", notes);
            return check;
        }

        /// <summary>
        /// Returns the data field that holds the stop code: param1 for bugcheck, BugcheckCode for
        /// unclean, and null for any other type.
        /// </summary>
        private static EventLogPropertySelector StopCodeField(string type)
        {
            if (type != "bugcheck" && type != "unclean") {
                return null;
            }

            string name = type == "bugcheck" ? "param1" : "BugcheckCode";
            return new EventLogPropertySelector(new[] { "Event/EventData/Data[@Name='" + name + "']" });
        }

        /// <summary>
        /// Accepts "0x" followed by one to eight hex digits, ending at the first whitespace, or a
        /// plain unsigned decimal. The unsigned 32-bit result is widened to long, and anything else
        /// gives null. For example, "0x000000ab tail" scans to a length of 10 and parses to 171. A
        /// bare "0x", or "4294967296", gives null.
        /// </summary>
        private static long? ReadStopCode(object field)
        {
            string text = Convert.ToString(field, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text)) {
                return null;
            }

            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                int length = 2;
                while (length < text.Length && !char.IsWhiteSpace(text[length])) {
                    length++;
                }

                uint hex;
                // The length includes "0x", so a limit of 10 allows at most eight hex digits.
                return length <= 2 || length > 10
                    || !uint.TryParse(text.Substring(2, length - 2), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out hex)
                    ? (long?)null
                    : hex;
            }

            uint decimalCode;
            // NumberStyles.None rejects signs, separators and inner spaces, and the text was
            // already trimmed.
            return !uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out decimalCode)
                ? (long?)null
                : decimalCode;
        }

        /// <summary>
        /// Keeps rows sorted newest first by time, then record ID, code and type, and holds at most
        /// MaxEvents rows. Returns true when a row was dropped or the item didn't fit. An exact
        /// duplicate returns false and is not inserted.
        /// </summary>
        private static bool KeepNewest(List<Observation> rows, Observation item)
        {
            int place = 0;

            while (place < rows.Count) {
                Observation row = rows[place];
                int order = string.CompareOrdinal(item.timeUtc, row.timeUtc);
                if (order == 0) order = Nullable.Compare(item.@ref, row.@ref);
                if (order == 0) order = Nullable.Compare(item.code, row.code);
                if (order == 0) order = string.CompareOrdinal(item.type, row.type);
                if (order == 0) return false;
                // A positive order means the item ranks ahead of this row, so it is inserted here.
                if (order > 0) break;
                place++;
            }

            // Every one of the 50 rows ranks ahead, so the item is rejected and reported as
            // omitted.
            if (place == MaxEvents) return true;
            bool omitted = rows.Count == MaxEvents;
            // When the list is full, the last (oldest) row is dropped first. For example, with 50
            // rows and an item ranking at index 3, the oldest row goes, the item lands at 3, and
            // the method returns true.
            if (omitted) rows.RemoveAt(MaxEvents - 1);
            rows.Insert(place, item);
            return omitted;
        }

        /// <summary>
        /// Looks at the MEMORY.DMP file and the top-level .dmp files in Minidump under the Windows
        /// directory. Files last written within the window become "dump" observations, and the
        /// newest 50 are kept.
        /// </summary>
        private static Check ReadDumps(DateTime start, DateTime end, bool future)
        {
            Check check = new Check { source = "DumpMetadata" };
            List<string> notes = new List<string>();
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            if (string.IsNullOrEmpty(windows)) {
                check.status = "unavailable";
                check.detail = "Windows directory could not be located.";
                return check;
            }

            // Holds the first limitation word, and later limitations don't replace it.
            string limited = null;
            bool sawRoot = false;
            int visited = 0;
            Stopwatch clock = Stopwatch.StartNew();

            string[] roots = new[] { "MEMORY.DMP", "Minidump" };
            for (int index = 0; index < roots.Length; index++) {
                try {
                    string candidate = Path.Combine(windows, roots[index]);
                    FileAttributes attributes = File.GetAttributes(candidate);
                    bool directory = (attributes & FileAttributes.Directory) != 0;

                    // MEMORY.DMP must be a file and Minidump a directory, and a reparse point is
                    // skipped either way.
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || directory != (roots[index] == "Minidump")) {
                        limited = limited ?? "partial";
                        notes.Add((attributes & FileAttributes.ReparsePoint) != 0
                            ? "A redirected default location was skipped."
                            : "A default dump location has an unexpected entry type.");
                        continue;
                    }

                    foreach (FileInfo file in directory
                        ? (IEnumerable<FileInfo>)new DirectoryInfo(candidate).EnumerateFiles("*.dmp", SearchOption.TopDirectoryOnly)
                        : new[] { new FileInfo(candidate) }) {
                        // The counter spans both roots, so MEMORY.DMP uses one of the 500 slots.
                        // The 501st entry ends the scan of that root.
                        if (++visited > MaxDumpEntries) {
                            limited = limited ?? "partial";
                            AddOnce(notes, "The dump metadata limit was reached.");
                            break;
                        }

                        if (clock.Elapsed >= Budget) {
                            throw new TimeoutException();
                        }

                        // The "*.dmp" search pattern can also match longer extensions that begin
                        // with .dmp, so the extension is checked exactly here.
                        if (!string.Equals(file.Extension, ".dmp", StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) {
                            limited = limited ?? "partial";
                            AddOnce(notes, "A redirected dump entry was skipped.");
                            continue;
                        }

                        DateTime written = file.LastWriteTimeUtc;
                        // Both window bounds are inclusive, compared with the UTC last write time.
                        if (written >= start && written <= end
                            && KeepNewest(check.events, new Observation { type = "dump", timeUtc = Stamp(written) })) {
                            limited = limited ?? "partial";
                            AddOnce(notes, "The dump metadata limit was reached.");
                        }
                    }

                    // Set once a root has been walked, including a walk cut short by the entry
                    // limit.
                    sawRoot = true;
                } catch (Exception ex) {
                    string reason = Reason(ex);
                    if (reason == null) {
                        throw;
                    }

                    // A missing root is recorded as a note only, not as a limitation.
                    if (reason == "unavailable") {
                        notes.Add("Default " + roots[index] + " location is absent.");
                        continue;
                    }

                    limited = limited ?? reason;
                    notes.Add("Default " + roots[index] + " metadata check did not complete (" + reason + ").");
                }
            }

            if (future) {
                notes.Add(FutureLimit);
                limited = limited ?? "partial";
            }

            // A limitation gives "partial" when a root was walked or events exist, and the
            // limitation word itself otherwise. Without a limitation, no root seen gives
            // "unavailable". For example, both roots absent gives "unavailable" with two notes.
            if (limited != null) {
                check.status = sawRoot || check.events.Count > 0 ? "partial" : limited;
            } else if (!sawRoot) {
                check.status = "unavailable";
            } else {
                check.status = check.events.Count == 0 ? "empty" : "ok";
            }

            check.detail = string.Join(" ", notes);
            return check;
        }

        private static void AddOnce(List<string> notes, string text)
        {
            if (!notes.Contains(text)) notes.Add(text);
        }

        /// <summary>
        /// Maps an exception to a status word and returns null when it doesn't recognize it, which
        /// makes most callers rethrow. The native code is NativeErrorCode for Win32Exception, and
        /// otherwise the low 16 bits of HResult. Tests run in order: denied, then timeout, then
        /// unavailable, then failed. An HResult whose low bits are 2 gives "unavailable".
        /// </summary>
        private static string Reason(Exception error)
        {
            Win32Exception win32 = error as Win32Exception;
            int native = win32 == null ? error.HResult & 0xFFFF : win32.NativeErrorCode;

            if (error is UnauthorizedAccessException || error is SecurityException || native == 5) return "denied";
            if (error is TimeoutException || native == 258 || native == 1460) return "timeout";

            if (error is FileNotFoundException || error is DirectoryNotFoundException
                || error is EventLogNotFoundException || native == 2 || native == 3) return "unavailable";

            // Any remaining Win32Exception falls into "failed", along with the listed I/O, event
            // log, not-supported and invalid-operation types.
            if (win32 != null || error is IOException || error is EventLogException || error is NotSupportedException
                || error is InvalidOperationException) return "failed";

            return null;
        }

        /// <summary>
        /// Adds one partial check per Source, then DumpMetadata, so the checks line up with the
        /// Source indexes. It then streams each Event element through ReadExportFields and
        /// AddExportEvent. Unlike live capture, every format or limit problem throws
        /// InvalidDataException instead of being recorded.
        /// </summary>
        private static Snapshot CaptureXml(string path, DateTimeOffset start, DateTimeOffset end)
        {
            if (start >= end) {
                throw new ArgumentException(
                    "The review window must have an increasing start and end.");
            }

            DateTime now = DateTime.UtcNow;
            Snapshot snapshot = new Snapshot {
                schemaVersion = 2,
                origin = "imported",
                startUtc = Stamp(start.UtcDateTime),
                endUtc = Stamp(end.UtcDateTime),
                collectedUtc = Stamp(now)
            };
            // Every XML check carries the scope note and keeps "partial", whatever events it
            // gains.
            string note = FileScope + (end.UtcDateTime > now ? " " + FutureLimit : "");

            foreach (Source spec in Sources) {
                snapshot.checks.Add(new Check {
                    source = spec.Name, status = "partial", detail = note
                });
            }

            snapshot.checks.Add(new Check {
                source = "DumpMetadata", status = "unavailable",
                detail = FileDumpLimit
            });

            // DTDs make the reader throw, nothing external is resolved, the character count is
            // capped, and comments and processing instructions are skipped.
            XmlReaderSettings settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = XmlSizeLimit,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };
            int recordCount = 0;
            bool anyEvent = false;
            Stopwatch clock = Stopwatch.StartNew();

            try {
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read)) {
                    // The byte length is checked before any parsing starts.
                    if (stream.Length > XmlSizeLimit) {
                        throw new InvalidDataException(
                            "Choose a smaller XML export (32 MiB maximum).");
                    }

                    using (XmlReader document = XmlReader.Create(stream, settings)) {
                        // The root must be Events, with no namespace or the event namespace, or a
                        // single Event in the event namespace.
                        document.MoveToContent();
                        bool multiple = document.LocalName == "Events"
                            && (document.NamespaceURI.Length == 0
                            || document.NamespaceURI == EventNamespace);
                        bool single = document.LocalName == "Event"
                            && document.NamespaceURI == EventNamespace;

                        if (!multiple && !single) {
                            throw new InvalidDataException(
                                "Choose a Windows Event Viewer XML export.");
                        }

                        // Starts on the root element. A continue jumps to the Read in the while
                        // test, so non-element nodes and a multiple-record root are stepped over.
                        // Disposing the subtree reader leaves the document on the record's end
                        // tag, and Read then moves past it.
                        do {
                            if (clock.Elapsed >= XmlBudget) {
                                throw new InvalidDataException(
                                    "The XML import time limit was reached. Export a shorter interval.");
                            }

                            if (document.NodeType != XmlNodeType.Element) continue;
                            if (multiple && document.Depth == 0) continue;
                            // Deeper elements never reach this test, because ReadSubtree consumes
                            // each whole record. Any other element at record level throws.
                            if (document.Depth != (multiple ? 1 : 0)
                                || document.LocalName != "Event"
                                || document.NamespaceURI != EventNamespace) {
                                throw new InvalidDataException(
                                    "The XML export contains an unexpected record format.");
                            }

                            // The 20,001st record throws.
                            if (++recordCount > XmlRecordLimit) {
                                throw new InvalidDataException(
                                    "Limit the XML export to 20,000 event records.");
                            }

                            using (XmlReader record = document.ReadSubtree()) {
                                // Any usable System or Application record counts, even one that
                                // matched no Source or lay outside the window.
                                if (AddExportEvent(ReadExportFields(record), snapshot,
                                    start, end)) {
                                    anyEvent = true;
                                }
                            }
                        } while (document.Read());
                    }
                }
            } catch (XmlException) {
                throw new InvalidDataException(
                    "The XML export could not be read as a Windows event document.");
            }

            // Checked once more, because the loop can end on the last node after the budget has
            // run out.
            if (clock.Elapsed >= XmlBudget) {
                throw new InvalidDataException(
                    "The XML import time limit was reached. Export a shorter interval.");
            }

            if (!anyEvent) {
                throw new InvalidDataException(
                    "The XML contains no usable Windows System or Application event records.");
            }

            // The WHEA rows were kept uncapped during reading and are filtered here. Any notes
            // SelectEvidence raises go into the check's detail.
            Check whea = snapshot.checks.Find(c => c.source == "WHEA");
            whea.events = HardwareGuide.SelectEvidence(whea.events,
                n => AddDetail(whea, n));

            return snapshot;
        }

        /// <summary>
        /// Raw strings taken from one record, validated later by AddExportEvent.
        /// </summary>
        private sealed class ExportEvent
        {
            internal string Provider;
            internal string Channel;
            internal string Timestamp;
            internal string RecordId;
            internal string EventId;
            internal string KernelCode;
            internal string WerCode;
        }

        /// <summary>
        /// Walks one Event subtree. Depth-1 nodes choose the section, and depth-2 elements in
        /// System or EventData fill the fields. The stop code kind is decided when EventData
        /// starts, so codes are read only if System came before it.
        /// </summary>
        private static ExportEvent ReadExportFields(XmlReader record)
        {
            ExportEvent item = new ExportEvent();
            string section = null;
            string kind = null;
            bool header = false;

            while (record.Read()) {
                if (record.Depth == 1) {
                    // Any depth-1 node, including end tags and whitespace, resets the section, so
                    // a section is set only by an element in the event namespace.
                    section = record.NodeType == XmlNodeType.Element
                        && record.NamespaceURI == EventNamespace ? record.LocalName : null;
                    kind = null;

                    if (section == "System") {
                        if (header) {
                            throw new InvalidDataException(
                                "An event has more than one System header.");
                        }
                        header = true;
                    }

                    int id;
                    // Only System-channel records look up a stop code kind, using the channel,
                    // provider and ID already read from the header.
                    if (section == "EventData" && item.Channel == "System"
                        && int.TryParse(item.EventId, NumberStyles.None,
                            CultureInfo.InvariantCulture, out id)) {
                        int index = FindExportSource(item.Channel, item.Provider, id);
                        kind = index >= 0 ? Sources[index].Type : null;
                    }

                    continue;
                }

                if (record.NodeType != XmlNodeType.Element || record.Depth != 2
                    || record.NamespaceURI != EventNamespace) continue;
                if (section == "System") {
                    switch (record.LocalName) {
                        case "Provider":
                            // Provider and TimeCreated come from attributes, and the other fields
                            // from element text. A repeated field throws.
                            SetOnce(ref item.Provider, record.GetAttribute("Name")); break;
                        case "TimeCreated":
                            SetOnce(ref item.Timestamp, record.GetAttribute("SystemTime")); break;
                        case "Channel":
                            SetOnce(ref item.Channel, ReadExportValue(record)); break;
                        case "EventRecordID":
                            SetOnce(ref item.RecordId, ReadExportValue(record)); break;
                        case "EventID":
                            SetOnce(ref item.EventId, ReadExportValue(record)); break;
                    }
                } else if (section == "EventData" && record.LocalName == "Data") {
                    // Only the data field that matches the record's kind is read. Its name is
                    // compared exactly.
                    if (kind == "bugcheck" && record.GetAttribute("Name") == "param1") {
                        SetOnce(ref item.WerCode, ReadExportValue(record));
                    } else if (kind == "unclean" && record.GetAttribute("Name") == "BugcheckCode") {
                        SetOnce(ref item.KernelCode, ReadExportValue(record));
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// The subtree reader's first Read lands on the element. ReadElementContentAsString throws
        /// XmlException if the element has child elements, and CaptureXml turns that into
        /// InvalidDataException.
        /// </summary>
        private static string ReadExportValue(XmlReader field)
        {
            using (XmlReader value = field.ReadSubtree()) {
                value.Read();
                return value.ReadElementContentAsString().Trim();
            }
        }

        /// <summary>
        /// A field counts as set only once it holds a non-null value, so a missing attribute leaves
        /// it open for a later value.
        /// </summary>
        private static void SetOnce(ref string field, string value)
        {
            if (field != null) {
                throw new InvalidDataException(
                    "An event contains a duplicated evidence field.");
            }

            field = value;
        }

        /// <summary>
        /// Returns false for records that are not usable System or Application records. Returns
        /// true for usable ones, even when they are not recorded.
        /// </summary>
        private static bool AddExportEvent(ExportEvent item, Snapshot snapshot,
            DateTimeOffset start, DateTimeOffset end)
        {
            if ((item.Channel != "System" && item.Channel != "Application")
                || string.IsNullOrWhiteSpace(item.Provider)) return false;

            int id;
            // The ID must be plain digits from 0 to 65535.
            if (!int.TryParse(item.EventId, NumberStyles.None,
                CultureInfo.InvariantCulture, out id) || id > ushort.MaxValue) return false;
            int index = FindExportSource(item.Channel, item.Provider, id);
            long record;
            DateTimeOffset when;

            // A bad timestamp or record ID adds a note to the matching check, if any, and the
            // record doesn't count as usable.
            if (!ReadExportTime(item.Timestamp, out when) || !long.TryParse(item.RecordId, NumberStyles.None,
                CultureInfo.InvariantCulture, out record)) {
                if (index >= 0) {
                    AddDetail(snapshot.checks[index],
                        "Undated or unidentified records were omitted.");
                }

                return false;
            }

            // Unmatched records and records outside the inclusive window still count as usable.
            if (index < 0 || when < start || when > end) return true;

            Source source = Sources[index];
            // The stop code is taken from the field that matches the source type and is null for
            // other sources.
            Observation observation = new Observation {
                type = source.EventType(id), timeUtc = Stamp(when.UtcDateTime), @ref = record,
                code = source.Type == "bugcheck" ? ReadStopCode(item.WerCode)
                    : source.Type == "unclean" ? ReadStopCode(item.KernelCode) : (long?)null
            };
            Check check = snapshot.checks[index];

            // WHEA rows are left uncapped for CaptureXml's SelectEvidence. Other sources keep the
            // newest 50 and add a note when a row is dropped.
            if (source.Name == "WHEA") {
                check.events.Add(observation);
            } else if (KeepNewest(check.events, observation)) {
                AddDetail(check, "Only the 50 newest matches were included.");
            }

            return true;
        }

        /// <summary>
        /// Returns the first Source whose channel matches exactly, whose provider matches without
        /// regard to letter case, and which lists the ID, or -1 if none does.
        /// </summary>
        private static int FindExportSource(string channel, string provider, int id)
        {
            return Array.FindIndex(Sources, source => source.Channel == channel
                && Array.Exists(source.Providers,
                    p => string.Equals(p, provider, StringComparison.OrdinalIgnoreCase))
                && Array.IndexOf(source.Ids, id) >= 0);
        }

        /// <summary>
        /// Requires an explicit offset: a trailing Z or ±hh:mm. Eight or nine fraction digits are
        /// cut to the seven the format allows, but only when the extra digits are zeros. For
        /// example, "…ss.123456700Z" becomes "…ss.1234567Z", while nonzero extra digits make the
        /// parse fail.
        /// </summary>
        private static bool ReadExportTime(string value, out DateTimeOffset stamp)
        {
            stamp = new DateTimeOffset();
            if (string.IsNullOrEmpty(value)) return false;
            bool whole = value.EndsWith("Z", StringComparison.Ordinal)
                ? true
                : value.Length >= 6
                    && (value[value.Length - 6] == '+' || value[value.Length - 6] == '-')
                    && value[value.Length - 3] == ':';

            // Index 19 follows "yyyy-MM-ddTHH:mm:ss". A length over 27 means more than seven
            // fraction digits might be present.
            if (whole && value.Length > 27 && value[19] == '.') {
                int fractionEnd = value.EndsWith("Z", StringComparison.Ordinal)
                    ? value.Length - 1 : value.Length - 6;

                if (fractionEnd == 28 && value[27] == '0') {
                    value = value.Remove(27, 1);
                }

                if (fractionEnd == 29 && value[27] == '0' && value[28] == '0') {
                    value = value.Remove(27, 2);
                }
            }

            return whole && DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp);
        }

        /// <summary>
        /// A substring test prevents repeats, and each sentence is added after a space to the note
        /// the check already has.
        /// </summary>
        private static void AddDetail(Check check, string sentence)
        {
            if (!check.detail.Contains(sentence)) check.detail += " " + sentence;
        }

        /// <summary>
        /// Fixed description of one evidence query: name, observation type, channel, providers and
        /// event IDs.
        /// </summary>
        private sealed class Source
        {
            internal readonly string Name;
            internal readonly string Type;
            /// <summary>
            /// System unless an IncidentGuide source overrides it.
            /// </summary>
            internal readonly string Channel = "System";
            /// <summary>
            /// Display text only: guide providers are joined with " / " here, while queries and
            /// matching use Providers.
            /// </summary>
            internal readonly string Provider;
            internal readonly string[] Providers;
            internal readonly int[] Ids;
            internal readonly string IdFilter;
            internal string ProviderFilter
            {
                // Gives, for example, "(Provider[@Name='A'] or Provider[@Name='B'])".
                get { return "(" + string.Join(" or ", Providers.Select(p => "Provider[@Name='" + p + "']")) + ")"; }
            }
            internal string EventType(int id)
            {
                // WHEA observations get a type per ID, such as "hardware19". Every other source
                // uses its single Type.
                return Name != "WHEA" ? Type : "hardware" + id.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Chains with the guide's single ID, then replaces the default channel and the
            /// one-item provider list. Readonly fields can still be assigned inside a constructor.
            /// </summary>
            internal Source(IncidentGuide guide)
                : this(guide.Name, guide.Type, string.Join(" / ", guide.Providers), guide.Id)
            {
                Channel = guide.Channel;
                Providers = guide.Providers;
            }

            internal Source(string name, string type, string provider, params int[] ids)
            {
                Name = name;
                Type = type;
                Provider = provider;
                Providers = new[] { provider };
                Ids = ids;
                // For WHEA this builds "EventID=1 or EventID=17 or …", which ReadGroup wraps in
                // parentheses.
                IdFilter = string.Join(" or ", Array.ConvertAll(ids,
                    id => "EventID=" + id.ToString(CultureInfo.InvariantCulture)));
            }
        }
    }
}
