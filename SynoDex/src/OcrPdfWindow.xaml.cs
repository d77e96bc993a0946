/*
 * Loads a PDF, previews its pages, runs OCR on it and saves a searchable copy. LoadAsync reads an
 * OcrSource off the UI thread and then shows page 0 through ShowPageAsync. StartOcrAsync fills
 * result, and Convert_Click writes it out with OcrService.Save. The busy flag, set only through
 * Busy, disables the controls that could change source or result and also blocks closing. Preview
 * loads supersede each other through previewLoading, and the zoom fields are turned into image
 * size and control state by UpdateZoom.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf.IO;

namespace SynoDex;

/// <summary>Window for converting an image-only PDF into a searchable PDF.</summary>
public partial class OcrPdfWindow : Window
{
    /// <summary>
    /// Fixed zoom factors; SetZoom rejects anything else, and the 2.0 maximum matches the cap
    /// applied in the fit modes.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.50, 0.75, 1.00, 1.25, 1.50, 2.00];
    private OcrSource? source;
    private bool busy;
    private string? outputPath;
    private OcrResult? result;
    /// <summary>
    /// Non-null only while StartOcrAsync runs, and the Cancel button is enabled exactly when it is
    /// set.
    /// </summary>
    private CancellationTokenSource? recognizing;
    /// <summary>
    /// Injectable so a renderer can be supplied in place of IsolatedPdfPreview; the default renders
    /// at most 1600 pixels on the longer side.
    /// </summary>
    private readonly Func<byte[], int, CancellationToken, Task<BitmapSource?>> renderPreview;
    /// <summary>
    /// Belongs to the most recent ShowPageAsync call; starting a new preview or loading a file
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? previewLoading;
    private bool closed;
    private int previewPage;
    /// <summary>
    /// Page size in device-independent pixels (96 per inch); zero until a preview succeeds, which
    /// keeps the zoom controls disabled.
    /// </summary>
    private Size pageSize;
    /// <summary>
    /// One of "FitPage", "FitWidth" or "Percent"; in the two fit modes, zoom is recalculated from
    /// the viewport on every UpdateZoom.
    /// </summary>
    private string zoomMode = "FitPage";
    private double zoom = 1.0;
    /// <summary>
    /// Set while UpdateZoom writes ZoomBox.SelectedIndex, so Zoom_Changed does not treat that write
    /// as a user choice.
    /// </summary>
    private bool updatingZoom;

    internal OcrSource? Source => source;

    public OcrPdfWindow() : this(true)
    {
    }

    internal OcrPdfWindow(bool available, Func<byte[], int, CancellationToken, Task<BitmapSource?>>? renderer = null)
    {
        renderPreview = renderer ?? ((bytes, page, token) =>
            IsolatedPdfPreview.RenderAsync(bytes, page, token, maxPixels: 1600));
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            var target = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // Forces software rendering for this window once its handle exists; a null HwndSource
            // is skipped.
            if (target != null) target.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        };
        Closing += (_, e) =>
        {
            // Closing is refused while an operation runs, so its continuations never find a closed
            // window mid-work.
            if (busy)
            {
                e.Cancel = true;
                StatusText.Text = "Please cancel OCR or wait for processing and cleanup to finish.";
            }
        };
        Closed += (_, _) =>
        {
            // Async methods check this flag after each await, so late results are dropped instead
            // of written to a closed window.
            closed = true;
            previewLoading?.Cancel();
            PageImage.Source = null;
            source = null;
            result = null;
        };
    }

    private void Busy(bool value)
    {
        busy = value;
        OpenButton.IsEnabled = !value;
        // OCR can start only when at least one page is a scanned page.
        StartButton.IsEnabled = !value && source?.Pages.Contains(OcrPageKind.Scanned) == true;
        ConvertButton.IsEnabled = !value && result != null;
        // Depends only on recognizing and not on value, so Cancel stays usable during OCR while
        // the other buttons are disabled.
        CancelButton.IsEnabled = recognizing != null;
        SourceButton.IsEnabled = !value && source != null;
        ResultButton.IsEnabled = !value && outputPath != null;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        UpdatePageButtons();
        UpdateZoom();
    }

    internal void SetZoom(double value)
    {
        if (!ZoomSteps.Contains(value)) throw new ArgumentOutOfRangeException(nameof(value));
        zoomMode = "Percent"; zoom = value; UpdateZoom();
    }

    internal void SetFitMode(bool width)
    {
        zoomMode = width ? "FitWidth" : "FitPage"; UpdateZoom(); PreviewScroll.ScrollToHome();
    }

    internal void StepZoom(bool increase)
    {
        // The 0.001 margin absorbs rounding. For example, a fit zoom of 0.83 steps up to 1.00 and
        // down to 0.75, and SetZoom then switches to Percent mode.
        var available = ZoomSteps.Where(value => increase ? value > zoom + 0.001 : value < zoom - 0.001);
        if (available.Any()) SetZoom(increase ? available.First() : available.Last());
    }

    private void UpdateZoom()
    {
        if (ZoomBox == null) return;
        var available = PageImage.Source != null && pageSize.Width > 0 && pageSize.Height > 0;
        if (available)
        {
            // Viewport size minus 2 pixels, floored at 1 so the divisions below never use zero or
            // a negative value.
            var width = Math.Max(1.0, PreviewViewport.ActualWidth - 2);
            var height = Math.Max(1.0, PreviewViewport.ActualHeight - 2);
            // Fit Page uses the smaller of the two ratios. An 816×1056 page in an 800×600 viewport
            // gives min(0.98, 0.57) = 0.57.
            if (zoomMode == "FitPage") zoom = Math.Min(2.0, Math.Min(width / pageSize.Width, height / pageSize.Height));
            if (zoomMode == "FitWidth")
            {
                // If the page would be taller than the viewport at full width, a vertical
                // scrollbar will appear, so its width is taken off first. With 800 wide and 1035 >
                // 600 tall, zoom becomes (800 − scrollbar) / 816.
                if (pageSize.Height * width / pageSize.Width > height)
                    width = Math.Max(1.0, width - SystemParameters.VerticalScrollBarWidth);
                zoom = Math.Min(2.0, width / pageSize.Width);
            }
            PageImage.Width = pageSize.Width * zoom;
            PageImage.Height = pageSize.Height * zoom;
        }
        FitPageButton.IsEnabled = FitWidthButton.IsEnabled = ZoomBox.IsEnabled = available && !busy;
        // The 1.999 and 0.501 limits tolerate rounding at the 2.0 and 0.5 ends of ZoomSteps.
        ZoomInButton.IsEnabled = available && !busy && zoom < 1.999;
        ZoomOutButton.IsEnabled = available && !busy && zoom > 0.501;
        updatingZoom = true;
        // In Percent mode zoom came from ZoomSteps, so IndexOf finds it. The fit modes use −1 so
        // the box shows only the computed percentage text.
        ZoomBox.SelectedIndex = zoomMode == "Percent" ? Array.IndexOf(ZoomSteps, zoom) : -1;
        ZoomBox.Text = available ? $"{zoom * 100:0}%" : "—";
        updatingZoom = false;
        ZoomModeText.Text = zoomMode == "FitPage" ? "Fit Page" : zoomMode == "FitWidth" ? "Fit Width" : "";
    }

    private void Zoom_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!updatingZoom && ZoomBox.SelectedIndex >= 0) SetZoom(ZoomSteps[ZoomBox.SelectedIndex]);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
    private void FitPage_Click(object sender, RoutedEventArgs e) => SetFitMode(false);
    private void FitWidth_Click(object sender, RoutedEventArgs e) => SetFitMode(true);
    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();

    private void UpdatePageButtons()
    {
        PreviousButton.IsEnabled = !busy && source != null && previewPage > 0;
        NextButton.IsEnabled = !busy && source != null && previewPage + 1 < source.PageCount;
        PageText.Text = source == null ? "No PDF selected" : $"Page {previewPage + 1} of {source.PageCount}";
    }

    internal async Task ShowPageAsync(int index)
    {
        // Out-of-range indexes are ignored, so Previous and Next at either end do nothing.
        if (closed || source == null || index < 0 || index >= source.PageCount) return;
        previewLoading?.Cancel();
        var loading = new CancellationTokenSource();
        previewLoading = loading;
        // The source is captured so that a file loaded during the await can be detected by
        // reference and the stale image discarded.
        var selected = source;
        previewPage = index;
        PageImage.Source = null;
        PageImage.Width = PageImage.Height = 0;
        UpdateZoom();
        PreviewMessage.Text = "Loading preview…";
        PreviewMessage.Visibility = Visibility.Visible;
        UpdatePageButtons();
        try
        {
            var image = await renderPreview(selected.Bytes, index, loading.Token);
            var displaySize = new Size();
            if (image != null)
            {
                // The page size is read from the PDF in points and converted to 96-per-inch units,
                // so a 612×792-point page becomes 816×1056.
                displaySize = await Task.Run(() =>
                {
                    using var stream = new MemoryStream(selected.Bytes);
                    using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
                    var size = PdfPagePlacement.GetDisplaySize(document.Pages[index]);
                    return new Size(
                        size.Width * 96 / 72,
                        size.Height * 96 / 72);
                }, loading.Token).ConfigureAwait(true);
            }
            // A preview that was superseded, cancelled or made stale by a new file is dropped
            // without touching the UI.
            if (closed || loading.IsCancellationRequested || !ReferenceEquals(source, selected)) return;
            PageImage.Source = image;
            pageSize = displaySize;
            UpdateZoom();
            PreviewScroll.ScrollToHome();
            // The text is set even on success, but it is shown only when the renderer returned no
            // image.
            PreviewMessage.Text = "Preview unavailable for this PDF.";
            PreviewMessage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other failures show the unavailable message only if this load is still the current
            // one.
            if (!closed && !loading.IsCancellationRequested)
            {
                PreviewMessage.Text = "Preview unavailable for this PDF.";
                PreviewMessage.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // The field is cleared only if no newer load has replaced it; this call's own token
            // source is always disposed.
            if (ReferenceEquals(previewLoading, loading)) previewLoading = null;
            loading.Dispose();
        }
    }

    private async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage - 1);
    private async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage + 1);

    internal async Task LoadAsync(string path)
    {
        // Ignored while busy; otherwise every piece of the previous file's state is cleared before
        // reading, so a failed load leaves nothing stale.
        if (busy) return;
        previewLoading?.Cancel();
        PageImage.Source = null;
        PageImage.Width = PageImage.Height = 0;
        previewPage = 0;
        zoomMode = "FitPage";
        PreviewMessage.Text = "Select a PDF to preview its pages.";
        PreviewMessage.Visibility = Visibility.Visible;
        source = null;
        result = null;
        outputPath = null;
        Busy(true);
        FileText.Text = Path.GetFileName(path);
        InfoText.Text = ""; PreviewHint.Text = "Checking PDF…"; StatusText.Text = "Reading PDF information…";
        try
        {
            // Runs on the thread pool; if it throws, source stays null and no preview is
            // requested.
            source = await Task.Run(() => OcrSource.Load(path)).ConfigureAwait(true);
            InfoText.Text = $"PDF · {source.Bytes.Length / 1024.0:N1} KB · {source.PageCount} page{(source.PageCount == 1 ? "" : "s")}";
            PreviewHint.Text = source.Notice;
            StatusText.Text = source.Notice;
        }
        catch (Exception ex) { PreviewHint.Text = "No PDF loaded."; StatusText.Text = Friendly(ex); }
        finally { Busy(false); }
        // The first page is shown only after Busy(false), so the page buttons reflect the new
        // source.
        if (!closed && source != null) await ShowPageAsync(0);
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Title = "Open PDF" };
        if (dialog.ShowDialog() != true) return;
        await LoadAsync(dialog.FileName).ConfigureAwait(true);
    }

    internal async Task StartOcrAsync()
    {
        if (source == null || busy) return;
        // The old result is cleared first, so Convert stays disabled if this run fails or is
        // cancelled.
        result = null; outputPath = null;
        // recognizing is cleared in the finally block before Busy(false), so the Cancel button
        // turns off; the using statement disposes the token source when the method ends.
        using var cancellation = new CancellationTokenSource(); recognizing = cancellation;
        Busy(true);
        try
        {
            // Progress<string> is created on the UI thread, so its status updates are posted back
            // there.
            result = await OcrService.RecognizeAsync(
                source, new Progress<string>(message => StatusText.Text = message),
                cancellation.Token);
            StatusText.Text = $"OCR complete: {result.RecognizedPages} pages recognized; {result.EmptyPages} pages had no recognized text. Save and review the searchable PDF.";
        }
        finally { recognizing = null; Busy(false); }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // StartOcrAsync lets its exceptions escape, and they are turned into status text here;
        // cancellation gets its own message.
        try { await StartOcrAsync().ConfigureAwait(true); }
        catch (OperationCanceledException) { StatusText.Text = "OCR canceled. No output was saved."; }
        catch (Exception ex) { StatusText.Text = Friendly(ex); }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => recognizing?.Cancel();

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (source == null || result == null || busy) return;
        // The usage check happens before the save dialog, and an operation is recorded only after
        // a successful save.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(source.Path) + "_ocr.pdf",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true) return;
        Busy(true);
        try
        {
            // The save runs off the UI thread; outputPath is set only after it finishes, which
            // enables the Result button.
            await Task.Run(() => OcrService.Save(source, result, dialog.FileName)).ConfigureAwait(true);
            outputPath = dialog.FileName; UsageManager.RecordOperation();
            StatusText.Text = "Searchable PDF created successfully.";
        }
        catch (Exception ex) { StatusText.Text = Friendly(ex); }
        finally { Busy(false); }
    }

    private void Source_Click(object sender, RoutedEventArgs e) { if (!busy && source != null) OpenFile(source.Path); }
    private void Result_Click(object sender, RoutedEventArgs e) { if (!busy && outputPath != null) OpenFile(outputPath); }
    private void OpenFile(string path)
    {
        // UseShellExecute opens the file with the application associated with PDFs instead of
        // starting it as a program.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { StatusText.Text = "Unable to open the associated application. Open the file from File Explorer."; }
    }

    /// <summary>
    /// InvalidOperationException messages are shown as they are; file access errors and all other
    /// failures get fixed guidance text.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        InvalidOperationException invalid => invalid.Message,
        IOException or UnauthorizedAccessException => "Unable to access the file. Check that it exists, close any editor using it, and choose a writable destination.",
        _ => "Unable to process this PDF. Check the scan and the installed OCR files."
    };
}
