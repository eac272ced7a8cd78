/*
 * Tests the evidence rules that turn a collected Snapshot into an Assessment, refuse snapshots
 * that do not hold together, trim WHEA records and choose an urgent first action. Row and Live
 * build consistent inputs: every row falls inside the one-hour window that Live declares. That way
 * each test changes only the one thing it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RenveZa.Tests
{
    public class EvidenceRuleTests
    {
        /// <summary>
        /// Each row is stamped at the given minute past 10:00 UTC in round-trip form. A larger
        /// minute means a newer record, and minutes must stay below 60.
        /// </summary>
        private static Observation Row(string type, int minute, long record, long? code = null)
        {
            return new Observation { type = type, timeUtc = new DateTime(2026, 5, 1, 10, minute, 0, DateTimeKind.Utc).ToString("o"), @ref = record, code = code };
        }

        /// <summary>
        /// Builds a schema version 2 live snapshot whose window runs from 10:00 to 11:00 UTC,
        /// collected five minutes after the window closed.
        /// </summary>
        private static Snapshot Live(params Check[] checks)
        {
            var snapshot = new Snapshot { schemaVersion = 2, origin = "live", startUtc = "2026-05-01T10:00:00.0000000Z",
                endUtc = "2026-05-01T11:00:00.0000000Z", collectedUtc = "2026-05-01T11:05:00.0000000Z" };
            snapshot.checks.AddRange(checks);
            return snapshot;
        }

        [Fact]
        public void AssessGivesCoveragePerCheckAndTheNewestOrMostSeriousRecords()
        {
            // Five crash rows at minutes 1 to 5, each with a record number equal to its minute.
            Check crashes = new Check { source = "BugCheck", status = "ok", events = Enumerable.Range(1, 5).Select(i => Row("bugcheck", i, i)).ToList() };
            Check hardware = new Check { source = "WHEA", status = "partial", detail = "Note.", events = { Row("hardware19", 30, 20), Row("hardware18", 10, 21), Row("hardware47", 40, 22) } };
            Check denied = new Check { source = "Display", status = "denied", detail = "System event query did not complete (denied)." };
            // The denied check carries no events, so it gets coverage but no finding.
            Assessment assessment = Core.Assess(Live(crashes, hardware, denied));
            // Coverage keeps the checks in snapshot order, one entry per check, each with the
            // count of its rows.
            Assert.Equal(new[] { "BugCheck", "WHEA", "Display" }, assessment.coverage.Select(c => c.source));
            Assert.Equal(new[] { 5, 3, 0 }, assessment.coverage.Select(c => c.count));
            // A denied status is explained with a fixed prefix placed ahead of the check's own
            // detail.
            Assert.Equal("Access was denied. This source could not be assessed. System event query did not complete (denied).", assessment.coverage[2].detail);
            Assert.EndsWith(" Note.", assessment.coverage[1].detail);
            Assert.Equal(2, assessment.findings.Count);
            // Crash evidence is the newest three rows: records 5, 4 and 3, at the latest minutes.
            Assert.Equal(new long?[] { 5, 4, 3 }, assessment.findings[0].evidence.Select(e => e.@ref));
            // WHEA evidence is ranked by seriousness, not time. hardware18 ranks first, and
            // hardware19 comes last even though it is not the oldest.
            Assert.Equal(new[] { "hardware18", "hardware47", "hardware19" }, assessment.findings[1].evidence.Select(e => e.HardwareType));
            Snapshot older = Live(hardware); older.schemaVersion = 1;
            // With schema version 1 the same rows are ordered only by time, newest first: record
            // 22 at minute 40, then 20 at minute 30, then 21 at minute 10.
            Assert.Equal(new long?[] { 22, 20, 21 }, Core.Assess(older).findings[0].evidence.Select(e => e.@ref));
        }

        [Theory]
        [InlineData("origin")]
        [InlineData("status")]
        [InlineData("time")]
        [InlineData("window")]
        [InlineData("twice")]
        public void NormalizeRefusesEvidenceThatDoesNotHoldTogether(string fault)
        {
            // The unmodified snapshot passes, so each fault below is the only cause of its
            // refusal.
            Snapshot snapshot = Live(new Check { source = "BugCheck", status = "ok", events = { Row("bugcheck", 5, 1) } });
            Assert.Equal("BugCheck", Rules.Normalize(snapshot).checks.Single().source);
            // The faults are an origin other than live, an unknown status, a time that cannot be
            // parsed, a window that ends where it starts, and a second check with the same source.
            switch (fault)
            {
                case "origin": snapshot.origin = "remote"; break;
                case "status": snapshot.checks[0].status = "fine"; break;
                case "time": snapshot.checks[0].events[0].timeUtc = "yesterday"; break;
                case "window": snapshot.endUtc = snapshot.startUtc; break;
                default: snapshot.checks.Add(new Check { source = "BugCheck", status = "empty" }); break;
            }
            Assert.Throws<InvalidDataException>(() => Rules.Normalize(snapshot));
        }

        [Fact]
        public void SelectEvidenceDropsConflictsAndKeepsTheFiftyMostSerious()
        {
            var notes = new List<string>();
            // The two identical hardware19 rows collapse into one. The hardware17 and hardware47
            // rows share a time and record 2 but disagree on type, so both are dropped and one
            // note is written.
            var rows = new List<Observation> { Row("hardware19", 1, 1), Row("hardware19", 1, 1), Row("hardware17", 2, 2), Row("hardware47", 2, 2) };
            List<Observation> kept = HardwareGuide.SelectEvidence(rows, notes.Add);
            Assert.Equal(new long?[] { 1 }, kept.Select(r => r.@ref));
            Assert.Equal(new[] { "Conflicting WHEA event IDs for the same time and record number were omitted." }, notes);

            notes.Clear();
            // Rows 0 to 4 are hardware18, 5 to 44 are hardware19 and 45 to 54 are hardware1, 55 in
            // all, with minute and record equal to the index.
            rows = Enumerable.Range(0, 55).Select(i => Row(i < 5 ? "hardware18" : i < 45 ? "hardware19" : "hardware1", i, i)).ToList();
            kept = HardwareGuide.SelectEvidence(rows, notes.Add);
            // Keeping 50 of 55 drops five rows. All 5 hardware18 and all 10 hardware1 rows
            // survive, so the five dropped are hardware19 and 35 of those remain.
            Assert.Equal(50, kept.Count);
            Assert.Equal(5, kept.Count(r => r.type == "hardware18"));
            Assert.Equal(10, kept.Count(r => r.type == "hardware1"));
            // The kept rows come back newest first.
            Assert.Equal(kept.OrderByDescending(r => r.timeUtc), kept);
            Assert.Equal(new[] { "The 50-record WHEA limit omitted corrected events." }, notes);
            // hardware18 ranks 3 and hardware19 ranks 1, while the bare prefix with no number
            // falls between them at 2.
            Assert.Equal(3, HardwareGuide.Priority("hardware18"));
            Assert.Equal(1, HardwareGuide.Priority("hardware19"));
            Assert.Equal(2, HardwareGuide.Priority("hardware"));
        }

        [Fact]
        public void PriorityActionPutsFilesFirstOnlyForUrgentRecords()
        {
            Snapshot snapshot = Live(new Check { source = "AppCrash", status = "ok", events = { Row("crash", 3, 1) } },
                new Check { source = "DiskError", status = "empty" });
            // An app crash alone produces no priority action.
            Assert.Null(IncidentGuide.PriorityAction(snapshot));
            snapshot.checks[1].events.Add(Row("disk", 4, 2));
            // One disk row in DiskError makes the action about protecting files, and the incident
            // summary carries that advice.
            Assert.StartsWith("Windows recorded disk bad block records", IncidentGuide.PriorityAction(snapshot));
            Assert.Contains("Protect your files first", IncidentPage.Summary(snapshot, "My PC froze", new DateTimeOffset(2026, 5, 1, 10, 5, 0, TimeSpan.Zero)));
        }
    }
}
