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

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        dialog.Title = "Open PDF";

        if (dialog.ShowDialog() != true)
            return;

        // Cleared until the new file is read, so Split refuses to run on an unreadable file.
        selectedPdfPath = null;
        SelectedFileText.Text = Path.GetFileName(dialog.FileName);
        SelectedFileText.ToolTip = dialog.FileName;

        try
        {
            using PdfDocument document = PdfReader.Open(dialog.FileName, PdfDocumentOpenMode.Import);
            DocumentStatusText.Text = document.PageCount == 1 ? "1 page" : $"{document.PageCount} pages";
            selectedPdfPath = dialog.FileName;
        }
        catch
        {
            DocumentStatusText.Text = "Unable to open PDF. Choose a readable, unlocked file.";
        }
    }

    private void SplitPdf_Click(object sender, RoutedEventArgs e)
    {
        // The limit is checked before the dialogs, and the use is recorded only after every page
        // is saved. Cancelling or failing costs nothing.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show("You have used all 3 free operations today.", "AlveFen Free Limit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPdfPath))
        {
            MessageBox.Show("Please open a PDF first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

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
                output.Save(Path.Combine(dialog.FolderName, $"{name}_page_{index + 1}.pdf"));
            }

            UsageManager.RecordOperation();

            MessageBox.Show("PDF split successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to split PDF.\n\n" + ex.Message, "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
