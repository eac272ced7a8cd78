/*
 * Tests the health check: a full scan against WMI and event log data, saving its summary, and the
 * per-area rules for memory, battery, storage and drive space. The scan test gives Host a Disks
 * namespace plus System and Application events dated relative to now. It checks both the results
 * and the keys reported through the progress callback. The other tests call HealthBasics,
 * HealthResult and DrivesInventory directly with chosen numbers, so each threshold can be pinned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenveZa.History;
using Xunit;

namespace RenveZa.Tests
{
    public class HealthTests
    {
        /// <summary>
        /// C: is the system drive, with 5 GiB free of 100 GiB. D: is roomy and E: has another drive
        /// type, so only C: should decide storage.
        /// </summary>
        private static readonly string Disks = Host.Space(@"root\cimv2",
            Host.Class("Win32_OperatingSystem", "SystemDrive:string", "SystemDrive='C:'"),
            Host.Class("Win32_LogicalDisk", "DeviceID:string,DriveType:uint32,FreeSpace:uint64,Size:uint64",
                "DeviceID='D:' DriveType='3' FreeSpace='400000000000' Size='500000000000'",
                "DeviceID='C:' DriveType='3' FreeSpace='5368709120' Size='107374182400'",
                "DeviceID='E:' DriveType='2' FreeSpace='1' Size='2'"));

        [Fact]
        public void PcCheckReadsSixResultsFromTheHost()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            using (new Host().Wmi(Disks).Channel("System",
                Host.Event("Microsoft-Windows-Kernel-General", 12, now.AddDays(-10), 1),
                Host.Event("Display", 4101, now.AddHours(-30), 2),
                Host.Event("Microsoft-Windows-WHEA-Logger", 18, now.AddHours(-26), 3),
                Host.Event("Microsoft-Windows-Kernel-Power", 41, now.AddHours(-25), 4, data: "<Data Name='BugcheckCode'>159</Data>"),
                Host.Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, now.AddHours(-24), 5, data: "<Data Name='param1'>0x0000009f (0x3)</Data>"),
                Host.Event("Microsoft-Windows-WindowsUpdateClient", 20, now.AddHours(-5), 6, data: "<Data Name='errorCode'>0x80070002</Data><Data Name='updateTitle'>Security Update KB5000001</Data>"))
                .Channel("Application", Host.Event("Application Error", 1000, now.AddDays(-9), 7, "Application")))
            {
                var returned = new List<string>();
                // Run is awaited through Result, and the callback collects each result's key as it
                // arrives.
                HealthReport report = new HealthScan().Run(CancellationToken.None, r => returned.Add(r.Key)).Result;
                // Sorting both sides shows that the reported keys match HealthScan.Keys exactly,
                // whatever order the results arrived in.
                Assert.Equal(HealthScan.Keys.OrderBy(k => k), returned.OrderBy(k => k));
                Func<string, HealthResult> item = key => report.Items.Single(r => r.Key == key);
                // 5368709120 bytes is exactly 5 GiB, shown as a whole number.
                Assert.Equal("5 GiB free on C:", item("storage").Brief);
                Assert.Equal(HealthState.Review, item("storage").State);
                Assert.Equal("Windows recorded a stop error", item("stability").Brief);
                // BugcheckCode 159 is 0x9F, written in the detail as eight upper-case hex digits.
                Assert.Contains("0x0000009F", item("stability").Detail);
                // The incident time is that of the error report 24 hours ago, not the power record
                // an hour earlier. Comparing Unix seconds ignores sub-second differences.
                Assert.Equal(now.AddHours(-24).ToUnixTimeSeconds(), item("stability").Incident.Value.ToUnixTimeSeconds());
                Assert.Equal("Fatal processor error", item("hardware").Brief);
                Assert.Equal("An update failed to install", item("updates").Brief);
                Assert.EndsWith("GiB available", item("memory").Brief);
                // Memory and battery are not in this list; only the four areas with planted
                // records must be Review.
                Assert.All(new[] { "storage", "stability", "hardware", "updates" }, key => Assert.Equal(HealthState.Review, item(key).State));
            }
        }

        [Fact]
        public void SaveSummaryWritesTheReportAsText()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            HealthReport report = HealthReport.Fictional();
            // The extension check ignores case, so .TXT is accepted, and the file holds exactly
            // the summary text.
            report.Save(Path.Combine(folder, "check.TXT"));
            Assert.Equal(report.Summary(), File.ReadAllText(Path.Combine(folder, "check.TXT")));
            // Any other extension is refused with InvalidDataException. Single then confirms that
            // only the first file exists.
            Assert.Throws<InvalidDataException>(() => report.Save(Path.Combine(folder, "check.doc")));
            Assert.Single(Directory.GetFiles(folder));
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(0, false, "No alert")]
        [InlineData(0, true, "Incomplete")]
        [InlineData(1, false, "Review")]
        [InlineData(1, true, "Limited review")]
        [InlineData(2, false, "Incomplete")]
        [InlineData(3, false, "Not applicable")]
        public void StatusWordFollowsStateAndCoverage(int state, bool limited, string word)
        {
            // The integer is cast to HealthState. The limited flag turns 0 into Incomplete and 1
            // into Limited review, while 2 and 3 are tested only without it.
            Assert.Equal(word, new HealthResult("memory", (HealthState)state, "b", "d", "n", "s", limited).Status);
        }

        [Fact]
        public void MemoryIsReviewedFromNinetyPercentLoad()
        {
            // 89 percent load stays clear; review starts at 90.
            Assert.Equal(HealthState.Clear, HealthBasics.MemoryResult(89, 8UL << 30, 16UL << 30).State);
            // 2UL << 30 and 16UL << 30 are 2 and 16 GiB, which the brief prints as whole numbers.
            HealthResult high = HealthBasics.MemoryResult(90, 2UL << 30, 16UL << 30);
            Assert.Equal(HealthState.Review, high.State);
            Assert.Equal("2 of 16 GiB available", high.Brief);
        }

        [Fact]
        public void BatteryStatesFollowThePowerStatus()
        {
            // A first value of 128 gives NotApplicable with a no-battery brief.
            Assert.Equal(HealthState.NotApplicable, HealthBasics.BatteryResult(128, 255, 1).State);
            Assert.Equal("No battery reported", HealthBasics.BatteryResult(128, 255, 1).Brief);
            // All three values at 255 give Unknown.
            Assert.Equal(HealthState.Unknown, HealthBasics.BatteryResult(255, 255, 255).State);
            // A first value of 2 with 20 and 0 gives Review, while 0 with 21 and 0 below stays
            // Clear. With flag 8 added, 15 and a third value of 1 is Clear and reads as charging.
            Assert.Equal(HealthState.Review, HealthBasics.BatteryResult(2, 20, 0).State);
            Assert.Equal(HealthState.Clear, HealthBasics.BatteryResult(2 | 8, 15, 1).State);
            Assert.Equal(HealthState.Clear, HealthBasics.BatteryResult(0, 21, 0).State);
            Assert.Equal("15% charged, charging", HealthBasics.BatteryResult(2 | 8, 15, 1).Brief);
        }

        [Fact]
        public void StorageLooksAtTheWindowsDriveOnly()
        {
            var volumes = new[] {
                new DrivesInventory.Volume { Letter = "C", Free = 50L << 30, Total = 100L << 30 },
                new DrivesInventory.Volume { Letter = "D", Free = 1L << 30, Total = 100L << 30 } };
            // Only the requested letter is examined: C at 50 percent free is clear, D at 1 of 100
            // GiB needs review, and a letter with no volume is Unknown.
            Assert.Equal(HealthState.Clear, HealthBasics.StorageResult("C:", volumes).State);
            Assert.Equal(HealthState.Review, HealthBasics.StorageResult("D:", volumes).State);
            Assert.Equal(HealthState.Unknown, HealthBasics.StorageResult("E:", volumes).State);
        }

        [Fact]
        public void SpaceReviewNeedsUnderTenPercentOfAKnownCapacity()
        {
            // 9 of 100 is under ten percent; exactly 10 is not, so the test is strict.
            Assert.True(new DrivesInventory.Volume { Free = 9, Total = 100 }.NeedsSpaceReview);
            Assert.False(new DrivesInventory.Volume { Free = 10, Total = 100 }.NeedsSpaceReview);
            // An unknown total never triggers review.
            Assert.False(new DrivesInventory.Volume { Free = 0, Total = null }.NeedsSpaceReview);
            // Free space above the total makes the capacity unusable.
            Assert.False(new DrivesInventory.Volume { Free = 200, Total = 100 }.HasUsableCapacity);
            // A zero total does not trigger review either.
            Assert.False(new DrivesInventory.Volume { Free = 0, Total = 0 }.NeedsSpaceReview);
        }

        [Fact]
        public void MediaForFallsBackWhenTheLetterIsNotMatched()
        {
            var media = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "C", DrivesInventory.SolidState } };
            // The lookup ignores case because the dictionary was built with OrdinalIgnoreCase.
            Assert.Equal(DrivesInventory.SolidState, DrivesInventory.MediaFor("c", media, "Not identified"));
            Assert.Equal("Not identified", DrivesInventory.MediaFor("D", media, "Not identified"));
            // A null map, before media has been read, returns the fallback text.
            Assert.Equal("Checking...", DrivesInventory.MediaFor("C", null, "Checking..."));
        }
    }
}
