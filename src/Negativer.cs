using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ImageTools
{
    class Negativer : mtImageWorker
    {

        int _quality;
        string _mime;

        public Negativer(string[] files, string savePath, int quality, string mime,
            string extension, bool rename, int maxSpareCount)
        {
            _quality = quality;
            _extension = extension;
            _mime = mime;
            _mp = 0;
            _current = 0;
            _rename = rename;
            _files = files;
            _savePath = savePath;            
            _maxSpareCount = maxSpareCount;

            // The one parameter set is shared by every save this worker makes.
            qualityParam = new EncoderParameter(Encoder.Quality, quality);
            this.encoderParams = new EncoderParameters(1);
            this.encoderParams.Param[0] = qualityParam;
            this._threads = new System.Threading.Thread[maxSpareCount];
            this._jobs = new string[maxSpareCount];
            this._numbers = new int[this._files.Length];
            this.Prepare();
        }

        protected override void DoJob(object f4r)
        {
            file4resize args = (file4resize)f4r;

            try
            {
                Image image = ImageTool.ToNegative(args.filename);
                if (image == null)
                {
                    setError(strings.Negativecantnegative + args.filename);
                    return;
                }

                // Pixel tally for reporting: a 1920x1080 image adds 2,073,600, atomically, as
                // concurrent jobs add to it.
                System.Threading.Interlocked.Add(ref _mp, image.Width * image.Height);

                // The encoder follows the output extension when one is chosen, else the source
                // file's type.
                string mime = ImageTool.GetMimeType(_extension ?? args.filename);
                ImageCodecInfo codec = ImageTool.GetEncoderInfo(mime);

                ImageSaver.Save(image, _savePath, _rename, args, codec, encoderParams, duplicateFiles, _numbers, this);
            }
            catch (Exception ec)
            {
                // Failures are reported as text and the job ends, so one bad file does not stop
                // the batch.
                setError(ec.ToString());
            }
        }


    }
}
