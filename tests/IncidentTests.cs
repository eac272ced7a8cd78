using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RenveZa.Tests
{
    public class IncidentTests
    {
        private static readonly DateTimeOffset Incident = new DateTimeOffset(2026, 3, 4, 21, 40, 0, TimeSpan.Zero);

        /// <summary>A stop error at the reported time, the shutdown and startup records written at the next start, and a corrected hardware error.</summary>
        private static Host Crash()
        {
            // Sixteen bytes hold eight 16-bit fields in the Windows SYSTEMTIME order: year, month,
            // day of week, day, hour, minute, second, milliseconds.
            byte[] local = new byte[16];
            // The shutdown time in record 106 is local clock time, so the incident plus 12 seconds
            // is converted to local here. Test 120 expects exactly this instant back as the
            // previous shutdown.
            DateTime stop = Incident.AddSeconds(12).ToLocalTime().DateTime;
            int[] parts = { stop.Year, stop.Month, (int)stop.DayOfWeek, stop.Day, stop.Hour, stop.Minute, stop.Second, 0 };
            for (int i = 0; i < 8; i++) BitConverter.GetBytes((ushort)parts[i]).CopyTo(local, i * 2);
            // Records 101 to 107 fall within 30 minutes before and 10 minutes after the incident.
            // Records 100 and 200 are two days earlier, so they lie outside every window these
            // tests read. The bugcheck value 159 is 0x9F in decimal.
            return new Host().Channel("System",
                Host.Event("Microsoft-Windows-Kernel-General", 12, Incident.AddDays(-2), 100),
                Host.Event("Display", 4101, Incident.AddSeconds(-100), 101),
                Host.Event("Microsoft-Windows-WHEA-Logger", 19, Incident.AddSeconds(-70), 102),
                Host.Event("Microsoft-Windows-Kernel-General", 13, Incident.AddMinutes(-20), 103),
                Host.Event("Microsoft-Windows-Kernel-General", 12, Incident.AddMinutes(3), 104),
                Host.Event("Microsoft-Windows-Kernel-Power", 41, Incident.AddMinutes(3).AddSeconds(15), 105, data: "<Data Name='BugcheckCode'>159</Data>"),
                Host.Event("EventLog", 6008, Incident.AddMinutes(3).AddSeconds(18), 106, data: "<Binary>" + BitConverter.ToString(local).Replace("-", "") + "</Binary>"),
                Host.Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, Incident.AddMinutes(4), 107, data: "<Data Name='param1'>0x0000009f (0x3)</Data>"))
                .Channel("Application", Host.Event("Application Error", 1000, Incident.AddDays(-2), 200, "Application"));
        }

        [Fact]
        public void IncidentReviewListsTheRecordsAndTheDelayedRestart()
        {
            using (Crash())
            {
                DateTimeOffset now = Incident.AddHours(30);
                // The 40-minute capture window takes in records 101 to 107.
                Snapshot captured = Collector.Capture(Incident.AddMinutes(-30), Incident.AddMinutes(10));
                RestartReview later = RestartReview.Check(Incident, now, (a, b) => Collector.ReadRestarts(a, b));
                string text = IncidentPage.SummaryWithStartup(captured, "My PC restarted unexpectedly", Incident, null, null, later, null);
                Assert.True(later.Match);
                // The match comes from record 106's encoded shutdown at incident plus 12 seconds,
                // which is within five minutes of the reported time.
                Assert.Equal(Incident.AddSeconds(12), later.Previous);
                // Removing carriage returns lets the check pass whichever line ending the summary
                // uses.
                Assert.Contains("Separate check for a delayed restart\n" + later.Text, text.Replace("\r", ""));
                Assert.Contains("stopped unexpectedly at " + IncidentPage.ClockStamp(Incident.ToLocalTime()), later.Text);
                Assert.Contains("Corrected processor error. ", text);
                Assert.Contains("Windows recorded a display recovery.", text);
                // The stop code from record 107's param1 appears as eight uppercase hex digits
                // after 0x.
                Assert.Contains("record 107, stop code 0x0000009F", text);
                // Record 102 is the only hardware error in the channel, so the count reads 1 of 1.
                Assert.Contains("Hardware error records (1 of 1 shown, most serious first)", text);
                // The restart check already explains 0x9F, so the page's own code list leaves it out.
                Assert.DoesNotContain("What the codes mean", text);
            }
        }

        [Fact]
        public void CustomRangeListsItsRecordsAndRestartEvidence()
        {
            using (Crash())
            {
                // A window of one hour either side keeps records 101 to 107 and leaves out records
                // 100 and 200.
                DateTimeOffset start = Incident.AddHours(-1), end = Incident.AddHours(1);
                Snapshot captured = Collector.CaptureRange(start, end);
                string text = IncidentPage.RangeSummary(captured, "My PC froze", start, end);
                Assert.StartsWith(CaseHandoff.RangeHeading("My PC froze", start, end), text);
                // Record 104 is the startup, record 103 the clean shutdown, and the Kernel-Power
                // 41 record the unexpected shutdown.
                Assert.Contains("Startups 1, clean shutdowns 1, unexpected shutdowns 1.", text);
                Assert.Contains("4 records available", text);
                Assert.Contains("Windows crash records (1)   |   Unexpected shutdown records (1)   |   Display recovery records (1)   |   Hardware error records (1)", text);
                Assert.Contains("Corrected processor error, record 102", text);
                Assert.Contains("Windows stop error, stop code 0x0000009F, record 107", text);
                // An end that differs from the captured range by one minute makes the summary
                // throw rather than describe the snapshot as belonging to that range.
                Assert.Throws<InvalidDataException>(() => IncidentPage.RangeSummary(captured, "My PC froze", start, end.AddMinutes(1)));
            }
        }

        [Fact]
        public void FictionalExamplesShowTheirSummaries()
        {
            // The page built with true opens the landing example. The second page starts without
            // it and shows the demo for each chosen symptom.
            using (var page = new IncidentPage(true))
            using (var form = new Form())
            {
                form.Controls.Add(page); form.Show();
                page.OpenLandingExample();
                string text = Host.Find<RichTextBox>(page, "incidentResult").Text;
                Assert.StartsWith("Fictional example | T's PC Assist", text);
                Assert.Contains("Windows recorded a display recovery.", text);
                Assert.True(Host.Find<Button>(page, "incidentHandoff").Enabled);
            }
            using (var page = new IncidentPage())
            using (var form = new Form())
            {
                form.Controls.Add(page); form.Show();
                ComboBox symptom = Host.Find<ComboBox>(page, "incidentSymptom");
                foreach (string account in new[] { "I saw a blue screen", "An app froze or closed" })
                {
                    symptom.Text = account;
                    Assert.True(page.ShowDemo());
                    string text = Host.Find<RichTextBox>(page, "incidentResult").Text;
                    Assert.Contains(account, text);
                    Assert.Contains(account == "I saw a blue screen" ? "Its stop code was 0x0000009F." : "App not responding records. ", text);
                }
            }
            // Each call returns a new snapshot, so the change to origin at the end of the zip test
            // cannot reach other tests.
            Assert.NotSame(Core.Demo(), Core.Demo());
        }

        [Fact]
        public void IncidentSummarySavesAsText()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            string text = IncidentPage.Summary(Core.Demo(), "My screen went black", new DateTimeOffset(2026, 1, 20, 14, 30, 0, TimeSpan.Zero));
            // An older file already exists, so this checks that WriteText replaces the contents.
            File.WriteAllText(path, "an earlier summary");
            Core.WriteText(path, text);
            Assert.Equal(text, File.ReadAllText(path));
            // No dot-prefixed file named after the target may be left in the temp folder once the
            // write finishes.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "." + Path.GetFileName(path) + "*"));
            File.Delete(path);
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "summary.txt");
            // The parent folder was never created, so the write fails, and SaveFailure turns that
            // failure into plain wording.
            Exception error = Assert.ThrowsAny<Exception>(() => Core.WriteText(missing, text));
            Assert.Equal("That folder is no longer available. Choose another folder.", IncidentPage.SaveFailure(error));
        }

        [Fact]
        public void CaseForATechnicianSavesAsAZip()
        {
            Snapshot demo = Core.Demo();
            DateTimeOffset incident = new DateTimeOffset(2026, 1, 20, 14, 30, 0, TimeSpan.Zero);
            string summary = IncidentPage.Summary(demo, "My screen went black", incident);
            CaseHandoff handoff = CaseHandoff.Create(demo, "My screen went black", incident, null, null, summary, null);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            handoff.Save(path);
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // The archive holds exactly these two entries, in this order.
                Assert.Equal(new[] { "summary.txt", "evidence.json" }, zip.Entries.Select(e => e.FullName));
                using (var reader = new StreamReader(zip.GetEntry("summary.txt").Open())) Assert.Equal(summary, reader.ReadToEnd());
                using (var reader = new StreamReader(zip.GetEntry("evidence.json").Open()))
                {
                    string json = reader.ReadToEnd();
                    Assert.Contains("\"origin\":\"demo\"", json);
                    Assert.Contains("\"ref\":23", json);
                }
            }
            File.Delete(path);
            demo.origin = "elsewhere";
            // Create refuses the same snapshot once its origin is set to this value.
            Assert.Throws<InvalidDataException>(() => CaseHandoff.Create(demo, "My screen went black", incident, null, null, summary, null));
        }
    }
}
