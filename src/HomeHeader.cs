/*
 * The home window's top bar: the product name, its version and the back button, which the window
 * shows only away from the dashboard.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class HomeHeader : Panel
    {
        private readonly Button back;

        internal HomeHeader(Button back)
        {
            this.back = back;
            Name = "homeHeader"; DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.White;
            Controls.Add(back);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int width = DisplayScale.Units(Width), height = DisplayScale.Units(Height);
            DisplayScale.SetLayoutBounds(back, width - 178, (height - 38) / 2, 160, 38);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(Color.White); DisplayScale.BeginDrawing(g);
            int width = DisplayScale.Units(Width), height = DisplayScale.Units(Height);
            HomeStyle.Text(g, "T's PC Assist", HomeStyle.Title, HomeStyle.Ink, 24, (height - 26) / 2, 260, 28, false);
            HomeStyle.Text(g, "Read-only help  ·  " + HomeVersion.Release, HomeStyle.Small, HomeStyle.Sub, 190, (height - 22) / 2 + 2, 300, 24, false);
            using (var pen = new Pen(HomeStyle.Line)) g.DrawLine(pen, 0, height - 1, width, height - 1);
        }
    }
}
