/*
 * Resizes a list of image files and saves them to a folder, using mtImageWorker's threads, with
 * DoJob handling one file. The constructor stores the options, builds one JPEG-style quality
 * parameter shared by every save, sizes the thread and job arrays by maxSpareCount, and then calls
 * Prepare.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing;
using System.Threading;



namespace ImageTools{
	class Resizer : mtImageWorker {

		private int _width;
		private int _height;
		private int _quality;
		private bool _fixProp;

		public Resizer(string[] files, string savePath, int Width, int Height, int quality, bool fixProp, bool rename, int maxSpareCount)
		{
			_width = Width;
			_height = Height;
			_quality = quality;
			_fixProp = fixProp;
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
			Image image;
			file4resize args = (file4resize)f4r;
			try
			{
				if (_fixProp) 
				{
					image = ImageTool.ResizeFixed(args.filename, _width, _height);
				} 
				else 
				{
					image = ImageTool.Resize(args.filename, _width, _height);
				};

				// Pixel count is added atomically so concurrent jobs can total it; an 800x600
				// result adds 480000.
				Interlocked.Add(ref _mp, image.Width * image.Height);
				string mimeType = ImageTool.GetMimeType(args.filename);
				ImageCodecInfo codec = ImageTool.GetEncoderInfo(mimeType);

				ImageSaver.Save(image, _savePath, _rename, args, codec, encoderParams, duplicateFiles, _numbers, this);
			}
			catch (Exception e)
			{
				// Any failure in resizing or saving is reported as text rather than rethrown.
				setError(e.ToString());
			}
		}

	};
};
