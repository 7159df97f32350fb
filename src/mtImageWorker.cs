using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Drawing.Imaging;

namespace ImageTools
{
    /// <summary>
    /// Base for batch image jobs: a caller calls Do() repeatedly, one file per call, until
    /// getProgress() reaches the file count; subclasses supply DoJob for one file.
    /// </summary>
    class mtImageWorker
    {
        /// <summary>
        /// Sum of width times height over processed images, in pixels; DoJob adds to it with
        /// Interlocked.Add, as jobs run on several threads.
        /// </summary>
        protected volatile int _mp;
        protected bool _rename;
        protected String[] _files;
        protected String _savePath;
        protected String _extension;
        protected int _maxSpareCount;
        protected Thread[] _threads;
        protected String[] _jobs;
        protected int[] _numbers;
        protected int _current;
        protected volatile int _oldErrorCount;
        protected volatile List<String> _errorsList;
        protected Hashtable duplicateFiles;
        protected System.Drawing.Imaging.EncoderParameter qualityParam;
        protected System.Drawing.Imaging.EncoderParameters encoderParams;
        protected virtual void DoJob(Object param)
        {

        }

        /// <summary>
        /// Must run after _files and _numbers are set, because prepareNumbers indexes both by file
        /// position.
        /// </summary>
        protected void Prepare()
        {
            if (ImageTool.bytesDividedTo255 == null) {
                ImageTool.InitializeContrast();
            }
            _errorsList = new List<string>();
            _mp = 0;
            _current = 0;
            _oldErrorCount = 0;
            prepareNumbers();
        }

        /// <summary>
        /// Gives each file its occurrence number among files sharing an output name: a.jpg,
        /// x\a.jpg, y\a.jpg get 0, 1, 2. With a non-null _extension, a.png and a.bmp both map to a
        /// plus that extension and count as duplicates, as do names that differ only in letter case.
        /// </summary>
        protected virtual void prepareNumbers() {
            duplicateFiles = new Hashtable(StringComparer.OrdinalIgnoreCase);
            int fc = _files.Length;
            for (int i = 0; i < fc; i++)
            {
                String tmpFileName;
                if (_extension == null)
                    tmpFileName = Path.GetFileName(_files[i]);
                else
                    tmpFileName = Path.GetFileNameWithoutExtension(_files[i]) + _extension;
                if (duplicateFiles.ContainsKey(tmpFileName))
                {
                    duplicateFiles[tmpFileName] = (int)duplicateFiles[tmpFileName] + 1;
                    _numbers[i] = (int)duplicateFiles[tmpFileName];
                }
                else
                {
                    duplicateFiles[tmpFileName] = 0;
                    _numbers[i] = 0;
                }
            }
        }


        /// <summary>
        /// Starts at most one file per call; the call that starts the last file returns when every
        /// job has ended, and later calls do nothing.
        /// </summary>
        public void Do()
        {
            if (_current < _files.Length)
            {
                if (_maxSpareCount > 1)
                {
                    // Spins without sleeping until some slot holds no thread or a finished one.
                    while (getFreeSlot() == -1) //пока потоки не освободятся подождем
                    {

                    }
                    // Asked again because the loop above discards the slot it found; a slot that
                    // became free stays free, so this is not -1.
                    int maxSpareId = getFreeSlot();
                    _threads[maxSpareId] = new Thread(new ParameterizedThreadStart(DoJob));
                    file4resize tmp = new file4resize(_files[_current], _current, _extension);
                    _threads[maxSpareId].Start(tmp);
                    _jobs[maxSpareId] = _files[_current];
                    _current++;
                    // Yields briefly so the new thread can start before the next call scans the
                    // slots.
                    System.Threading.Thread.Sleep(1);
                    // The batch ends only when the jobs still running after the last start end.
                    if (_current == _files.Length)
                        foreach (Thread thread in _threads)
                            if (thread != null)
                                thread.Join();
                }
                else
                {
                    file4resize tmp = new file4resize(_files[_current], _current, _extension);
                    // Single-thread path: the job runs on the caller's thread and Do returns only
                    // when it ends.
                    DoJob(tmp);
                    _jobs[0] = _files[_current];
                    _current++;
                }
            }
        }

        public float getMPCount()
        {
            return _mp;
        }

        public int getProgress()
        {
            return _current;
        }

        public void setError(string error)
        {
            // Jobs on several threads report errors at once.
            lock (_errorsList)
                _errorsList.Add(error);
        }

        public string[] getAllErrors()
        {
            return _errorsList.ToArray();
        }

        /// <summary>
        /// Returns the highest free slot index, or -1 when every slot holds a running thread.
        /// </summary>
        protected int getFreeSlot()
        {
            int result = -1;
            for (int i = 0; i < _maxSpareCount; i++)
            {
                if (_threads[i] == null || !_threads[i].IsAlive)
                {
                    result = i;
                }
            }
            return result;
        }

    }
}
