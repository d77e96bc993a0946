/*
 * Lets the user choose one PDF and save a compressed copy of it. Opening goes through
 * SinglePdfFile, which sets selectedPdfPath only once the file has been read. Compressing checks
 * the daily limit and that choice, asks for a target, rewrites the document with deflate settings
 * and records one use after the save.
 */
using System.Windows;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

public partial class CompressWindow : Window
{
    private string? selectedPdfPath;

    public CompressWindow()
    {
        InitializeComponent();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e) =>
        SinglePdfFile.Open(ref selectedPdfPath, SelectedFileText, DocumentStatusText);

    private void CompressPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!SinglePdfFile.CanStart(selectedPdfPath))
            return;

        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        // The suggested name adds a suffix to the source name, so report.pdf becomes
        // report_compressed.pdf.
        dialog.FileName = Path.GetFileNameWithoutExtension(selectedPdfPath) + "_compressed.pdf";
        dialog.Title = "Save Compressed PDF";

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            long originalSize = new FileInfo(selectedPdfPath).Length;

            // Modify mode keeps the whole document (outlines, forms, metadata), not only its pages.
            using (PdfDocument document = PdfReader.Open(selectedPdfPath, PdfDocumentOpenMode.Modify))
            {
                // Together these make PDFsharp deflate streams at its strongest level when it
                // saves.
                document.Options.NoCompression = false;
                document.Options.CompressContentStreams = true;
                document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;

                // PDFsharp compresses only page contents it has read as such; reading them here
                // makes it deflate every unfiltered content stream on save.
                foreach (PdfPage page in document.Pages)
                    _ = page.Contents;

                document.Save(dialog.FileName);
            }

            // Any exception skips this line, so a failed compression costs no use.
            UsageManager.RecordOperation();

            long compressedSize = new FileInfo(dialog.FileName).Length;

            // Sizes are in KB with no decimals: 2,048,000 bytes divided by 1024.0 shows as 2,000
            // KB.
            MessageBox.Show(
                $"PDF compressed successfully!\n\nOriginal size: {originalSize / 1024.0:N0} KB\nCompressed size: {compressedSize / 1024.0:N0} KB",
                "AlveFen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to compress PDF.\n\n" + ex.Message, "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
