/*
 * Checks how far GlowProgressBar's fill reaches by rendering the control into a bitmap and turning
 * its middle row into a string of '.' and '#', so each assertion compares pixel runs.
 */
using System.Drawing;
using System.Text;
using GarriLin;
using Xunit;

namespace ZalbeFen.Tests
{
    public class GlowProgressBarTests
    {
        [Fact]
        public void FillsValuePercentOfTheInnerWidthClampedTo0To100()
        {
            // The fill starts at x 3 and is 200 pixels wide at 100, so 50 gives 3 '.', 100 '#' and
            // 102 '.', making 205 in all.
            Assert.Equal("..." + new string('#', 100) + new string('.', 102), FillAcross(50));
            Assert.Equal(new string('.', 205), FillAcross(0));
            // 150 is clamped to 100: 3 '.' plus 200 '#' leaves 2 '.' up to x 204, and -5 is
            // clamped to 0.
            Assert.Equal("..." + new string('#', 200) + "..", FillAcross(150));
            Assert.Equal(new string('.', 205), FillAcross(-5));
        }

        /// <summary>
        /// Draws the bar at 206×26 and reads its middle row from x 0 to 204: '.' where the border
        /// or the track colour shows, '#' where the fill does.
        /// </summary>
        private static string FillAcross(int value)
        {
            using (GlowProgressBar bar = new GlowProgressBar())
            using (Bitmap bitmap = new Bitmap(206, 26))
            {
                bar.Width = 206;
                bar.Value = value;
                bar.DrawToBitmap(bitmap, new Rectangle(0, 0, 206, 26));
                StringBuilder row = new StringBuilder();
                for (int x = 0; x < 205; x++)
                {
                    int argb = bitmap.GetPixel(x, 13).ToArgb();
                    row.Append(argb == Color.FromArgb(8, 11, 15).ToArgb() || argb == Color.FromArgb(112, 45, 5).ToArgb() ? '.' : '#');
                }
                return row.ToString();
            }
        }
    }
}
