/*
 * Builds the main window entirely in code: a list view of images with thumbnails, a scrollable
 * table of job inputs, a log with a progress bar and a Stop button, and one menu. AddOperation
 * makes each job's menu item. Its lambda reads the inputs only when the item is clicked, builds
 * the matching worker from the selected files, and hands it to UIController with the list, log and
 * progress controls. DisableForm and EnableForm lock and unlock the menu and inputs around a
 * batch, and the stop field carries a Stop click to the running batch. AddImages keeps list items,
 * thumbnails and ImageTool.resolutions in step.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace ImageTools
{
    /// <summary>
    /// Main window: the image list with thumbnails, the job menu, the job inputs and the log.
    /// </summary>
    public class Form1 : Form
    {
        // Set by the Stop button; UIController ends the batch when it is true.
        public bool stop;

        /// <summary>
        /// Each item shows the file name, keeps its full path in Tag and points at its thumbnail by
        /// ImageIndex; jobs take their files from the selected items.
        /// </summary>
        internal ListView listView1;
        internal ListBox listBox1;
        internal ProgressBar progressBar1;
        /// <summary>
        /// Holds one 96x96 thumbnail per list item, in the order they were added, so an item's
        /// ImageIndex is its thumbnail's position here.
        /// </summary>
        internal ImageList thumbnails;
        internal Label resolutionLabel;
        internal Button stopButton;
        internal ToolStripMenuItem mainMenu;
        internal ToolStripMenuItem resizeMenu;
        internal ToolStripMenuItem negativeMenu;
        internal Panel inputsPanel;
        internal TextBox outputBox;
        internal NumericUpDown qualityBox;
        internal CheckBox renameBox;
        internal NumericUpDown widthBox;
        internal NumericUpDown heightBox;
        internal CheckBox proportionalBox;
        internal NumericUpDown offsetXBox;
        internal NumericUpDown offsetYBox;
        internal NumericUpDown borderLeftBox;
        internal NumericUpDown borderTopBox;
        internal NumericUpDown borderRightBox;
        internal NumericUpDown borderBottomBox;
        internal CheckBox redBox;
        internal CheckBox greenBox;
        internal CheckBox blueBox;
        internal ComboBox rotateBox;
        internal ComboBox flipBox;
        internal ComboBox convertBox;
        private TableLayoutPanel inputsTable;

        public Form1()
        {
            Text = strings.IMDrops;
            ClientSize = new Size(1000, 760);

            thumbnails = new ImageList();
            thumbnails.ColorDepth = ColorDepth.Depth32Bit;
            thumbnails.ImageSize = new Size(96, 96);

            listView1 = new ListView();
            listView1.Dock = DockStyle.Fill;
            listView1.View = View.LargeIcon;
            listView1.MultiSelect = true;
            // Keeps the selection highlighted while focus is on the menu or the inputs, so the
            // user still sees which images a job will take.
            listView1.HideSelection = false;
            listView1.LargeImageList = thumbnails;
            listView1.KeyDown += listView1_KeyDown;
            listView1.SelectedIndexChanged += listView1_SelectedIndexChanged;

            inputsTable = new TableLayoutPanel();
            inputsTable.Dock = DockStyle.Top;
            inputsTable.AutoSize = true;
            // Captions size to their text and inputs take all remaining width; AddInput fills one
            // row per call, so the order of the Add calls below is the order on screen.
            inputsTable.ColumnCount = 2;
            inputsTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inputsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            outputBox = new TextBox();
            // Results go to the process's current directory until the user picks another folder.
            outputBox.Text = Directory.GetCurrentDirectory();
            outputBox.Dock = DockStyle.Fill;
            Button browseButton = new Button();
            browseButton.Text = "...";
            browseButton.Dock = DockStyle.Right;
            browseButton.Width = 40;
            browseButton.Click += browseButton_Click;
            Panel outputPanel = new Panel();
            // The panel is one button tall; the button is added after the text box, so it is
            // docked first, takes its strip on the right, and the box fills what remains.
            outputPanel.Height = browseButton.Height;
            outputPanel.Controls.Add(outputBox);
            outputPanel.Controls.Add(browseButton);
            AddInput(strings.Output, outputPanel);

            // Sizes and quality start at 1, offsets and borders at 0; the last argument is the
            // starting value and must lie inside the range, as AddNumber explains.
            qualityBox = AddNumber(strings.Quality, 1, 100, 90);
            renameBox = AddCheck(strings.Rename, false);
            widthBox = AddNumber(strings.Width, 1, 100000, 800);
            heightBox = AddNumber(strings.Height, 1, 100000, 600);
            proportionalBox = AddCheck(strings.proportional, true);
            offsetXBox = AddNumber(strings.OffsetX, 0, 100000, 0);
            offsetYBox = AddNumber(strings.OffsetY, 0, 100000, 0);
            borderLeftBox = AddNumber(strings.BorderLeft, 0, 100000, 0);
            borderTopBox = AddNumber(strings.BorderTop, 0, 100000, 0);
            borderRightBox = AddNumber(strings.BorderRight, 0, 100000, 0);
            borderBottomBox = AddNumber(strings.BorderBottom, 0, 100000, 0);
            redBox = AddCheck(strings.Red, true);
            greenBox = AddCheck(strings.Green, true);
            blueBox = AddCheck(strings.Blue, true);
            // Flipper gets the selected item's text, such as "90", while for Flip below it gets
            // the index.
            rotateBox = AddChoice(strings.Rotate, "0", "90", "180", "270");
            // The item's index is the flip code that Flipper reads.
            flipBox = AddChoice(strings.Flip, strings.none, strings.Horizontally, strings.Vertically, strings.HorizontallynVertically);
            // Index 0 means keep each file's type; ConvertTo and Mime turn the choice into the
            // extension and MIME type the workers get.
            convertBox = AddChoice(strings.Convertto, strings.none, ".jpg", ".png", ".bmp", ".gif", ".tiff", ".emf");

            inputsPanel = new Panel();
            inputsPanel.Dock = DockStyle.Right;
            inputsPanel.Width = 300;
            inputsPanel.AutoScroll = true;
            inputsPanel.Controls.Add(inputsTable);

            resolutionLabel = new Label();
            resolutionLabel.Dock = DockStyle.Top;
            resolutionLabel.Text = strings.Noselected;

            listBox1 = new ListBox();
            listBox1.Dock = DockStyle.Fill;
            listBox1.HorizontalScrollbar = true;

            progressBar1 = new ProgressBar();
            progressBar1.Dock = DockStyle.Fill;

            stopButton = new Button();
            stopButton.Text = strings.Stop;
            stopButton.Dock = DockStyle.Right;
            stopButton.Enabled = false;
            stopButton.Click += stopButton_Click;

            Panel progressPanel = new Panel();
            progressPanel.Dock = DockStyle.Bottom;
            progressPanel.Height = stopButton.Height;
            progressPanel.Controls.Add(progressBar1);
            progressPanel.Controls.Add(stopButton);

            Panel logPanel = new Panel();
            logPanel.Dock = DockStyle.Bottom;
            logPanel.Height = 180;
            logPanel.Controls.Add(listBox1);
            logPanel.Controls.Add(progressPanel);
            logPanel.Controls.Add(resolutionLabel);

            // Every AddMenu call adds to this item, so it must exist before the first of them;
            // entries appear in call order.
            mainMenu = new ToolStripMenuItem(strings.MainM);
            AddMenu(strings.AddImagesM, addImagesMenu_Click);
            // Each lambda runs only when its menu item is clicked, so the worker gets the input
            // values of that moment; every worker gets the machine's processor count as its last
            // argument.
            resizeMenu = AddOperation(strings.ResizeM, strings.Resize, files =>
                new Resizer(files, outputBox.Text, (int)widthBox.Value, (int)heightBox.Value, (int)qualityBox.Value,
                    proportionalBox.Checked, renameBox.Checked, Environment.ProcessorCount));
            AddOperation(strings.CropM, strings.Crop, files =>
                new Cropper(files, outputBox.Text, (int)widthBox.Value, (int)heightBox.Value, (int)qualityBox.Value,
                    renameBox.Checked, (int)offsetXBox.Value, (int)offsetYBox.Value, Environment.ProcessorCount));
            AddOperation(strings.DeborderM, strings.Deborder, files =>
                new Deborderer(files, ConvertTo(), outputBox.Text, (int)borderLeftBox.Value, (int)borderTopBox.Value,
                    (int)borderRightBox.Value, (int)borderBottomBox.Value, (int)qualityBox.Value, renameBox.Checked,
                    Environment.ProcessorCount));
            AddOperation(strings.ChannelsFilteringM, strings.Filter, files =>
                new Filter(files, outputBox.Text, (int)qualityBox.Value, Mime(), ConvertTo(), renameBox.Checked,
                    redBox.Checked, greenBox.Checked, blueBox.Checked, Environment.ProcessorCount));
            AddOperation(strings.FlipRotateM, strings.FlipRotate, files =>
                new Flipper(files, outputBox.Text, (int)qualityBox.Value, (string)rotateBox.SelectedItem,
                    flipBox.SelectedIndex, renameBox.Checked, Environment.ProcessorCount));
            AddOperation(strings.toGrayscaleM, strings.Grayscale, files =>
                new Grayscaler(files, outputBox.Text, (int)qualityBox.Value, Mime(), ConvertTo(), renameBox.Checked,
                    Environment.ProcessorCount));
            negativeMenu = AddOperation(strings.toNegativeM, strings.Negative, files =>
                new Negativer(files, outputBox.Text, (int)qualityBox.Value, Mime(), ConvertTo(), renameBox.Checked,
                    Environment.ProcessorCount));
            AddOperation(strings.toSepiaM, strings.Sepia, files =>
                new Sepiar(files, outputBox.Text, (int)qualityBox.Value, Mime(), ConvertTo(), renameBox.Checked,
                    Environment.ProcessorCount));
            // Closing the main form ends Application.Run in Program.
            AddMenu(strings.ExitM, (sender, e) => Close());
            MenuStrip menuStrip = new MenuStrip();
            menuStrip.Items.Add(mainMenu);
            MainMenuStrip = menuStrip;

            // Docked controls are laid out from the last added to the first.
            Controls.Add(listView1);
            Controls.Add(inputsPanel);
            Controls.Add(logPanel);
            // Added last, the menu strip is docked first and takes the top; then the log panel
            // takes the bottom, the inputs panel the right, and the list view fills the rest.
            Controls.Add(menuStrip);
        }

        /// <summary>
        /// Puts the caption in the first column and the input, stretched to fill its cell, in the
        /// second, which makes one new row.
        /// </summary>
        private void AddInput(string caption, Control input)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            // Anchoring only to the left centres the label vertically in its row beside a taller
            // input.
            label.Anchor = AnchorStyles.Left;
            input.Dock = DockStyle.Fill;
            inputsTable.Controls.Add(label);
            inputsTable.Controls.Add(input);
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because a value outside the current range
        /// throws; with the default maximum of 100, setting 800 first would fail.
        /// </summary>
        private NumericUpDown AddNumber(string caption, int minimum, int maximum, int value)
        {
            NumericUpDown number = new NumericUpDown();
            number.Minimum = minimum;
            number.Maximum = maximum;
            number.Value = value;
            AddInput(caption, number);
            return number;
        }

        private CheckBox AddCheck(string caption, bool value)
        {
            CheckBox check = new CheckBox();
            check.Checked = value;
            AddInput(caption, check);
            return check;
        }

        /// <summary>
        /// DropDownList allows only the listed items, and selecting index 0 up front gives the jobs
        /// a real item to read from the start: "0" for Rotate, the none entry for Flip and Convert
        /// to.
        /// </summary>
        private ComboBox AddChoice(string caption, params string[] items)
        {
            ComboBox choice = new ComboBox();
            choice.DropDownStyle = ComboBoxStyle.DropDownList;
            choice.Items.AddRange(items);
            choice.SelectedIndex = 0;
            AddInput(caption, choice);
            return choice;
        }

        private ToolStripMenuItem AddMenu(string caption, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(caption);
            item.Click += click;
            mainMenu.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// A menu item that runs the worker made by createWorker on the selected images.
        /// </summary>
        private ToolStripMenuItem AddOperation(string caption, string processName, Func<string[], mtImageWorker> createWorker)
        {
            // The selected files are read at click time, and the same array both builds the worker
            // and goes to ProcessUICommand, with processName passed along as given.
            return AddMenu(caption, (sender, e) =>
            {
                string[] files = UIController.getTagsArrayFromListView(listView1);
                new UIController(createWorker(files), this).ProcessUICommand(files, listView1, listBox1, progressBar1, processName);
            });
        }

        // The output extension chosen in Convert to, or null to keep each file's own type.
        private string ConvertTo()
        {
            // For example, index 2 gives ".png", while index 0, the none entry, gives null.
            return convertBox.SelectedIndex == 0 ? null : (string)convertBox.SelectedItem;
        }

        private string Mime()
        {
            // Null stays null, so a worker sees no conversion in both values; otherwise the
            // extension picks the type, ".png" giving "image/png".
            string convertTo = ConvertTo();
            return convertTo == null ? null : ImageTool.GetMimeType(convertTo);
        }

        /// <summary>
        /// Clears stop first so a Stop click left over from the last batch does not end the new one
        /// at once; menu and inputs stay locked so settings cannot change and no second job can
        /// start until EnableForm.
        /// </summary>
        public void DisableForm()
        {
            stop = false;
            mainMenu.Enabled = false;
            inputsPanel.Enabled = false;
            stopButton.Enabled = true;
        }

        /// <summary>
        /// Leaves stop as it is, so after a stopped batch it stays true until the next DisableForm.
        /// </summary>
        public void EnableForm()
        {
            mainMenu.Enabled = true;
            inputsPanel.Enabled = true;
            stopButton.Enabled = false;
        }

        /// <summary>
        /// Adds an item and a thumbnail for each file, in the same order, and records its size.
        /// </summary>
        public void AddImages(string[] files)
        {
            // BeginUpdate holds back repainting until EndUpdate, so many files cause one redraw;
            // because errors are caught per file, a failing file does not skip EndUpdate.
            listView1.BeginUpdate();
            foreach (string file in files)
            {
                try
                {
                    // Disposing the loaded image right after use releases the file, which
                    // Image.FromFile keeps open while the image lives.
                    using (Image image = Image.FromFile(file))
                    {
                        // The thumbnail goes in first so Count - 1 is its index; ImageIndex relies
                        // on the two lists growing together.
                        thumbnails.Images.Add(MakeThumbnail(image));
                        ListViewItem item = new ListViewItem(Path.GetFileName(file), thumbnails.Images.Count - 1);
                        item.Tag = file;
                        listView1.Items.Add(item);
                        // The indexer overwrites, so adding the same path twice lists it twice but
                        // keeps one size entry.
                        ImageTool.resolutions[file] = new Resolution(image.Width, image.Height);
                    }
                }
                catch (Exception e)
                {
                    // A file that is missing or not an image is reported and skipped; the
                    // remaining files still load.
                    UIController.ShowError(e);
                }
            }
            listView1.EndUpdate();
        }

        // The image fitted into the thumbnail size, proportions kept, centred.
        private Image MakeThumbnail(Image image)
        {
            // Example: a 40x20 image in 96x96 gets scale min(2.4, 4.8) = 2.4, so it is drawn 96x48
            // at (0, 24); small images are enlarged the same way.
            Size size = thumbnails.ImageSize;
            // The new bitmap has an alpha channel and starts transparent, so the margins around
            // the drawn image stay clear.
            Bitmap thumbnail = new Bitmap(size.Width, size.Height);
            float scale = Math.Min((float)size.Width / image.Width, (float)size.Height / image.Height);
            // Max(1, ...) keeps a very thin image visible: 1000x1 gives scale 0.096, and its
            // height truncates to 0, raised to 1.
            int width = Math.Max(1, (int)(image.Width * scale));
            int height = Math.Max(1, (int)(image.Height * scale));
            using (Graphics g = Graphics.FromImage(thumbnail))
                g.DrawImage(image, (size.Width - width) / 2, (size.Height - height) / 2, width, height);
            return thumbnail;
        }

        private void addImagesMenu_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                // The text before the bar is the label shown in the dialog, the part after it the
                // extensions offered.
                dialog.Filter = strings.AllImageTypes + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.emf";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    AddImages(dialog.FileNames);
            }
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = strings.FolderDialogDescription;
                // The dialog opens at the current output folder.
                dialog.SelectedPath = outputBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    outputBox.Text = dialog.SelectedPath;
            }
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            // Only raises the flag; the batch itself decides when to end.
            stop = true;
        }

        private void listView1_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Delete is handled; it removes the selected items through UIController.
            if (e.KeyCode == Keys.Delete)
                UIController.deleteSelectedFromListView(listView1);
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With nothing selected the label falls back to the placeholder; otherwise it joins
            // the keys of the returned dictionary, so equal sizes show once: 40x20, 40x20 and
            // 10x10 give "40x20, 10x10".
            if (listView1.SelectedItems.Count == 0)
                resolutionLabel.Text = strings.Noselected;
            else
                resolutionLabel.Text = string.Join(", ", UIController.getResolutionArrayFromListView(listView1).Keys);
        }
    }
}
