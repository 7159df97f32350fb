/*
 * Converts each queued image to grayscale and saves it through ImageSaver as an mtImageWorker job.
 * The constructor stores an optional output extension and a MIME string, builds the shared JPEG
 * quality parameter, sizes the worker arrays and calls Prepare. DoJob converts one file, adds its
 * pixel count to the shared total, chooses the encoder and saves.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Grayscaler : mtImageWorker
    {
        int _quality;
        string _mime;

        public Grayscaler(string[] files, string savePath, int quality, string mime, string extension, bool rename, int maxSpareCount)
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
                Image tmp = ImageTool.ToGrayscale(args.filename);
                // A null result means the conversion failed; the error is recorded and nothing is
                // saved.
                if (tmp == null)
                {
                    setError(strings.Graycantgray + args.filename);
                    return;
                }
                Interlocked.Add(ref _mp, tmp.Width * tmp.Height);

                // When an output extension was given, its MIME type chooses the encoder; otherwise
                // the source file name does. For example, extension ".png" with "a.jpg" looks up
                // ".png", not "a.jpg".
                String mime = ImageTool.GetMimeType(_extension ?? args.filename);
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
