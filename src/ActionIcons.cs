using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TortaNor
{
    /// <summary>The glyphs that ActionIcons.Render draws.</summary>
    internal enum ActionGlyph { Search, Cancel, Help, Refresh, Copy }

    /// <summary>
    /// Draws action glyphs on a 24-unit grid and scales them to the button's DPI. The button owns
    /// each bitmap, which is replaced whenever its colour, enabled state, system colours or DPI
    /// change.
    /// </summary>
    internal static class ActionIcons
    {
        public static void Attach(Button button, ActionGlyph glyph)
        {
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.TextAlign = ContentAlignment.MiddleCenter;
            EventHandler refresh = delegate(object sender, EventArgs e)
            {
                if (button.IsDisposed) return;
                // The icon is 16 px at 96 DPI and 24 px at 144 DPI (16 * 144 / 96). Math.Max keeps
                // it from going below 16 px. Mono has no DeviceDpi: the icon keeps 96 DPI there.
#if MONO
                int size = 16;
#else
                int size = Math.Max(16, 16 * button.DeviceDpi / 96);
#endif
                Color color = button.Enabled
                    ? button.ForeColor
                    : Theme.HighContrast ? SystemColors.GrayText : Theme.Muted;
                // The old image is disposed only after the new one is assigned, so the button
                // never holds a disposed bitmap.
                Image previous = button.Image;
                button.Image = Render(glyph, color, size);
                if (previous != null) previous.Dispose();
            };
            button.ForeColorChanged += refresh;
            button.EnabledChanged += refresh;
            button.SystemColorsChanged += refresh;
#if !MONO
            button.DpiChangedAfterParent += refresh;
#endif
            // Frees the last rendered image, because no further refresh will replace it.
            button.Disposed += delegate(object sender, EventArgs e)
            {
                if (button.Image != null) button.Image.Dispose();
            };
            refresh(button, EventArgs.Empty);
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it.
        /// </summary>
        public static Bitmap Render(ActionGlyph glyph, Color color, int size)
        {
            Bitmap bitmap = new Bitmap(size, size,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(color, 1.8f))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Maps the 24-unit coordinates to the target size. At 32 px the factor is about
                // 1.33.
                graphics.ScaleTransform(size / 24f, size / 24f);
                switch (glyph)
                {
                    case ActionGlyph.Search:
                        // Circle r=6 centered (10,10), handle (14.4,14.4)-(20,20)
                        graphics.DrawEllipse(pen, 4, 4, 12, 12);
                        graphics.DrawLine(pen, 14.4f, 14.4f, 20, 20);
                        break;
                    case ActionGlyph.Cancel:
                        graphics.DrawPolygon(pen, new[] { P(8, 3.5f), P(16, 3.5f), P(20.5f, 8), P(20.5f, 16), P(16, 20.5f), P(8, 20.5f), P(3.5f, 16), P(3.5f, 8) });
                        graphics.DrawLine(pen, 9, 9, 15, 15);
                        graphics.DrawLine(pen, 15, 9, 9, 15);
                        break;
                    case ActionGlyph.Help:
                        graphics.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            path.AddBezier(P(9.5f, 9.5f), P(9.5f, 6.6f), P(14.5f, 6.2f), P(14.5f, 9.4f));
                            path.AddBezier(P(14.5f, 9.4f), P(14.5f, 11.8f), P(12, 11.4f), P(12, 14));
                            graphics.DrawPath(pen, path);
                        }
                        // A 0.1-long line with round caps renders as a dot.
                        graphics.DrawLine(pen, 12, 16.7f, 12, 16.8f);
                        break;
                    case ActionGlyph.Refresh:
                        graphics.DrawArc(pen, 4.25f, 4.25f, 15.5f, 15.5f, 205, 140);
                        graphics.DrawArc(pen, 4.25f, 4.25f, 15.5f, 15.5f, 25, 140);
                        graphics.DrawLines(pen, new[] { P(4, 4.5f), P(4, 9), P(8.5f, 9) });
                        graphics.DrawLines(pen, new[] { P(20, 19.5f), P(20, 15), P(15.5f, 15) });
                        break;
                    case ActionGlyph.Copy:
                        graphics.DrawRectangle(pen, 9, 8, 10.5f, 12.5f);
                        graphics.DrawLines(pen, new[] { P(6, 16), P(4.5f, 16), P(4.5f, 3.5f), P(15, 3.5f), P(15, 5) });
                        break;
                }
            }
            return bitmap;
        }

        private static PointF P(float x, float y) { return new PointF(x, y); }
    }
}
