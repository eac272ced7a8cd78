/*
 * Drives the guide pages through their controls and checks the ranking and startup logic behind
 * them. The form tests open a HomeForm or a bare Form, find controls by name through Host, click
 * them, and use Host.Pump to wait until background work has updated the labels. The ranking tests
 * feed SlowAppRanking.Compare three hand-built frames so that every percentage can be worked out
 * by hand. The startup tests cover the advice table and a real value written to the current user's
 * Run key.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RenveZa.Tests
{
    public class GuideTests
    {
        [Fact]
        public void WindowsUpdateAnswerGivesItsNextStep()
        {
            using (var home = new HomeForm())
            {
                home.Show();
                Host.Find<Button>(home, "updatesNav").PerformClick();
                Label next = Host.Find<Label>(home, "updateNext");
                Assert.StartsWith("Choose the closest match above.", next.Text);
                // Choosing the third answer replaces the text at once, without another click, so
                // the label follows the selection itself.
                Host.Find<ComboBox>(home, "updateResponse").SelectedIndex = 2;
                Assert.StartsWith("Keep the exact error code and update name.", next.Text);
            }
        }

        [Fact]
        public void SlowPcComparesTwoCpuAndMemoryReadings()
        {
            using (var home = new HomeForm())
            {
                home.Show();
                Host.Find<Button>(home, "performanceNav").PerformClick();
                Button check = Host.Find<Button>(home, "slowCheck");
                check.PerformClick();
                Label before = Host.Find<Label>(home, "cpuBefore"), after = Host.Find<Label>(home, "cpuAfter");
                // The first click starts the before reading. Pump waits until the button is
                // enabled again, which marks that reading as finished.
                Host.Pump(() => check.Enabled);
                // The CPU share comes from the kernel32 stand-in's /proc/stat times.
                Assert.Matches(new Regex(@"^\d{1,3}% CPU over \d\.\d s$"), before.Text);
                Assert.EndsWith("GiB available", Host.Find<Label>(home, "slowBefore").Text);
                check.PerformClick();
                // Waiting on the after label as well as the button makes sure the second reading
                // has been written before it is checked.
                Host.Pump(() => check.Enabled && after.Text.Contains("CPU"));
                Assert.Matches(new Regex(@"^\d{1,3}% CPU over \d\.\d s$"), after.Text);
                // The advice takes one of three forms: equal percentages; a rise or fall in
                // points, with the singular for a change of one; or both readings at 90% or more.
                Assert.Matches(new Regex(@"^(Both short checks showed the same CPU percentage\.|CPU use (fell|rose) \d+ percentage points?\.|CPU use was at least 90% in both short checks\.)"),
                    Host.Find<Label>(home, "slowAdvice").Text);
                Host.Find<Button>(home, "slowReset").PerformClick();
                // Reset clears the after reading back to an empty string.
                Assert.Equal("", after.Text);
            }
        }

        private static SlowAppRanking.Sample Program(string label, int pid, long cpu, long bytes, long started = 1)
        {
            // Builds a live, readable sample whose AppKey joins pid and start time. The same pid
            // with another start time therefore counts as a different process.
            return new SlowAppRanking.Sample { Session = 1, Pid = pid, StartUtcTicks = started, AppKey = pid + "/" + started,
                Label = label + " (ID " + pid + ")", LiveAndReadable = true, CpuTicks = cpu, PrivateResidentBytes = bytes };
        }

        /// <summary>Readings two seconds (20,000,000 ticks) apart on two processors.</summary>
        private static SlowAppRanking.Frame Frame(int step, params SlowAppRanking.Sample[] samples)
        {
            // Each step is 20,000,000 ticks later, so one window offers 2 × 20,000,000 =
            // 40,000,000 ticks of processor time.
            return new SlowAppRanking.Frame { MonotonicTicks = step * 20000000L, LogicalProcessors = 2, Complete = true, Samples = samples };
        }

        /// <summary>
        /// Splits a label's text into lines, dropping the empty pieces left between \r and \n.
        /// </summary>
        private static string[] Lines(Label list) { return list.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); }

        [Fact]
        public void BusyProgramsListWhatTheRankingFoundAfterConsent()
        {
            // The editor uses 8,000,000 of 40,000,000 ticks in both windows; the player starts after the first reading.
            Func<CancellationToken, Task<SlowAppRanking.Results>> probe = token => Task.Run(() => SlowAppRanking.Compare(1,
                Frame(0, Program("editor", 7, 0, 10 << 20)),
                Frame(1, Program("editor", 7, 8000000, 10 << 20), Program("player", 9, 0, 30 << 20)),
                Frame(2, Program("editor", 7, 16000000, 10 << 20), Program("player", 9, 4000000, 30 << 20))));
            using (var form = new Form())
            {
                // The page gets a health reader that returns null and the probe above, so only the
                // programs panel produces data.
                var page = new PerformancePage(() => Task.FromResult<HealthResult>(null), null, probe);
                form.Controls.Add(page);
                form.Show();
                // Showing the panel gives only the instruction text; the ranking appears after
                // consent.
                Host.Find<Button>(page, "showPrograms").PerformClick();
                Label summary = Host.Find<Label>(page, "programSummary");
                Assert.StartsWith("Keep your usual task running.", summary.Text);
                Host.Find<Button>(page, "consentPrograms").PerformClick();
                // The summary switches to a line starting with "At" once the probe's results are
                // shown, which is the signal to stop waiting.
                Host.Pump(() => summary.Text.StartsWith("At "));
                // The editor uses 8,000,000 of 40,000,000 ticks, 20%, in both windows, and the
                // lower of the two is listed. The player has no first reading, so it is left out
                // of CPU and the heading says incomplete.
                Assert.Equal(new[] { "CPU use across the PC • lower of two readings (incomplete)", "20%   editor (ID 7)" }, Lines(Host.Find<Label>(page, "programCpu")));
                // Memory lists the last reading largest first: 30 MiB for the player, then 10 MiB
                // for the editor, from 30 << 20 and 10 << 20 bytes.
                Assert.Equal(new[] { "Memory used only by this program • last reading", "30 MiB   player (ID 9)", "10 MiB   editor (ID 7)" },
                    Lines(Host.Find<Label>(page, "programRam")));
            }
        }

        [Fact]
        public void RankingKeepsTheTopThreeAndLimitsCpuOnDoubtfulReadings()
        {
            // Programs 1 to 4 use 4, 3, 2 and 1 million ticks in each window and hold 1 to 4 MiB.
            Func<SlowAppRanking.Frame[]> frames = () => Enumerable.Range(0, 3).Select(step => Frame(step,
                Enumerable.Range(1, 4).Select(pid => Program("app", pid, step * (5 - pid) * 1000000L, pid << 20)).ToArray())).ToArray();
            Func<SlowAppRanking.Frame[], SlowAppRanking.Results> compare = f => SlowAppRanking.Compare(1, f[0], f[1], f[2]);

            SlowAppRanking.Results all = compare(frames());
            // With all frames complete and the same processes throughout, the CPU figures are not
            // limited.
            Assert.False(all.CpuLimited);
            Assert.Equal(new[] { "app (ID 1)", "app (ID 2)", "app (ID 3)" }, all.SustainedCpuPercent.Select(e => e.Label));
            // Per window, each program uses (5 - pid) million of 40 million ticks: 4/40 = 10%,
            // 3/40 = 7.5% and 2/40 = 5%. Program 4's 2.5% falls outside the top three.
            Assert.Equal(new[] { 10m, 7.5m, 5m }, all.SustainedCpuPercent.Select(e => e.Value));
            // Memory is pid MiB, so the largest three are 4, 3 and 2 MiB.
            Assert.Equal(new[] { "app (ID 4)", "app (ID 3)", "app (ID 2)" }, all.CurrentMemoryBytes.Select(e => e.Label));

            // Pid 1 belongs to a new process in the latest reading: its memory counts, its CPU does not.
            SlowAppRanking.Frame[] reused = frames();
            // The same pid 1 with start time 2 gives a new AppKey, now holding 9 MiB.
            reused[2].Samples[0] = Program("app", 1, 12000000, 9 << 20, 2);
            SlowAppRanking.Results replaced = compare(reused);
            Assert.True(replaced.CpuLimited);
            // Program 1 drops out of CPU, so programs 2, 3 and 4 move up, and the result is marked
            // limited.
            Assert.Equal(new[] { "app (ID 2)", "app (ID 3)", "app (ID 4)" }, replaced.SustainedCpuPercent.Select(e => e.Label));
            // The new process's 9 MiB leads memory, followed by programs 4 and 3.
            Assert.Equal(new[] { 9m * (1 << 20), 4m * (1 << 20), 3m * (1 << 20) }, replaced.CurrentMemoryBytes.Select(e => e.Value));

            SlowAppRanking.Frame[] partial = frames();
            // An incomplete middle frame is enough to mark CPU as limited.
            partial[1].Complete = false;
            Assert.True(compare(partial).CpuLimited);
            SlowAppRanking.Frame[] uncounted = frames();
            // With no processor count in the first frame, no CPU share can be computed. The CPU
            // list is empty while memory still gives three entries.
            uncounted[0].LogicalProcessors = 0;
            SlowAppRanking.Results untimed = compare(uncounted);
            Assert.True(untimed.CpuLimited);
            Assert.Empty(untimed.SustainedCpuPercent);
            Assert.Equal(3, untimed.CurrentMemoryBytes.Count);
        }

        [Fact]
        public void StartupAdviceLeavesRequiredAppsAloneAndTestsOneOptionalApp()
        {
            // A required app gets the leave-alone advice even at high impact.
            Assert.Equal("Leave this app alone", StartupReview.Decide(StartupReview.Impact.High, StartupReview.Role.Required, false).Heading);
            StartupReview.Advice change = StartupReview.Decide(StartupReview.Impact.High, StartupReview.Role.Optional, false);
            Assert.Equal("Try one reversible change", change.Heading);
            Assert.True(change.CanTest);
            // The third argument marks a name that appears more than once, and then no test is
            // offered.
            StartupReview.Advice twice = StartupReview.Decide(StartupReview.Impact.High, StartupReview.Role.Optional, true);
            Assert.Equal("This name appears more than once", twice.Heading);
            Assert.False(twice.CanTest);
        }

        [Fact]
        public void StartupReviewReadsTheRunKeyAndComparesSignInTimes()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Writes a real value under the current user's Run key; the finally block removes it
            // even if the test fails.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run))
                key.SetValue("Fabrikam Sync", "fabrikam.exe");
            try
            {
                using (var window = new StartupWindow())
                {
                    window.Show();
                    ComboBox names = Host.Find<ComboBox>(window, "startupNames");
                    Host.Find<Button>(window, "startupRead").PerformClick();
                    // The read finishes later, so the test pumps until the list holds the added
                    // name.
                    Host.Pump(() => names.Items.Cast<object>().Any(i => i.ToString().Contains("Fabrikam Sync")));
                    Host.Find<TextBox>(window, "startupBefore").Text = "40";
                    Host.Find<TextBox>(window, "startupAfter").Text = "31";
                    // The delta updates as the two boxes change: 40 - 31 = 9 seconds less.
                    Assert.StartsWith("The second sign-in took 9 seconds less.", Host.Find<Label>(window, "startupDelta").Text);
                }
            }
            finally
            {
                // DeleteValue with false does not throw when the value is already gone.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run, true)) key.DeleteValue("Fabrikam Sync", false);
            }
        }
    }
}
