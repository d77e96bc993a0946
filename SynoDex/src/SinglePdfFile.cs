using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

/// <summary>
/// The open step and start checks that Split PDF and Compress PDF share: one chosen PDF, shown by
/// its name and page count.
/// </summary>
internal static class SinglePdfFile
{
    /// <summary>
    /// A cancelled dialog keeps the current choice. Otherwise the choice is cleared until the new
    /// file is read, so the tool refuses to run on an unreadable file.
    /// </summary>
    internal static void Open(ref string? selectedPdfPath, TextBlock fileText, TextBlock statusText)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        dialog.Title = "Open PDF";

        if (dialog.ShowDialog() != true)
            return;

        selectedPdfPath = null;
        fileText.Text = Path.GetFileName(dialog.FileName);
        fileText.ToolTip = dialog.FileName;

        try
        {
            using PdfDocument document = PdfReader.Open(dialog.FileName, PdfDocumentOpenMode.Import);
            statusText.Text = document.PageCount == 1 ? "1 page" : $"{document.PageCount} pages";
            selectedPdfPath = dialog.FileName;
        }
        catch
        {
            statusText.Text = "Unable to open PDF. Choose a readable, unlocked file.";
        }
    }

    /// <summary>
    /// The limit is checked before the tool's own dialog; the use is recorded only after its save,
    /// so cancelling or failing costs nothing.
    /// </summary>
    internal static bool CanStart([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? selectedPdfPath)
    {
        if (!UsageManager.CanUse())
        {
            MessageBox.Show("You have used all 3 free operations today.", "AlveFen Free Limit", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (string.IsNullOrWhiteSpace(selectedPdfPath))
        {
            MessageBox.Show("Please open a PDF first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }
}
