/*
 * Lets the user reorder, rotate, delete and extract pages of one PDF, then save the result as a
 * new file. A load reads only the page count off the UI thread. It then fills pageOrder with
 * original page indexes, sets each page's pageRotations entry to 0, and creates one
 * OrganizePagePreview per page. Edits change only these in-memory collections, and RefreshPageList
 * rebuilds the list control from pageOrder after each one. Save and extract reopen the source path
 * and copy pages in pageOrder, adding each stored rotation to the page's own. A newer load cancels
 * an older one through documentLoading, and closing the window cancels loading and releases every
 * preview.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

public partial class OrganizeWindow : Window
{
    /// <summary>
    /// Keyed by original zero-based page index; entries stay when a page is deleted from pageOrder,
    /// so every index left in pageOrder still finds its preview.
    /// </summary>
    private readonly Dictionary<int, OrganizePagePreview> previews = new Dictionary<int, OrganizePagePreview>();
    /// <summary>
    /// Display order as original page indexes: list row i shows original page pageOrder[i].
    /// Deletions remove entries, so Count can be lower than the file's page count.
    /// </summary>
    private List<int> pageOrder = new List<int>();
    /// <summary>
    /// Degrees added to each original page's own Rotate value when writing; the rotate handlers
    /// keep it at 0, 90, 180 or 270.
    /// </summary>
    private Dictionary<int, int> pageRotations = new Dictionary<int, int>();
    /// <summary>
    /// Set only once a load has read the page count; null before that and while a new load runs,
    /// which the save and extract guards check.
    /// </summary>
    private string? selectedPdfPath;
    /// <summary>
    /// Token source of the load in progress; LoadPdfAsync clears it in its finally block only if no
    /// newer load has replaced it.
    /// </summary>
    private CancellationTokenSource? documentLoading;
    /// <summary>
    /// Set on close so that a load finishing later leaves the list empty and Preview_Loaded stops
    /// rendering.
    /// </summary>
    private bool closed;

    public OrganizeWindow()
    {
        InitializeComponent();
        // Marks the window closed before cancelling, so code resuming after an await sees the
        // flag; then releases every preview's resources.
        Closed += (_, _) =>
        {
            closed = true;
            documentLoading?.Cancel();
            foreach (OrganizePagePreview preview in previews.Values)
                preview.Release();
        };
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        dialog.Title = "Open PDF";

        if (dialog.ShowDialog() != true)
            return;
        // Not awaited; LoadPdfAsync reports its own failures through DocumentStatusText.
        _ = LoadPdfAsync(dialog.FileName);
    }

    internal async Task LoadPdfAsync(string path)
    {
        // Cancel the earlier load before replacing documentLoading, so its post-await check sees
        // the cancellation and leaves this load's state alone.
        documentLoading?.Cancel();
        CancellationTokenSource cancellation = new CancellationTokenSource();
        documentLoading = cancellation;
        // All state is reset before reading, so a failed load leaves an empty list and no
        // selectedPdfPath instead of the previous document.
        foreach (OrganizePagePreview oldPreview in previews.Values)
            oldPreview.Release();
        previews.Clear();
        selectedPdfPath = null;
        pageOrder.Clear();
        pageRotations.Clear();
        PageList.Items.Clear();
        SelectedFileText.Text = Path.GetFileName(path);
        SelectedFileText.ToolTip = path;
        DocumentStatusText.Text = "Reading PDF…";
        try
        {
            // Only the page count is read here. The token stops the task only if it has not
            // started yet, so a superseded read can still finish; the check below then drops its
            // result.
            int pageCount = await Task.Run(() =>
            {
                using PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                return document.PageCount;
            }, cancellation.Token);
            // A newer load or a closed window makes this result stale, so nothing is filled in.
            if (cancellation.IsCancellationRequested || closed)
                return;
            selectedPdfPath = path;
            // Example: a 3-page file gives pageOrder [0, 1, 2], rotation 0 for each page, and
            // three previews for pages 0 to 2 of the path.
            for (int index = 0; index < pageCount; index++)
            {
                pageOrder.Add(index);
                pageRotations[index] = 0;
                previews[index] = new OrganizePagePreview(path, index);
            }
            RefreshPageList();
            DocumentStatusText.Text = "Select a page to move, rotate, remove, or extract.";
        }
        catch (OperationCanceledException)
        {
            // Opening another PDF supersedes this load operation.
        }
        catch
        {
            // A failure in a superseded load stays silent so it does not overwrite the newer
            // load's status text.
            if (!cancellation.IsCancellationRequested)
                DocumentStatusText.Text = "Unable to open PDF. Choose a readable, unlocked file.";
        }
        finally
        {
            // A newer load may already own the field; only this load's own reference is cleared.
            if (documentLoading == cancellation)
                documentLoading = null;
            cancellation.Dispose();
        }
    }

    private void RefreshPageList()
    {
        // Clearing drops the list's selection, which is why each edit handler sets SelectedIndex
        // again after calling this.
        PageList.Items.Clear();
        foreach (int originalIndex in pageOrder)
        {
            OrganizePagePreview preview = previews[originalIndex];
            // Pushes the page's current rotation into its preview before the preview is shown.
            preview.SetRotation(pageRotations[originalIndex]);
            PageList.Items.Add(preview);
        }
    }

    private async void Preview_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs when a row's container loads; rendering is skipped once the window has closed.
        if (!closed && sender is FrameworkElement { DataContext: OrganizePagePreview preview })
            await preview.LoadAsync();
    }

    private void Preview_Unloaded(object sender, RoutedEventArgs e)
    {
        // Frees a preview when its row leaves the visual tree, for example when RefreshPageList
        // clears the list; Preview_Loaded calls LoadAsync again if the row returns.
        if (sender is FrameworkElement { DataContext: OrganizePagePreview preview })
            preview.Release();
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = PageList.SelectedIndex;

        // No selection (-1) or already the first row (0) leaves nothing to swap.
        if (selectedIndex <= 0)
            return;

        // Swap with the row above, rebuild, and reselect the moved page. Example: order [0, 1, 2]
        // with row 2 selected becomes [0, 2, 1], with row 1 selected.
        int temp = pageOrder[selectedIndex - 1];
        pageOrder[selectedIndex - 1] = pageOrder[selectedIndex];
        pageOrder[selectedIndex] = temp;

        RefreshPageList();

        PageList.SelectedIndex = selectedIndex - 1;
        PageList.ScrollIntoView(PageList.SelectedItem);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = PageList.SelectedIndex;

        // The last row is at Count - 1 and cannot move down; -1 means no selection.
        if (selectedIndex < 0 || selectedIndex >= pageOrder.Count - 1)
            return;

        int temp = pageOrder[selectedIndex + 1];
        pageOrder[selectedIndex + 1] = pageOrder[selectedIndex];
        pageOrder[selectedIndex] = temp;

        RefreshPageList();

        PageList.SelectedIndex = selectedIndex + 1;
        PageList.ScrollIntoView(PageList.SelectedItem);
    }

    private void RotateLeft_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = PageList.SelectedIndex;

        if (selectedIndex < 0)
        {
            MessageBox.Show("Please select a page first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Rotation is stored per original page, so it follows the page wherever it moves in the
        // list.
        int originalIndex = pageOrder[selectedIndex];

        int rotation = pageRotations[originalIndex];
        rotation -= 90;

        // Wraps below zero: 0 - 90 = -90 becomes 270.
        if (rotation < 0)
            rotation += 360;

        pageRotations[originalIndex] = rotation;

        RefreshPageList();

        PageList.SelectedIndex = selectedIndex;
    }

    private void RotateRight_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = PageList.SelectedIndex;

        if (selectedIndex < 0)
        {
            MessageBox.Show("Please select a page first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int originalIndex = pageOrder[selectedIndex];

        int rotation = pageRotations[originalIndex];
        rotation += 90;

        // Wraps at a full turn: 270 + 90 = 360 becomes 0.
        if (rotation >= 360)
            rotation -= 360;

        pageRotations[originalIndex] = rotation;

        RefreshPageList();

        PageList.SelectedIndex = selectedIndex;
    }

    private void DeletePage_Click(object sender, RoutedEventArgs e)
    {
        int selectedIndex = PageList.SelectedIndex;

        if (selectedIndex < 0)
        {
            MessageBox.Show("Please select a page first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the preview is released. Its dictionary entry and rotation remain, but pageOrder no
        // longer reaches them.
        previews[pageOrder[selectedIndex]].Release();
        pageOrder.RemoveAt(selectedIndex);

        RefreshPageList();

        // Selects the page that moved into the same row, or the new last row. Example: deleting
        // row 4 of 5 leaves Count 4 and selects Min(4, 3) = 3.
        if (pageOrder.Count > 0)
            PageList.SelectedIndex = Math.Min(selectedIndex, pageOrder.Count - 1);
    }

    private void ExtractPage_Click(object sender, RoutedEventArgs e)
    {
        // The usage check runs before the selection and file checks; an operation is recorded only
        // after a successful save.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show("You have used all 3 free operations today.", "AlveFen Free Limit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int selectedIndex = PageList.SelectedIndex;

        if (selectedIndex < 0)
        {
            MessageBox.Show("Please select a page first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPdfPath))
        {
            MessageBox.Show("Please open a PDF first.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested file name uses the 1-based original page number: original index 4 suggests
        // Extracted_Page_5.pdf.
        int originalIndex = pageOrder[selectedIndex];

        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        dialog.FileName = $"Extracted_Page_{originalIndex + 1}.pdf";
        dialog.Title = "Save Extracted Page";

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            using PdfDocument input = PdfReader.Open(selectedPdfPath, PdfDocumentOpenMode.Import);
            using PdfDocument output = new PdfDocument();

            // The source is reopened from disk in import mode, and the selected page is added to a
            // new, empty document.
            PdfPage page = output.AddPage(input.Pages[originalIndex]);

            int currentRotation = page.Rotate;
            int addedRotation = pageRotations.ContainsKey(originalIndex) ? pageRotations[originalIndex] : 0;

            // The stored rotation is added to the page's own value: 90 + 270 = 360 gives 0.
            page.Rotate = (currentRotation + addedRotation) % 360;

            output.Save(dialog.FileName);

            // Reached only after Save succeeds; an exception skips recording and shows the error
            // message instead.
            UsageManager.RecordOperation();

            MessageBox.Show("Page extracted successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to extract page.\n\n" + ex.Message, "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePdf_Click(object sender, RoutedEventArgs e)
    {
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

        // With every page deleted there is nothing to write.
        if (pageOrder.Count == 0)
        {
            MessageBox.Show("There are no pages to save.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Filter = "PDF Files (*.pdf)|*.pdf";
        dialog.FileName = "Organized.pdf";
        dialog.Title = "Save Organized PDF";

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            using PdfDocument input = PdfReader.Open(selectedPdfPath, PdfDocumentOpenMode.Import);
            using PdfDocument output = new PdfDocument();

            // Pages are appended in display order. Swaps and removals never duplicate an index, so
            // each original page appears at most once.
            foreach (int originalIndex in pageOrder)
            {
                PdfPage page = output.AddPage(input.Pages[originalIndex]);

                int currentRotation = page.Rotate;
                int addedRotation = pageRotations.ContainsKey(originalIndex) ? pageRotations[originalIndex] : 0;

                int finalRotation = (currentRotation + addedRotation) % 360;

                // Keeps the result in 0 to 359 if the page's own Rotate value is negative.
                if (finalRotation < 0)
                    finalRotation += 360;

                page.Rotate = finalRotation;
            }

            output.Save(dialog.FileName);

            UsageManager.RecordOperation();

            MessageBox.Show("PDF saved successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to save PDF.\n\n" + ex.Message, "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
