/*
 * Runs a border-removal pass over a batch of image files, using the shared mtImageWorker job
 * machinery. The constructor stores the four offsets, builds a single quality encoder setting and
 * sizes the arrays before calling Prepare. Each DoJob call passes one file through
 * ImageTool.Deborder, adds its pixel count to the total and hands the image to ImageSaver.
 * Failures go to the error list instead of being thrown.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Deborderer: mtImageWorker
    {
        private int _dX;
        private int _dX2;
        private int _dY;
        private int _dY2;
        private int _quality;
        public Deborderer(String[] files, String extension, String savePath, int dX, int dY, int dX2, int dY2, int quality, bool rename, int maxSpareCount)
        {
            _dX = dX;
            _dX2 = dX2;
            _extension = extension;
            _dY = dY;
            _dY2 = dY2;
            _quality = quality;
            _mp = 0;
            _current = 0;
            _rename = rename;
            _files = files;
            _savePath = savePath;
            _maxSpareCount = maxSpareCount;
            qualityParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;
            // _threads and _jobs get one slot per allowed concurrent job, and _numbers gets one
            // entry per file. _numbers must exist before Prepare, because prepareNumbers writes
            // into it.
            _threads = new Thread[maxSpareCount];
            _jobs = new string[maxSpareCount];
            _numbers = new int[_files.Length];
            Prepare();
        }

        protected override void DoJob(Object f4r)
        {
            file4resize args = (file4resize)f4r;
            try
            {

                Image img = ImageTool.Deborder(args.filename, _dX, _dY, _dX2, _dY2);
                if (img == null)
                {
                    setError(strings.Debordercantdeborder+args.filename); return;
                }
                Interlocked.Add(ref _mp, img.Width * img.Height);
                string mime = ImageTool.GetMimeType(_extension ?? args.filename);
                ImageCodecInfo codec = ImageTool.GetEncoderInfo(mime);
                ImageSaver.Save(img, _savePath, _rename, args, codec, encoderParams, this.duplicateFiles, this._numbers, this);
            }
            catch (Exception e)
            {
                setError(e.ToString());
            }
        }
    }
}
