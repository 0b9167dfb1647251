using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace ExecDesktop.Tests
{
    /// <summary>Jobs 23 and 24 rest on these: lines read near a click, and a picked text found again.</summary>
    public class TextOcrTests
    {
        static Bitmap Scene(int guestX, int guestY)
        {
            var bmp = new Bitmap(480, 110);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 17, FontStyle.Bold))
            {
                g.Clear(Color.FromArgb(40, 70, 110));
                g.DrawString("Builderman", font, Brushes.White, 20, 10);
                g.DrawString("Guest1337", font, Brushes.Yellow, guestX, guestY);
            }
            return bmp;
        }

        public TextOcrTests()
        {
            App.DataDir = Path.Combine(Path.GetTempPath(), "exec-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void LinesAreReadNearestFirstWithBoxesAndHue()
        {
            using (var shot = Scene(260, 60))
            {
                string json = TextOcr.Lines(shot, 300, 75);
                Assert.StartsWith("[{\"t\":\"Guest1337\"", json);
                Assert.Contains("{\"t\":\"Builderman\"", json);
                double[] guest = TextOcr.Last["Guest1337"];
                Assert.InRange(guest[3], 250, 275);
                Assert.InRange(guest[4], 55, 75);
                Assert.InRange(guest[7], 40, 70);                 // yellow
                Assert.Equal(-1, TextOcr.Last["Builderman"][7]);  // white has no hue
                Assert.Equal("[]", TextOcr.Lines(new Bitmap(40, 20), 1, 1));
            }
        }

        [Fact]
        public void LocateFindsTheMovedTextAndNothingElse()
        {
            using (var crop = Scene(120, 62))
            {
                double[] box = TextOcr.Locate(crop, "guest 1337", 55, 300, 75);
                Assert.NotNull(box);
                Assert.InRange(box[0], 110, 135);
                Assert.Null(TextOcr.Locate(crop, "Nobody", 55, 300, 75));
            }
        }
    }
}
