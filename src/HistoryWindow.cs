/*
 * The modal "Check history" window. It saves the check on screen as a .tspcheck file, or compares
 * it with one saved earlier on this PC: each category's earlier and later mark, and whether they
 * are the same, different or withheld, and why. Errors show their own messages.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RenveZa.History;

namespace RenveZa
{
    internal sealed class HistoryWindow : Form
    {
        private readonly HealthReport report;
        private readonly CheckBox samePc = new CheckBox { Name = "historySamePc", Text = "Both checks come from this PC", AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        private readonly TextBox result = new TextBox { Name = "historyResult", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Label status = HomeStyle.Label("", HomeStyle.Small, HomeStyle.Teal);

        internal HistoryWindow(HealthReport report)
        {
            this.report = report;
            Name = "historyWindow"; Text = "T's PC Assist  |  Check history"; Font = HomeStyle.Small;
            BackColor = HomeStyle.Paper; ForeColor = HomeStyle.Ink; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 500); MinimumSize = new Size(480, 400); MinimizeBox = false; ShowInTaskbar = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 5; i++) layout.RowStyles.Add(i == 3 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            Label intro = HomeStyle.Label("Save this check as a file on this PC, or compare it with a check you saved within the last 30 days. The file holds only the six results.",
                HomeStyle.Small, HomeStyle.Sub);
            intro.AutoSize = true; intro.Dock = DockStyle.Fill;
            layout.Controls.Add(intro, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            Button save = HomeStyle.Action("historySave", "Save this check...", true), compare = HomeStyle.Action("historyCompare", "Compare with a saved check...", false);
            foreach (Button b in new[] { save, compare }) { b.AutoSize = true; b.Padding = new Padding(10, 4, 10, 4); buttons.Controls.Add(b); }
            layout.Controls.Add(buttons, 0, 1);
            layout.Controls.Add(samePc, 0, 2);
            layout.Controls.Add(result, 0, 3);
            status.Name = "historyStatus"; status.AutoSize = true; status.Dock = DockStyle.Fill;
            layout.Controls.Add(status, 0, 4);
            Controls.Add(layout);
            save.Click += delegate { Save(); };
            compare.Click += delegate { Compare(); };
            DisplayScale.Fit(this, true);
        }

        private void Save()
        {
            using (var dialog = new SaveFileDialog { Filter = "Saved check (*.tspcheck)|*.tspcheck", DefaultExt = "tspcheck", RestoreDirectory = true,
                FileName = "PC-check-" + report.Started.ToString("yyyy-MM-dd-HHmm") + ".tspcheck", Title = "Save this check" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || !SavePrivacy.Confirm(this, dialog.FileName)) return;
                try { LocalCheckup.Save(report, dialog.FileName); status.Text = "This check was saved."; }
                catch (Exception error) { status.Text = Failure(error); }
            }
        }

        private void Compare()
        {
            using (var dialog = new OpenFileDialog { Filter = "Saved check (*.tspcheck)|*.tspcheck", Title = "Choose a saved check", RestoreDirectory = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Checkup earlier = LocalCheckup.Load(dialog.FileName);
                    result.Text = Describe(Checkup.Compare(earlier, LocalCheckup.FromReport(report), DateTimeOffset.Now, samePc.Checked));
                    status.Text = "Compared with the check saved " + earlier.StartedUtc.ToLocalTime().ToString("g") + ".";
                }
                catch (Exception error) { result.Text = ""; status.Text = Failure(error); }
            }
        }

        /// <summary>One line per category: the earlier and later mark, and the comparison or why it was withheld.</summary>
        internal static string Describe(System.Collections.Generic.IEnumerable<Difference> differences)
        {
            var text = new StringBuilder();
            foreach (Difference item in differences)
            {
                string outcome = item.Result == Comparison.SameLabel ? "same" : item.Result == Comparison.DifferentLabel ? "different"
                    : "withheld: " + string.Join(", ", new[] {
                        (item.Reasons & Limits.MissingCoverage) != 0 ? "a check was incomplete or limited" : null,
                        (item.Reasons & Limits.NotApplicable) != 0 ? "not applicable" : null,
                        (item.Reasons & Limits.SharedWindow) != 0 ? "both checks read some of the same seven days of events" : null }.Where(r => r != null));
                text.AppendLine(HealthScan.Title(item.Key) + ":  earlier " + HealthResult.Word(item.Earlier) + ",  later " + HealthResult.Word(item.Later) + "  -  " + outcome);
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>LocalCheckup's and Checkup's own messages, or the save failure wording.</summary>
        private static string Failure(Exception error)
        {
            return error is ArgumentException || error is FormatException ? error.Message : IncidentPage.SaveFailure(error, ".tspcheck");
        }
    }
}
