/*
 * Looks past the incident window for the restart that followed it. Check reads startup, shutdown
 * and stop-code rows from the reported time through 24 hours later (never past now) and tells
 * whether Windows reported a stop within five minutes of the symptom, in a 6008 record written
 * within five minutes of the first startup. Range reads the same kinds of rows for a custom range,
 * a day at a time, and counts startups and clean and unexpected shutdowns. Rows are read lazily,
 * and a read that fails becomes plain wording instead of a crash of the review.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenveZa
{
    internal sealed class RestartReview
    {
        /// <summary>One startup, shutdown or stop-code record of the System log.</summary>
        internal sealed class Row
        {
            internal readonly int Id;
            internal readonly DateTimeOffset At;
            /// <summary>For 6008, the earlier shutdown time that Windows reported.</summary>
            internal readonly DateTimeOffset? Previous;
            internal readonly long? Code;
            internal Row(int id, DateTimeOffset at, DateTimeOffset? previous, long? code) { Id = id; At = at; Previous = previous; Code = code; }
        }

        private static readonly TimeSpan Near = TimeSpan.FromMinutes(5);
        /// <summary>Startup records: Kernel-General 12, and EventLog 6005 in range mode.</summary>
        private static bool Startup(Row row) { return row.Id == 12 || row.Id == 6005; }

        internal bool Match { get; private set; }
        internal bool NoBootEvidence { get; private set; }
        internal DateTimeOffset? Previous { get; private set; }
        internal DateTimeOffset Through { get; private set; }
        internal List<Row> Rows { get; private set; }
        internal List<long> Codes { get; private set; }
        internal string Text { get; private set; }

        /// <summary>
        /// Reads rows as far as it can. The rows read before a failure are kept, and the failure
        /// comes back as its status word.
        /// </summary>
        private static string Read(Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read, DateTimeOffset from, DateTimeOffset to, List<Row> rows)
        {
            try { foreach (Row row in read(from, to)) rows.Add(row); return null; }
            catch (Exception error)
            {
                if (error is OutOfMemoryException || error is System.Threading.ThreadAbortException || error is AccessViolationException) throw;
                return Collector.RestartFailure(error) ?? "failed";
            }
        }

        private static string FailureText(string reason)
        {
            switch (reason)
            {
                case "denied": return "Windows denied access to its startup records.";
                case "timeout": return "Windows did not answer in time.";
                case "unavailable": return "The System log was not available.";
                default: return "The startup records could not be read.";
            }
        }

        private static string Stamp(DateTimeOffset time) { return IncidentPage.ClockStamp(time.ToLocalTime()); }

        internal static RestartReview Check(DateTimeOffset incident, DateTimeOffset now, Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read)
        {
            DateTimeOffset through = incident.AddHours(24) < now ? incident.AddHours(24) : now;
            var rows = new List<Row>();
            string failure = through > incident ? Read(read, incident, through, rows) : null;
            Row boot = rows.Where(Startup).OrderBy(r => r.At).FirstOrDefault();
            List<Row> reports = rows.Where(r => r.Id == 6008 && r.Previous != null).ToList();
            Row match = boot == null ? null : reports.FirstOrDefault(r => (r.Previous.Value - incident).Duration() <= Near && (r.At - boot.At).Duration() <= Near);
            Row previous = match ?? reports.FirstOrDefault();
            var review = new RestartReview { Through = through, Rows = rows, Match = match != null, NoBootEvidence = boot == null,
                Previous = previous == null ? null : previous.Previous,
                Codes = rows.Where(r => (r.Id == 41 || r.Id == 1001) && r.Code > 0).Select(r => r.Code.Value).Distinct().ToList() };

            var text = new StringBuilder();
            if (failure != null) text.Append("The check for a later restart could not finish. " + FailureText(failure) + " ");
            if (match != null)
                text.Append("Windows reported that the previous session stopped unexpectedly at " + Stamp(match.Previous.Value) + ", within five minutes of the symptom. It wrote this when the PC started again at " + Stamp(boot.At) + ".");
            else if (previous != null)
                text.Append("Windows reported an unexpected stop at " + Stamp(previous.Previous.Value) + ". That is not within five minutes of the symptom, or it was not reported at the first startup.");
            else if (boot != null)
                text.Append("The PC started again at " + Stamp(boot.At) + ". Windows did not report an unexpected stop at that startup.");
            else
                text.Append("No startup record was " + (failure == null ? "found" : "available") + " from the reported time through " + Stamp(through) + ".");
            foreach (long code in review.Codes) text.Append(" Reported after the symptom: " + StopCodeGuide.Explain(code));
            review.Text = text.ToString().Trim();
            return review;
        }

        /// <summary>
        /// The earlier shutdown time in a 6008 record's Binary data: a SYSTEMTIME (year, month,
        /// day of week, day, hour, minute, second, milliseconds as 16-bit values) in the zone's
        /// local time. Null for anything else, and for a local time the zone skipped or repeated.
        /// </summary>
        internal static DateTimeOffset? PreviousShutdown(object value, TimeZoneInfo zone)
        {
            byte[] data = value as byte[];
            if (data == null || data.Length < 16 || zone == null) return null;
            int[] part = Enumerable.Range(0, 8).Select(i => (int)BitConverter.ToUInt16(data, i * 2)).ToArray();
            if (part[0] < 1601 || part[0] > 9999 || part[1] < 1 || part[1] > 12 || part[3] < 1 || part[3] > DateTime.DaysInMonth(part[0], part[1])
                || part[4] > 23 || part[5] > 59 || part[6] > 59 || part[7] > 999) return null;
            DateTime local = new DateTime(part[0], part[1], part[3], part[4], part[5], part[6], part[7], DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local)) return null;
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        /// <summary>A custom range's startups and shutdowns, and the parts that could not be read.</summary>
        internal sealed class RangeEvidence
        {
            internal readonly List<Row> Rows = new List<Row>();
            internal readonly List<string> Gaps = new List<string>();

            internal string EvidenceText()
            {
                // Kernel-General 12 and 13 are counted where they exist; older logs have only the
                // EventLog service's 6005 and 6006.
                int startups = Rows.Count(r => r.Id == 12), clean = Rows.Count(r => r.Id == 13);
                if (startups == 0) startups = Rows.Count(r => r.Id == 6005);
                if (clean == 0) clean = Rows.Count(r => r.Id == 6006);
                List<Row> unexpected = Rows.Where(r => r.Id == 6008).ToList();
                var text = new StringBuilder("Startups and shutdowns in this range").AppendLine();
                text.AppendFormat(CultureInfo.InvariantCulture, "Startups {0}, clean shutdowns {1}, unexpected shutdowns {2}.", startups, clean, unexpected.Count).AppendLine();
                foreach (Row row in unexpected)
                    text.AppendLine("Unexpected shutdown reported at " + Stamp(row.At) + (row.Previous == null ? "" : ", previous session stopped at " + Stamp(row.Previous.Value)) + ".");
                foreach (string gap in Gaps) text.AppendLine(gap);
                if (Gaps.Count > 0) text.AppendLine("These counts may be incomplete.");
                return text.ToString().TrimEnd();
            }
        }

        /// <summary>Reads the range a day at a time, so one part that fails leaves the others.</summary>
        internal static RangeEvidence Range(DateTimeOffset start, DateTimeOffset end, Func<DateTimeOffset, DateTimeOffset, IEnumerable<Row>> read)
        {
            var evidence = new RangeEvidence();
            for (DateTimeOffset from = start; from < end; from = from.AddDays(1))
            {
                // Both bounds of a read are inclusive, so a part ends one tick before the next one.
                DateTimeOffset to = from.AddDays(1) < end ? from.AddDays(1).AddTicks(-1) : end;
                string failure = Read(read, from, to, evidence.Rows);
                if (failure != null) evidence.Gaps.Add("Not read from " + Stamp(from) + " to " + Stamp(to) + ": " + FailureText(failure));
            }
            return evidence;
        }
    }
}
