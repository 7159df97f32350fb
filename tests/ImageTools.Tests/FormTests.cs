/*
 * Drives Form1 as a user would, through its internal controls. Each test gets its own input and
 * output folders from TestImages and a shown form whose output box points at the output folder,
 * and Dispose frees the form. The cases cover listing and thumbnails, deleting by key, a resize
 * from the menu, stopping a batch and a crop run with several workers.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ImageTools.Tests
{
    /// <summary>
    /// The main window as a user drives it; needs a display (xvfb-run).
    /// </summary>
    public class FormTests : IDisposable
    {
        private readonly string input = TestImages.NewFolder();
        private readonly string output = TestImages.NewFolder();
        private readonly Form1 form = new Form1();

        public FormTests()
        {
            // Showing the form gives the controls their window handles, as in real use.
            form.Show();
            form.outputBox.Text = output;
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private void SelectAll()
        {
            foreach (ListViewItem item in form.listView1.Items)
                item.Selected = true;
        }

        private static Color ThumbnailCentre(ListViewItem item)
        {
            // Copies the item's thumbnail through its ImageIndex and samples the middle pixel,
            // where the centred image is drawn.
            using (Bitmap thumbnail = new Bitmap(item.ImageList.Images[item.ImageIndex]))
                return thumbnail.GetPixel(thumbnail.Width / 2, thumbnail.Height / 2);
        }

        [Fact]
        public void AddImagesListsThemAndShowsTheSelectedSizes()
        {
            string[] files =
            {
                TestImages.Solid(input, "a.png", 40, 20, Color.Red),
                TestImages.Solid(input, "b.png", 40, 20, Color.Blue),
                TestImages.Solid(input, "c.png", 10, 10, Color.Lime)
            };
            form.AddImages(files);

            Assert.Equal(3, form.listView1.Items.Count);
            Assert.Equal(3, form.thumbnails.Images.Count);
            Assert.Equal("b.png", form.listView1.Items[1].Text);
            Assert.Equal(files[1], form.listView1.Items[1].Tag);
            TestImages.AssertColor(Color.Blue, ThumbnailCentre(form.listView1.Items[1]), 2);
            Assert.Equal("10x10", ImageTool.resolutions[files[2]].ToString());

            SelectAll();
            // Two 40x20 images and one 10x10 give two sizes, each listed once.
            Assert.Equal("40x20, 10x10", form.resolutionLabel.Text);
            form.listView1.SelectedItems.Clear();
            Assert.Equal(strings.Noselected, form.resolutionLabel.Text);
        }

        [Fact]
        public void DeleteKeyRemovesTheSelectedItemsAndTheirThumbnails()
        {
            Color[] colors = { Color.Red, Color.Blue, Color.Lime, Color.White };
            for (int i = 0; i < colors.Length; i++)
                form.AddImages(new[] { TestImages.Solid(input, i + ".png", 8, 8, colors[i]) });
            form.listView1.Items[0].Selected = true;
            form.listView1.Items[2].Selected = true;

            // OnKeyDown is protected, so it is called by reflection to raise KeyDown as a real
            // Delete press would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.listView1, new object[] { new KeyEventArgs(Keys.Delete) });

            // Removing items 0 and 2 must also drop their thumbnails and re-point the rest, so
            // 1.png keeps blue and 3.png keeps white.
            Assert.Equal(2, form.listView1.Items.Count);
            Assert.Equal(2, form.thumbnails.Images.Count);
            Assert.Equal(new[] { "1.png", "3.png" }, new[] { form.listView1.Items[0].Text, form.listView1.Items[1].Text });
            TestImages.AssertColor(Color.Blue, ThumbnailCentre(form.listView1.Items[0]), 2);
            TestImages.AssertColor(Color.White, ThumbnailCentre(form.listView1.Items[1]), 2);
        }

        [Fact]
        public void ResizeFromTheMenuWritesTheSelectedImagesAndLogsTheRun()
        {
            form.AddImages(new[]
            {
                TestImages.Solid(input, "a.png", 40, 20, Color.Red),
                TestImages.Solid(input, "b.png", 40, 20, Color.Blue),
                TestImages.Solid(input, "c.png", 40, 20, Color.Lime)
            });
            form.listView1.Items[0].Selected = true;
            form.listView1.Items[2].Selected = true;
            // Proportional is on by default, so 40x20 fitted into 10x10 is expected as 10x5.
            form.widthBox.Value = 10;
            form.heightBox.Value = 10;

            form.resizeMenu.PerformClick();

            // Only the two selected images are written, under their own names since Rename is off.
            Assert.Equal(new[] { "a.png", "c.png" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            using (Bitmap resized = TestImages.Load(Path.Combine(output, "c.png")))
                Assert.Equal(new Size(10, 5), resized.Size);
            Assert.Contains(strings.ProcessStarted, (string)form.listBox1.Items[0]);
            Assert.Contains(strings.ProcessEnded, (string)form.listBox1.Items[form.listBox1.Items.Count - 1]);
            // The menu is enabled again, so the batch has ended before PerformClick returns.
            Assert.True(form.mainMenu.Enabled);
        }

        [Fact]
        public void StopEndsTheBatchEarly()
        {
            string[] files = new string[40];
            for (int i = 0; i < files.Length; i++)
                files[i] = TestImages.Solid(input, i + ".png", 600, 600, Color.Red);
            form.AddImages(files);
            SelectAll();
            // This is the Windows Forms timer, so its Tick runs on the UI thread and only while
            // messages are processed during the batch; it clicks Stop once and stops itself.
            Timer timer = new Timer();
            timer.Interval = 1;
            timer.Tick += (sender, e) => { timer.Stop(); form.stopButton.PerformClick(); };
            timer.Start();

            form.negativeMenu.PerformClick();

            Assert.True(form.stop);
            // At least one of the 40 images must be left unwritten, showing the batch ended early.
            Assert.InRange(Directory.GetFiles(output).Length, 0, files.Length - 1);
        }

        [Fact]
        public void ABatchOnSeveralThreadsEndsAfterItsLastJob()
        {
            string[] files = new string[6];
            for (int i = 0; i < files.Length; i++)
                files[i] = TestImages.Solid(input, i + ".png", i % 2 == 0 ? 2000 : 1500, 2000, Color.Red);
            form.AddImages(files);
            SelectAll();
            Cropper cropper = new Cropper(files, output, 100, 100, 90, false, 1600, 0, 4);

            // Calls the controller directly, passing 4 where the menu would pass
            // Environment.ProcessorCount.
            new UIController(cropper, form).ProcessUICommand(files, form.listView1, form.listBox1, form.progressBar1, strings.Crop);

            Assert.Equal(3, Directory.GetFiles(output).Length);
            Assert.Equal(3, form.listBox1.Items.Cast<string>().Count(line => line.StartsWith(strings.Cropcantcrop)));
        }
    }
}

