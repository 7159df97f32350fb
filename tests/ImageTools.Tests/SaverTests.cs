/*
 * Runs workers on small solid-colour images and checks what lands in the output folder. It covers
 * numbered names when renaming, a suffixed name and one error line for duplicates, and file
 * contents that match the target extension. With caching on, it also checks that saving disposes
 * the result but not the cached source. Each test gets new input and output folders.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Drawing;
using Xunit;

namespace ImageTools.Tests
{
    /// <summary>
    /// ImageSaver's naming and format rules, through a worker, and the images it frees.
    /// </summary>
    public class SaverTests
    {
        private readonly string input = TestImages.NewFolder();
        private readonly string output = TestImages.NewFolder();

        private static string[] Names(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void RenameNamesOutputsByTheirPlace()
        {
            string[] files = { TestImages.Solid(input, "b.png", 4, 4, Color.Red), TestImages.Solid(input, "a.png", 4, 4, Color.Blue) };
            // b.png comes first and a.png second, yet the outputs are 0.png and 1.png: names
            // follow the files' place in the list, not their names.
            Assert.Empty(TestImages.Run(new Negativer(files, output, 90, null, null, true, 1), 2));
            Assert.Equal(new[] { "0.png", "1.png" }, Names(output));
        }

        [Fact]
        public void DuplicateNamesGetANumberAndALogLine()
        {
            // Two files named a.png in different folders collide in the single output folder.
            string[] files =
            {
                TestImages.Solid(Directory.CreateDirectory(Path.Combine(input, "x")).FullName, "a.png", 4, 4, Color.Red),
                TestImages.Solid(Directory.CreateDirectory(Path.Combine(input, "y")).FullName, "a.png", 4, 4, Color.Blue)
            };
            string[] errors = TestImages.Run(new Negativer(files, output, 90, null, null, false, 1), 2);

            Assert.Equal(new[] { "a (2).png", "a.png" }, Names(output));
            Assert.Single(errors);
            Assert.StartsWith(strings.Duplicatefile + "a.png", errors[0]);
            using (Bitmap second = TestImages.Load(Path.Combine(output, "a (2).png")))
                TestImages.AssertColor(Color.Yellow, second.GetPixel(0, 0));
        }

        [Fact]
        public void OutputTypeFollowsTheExtension()
        {
            string[] files = { TestImages.Solid(input, "a.png", 4, 4, Color.Red) };
            Assert.Empty(TestImages.Run(new Grayscaler(files, output, 90, "image/bmp", ".bmp", false, 1), 1));
            byte[] data = File.ReadAllBytes(Path.Combine(output, "a.bmp"));
            // A BMP file starts with the bytes "BM" whatever the source type was.
            Assert.Equal(new byte[] { (byte)'B', (byte)'M' }, data.Take(2).ToArray());
        }

        [Fact]
        public void JpegOutputOfAConvertedPngIsJpegData()
        {
            string[] files = { TestImages.Solid(input, "a.png", 4, 4, Color.Red) };
            Assert.Empty(TestImages.Run(new Grayscaler(files, output, 90, "image/jpeg", ".jpg", false, 1), 1));
            byte[] data = File.ReadAllBytes(Path.Combine(output, "a.jpg"));
            // JPEG data begins with the start-of-image marker FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, data.Take(2).ToArray());
        }

        [Fact]
        public void WithCachingTheSourceStaysAndTheResultIsFreed()
        {
            string file = TestImages.Solid(input, "a.png", 4, 4, Color.Red);
            ImageTool.imageCaching = true;
            try
            {
                Image cached = ImageTool.OpenFromFile(file);
                Image result = new Bitmap(cached);
                Hashtable names = new Hashtable { { "a.png", 0 } };
                ImageSaver.Save(result, output, false, new file4resize(file, 0, null), null, null, names, new int[1],
                    new Negativer(new[] { file }, output, 90, null, null, false, 1));

                Assert.Equal(new[] { "a.png" }, Names(output));
                // A disposed GDI+ image throws ArgumentException on Width, so this shows Save
                // freed the result, while the cached source still reads 4.
                Assert.Throws<ArgumentException>(() => result.Width);
                Assert.Equal(4, cached.Width);
            }
            finally
            {
                // The cache is static and shared by all tests, so caching is switched off and
                // every cached image disposed and cleared even when an assertion fails.
                ImageTool.imageCaching = false;
                foreach (Image image in ImageTool.imageCache.Values)
                    image.Dispose();
                ImageTool.imageCache.Clear();
            }
        }
    }
}
