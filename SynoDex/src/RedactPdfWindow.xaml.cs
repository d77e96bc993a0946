/*
 * Loads a PDF, previews one page at a time, and lets the user mark rectangular redaction areas on
 * each page before handing them to PdfRedactionService to apply and save. LoadAsync reads the file
 * off the UI thread into a RedactionSource, and ShowPageAsync then renders the current page and
 * measures its size. The mouse and thumb handlers edit the areas list in page-relative 0..1
 * coordinates, and DrawAreas rebuilds the overlay from that list. ApplyAsync stores a result,
 * which blocks any further editing, and ExportResult writes that result to disk. Busy recomputes
 * every button's enabled state from the shared fields, so it is called after each state change.
 */
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoDex;

public partial class RedactPdfWindow : Window
{
    /// <summary>
    /// ZoomChanged indexes this array with ZoomBox.SelectedIndex, so the combo box items must be in
    /// the same order. SetZoom rejects any value not listed here.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1, 1.25, 1.5, 2];

    /// <summary>
    /// Placements are fractions of the page size, not pixels, so areas keep their position through
    /// zoom changes and are scaled by the canvas size only when drawn.
    /// </summary>
    private readonly List<RedactionArea> areas = new();
    /// <summary>
    /// The renderer can be injected through the internal constructor; otherwise IsolatedPdfPreview
    /// is used.
    /// </summary>
    private readonly Func<byte[], int, CancellationToken, Task<BitmapSource?>> renderPreview;
    private Guid? selectedRedactionId;
    /// <summary>
    /// Non-null only while a draw or move gesture is in progress; AreaMouseMove ignores movement
    /// otherwise.
    /// </summary>
    private Point? editPointer;
    /// <summary>
    /// A move applies the pointer offset to this snapshot, not to the current placement, so each
    /// mouse event does not add to the previous one.
    /// </summary>
    private Rect editOriginalPlacement;
    /// <summary>
    /// True when the gesture creates a new area and false when it moves an existing one.
    /// </summary>
    private bool isDrawing;
    private RedactionSource? source;
    private bool busy;
    private string? outputPath;
    private RedactionResult? result;
    /// <summary>
    /// Set only while ApplyAsync runs; the Cancel button and CancelOperation act on it.
    /// </summary>
    private CancellationTokenSource? applying;
    private CancellationTokenSource? previewLoading;
    /// <summary>
    /// Checked after each await so that work finishing after the window closes does not touch the
    /// released state.
    /// </summary>
    private bool closed;
    private int currentViewerPage;
    /// <summary>
    /// Page size at 100% zoom in device-independent pixels, or zero when no preview is shown.
    /// </summary>
    private Size pageSize;
    /// <summary>
    /// Set while UpdateZoomUI writes ZoomBox.SelectedIndex, so the resulting ZoomChanged event does
    /// not call SetZoom again.
    /// </summary>
    private bool updatingZoom;
    /// <summary>
    /// Holds "FitPage", "FitWidth" or "Percent"; only the fit modes recompute zoom from the
    /// viewport size.
    /// </summary>
    private string zoomMode = "FitPage";
    private double zoom = 1;

    internal IReadOnlyList<RedactionArea> Areas => areas;

    internal RedactionSource? Source => source;

    public RedactPdfWindow() : this(true)
    {
    }

    internal RedactPdfWindow(bool available, Func<byte[], int, CancellationToken, Task<BitmapSource?>>? renderer = null)
    {
        renderPreview = renderer ?? ((bytes, page, token) => IsolatedPdfPreview.RenderAsync(bytes, page, token, null, null, 1600));
        InitializeComponent();
        // The window handle exists only from SourceInitialized onward, so software rendering is
        // switched on for this window at that point.
        SourceInitialized += (_, _) =>
        {
            var hwndSource = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (hwndSource is not null)
                hwndSource.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        };
        Closing += OnClosing;
    }

