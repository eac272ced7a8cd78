/*
 * Tests saving a check to a .tspcheck file, loading it back and comparing two checkups into
 * per-area differences. Report builds a live report with every scan key, so only the memory state,
 * its limited flag and the start time vary between cases. Compare takes the earlier and later
 * checkups, the current time, and a flag that the last test shows must be true.
 */
using System;
using System.IO;
using System.Linq;
using RenveZa.History;
using Xunit;

namespace RenveZa.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Battery is always not applicable, and every other area except memory is clear; only
        /// memory can carry the limited flag.
        /// </summary>
        private static HealthReport Report(DateTimeOffset started, HealthState memory, bool memoryLimited)
        {
            return new HealthReport(started, false, HealthScan.Keys.Select(k => new HealthResult(k,
                k == "memory" ? memory : k == "battery" ? HealthState.NotApplicable : HealthState.Clear, "b", "d", "n", "s", k == "memory" && memoryLimited)));
        }

        [Fact]
        public void CheckHistorySavesAndComparesWithASavedCheck()
        {
            // A unique name under C:\ keeps runs apart, and the finally block deletes the file
            // whatever happens.
            string path = @"C:\renveza-history-" + Guid.NewGuid().ToString("N") + ".tspcheck";
            DateTimeOffset now = DateTimeOffset.UtcNow;
            try
            {
                LocalCheckup.Save(Report(now.AddDays(-10), HealthState.Clear, false), path);
                Checkup earlier = LocalCheckup.Load(path);
                // Only whole seconds are compared, so the file must keep the start time to at
                // least second precision.
                Assert.Equal(now.AddDays(-10).UtcTicks / TimeSpan.TicksPerSecond, earlier.StartedUtc.UtcTicks / TimeSpan.TicksPerSecond);
                var differences = Checkup.Compare(earlier, LocalCheckup.FromReport(Report(now.AddHours(-1), HealthState.Review, false)), now, true);
                string text = HistoryWindow.Describe(differences);
                // Memory moved from clear to review, which Describe prints as different; a
                // not-applicable area is withheld rather than compared.
                Assert.Contains("Memory use:  earlier No alert,  later Review  -  different", text);
                Assert.Contains("Drive space:  earlier No alert,  later No alert  -  same", text);
                Assert.Contains("Battery & power:  earlier Not applicable,  later Not applicable  -  withheld: not applicable", text);
            }
            finally { File.Delete(Path.GetFullPath(path)); }
        }

        [Fact]
        public void LimitedResultsAreSavedAsMissingCoverage()
        {
            Checkup limited = LocalCheckup.FromReport(Report(DateTimeOffset.UtcNow.AddDays(-10), HealthState.Clear, true));
            // Clear with limited coverage is encoded as Incomplete, and Review with limited
            // coverage as LimitedReview.
            Assert.Contains("memory=Incomplete", limited.Encode());
            Checkup review = LocalCheckup.FromReport(Report(DateTimeOffset.UtcNow.AddDays(-1), HealthState.Review, true));
            Assert.Contains("memory=LimitedReview", review.Encode());
            Difference memory = Checkup.Compare(limited, LocalCheckup.FromReport(Report(DateTimeOffset.UtcNow.AddHours(-1), HealthState.Clear, false)), DateTimeOffset.UtcNow, true)
                .Single(d => d.Key == "memory");
            // The earlier memory result was incomplete, so the comparison is withheld with
            // MissingCoverage as its reason.
            Assert.Equal(Comparison.Withheld, memory.Result);
            Assert.Equal(Limits.MissingCoverage, memory.Reasons);
        }

        [Fact]
        public void CompareRefusesOldChecksAndUnconfirmedComputers()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Checkup later = LocalCheckup.FromReport(Report(now.AddHours(-1), HealthState.Clear, false));
            // Refused cases: an earlier check 31 days old, the flag set to false, and the two
            // checkups passed in reversed order.
            Assert.Throws<ArgumentException>(() => Checkup.Compare(LocalCheckup.FromReport(Report(now.AddDays(-31), HealthState.Clear, false)), later, now, true));
            Assert.Throws<ArgumentException>(() => Checkup.Compare(LocalCheckup.FromReport(Report(now.AddDays(-2), HealthState.Clear, false)), later, now, false));
            Assert.Throws<ArgumentException>(() => Checkup.Compare(later, LocalCheckup.FromReport(Report(now.AddDays(-2), HealthState.Clear, false)), now, true));
            // Checks three days and one hour old are accepted. Stability is marked SharedWindow,
            // while storage compares as the same label.
            var overlap = Checkup.Compare(LocalCheckup.FromReport(Report(now.AddDays(-3), HealthState.Clear, false)), later, now, true);
            Assert.Equal(Limits.SharedWindow, overlap.Single(d => d.Key == "stability").Reasons);
            Assert.Equal(Comparison.SameLabel, overlap.Single(d => d.Key == "storage").Result);
            // Saving refuses the fictional report, and also a live report sent to a path without a
            // drive letter.
            Assert.Throws<ArgumentException>(() => LocalCheckup.Save(HealthReport.Fictional(), @"C:\x.tspcheck"));
            Assert.Throws<ArgumentException>(() => LocalCheckup.Save(later == null ? null : Report(now, HealthState.Clear, false), "/tmp/x.tspcheck"));
        }
    }
}
