/*
 * A WPF window that loads a .docx file, previews it by converting it to a temporary PDF and
 * rendering one page at a time, and converts it to a PDF the user chooses. The busy flag blocks
 * loading, converting, paging and closing, and Busy(bool) recomputes button states from it.
 * Preview state (bytes, page, count and page size) is reset as a group by ClearPreview. Each page
 * render gets its own cancellation source, and a result is dropped if a newer request or a
 * different document has replaced it. Zoom either fits the page to the viewport or is fixed
 * between 25% and 300%. A conversion counts against the daily usage limit only after it succeeds.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PdfSharp.Pdf.IO;

namespace SynoDex;

public partial class WordToPdfWindow : Window
{
    /// <summary>
    /// Stays null until a document loads without error; converting requires it.
    /// </summary>
    WordSource? source;
    bool busy;
    /// <summary>
    /// Set only after a successful conversion, and it enables the button that opens the result.
    /// </summary>
    string? outputPath;
    readonly bool wordAvailable;
    byte[]? previewBytes;
    /// <summary>
    /// previewPage is zero-based, and a previewCount of 0 means no preview is available.
    /// </summary>
    int previewPage, previewCount;
    bool closed;
    /// <summary>
    /// Holds the current page size in device-independent pixels; the default 0×0 means no page is
    /// shown.
    /// </summary>
    Size pageSize;
    /// <summary>
    /// Holds the source for the render in progress; a new page request cancels it.
    /// </summary>
    CancellationTokenSource? previewLoading;
    readonly Func<WordSource, string, Task> preparePreview;
    readonly Func<byte[], int, CancellationToken, Task<System.Windows.Media.Imaging.BitmapSource>> renderPreview;

    const string PreviewFailure =
        "Preview could not be generated. You can still convert this document to PDF.";

    internal byte[]? PreviewBytes => previewBytes;
    internal WordSource? Source => source;

    public WordToPdfWindow() : this(WordPdfConverter.IsAvailable) { }

    bool fitPage = true;
    double zoom = 1;

    /// <summary>
    /// With no delegates given, the preview is a full Word-to-PDF conversion and pages are rendered
    /// by the isolated renderer with a 1600-pixel cap.
    /// </summary>
    internal WordToPdfWindow(bool available, Func<WordSource, string, Task>? prepare = null, Func<byte[], int, CancellationToken, Task<System.Windows.Media.Imaging.BitmapSource>>? renderer = null)
    {
        preparePreview = prepare ?? ((item, output) => WordPdfConverter.ConvertAsync(item, output));
        renderPreview = renderer ?? ((bytes, page, token) => IsolatedPdfPreview.RenderAsync(bytes, page, token, maxPixels: 1600));
        wordAvailable = available;
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            if (System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle) is { } hwndSource)
                hwndSource.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        };
        if (!wordAvailable)
            RequirementText.Text = WordPdfConverter.Requirement;
        // Closing is cancelled while busy, so a conversion and its cleanup are not cut off.
        Closing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                StatusText.Text = "Please wait for conversion and Word cleanup to finish.";
            }
        };
        // The closed flag makes any render still in progress discard its result instead of writing
        // to the closed window.
        Closed += (_, _) => { closed = true; ClearPreview(); source = null; };
    }

    void Busy(bool value)
    {
        busy = value;
        OpenButton.IsEnabled = !value;
        // Convert needs an idle window, a loaded document and Word support.
        ConvertButton.IsEnabled = !value && source is not null && wordAvailable;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        ResultButton.IsEnabled = !value && outputPath is not null;
        UpdatePages();
        UpdateZoom();
    }

    internal async Task LoadAsync(string path)
    {
        if (busy) return;
        fitPage = true;
        ClearPreview();
        outputPath = null;
        Busy(true);
        // The source is cleared before loading, so a failed load leaves no document that could be
        // converted.
        source = null;
        PreviewHint.Text = "Preparing preview...";
        FileText.Text = Path.GetFileName(path);
        InfoText.Text = "";
        StatusText.Text = "Checking document…";
        try
        {
            // The file is loaded on the thread pool, and the await resumes on the UI thread before
            // controls are updated.
            source = await Task.Run(() => WordSource.Load(path));
            // For example, 51,200 bytes shows as "DOCX · 50.0 KB".
            InfoText.Text = $"DOCX · {source.Bytes.Length / 1024.0:N1} KB";
            if (wordAvailable) await PreparePreviewAsync(source);
            else PreviewHint.Text = WordPdfConverter.Requirement;
            StatusText.Text = wordAvailable
                ? "Ready to convert. The original Word document will remain unchanged."
                : WordPdfConverter.Requirement;
        }
        catch (Exception ex)
        {
            PreviewHint.Text = "No document preview available.";
            StatusText.Text = Friendly(ex);
        }
        finally { Busy(false); }
    }

    void ClearPreview()
    {
        // Cancelling the render in progress stops its result from being applied after the preview
        // has been cleared.
        previewLoading?.Cancel();
        previewBytes = null;
        previewPage = previewCount = 0;
        PageImage.Source = null;
        pageSize = default;
        UpdateZoom();
        PreviewHint.Visibility = Visibility.Visible;
        UpdatePages();
    }

    void UpdatePages()
    {
        PreviousButton.IsEnabled = !busy && previewPage > 0;
        NextButton.IsEnabled = !busy && previewPage + 1 < previewCount;
        // With index 0 of 3 pages, Previous is disabled, Next is enabled and the text reads "Page
        // 1 of 3".
        PageText.Text = previewCount == 0 ? "No preview" : $"Page {previewPage + 1} of {previewCount}";
    }

    async Task PreparePreviewAsync(WordSource selected)
    {
        // Each preview uses its own temporary folder with a hyphen-free GUID name, so separate
        // previews do not share files.
        string directory = Path.Combine(Path.GetTempPath(), "SynoDex-word-preview-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            string output = Path.Combine(directory, "preview.pdf");
            await preparePreview(selected, output);
            previewBytes = await File.ReadAllBytesAsync(output);
            using var stream = new MemoryStream(previewBytes);
            // The PDF is opened only to read its page count.
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly);
            previewCount = document.PageCount;
        }
        catch
        {
            // Any failure clears the partial state, including the bytes, so the first page is not
            // shown afterwards.
            ClearPreview();
            PreviewHint.Text = PreviewFailure;
        }
        finally
        {
            // Errors while deleting the folder are ignored, so it may be left behind.
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The first page is shown outside the try block, and ShowPageAsync handles its own errors.
        if (previewBytes is not null) await ShowPageAsync(0);
    }

    internal async Task ShowPageAsync(int index)
    {
        // Out-of-range indexes are ignored silently, such as -1 from Previous on the first page.
        if (closed || previewBytes is null || index < 0 || index >= previewCount) return;
        previewLoading?.Cancel();
        var loading = new CancellationTokenSource();
        previewLoading = loading;
        byte[] selected = previewBytes;
        previewPage = index;
        PageImage.Source = null;
        UpdateZoom();
        PreviewHint.Text = "Loading preview...";
        PreviewHint.Visibility = Visibility.Visible;
        UpdatePages();
        try
        {
            System.Windows.Media.Imaging.BitmapSource? image = await renderPreview(selected, index, loading.Token);
            // The result is dropped if the window closed, a newer request cancelled this one, or a
            // different document replaced the bytes during rendering.
            if (closed || loading.IsCancellationRequested || !ReferenceEquals(selected, previewBytes)) return;
            if (image is not null)
            {
                using var stream = new MemoryStream(selected);
                using var document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly);
                Size points = PdfPagePlacement.GetDisplaySize(document.Pages[index]);
                // PDF points are 1/72 inch and WPF units are 1/96 inch, so a 612×792-point page
                // becomes 816×1056.
                pageSize = new Size(points.Width * 96 / 72, points.Height * 96 / 72);
            }
            PageImage.Source = image;
            UpdateZoom();
            PreviewScroll.ScrollToHome();
            // The failure text is set first, so it shows only when the renderer returned no image.
            PreviewHint.Text = PreviewFailure;
            PreviewHint.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!closed && !loading.IsCancellationRequested) PreviewHint.Text = PreviewFailure;
        }
        finally
        {
            // The field is cleared only if it still holds this request, because a newer request
            // may have replaced it.
            if (ReferenceEquals(previewLoading, loading)) previewLoading = null;
            loading.Dispose();
        }
    }

    internal void SetZoom(double value)
    {
        // Accepts only finite values from 0.25 to 3, the same range the zoom buttons respect.
        if (!double.IsFinite(value) || value is < .25 or > 3) throw new ArgumentOutOfRangeException(nameof(value));
        fitPage = false;
        zoom = value;
        UpdateZoom();
    }

    internal void FitPage()
    {
        fitPage = true;
        UpdateZoom();
        PreviewScroll.ScrollToHome();
    }

    internal void StepZoom(bool increase)
    {
        // Steps by 25 points from the current zoom, even a fitted value such as 0.57, which
        // becomes 0.82. The clamp keeps SetZoom from throwing at the ends of the range.
        SetZoom(Math.Clamp(zoom + (increase ? .25 : -.25), .25, 3));
    }

    void UpdateZoom()
    {
        // Returns early while the named elements are not yet assigned.
        if (ZoomText is null) return;
        bool ready = PageImage.Source is not null && pageSize.Width > 0 && pageSize.Height > 0;
        if (ready)
        {
            // Fit zoom is the smaller of the width and height ratios, with a 2-pixel margin and a
            // floor of 1 pixel, capped at 3. For a 818×600 viewport and an 816×1056 page, the
            // ratios are 1 and about 0.566, so the zoom is 57%.
            if (fitPage) zoom = Math.Min(3, Math.Min(Math.Max(1, PreviewViewport.ActualWidth - 2) / pageSize.Width,
                Math.Max(1, PreviewViewport.ActualHeight - 2) / pageSize.Height));
            PageImage.Width = pageSize.Width * zoom;
            PageImage.Height = pageSize.Height * zoom;
        }
        else PageImage.Width = PageImage.Height = 0;
        ZoomText.Text = ready ? $"{zoom * 100:0}%" : "—";
        ZoomModeText.Text = fitPage ? "Fit Page" : "";
        ZoomOutButton.IsEnabled = ready && !busy && zoom > .25;
        ZoomInButton.IsEnabled = ready && !busy && zoom < 3;
        FitPageButton.IsEnabled = ready && !busy;
    }

    void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
    void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
    void FitPage_Click(object sender, RoutedEventArgs e) => FitPage();
    void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();

    /// <summary>
    /// These async void handlers await ShowPageAsync, which catches its own errors.
    /// </summary>
    async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage - 1);
    async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage + 1);

    async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Word document (*.docx)|*.docx", Title = "Open Word document" };
        if (dialog.ShowDialog() is true) await LoadAsync(dialog.FileName);
    }

    internal async Task SavePdfAsync(string output)
    {
        // A missing source or busy window throws InvalidOperationException, and Friendly shows its
        // message as is.
        if (source is null || busy) throw new InvalidOperationException("Open a valid Word document first.");
        outputPath = null; Busy(true); StatusText.Text = "Converting…";
        try
        {
            // Converts with the converter directly, not the preview delegate passed to the
            // constructor.
            await WordPdfConverter.ConvertAsync(source, output);
            outputPath = Path.GetFullPath(output);
            StatusText.Text = "PDF created successfully.";
        }
        finally { Busy(false); }
    }

    async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (source is null || busy) return;
        // The limit is checked before the save dialog appears, and an operation is recorded only
        // when SavePdfAsync returns without throwing.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit");
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(source.Path) + ".pdf",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() is not true) return;
        try
        {
            await SavePdfAsync(dialog.FileName);
            UsageManager.RecordOperation();
        }
        catch (Exception ex)
        {
            StatusText.Text = Friendly(ex);
            MessageBox.Show(this, StatusText.Text, "Word → PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    void Result_Click(object sender, RoutedEventArgs e)
    {
        if (outputPath is null || busy) return;
        // Shell execute opens the PDF with whichever application is associated with it.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true }); }
        catch { StatusText.Text = "Unable to open your PDF reader. Open the saved PDF from File Explorer."; }
    }

    /// <summary>
    /// InvalidOperationException messages are shown as written, I/O and access errors get file
    /// advice, and anything else is treated as a conversion failure.
    /// </summary>
    static string Friendly(Exception ex) =>
        ex is InvalidOperationException ? ex.Message
        : ex is IOException or UnauthorizedAccessException
            ? "Unable to access the file. Check that it exists, close any editor using it, and choose a writable destination."
        : "Unable to convert this document. Check that Microsoft Word opens it normally and try again.";
}