    /// <summary>
    /// Cancels any preview load and drops the source and result references once the window is gone.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        closed = true;
        previewLoading?.Cancel();
        PageImage.Source = null;
        source = null;
        result = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Recomputes every control from the current fields rather than tracking individual changes.
    /// For example, Start needs no work running, a loaded source, at least one area and no applied
    /// result. Cancel depends only on applying being set, so it stays enabled while busy.
    /// </summary>
    private void Busy(bool value)
    {
        busy = value;
        OpenButton.IsEnabled = !value;
        StartButton.IsEnabled = !value && source is not null && areas.Count > 0 && result is null;
        ConvertButton.IsEnabled = !value && result is not null;
        CancelButton.IsEnabled = applying is not null;
        SourceButton.IsEnabled = !value && source is not null;
        ResultButton.IsEnabled = !value && outputPath is not null;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        DeleteButton.IsEnabled = !value && result is null && selectedRedactionId.HasValue;
        PageCanvas.IsHitTestVisible = !value && result is null && PageImage.Source is not null;
        UpdatePageNavigation();
        UpdateZoomUI();
    }

    /// <summary>
    /// Starts a new zero-size area at the pointer and selects it. Capturing the mouse keeps move
    /// and up events coming when the pointer leaves the canvas.
    /// </summary>
    private void AreaMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (busy || result is not null || PageImage.Source is null)
            return;

        editPointer = PointerPosition(e);
        isDrawing = true;
        var area = new RedactionArea(Guid.NewGuid(), currentViewerPage, new Rect(editPointer.Value, new Size(0, 0)));
        areas.Add(area);
        selectedRedactionId = area.Id;
        PageCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void AreaMouseMove(object sender, MouseEventArgs e)
    {
        if (editPointer is null || selectedRedactionId is null)
            return;

        // Areas are records replaced with `with` on each change, so the current one is found again
        // by Id instead of by a held reference.
        var index = areas.FindIndex(a => a.Id == selectedRedactionId);
        if (index < 0)
            return;

        var point = PointerPosition(e);
        var start = editPointer.Value;
        // Rect(start, point) normalizes its corners, so dragging up or to the left still gives a
        // positive size. For a move, an area at X 0.2 grabbed at 0.5 and dragged to 0.6 is given
        // the target X 0.3.
        areas[index] = areas[index] with
        {
            Placement = isDrawing
                ? new Rect(start, point)
                : EditPlacement.Move(editOriginalPlacement, editOriginalPlacement.X + point.X - start.X, editOriginalPlacement.Y + point.Y - start.Y)
        };
        DrawAreas();
    }

    private void AreaMouseUp(object sender, MouseButtonEventArgs e)
    {
        FinishPointer();
        e.Handled = true;
    }

    private void AreaLostCapture(object sender, MouseEventArgs e)
    {
        FinishPointer();
    }

    /// <summary>
    /// Converts the pointer to page fractions and clamps it to the page. On an 800-pixel-wide
    /// canvas, a pointer at x 1000 gives 1.25, which is clamped to 1.
    /// </summary>
    private Point PointerPosition(MouseEventArgs e)
    {
        var point = e.GetPosition(PageCanvas);
        return new Point(Math.Clamp(point.X / PageCanvas.Width, 0, 1), Math.Clamp(point.Y / PageCanvas.Height, 0, 1));
    }

    /// <summary>
    /// Ends either gesture. Every area narrower or shorter than 0.001 of the page is dropped, which
    /// removes the empty area a plain click creates.
    /// </summary>
    private void FinishPointer()
    {
        editPointer = null;
        areas.RemoveAll(a => a.Placement.Width < 0.001 || a.Placement.Height < 0.001);
        if (PageCanvas.IsMouseCaptured)
            PageCanvas.ReleaseMouseCapture();
        DrawAreas();
        // The Busy(false) call refreshes the Start and Delete buttons after areas were added or
        // removed, but is skipped while work is running so the busy state is not cleared.
        if (!busy)
            Busy(false);
    }

