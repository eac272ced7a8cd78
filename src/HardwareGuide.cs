/*
 * Plain wording for the WHEA hardware error records that Collector reads ("hardware" plus the event
 * ID) and for the generic "hardware" type of the built-in example. Priority ranks them: 3 fatal,
 * 1 corrected, 2 unknown severity. SelectEvidence keeps the rows worth showing, at most 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenveZa
{
    internal static class HardwareGuide
    {
        private const int Limit = 50;

        private sealed class Kind
        {
            internal readonly int Priority;
            internal readonly string Label, Meaning, Next;
            internal Kind(int priority, string label, string meaning, string next) { Priority = priority; Label = label; Meaning = meaning; Next = next; }
        }

        private const string Technician = "Save this summary so a technician can inspect the specific hardware-error record before recommending a part.";

        private static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>(StringComparer.Ordinal) {
            { "hardware", new Kind(2, "Hardware error record", "Windows recorded a hardware error. More detail is needed to identify the affected part.", Technician) },
            { "hardware1", new Kind(2, "Hardware error report", "Windows reported a hardware error without saying how serious it was.", Technician) },
            { "hardware17", new Kind(1, "Corrected PCI Express error", "A device connection reported an error that the hardware corrected. Occasional corrected errors can be harmless.", "If the same error repeats often or the PC becomes unstable, keep this summary for a technician.") },
            { "hardware18", new Kind(3, "Fatal processor error", "The processor reported an error it could not correct. Windows had to stop.", "Back up your files. Ask a technician to check the processor, cooling and power supply before relying on this PC.") },
            { "hardware19", new Kind(1, "Corrected processor error", "The processor reported an error that it corrected. Occasional corrected errors can be harmless.", "If the same error repeats often or the PC becomes unstable, keep this summary for a technician.") },
            { "hardware20", new Kind(3, "Fatal PCI Express error", "A device connection reported an error that could not be corrected.", "Back up your files. Ask a technician to check the expansion cards and drives before relying on this PC.") },
            { "hardware46", new Kind(3, "Fatal memory error", "The memory reported an error that could not be corrected.", "Back up your files. Ask a technician to test the memory before relying on this PC.") },
            { "hardware47", new Kind(1, "Corrected memory error", "The memory reported an error that it corrected. Occasional corrected errors can be harmless.", "If the same error repeats often or the PC becomes unstable, ask a technician to test the memory.") }
        };

        internal static bool Valid(string type) { return type != null && Kinds.ContainsKey(type); }

        /// <summary>3 fatal, 1 corrected, 2 unknown severity; 0 for a type this guide does not know.</summary>
        internal static int Priority(string type) { return Valid(type) ? Kinds[type].Priority : 0; }
        internal static string Label(string type) { return Find(type).Label; }
        internal static string Meaning(string type) { return Find(type).Meaning; }
        internal static string Next(string type) { return Find(type).Next; }

        private static Kind Find(string type) { return Valid(type) ? Kinds[type] : Kinds["hardware"]; }

        /// <summary>
        /// Drops exact duplicates and every row whose type conflicts with another row of the same
        /// time and record number, then keeps the 50 most serious, newest first among equals. The
        /// rows kept come back newest first. Each omission is reported once through note.
        /// </summary>
        internal static List<Observation> SelectEvidence(IEnumerable<Observation> rows, Action<string> note)
        {
            List<Observation> unique = rows.Where(r => r != null)
                .GroupBy(r => new { r.type, r.timeUtc, r.@ref, r.code }).Select(g => g.First()).ToList();
            List<Observation> clear = unique.GroupBy(r => new { r.timeUtc, r.@ref })
                .Where(g => g.Select(r => r.type).Distinct().Count() == 1).SelectMany(g => g).ToList();
            if (clear.Count < unique.Count) note("Conflicting WHEA event IDs for the same time and record number were omitted.");
            List<Observation> ranked = clear.OrderByDescending(r => Priority(r.type)).ThenByDescending(r => Rules.Time(r.timeUtc))
                .ThenByDescending(r => r.@ref).ToList();
            foreach (int priority in ranked.Skip(Limit).Select(r => Priority(r.type)).Distinct())
                note(priority == 3 ? "The 50-record WHEA limit omitted fatal events."
                    : priority == 1 ? "The 50-record WHEA limit omitted corrected events."
                    : "The 50-record WHEA limit omitted events with unknown severity.");
            return ranked.Take(Limit).OrderByDescending(r => Rules.Time(r.timeUtc)).ThenByDescending(r => r.@ref).ToList();
        }
    }
}
