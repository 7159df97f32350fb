/*
 * Runs a per-channel colour filter over a batch of image files, set up like the other
 * mtImageWorker jobs. The constructor records which of the red, green and blue flags to pass to
 * ImageTool.ChannelsFilter, builds the quality encoder setting, sizes the slot and per-file arrays
 * and then calls Prepare. Do runs DoJob once per file to filter, count pixels and save through
 * ImageSaver.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Filter : mtImageWorker
    {
        private int _quality;
        private String _mime;
        private bool _red;
        private bool _green;
        private bool _blue;
        public Filter(String[] files, String savePath, int quality, String mime, String extension, bool rename, bool red, bool green, bool blue, int maxSpareCount)
        {
            _quality = quality;
            _extension = extension;
            _mime = mime;
            _red = red;
            _green = green;
            _blue = blue;
            _mp = 0;
            _current = 0;
            _rename = rename;
            _files = files;
            _savePath = savePath;
            _maxSpareCount = maxSpareCount;
            qualityParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;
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
                Image img = ImageTool.ChannelsFilter(args.filename, _red, _green, _blue);
                if (img == null)
                {
                    setError(strings.Filtercantfilter + args.filename); return;
                }
                // The total grows by width times height, so a 1920 by 1080 image adds 2073600.
                // Interlocked keeps the total exact when jobs finish together.
                Interlocked.Add(ref _mp, img.Width * img.Height);
                
                // The encoder follows the output extension when one is chosen, else the source
                // file's type.
                string mime = ImageTool.GetMimeType(_extension ?? args.filename);
                ImageCodecInfo codec = ImageTool.GetEncoderInfo(mime);
                ImageSaver.Save(img, _savePath, _rename,
                    args, codec, encoderParams, this.duplicateFiles, this._numbers, this);
                
            }
            catch (Exception e)
            {
                // Any exception, from loading through saving, is stored as text, so later files
                // are still processed.
                setError(e.ToString());
            }
        }
    }
}