    /// <summary>
    /// Rebuilds the whole overlay for the current page from the areas list. It returns early if the
    /// named canvas has not been assigned yet.
    /// </summary>
    private void DrawAreas()
    {
        if (PageCanvas is null)
            return;

        PageCanvas.Children.Clear();

        foreach (var area in areas.Where(a => a.Page == currentViewerPage))
        {
            // Selection is shown only while editing is still allowed.
            var selected = area.Id == selectedRedactionId && result is null;
            // Areas are translucent (alpha 155) while editing so the content underneath stays
            // visible, and opaque once a result exists.
            var border = new Border
            {
                BorderBrush = System.Windows.Media.Brushes.DeepSkyBlue,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(result is null ? (byte)155 : (byte)255, 0, 0, 0)),
                BorderThickness = new Thickness(selected ? 2 : 0),
                Width = area.Placement.Width * PageCanvas.Width,
                Height = area.Placement.Height * PageCanvas.Height,
                Cursor = System.Windows.Input.Cursors.SizeAll
            };
            Canvas.SetLeft(border, area.Placement.X * PageCanvas.Width);
            Canvas.SetTop(border, area.Placement.Y * PageCanvas.Height);
            // Clicking an area starts a move instead of a new drawing. Marking the event handled
            // stops it from bubbling to the canvas, where AreaMouseDown would add another area.
            border.MouseLeftButtonDown += (_, e) =>
            {
                selectedRedactionId = area.Id;
                editPointer = PointerPosition(e);
                editOriginalPlacement = area.Placement;
                isDrawing = false;
                PageCanvas.CaptureMouse();
                e.Handled = true;
                DrawAreas();
                DeleteButton.IsEnabled = true;
            };

            if (selected)
            {
                // A resize grip in the area's bottom-right corner, added only for the selected
                // area.
                var handle = new Thumb { Width = 12, Height = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Background = System.Windows.Media.Brushes.DeepSkyBlue, Cursor = System.Windows.Input.Cursors.SizeNWSE };
                handle.DragDelta += (_, e) =>
                {
                    var index = areas.FindIndex(a => a.Id == selectedRedactionId);
                    if (index < 0) return;
                    var r = areas[index].Placement;
                    // The size is clamped so the right and bottom edges stay on the page. For X
                    // 0.7 and width 0.2 on a 500-pixel canvas, dragging 100 pixels gives 0.4,
                    // which is clamped to 0.3.
                    var newW = Math.Clamp(r.Width + e.HorizontalChange / PageCanvas.Width, 0.001, 1 - r.X);
                    var newH = Math.Clamp(r.Height + e.VerticalChange / PageCanvas.Height, 0.001, 1 - r.Y);
                    areas[index] = areas[index] with { Placement = new Rect(r.X, r.Y, newW, newH) };
                    // Only this border is resized during the drag. Rebuilding the overlay would
                    // replace the Thumb being dragged, so the full redraw waits for DragCompleted.
                    border.Width = areas[index].Placement.Width * PageCanvas.Width;
                    border.Height = areas[index].Placement.Height * PageCanvas.Height;
                };
                handle.DragCompleted += (_, _) => DrawAreas();
                border.Child = handle;
            }

            PageCanvas.Children.Add(border);
        }
    }

    /// <summary>
    /// Picking a fixed step leaves the fit modes, so later viewport resizes no longer change the
    /// zoom.
    /// </summary>
    internal void SetZoom(double value)
    {
        if (!ZoomSteps.Contains(value))
            throw new ArgumentOutOfRangeException(nameof(value));

        zoomMode = "Percent";
        zoom = value;
        UpdateZoomUI();
    }

    internal void SetFitMode(bool width)
    {
        zoomMode = width ? "FitWidth" : "FitPage";
        UpdateZoomUI();
        PreviewScroll.ScrollToHome();
    }

    /// <summary>
    /// The 0.001 tolerance covers zoom values set by the fit modes. From a fit zoom of 0.87,
    /// zooming in goes to 1 and zooming out goes to 0.75; at 2 there is no larger step and nothing
    /// changes.
    /// </summary>
    internal void StepZoom(bool increase)
    {
        var candidates = ZoomSteps.Where(value => increase ? value > zoom + 0.001 : value < zoom - 0.001);
        if (candidates.Any())
            SetZoom(increase ? candidates.First() : candidates.Last());
    }

    private void ZoomIn(object sender, RoutedEventArgs e)
    {
        StepZoom(true);
    }

    private void ZoomOut(object sender, RoutedEventArgs e)
    {
        StepZoom(false);
    }

    private void FitPage(object? sender = null, RoutedEventArgs? e = null)
    {
        SetFitMode(false);
    }

    private void FitWidth(object? sender = null, RoutedEventArgs? e = null)
    {
        SetFitMode(true);
    }

    private void ViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateZoomUI();
    }

    private void ZoomChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!updatingZoom && ZoomBox.SelectedIndex >= 0)
            SetZoom(ZoomSteps[ZoomBox.SelectedIndex]);
    }

    /// <summary>
    /// Recomputes the zoom in the fit modes, sizes the image, surface and canvas together so
    /// overlay fractions line up with the page, and then refreshes the zoom controls.
    /// </summary>
    private void UpdateZoomUI()
    {
        if (ZoomBox is null)
            return;

        var hasPage = PageImage.Source is not null && pageSize.Width > 0 && pageSize.Height > 0;
        if (hasPage)
        {
            // The 1-pixel minimum keeps the fit ratios positive before the viewport has been laid
            // out.
            var width = Math.Max(1, PreviewViewport.ActualWidth - 2);
            var height = Math.Max(1, PreviewViewport.ActualHeight - 2);
            if (zoomMode == "FitPage")
                zoom = Math.Min(2, Math.Min(width / pageSize.Width, height / pageSize.Height));
            if (zoomMode == "FitWidth")
            {
                // If the page scaled to full width would be taller than the viewport, a vertical
                // scrollbar will take space, so its width is subtracted first.
                if (pageSize.Height * width / pageSize.Width > height)
                    width = Math.Max(1, width - SystemParameters.VerticalScrollBarWidth);
                zoom = Math.Min(2, width / pageSize.Width);
            }

            PageImage.Width = PageSurface.Width = PageCanvas.Width = pageSize.Width * zoom;
            PageImage.Height = PageSurface.Height = PageCanvas.Height = pageSize.Height * zoom;
            DrawAreas();
        }

        ZoomBox.IsEnabled = FitPageButton.IsEnabled = FitWidthButton.IsEnabled = hasPage && !busy;
        ZoomInButton.IsEnabled = hasPage && !busy && zoom < 1.999;
        ZoomOutButton.IsEnabled = hasPage && !busy && zoom > 0.501;
        updatingZoom = true;
        // Fit zooms are usually not in ZoomSteps, so the selection is cleared and only the
        // percentage text is shown.
        ZoomBox.SelectedIndex = zoomMode == "Percent" ? Array.IndexOf(ZoomSteps, zoom) : -1;
        ZoomBox.Text = hasPage ? $"{zoom * 100:0}%" : "—";
        updatingZoom = false;
        ZoomModeText.Text = zoomMode == "FitPage" ? "Fit Page" : zoomMode == "FitWidth" ? "Fit Width" : "";
    }

    private async void PreviousPage(object sender, RoutedEventArgs e)
    {
        await ShowPageAsync(currentViewerPage - 1);
    }

    private async void NextPage(object sender, RoutedEventArgs e)
    {
        await ShowPageAsync(currentViewerPage + 1);
    }

    private void UpdatePageNavigation()
    {
        PreviousButton.IsEnabled = !busy && source is not null && currentViewerPage > 0;
        NextButton.IsEnabled = !busy && source is not null && currentViewerPage + 1 < source.PageCount;
        PageText.Text = source is null ? "No PDF selected" : $"Page {currentViewerPage + 1} of {source.PageCount}";
    }

    /// <summary>
    /// Cancels any earlier load and keeps a snapshot of the source. After the awaits, the result is
    /// dropped if the window closed, a newer load cancelled this one, or another PDF was loaded in
    /// the meantime.
    /// </summary>
    internal async Task ShowPageAsync(int index)
    {
        if (closed || source is null || index < 0 || index >= source.PageCount)
            return;

        previewLoading?.Cancel();
        var loading = new CancellationTokenSource();
        previewLoading = loading;
        var current = source;
        currentViewerPage = index;
        // Drawing stays off until the new page image is in place.
        PageCanvas.IsHitTestVisible = false;
        PageImage.Source = null;
        PageImage.Width = PageImage.Height = 0;
        UpdateZoomUI();
        PreviewMessage.Text = "Loading preview…";
        PreviewMessage.Visibility = Visibility.Visible;
        UpdatePageNavigation();
        try
        {
            var image = await renderPreview(current.Bytes, index, loading.Token);
            var size = default(Size);
            if (image is not null)
            {
                // Reads the page size from a stream over the loaded bytes on a worker thread, so the
                // UI thread is not blocked while the PDF is parsed.
                size = await Task.Run(() =>
                {
                    using var stream = new MemoryStream(current.Bytes);
                    using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
                    var display = PdfPagePlacement.GetDisplaySize(document.Pages[index]);
                    // PDF sizes are in points (1/72 inch) and WPF uses 1/96 inch, so a 612×792 pt
                    // page becomes 816×1056.
                    return new Size(display.Width * 96 / 72, display.Height * 96 / 72);
                }, loading.Token);
            }

            if (closed || loading.IsCancellationRequested || !ReferenceEquals(source, current))
                return;

            PageImage.Source = image;
            PageCanvas.IsHitTestVisible = image is not null && !busy && result is null;
            pageSize = size;
            UpdateZoomUI();
            PreviewScroll.ScrollToHome();
            // The text is always reset, but it only shows when rendering returned no image.
            PreviewMessage.Text = "Preview unavailable for this PDF.";
            PreviewMessage.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!closed && !loading.IsCancellationRequested)
            {
                PreviewMessage.Text = "Preview unavailable for this PDF.";
                PreviewMessage.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // A newer ShowPageAsync may already have replaced the field, so only this call's own
            // source is cleared.
            if (ReferenceEquals(previewLoading, loading))
                previewLoading = null;
            loading.Dispose();
        }
    }

    /// <summary>
    /// Clears all per-document state before reading, so areas and results from the previous file
    /// cannot carry over. It does nothing while other work is running.
    /// </summary>
    internal async Task LoadAsync(string path)
    {
        if (busy)
            return;

        previewLoading?.Cancel();
        PageImage.Source = null;
        PageImage.Width = PageImage.Height = 0;
        currentViewerPage = 0;
        zoomMode = "FitPage";
        PreviewMessage.Text = "Select a PDF to preview its pages.";
        PreviewMessage.Visibility = Visibility.Visible;
        source = null;
        result = null;
        outputPath = null;
        areas.Clear();
        selectedRedactionId = null;
        DrawAreas();
        Busy(true);
        FileText.Text = Path.GetFileName(path);
        InfoText.Text = "";
        PreviewHint.Text = "Checking PDF…";
        StatusText.Text = "Reading PDF information…";
        try
        {
            // Reading and parsing the file runs on a worker thread.
            source = await Task.Run(() => RedactionSource.Load(path));
            // For example, 1536 bytes and one page shows "1.5 KB · 1 page".
            InfoText.Text = $"PDF · {source.Bytes.Length / 1024.0:N1} KB · {source.PageCount} page{(source.PageCount == 1 ? "" : "s")}";
            PreviewHint.Text = "Draw areas on each page. Select an area to move, resize or delete it.";
            StatusText.Text = "Drag on the preview to draw a redaction area.";
        }
        catch (Exception ex)
        {
            PreviewHint.Text = "No PDF loaded.";
            StatusText.Text = Friendly(ex);
        }
        finally
        {
            Busy(false);
        }

        // The page is shown only after Busy(false), because ShowPageAsync enables drawing only
        // when not busy.
        if (!closed && source is not null)
            await ShowPageAsync(0);
    }

    /// <summary>
    /// Blocks closing while work is running.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!busy)
            return;

        e.Cancel = true;
        StatusText.Text = "Please cancel or wait for processing and cleanup to finish.";
    }

    private async void Open(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Open PDF"
        };
        if (dialog.ShowDialog() == true)
            await LoadAsync(dialog.FileName);
    }

    /// <summary>
    /// Exceptions, including cancellation, reach the caller. The finally block clears applying
    /// before Busy(false) so that the Cancel button is disabled again.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (source is null || busy)
            return;

        result = null;
        outputPath = null;
        using var cancellation = new CancellationTokenSource();
        applying = cancellation;
        Busy(true);
        try
        {
            // The areas are copied so that later edits cannot change the list during processing.
            // Progress<T> reports on the UI thread that created it, so the status text can be set
            // directly.
            result = await PdfRedactionService.ApplyAsync(source, areas.ToArray(), new Progress<string>(message => StatusText.Text = message), cancellation.Token);
            StatusText.Text = $"Redactions applied: {result.FlattenedPages} pages flattened. Save the new PDF and review it.";
            DrawAreas();
        }
        finally
        {
            applying = null;
            Busy(false);
        }
    }

    private async void StartRedactionAsync(object sender, RoutedEventArgs e)
    {
        if (source is null || busy || areas.Count == 0)
            return;

        try
        {
            // The count of true entries in the plan is the number of pages the warning says will
            // be flattened.
            var flattened = PdfRedactionService.Plan(source, areas).Count(value => value);
            var message = $"Redaction permanently removes the selected content from the saved PDF and cannot be undone.\n\n{flattened} of {source.PageCount} pages will be flattened, including shared-resource or interactive pages when required. Flattened pages lose all searchable text and interactive fields. Metadata, attachments and bookmarks are omitted.\n\nApply redactions?";
            if (System.Windows.MessageBox.Show(this, message, "Apply Redactions", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            await ApplyAsync();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Redaction canceled. No output was saved.";
        }
        catch (Exception ex)
        {
            StatusText.Text = Friendly(ex);
        }
    }

    private void CancelOperation(object sender, RoutedEventArgs e)
    {
        applying?.Cancel();
    }

    /// <summary>
    /// The usage allowance is checked before the save dialog opens, and a use is recorded only
    /// after the file was written. Source and result are copied to locals for the background save.
    /// </summary>
    private async void ExportResult(object sender, RoutedEventArgs e)
    {
        if (source is null || result is null || busy)
            return;

        if (!UsageManager.CanUse())
        {
            System.Windows.MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(source.Path) + "_redacted.pdf",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true)
            return;

        var currentSource = source;
        var currentResult = result;
        Busy(true);
        try
        {
            await Task.Run(() => PdfRedactionService.Save(currentSource, currentResult, dialog.FileName));
            outputPath = dialog.FileName;
            UsageManager.RecordOperation();
            StatusText.Text = "Redacted PDF created successfully.";
        }
        catch (Exception ex)
        {
            StatusText.Text = Friendly(ex);
        }
        finally
        {
            Busy(false);
        }
    }

    private void OpenSource(object sender, RoutedEventArgs e)
    {
        if (!busy && source is not null)
            OpenFile(source.Path);
    }

    private void OpenResult(object sender, RoutedEventArgs e)
    {
        if (!busy && outputPath is not null)
            OpenFile(outputPath);
    }

    /// <summary>
    /// UseShellExecute opens the file with the application associated with it in the shell.
    /// </summary>
    private void OpenFile(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            StatusText.Text = "Unable to open the associated application. Open the file from File Explorer.";
        }
    }

    /// <summary>
    /// Adds an area without the mouse, rejecting it unless a PDF is loaded and not yet redacted,
    /// and unless the rectangle has positive size within the 0..1 page bounds.
    /// </summary>
    internal void AddArea(int page, Rect placement)
    {
        if (source is null || result is not null || busy)
            throw new InvalidOperationException("Open a PDF before drawing.");

        if (page < 0 || page >= source.PageCount || placement.Width <= 0 || placement.Height <= 0 || placement.X < 0 || placement.Y < 0 || placement.Right > 1 || placement.Bottom > 1)
            throw new InvalidOperationException("Keep redaction areas inside the page.");

        var area = new RedactionArea(Guid.NewGuid(), page, placement);
        areas.Add(area);
        selectedRedactionId = area.Id;
        DrawAreas();
        Busy(false);
    }

    /// <summary>
    /// With nothing selected, no area matches, so only the overlay and buttons are refreshed.
    /// </summary>
    internal void DeleteSelected()
    {
        if (busy || result is not null)
            return;

        areas.RemoveAll(a => a.Id == selectedRedactionId);
        selectedRedactionId = null;
        DrawAreas();
        Busy(false);
    }

    private void DeleteRedaction(object sender, RoutedEventArgs e)
    {
        DeleteSelected();
    }

    /// <summary>
    /// InvalidOperationException messages are written for the user and are shown as they are. Other
    /// exceptions get general text.
    /// </summary>
    private static string Friendly(Exception ex)
    {
        return ex switch
        {
            InvalidOperationException => ex.Message,
            IOException or UnauthorizedAccessException => "Unable to access the file. Check that it exists, close any editor using it, and choose a writable destination.",
            _ => "Unable to process this PDF. Check the PDF and try again."
        };
    }
}
