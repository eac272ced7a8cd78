/*
 * Tests RestartReview's rule for matching a later restart to the incident, its wording when
 * startup records are missing or fail to read, LateDumpReview's conditions and ordering, decoding
 * of the previous shutdown time, and the range picker's checks. Rows arrive through delegates
 * rather than event logs, so these tests need no Host.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace RenveZa.Tests
{
    public class RestartRuleTests
    {
        private static readonly DateTimeOffset Incident = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

        private static RestartReview Review(params RestartReview.Row[] rows)
        {
            // Every window asked for gets the same rows, and the current time is two days after
            // the incident.
            return RestartReview.Check(Incident, Incident.AddDays(2), (from, to) => rows);
        }

        [Fact]
        public void ShutdownWithinFiveMinutesReportedAtTheFirstStartupMatches()
        {
            // A startup at 10 minutes is followed by a 6008 row at 11 minutes that reports a
            // shutdown at 4 minutes, together with a 41 row carrying code 0x50. Through is one day
            // after the incident even though the current time is two days after.
            RestartReview match = Review(new RestartReview.Row(12, Incident.AddMinutes(10), null, null),
                new RestartReview.Row(6008, Incident.AddMinutes(11), Incident.AddMinutes(4), null),
                new RestartReview.Row(41, Incident.AddMinutes(11), null, 0x50));
            Assert.True(match.Match);
            Assert.False(match.NoBootEvidence);
            Assert.Equal(new[] { 0x50L }, match.Codes);
            Assert.Equal(Incident.AddDays(1), match.Through);

            // A shutdown reported at 6 minutes is more than five minutes after the incident, so no
            // match is made, but Previous still reports it.
            RestartReview far = Review(new RestartReview.Row(12, Incident.AddMinutes(10), null, null),
                new RestartReview.Row(6008, Incident.AddMinutes(11), Incident.AddMinutes(6), null));
            Assert.False(far.Match);
            Assert.Equal(Incident.AddMinutes(6), far.Previous);
            // Here the 6008 row comes six minutes after the startup, not one minute after, and
            // that fails even though its shutdown time is only 1 minute past the incident.
            RestartReview late = Review(new RestartReview.Row(12, Incident.AddMinutes(10), null, null),
                new RestartReview.Row(6008, Incident.AddMinutes(16), Incident.AddMinutes(1), null));
            Assert.False(late.Match);
        }

        [Fact]
        public void NoStartupRecordMeansNoBootEvidence()
        {
            RestartReview none = RestartReview.Check(Incident, Incident.AddHours(2), (from, to) => new RestartReview.Row[0]);
            Assert.True(none.NoBootEvidence);
            Assert.False(none.Match);
            // When the current time is two hours after the incident, Through stops at the current
            // time.
            Assert.Equal(Incident.AddHours(2), none.Through);
            Assert.StartsWith("No startup record was found", none.Text);
        }

        /// <summary>
        /// One startup row is yielded before the enumeration throws, so the read fails partway
        /// through.
        /// </summary>
        private static IEnumerable<RestartReview.Row> Failing()
        {
            yield return new RestartReview.Row(12, Incident.AddMinutes(2), null, null);
            throw new UnauthorizedAccessException();
        }

        [Fact]
        public void AFailedReadBecomesWordingNotACrash()
        {
            RestartReview review = RestartReview.Check(Incident, Incident.AddDays(2), (from, to) => Failing());
            Assert.StartsWith("The check for a later restart could not finish. Windows denied access to its startup records.", review.Text);
            // The row yielded before the failure is kept.
            Assert.Single(review.Rows);
            // Only the window that starts at the incident fails. The evidence text reports that
            // part as unread and still counts the startup it got.
            RestartReview.RangeEvidence range = RestartReview.Range(Incident, Incident.AddDays(2), (from, to) => from == Incident ? Failing() : new RestartReview.Row[0]);
            Assert.Contains("Not read from ", range.EvidenceText());
            Assert.Contains("Startups 1, clean shutdowns 0, unexpected shutdowns 0.", range.EvidenceText());
        }

        /// <summary>A source's records, one for each minute after the incident.</summary>
        private static Check Records(string source, params int[] minutes)
        {
            // Each minute becomes one dump observation whose ref equals the minute.
            var check = new Check { source = source, status = "ok" };
            foreach (int minute in minutes)
                check.events.Add(new Observation { type = "dump", timeUtc = Incident.AddMinutes(minute).UtcDateTime.ToString("o"), @ref = minute });
            return check;
        }

        [Fact]
        public void LateCrashFilesAreReadOnlyWithoutStartupOrCrashRecordsAndListedEarliestFirst()
        {
            var live = new Snapshot { origin = "live", checks = { Records("AppCrash", 1) } };
            var crashed = new Snapshot { origin = "live", checks = { Records("KernelPower", 1) } };
            RestartReview none = RestartReview.Check(Incident, Incident.AddHours(2), (from, to) => new RestartReview.Row[0]);
            Func<DateTimeOffset, DateTimeOffset, Check> dumps = (from, to) => Records("DumpMetadata", 40, 15);
            // A startup row gives the review boot evidence, so no crash files are looked for.
            Assert.Null(LateDumpReview.Find(live, "My PC froze", Incident, Review(new RestartReview.Row(12, Incident.AddMinutes(10), null, null)), dumps));
            // A KernelPower record in the snapshot also prevents the search, even with no startup
            // evidence.
            Assert.Null(LateDumpReview.Find(crashed, "My PC froze", Incident, none, dumps));

            LateDumpReview found = LateDumpReview.Find(live, "My PC froze", Incident, none, dumps);
            Func<int, int> line = minute => found.Text.IndexOf(Incident.AddMinutes(minute).ToLocalTime()
                .ToString("MMM d, yyyy h:mm:ss tt 'UTC'zzz", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
            Assert.True(found.HasTimes);
            // The reader gives minute 40 before minute 15, but the text lists minute 15 first.
            Assert.InRange(line(15), 0, line(40) - 1);
            Assert.EndsWith(" Later timestamps could not be checked completely.",
                LateDumpReview.Find(live, "My PC froze", Incident, none, (from, to) => { throw new UnauthorizedAccessException(); }).Text);
            Assert.EndsWith(" No later timestamp was found in the locations checked. A freeze can leave no crash file.",
                LateDumpReview.Find(live, "My PC froze", Incident, none, (from, to) => new Check { source = "DumpMetadata", status = "empty" }).Text);
        }

        [Fact]
        public void PreviousShutdownRefusesUnusableValues()
        {
            // The zone is UTC+1, with one hour of daylight time from the last Sunday of March at
            // 02:00 to the last Sunday of October at 03:00. In 2026 those Sundays are March 29 and
            // October 25.
            var zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(1), "Test", "Test", "Test", new[] {
                TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday)) });
            // The first 16 bytes hold the SYSTEMTIME fields, with day of week 0 and 5 seconds; the
            // rest of the 32 bytes stays zero, so a longer buffer is still read.
            Func<int, int, int, int, byte[]> time = (month, day, hour, minute) => {
                var data = new byte[32];
                int[] parts = { 2026, month, 0, day, hour, minute, 5, 0 };
                for (int i = 0; i < 8; i++) BitConverter.GetBytes((ushort)parts[i]).CopyTo(data, i * 2);
                return data;
            };
            // June 1 falls within daylight time, so 11:30:05 local gets a +2 hour offset.
            Assert.Equal(new DateTimeOffset(2026, 6, 1, 11, 30, 5, TimeSpan.FromHours(2)), RestartReview.PreviousShutdown(time(6, 1, 11, 30), zone));
            Assert.Null(RestartReview.PreviousShutdown(null, zone));
            Assert.Null(RestartReview.PreviousShutdown("2026-06-01", zone));
            Assert.Null(RestartReview.PreviousShutdown(new byte[15], zone));
            Assert.Null(RestartReview.PreviousShutdown(time(13, 1, 11, 30), zone));
            // February 30 does not exist, so it is refused along with month 13.
            Assert.Null(RestartReview.PreviousShutdown(time(2, 30, 11, 30), zone));
            // 02:30 on March 29 falls in the skipped spring hour, and 02:30 on October 25 happens
            // twice. Both are refused.
            Assert.Null(RestartReview.PreviousShutdown(time(3, 29, 2, 30), zone));
            Assert.Null(RestartReview.PreviousShutdown(time(10, 25, 2, 30), zone));
        }

        [Fact]
        public void RangeResolveRefusesReversedAndFutureRanges()
        {
            using (var picker = new ReviewRangePicker("range"))
            {
                int changes = 0;
                picker.RangeChanged += (s, e) => changes++;
                DateTimePicker start = Host.Find<DateTimePicker>(picker, "rangeStart"), end = Host.Find<DateTimePicker>(picker, "rangeEnd");
                DateTime now = DateTime.Now;
                start.Value = now.AddHours(-3); end.Value = now.AddHours(-1);
                // Each value set raises RangeChanged once.
                Assert.Equal(2, changes);
                DateTimeOffset from, to;
                Assert.Null(picker.Resolve(DateTimeOffset.Now, out from, out to));
                Assert.Equal(now.AddHours(-1).Minute, to.LocalDateTime.Minute);
                // The resolved end is cut to the whole minute.
                Assert.Equal(0, to.Second);
                start.Value = now.AddHours(-1);
                // A start equal to the end is refused.
                Assert.Equal("Choose a start that comes before the end.", picker.Resolve(DateTimeOffset.Now, out from, out to));
                start.Value = now.AddHours(-3); end.Value = now.AddHours(2);
                Assert.Equal("Choose a range that ends at or before the current time.", picker.Resolve(DateTimeOffset.Now, out from, out to));
            }
        }
    }
}
