/*
 * A window that opens a PDF, previews its pages with zoom controls, detects tables on chosen pages
 * and saves them as an xlsx workbook. LoadAsync reads the source off the UI thread and then calls
 * ShowPageAsync for page 0. ExtractAsync fills extraction, and Convert_Click passes it to
 * SaveXlsxAsync, which sets outputPath. The busy flag blocks overlapping operations and closing
 * the window, and Busy(bool) recomputes every button's state from source, extraction, outputPath
 * and analyzing. Each preview load cancels the one before it and drops its result if the window
 * closed or the source changed.
 */
using Microsoft.Win32; using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO; using System.Linq;
using System.Threading;
using System.Threading.Tasks; using System.Windows; using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media; using System.Windows.Media.Imaging;
using PdfSharp.Pdf; using PdfSharp.Pdf.IO;

namespace SynoDex;

public partial class PdfToExcelWindow : Window
{
    internal PdfExcelSource? Source => source;
    /// <summary>
    /// source stays null until a load succeeds, extraction is cleared whenever the page range or
    /// range-bound page changes, and outputPath is set only after a successful save.
    /// </summary>
    PdfExcelSource? source; bool busy; string? outputPath; TableExtraction? extraction;
    /// <summary>
    /// Set only while an extract or save runs; the Cancel button and progress updates both depend
    /// on it being that run's own token source.
    /// </summary>
    CancellationTokenSource? analyzing;
    private enum PreviewMode { FitPage, FitWidth, Percent }
    private static readonly double[] ZoomSteps = [.5, .75, 1, 1.25, 1.5, 2];
    private readonly Func<byte[], int, CancellationToken, Task<BitmapSource?>> renderPreview;
    /// <summary>
    /// previewLoading belongs to the latest page render so a new request can cancel it; closed
    /// makes in-flight renders drop their result.
    /// </summary>
    private CancellationTokenSource? previewLoading; bool closed;
    int previewPage; private PreviewMode previewMode = PreviewMode.FitPage; private double zoom = 1;
    /// <summary>
    /// pageSize is the page's display size in 96-per-inch units, and zoom scales it; updatingZoom
    /// stops Zoom_Changed from reacting while UpdateZoom writes the combo box.
    /// </summary>
    Size pageSize; bool updatingZoom;
    public PdfToExcelWindow() : this(null) { }
    internal PdfToExcelWindow(Func<byte[], int, CancellationToken, Task<BitmapSource?>>? renderer)
    {
        // Without an injected renderer, pages render through the isolated preview with a
        // 1600-pixel limit.
        renderPreview = renderer ?? ((bytes, page, token) => IsolatedPdfPreview.RenderAsync(bytes, page, token, null, null, 1600));
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            // Forces software rendering for this window's composition target.
            if (HwndSource.FromHwnd(new WindowInteropHelper(this).Handle) is { } hwnd) hwnd.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        };
        Closing += (_, e) =>
        {
            // Closing is refused while busy, so the user must cancel or wait.
            if (busy) { e.Cancel = true; StatusText.Text = "Please cancel or wait for the current operation to finish."; }
        };
        // Cancels any pending preview and drops the image and source; the closed flag tells
        // ShowPageAsync to discard late results.
        Closed += (_, _) => { closed = true; previewLoading?.Cancel(); PageImage.Source = null; source = null; };
    }
    void Busy(bool value)
    {
        busy = value;
        OpenButton.IsEnabled = !value;
        // A null extraction makes the comparison false, so Convert stays disabled until at least
        // one table exists.
        ConvertButton.IsEnabled = !value && extraction?.Tables.Count > 0;
        SourceButton.IsEnabled = !value && source != null;
        ResultButton.IsEnabled = !value && outputPath != null;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        ExtractButton.IsEnabled = !value && source != null;
        // Only extract and save set analyzing, so a PDF load can't be canceled.
        CancelButton.IsEnabled = value && analyzing != null;
        RangeMode.IsEnabled = RangeText.IsEnabled = !value;
        UpdatePageButtons(); UpdateZoom();
    }
    /// <summary>
    /// Only exact ZoomSteps values are accepted; switching to Percent mode keeps the zoom fixed
    /// when the viewport resizes.
    /// </summary>
    internal void SetZoom(double value) { if (Array.IndexOf(ZoomSteps, value) < 0) throw new ArgumentOutOfRangeException(nameof(value)); previewMode = PreviewMode.Percent; zoom = value; UpdateZoom(); }
    internal void SetFitMode(bool width) { previewMode = width ? PreviewMode.FitWidth : PreviewMode.FitPage; UpdateZoom(); PreviewScroll.ScrollToHome(); }
    internal void StepZoom(bool increase)
    {
        // The 0.001 tolerance handles fit-mode zooms between steps: at 0.83, increasing picks 1
        // and decreasing picks 0.75.
        IEnumerable<double> steps = increase ? ZoomSteps.Where(value => value > zoom + .001) : ZoomSteps.Where(value => value < zoom - .001);
        // At either end of ZoomSteps no step remains and nothing changes.
        if (steps.Any()) SetZoom(increase ? steps.First() : steps.Last());
    }
    void UpdateZoom()
    {
        if (ZoomBox == null) return;
        // The image is sized only when a page image and a positive page size exist; otherwise just
        // the controls are updated.
        bool hasPage = PageImage.Source != null && pageSize.Width > 0 && pageSize.Height > 0;
        if (hasPage)
        {
            // Example: a 802×602 viewport gives 800×600; a page of 816×1056 fits at min(0.98,
            // 0.568) ≈ 57%.
            double width = Math.Max(1, PreviewViewport.ActualWidth - 2), height = Math.Max(1, PreviewViewport.ActualHeight - 2);
            if (previewMode == PreviewMode.FitPage) zoom = Math.Min(2, Math.Min(width / pageSize.Width, height / pageSize.Height));
            if (previewMode == PreviewMode.FitWidth)
            {
                // If the width-fitted page would be taller than the viewport, a vertical scrollbar
                // will appear, so its width is reserved first; 816×1056 in an 800×600 view gives a
                // fitted height of about 1035 > 600.
                if (pageSize.Height * width / pageSize.Width > height) width = Math.Max(1, width - SystemParameters.VerticalScrollBarWidth);
                // Both fit modes cap at 2, the largest step.
                zoom = Math.Min(2, width / pageSize.Width);
            }
            PageImage.Width = pageSize.Width * zoom; PageImage.Height = pageSize.Height * zoom;
        }
        FitPageButton.IsEnabled = FitWidthButton.IsEnabled = ZoomBox.IsEnabled = hasPage && !busy;
        ZoomInButton.IsEnabled = hasPage && !busy && zoom < ZoomSteps[^1] - .001;
        ZoomOutButton.IsEnabled = hasPage && !busy && zoom > ZoomSteps[0] + .001;
        updatingZoom = true;
        // Fit modes select -1 so the box shows the computed percentage instead of a step.
        ZoomBox.SelectedIndex = previewMode == PreviewMode.Percent ? Array.IndexOf(ZoomSteps, zoom) : -1;
        ZoomBox.Text = hasPage ? $"{zoom * 100:0}%" : "—";
        updatingZoom = false;
        ZoomModeText.Text = previewMode == PreviewMode.FitPage ? "Fit Page" : previewMode == PreviewMode.FitWidth ? "Fit Width" : "";
    }
    /// <summary>
    /// Ignores writes made by UpdateZoom and typed text that doesn't match a step.
    /// </summary>
    void Zoom_Changed(object sender, SelectionChangedEventArgs e) { if (!updatingZoom && ZoomBox.SelectedIndex >= 0) SetZoom(ZoomSteps[ZoomBox.SelectedIndex]); }
    void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
    void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
    void FitPage_Click(object sender, RoutedEventArgs e) => SetFitMode(false);
    void FitWidth_Click(object sender, RoutedEventArgs e) => SetFitMode(true);
    void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();
    void UpdatePageButtons()
    {
        PreviousButton.IsEnabled = !busy && source != null && previewPage > 0;
        NextButton.IsEnabled = !busy && source != null && previewPage + 1 < source.PageCount;
        PageText.Text = source == null ? "No PDF selected" : $"Page {previewPage + 1} of {source.PageCount}";
    }
    internal async Task ShowPageAsync(int index)
    {
        // Out-of-range indexes are ignored, which keeps Previous/Next from leaving the document.
        if (closed || source == null || index < 0 || index >= source.PageCount) return;
        // The local token source lets the finally block clear the field only if no newer load
        // replaced it.
        previewLoading?.Cancel(); var loading = new CancellationTokenSource(); previewLoading = loading;
        var selected = source;
        // With the range mode's second entry selected, changing the page discards detected tables.
        if (previewPage != index && RangeMode.SelectedIndex == 1) ClearTables();
        previewPage = index;
        // The old image is removed first so it isn't shown while the new page loads.
        PageImage.Source = null; PageImage.Width = PageImage.Height = 0; UpdateZoom();
        PreviewMessage.Text = "Loading preview…"; PreviewMessage.Visibility = Visibility.Visible; UpdatePageButtons();
        try
        {
            var image = await renderPreview(selected.Bytes, index, loading.Token);
            Size size = default;
            if (image != null)
            {
                // The page size is read separately with PdfSharp on a worker thread; points become
                // 96-dpi units, e.g. 612 pt → 816.
                size = await Task.Run(() =>
                {
                    using var stream = new MemoryStream(selected.Bytes);
                    using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
                    var display = PdfPagePlacement.GetDisplaySize(document.Pages[index]);
                    return new Size(display.Width * 96 / 72, display.Height * 96 / 72);
                }, loading.Token);
            }
            // Drops the result if the window closed, a newer load started, or another PDF was
            // loaded meanwhile.
            if (closed || loading.IsCancellationRequested || !ReferenceEquals(source, selected)) return;
            PageImage.Source = image; pageSize = size; UpdateZoom(); PreviewScroll.ScrollToHome();
            PreviewMessage.Text = "Preview unavailable for this PDF.";
            // A null render leaves the "unavailable" message visible.
            PreviewMessage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Failures from a superseded or closed load stay silent.
            if (!closed && !loading.IsCancellationRequested)
            {
                PreviewMessage.Text = "Preview unavailable for this PDF."; PreviewMessage.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            if (previewLoading == loading) previewLoading = null;
            loading.Dispose();
        }
    }
    async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage - 1);
    async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage + 1);
    void ClearTables()
    {
        extraction = null;
        if (TableBox == null || TableGrid == null) return;
        TableBox.ItemsSource = null; TableGrid.ItemsSource = null; ConvertButton.IsEnabled = false;
        if (source != null) StatusText.Text = "Click Detect Tables for the selected pages.";
    }
    void Range_Changed(object sender, SelectionChangedEventArgs e) => ClearTables();
    void RangeText_Changed(object sender, TextChangedEventArgs e) => ClearTables();
    void Table_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TableBox.SelectedItem is not ExtractedTable table) { TableGrid.ItemsSource = null; return; }
        var data = new System.Data.DataTable();
        // The column count comes from the first row.
        for (int i = 0; i < table.Rows[0].Length; i++) data.Columns.Add("Column " + (i + 1));
        // Cells are cast to object so they fit DataRowCollection.Add.
        foreach (var row in table.Rows) data.Rows.Add(row.Cast<object?>().ToArray());
        TableGrid.ItemsSource = data.DefaultView;
    }
    internal async Task LoadAsync(string path)
    {
        // Every piece of state from the previous PDF is reset before loading; the busy check stops
        // overlapping loads.
        if (busy) return; previewLoading?.Cancel(); PageImage.Source = null; PageImage.Width = PageImage.Height = 0; previewPage = 0; previewMode = PreviewMode.FitPage; source = null; outputPath = null; ClearTables(); Busy(true);
        PreviewMessage.Text = "Loading PDF…"; PreviewMessage.Visibility = Visibility.Visible;
        FileText.Text = Path.GetFileName(path);
        InfoText.Text = ""; StatusText.Text = "Reading PDF information…";
        try
        {
            // On failure source stays null, so no preview is attempted below.
            source = await Task.Run(() => PdfExcelSource.Load(path));
            InfoText.Text = $"PDF · {source.Bytes.Length / 1024.0:N1} KB · {source.PageCount} pages";
            StatusText.Text = "Choose pages, then click Detect Tables.";
        }
        catch (Exception ex) { PreviewMessage.Text = "No PDF loaded."; StatusText.Text = Friendly(ex); }
        finally { Busy(false); }
        // Runs after Busy(false) so the page buttons reflect the loaded document.
        if (!closed && source != null) await ShowPageAsync(0);
    }
    async void Open_Click(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Title = "Open PDF" };
        if (open.ShowDialog() == true) await LoadAsync(open.FileName);
    }
    internal async Task ExtractAsync()
    {
        if (source == null || busy) return;
        using var cancellation = new CancellationTokenSource(); analyzing = cancellation;
        // The first range mode passes an empty range; other modes pass the normalized text typed
        // by the user.
        int[] pages = TableExtraction.ParseRange(RangeMode.SelectedIndex == 0 ? "" : TableExtraction.NormalizeRange(RangeText.Text), source.PageCount);
        Busy(true); StatusText.Text = "Analyzing " + pages.Length + " pages…";
        // Progress from a run that is no longer current is ignored.
        var progress = new Progress<string>(s => { if (analyzing == cancellation) StatusText.Text = s; });
        // Selecting the first table fills the grid through Table_Changed.
        try { extraction = await Task.Run(() => PdfTableExtractor.Extract(source, pages, progress, cancellation.Token)); TableBox.ItemsSource = extraction.Tables; TableBox.SelectedIndex = 0; StatusText.Text = $"Found {extraction.Tables.Count} tables."; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { StatusText.Text = Friendly(ex); }
        finally { analyzing = null; Busy(false); }
    }
    /// <summary>
    /// Reports cancellation and any error thrown out of ExtractAsync as status text.
    /// </summary>
    async void Extract_Click(object sender, RoutedEventArgs e) { try { await ExtractAsync(); } catch (OperationCanceledException) { StatusText.Text = "Analysis canceled. No workbook was created."; } catch (Exception ex) { StatusText.Text = Friendly(ex); } }
    void Cancel_Click(object sender, RoutedEventArgs e) => analyzing?.Cancel();
    internal async Task SaveXlsxAsync(string output)
    {
        if (source == null || extraction == null || busy) throw new InvalidOperationException("Detect tables before saving.");
        using var cancellation = new CancellationTokenSource();
        analyzing = cancellation; Busy(true); StatusText.Text = "Creating Excel workbook…";
        try
        {
            // Writing happens off the UI thread, and the token is canceled by the Cancel button.
            await Task.Run(() => ExcelWorkbookWriter.Save(source, extraction, output, cancellation.Token));
            outputPath = Path.GetFullPath(output); StatusText.Text = "Saved: " + outputPath + ". Click Open Excel to review the workbook.";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            StatusText.Text = "The workbook was not saved. If a file with this name is open in Excel, close it first, or save with a different filename. Also check that the destination folder is writable.";
            throw new InvalidOperationException(StatusText.Text, ex);
        }
        finally { analyzing = null; Busy(false); }
    }
    async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (source == null || !(extraction?.Tables.Count > 0) || busy) return;
        // The usage check happens before the save dialog; an operation is recorded only after a
        // successful save.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit");
            return;
        }
        var save = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", Title = "Save As Excel Workbook", FileName = Path.GetFileNameWithoutExtension(source.Path) + ".xlsx", OverwritePrompt = true };
        if (save.ShowDialog() != true) return;
        try { await SaveXlsxAsync(save.FileName); UsageManager.RecordOperation(); }
        catch (OperationCanceledException) { StatusText.Text = "Save canceled. No workbook was created."; }
        catch (Exception ex) { StatusText.Text = Friendly(ex); MessageBox.Show(this, StatusText.Text, "Excel workbook not saved", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    void Source_Click(object sender, RoutedEventArgs e) { if (!busy && source != null) OpenFile(source.Path); }
    void Result_Click(object sender, RoutedEventArgs e) { if (!busy && outputPath != null) OpenFile(outputPath); }
    /// <summary>
    /// Opens the file with its associated application and reports a failure as status text.
    /// </summary>
    void OpenFile(string path) { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { StatusText.Text = "No associated application could open the file. Open it from File Explorer with Excel or another spreadsheet application."; } }
    /// <summary>
    /// InvalidOperationException messages pass through as they are, file-access errors get a
    /// generic file message, and everything else gets the extraction message.
    /// </summary>
    static string Friendly(Exception ex) => ex is InvalidOperationException ? ex.Message : ex is IOException || ex is UnauthorizedAccessException ? "Unable to access the file. Close any editor using it and choose a writable destination." : "Unable to extract this PDF. Its layout or encoding may be unsupported. Try another PDF or run OCR first for scanned pages.";
}
