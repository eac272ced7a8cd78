/*
 * Exercises the home window's navigation and health summary with a fixed reader, and the separate
 * assessment window. Reading makes memory the only item to review, so a live check ends with one
 * item, while the sample uses HealthReport.Fictional and shows two. The last-check test relies on
 * HomeForm keeping the previous report after returning home.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RenveZa.Tests
{
    public class HomeTests
    {
        private static HealthResult Reading(string key, DateTimeOffset now)
        {
            // Memory is read at 95 percent load with 1 of 16 GiB available, above the 90 percent
            // review line; every other key is clear.
            return key == "memory" ? HealthBasics.MemoryResult(95, 1UL << 30, 16UL << 30)
                : new HealthResult(key, HealthState.Clear, "Fine", "Detail", "Next", "Test reader", false);
        }

        [Fact]
        public void HomeWindowOpensEachGuidePageFromItsCard()
        {
            using (var home = new HomeForm(new HealthScan(Reading, 5000)))
            {
                home.Show();
                Assert.True(Host.Find<Control>(home, "homeStart").Visible);
                Assert.False(Host.Find<Button>(home, "backHome").Visible);
                // Each card must show its page and hide the start panel, and backHome must bring
                // the start panel back before the next card is tried.
                foreach (var pair in new[] { Tuple.Create("incidentNav", "incidentPage"), Tuple.Create("drivesNav", "drivesPage"),
                    Tuple.Create("updatesNav", "updatePage"), Tuple.Create("performanceNav", "performancePage"), Tuple.Create("fictionalCaseNav", "fictionalCasePage") })
                {
                    Host.Find<Button>(home, pair.Item1).PerformClick();
                    Assert.True(Host.Find<Control>(home, pair.Item2).Visible);
                    Assert.False(Host.Find<Control>(home, "homeStart").Visible);
                    Host.Find<Button>(home, "backHome").PerformClick();
                    Assert.True(Host.Find<Control>(home, "homeStart").Visible);
                }
            }
        }

        [Fact]
        public void SampleButtonShowsTheFictionalResult()
        {
            using (var home = new HomeForm(new HealthScan(Reading, 5000)))
            {
                home.Show();
                Host.Find<Button>(home, "sampleNav").PerformClick();
                // The sample title counts the two review items of the fictional report.
                Assert.Equal("Sample   ·   2 items to review", Host.Find<Label>(home, "healthTitle").Text);
                Assert.Equal("Drive space", Host.Find<Button>(home, "health_storage").Text);
                Assert.Contains("0x0000009F", HealthReport.Fictional().Summary());
            }
        }

        [Fact]
        public void LastCheckShowsTheLastLiveReportAgain()
        {
            using (var home = new HomeForm(new HealthScan(Reading, 5000)))
            {
                home.Show();
                Host.Find<Button>(home, "checkNav").PerformClick();
                Label title = Host.Find<Label>(home, "healthTitle");
                // The scan finishes later, so the test pumps until the title reports the single
                // memory item.
                Host.Pump(() => title.Text == "1 item to review");
                Host.Find<Button>(home, "backHome").PerformClick();
                Button last = Host.Find<Button>(home, "lastHealth");
                Assert.True(last.Visible);
                // After one check, the start button reads Check again.
                Assert.Equal("Check again", Host.Find<Button>(home, "checkNav").Text);
                // Blanking the title shows that the next click writes it again from the kept
                // report.
                title.Text = "";
                last.PerformClick();
                // The title is back without pumping, so the stored report is shown directly.
                Assert.Equal("1 item to review", title.Text);
                Assert.StartsWith("Previous check", Host.Find<Label>(home, "healthMeta").Text);
            }
        }

        [Fact]
        public void AssessmentWindowHoldsOnlyTheIncidentPage()
        {
            // The assessment window holds a single control, an IncidentPage, with no start panel
            // and its scan button enabled.
            using (Form window = HomeProgram.AssessmentWindow())
            {
                window.Show();
                Assert.Equal("assessmentWindow", window.Name);
                Assert.IsType<IncidentPage>(window.Controls.Cast<Control>().Single());
                Assert.Empty(window.Controls.Find("homeStart", true));
                Assert.True(Host.Find<Button>(window, "incidentScan").Enabled);
            }
        }
    }
}
