/*
 * Rotates and/or mirrors each queued image and saves it through ImageSaver as an mtImageWorker
 * job. The constructor keeps the rotation string and flip code, builds the shared JPEG quality
 * parameter, sizes the worker arrays and then calls Prepare. DoJob opens the file and copies it if
 * it came from the image cache. It applies rotation first and the flip second, adds the pixel
 * count to the shared total and saves.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Flipper : mtImageWorker
    {
        int _quality;
        int _flip;
        string _rotate;

        public Flipper(string[] files, string savePath, int quality, string rotate, int flip, bool rename, int maxSpareCount)
        {
            _quality = quality;
            _rotate = rotate;
            _flip = flip;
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
            _numbers = new int[_files.Length];
            Prepare();
        }

        protected override void DoJob(object f4r)
        {
            file4resize args = (file4resize)f4r;

            try
            {
                Image tmp;
                
                Image tmpI = ImageTool.OpenFromFile(args.filename);
                // A cached image is cloned so that RotateFlip does not change the shared cached
                // copy. ImageSaver later disposes the clone because the clone is not in the cache.
                if (ImageTool.imageCache.ContainsKey(args.filename) == true)
                    tmp = (Image)tmpI.Clone();
                else
                    tmp = tmpI;

                Interlocked.Add(ref _mp, tmp.Width * tmp.Height);

                String mime = ImageTool.GetMimeType(args.filename);
                ImageCodecInfo codec = ImageTool.GetEncoderInfo(mime);

                // Only "90", "180" and "270" rotate, each clockwise; any other string leaves the
                // orientation unchanged.
                switch (_rotate)
                {
                    case "90":
                        tmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    case "180":
                        tmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case "270":
                        tmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                }

                // Applied after rotation, so it mirrors the already rotated image. A value of 1
                // mirrors left-right. A value of 2 (a 180° turn plus a horizontal mirror) mirrors
                // top-bottom. A value of 3 (a plain 180° turn) mirrors both ways. Other values do
                // nothing.
                if (_flip == 1)
                    tmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
                else if (_flip == 2)
                    tmp.RotateFlip(RotateFlipType.Rotate180FlipX);
                else if (_flip == 3)
                    tmp.RotateFlip(RotateFlipType.Rotate180FlipNone);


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
