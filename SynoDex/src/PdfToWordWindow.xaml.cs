/*
 * A WPF window lets the user open a PDF, page through a rendered preview with fit or fixed-percent
 * zoom, and save it as a DOCX through Word, while a static helper changes one Word registry option
 * and later puts it back. Loading reads the file on a worker thread into a PdfWordSource and then
 * shows page 0. Each page request cancels the render before it and drops any result whose source
 * has since been replaced. The busy flag, via Busy and UpdateZoom, sets which buttons are enabled
 * and stops the window from closing mid-conversion.
 */
namespace SynoDex;

using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

public partial class PdfToWordWindow : Window
{
    private PdfWordSource? source;
    private bool busy;
    private string? outputPath;
    private readonly bool wordAvailable;
    /// <summary>
    /// Defaults to IsolatedPdfPreview.RenderAsync. The internal constructor lets a caller pass
    /// another renderer, which gets the PDF bytes, a zero-based page index and a cancellation
    /// token.
    /// </summary>
    private readonly Func<byte[], int, CancellationToken, Task<BitmapSource?>> renderPreview;
    /// <summary>
    /// Holds the token source of the render in flight, so a newer page request, a new load or
    /// closing the window can cancel it. Only the call that created it clears it.
    /// </summary>
    private CancellationTokenSource? previewLoading;
    private bool closed;
    private int previewPage;
    /// <summary>
    /// Page display size in device-independent pixels. It stays zero until a preview loads, and
    /// while it is zero the zoom controls stay disabled.
    /// </summary>
    private Size pageSize;
    /// <summary>
    /// The fixed zoom levels, listed in ZoomBox in this order. UpdateZoom finds the selected entry
    /// with Array.IndexOf, so zoom must equal one of these values exactly.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1, 1.25, 1.5, 2];
    private bool updatingZoom;
    /// <summary>
    /// One of "FitPage", "FitWidth" or "Percent". The two fit modes recompute zoom on every
    /// UpdateZoom, while Percent keeps the chosen step.
    /// </summary>
    private string zoomMode = "FitPage";
    private double zoom = 1;

    internal PdfWordSource? Source => source;
    public PdfToWordWindow() : this(WordPdfConverter.IsAvailable) { }

