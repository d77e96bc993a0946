/*
 * Lets the user choose one PDF and write each of its pages to its own file in a chosen folder.
 * Opening goes through SinglePdfFile. Splitting checks the daily limit and the choice, then copies
 * each page into a new document and records one use after every page is saved.
 */
using System.Windows;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

public partial class SplitWindow : Window
{
    private string? selectedPdfPath;

    public SplitWindow()
    {
        InitializeComponent();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e) =>
        SinglePdfFile.Open(ref selectedPdfPath, SelectedFileText, DocumentStatusText);

    private void SplitPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!SinglePdfFile.CanStart(selectedPdfPath))
            return;

        OpenFolderDialog dialog = new OpenFolderDialog();
        dialog.Title = "Select Folder for Split Pages";

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            using PdfDocument input = PdfReader.Open(selectedPdfPath, PdfDocumentOpenMode.Import);
            string name = Path.GetFileNameWithoutExtension(selectedPdfPath);

            for (int index = 0; index < input.PageCount; index++)
            {
                // The imported page keeps its /Rotate, also one inherited from the page tree.
                using PdfDocument output = new PdfDocument();
                output.AddPage(input.Pages[index]);
                // Files are numbered from one, so page index 0 of report.pdf is saved as
                // report_page_1.pdf.
                output.Save(Path.Combine(dialog.FolderName, $"{name}_page_{index + 1}.pdf"));
            }

            // A failure part way through records no use, but page files already saved stay in the
            // folder.
            UsageManager.RecordOperation();

            MessageBox.Show("PDF split successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to split PDF.\n\n" + ex.Message, "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
