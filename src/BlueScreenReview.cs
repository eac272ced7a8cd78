/*
 * Turns a snapshot of checks and a reported incident time into two texts for the user: what nearby
 * stop-error and shutdown records show, and what to do next. From takes the single "BugCheck" and
 * "KernelPower" checks and keeps records within five minutes of the incident, either side. It then
 * chooses its wording from how many stop errors match, whether the closest carries a positive
 * code, and whether nearby codes differ.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RenveZa
{
    internal sealed class BlueScreenReview
    {
        internal const string Symptom = "I saw a blue screen";
        internal readonly string Observation;
        internal readonly string Next;
        private const string Capture = "If it happens again, note the exact time and copy any stop code or error name on the screen.";

        private BlueScreenReview(string observation, string next)
        {
            Observation = observation;
            Next = next;
        }

        /// <summary>
        /// Returns the absolute gap, so records before and after count alike: with an incident at
        /// 10:00, records at 09:57 and 10:03 are both 3 minutes away.
        /// </summary>
        private static TimeSpan Distance(Observation row, DateTimeOffset when)
        {
            return (DateTimeOffset.Parse(row.timeUtc, CultureInfo.InvariantCulture) - when).Duration();
        }

        internal static BlueScreenReview From(Snapshot normalized, DateTimeOffset incident)
        {
            TimeSpan window = TimeSpan.FromMinutes(5);
            // Single needs exactly one check with this source and throws if there are none or
            // several.
            Check bugCheck = normalized.checks.Single(delegate(Check check) { return check.source == "BugCheck"; });
            // Sorted nearest first, with ties broken by the ordinal timeUtc string, so stops[0] is
            // always the same record. For example, with records 2 minutes before and 1 minute
            // after, the later one comes first.
            System.Collections.Generic.List<Observation> stops = bugCheck.events.Where(delegate(Observation row) { return Distance(row, incident) <= window; }).OrderBy(delegate(Observation row) { return Distance(row, incident); }).ThenBy(delegate(Observation row) { return row.timeUtc; }, StringComparer.Ordinal).ToList();
            // Only shutdown records with a positive code count; a missing code reads as 0 and is
            // skipped.
            System.Collections.Generic.List<Observation> shutdown = normalized.checks.Single(delegate(Check check) { return check.source == "KernelPower"; }).events.Where(delegate(Observation row) { return row.code.GetValueOrDefault() > 0 && Distance(row, incident) <= window; }).ToList();
            string observation;
            if (stops.Count > 0)
            {
                Observation row = stops[0];
                string reference = row.@ref.HasValue ? " (record " + row.@ref.Value.ToString(CultureInfo.InvariantCulture) + ")" : "";
                observation = "The closest Windows stop error" + reference + " was within five minutes of the reported blue screen.";
                // The code is written as eight upper-case hex digits, so 255 appears as
                // 0x000000FF.
                if (row.code.GetValueOrDefault() > 0) observation += " Its stop code was 0x" + row.code.Value.ToString("X8", CultureInfo.InvariantCulture) + "."; else observation += " That record did not include a usable stop code.";
                if (stops.Count > 1) observation += " Several stop errors fall in that interval.";
            }
            else if (bugCheck.status != "empty" && bugCheck.status != "ok") observation = "The Windows crash check was incomplete. No stop error was available within five minutes of the reported blue screen.";
            else observation = "No Windows stop error was found within five minutes of the reported blue screen. This cannot rule out a crash.";
            // Records exist but none falls inside the window, so the user is pointed at the more
            // distant one.
            if (stops.Count == 0 && bugCheck.events.Count > 0) observation += " Compare the time of the more distant stop error separately.";
            // The shutdown note is added unless the closest stop error already supplies a positive
            // code.
            if (shutdown.Count > 0 && !(stops.Count > 0 && stops[0].code.GetValueOrDefault() > 0)) observation += " A nearby shutdown record has a nonzero code. Check its time separately.";
            // True when the nearby stop and shutdown records hold at least two different positive
            // codes: codes 5, 5 and 7 count, while 5 and 5 alone do not.
            bool disagreement = stops.Concat(shutdown).Where(delegate(Observation row) { return row.code.GetValueOrDefault() > 0; }).Select(delegate(Observation row) { return row.code; }).Distinct().Take(2).Count() == 2;
            if (disagreement) observation += " Nearby codes differ. Keep the records separate.";
            if (stops.Count > 0) observation += " Timing alone cannot identify the cause.";
            string next = stops.Count > 0 && stops[0].code.GetValueOrDefault() > 0 ? "Compare the recorded time and stop code with what you saw. Keep this summary for a technician before choosing a repair." : "Confirm the incident time. " + Capture;
            // Overrides the earlier advice whenever codes disagree or several stop errors match,
            // because then one record cannot be tied to the incident.
            if (disagreement || stops.Count > 1) next = "Ask a technician to compare the individual records with what you saw before linking them to this incident. " + Capture;
            return new BlueScreenReview(observation, next);
        }
    }
}