    internal PdfToWordWindow(bool available, Func<byte[], int, CancellationToken, Task<BitmapSource?>>? renderer = null)
    {
        renderPreview = renderer ?? ((bytes, page, token) => IsolatedPdfPreview.RenderAsync(bytes, page, token));
        wordAvailable = available;
        InitializeComponent();
        // Once the window handle exists, the window is switched to software-only rendering.
        SourceInitialized += (_, _) =>
        {
            var hwndSource = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (hwndSource is not null) hwndSource.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        };
        if (!available)
            RequirementText.Text = PdfWordSource.Requirement;
        // While busy, closing is cancelled, so the window stays open until Busy(false) runs.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true; StatusText.Text = "Please wait for conversion and Word cleanup to finish.";
        };
        // Setting closed makes any pending ShowPageAsync drop its result, and the current render
        // is cancelled.
        Closed += (_, _) => { closed = true; previewLoading?.Cancel(); PageImage.Source = null; source = null; };
    }

    private void Busy(bool value)
    {
        busy = value;
        OpenButton.IsEnabled = !value;
        // Convert needs the loaded source to allow conversion and Word to have been found at
        // construction.
        ConvertButton.IsEnabled = !value && source?.CanConvert == true && wordAvailable;
        SourceButton.IsEnabled = !value && source is not null;
        ResultButton.IsEnabled = !value && outputPath is not null;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        UpdatePageButtons();
        UpdateZoom();
    }

    internal void SetZoom(double value) { if (!ZoomSteps.Contains(value)) throw new ArgumentOutOfRangeException(nameof(value)); zoomMode = "Percent"; zoom = value; UpdateZoom(); }
    internal void SetFitMode(bool width) { zoomMode = width ? "FitWidth" : "FitPage"; UpdateZoom(); PreviewScroll.ScrollToHome(); }
    /// <summary>
    /// Moves to the next step and switches to Percent mode; the .001 margin absorbs rounding.
    /// Example: under FitPage with zoom 0.9, increase picks 1 and decrease picks 0.75. At 2 or 0.5
    /// there is no step, so nothing changes.
    /// </summary>
    internal void StepZoom(bool increase) { var steps = ZoomSteps.Where(v => increase ? v > zoom + .001 : v < zoom - .001); if (steps.Any()) SetZoom(increase ? steps.First() : steps.Last()); }
    private void UpdateZoom()
    {
        // Returns early while the named controls are not yet assigned. Sizing needs both an image
        // and a non-zero page size.
        if (ZoomBox is null) return; bool ready = PageImage.Source is not null && pageSize.Width > 0 && pageSize.Height > 0;
        if (ready)
        {
            // The 2-pixel margin and the floor of 1 keep the divisors below positive.
            double width = Math.Max(1, PreviewViewport.ActualWidth - 2), height = Math.Max(1, PreviewViewport.ActualHeight - 2);
            // Example: usable 798x598 with a 816x1056 page gives min(0.978, 0.566) = 0.566. The
            // result is capped at 2.
            if (zoomMode == "FitPage") zoom = Math.Min(2, Math.Min(width / pageSize.Width, height / pageSize.Height));
            // If the page scaled to full width would be taller than the viewport, a vertical
            // scrollbar will appear, so its width is subtracted first. That is the case for a
            // 816x1056 page in a 798x598 viewport, since 1056*798/816 is about 1033.
            if (zoomMode == "FitWidth") { if (pageSize.Height * width / pageSize.Width > height) width = Math.Max(1, width - SystemParameters.VerticalScrollBarWidth); zoom = Math.Min(2, width / pageSize.Width); }
            PageImage.Width = pageSize.Width * zoom; PageImage.Height = pageSize.Height * zoom;
        }
        FitPageButton.IsEnabled = FitWidthButton.IsEnabled = ZoomBox.IsEnabled = ready && !busy;
        ZoomInButton.IsEnabled = ready && !busy && zoom < 1.999; ZoomOutButton.IsEnabled = ready && !busy && zoom > .501;
        // updatingZoom keeps Zoom_Changed from reacting to this programmatic selection. Fit modes
        // select -1 so no list entry is highlighted, and "—" is shown when nothing is loaded.
        updatingZoom = true; ZoomBox.SelectedIndex = zoomMode == "Percent" ? Array.IndexOf(ZoomSteps, zoom) : -1; ZoomBox.Text = ready ? $"{zoom * 100:0}%" : "—"; updatingZoom = false;
        ZoomModeText.Text = zoomMode == "FitPage" ? "Fit Page" : zoomMode == "FitWidth" ? "Fit Width" : "";
    }
    /// <summary>
    /// Index -1 comes from typed text or from the fit modes and is ignored.
    /// </summary>
    private void Zoom_Changed(object sender, SelectionChangedEventArgs e) { if (!updatingZoom && ZoomBox.SelectedIndex >= 0) SetZoom(ZoomSteps[ZoomBox.SelectedIndex]); }
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
    private void FitPage_Click(object sender, RoutedEventArgs e) => SetFitMode(false);
    private void FitWidth_Click(object sender, RoutedEventArgs e) => SetFitMode(true);
    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();

    private void UpdatePageButtons()
    {
        PreviousButton.IsEnabled = !busy && source is not null && previewPage > 0;
        NextButton.IsEnabled = !busy && source is not null && previewPage + 1 < source.PageCount;
        PageText.Text = source is null ? "No PDF selected" : $"Page {previewPage + 1} of {source.PageCount}";
    }

    internal async Task ShowPageAsync(int index)
    {
        // Returns silently for an index out of range, which is what keeps Previous and Next
        // harmless at the first and last page.
        if (closed || source is null || index < 0 || index >= source.PageCount) return;
        previewLoading?.Cancel(); var loading = new CancellationTokenSource(); previewLoading = loading;
        // Keeps the source this render belongs to, so a later LoadAsync that replaces it can be
        // detected by reference.
        var selected = source;
        // Clearing the image and its size disables the zoom controls while the page loads.
        previewPage = index; PageImage.Source = null; PageImage.Width = PageImage.Height = 0; UpdateZoom(); PreviewMessage.Text = "Loading preview…"; PreviewMessage.Visibility = Visibility.Visible;
        UpdatePageButtons();
        try
        {
            var image = await renderPreview(selected!.Bytes, index, loading.Token);
            Size size = default;
            // The page size is read only if rendering returned an image. The bytes are opened with
            // PdfSharp on a worker thread and points are converted at 96/72: a 612x792-point page
            // becomes 816x1056.
            if (image is not null) size = await Task.Run(() =>
            {
                using var stream = new MemoryStream(selected!.Bytes);
                using var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
                var points = PdfPagePlacement.GetDisplaySize(doc.Pages[index]);
                return new Size(points.Width * 96 / 72, points.Height * 96 / 72);
            }, loading.Token);
            // The image is applied only if the window is still open, this request was not
            // superseded, and the source is the same object.
            if (!closed && !loading.IsCancellationRequested && ReferenceEquals(source, selected))
            {
                PageImage.Source = image;
                pageSize = size;
                UpdateZoom(); PreviewScroll.ScrollToHome();
                // A null image from the renderer shows the unavailable message.
                PreviewMessage.Text = "Preview unavailable for this PDF."; PreviewMessage.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) { }
        catch { if (!closed && !loading.IsCancellationRequested) { PreviewMessage.Text = "Preview unavailable for this PDF."; PreviewMessage.Visibility = Visibility.Visible; } }
        finally { if (ReferenceEquals(previewLoading, loading)) previewLoading = null; loading.Dispose(); }
    }
    private async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage - 1);

    private async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage + 1);

    /// <summary>
    /// Ignored while busy. It resets the preview, output path and zoom mode. On failure, source
    /// stays null and the status shows a Friendly message. Page 0 is shown only after Busy(false)
    /// has re-enabled the controls.
    /// </summary>
    internal async Task LoadAsync(string path)
    {
        if (busy) 
            return;
        previewLoading?.Cancel(); PageImage.Source = null; PageImage.Width = PageImage.Height = 0; previewPage = 0; zoomMode = "FitPage"; PreviewMessage.Text = "Select a PDF to preview its pages."; PreviewMessage.Visibility = Visibility.Visible;
        // Clearing source before Busy(true) keeps Convert and the source button disabled during
        // the read.
        source = null; outputPath = null; Busy(true);
        FileText.Text = Path.GetFileName(path);
        InfoText.Text = "";
        PreviewHint.Text = "Checking PDF…";
        StatusText.Text = "Reading PDF information…";
        try
        {
            source = await Task.Run(() => PdfWordSource.Load(path));
            // Example: 204800 bytes and one page give "PDF · 200.0 KB · 1 page".
            InfoText.Text = $"PDF · {source.Bytes.Length / 1024.0:N1} KB · {source.PageCount} page{(source.PageCount == 1 ? "" : "s")}";
            PreviewHint.Text = source.Notice;
            StatusText.Text = !wordAvailable
                ? PdfWordSource.Requirement
                : source.CanConvert
                ? "Ready to convert. Review the resulting DOCX in Word."
                : PdfWordSource.ScannedMessage;
        }
        catch (Exception ex) { PreviewHint.Text = "No PDF loaded."; StatusText.Text = Friendly(ex); }
        finally { Busy(false); }
        if (!closed && source is not null) 
            await ShowPageAsync(0);
    }
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Title = "Open PDF" };
        if (dlg.ShowDialog() == true) await LoadAsync(dlg.FileName);
    }
    /// <summary>
    /// Throws when no PDF is open or work is running, and EnsureConvertible may throw before any
    /// state changes. outputPath is cleared first, so the result button stays disabled if the
    /// conversion fails. Exceptions reach the caller after Busy(false).
    /// </summary>
    internal async Task SaveDocxAsync(string output)
    {
        if (source is null || busy) throw new InvalidOperationException("Open a valid PDF first.");
        source.EnsureConvertible();
        outputPath = null; Busy(true); StatusText.Text = "Converting…";
        try
        {
            await source.ConvertAsync(output);
            outputPath = Path.GetFullPath(output);
            StatusText.Text = "Word document created successfully.";
            PreviewHint.Text = source.Notice + "\n\nSaved: " + Path.GetFileName(output);
        }
        finally { Busy(false); }
    }
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (source?.CanConvert != true || busy) return;
        // The daily usage check runs before the save dialog. An operation is recorded only after
        // SaveDocxAsync finishes without an exception.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(this, "You have used all 3 free operations today.", "AlveFen Free Limit");
            return;
        }
        // The default name comes from the source file: report.pdf suggests report.docx.
        var dlg = new SaveFileDialog { Filter = "Word document (*.docx)|*.docx", FileName = Path.GetFileNameWithoutExtension(source.Path) + ".docx", OverwritePrompt = true };
        if (dlg.ShowDialog() != true) return;
        try
        {
            await SaveDocxAsync(dlg.FileName);
            UsageManager.RecordOperation();
        }
        catch (Exception ex)
        {
            StatusText.Text = Friendly(ex);
            MessageBox.Show(this, StatusText.Text, "PDF → Word", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void Source_Click(object sender, RoutedEventArgs e) { if (!busy && source is not null) OpenFile(source.Path); }
    private void Result_Click(object sender, RoutedEventArgs e) { if (!busy && outputPath is not null) OpenFile(outputPath); }
    /// <summary>
    /// Opens the file through its shell association. A failure only updates the status text.
    /// </summary>
    private void OpenFile(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { StatusText.Text = "Unable to open the associated application. Open the file from File Explorer."; }
    }
    /// <summary>
    /// InvalidOperationException messages in this class are written for the user, so they are shown
    /// as they are. IO and access errors get a file-access hint, and anything else gets a generic
    /// conversion message.
    /// </summary>
    private static string Friendly(Exception ex) => ex is InvalidOperationException ? ex.Message
        : ex is IOException or UnauthorizedAccessException ? "Unable to access the file. Check that it exists, close any editor using it, and choose a writable destination."
        : "Unable to convert this PDF. It may be damaged or unsupported by this version of Microsoft Word.";
}

/// <summary>
/// Sets Word's DisableConvertPDFWarning option for the current user, after saving its prior state
/// to pdf-warning.json in the given directory. Restore reads that file to put the old state back.
/// </summary>
internal static class PdfWordImportSettings
{
    private const string Name = "DisableConvertPDFWarning";
    /// <summary>
    /// The options key path and the previous DWORD value, which is null when the value was absent.
    /// </summary>
    private sealed record Previous(string Key, int? Value);
    internal static void SuppressWarning(string directory)
    {
        using var curVerKey = Registry.ClassesRoot.OpenSubKey(@"Word.Application\CurVer");
        // Takes the number after the last dot of Word's CurVer ProgID, so "Word.Application.16"
        // gives 16. A missing, non-numeric or lower-than-15 version is rejected.
        if (curVerKey?.GetValue(null) is not string progId || !int.TryParse(progId.Split('.').Last(),
            out var version) || version < 15)
            throw new InvalidOperationException("PDF to Word requires Microsoft Word 2013 or later " +
                "with PDF import support.");
        // Example: version 16 gives Software\Microsoft\Office\16.0\Word\Options under the current
        // user.
        var key = $@"Software\Microsoft\Office\{version}.0\Word\Options";
        using var writable = Registry.CurrentUser.CreateSubKey(key);
        var old = writable.GetValue(Name);
        // An existing value must be a DWORD. Any other type is rejected before anything is
        // written.
        if (old is not null && old is not int || old is int && writable.GetValueKind(Name) != RegistryValueKind.DWord)
            throw new InvalidOperationException("Word has an unsupported PDF import preference. Open a PDF in Word first.");
        // The backup is written before the value is set, so a Restore can always find what to
        // undo.
        File.WriteAllText(Path.Combine(directory, "pdf-warning.json"),
            JsonSerializer.Serialize(new Previous(key, old as int?)));
        writable.SetValue(Name, 1, RegistryValueKind.DWord);
    }
    internal static void Restore(string directory)
    {
        var file = Path.Combine(directory, "pdf-warning.json");
        // Without a backup there is nothing to undo.
        if (!File.Exists(file)) return;
        var old = JsonSerializer.Deserialize<Previous>(File.ReadAllText(file));
        using var writable = Registry.CurrentUser.OpenSubKey(old!.Key, true);
        // Restores only while the value is still 1; if something else changed it since, it is left
        // alone. In every case the backup file is then deleted.
        if (writable?.GetValue(Name) is int current && current == 1)
        {
            // When no value existed before, it is removed rather than set.
            if (old.Value is int value) writable.SetValue(Name, value, RegistryValueKind.DWord);
            else writable.DeleteValue(Name, false);
        }
        File.Delete(file);
    }
}
