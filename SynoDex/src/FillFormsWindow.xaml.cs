/*
 * Lets the user open a fillable PDF, preview one page at a time with input controls laid over each
 * visible form widget, and save the filled values to a new file. LoadPdfAsync reads and parses the
 * file off the UI thread, then hands off to LoadPageAsync. LoadPageAsync renders the page bitmap
 * and calls ShowFields to position the controls. Both loaders share the loading token source, so a
 * newer request cancels an older one. savedValues holds the values last written by SavePdf, which
 * lets HasChanges decide whether closing or reopening needs a discard prompt.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoDex;

public partial class FillFormsWindow : Window
{
    /// <summary>
    /// The parsed form being shown; the window disposes it when it is replaced or when the window
    /// closes.
    /// </summary>
    private FormDocument? document;
    /// <summary>
    /// Zero-based index of the displayed page, or -1 while no preview is shown; the navigation and
    /// Save buttons depend on it being non-negative.
    /// </summary>
    private int currentPage = -1;
    private string? sourcePath;
    /// <summary>
    /// Token source of the load in flight; each new load cancels it first, and a load clears it
    /// only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Set after closing so that an awaited load finishing later drops its result instead of
    /// touching released state.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Field values as of the last successful save, keyed by field key; a field absent here is
    /// compared against its original value.
    /// </summary>
    private readonly Dictionary<string, string> savedValues = [];
    /// <summary>
    /// First control created for each field key on the current page, used to move focus when a
    /// field is picked in the list.
    /// </summary>
    private readonly Dictionary<string,FrameworkElement> controls = [];

    public FillFormsWindow()
    {
        InitializeComponent();
        Closing += Window_Closing;
        // After closing, cancel any running load and release the document and preview content.
        Closed += delegate
        {
            closed = true;
            loading?.Cancel();
            document?.Dispose();
            document = null;
            PageImage.Source = null;
            PageCanvas.Children.Clear();
            controls.Clear();
        };
    }

    internal FormDocument? Document => document;
    internal int CurrentPage => currentPage;
    /// <summary>
    /// True when any field differs from its saved value, or from its original value if it was never
    /// saved; false when no document is loaded.
    /// </summary>
    private bool HasChanges => document?.Fields.Any(field => field.Value != savedValues.GetValueOrDefault(field.Key, field.OriginalValue)) == true;

    /// <summary>
    /// Returns true without asking when nothing is unsaved; otherwise only a Yes answer allows
    /// discarding.
    /// </summary>
    private bool ConfirmDiscard() =>
        !HasChanges || MessageBox.Show(this, "Discard unsaved form values?", "Fill Forms", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!ConfirmDiscard()) e.Cancel = true;
    }

    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Filter = "PDF Files (*.pdf)|*.pdf", Title = "Open fillable PDF" };
        // The file is chosen first, so cancelling the dialog never triggers the discard prompt.
        if (dialog.ShowDialog() == true && ConfirmDiscard()) await LoadPdfAsync(dialog.FileName);
    }

    private void ResetPreview()
    {
        currentPage = -1;
        PageImage.Source = null;
        PageCanvas.Visibility = Visibility.Hidden;
        controls.Clear();
        while (PageCanvas.Children.Count > 1) PageCanvas.Children.RemoveAt(PageCanvas.Children.Count - 1);
        FieldList.ItemsSource = null;
        UpdateControls();
    }

    internal async Task LoadPdfAsync(string path)
    {
        // Cancel any earlier load before replacing the shared source, so that load throws its
        // result away when it resumes.
        loading?.Cancel();
        CancellationTokenSource cancellation = new();
        try
        {
            loading = cancellation;
            // The old document and its saved values are dropped before reading, so a failed open
            // leaves the window empty rather than showing the previous file.
            document?.Dispose();
            document = null;
            sourcePath = null;
            savedValues.Clear();
            ResetPreview();
            FileText.Text = Path.GetFileName(path);
            FileText.ToolTip = path;
            StatusText.Text = "Reading form fields…";
            FormDocument opened;
            try
            {
                byte[] bytes = await File.ReadAllBytesAsync(path, cancellation.Token);
                // Parsing runs on a worker thread so the UI stays responsive while a large form is
                // read.
                opened = await Task.Run(() => AcroFormReader.Read(bytes), cancellation.Token);
                // If the window closed or a newer load started during parsing, the parsed document
                // is disposed here because nothing else holds it yet.
                if (closed || cancellation.IsCancellationRequested) { opened.Dispose(); return; }
                document = opened;
                sourcePath = path;
                // Cleared before LoadPageAsync so that its opening Cancel call does not cancel
                // this still-active source.
                loading = null;
                await LoadPageAsync(0);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Errors from a superseded load stay silent; only the current load reports them.
                if (!cancellation.IsCancellationRequested) StatusText.Text = "Unable to open PDF. " + exception.Message;
            }
            finally
            {
                // Clears the shared field only if no newer load has replaced it in the meantime.
                if (ReferenceEquals(loading, cancellation)) loading = null;
            }
        }
        finally { cancellation?.Dispose(); }
    }

    internal async Task LoadPageAsync(int pageIndex)
    {
        loading?.Cancel();
        CancellationTokenSource cancellation = new();
        try
        {
            loading = cancellation;
            ResetPreview();
            StatusText.Text = "Loading page preview…";
            try
            {
                // A missing document or out-of-range index goes through the general catch and
                // appears as a preview error.
                if (document is null || pageIndex < 0 || pageIndex >= document.Pdf.PageCount) throw new InvalidOperationException("Choose a valid PDF page.");
                var rendered = await PdfThumbnailRenderer.RenderPageAsync(document.SourceBytes, pageIndex, cancellation.Token, 1600);
                BitmapImage image = rendered.Image;
                // Checked after the await because the render can complete even though a newer
                // request has cancelled it.
                cancellation.Token.ThrowIfCancellationRequested();
                if (closed) return;
                // Canvas and image take the rendered size, so control positions computed from the
                // canvas size line up with the bitmap.
                PageCanvas.Width = PageImage.Width = rendered.Size.Width;
                PageCanvas.Height = PageImage.Height = rendered.Size.Height;
                PageImage.Source = image;
                currentPage = pageIndex;
                PageCanvas.Visibility = Visibility.Visible;
                ShowFields();
                // A blocked reason takes precedence over both field-count messages.
                StatusText.Text = document.BlockedReason.Length > 0 ? document.BlockedReason : document.Fields.Count == 0 ? "No fillable form fields were found in this PDF.\nUse Edit PDF to add text, dates, checkmarks, or images manually." : $"{document.Fields.Count} fields detected. Fill the highlighted controls, then Save As.";
                UpdateControls();
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (!cancellation.IsCancellationRequested) StatusText.Text = document?.BlockedReason.Length > 0 ? document.BlockedReason : "Unable to preview this page. " + exception.Message;
            }
            finally
            {
                if (ReferenceEquals(loading, cancellation)) loading = null;
            }
        }
        finally { cancellation?.Dispose(); }
    }

    /// <summary>
    /// Lists fields that have a visible widget on the current page and places one control per such
    /// widget; a field with several widgets on the page gets several controls.
    /// </summary>
    private void ShowFields()
    {
        if (document is null) return;
        var pageFields = document.Fields.Where(field => field.Widgets.Any(widget => widget.Page == currentPage && widget.Visible)).ToList();
        FieldList.ItemsSource = pageFields;
        foreach (FormFieldModel field in pageFields)
            foreach (FormWidget widget in field.Widgets.Where(widget => widget.Page == currentPage && widget.Visible))
            {
                FrameworkElement element = FormFieldControls.Create(field, widget);
                element.Width = widget.Rectangle.Width;
                element.Height = widget.Rectangle.Height;
                // Using &= keeps a control disabled if the factory disabled it, and disables every
                // control when the document is blocked.
                element.IsEnabled &= document.BlockedReason.Length == 0;
                var page = document.Pdf.Pages[currentPage];
                // Maps three corners of the widget rectangle from PDF space (top-left, top-right
                // and bottom-left) to page-relative points that are then scaled by the canvas
                // size.
                Point topLeft = PdfPagePlacement.FromPdfPoint(page, widget.Rectangle.X1, widget.Rectangle.Y2);
                Point right = PdfPagePlacement.FromPdfPoint(page, widget.Rectangle.X2, widget.Rectangle.Y2);
                Point down = PdfPagePlacement.FromPdfPoint(page, widget.Rectangle.X1, widget.Rectangle.Y1);
                double pageWidth = PageCanvas.Width, pageHeight = PageCanvas.Height;
                // The matrix maps the control's box onto the widget: its rows are the top and left
                // edge vectors divided by the control size, and its offset is the top-left corner,
                // so rotation carries over. For an unrotated widget 200 units wide whose edge
                // spans 0.25 of a 1600-pixel canvas, M11 = 0.25·1600/200 = 2.
                element.RenderTransform = new MatrixTransform((right.X - topLeft.X) * pageWidth / element.Width, (right.Y - topLeft.Y) * pageHeight / element.Width,
                    (down.X - topLeft.X) * pageWidth / element.Height, (down.Y - topLeft.Y) * pageHeight / element.Height,
                    topLeft.X * pageWidth, topLeft.Y * pageHeight);
                element.GotKeyboardFocus += delegate { FieldList.SelectedItem = field; FieldInfo.Text = field.Name + "\n" + field.Note; };
                PageCanvas.Children.Add(element);
                // TryAdd keeps only the first control of a field for focus driven by the list.
                controls.TryAdd(field.Key, element);
            }
        FieldInfo.Text = pageFields.Count == 0 ? "No visible fields on this page." : $"{pageFields.Count} fields on this page. Read-only and unsupported fields cannot be changed.";
    }

    private void UpdateControls()
    {
        // Reading Pdf through document! relies on currentPage being non-negative only after a page
        // of a loaded document was shown.
        PageText.Text = currentPage >= 0 ? $"Page {currentPage + 1} of {document!.Pdf.PageCount}" : $"Page — of {document?.Pdf.PageCount ?? 0}";
        PreviousButton.IsEnabled = currentPage > 0;
        NextButton.IsEnabled = currentPage >= 0 && currentPage + 1 < document!.Pdf.PageCount;
        // Save needs a displayed page and a document that reports it can be saved.
        SaveButton.IsEnabled = currentPage >= 0 && (document?.CanSave ?? false);
    }

    private async void Previous_Click(object? sender, RoutedEventArgs e)
    {
        if (currentPage > 0) await LoadPageAsync(currentPage - 1);
    }

    private async void Next_Click(object? sender, RoutedEventArgs e)
    {
        if (document is not null && currentPage >= 0 && currentPage + 1 < document.Pdf.PageCount) await LoadPageAsync(currentPage + 1);
    }

    private void FieldList_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (FieldList.SelectedItem is FormFieldModel field)
        {
            FieldInfo.Text = field.Name + "\n" + field.Note;
            // Moves focus into the field's control; its GotKeyboardFocus handler then reselects
            // the same field.
            if (controls.TryGetValue(field.Key, out FrameworkElement? element)) element.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    /// <summary>
    /// Writes the filled form to another path after confirming that the file on disk still matches
    /// the parsed bytes, then marks every field value as saved so HasChanges becomes false.
    /// </summary>
    internal void SavePdf(string output)
    {
        if (document is null || sourcePath is null) throw new InvalidOperationException("Open a form first.");
        // Full paths are compared case-insensitively, so a relative or differently cased name for
        // the source file is also refused.
        if (Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose another filename to keep the original PDF unchanged.");
        using (FileStream stream = new(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Compares SHA-256 hashes of the file now on disk and of the bytes that were loaded;
            // any difference means the file changed after it was opened.
            if (!SHA256.HashData(stream).SequenceEqual(SHA256.HashData(document.SourceBytes)))
                throw new InvalidOperationException("The source PDF changed. Reopen it before saving.");
        }
        AcroFormWriter.Save(document, output);
        foreach (FormFieldModel field in document.Fields) savedValues[field.Key] = field.Value;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // The usage check runs before the dialog, and an operation is recorded only after SavePdf
        // succeeds, so a cancelled or failed save counts nothing.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SaveFileDialog dialog = new() { Filter = "PDF Files (*.pdf)|*.pdf", FileName = "Filled.pdf", Title = "Save filled PDF" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            SavePdf(dialog.FileName);
            UsageManager.RecordOperation();
            StatusText.Text = "Filled PDF saved. Form fields remain editable.";
            MessageBox.Show(this, "Filled PDF saved successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"Unable to save PDF.\n\n{exception.Message}", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
