/*
 * Paints a custom horizontal progress bar. Setting Value clamps it to 0–100 and triggers a
 * repaint. OnPaint then draws a dark bordered track and a gradient fill inset by 3 pixels, sized
 * in proportion to Value, with an outline and diagonal stripes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarriLin
{
    internal sealed class GlowProgressBar : Control
    {
        private int _value;

        public GlowProgressBar()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker on frequent Value
            // changes, and ResizeRedraw repaints so the fill tracks a new Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 26;
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // For example, 150 is stored as 100 and -5 as 0.
                _value = Math.Max(0, Math.Min(100, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(8, 11, 15))) e.Graphics.FillRectangle(bg, track);
            using (Pen border = new Pen(Color.FromArgb(112, 45, 5))) e.Graphics.DrawRectangle(border, track);

            // With Width 206 and Value 50, the fill is 200 * 0.5 = 100 pixels.
            int fillWidth = (int)((Width - 6) * (_value / 100.0));
            // LinearGradientBrush rejects an empty rectangle, so zero width skips the fill.
            if (fillWidth <= 0) return;

            Rectangle fill = new Rectangle(3, 3, fillWidth, Height - 6);
            using (LinearGradientBrush brush = new LinearGradientBrush(fill, Color.FromArgb(255, 77, 0), Color.FromArgb(255, 202, 55), LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(brush, fill);
            }
            using (Pen glow = new Pen(Color.FromArgb(255, 134, 0), 1.0f))
            {
                e.Graphics.DrawRectangle(glow, fill.X, fill.Y, Math.Max(0, fill.Width - 1), fill.Height - 1);
            }
            using (Pen stripe = new Pen(Color.FromArgb(90, 255, 235, 160), 1.0f))
            {
                // Stripes start 12 pixels in, repeat every 22 pixels, and slant 9 pixels left
                // toward the bottom.
                for (int x = fill.X + 12; x < fill.Right; x += 22)
                {
                    e.Graphics.DrawLine(stripe, x, fill.Y + 1, x - 9, fill.Bottom - 2);
                }
            }
        }
    }
}
