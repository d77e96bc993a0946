/*
 * Keeps an ordered list of image entries, lets the user add, remove and reorder them, and writes
 * each one onto its own A4 page of a single PDF. The imageFiles list holds the order, and the list
 * control is rebuilt from it after every change, so a selected index in the control is also an
 * index into imageFiles. Preview elements call LoadAsync and Release on entries as they load and
 * unload. Closing the window releases every remaining entry and blocks any later loads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SynoDex
{
    /// <summary>
    /// Window that collects images, puts them in order and combines them into one PDF.
    /// </summary>
    public partial class ImageToPdfWindow : Window
    {
        /// <summary>
        /// Set once the window has closed, so a preview that loads afterwards won't reload an entry
        /// the Closed handler already released.
        /// </summary>
        private bool closed;
        private List<ImagePdfEntry> imageFiles = new();

        public ImageToPdfWindow()
        {
            InitializeComponent();

            Closed += (_, _) =>
            {
                closed = true;
                foreach (var image in imageFiles) image.Release();
            };
        }

        private void AddImages_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter =
                    "Image Files (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",

                Multiselect = true,
                Title = "Select Images"
            };

            if (dialog.ShowDialog() != true)
                return;

            AddImages(dialog.FileNames);
        }

        /// <summary>
        /// Each path becomes a new entry even if it is already listed, so a duplicate path gives a
        /// separate page in the PDF.
        /// </summary>
        internal void AddImages(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                imageFiles.Add(new ImagePdfEntry(path));
            }
            RefreshImageList();
        }

        private void RefreshImageList()
        {
            // Clearing and re-adding keeps item positions equal to imageFiles positions, which the
            // remove and move handlers rely on.
            ImageList.Items.Clear();

            foreach (var entry in imageFiles)
                ImageList.Items.Add(entry);
        }

        private async void Preview_Loaded(object sender, RoutedEventArgs e)
        {
            // Skipped after close, and for elements whose DataContext is not an entry, such as one
            // being torn down.
            if (!closed && sender is FrameworkElement element && element.DataContext is ImagePdfEntry entry)
                await entry.LoadAsync();
        }

        private void Preview_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ImagePdfEntry entry)
                entry.Release();
        }

        private void RemoveImage_Click(object sender, RoutedEventArgs e)
        {
            int index = ImageList.SelectedIndex;

            if (index < 0)
            {
                MessageBox.Show(
                    "Please select an image first.",
                    "AlveFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Released before removal, because after RemoveAt the Closed handler can no longer
            // reach this entry.
            imageFiles[index].Release();
            imageFiles.RemoveAt(index);
            RefreshImageList();

            // Keeps the selection at the same position or on the new last item: removing index 2
            // of three entries leaves two, so index min(2, 1) = 1 is selected.
            if (imageFiles.Count > 0)
                ImageList.SelectedIndex = Math.Min(index, imageFiles.Count - 1);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            int index = ImageList.SelectedIndex;

            // Covers both no selection (-1) and the top item, which has nowhere to move.
            if (index <= 0) return;

            var tmp = imageFiles[index - 1];
            imageFiles[index - 1] = imageFiles[index];
            imageFiles[index] = tmp;

            RefreshImageList();
            ImageList.SelectedIndex = index - 1;
            ImageList.ScrollIntoView(ImageList.SelectedItem);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int index = ImageList.SelectedIndex;

            if (index < 0 || index >= imageFiles.Count - 1)
                return;

            var tmp = imageFiles[index + 1];
            imageFiles[index + 1] = imageFiles[index];
            imageFiles[index] = tmp;

            RefreshImageList();
            ImageList.SelectedIndex = index + 1;
            ImageList.ScrollIntoView(ImageList.SelectedItem);
        }

        internal void SaveImagesPdf(string outputPath)
        {
            // Pages follow list order. A failure to load or draw any image throws out of the loop
            // before Save, so no file is written and CreatePdf_Click reports the error.
            using var document = new PdfDocument();

            foreach (var item in imageFiles)
            {
                using var xImage = XImage.FromFile(item.FilePath);

                PdfPage page = document.AddPage();
                page.Size = PageSize.A4;

                using var gfx = XGraphics.FromPdfPage(page);

                double pw = page.Width.Point;
                double ph = page.Height.Point;

                const double margin = 40;

                double maxW = pw - (margin * 2);
                double maxH = ph - (margin * 2);

                double iw = xImage.PointWidth;
                double ih = xImage.PointHeight;

                // The smaller ratio fits the image inside the margins on both axes and keeps its
                // aspect ratio, and it can enlarge small images too. A4 is about 595 by 842
                // points, which leaves about 515 by 762 inside the margins. A 1000 by 500 point
                // image gets min(0.515, 1.52) = 0.515 and is drawn at 515 by 257.5.
                double scale = Math.Min(maxW / iw,maxH / ih);

                double w = iw * scale;
                double h = ih * scale;

                // Centres the scaled image on the page: in that example x = 40 and y = (842 -
                // 257.5) / 2, about 292.
                double x = (pw - w) / 2;
                double y = (ph - h) / 2;

                gfx.DrawImage(xImage, x, y, w, h);
            }

            document.Save(outputPath);
        }

        private void CreatePdf_Click(object sender, RoutedEventArgs e)
        {
            if (!UsageManager.CanUse())
            {
                MessageBox.Show(
                    "You have used all 3 free operations today.",
                    "AlveFen Free Limit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (imageFiles.Count == 0)
            {
                MessageBox.Show(
                    "Please add at least one image.",
                    "AlveFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = "Images.pdf",
                Title = "Save PDF"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                SaveImagesPdf(dialog.FileName);
                // Recorded only after SaveImagesPdf returns, so a failed save does not count as an
                // operation.
                UsageManager.RecordOperation();

                MessageBox.Show(
                    "PDF created successfully!",
                    "AlveFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to create PDF.\n\n" + ex.Message,
                    "AlveFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
