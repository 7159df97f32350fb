/*
 * Runs each image worker (resize, crop, border cut, channel filter, flip or rotate, grayscale,
 * negative, sepia) over images drawn by TestImages, then reloads what it wrote and checks size and
 * chosen pixels. TestImages.Run drives a worker and returns the errors it logged, so an empty
 * result means no error was logged.
 */
using System;
using System.IO;
using System.Drawing;
using Xunit;

namespace ImageTools.Tests
{
    /// <summary>
    /// Each job through its worker, one file at a time on the caller's thread.
    /// </summary>
    public class WorkerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own input and output
        /// folders.
        /// </summary>
        private readonly string input = TestImages.NewFolder();
        private readonly string output = TestImages.NewFolder();

        /// <summary>
        /// Draws a 40x20 image in quarters. The tests expect red at the top-left and white at the
        /// bottom-right.
        /// </summary>
        private string Quarters(string name = "q.png")
        {
            return TestImages.Draw(input, name, 40, 20, (x, y) => TestImages.Quarter(x, y, 40, 20));
        }

        private string Pixel(Color color)
        {
            // Draws a 2x1 image: the chosen color on the left and a pixel with alpha 128 on the
            // right, so alpha handling can be checked.
            return TestImages.Draw(input, "p.png", 2, 1, (x, y) => x == 0 ? color : Color.FromArgb(128, 40, 80, 120));
        }

        private Bitmap Output(string name)
        {
            return TestImages.Load(Path.Combine(output, name));
        }

        [Fact]
        public void ResizeStretchesOrKeepsProportions()
        {
            string[] files = { Quarters() };
            Assert.Empty(TestImages.Run(new Resizer(files, output, 10, 30, 90, false, false, 1), 1));
            using (Bitmap stretched = Output("q.png"))
            {
                // Pixels (1,1) and (8,28) are checked well inside their corners, away from where
                // the quarters meet.
                Assert.Equal(new Size(10, 30), stretched.Size);
                TestImages.AssertColor(Color.Red, stretched.GetPixel(1, 1), 8);
                TestImages.AssertColor(Color.White, stretched.GetPixel(8, 28), 8);
            }

            // Removing the first output means the next size check can only pass on a file the
            // second run wrote.
            File.Delete(Path.Combine(output, "q.png"));
            Assert.Empty(TestImages.Run(new Resizer(files, output, 10, 30, 90, true, false, 1), 1));
            using (Bitmap fitted = Output("q.png"))
                Assert.Equal(new Size(10, 5), fitted.Size);
        }

        [Fact]
        public void CropTakesTheAreaAndLogsAnEmptyOne()
        {
            string small = TestImages.Draw(input, "small.png", 4, 4, TestImages.Gradient);
            string large = TestImages.Draw(input, "large.png", 40, 20, TestImages.Gradient);
            string[] errors = TestImages.Run(new Cropper(new[] { small, large }, output, 20, 10, 90, false, 5, 3, 1), 2);

            // The 20x10 area at (5,3) does not fit in the 4x4 image. That file is logged with the
            // message prefix and produces no output.
            Assert.Equal(new[] { strings.Cropcantcrop + small }, errors);
            Assert.False(File.Exists(Path.Combine(output, "small.png")));
            using (Bitmap cropped = Output("large.png"))
            {
                Assert.Equal(new Size(20, 10), cropped.Size);
                TestImages.AssertColor(TestImages.Gradient(5, 3), cropped.GetPixel(0, 0));
                // Output pixel (19,9) comes from source (5+19, 3+9) = (24,12).
                TestImages.AssertColor(TestImages.Gradient(24, 12), cropped.GetPixel(19, 9));
            }
        }

        [Fact]
        public void DeborderCutsEachSideAndLogsWhenNothingIsLeft()
        {
            string small = TestImages.Draw(input, "small.png", 4, 6, TestImages.Gradient);
            string large = TestImages.Draw(input, "large.png", 40, 20, TestImages.Gradient);
            string[] errors = TestImages.Run(new Deborderer(new[] { small, large }, null, output, 1, 2, 3, 4, 90, false, 1), 2);

            Assert.Equal(new[] { strings.Debordercantdeborder + small }, errors);
            using (Bitmap cut = Output("large.png"))
            {
                // From the expected pixels, the sides are cut as left 1, top 2, right 3 and bottom
                // 4, so 40x20 becomes 36x14 and the 4x6 image is left with zero width and height.
                Assert.Equal(new Size(36, 14), cut.Size);
                TestImages.AssertColor(TestImages.Gradient(1, 2), cut.GetPixel(0, 0));
                TestImages.AssertColor(TestImages.Gradient(36, 15), cut.GetPixel(35, 13));
            }
        }

        [Fact]
        public void ChannelFilterZeroesTheChannelsNotChosen()
        {
            string[] files = { Pixel(Color.FromArgb(10, 200, 30)) };
            Assert.Empty(TestImages.Run(new Filter(files, output, 90, null, null, false, true, false, true, 1), 1));
            using (Bitmap filtered = Output("p.png"))
                TestImages.AssertColor(Color.FromArgb(10, 0, 30), filtered.GetPixel(0, 0));
        }

        [Theory]
        [InlineData("90", 0, "Blue", 20)]
        [InlineData("0", 1, "Lime", 40)]
        [InlineData("0", 2, "Blue", 40)]
        [InlineData("0", 3, "White", 40)]
        public void FlipRotateTurnsAndMirrors(string rotate, int flip, string topLeft, int width)
        {
            string[] files = { Quarters() };
            Assert.Empty(TestImages.Run(new Flipper(files, output, 90, rotate, flip, false, 1), 1));
            using (Bitmap turned = Output("q.png"))
            {
                // A 90-degree turn makes the width 20. A flip alone keeps it at 40.
                Assert.Equal(width, turned.Width);
                TestImages.AssertColor(Color.FromName(topLeft), turned.GetPixel(0, 0));
            }
        }

        [Fact]
        public void GrayscaleUsesLuminanceAndKeepsAlpha()
        {
            string[] files = { Pixel(Color.FromArgb(200, 100, 50)) };
            Assert.Empty(TestImages.Run(new Grayscaler(files, output, 90, null, null, false, 1), 1));
            using (Bitmap gray = Output("p.png"))
            {
                // The luminance weights 0.299, 0.587 and 0.114 give 59.8 + 58.7 + 5.7 = 124.2,
                // hence 124.
                TestImages.AssertColor(Color.FromArgb(124, 124, 124), gray.GetPixel(0, 0), 1);
                Assert.Equal(128, gray.GetPixel(1, 0).A);
            }
        }

        [Fact]
        public void NegativeInvertsEachChannel()
        {
            string[] files = { Pixel(Color.FromArgb(200, 100, 50)) };
            Assert.Empty(TestImages.Run(new Negativer(files, output, 90, null, null, false, 1), 1));
            using (Bitmap negative = Output("p.png"))
                TestImages.AssertColor(Color.FromArgb(55, 155, 205), negative.GetPixel(0, 0));
        }

        [Fact]
        public void SepiaTonesEachPixel()
        {
            string[] files = { Pixel(Color.FromArgb(200, 100, 50)) };
            Assert.Empty(TestImages.Run(new Sepiar(files, output, 90, null, null, false, 1), 1));
            using (Bitmap sepia = Output("p.png"))
                TestImages.AssertColor(Color.FromArgb(165, 147, 114), sepia.GetPixel(0, 0), 1);
        }
    }
}
