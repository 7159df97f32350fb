/*
 * Writes a processed image to the output folder and decides its format, its name and whether to
 * dispose it. Save maps the job's extension to an ImageFormat and builds the output path, either
 * from the job counter or from the source name with a duplicate suffix. It then writes with the
 * JPEG encoder settings, with the plain format, or through SaveMetaFile for metafile extensions.
 * SaveMetaFile records a metafile against a device context taken from the image or from a
 * non-indexed copy of it.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class ImageSaver
    {
        public ImageSaver(string path)
        {

        }

        public static void SaveMetaFile(Image tmp, string path)
        {
            Bitmap newBitmap = null;
            Graphics g;
            // GDI+ cannot create a Graphics from an indexed-pixel image. Those formats are
            // therefore first drawn onto a new bitmap of the same size and resolution with a
            // non-indexed pixel format.
            if ((tmp.PixelFormat != PixelFormat.Indexed) &&
                  (tmp.PixelFormat != PixelFormat.Format1bppIndexed) &&
                  (tmp.PixelFormat != PixelFormat.Format4bppIndexed) &&
                  (tmp.PixelFormat != PixelFormat.Format8bppIndexed))
            {
                g = Graphics.FromImage(tmp);
            }
            else
            {
                newBitmap = new Bitmap(tmp.Width, tmp.Height, ImageTool.getPixelFormatNI(tmp));
                if (tmp.HorizontalResolution > 0f && tmp.VerticalResolution > 0f)
                    newBitmap.SetResolution(tmp.HorizontalResolution, tmp.VerticalResolution);

                g = Graphics.FromImage(newBitmap);

                g.DrawImage(tmp, new Rectangle(0, 0, tmp.Width, tmp.Height), new Rectangle(0, 0, tmp.Width, tmp.Height), System.Drawing.GraphicsUnit.Pixel);
            }

            // The HDC serves as the reference device for the new metafile. It is held while the
            // metafile is drawn and disposed, and is released only afterward.
            IntPtr ipHdc = g.GetHdc();

            Metafile mf = new Metafile(path, ipHdc);

            Graphics mfg = Graphics.FromImage(mf);

            // The original image, not the non-indexed copy, is drawn into the metafile at its
            // origin.
            mfg.DrawImage(tmp, 0, 0);

            mfg.Dispose();

            mf.Dispose();

            g.ReleaseHdc(ipHdc);
            g.Dispose();
            if (newBitmap != null)
                newBitmap.Dispose();
        }

        public static bool Save(
            Image tmp,
            string savePath,
            bool rename,
            file4resize f4r,
            ImageCodecInfo jpegCodec,
            EncoderParameters encoderParams,
            Hashtable duplicateFiles,
            int[] numbers,
            mtImageWorker mtWorker)
        {
            // A null extension falls back to the source file's own extension; the result is
            // written back into f4r.
            if (f4r.extension == null)
                f4r.extension = System.IO.Path.GetExtension(f4r.filename);
            // Lower-casing is used only for matching, and the file name keeps the stored case:
            // ".JPG" matches the JPEG case and the written file still ends in ".JPG".
            string ext = f4r.extension.ToLower();


            // Any extension not listed below is saved as JPEG.
            ImageFormat format = ImageFormat.Jpeg;
            switch (ext)
            {
                case ".bmp":
                    {
                        format = ImageFormat.Bmp;
                        break; 
                    }
                case ".png":
                    {
                        format = ImageFormat.Png;
                        break;
                    }
                case ".tif":
                case ".tiff":
                    {
                        format = ImageFormat.Tiff;
                        break;
                    }
                case ".gif":
                    {
                        format = ImageFormat.Gif;
                        break;
                    }
                case ".jpg":
                case ".jpeg":
                    {
                        format = ImageFormat.Jpeg;
                        break;
                    }
                case ".emf":
                case ".emz":
                    {
                        format = ImageFormat.Emf;
                        break;
                    }
                default:
                    {
                        format = ImageFormat.Jpeg;
                        break;
                    }
            }

            if (rename == true)
            {
                // Renamed output is named by the job counter plus the extension, so counter 7 with
                // ".png" gives "7.png" in savePath. JPEG goes through the supplied codec and
                // quality parameters, metafile extensions through SaveMetaFile, and other formats
                // through the plain format overload.
                if (format == ImageFormat.Jpeg)
                    tmp.Save(Path.Combine(savePath, String.Concat(f4r.counter.ToString(), f4r.extension)), jpegCodec, encoderParams);
                else if (ext != ".emf" && ext != ".emz")
                    tmp.Save(Path.Combine(savePath, String.Concat(f4r.counter.ToString(), f4r.extension)), format);
                else if (ext == ".emf" || ext == ".emz")
                    SaveMetaFile(tmp, Path.Combine(savePath, String.Concat(f4r.counter.ToString(), f4r.extension)));
                tmp.Dispose();
            }
            else
            {
                String file = Path.GetFileNameWithoutExtension(f4r.filename);
                String newFile = Path.Combine(savePath, String.Concat(file, f4r.extension));
                String outFileName = String.Concat(file, f4r.extension);

                int num = (int)duplicateFiles[outFileName];

                // A numbered name is used only when the count for this output name is at least 1
                // and this job's numbers slot is nonzero. For example, a slot value of 1 turns
                // "photo.jpg" into "photo (2).jpg", and the rename is also logged as an error
                // message.
                if ((num >= 1) && numbers[f4r.counter] != 0)
                {
                    newFile = Path.Combine(savePath, String.Concat(file, " (", (numbers[f4r.counter] + 1), ")" , f4r.extension));
                    mtWorker.setError(strings.Duplicatefile + outFileName + strings.at + savePath + strings._Renaming);
                }

                if (format == ImageFormat.Jpeg)
                    tmp.Save(newFile,  jpegCodec, encoderParams);
                else if(ext != ".emf" && ext != ".emz")
                    tmp.Save(newFile, format);
                else if(ext == ".emf" || ext == ".emz")
                    SaveMetaFile(tmp, newFile);

                // A cached image is left alive for reuse; any other image, such as a result made
                // from a cached source, is disposed.
                if (ImageTool.imageCache.ContainsValue(tmp) == false)
                    tmp.Dispose();
            }


            // Every path that completes returns true; failures reach the caller as exceptions.
            return true;
        }
    }
}
