using System;
using System.Linq;
using System.Text.RegularExpressions;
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
                Host.Pump(() => check.Enabled);
                // The CPU share comes from the kernel32 stand-in's /proc/stat times.
                Assert.Matches(new Regex(@"^\d{1,3}% CPU over \d\.\d s$"), before.Text);
                Assert.EndsWith("GiB available", Host.Find<Label>(home, "slowBefore").Text);
                check.PerformClick();
                Host.Pump(() => check.Enabled && after.Text.Contains("CPU"));
                Assert.Matches(new Regex(@"^\d{1,3}% CPU over \d\.\d s$"), after.Text);
                Assert.Matches(new Regex(@"^(Both short checks showed the same CPU percentage\.|CPU use (fell|rose) \d+ percentage points?\.|CPU use was at least 90% in both short checks\.)"),
                    Host.Find<Label>(home, "slowAdvice").Text);
                Host.Find<Button>(home, "slowReset").PerformClick();
                Assert.Equal("", after.Text);
            }
        }

        [Fact]
        public void BusyProgramsStopAtTheSessionCheckAfterConsent()
        {
            using (var home = new HomeForm())
            {
                home.Show();
                Host.Find<Button>(home, "performanceNav").PerformClick();
                Host.Find<Button>(home, "showPrograms").PerformClick();
                Label summary = Host.Find<Label>(home, "programSummary");
                Assert.StartsWith("Keep your usual task running.", summary.Text);
                Host.Find<Button>(home, "consentPrograms").PerformClick();
                // Mono reports session 0 for every process, so the probe refuses as Windows would
                // for a service session.
                Host.Pump(() => summary.Text != "Checking once. Keep your usual task running.");
                Assert.Equal("Windows denied access. Keep your current permissions.", summary.Text);
            }
        }

        [Fact]
        public void StartupReviewReadsTheRunKeyAndComparesSignInTimes()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run))
                key.SetValue("Fabrikam Sync", "fabrikam.exe");
            try
            {
                using (var window = new StartupWindow())
                {
                    window.Show();
                    ComboBox names = Host.Find<ComboBox>(window, "startupNames");
                    Host.Find<Button>(window, "startupRead").PerformClick();
                    Host.Pump(() => names.Items.Cast<object>().Any(i => i.ToString().Contains("Fabrikam Sync")));
                    Host.Find<TextBox>(window, "startupBefore").Text = "40";
                    Host.Find<TextBox>(window, "startupAfter").Text = "31";
                    Assert.StartsWith("The second sign-in took 9 seconds less.", Host.Find<Label>(window, "startupDelta").Text);
                }
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run, true)) key.DeleteValue("Fabrikam Sync", false);
            }
        }
    }
}
