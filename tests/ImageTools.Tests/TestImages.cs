/*
 * Helps image tests by making a unique temporary folder, writing PNG files either pixel by pixel
 * from a color function or filled with one color, loading them back, and comparing colors within a
 * tolerance. Run drives an mtImageWorker by calling Do until getProgress reaches the given count,
 * then returns its errors. Test parallelization is turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageTools.Tests
{
    /// <summary>
    /// Draws the test images, runs a worker as UIController does, and reads the results.
    /// </summary>
    static class TestImages
    {
        public static string NewFolder()
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so each call gets a fresh
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "imagetools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Draw(string folder, string name, int width, int height, Func<int, int, Color> color)
        {
            string path = Path.Combine(folder, name);
            // The 32-bit ARGB format keeps the alpha that the color function returns.
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, color(x, y));
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static string Solid(string folder, string name, int width, int height, Color color)
        {
            string path = Path.Combine(folder, name);
            // The 24-bit format has no alpha channel, so a solid image is read back as opaque.
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        // Red, green, blue and white quarters, from the top left, clockwise but for the last two.
        public static Color Quarter(int x, int y, int width, int height)
        {
            // Halves use integer division: for width 5, columns 0 and 1 are left and columns 2 to
            // 4 are right.
            if (y < height / 2)
                return x < width / 2 ? Color.Red : Color.Lime;
            return x < width / 2 ? Color.Blue : Color.White;
        }

        // Each pixel tells its place: red is 5 x, green 10 y.
        public static Color Gradient(int x, int y)
        {
            // FromArgb throws above 255, so x must stay at most 51 and y at most 25; pixel (3, 2)
            // gives red 15 and green 20.
            return Color.FromArgb(5 * x, 10 * y, 0);
        }

        public static Bitmap Load(string path)
        {
            // Copying into a new Bitmap lets the using release the file, which Image.FromFile
            // keeps locked while the image is alive.
            using (Image image = Image.FromFile(path))
                return new Bitmap(image);
        }

        /// <summary>
        /// Calls Do() until every file is started, as ProcessUICommand does; returns the errors.
        /// </summary>
        public static string[] Run(mtImageWorker worker, int count)
        {
            // The loop ends only once Do has raised the progress to count.
            while (worker.getProgress() < count)
                worker.Do();
            return worker.getAllErrors();
        }

        public static void AssertColor(Color expected, Color actual, int tolerance = 0)
        {
            string message = "expected " + expected + ", got " + actual;
            // Each channel, alpha included, is checked on its own; with tolerance 2, 200 against
            // 202 passes.
            Assert.True(Math.Abs(expected.R - actual.R) <= tolerance, message);
            Assert.True(Math.Abs(expected.G - actual.G) <= tolerance, message);
            Assert.True(Math.Abs(expected.B - actual.B) <= tolerance, message);
            Assert.True(Math.Abs(expected.A - actual.A) <= tolerance, message);
        }
    }
}
