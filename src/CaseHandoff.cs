/*
 * A case for a technician: what the ZIP will hold. summary.txt is the summary text exactly as the
 * user saw it, and evidence.json the checked evidence it came from, with the reported times and
 * any restart evidence. Evidence that cannot be packaged is refused with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace RenveZa
{
    /// <summary>
    /// Each instance is built only through Create or CreateRange. Its contents are fixed once
    /// built, so the preview and Save always show and write the same text.
    /// </summary>
    internal sealed class CaseHandoff
    {
        /// <summary>The ZIP's entries in order: file name and text.</summary>
        internal readonly List<KeyValuePair<string, string>> Files;
        /// <summary>
        /// Uses the report's kind, "incident" or "range", such as
        /// "CYSAREX-PC-Assist-range-case.zip". When the evidence is the demo snapshot,
        /// "fictional-example" replaces the kind.
        /// </summary>
        internal readonly string FileName;
        internal readonly bool Example;

        /// <summary>
        /// Writes "summaryFile" and "evidence" into the caller's report dictionary. The factories
        /// therefore pass a new dictionary each time, and the serialized JSON carries these two
        /// keys alongside their own.
        /// </summary>
        private CaseHandoff(Snapshot snapshot, string savedText, Dictionary<string, object> report)
        {
            if (string.IsNullOrWhiteSpace(savedText)) throw new InvalidDataException("The summary is empty.");
            // Example is read from the normalized snapshot, so the same checked copy decides the
            // file name and goes into evidence.json.
            Snapshot valid = Rules.Normalize(snapshot);
            Example = valid.origin == "demo";
            report["summaryFile"] = "summary.txt";
            report["evidence"] = valid;
            string json;
            // JavaScriptSerializer throws InvalidOperationException when its output would pass its
            // length limit. That error is turned into the InvalidDataException the callers expect.
            try { json = new JavaScriptSerializer().Serialize(report); }
            catch (InvalidOperationException) { throw new InvalidDataException("The evidence is too large to package."); }
            Files = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("summary.txt", savedText),
                new KeyValuePair<string, string>("evidence.json", json)
            };
            FileName = "CYSAREX-PC-Assist-" + (Example ? "fictional-example" : report["kind"]) + "-case.zip";
        }

        /// <summary>
        /// Formats with the round-trip "o" pattern in the invariant culture. The full fraction and
        /// the offset are kept, so 14:29:40 at +01:00 becomes "…T14:29:40.0000000+01:00".
        /// </summary>
        private static string Round(DateTimeOffset time) { return time.ToString("o", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Optional keys are added only when their value exists. A missing startup time, startup
        /// capture or restart review leaves its key absent from evidence.json rather than null.
        /// </summary>
        internal static CaseHandoff Create(Snapshot snapshot, string account, DateTimeOffset incident, DateTimeOffset? boot, Snapshot bootCapture, string savedText, RestartReview later)
        {
            var report = new Dictionary<string, object> { { "kind", "incident" }, { "account", account }, { "incident", Round(incident) } };
            if (boot != null) report["reportedStartup"] = Round(boot.Value);
            if (bootCapture != null) report["startupEvidence"] = Rules.Normalize(bootCapture);
            if (later != null) report["restartCheck"] = Restart(later.Rows, later.Text);
            return new CaseHandoff(snapshot, savedText, report);
        }

        internal static CaseHandoff CreateRange(Snapshot snapshot, string account, DateTimeOffset start, DateTimeOffset end, string savedText, RestartReview.RangeEvidence restarts)
        {
            var report = new Dictionary<string, object> { { "kind", "range" }, { "account", account }, { "start", Round(start) }, { "end", Round(end) } };
            if (restarts != null) report["restartCheck"] = Restart(restarts.Rows, restarts.EvidenceText());
            return new CaseHandoff(snapshot, savedText, report);
        }

        /// <summary>
        /// Each restart row keeps its id and code as given. A missing previous time is written as
        /// JSON null.
        /// </summary>
        private static Dictionary<string, object> Restart(List<RestartReview.Row> rows, string text)
        {
            return new Dictionary<string, object> { { "text", text }, { "rows", rows.Select(r => new Dictionary<string, object> {
                { "id", r.Id }, { "at", Round(r.At) }, { "previous", r.Previous == null ? null : Round(r.Previous.Value) }, { "code", r.Code } }).ToList() } };
        }

        /// <summary>The first line of a custom-range summary.</summary>
        internal static string RangeHeading(string account, DateTimeOffset start, DateTimeOffset end)
        {
            // Both ends are shown in the PC's local time, while evidence.json keeps their original
            // offsets.
            return "Checked on this PC | T's PC Assist | " + account + " | " + IncidentPage.ClockStamp(start.ToLocalTime()) + " to " + IncidentPage.ClockStamp(end.ToLocalTime());
        }

        /// <summary>Builds the ZIP in memory and writes it as Core.WriteText writes text.</summary>
        internal void Save(string path)
        {
            using (var buffer = new MemoryStream())
            {
                // The archive is opened with leaveOpen true because disposing it writes the ZIP's
                // closing directory into buffer. The bytes are complete only after this using
                // block ends, and buffer must still be open then.
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (KeyValuePair<string, string> file in Files)
                        using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open(), new UTF8Encoding(false)))
                            writer.Write(file.Value);
                // Hands the finished bytes to the same temporary-file-then-replace write that
                // Core.WriteText uses.
                Core.WriteBytes(path, buffer.ToArray());
            }
        }
    }
}
