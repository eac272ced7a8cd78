/*
 * Shows a scrolling page that explains where to find Windows Update history. One drop-down answer
 * about that history puts a matching next step in a shaded result box. The answer index is the
 * page's only state: DescribeAnswer maps it to text, and hiding the page sets it back to the
 * prompt. No update setting is read or changed here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class UpdatePage : UserControl
    {
        /// <summary>
        /// Written only by DescribeAnswer; it is created empty and filled by the first selection
        /// event.
        /// </summary>
        private readonly Label next;
        private readonly TableLayoutPanel page;
        private readonly ComboBox response = new ComboBox();

        public UpdatePage()
        {
            Name = "updatePage";
            AccessibleName = "Review Windows Update history";
            BackColor = HomeStyle.Paper; ForeColor = HomeStyle.Ink;
            AutoScroll = true; Dock = DockStyle.Fill;
            // The content docks to the top of an auto-scrolling control, so long text scrolls
            // instead of being clipped.
            page = Stack(BackColor, new Padding(26, 14, 26, 18));
            page.Dock = DockStyle.Top; Controls.Add(page);
            Add(page, Caption("updateTitle", "Windows Update", HomeStyle.Head, HomeStyle.Ink));
            Add(page, Caption("updateScope", "Check whether the same update succeeded later. This guide only explains your answer. It does not install updates or change settings.", HomeStyle.Strong, HomeStyle.Sub));

            TableLayoutPanel evidence = Stack(Color.White, new Padding(15, 10, 15, 10));
            evidence.Margin = new Padding(0, 14, 0, 12);
            Add(evidence, Caption("updateHistoryTitle", "Find the update in Windows", HomeStyle.Title, HomeStyle.Teal));
            Add(evidence, Caption("updateHistory", "From Start, open Settings and choose Windows Update, then Update history. On some PCs, look under Update & Security first.", null, HomeStyle.Ink));
            Add(evidence, Caption("updateCompare", "Find the failed entry. Note its date, name, KB number if shown, and error code. Compare it with newer entries for that same update.", null, HomeStyle.Ink));
            Add(page, evidence);

            Add(page, Caption("updateQuestion", "What did you find?", HomeStyle.Title, HomeStyle.Ink));
            response.Name = "updateResponse"; response.AccessibleName = "What did you find?";
            response.AccessibleDescription = "Choose what you saw in Windows to read a suggestion below.";
            response.DropDownStyle = ComboBoxStyle.DropDownList;
            response.Items.AddRange(new object[] { "Choose an answer", "The same update succeeded later", "The same update still fails", "Windows asks for a restart", "I can't find the update or see its history" });
            response.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            response.Margin = new Padding(0, 5, 0, 14);
            Add(page, response);
            TableLayoutPanel result = Stack(Color.FromArgb(225, 245, 238), new Padding(15, 9, 15, 11));
            Add(result, Caption("updateNextTitle", "What to try next", HomeStyle.Title, HomeStyle.Teal));
            next = Caption("updateNext", "", null, HomeStyle.Ink);
            Add(result, next);
            Add(page, result);
            // The handler is attached before the index is set, so moving from the initial -1 to 0
            // already fills the result with the default hint.
            response.SelectedIndexChanged += delegate { DescribeAnswer(); };
            response.SelectedIndex = 0;
            // Hiding the page resets the answer. If it is already 0, no event fires, but the
            // default hint is already showing.
            VisibleChanged += delegate { if (!Visible) response.SelectedIndex = 0; };
        }

        /// <summary>
        /// Case numbers follow the order of the items added in the constructor, so changing that
        /// list means changing these cases; 0 and any other index show the default hint.
        /// </summary>
        private void DescribeAnswer()
        {
            switch (response.SelectedIndex)
            {
                case 1: next.Text = "The later success applies to that update. If the original problem continues, note what happens now and when. Other updates can have different results."; break;
                case 2: next.Text = "Keep the exact error code and update name. Check the space on your Windows drive in Drives and storage. A repeated failure alone cannot tell us the cause. Share the code with support if it continues."; break;
                case 3: next.Text = "Save your work first. When you're ready, follow the restart prompt in Windows. After signing in, check the same update again before deciding whether it worked."; break;
                case 4: next.Text = "The result is unknown. Missing history does not show whether an update failed. Note the next message and time. For a work or school PC, ask your IT team for help."; break;
                default: next.Text = "Choose the closest match above. A successful entry for a different update cannot confirm this one worked."; break;
            }
            // Scrolls only when the user is on the drop-down, so the initial setting and the reset
            // on hide do not move the view.
            if (Visible && response.Focused) ScrollControlIntoView(next);
        }

        private static TableLayoutPanel Stack(Color color, Padding padding)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, Padding = padding, Margin = Padding.Empty, BackColor = color, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) } };
        }

        private static Label Caption(string key, string text, Font font, Color color)
        {
            // UseMnemonic false shows an ampersand such as the one in "Update & Security" as text
            // instead of treating it as an access-key marker.
            Label label = new Label { Name = key, Text = text, AutoSize = true, ForeColor = color, UseMnemonic = false, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            if (font != null) label.Font = font;
            return label;
        }

        /// <summary>
        /// Like StartupWindow's Add: each item gets a new auto-sized row, and that row index
        /// becomes its tab index.
        /// </summary>
        private static void Add(TableLayoutPanel table, Control item)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            item.TabIndex = row;
            table.Controls.Add(item, 0, row);
        }
    }
}
