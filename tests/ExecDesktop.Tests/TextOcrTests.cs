using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace ExecDesktop.Tests
{
    /// <summary>
    /// What the Alt+click and tracking job tests (23, 24) do not reach: a capture with no text, and a
    /// text that is not there.
    /// </summary>
    public class TextOcrTests
    {
        public TextOcrTests()
        {
            App.DataDir = Path.Combine(Path.GetTempPath(), "exec-test-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void NoTextReadsAsNoLinesAndAMissingTextIsNotFound()
        {
            Assert.Equal("[]", TextOcr.Lines(new Bitmap(40, 20), 1, 1));
            using (var crop = new Bitmap(480, 110))
            {
                using (var g = Graphics.FromImage(crop))
                using (var font = new Font(FontFamily.GenericSansSerif, 17, FontStyle.Bold))
                {
                    g.Clear(Color.FromArgb(40, 70, 110));
                    g.DrawString("Guest1337", font, Brushes.Yellow, 120, 62);
                }
                Assert.Null(TextOcr.Locate(crop, "Nobody", 55, 300, 75));
            }
        }
    }
}
