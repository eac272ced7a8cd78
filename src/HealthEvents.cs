/*
 * Turns pairs of raw log checks into three health cards: stability from stop errors and unexpected
 * shutdowns, hardware from display recoveries and WHEA events, and updates from failed and
 * successful installations. Each public entry reads a pair through Collector.ReadHealthPair and
 * passes the two checks, in order, to a result builder. The builder wraps each check in a Count. A
 * Count keeps only rows from the last seven days, turns each gap in the record into a plain phrase
 * and tracks the newest event. The builder then ranks the two counts into a status, finding, next
 * step and HealthState for the card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenveZa
{
    internal static class HealthEvents
    {
        /// <summary>
        /// The same now goes to the reader and to the builder, where it sets both ends of the
        /// seven-day window used to accept rows.
        /// </summary>
        internal static HealthResult Stability(DateTimeOffset now)
        {
            return StabilityResult(now, Collector.ReadHealthPair(now, "BugCheck", "KernelPower"));
        }
        internal static HealthResult Hardware(DateTimeOffset now)
        {
            return HardwareResult(now, Collector.ReadHealthPair(now, "Display", "WHEA"));
        }
        internal static HealthResult Updates(DateTimeOffset now)
        {
            return UpdateResult(now, Collector.ReadHealthPair(now, "UpdateFailure", "Update"));
        }

        /// <summary>
        /// Summarises one check: how many rows were accepted, the newest one and, for WHEA,
        /// severity counts and the highest-priority event, plus a list of reasons the check may be
        /// incomplete.
        /// </summary>
        sealed class Count
        {
            internal int Seen;
            internal DateTimeOffset? Latest;
            internal long? LatestCode;
            internal string PriorityType;
            internal DateTimeOffset? PriorityTime;
            internal int Corrected;
            internal int Fatal;
            /// <summary>
            /// Comma-joined problem phrases; an empty string means nothing limited the check, which
            /// is what Limited tests.
            /// </summary>
            internal readonly string Gaps;
            internal bool Limited { get { return Gaps.Length > 0; } }
            /// <summary>
            /// Accepted non-WHEA rows in log order; UpdateResult matches failures against successes
            /// through these lists. It stays empty for WHEA, whose rows go to
            /// HardwareGuide.SelectEvidence instead.
            /// </summary>
            internal readonly List<Observation> Valid = new List<Observation>();

            internal Count(Check check, string source, string type, DateTimeOffset now)
            {
                // A missing check, a check from another source, or one with no event list stops
                // here with Seen at zero and Limited true, so the card says none available rather
                // than none found.
                if (check == null || check.source != source || check.events == null)
                {
                    Gaps = "no usable source"; return;
                }
                List<string> problems = new List<string>();
                string detail = check.detail ?? "";
                // Each failure status is caught both from the status field and from a
                // parenthesized marker in the detail text, so a partial check whose detail
                // mentions a denied read still reports it.
                if (check.status == "denied" || detail.Contains("(denied)")) problems.Add("access denied");
                if (check.status == "timeout" || detail.Contains("(timeout)")) problems.Add("timed out");
                if (check.status == "unavailable" || detail.Contains("(unavailable)")) problems.Add("log unavailable");
                if (check.status == "failed" || detail.Contains("(failed)")) problems.Add("read failed");
                // The remaining phrases translate known detail sentences into short notes; detail
                // text that matches none of them is caught later by the coherence test.
                if (detail.Contains("50 newest")) problems.Add("only the newest 50 included");
                if (detail.Contains("first 50 matches in reverse log order")) problems.Add("only 50 matches included");
                if (detail.Contains("precedes the oldest")) problems.Add("less than seven days of history");
                if (detail.Contains("retention could not") || detail.Contains("No dated oldest")) problems.Add("history length unknown");
                if (detail.Contains("Undated or unidentified")) problems.Add("some records omitted");
                if (detail.Contains("future")) problems.Add("clock changed");
                bool invalid = false;
                // Non-WHEA rows are deduplicated by record number here; WHEA rows are gathered
                // into rows and left to HardwareGuide.SelectEvidence.
                HashSet<long> seenRows = new HashSet<long>();
                List<Observation> rows = source == "WHEA" ? new List<Observation>() : null;
                // Rows are read only for an ok or partial status; any other status leaves Seen at
                // zero.
                if (check.status == "ok" || check.status == "partial")
                {
                    foreach (Observation row in check.events)
                    {
                        DateTimeOffset when;
                        // A row is dropped if its type doesn't match (WHEA accepts any type
                        // HardwareGuide.Valid allows), its record number is missing or negative,
                        // or its time is not a parsable UTC string ending in Z. It is also dropped
                        // if its time falls outside now minus seven days through now, or if,
                        // outside WHEA, its record number was already seen. With now at noon, a
                        // row from eight days earlier at noon fails the window test.
                        if (row == null || (source == "WHEA" ? !HardwareGuide.Valid(row.type) : row.type != type) ||
                            !row.@ref.HasValue || row.@ref < 0 || string.IsNullOrEmpty(row.timeUtc) ||
                            !row.timeUtc.EndsWith("Z", StringComparison.Ordinal) ||
                            !DateTimeOffset.TryParseExact(row.timeUtc, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when) ||
                            when < now.AddDays(-7) || when > now ||
                            rows == null && !seenRows.Add(row.@ref.Value))
                        {
                            invalid = true; continue;
                        }
                        if (rows != null)
                        {
                            // WHEA rows are stored with the parsed time rewritten in round-trip
                            // form, so the later Parse calls read one uniform format.
                            rows.Add(new Observation { type = row.type, @ref = row.@ref, timeUtc = when.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) });
                            continue;
                        }
                        Valid.Add(row); Seen++;
                        // Latest follows the largest time, not the last row, and is kept in local
                        // time. The code is kept only in the range 1 to 0xFFFFFFFF, so a code of 0
                        // leaves LatestCode null.
                        if (!Latest.HasValue || when > Latest.Value)
                        {
                            Latest = when.ToLocalTime();
                            LatestCode = row.code.HasValue && row.code.Value > 0 && row.code.Value <= 0xFFFFFFFFL ? row.code : (long?)null;
                        }
                    }
                }
                if (rows != null)
                {
                    // The callback lets SelectEvidence add notes to the local detail copy, which
                    // the following checks and the coherence test then read.
                    List<Observation> selected = HardwareGuide.SelectEvidence(rows, (name) => { if (!detail.Contains(name)) detail += " " + name; });
                    if (detail.Contains("The 50-record WHEA limit omitted corrected events.")) problems.Add("50-record limit omitted corrected events");
                    if (detail.Contains("The 50-record WHEA limit omitted fatal events.")) problems.Add("50-record limit omitted fatal events");
                    if (detail.Contains("The 50-record WHEA limit omitted events with unknown severity.")) problems.Add("50-record limit omitted events of unknown severity");
                    if (detail.Contains("Conflicting WHEA event IDs for the same time and record number were omitted.")) problems.Add("conflicting hardware event IDs omitted");
                    // For WHEA, Seen counts only the selected evidence, not every valid row.
                    Seen = selected.Count;
                    if (Seen > 0)
                    {
                        // OrderByDescending is stable, so among equal priorities the first row in
                        // the selected order wins. Priority 3 counts as fatal and 1 as corrected;
                        // every other priority is reported later as unknown severity.
                        Observation priority = selected.OrderByDescending(e => HardwareGuide.Priority(e.type)).First();
                        PriorityType = priority.type; PriorityTime = DateTimeOffset.Parse(priority.timeUtc, CultureInfo.InvariantCulture).ToLocalTime();
                        // Latest is taken from the first selected row, not found by a maximum
                        // search.
                        Latest = DateTimeOffset.Parse(selected[0].timeUtc, CultureInfo.InvariantCulture).ToLocalTime();
                        Fatal = selected.Count(e => HardwareGuide.Priority(e.type) == 3);
                        Corrected = selected.Count(e => HardwareGuide.Priority(e.type) == 1);
                    }
                }
                if (invalid) problems.Add("invalid or duplicate records omitted");
                // A check is coherent when its status is ok with accepted rows or empty without,
                // and every returned event was accepted. Status ok with 4 events of which 3 passed
                // gives Seen 3 and an incoherent check, but the invalid note already explains it.
                bool coherent = check.status == (Seen > 0 ? "ok" : "empty") && check.events.Count == Seen;
                // The generic note is added only when no specific problem explains an incoherent
                // check or leftover detail text, so an unexplained gap still marks the count as
                // limited.
                if (problems.Count == 0 && (!coherent || detail.Length != 0)) problems.Add("incomplete check");
                Gaps = string.Join(", ", problems);
            }

            /// <summary>
            /// With Seen 2 this gives the label, then (2), then the latest local time. With no rows
            /// it says none available when limited and none found otherwise, and any gaps follow
            /// after a dash.
            /// </summary>
            internal string Describe(string label)
            {
                return label + (Seen > 0 ? " (" + Seen + "), latest " + Latest.Value.ToString("MMM d, h:mm tt 'UTC'zzz", CultureInfo.CurrentCulture) :
                    Limited ? " (none available)" : " (none found)") + (Limited ? " - " + Gaps : "") + ".";
            }
        }

        internal static HealthResult StabilityResult(DateTimeOffset now, Check[] checks)
        {
            // checks[0] must be the BugCheck result and checks[1] the KernelPower result; a
            // swapped pair fails the source test in Count and is reported as no usable source.
            Count bug = new Count(checks[0], "BugCheck", "bugcheck", now), unclean = new Count(checks[1], "KernelPower", "unclean", now);
            bool review = bug.Seen > 0 || unclean.Seen > 0;
            bool limited = bug.Limited || unclean.Limited;
            // Stop errors outrank unexpected shutdowns, which outrank a limited history.
            string status = bug.Seen > 0 ? "Windows recorded a stop error" : unclean.Seen > 0 ? "Unexpected shutdown recorded" :
                limited ? "Incomplete crash history" : "No crash or unexpected shutdown records";
            string finding = bug.Describe("Stop errors") + " " + unclean.Describe("Unexpected shutdowns");
            // The code is printed as eight uppercase hex digits, so 255 appears as 0x000000FF.
            if (bug.LatestCode.HasValue)
                finding += " Latest stop error code 0x" + bug.LatestCode.Value.ToString("X8", CultureInfo.InvariantCulture) + ".";
            else if (bug.Seen > 0) finding += " The latest stop error has no usable code.";
            if (unclean.Seen > 0) finding += " A shutdown may be logged at the next start. Two entries can describe one incident.";
            string next = review ? "Compare these times with what you saw. Use the crash guide with the time of the original problem." :
                limited ? "Use the crash guide for the specific time of a problem. A gap can hide an incident." :
                    "If it happens again, note the time and any code on screen for the crash guide.";
            // A usable stop code replaces whichever generic advice was chosen above.
            if (bug.LatestCode.HasValue)
                next = StopCodeGuide.Explain(bug.LatestCode) + " Use the crash guide to compare nearby records.";
            // Incident is the later of the two latest times.
            return new HealthResult("stability", State(review, limited), status, finding, next,
                "System log / 7 days / stop 1001, power 41", limited) { Incident = Latest(bug, unclean) };
        }

        internal static HealthResult HardwareResult(DateTimeOffset now, Check[] checks)
        {
            Count display = new Count(checks[0], "Display", "display", now), hardware = new Count(checks[1], "WHEA", "hardware", now);
            bool review = display.Seen > 0 || hardware.Seen > 0;
            bool limited = display.Limited || hardware.Limited;
            // A selected hardware event outranks a display recovery, and the label comes from the
            // highest-priority type.
            string status = hardware.Seen > 0 ? HardwareGuide.Label(hardware.PriorityType) : display.Seen > 0 ? "Display recovery recorded" :
                limited ? "Incomplete device history" : "No matching device events";
            string finding = display.Describe("Display recoveries") + " " + hardware.Describe("Selected hardware events");
            if (hardware.Seen > 0)
            {
                // Unknown severity is the remainder: with 5 selected, 1 fatal and 3 corrected, it
                // reports 1.
                if (hardware.Seen > 1) finding += " Fatal " + hardware.Fatal + ", corrected " + hardware.Corrected + ", unknown severity " + (hardware.Seen - hardware.Fatal - hardware.Corrected) + ".";
                // The pointer to the priority event appears only when its time differs from the
                // latest selected event.
                if (hardware.PriorityTime != hardware.Latest) finding += " Review the event at " + hardware.PriorityTime.Value.ToString("MMM d, h:mm tt 'UTC'zzz", CultureInfo.CurrentCulture) + " first.";
                finding += " " + HardwareGuide.Meaning(hardware.PriorityType);
            }
            string next = hardware.Seen > 0 ? HardwareGuide.Next(hardware.PriorityType) :
                display.Seen > 0 ? "Compare the time with any screen flicker or blackout. Use the crash guide if it happens again." :
                limited ? "If a problem returns, record its exact time and what you saw." :
                "No action based on these logs. This checks records only and cannot test individual parts.";
            // Incident prefers the priority hardware time and falls back to the latest display
            // recovery.
            return new HealthResult("hardware", State(review, limited), status, finding, next,
                "System log / 7 days / Display 4101, selected WHEA events", limited)
            { Incident = hardware.PriorityTime ?? display.Latest };
        }

        internal static HealthResult UpdateResult(DateTimeOffset now, Check[] checks)
        {
            Count failure = new Count(checks[0], "UpdateFailure", "updateFailure", now), installed = new Count(checks[1], "Update", "update", now);
            // A failure stays a candidate unless it has a real key and a success with the same key
            // was recorded later. Candidates are grouped by key, or by record number when the key
            // is missing or exactly unknown:, and only the newest in each group is kept, so three
            // failures of one update count once.
            List<Observation> candidates = failure.Valid.Where(f => f.UpdateKey == null || f.UpdateKey == "unknown:" || !installed.Valid.Any(i => i.UpdateKey == f.UpdateKey && DateTimeOffset.Parse(i.timeUtc, CultureInfo.InvariantCulture) > DateTimeOffset.Parse(f.timeUtc, CultureInfo.InvariantCulture)))
                .GroupBy(f => f.UpdateKey != null && f.UpdateKey != "unknown:" ? f.UpdateKey : "record:" + f.@ref.ToString()).Select(g => g.OrderByDescending(f => DateTimeOffset.Parse(f.timeUtc, CultureInfo.InvariantCulture)).First()).ToList();
            // Store app failures and unknown-key failures do not raise a review by themselves;
            // review needs at least one other candidate. With 3 candidates, one app: and one
            // unknown: key, 1 Windows failure remains and review is true.
            List<Observation> storeFailures = candidates.Where(f => (f.UpdateKey ?? "").StartsWith("app:", StringComparison.Ordinal)).ToList();
            int unknownFailures = candidates.Count(f => (f.UpdateKey ?? "").StartsWith("unknown:", StringComparison.Ordinal));
            bool review = candidates.Count > storeFailures.Count + unknownFailures;
            // Unclassified failures make the history limited even when both checks were complete.
            bool limited = failure.Limited || installed.Limited || unknownFailures > 0;
            string status = review ? "An update failed to install" : limited ? "Incomplete update history" :
                failure.Seen == 0 ? "No recorded installation failures" : "No unresolved Windows failures found";
            string finding = failure.Describe("Failed installations") + " " + installed.Describe("Successful installations");
            finding += review && installed.Seen > 0 ? " These records may refer to different updates." :
                " This history cannot tell if new updates are available.";
            // When every failure has a key, the generic finding is replaced by a breakdown by
            // kind; with no failures this branch is skipped.
            if (failure.Seen > 0 && failure.Valid.All(f => f.UpdateKey != null))
                finding = "Recent update history includes both Windows and app updates. " +
                    (review ? (candidates.Count - storeFailures.Count - unknownFailures) + " Windows update(s) failed without a later matching success. " : "") +
                    (candidates.Count == 0 ? "The failed items installed later. " : "") +
                    (storeFailures.Count == 0 ? "" : storeFailures.Count + " Microsoft Store app " + (storeFailures.Count == 1 ? "update" : "updates") + " didn't finish. " + (storeFailures.All(f => f.PackageBusy) ? "This often happens when the app is open. " : "")) +
                    (unknownFailures > 0 ? "Some failed updates could not be classified. " : "") +
                    (failure.Limited ? "Failure records: " + failure.Gaps + ". " : "") + (installed.Limited ? "Success records: " + installed.Gaps + ". " : "");
            string next = review ? "Find the failed item in Update history. Check whether that same update installed later. If it keeps failing, note the error code." :
                storeFailures.Count > 0 ? "Check Downloads in Microsoft Store. Save your work before closing any app." :
                "Open Windows Update in Settings to see whether anything is waiting.";
            return new HealthResult("updates", State(review, limited), status, finding, next,
                "System log / 7 days / Windows Update 20 and 19", limited);
        }

        /// <summary>
        /// Review wins over limited, so a card with both findings and gaps shows Review, not
        /// Unknown.
        /// </summary>
        private static HealthState State(bool review, bool limited)
        {
            return review ? HealthState.Review : limited ? HealthState.Unknown : HealthState.Clear;
        }
        /// <summary>
        /// Returns whichever latest time exists, or the larger of the two; on a tie the second is
        /// returned.
        /// </summary>
        private static DateTimeOffset? Latest(Count first, Count second)
        {
            return !first.Latest.HasValue ? second.Latest : !second.Latest.HasValue ? first.Latest :
                first.Latest.Value > second.Latest.Value ? first.Latest : second.Latest;
        }
    }
}
