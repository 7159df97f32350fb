/*
 * Connects the WinForms UI to the image workers. Static helpers show error boxes, remove list
 * items while keeping thumbnail indices aligned, and read file paths or resolutions from the tags
 * of a ListView's items. An instance pairs one mtImageWorker with the main form. ProcessUICommand
 * disables the form and drives the worker until all files are done or a stop is requested,
 * updating the progress bar as it goes. It then re-enables the form and logs errors and throughput
 * to the list box.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ImageTools
{
    class UIController
    {
        public static void ShowError(Exception e)
        {
            MessageBox.Show(e.Message, strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowError(string caption, string error)
        {
            MessageBox.Show(error, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // used for multithreading
        private mtImageWorker _mtWorker;
        // reference to the form
        private Form1 _form;

        public UIController(mtImageWorker mtWorker, Form1 form1)
        {
            _mtWorker = mtWorker;
            _form = form1;
        }

        /// <summary>
        /// Removes the first selected item. If that item has a thumbnail, its index and the indices
        /// of later items are lowered by one before the image is dropped. For example, removing
        /// image 3 turns indices 4 and 5 into 3 and 4, so they still point at their own thumbnails.
        /// An empty selection makes the index lookup throw.
        /// </summary>
        public static void Remove(ListView listView1)
        {
            int idx = listView1.SelectedIndices[0];
            int tmp = idx;
            int ImageIndex = listView1.Items[idx].ImageIndex;
            if (ImageIndex > -1)
            {
                for (; idx < listView1.Items.Count; idx++)
                    if (listView1.Items[idx].ImageIndex > -1)
                        listView1.Items[idx].ImageIndex -= 1;
                listView1.LargeImageList.Images.RemoveAt(ImageIndex);
            }
            Application.DoEvents();
            listView1.Items[tmp].Remove();
        }

        // deletes all selected files from listView1
        public static int deleteSelectedFromListView(ListView listView1)
        {
            // Each successful Remove drops one selected item; a failing call is reported in a
            // message box and the loop continues.
            while (listView1.SelectedItems.Count > 0)
            {
                try
                {
                    Remove(listView1);
                }
                catch (Exception e)
                {
                    UIController.ShowError(e);
                }
            }
            return listView1.Items.Count;
        }

        public static string[] getTagsArrayFromListViewFull(ListView listView1)
        {
            int cnt = listView1.Items.Count;
            string[] outfiles = new string[cnt];
            for (int i = 0; i < cnt; i++)
                outfiles[i] = listView1.Items[i].Tag.ToString();
            return outfiles;
        }


        // fills array of files to process from listView1
        public static string[] getTagsArrayFromListView(ListView listView1)
        {
            int cnt = listView1.SelectedItems.Count;
            string[] outfiles = new string[cnt];
            for(int i = 0; i < cnt; i++)
                outfiles[i] = listView1.SelectedItems[i].Tag.ToString();
            return outfiles;
        }

        public static Dictionary<string, Resolution> getResolutionArrayFromListView(ListView listView1)
        {
            int cnt = listView1.SelectedItems.Count;
            String tag;
            Dictionary<string, Resolution> res = new Dictionary<string, Resolution>();
            for (int i = 0; i < cnt; i++)
            {
                tag = listView1.SelectedItems[i].Tag.ToString();
                try
                {
                    // Keys are the text form of each resolution, so selected files with the same
                    // resolution yield one entry. The duplicate-key exception, and any other
                    // failure for a tag, is silently skipped.
                    res.Add(ImageTool.resolutions[tag].ToString(), ImageTool.resolutions[tag]);
                }
                catch (Exception)
                {

                }
            }
            return res;
        }

        public void ProcessUICommand(string[] files, ListView listView1, ListBox listBox1, ProgressBar progressBar1, string processName)
        {
            progressBar1.Value = 0;
            listBox1.Items.Clear();
            listBox1.Items.Add(DateTime.Now.ToLongTimeString() + " [" + processName + "] " + strings.ProcessStarted);
            int num = listView1.SelectedItems.Count;
            DateTime t1 = DateTime.Now;
            _form.DisableForm();

            // Progress is compared with files.Length, while the percentage below divides by the
            // selected-item count. For example, progress 3 with 4 items selected gives 75, and the
            // result is clamped to 0..100.
            while ((_mtWorker.getProgress() < files.Length) && (_form.stop == false))
            {
                _mtWorker.Do();
                int i = (int)((float)(_mtWorker.getProgress()) * 100 / num);

                if (i < 0) 
                    i = 0;
                if (i > 100) 
                    i = 100;

                progressBar1.Value = i;

                // Pumps UI messages on roughly one loop pass in three, so the form can repaint and
                // handle input during the run.
                if (new Random().Next(3) == 1)
                    Application.DoEvents();
            }

            _form.EnableForm();

            DateTime t2 = DateTime.Now;
            TimeSpan t = t2 - t1;

            // The whole elapsed time in seconds. For example, 1 min 2.5 s gives 62.5.
            Single total_time = (Single)t.TotalSeconds;

            String[] errors = _mtWorker.getAllErrors();

            if (errors != null)
            listBox1.Items.AddRange(errors);
            // Divides the total pixel count by 1,048,576 and by the elapsed seconds, then rounds
            // to two places. For example, 10,485,760 pixels in 5 s gives 2.
            double mpcount = Math.Round(_mtWorker.getMPCount() / 1048576.0 / total_time, 2);

            listBox1.Items.Add(DateTime.Now.ToLongTimeString() + " ["+processName+"] " + strings.ProcessEnded + "  " + mpcount + strings.Measure);
            listView1.Focus();
            progressBar1.Value = 100;
        }
    }
}
