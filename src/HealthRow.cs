/*
 * Draws one health result as a clickable card: a white rounded panel with a title, a one-line
 * brief and a colored status badge at the right. The owner creates each card with its position,
 * gives it a HealthResult through SetResult and sets Selected. Every change of result, selection,
 * hover or focus invalidates the control, so OnPaint redraws it from these fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RenveZa
{
    internal sealed class HealthRow : Button
    {
        private HealthResult result;
        private bool hover, selected;
        internal bool Selected { set { selected = value; Invalidate(); } }
        /// <summary>
        /// TabIndex is set two above the card's index, and UseMnemonic is off so an ampersand in a
        /// title is drawn as text rather than as an access key.
        /// </summary>
        internal HealthRow(int index) {
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; DoubleBuffered = true;
            Cursor = Cursors.Hand; UseMnemonic = false; TabIndex = index + 2;
        }
        internal void SetResult(HealthResult row) {
            result = row; Name = "health_" + row.Key; Text = row.Title;
            // Screen readers get the title and status as the name, and the brief plus a hint as
            // the description.
            AccessibleName = row.Title + ", " + row.Status;
            AccessibleDescription = row.Brief + ". Select for details."; Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            // Nothing is drawn before a result is set or while the card is narrower than 100
            // pixels.
            if (Width < 100 || result == null) return;
            Graphics g = e.Graphics; g.Clear(HomeStyle.Paper);
            g.SmoothingMode = SmoothingMode.AntiAlias; DisplayScale.BeginDrawing(g);
            int w = DisplayScale.Units(Width), h = DisplayScale.Units(Height);
            // The focus outline shows only when focus cues are on, as after keyboard navigation.
            bool focused = Focused && ShowFocusCues;
            Color accent = HomeStyle.Teal, soft = Color.FromArgb(224, 245, 235);
            // Review colors take precedence, then limited, then not applicable; a limited
            // not-applicable card gets the limited colors.
            if (result.State == HealthState.Review) { accent = Color.FromArgb(135, 71, 6); soft = Color.FromArgb(255, 236, 200); }
            else if (result.Limited) { accent = Color.FromArgb(74, 76, 134); soft = Color.FromArgb(235, 233, 250); }
            else if (result.State == HealthState.NotApplicable) { accent = HomeStyle.Sub; soft = Color.FromArgb(235, 240, 241); }
            using (GraphicsPath p = HomeStyle.Rounded(new RectangleF(1, 1, w - 3, h - 3), 10))
            using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(231, 248, 241) : Color.White))
            using (Pen pen = new Pen(focused ? HomeStyle.Ink : selected || hover ? HomeStyle.Teal : HomeStyle.Line, selected || focused ? 2 : 1)) {
                g.FillPath(fill, p); g.DrawPath(pen, p);
            }
            // The badge is sized to the measured status text plus 20 and kept 14 in from the right
            // edge. The title is then cut off 22 before the badge.
            int bw = DisplayScale.Units(TextRenderer.MeasureText(g, result.Status, HomeStyle.Meta, Size.Empty,
                TextFormatFlags.NoPadding).Width) + 20;
            int bx = w - bw - 14;
            HomeStyle.Box(g, soft, bx, 10, bw, 23, 9);
            HomeStyle.Text(g, result.Status, HomeStyle.Meta, accent, bx + 10, 10, bw - 17, 23, false);
            HomeStyle.Text(g, result.Title, HomeStyle.Strong, HomeStyle.Ink, 16, 7, bx - 22, 25, false);
            HomeStyle.Text(g, result.Brief, HomeStyle.Small, HomeStyle.Sub, 16, 32, w - 31, 23, false);
        }
    }
}
