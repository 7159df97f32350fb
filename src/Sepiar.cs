/*
 * Applies a sepia tone to each queued image and saves the result through ImageSaver as an
 * mtImageWorker job. The constructor stores the optional output extension, the MIME string and the
 * rename flag. It builds one JPEG quality parameter, sizes the thread, job and numbering arrays,
 * and calls Prepare last, after every field is set. DoJob converts one file, records its pixel
 * count and saves it.
 */
using System;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageTools
{
    class Sepiar : mtImageWorker
    {
        int _quality;
        string _mime;

        public Sepiar(string[] files, string savePath, int quality, string mime, string extension, bool rename, int maxSpareCount)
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
                Image tmp = ImageTool.ToSepia(args.filename);
                // A null result from ToSepia is logged with the file name, and the job ends
                // without writing output.
                if (tmp == null)
                {
                    setError(strings.Sepiacantsepia + args.filename);
                    return;
                }
                // The pixel count of the sepia image is added to the shared megapixel total
                // atomically.
                Interlocked.Add(ref _mp, tmp.Width * tmp.Height);

                // A set output extension takes precedence over the source name when the MIME type
                // for the encoder is looked up.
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
