/*
 * Crops each queued image to a fixed width and height at a fixed offset, then saves it through
 * ImageSaver as an mtImageWorker job. The constructor stores the settings and file list, builds
 * one JPEG quality parameter, sizes the thread, job and numbering arrays, and calls Prepare last.
 * DoJob crops one file, adds its pixel count to the shared total, chooses an encoder from the
 * source's MIME type and saves.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Cropper : mtImageWorker
    {
        int _width;
        int _height;
        int _quality;
        int _offsetX;
        int _offsetY;

        public Cropper(string[] files, string savePath, int Width, int Height, int quality, bool rename, int offsetX, int offsetY, int maxSpareCount)
        {
            _width = Width;
            _height = Height;
            _quality = quality;
            _offsetX = offsetX;
            _offsetY = offsetY;
            _mp = 0;
            _current = 0;
            _rename = rename;
            _files = files;
            _savePath = savePath;
            _maxSpareCount = maxSpareCount;

            qualityParam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;
            _threads = new Thread[maxSpareCount];
            _jobs = new string[maxSpareCount];
            // One numbering slot per input file; ImageSaver indexes it by the job counter when it
            // builds duplicate names.
            _numbers = new int[_files.Length];
            Prepare();
        }

        protected override void DoJob(object f4r)
        {
            Image tmp;

            file4resize args = (file4resize)f4r;

            try
            {
                tmp = ImageTool.Crop(args.filename, _width, _height, _offsetX, _offsetY);
                // A null crop is logged with the file name and no output is written.
                if (tmp == null)
                {
                    setError(strings.Cropcantcrop + args.filename);
                    return;
                }

                // Added atomically because concurrent jobs share _mp; for example, a 200×100 crop
                // adds 20,000.
                Interlocked.Add(ref _mp, tmp.Width * tmp.Height);

                String mime = ImageTool.GetMimeType(args.filename);
                ImageCodecInfo codec = ImageTool.GetEncoderInfo(mime);


                ImageSaver.Save(tmp,
                    _savePath,
                    _rename,
                    args,
                    codec,
                    encoderParams,
                    duplicateFiles,
                    _numbers,
                    this
                    );

            }
            catch (Exception e)
            {
                setError(e.ToString());
            }
        }
    }
}
