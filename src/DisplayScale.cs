/*
 * Layout units are pixels at 96 DPI. Pages place their controls in units through SetLayoutBounds
 * and draw in units after BeginDrawing, so the same numbers fit any display scale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenveZa
{
    internal static class DisplayScale
    {
        private static readonly float Dpi = ReadDpi();

        private static float ReadDpi()
        {
            try { using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) return screen.DpiX > 0 ? screen.DpiX : 96f; }
            catch (Exception) { return 96f; }
        }

        internal static int Units(int pixels) { return (int)Math.Round(pixels * 96f / Dpi); }
        internal static int Pixels(int units) { return (int)Math.Round(units * Dpi / 96f); }

        /// <summary>Makes what follows draw in layout units.</summary>
        internal static void BeginDrawing(Graphics g) { g.PageUnit = GraphicsUnit.Pixel; g.ScaleTransform(Dpi / 96f, Dpi / 96f); }

        internal static void SetLayoutBounds(Control control, int x, int y, int width, int height)
        {
            control.SetBounds(Pixels(x), Pixels(y), Pixels(Math.Max(0, width)), Pixels(Math.Max(0, height)));
        }

        /// <summary>Scales a control laid out in 96-DPI pixels to the display.</summary>
        internal static void SizeControls(Control control)
        {
            if (Dpi != 96f) control.Scale(new SizeF(Dpi / 96f, Dpi / 96f));
        }

        /// <summary>
        /// Scales a window given in 96-DPI pixels to the display, its controls too when asked, and
        /// keeps it inside the working area of its screen.
        /// </summary>
        internal static void Fit(Form form, bool controls)
        {
            if (Dpi != 96f)
            {
                form.MinimumSize = new Size(Pixels(form.MinimumSize.Width), Pixels(form.MinimumSize.Height));
                if (controls) SizeControls(form);
                else form.Size = new Size(Pixels(form.Width), Pixels(form.Height));
            }
            Rectangle area = Screen.FromControl(form).WorkingArea;
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
            form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        }
    }
}
