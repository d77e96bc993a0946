/*
 * Lets the user pick PDF files, put them in order, and save all their pages, in list order, into
 * one new file. Each picked file becomes a MergePdfEntry in the list, and its page count and
 * first-page thumbnail load in the background while the list stays usable; property-change
 * notifications update the displayed item. Merging opens each file again from its path at save
 * time, so the previews have no effect on the output. A merge counts against the free daily limit
 * only after the file has been saved.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SynoDex;

public sealed class MergePdfEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all entries with one slot, so previews load one file at a time even when many
    /// files are added together.
    /// </summary>
    private static readonly SemaphoreSlim PreviewGate = new(1);
    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public string PageCountText { get; private set; } = "Reading page count…";
    public BitmapImage? Thumbnail { get; private set; }
    public string PreviewStatus { get; private set; } = "Loading preview…";
    public event PropertyChangedEventHandler? PropertyChanged;

    public MergePdfEntry(string filePath) => FilePath = filePath;

    /// <summary>
    /// A page-count failure only changes that text; a failure reading or rendering the thumbnail
    /// sets the fallback status. The status notification and the gate release always run in
    /// finally.
    /// </summary>
    public async Task LoadPreviewAsync()
    {
        await PreviewGate.WaitAsync();
        try
        {
            try
            {
                var pages = await Task.Run(() =>
                {
                    using var doc = PdfReader.Open(FilePath, PdfDocumentOpenMode.Import);
                    return doc.PageCount;
                });
                // A count of 1 gives "1 page"; 5 gives "5 pages".
                PageCountText = pages == 1 ? "1 page" : $"{pages} pages";
                Notify(nameof(PageCountText));
            }
            catch { PageCountText = "Page count unavailable"; Notify(nameof(PageCountText)); }
            // Index 0 renders the first page from the file's bytes; success clears the status
            // text.
            Thumbnail = await PdfThumbnailRenderer.RenderAsync(await File.ReadAllBytesAsync(FilePath), 0);
            PreviewStatus = ""; Notify(nameof(Thumbnail));
        }
        catch { PreviewStatus = "Preview unavailable — the file can still be removed or merged."; }
        finally { Notify(nameof(PreviewStatus)); PreviewGate.Release(); }
    }
    private void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
}

public partial class MergeWindow : Window
{
    public MergeWindow()
    {
        InitializeComponent();
    }

    private void AddPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            Multiselect = true,
            Title = "Select PDF Files"
        };

        if (dlg.ShowDialog() != true) return;

        foreach (var path in dlg.FileNames)
        {
            var item = new MergePdfEntry(path);
            PdfFileList.Items.Add(item);
            // Started without awaiting, so the file dialog handler returns at once and the entries
            // then load one by one through the shared gate.
            item.LoadPreviewAsync();
        }
    }

    private void RemovePdf_Click(object sender, RoutedEventArgs e)
    {
        if (PdfFileList.SelectedItem != null)
        {
            // Removing an entry drops it from the merge; its preview load, if still running,
            // carries on and only updates the removed entry.
            PdfFileList.Items.Remove(PdfFileList.SelectedItem);
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int index = PdfFileList.SelectedIndex;

        // Index 0 (already at the top) and -1 (nothing selected) do nothing; the moved item stays
        // selected.
        if (index > 0)
        {
            var item = PdfFileList.Items[index];

            PdfFileList.Items.RemoveAt(index);
            PdfFileList.Items.Insert(index - 1, item);
            PdfFileList.SelectedIndex = index - 1;
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int index = PdfFileList.SelectedIndex;

        // Does nothing for the last item or when nothing is selected.
        if (index >= 0 && index < PdfFileList.Items.Count - 1)
        {
            var item = PdfFileList.Items[index];

            PdfFileList.Items.RemoveAt(index);
            PdfFileList.Items.Insert(index + 1, item);
            PdfFileList.SelectedIndex = index + 1;
        }
    }

    private void MergePdf_Click(object sender, RoutedEventArgs e)
    {
        // The limit is checked again at merge time, because the main window checks it only when
        // the dialog opens.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(
                "You have used all 3 free operations today.",
                "AlveFen Free Limit",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (PdfFileList.Items.Count < 2)
        {
            MessageBox.Show(
                "Please add at least two PDF files.",
                "AlveFen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = "Merged.pdf",
            Title = "Save Merged PDF"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Pages opened in Import mode can be copied into the new document; each input is
            // disposed once its pages are added, and the output is written once at the end.
            using var output = new PdfDocument();

            // The list order decides page order: every page of the first file comes before any
            // page of the second.
            foreach (MergePdfEntry item in PdfFileList.Items)
            {
                using var input = PdfReader.Open(
                    item.FilePath,
                    PdfDocumentOpenMode.Import);

                foreach (var page in input.Pages)
                {
                    output.AddPage(page);
                }
            }

            output.Save(dlg.FileName);
            // Reached only after a successful save, so a failed merge does not use up a free
            // operation.
            UsageManager.RecordOperation();

            MessageBox.Show(
                "PDF files merged successfully!",
                "AlveFen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to merge PDF files.\n\n" + ex.Message,
                "AlveFen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
