/*
 * The incident review's shared pieces: Assess turns a snapshot into coverage lines and the records
 * a technician sees first, Demo builds the fictional black-screen case, and WriteText saves a text
 * file so that a failed save leaves an existing file untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenveZa
{
    internal static class Core
    {
        /// <summary>How many records of one source a technician is shown first.</summary>
        private const int Shown = 3;

        internal static Assessment Assess(Snapshot snapshot)
        {
            Snapshot valid = Rules.Normalize(snapshot);
            var assessment = new Assessment { startUtc = valid.startUtc, endUtc = valid.endUtc };
            foreach (Check check in valid.checks)
            {
                assessment.coverage.Add(new Coverage { source = check.source, status = check.status, count = check.events.Count,
                    detail = (StatusText(check.status) + " " + check.detail).Trim() });
                if (check.events.Count == 0) continue;
                // Newest first; typed hardware records of a version-2 snapshot most serious first.
                IEnumerable<Observation> order = check.events.OrderByDescending(e => check.source == "WHEA" && valid.schemaVersion == 2 ? HardwareGuide.Priority(e.type) : 0)
                    .ThenByDescending(e => Rules.Time(e.timeUtc)).ThenByDescending(e => e.@ref);
                assessment.findings.Add(new Finding { evidence = order.Take(Shown).Select(e => new Evidence { source = check.source, timeUtc = e.timeUtc,
                    @ref = e.@ref, code = e.code, HardwareType = check.source == "WHEA" && e.type != "hardware" ? e.type : null }).ToList() });
            }
            return assessment;
        }

        private static string StatusText(string status)
        {
            switch (status)
            {
                case "ok": return "Completed.";
                case "empty": return "Completed. No matching records were found.";
                case "partial": return "Partly completed.";
                case "denied": return "Access was denied. This source could not be assessed.";
                case "timeout": return "Windows did not answer in time.";
                case "unavailable": return "This source was not available.";
                default: return "This source could not be read.";
            }
        }

        /// <summary>
        /// The fictional black-screen case: a display recovery just before the reported time, a
        /// generic hardware record, and an unexpected shutdown written at the next startup. Built
        /// afresh on each call, because ShowDemo edits it.
        /// </summary>
        internal static Snapshot Demo()
        {
            var snapshot = new Snapshot { schemaVersion = 1, origin = "demo", startUtc = "2026-01-20T14:00:00.0000000Z",
                endUtc = "2026-01-20T14:40:00.0000000Z", collectedUtc = "2026-01-20T14:52:00.0000000Z" };
            foreach (string source in new[] { "BugCheck", "KernelPower", "Display", "WHEA", "PlannedRestart", "Update", "DumpMetadata" })
                snapshot.checks.Add(new Check { source = source, status = "empty" });
            Add(snapshot, "Display", new Observation { type = "display", timeUtc = "2026-01-20T14:29:40.0000000Z", @ref = 21 });
            Add(snapshot, "WHEA", new Observation { type = "hardware", timeUtc = "2026-01-20T14:29:52.0000000Z", @ref = 22 });
            Add(snapshot, "KernelPower", new Observation { type = "unclean", timeUtc = "2026-01-20T14:33:10.0000000Z", @ref = 23, code = 0 });
            return snapshot;
        }

        private static void Add(Snapshot snapshot, string source, Observation row)
        {
            Check check = snapshot.checks.Single(c => c.source == source);
            check.status = "ok";
            check.events.Add(row);
        }

        /// <summary>
        /// Writes to a new file beside the target first and only then puts it in place, so a
        /// failed save leaves an existing file as it was. UTF-8 without a byte order mark.
        /// </summary>
        internal static void WriteText(string path, string text)
        {
            WriteBytes(path, new UTF8Encoding(false).GetBytes(text));
        }

        internal static void WriteBytes(string path, byte[] data)
        {
            string full = Path.GetFullPath(path);
            string temporary = Path.Combine(Path.GetDirectoryName(full), "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, data);
                if (File.Exists(full)) File.Replace(temporary, full, null);
                else File.Move(temporary, full);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>Windows's sharing (32) and lock (33) violations: the file is open elsewhere.</summary>
        internal static bool IsFileInUse(Exception error)
        {
            int native = error == null ? 0 : error.HResult & 0xFFFF;
            return error is IOException && (native == 32 || native == 33);
        }
    }
}
