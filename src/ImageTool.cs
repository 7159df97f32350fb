/*
 * Opens an image file, optionally through a shared cache, turns it into a new 32-bit ARGB bitmap
 * and releases the source. Draw is the single resampling step behind resize, crop and deborder.
 * Cut clips an area to the image first, and MapPixels runs a per-pixel colour change on a Draw
 * copy. Close decides disposal: an image stays open only while its path is a cache key, so callers
 * must not touch a source after passing it to Draw or Cut. InitializeContrast must run before
 * ToGrayscale or ToSepia, which index its table.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageTools
{
    /// <summary>
    /// Image operations used by the workers. Each operation opens the file, returns a new image
    /// and disposes the opened one unless it is kept in the cache.
    /// </summary>
    static class ImageTool
    {
        /// <summary>
        /// Holds one open image per path while imageCaching is on; code in this class never
        /// disposes entries, so whoever turns caching off must dispose and clear them.
        /// </summary>
        public static Dictionary<string, Image> imageCache = new Dictionary<string, Image>();
        /// <summary>
        /// Off by default: each operation then reads the file again and frees it when done.
        /// </summary>
        public static bool imageCaching = false;
        // Pixel sizes of the loaded images, keyed by file path.
        public static Dictionary<string, Resolution> resolutions = new Dictionary<string, Resolution>();
        // bytesDividedTo255[i] is i / 255f, a channel value as a fraction.
        public static float[] bytesDividedTo255;

        /// <summary>
        /// Example: entry 51 is 0.2 and entry 255 is 1.
        /// </summary>
        public static void InitializeContrast()
        {
            float[] table = new float[256];
            for (int i = 0; i < 256; i++)
                table[i] = i / 255f;
            bytesDividedTo255 = table;
        }

        public static Image OpenFromFile(string filename)
        {
            if (!imageCaching)
                return Image.FromFile(filename);
            // The lock makes look-up and insert one step across worker threads, so a path is
            // opened once and every caller gets that same Image.
            lock (imageCache)
            {
                Image image;
                if (!imageCache.TryGetValue(filename, out image))
                {
                    image = Image.FromFile(filename);
                    imageCache[filename] = image;
                }
                return image;
            }
        }

        /// <summary>
        /// Disposes only images not held in the cache, so a cached source stays usable for the next
        /// operation on that file.
        /// </summary>
        private static void Close(string filename, Image image)
        {
            lock (imageCache)
            {
                if (!imageCache.ContainsKey(filename))
                    image.Dispose();
            }
        }

        public static string GetMimeType(string filename)
        {
            // The extension is lowered first, so ".PNG" matches; any other extension, ".jpg"
            // included, falls to JPEG.
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".png":
                    return "image/png";
                case ".bmp":
                    return "image/bmp";
                case ".gif":
                    return "image/gif";
                case ".tif":
                case ".tiff":
                    return "image/tiff";
                default:
                    return "image/jpeg";
            }
        }

        /// <summary>
        /// Matches the MIME string exactly against the installed encoders; null when none has it.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                if (codec.MimeType == mimeType)
                    return codec;
            return null;
        }

        /// <summary>
        /// A pixel format without a palette that keeps the image's transparency.
        /// </summary>
        public static PixelFormat getPixelFormatNI(Image image)
        {
            // Alpha formats, or palettes flagged as having alpha, need 32-bit ARGB; everything
            // else fits in 24-bit RGB.
            if (Image.IsAlphaPixelFormat(image.PixelFormat) || (image.Palette.Flags & (int)PaletteFlags.HasAlpha) != 0)
                return PixelFormat.Format32bppArgb;
            return PixelFormat.Format24bppRgb;
        }

        /// <summary>
        /// Draws the source rectangle of the file's image onto a new bitmap of the given size.
        /// </summary>
        private static Image Draw(string filename, Image image, Rectangle source, int width, int height)
        {
            // The result is always 32-bit ARGB, whatever the source, so it keeps transparency and
            // MapPixels can treat each pixel as four bytes.
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // SourceCopy writes pixels and alpha as they are instead of blending them over the
                // bitmap's transparent start.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Keeps the edges from blending with the transparent space around the image.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(image, new Rectangle(0, 0, width, height), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            // The source is released here, so after Draw the image argument must not be used.
            Close(filename, image);
            return result;
        }

        /// <summary>
        /// Stretches to exactly the given size: 40x20 asked for 10x10 becomes 10x10.
        /// </summary>
        public static Image Resize(string filename, int width, int height)
        {
            Image image = OpenFromFile(filename);
            return Draw(filename, image, new Rectangle(0, 0, image.Width, image.Height), width, height);
        }

        public static Image ResizeFixed(string filename, int width, int height)
        {
            Image image = OpenFromFile(filename);
            // Fits inside the box with proportions kept, shrinking or enlarging: 40x20 into 10x10
            // gives scale min(0.25, 0.5) = 0.25 and 10x5, while 40x20 into 800x600 gives scale 20
            // and 800x400; Max(1, ...) stops a side from rounding to 0.
            double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
            int newWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            return Draw(filename, image, new Rectangle(0, 0, image.Width, image.Height), newWidth, newHeight);
        }

        /// <summary>
        /// Returns null when the area lies outside the image or is empty.
        /// </summary>
        private static Image Cut(string filename, Image image, Rectangle area)
        {
            // Clipping keeps only the part inside the image: on a 1500x2000 image the area (1600,
            // 0, 100, 100) becomes empty, while on a 2000-wide one it is unchanged; a partial
            // overlap gives a smaller result.
            area.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (area.Width <= 0 || area.Height <= 0)
            {
                // Close still runs on this path, so each call frees the source once, here or
                // inside Draw.
                Close(filename, image);
                return null;
            }
            return Draw(filename, image, area, area.Width, area.Height);
        }

        public static Image Crop(string filename, int width, int height, int offsetX, int offsetY)
        {
            Image image = OpenFromFile(filename);
            return Cut(filename, image, new Rectangle(offsetX, offsetY, width, height));
        }

        public static Image Deborder(string filename, int dX, int dY, int dX2, int dY2)
        {
            Image image = OpenFromFile(filename);
            // dX, dY, dX2 and dY2 are removed from left, top, right and bottom: 100x80 with 10, 5,
            // 10, 5 keeps (10, 5, 80, 70); borders wider than the image give a negative size and
            // so null.
            return Cut(filename, image, new Rectangle(dX, dY, image.Width - dX - dX2, image.Height - dY - dY2));
        }

        /// <summary>
        /// Applies the operation to each pixel of a 32-bit copy of the file's image; the
        /// operation gets the buffer and the index of the pixel's blue byte (then green, red,
        /// alpha).
        /// </summary>
        private static Image MapPixels(string filename, Action<byte[], int> operation)
        {
            Image image = OpenFromFile(filename);
            // Going through Draw gives a same-size 32-bit copy and frees the source, so the file's
            // image itself is not edited.
            Bitmap result = (Bitmap)Draw(filename, image, new Rectangle(0, 0, image.Width, image.Height), image.Width, image.Height);
            Rectangle all = new Rectangle(0, 0, result.Width, result.Height);
            BitmapData data = result.LockBits(all, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // The buffer covers Stride bytes per row, and each pixel's offset is the row times
            // Stride plus four bytes per column.
            byte[] pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (int y = 0; y < data.Height; y++)
                for (int x = 0; x < data.Width; x++)
                    operation(pixels, y * data.Stride + x * 4);
            // Changes are made in the managed copy and reach the bitmap only when copied back
            // before UnlockBits.
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            result.UnlockBits(data);
            return result;
        }

        private static byte ToByte(float fraction)
        {
            // Clamps results above 1: white through the sepia red weights gives about 344 and is
            // stored as 255.
            return (byte)Math.Min(255, (int)Math.Round(fraction * 255));
        }

        public static Image ChannelsFilter(string filename, bool red, bool green, bool blue)
        {
            // Unchecked channels become 0 and alpha is untouched; with only red checked, yellow
            // (255, 255, 0) turns red.
            return MapPixels(filename, delegate(byte[] p, int i)
            {
                if (!blue) p[i] = 0;
                if (!green) p[i + 1] = 0;
                if (!red) p[i + 2] = 0;
            });
        }

        public static Image ToGrayscale(string filename)
        {
            float[] f = bytesDividedTo255;
            return MapPixels(filename, delegate(byte[] p, int i)
            {
                // A red pixel gives 0.299 times 255, about 76.2, stored as 76 in all three colour
                // channels.
                byte gray = ToByte(0.299f * f[p[i + 2]] + 0.587f * f[p[i + 1]] + 0.114f * f[p[i]]);
                p[i] = p[i + 1] = p[i + 2] = gray;
            });
        }

        public static Image ToNegative(string filename)
        {
            return MapPixels(filename, delegate(byte[] p, int i)
            {
                // Each colour byte is mirrored around 255 and alpha is kept: blue (0, 0, 255)
                // becomes yellow (255, 255, 0).
                p[i] = (byte)(255 - p[i]);
                p[i + 1] = (byte)(255 - p[i + 1]);
                p[i + 2] = (byte)(255 - p[i + 2]);
            });
        }

        public static Image ToSepia(string filename)
        {
            float[] f = bytesDividedTo255;
            return MapPixels(filename, delegate(byte[] p, int i)
            {
                // All three originals are read before any byte is written, so each new channel
                // uses the old values; white becomes (255, 255, 239), the blue sum being 0.937
                // times 255, about 239.
                float r = f[p[i + 2]], g = f[p[i + 1]], b = f[p[i]];
                p[i + 2] = ToByte(0.393f * r + 0.769f * g + 0.189f * b);
                p[i + 1] = ToByte(0.349f * r + 0.686f * g + 0.168f * b);
                p[i] = ToByte(0.272f * r + 0.534f * g + 0.131f * b);
            });
        }
    }
}
