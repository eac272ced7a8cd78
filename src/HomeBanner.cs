/*
 * The dashboard's top panel: a teal card that explains the PC check, with its two buttons. Check
 * runs the check and Demo shows the fictional sample result; the dashboard handles both clicks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class HomeBanner : Panel
    {
        internal readonly Button Check = HomeStyle.Action("checkNav", "Check my PC", false);
        internal readonly Button Demo = HomeStyle.Action("sampleNav", "See a sample result", false);

        internal HomeBanner()
        {
            Name = "homeBanner"; DoubleBuffered = true; ResizeRedraw = true; BackColor = HomeStyle.Paper;
            Check.ForeColor = HomeStyle.Teal; Check.FlatAppearance.BorderColor = Color.White;
            Check.AccessibleDescription = "Read drive space, memory, battery and the last seven days of selected Windows events. Nothing is changed.";
            Demo.BackColor = HomeStyle.Teal; Demo.ForeColor = Color.White; Demo.FlatAppearance.BorderColor = Color.White;
            Demo.AccessibleDescription = "Show a fictional result. No checks run on this PC.";
            Check.TabIndex = 0; Demo.TabIndex = 1;
            Controls.Add(Check); Controls.Add(Demo);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int height = DisplayScale.Units(Height);
            DisplayScale.SetLayoutBounds(Check, 32, height - 66, 170, 40);
            DisplayScale.SetLayoutBounds(Demo, 214, height - 66, 190, 40);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(HomeStyle.Paper);
            g.SmoothingMode = SmoothingMode.AntiAlias; DisplayScale.BeginDrawing(g);
            int width = DisplayScale.Units(Width), height = DisplayScale.Units(Height);
            HomeStyle.Box(g, HomeStyle.Teal, 0, 0, width - 1, height - 1, 16);
            HomeStyle.Text(g, "Is something wrong with this PC?", HomeStyle.Head, Color.White, 32, 24, width - 64, 40, false);
            HomeStyle.Text(g, "A read-only check of drive space, memory, battery, crashes, hardware events and updates. It makes no changes and sends nothing anywhere.",
                HomeStyle.Small, Color.FromArgb(220, 238, 235), 32, 70, width - 64, 60, true);
        }
    }
}
