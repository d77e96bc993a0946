/*
 * Hosts a PDF viewer that pairs page previews with questions and summaries answered by a local AI
 * model. LoadAsync reads the file into an AiDocument on a worker thread and then shows page 0.
 * ShowPageAsync renders a page and measures it, and UpdateZoom sizes the image to the viewport.
 * AskAsync passes the document to AiPdfService with a LocalAiProvider that is disposed after each
 * request, then adds the answer and its source-page buttons to the history. Loading, asking and
 * model setup share the busy flag and the operation token, so only one of them runs at a time;
 * Busy re-evaluates every control's enabled state at the start and end of each.
 */
using System; using System.Windows; using System.Windows.Controls; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Imaging; using Microsoft.Win32; using System.IO; using System.Net.Http; using System.Windows.Markup; using System.CodeDom.Compiler; using System.ComponentModel; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Runtime.CompilerServices; using System.Threading; using System.Threading.Tasks; using PdfSharp.Pdf; using PdfSharp.Pdf.IO;
namespace SynoDex
{
    public partial class AiPdfWindow : Window
    {
        /// <summary>
        /// LoadAsync replaces document and source together, and source is always the document's own
        /// Source; busy stays true from the start to the end of any tracked operation.
        /// </summary>
        PdfPowerPointSource? source; bool busy; AiDocument? document; LocalAiProvider? provider;
        /// <summary>
        /// Takes the PDF bytes, a zero-based page index and a token; a null result means the page
        /// could not be previewed.
        /// </summary>
        readonly Func<byte[], int, CancellationToken, Task<BitmapSource?>> renderPreview;
        /// <summary>
        /// Preview loading has its own token, so page navigation can be cancelled without touching
        /// the operation that the Cancel button controls; closed is set once and never cleared.
        /// </summary>
        CancellationTokenSource? operation, previewLoading; bool closed; int previewPage;
        internal PdfPowerPointSource? Source => source;
        public AiPdfWindow() : this(null) { }
        /// <summary>
        /// zoomMode is "FitPage", "FitWidth" or "Percent"; pageSize is the page's display size in
        /// 96-dpi units; updatingZoom stops Zoom_Changed from reacting to changes made in code.
        /// </summary>
        static readonly double[] ZoomSteps = { .5, .75, 1, 1.25, 1.5, 2 }; string zoomMode = "FitPage"; double zoom = 1; Size pageSize; bool updatingZoom;
        internal AiPdfWindow(Func<byte[], int, CancellationToken, Task<BitmapSource?>>? renderer = null)
        {
            renderPreview = renderer ?? ((bytes, page, token) => IsolatedPdfPreview.RenderAsync(bytes, page, token));
            // Calling Busy(false) right after InitializeComponent gives every control its idle
            // state, so Ask and Summary start disabled because no document is loaded.
            InitializeComponent(); Busy(false);
            SourceInitialized += (_, _) => { var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle); if (hwndSource != null) hwndSource.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; };
            // Closing is refused while work runs, so the user must cancel or wait first.
            Closing += (_, e) => { if (busy) { e.Cancel = true; StatusText.Text = "Cancel or wait for local AI to finish before closing."; } };
            // The provider is disposed without awaiting, because Closed cannot wait; dropping the
            // image, source and history lets the PDF bytes and answers be collected.
            Closed += (_, _) => { closed = true; previewLoading?.Cancel(); operation?.Cancel(); if (provider != null) _ = provider.DisposeAsync(); PageImage.Source = null; source = null; document = null; HistoryPanel.Children.Clear(); };
        }
        void Busy(bool value)
        {
            busy = value; OpenButton.IsEnabled = !value;
            // When document is null, the lifted comparison `document?.Chunks.Length > 0` is false,
            // so Ask and Summary need a loaded document with at least one text chunk.
            AskButton.IsEnabled = SummaryButton.IsEnabled = !value && document?.Chunks.Length > 0; QuestionBox.IsEnabled = SummaryMode.IsEnabled = !value; SetupButton.IsEnabled = !value;
            SetupButton.Content = AiModelSetup.Available ? "Reinstall AI Model…" : "Download AI Model…";
            SourceButton.IsEnabled = !value && source != null; Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Cancel is only enabled while a cancelable operation is tracked.
            CancelButton.IsEnabled = value && operation != null; UpdatePageButtons(); UpdateZoom();
        }
        internal void SetZoom(double value)
        {
            // Only the exact values in ZoomSteps are accepted; anything else throws.
            if (!ZoomSteps.Contains(value)) throw new ArgumentOutOfRangeException(nameof(value));
            zoomMode = "Percent"; zoom = value; UpdateZoom();
        }
        internal void SetFitMode(bool width) { zoomMode = width ? "FitWidth" : "FitPage"; UpdateZoom(); PreviewScroll.ScrollToHome(); }
        /// <summary>
        /// Moves to the nearest step strictly above or below the current zoom, with a .001
        /// tolerance. For example, a fitted zoom of 0.83 steps in to 1 and out to 0.75. At 2 there
        /// is no higher step, so nothing happens.
        /// </summary>
        internal void StepZoom(bool increase) { var values = ZoomSteps.Where(v => increase ? v > zoom + .001 : v < zoom - .001); if (values.Any()) SetZoom(increase ? values.First() : values.Last()); }
        void UpdateZoom()
        {
            // Does nothing while ZoomBox is still null, so calls made before the named controls
            // exist are harmless.
            if (ZoomBox is null) return;
            bool available = PageImage.Source != null && pageSize.Width > 0 && pageSize.Height > 0;
            if (available)
            {
                // Leaves 2 pixels of margin in the viewport, and never lets either dimension fall
                // below 1.
                double width = Math.Max(1, PreviewViewport.ActualWidth - 2), height = Math.Max(1, PreviewViewport.ActualHeight - 2);
                // With an 816×1056 page and a 600×800 viewport, the ratios are 598/816≈0.733 and
                // 798/1056≈0.756, so zoom becomes 0.733; the result is capped at 2.
                if (zoomMode == "FitPage") zoom = Math.Min(2, Math.Min(width / pageSize.Width, height / pageSize.Height));
                // If the page, scaled to full width, is taller than the viewport, a vertical
                // scrollbar will appear, so its width is subtracted first to avoid horizontal
                // scrolling.
                if (zoomMode == "FitWidth") { if (pageSize.Height * width / pageSize.Width > height) width = Math.Max(1, width - SystemParameters.VerticalScrollBarWidth); zoom = Math.Min(2, width / pageSize.Width); }
                PageImage.Width = pageSize.Width * zoom; PageImage.Height = pageSize.Height * zoom;
            }
            ZoomBox.IsEnabled = FitPageButton.IsEnabled = FitWidthButton.IsEnabled = available && !busy; ZoomInButton.IsEnabled = available && !busy && zoom < 1.999; ZoomOutButton.IsEnabled = available && !busy && zoom > 0.501;
            // In the fit modes the selection is -1, so the box shows the computed percentage as
            // text; the guard keeps that selection change from switching the mode to Percent.
            updatingZoom = true; ZoomBox.SelectedIndex = zoomMode == "Percent" ? Array.IndexOf(ZoomSteps, zoom) : -1; ZoomBox.Text = available ? $"{zoom * 100:0}%" : "—"; updatingZoom = false;
            ZoomModeText.Text = zoomMode == "FitPage" ? "Fit Page" : zoomMode == "FitWidth" ? "Fit Width" : "";
        }
        void Zoom_Changed(object sender, SelectionChangedEventArgs e) { if (!updatingZoom && ZoomBox.SelectedIndex >= 0) SetZoom(ZoomSteps[ZoomBox.SelectedIndex]); }
        void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
        void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
        void FitPage_Click(object sender, RoutedEventArgs e) => SetFitMode(false);
        void FitWidth_Click(object sender, RoutedEventArgs e) => SetFitMode(true);
        void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();
        /// <summary>
        /// Pages are shown 1-based in the label, while previewPage is 0-based.
        /// </summary>
        void UpdatePageButtons() { PreviousButton.IsEnabled = !busy && source != null && previewPage > 0; NextButton.IsEnabled = !busy && source != null && previewPage + 1 < source.PageCount; PageText.Text = source == null ? "No PDF selected" : $"Page {previewPage + 1} of {source.PageCount}"; }
        /// <summary>
        /// Ignores out-of-range indexes, so Previous and Next do nothing past either end. The
        /// method cancels any earlier preview and clears the image before rendering.
        /// </summary>
        internal async Task ShowPageAsync(int index)
        {
            if (closed || source == null || index < 0 || index >= source.PageCount) return;
            previewLoading?.Cancel(); var loading = new CancellationTokenSource(); previewLoading = loading; var selected = source; previewPage = index; PageImage.Source = null; PageImage.Width = PageImage.Height = 0; UpdateZoom(); PreviewMessage.Text = "Loading preview…"; PreviewMessage.Visibility = Visibility.Visible; UpdatePageButtons();
            // The page's display size is read with PdfSharp and converted from points to 96-dpi
            // units, so 612×792 pt becomes 816×1056. The result is dropped if the window closed,
            // the load was cancelled, or a different source is loaded now. Other failures show the
            // "unavailable" message, and the finally block clears previewLoading only if no newer
            // load has replaced it.
            try { var image = await renderPreview(selected.Bytes, index, loading.Token); Size size = default; if (image != null) size = await Task.Run(() => { using var input = new MemoryStream(selected.Bytes); using var pdf = PdfReader.Open(input, PdfDocumentOpenMode.Import); var points = PdfPagePlacement.GetDisplaySize(pdf.Pages[index]); return new Size(points.Width * 96 / 72, points.Height * 96 / 72); }, loading.Token); if (closed || loading.IsCancellationRequested || !ReferenceEquals(source, selected)) return; PageImage.Source = image; pageSize = size; UpdateZoom(); PreviewScroll.ScrollToHome(); PreviewMessage.Text = "Preview unavailable for this PDF."; PreviewMessage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed; }
            catch (OperationCanceledException) { }
            catch { if (!closed && !loading.IsCancellationRequested) { PreviewMessage.Text = "Preview unavailable for this PDF."; PreviewMessage.Visibility = Visibility.Visible; } }
            finally { if (ReferenceEquals(previewLoading, loading)) previewLoading = null; loading.Dispose(); }
        }
        async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage - 1);
        async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(previewPage + 1);
        /// <summary>
        /// Ignored while busy. Any loaded file's state and AI provider are discarded before the new
        /// file is read.
        /// </summary>
        internal async Task LoadAsync(string path)
        {
            if (busy) return; previewLoading?.Cancel(); PageImage.Source = null; previewPage = 0; zoomMode = "FitPage"; source = null; document = null; HistoryPanel.Children.Clear(); QuestionBox.Clear();
            if (provider != null) { await provider.DisposeAsync(); provider = null; }
            using var cancellation = new CancellationTokenSource(); operation = cancellation; Busy(true); FileText.Text = Path.GetFileName(path); InfoText.Text = ""; StatusText.Text = "Reading searchable text…";
            try
            {
                // Reading runs on the thread pool, so the UI stays responsive and Cancel can stop
                // it.
                document = await Task.Run(() => AiDocument.Load(path, cancellation.Token));
                source = document.Source; InfoText.Text = $"{source.PageCount} pages · {document.Chunks.Length} text sections";
                PreviewHint.Text = document.NoTextPages.Length > 0 ? $"{document.NoTextPages.Length} page(s) have no searchable text. Run OCR PDF to include them." : "Select a source page below an answer to verify it.";
                // A document without text chunks takes priority over the model-availability
                // message.
                StatusText.Text = document.Chunks.Length == 0 ? AiDocument.NoText : AiModelSetup.Available ? "Ready. Local AI questions do not use PDF operation credits." : "Download the local AI model before asking a question.";
            }
            catch (OperationCanceledException) { StatusText.Text = "Reading canceled."; }
            catch (Exception ex) { StatusText.Text = Friendly(ex); }
            finally { operation = null; Busy(false); }
            // The first page is shown only after Busy(false), because page navigation is disabled
            // while busy; this only happens when loading succeeded and the window is still open.
            if (source != null && !closed) await ShowPageAsync(0);
        }
        async void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Title = "Open PDF" };
            if (dialog.ShowDialog(this) == true) await LoadAsync(dialog.FileName);
        }
        /// <summary>
        /// A non-null mode requests a summary and may pass an empty question. The method returns
        /// null when it is busy, has no document, gets a blank question, is cancelled, fails, or
        /// the window has closed.
        /// </summary>
        internal async Task<AiAnswer?> AskAsync(string question, string? mode = null)
        {
            if (busy || document is null) return null;
            if (mode is null && string.IsNullOrWhiteSpace(question)) { StatusText.Text = "Enter a question about this PDF."; return null; }
            using var cancellation = new CancellationTokenSource(); operation = cancellation; Busy(true); StatusText.Text = "Thinking locally…"; var selected = document;
            try
            {
                // The provider is created on demand and disposed in finally, so no provider
                // outlives a single request.
                provider ??= new LocalAiProvider();
                // Status updates are applied only while this request is still the tracked
                // operation.
                var progress = new Progress<string>(s => { if (ReferenceEquals(operation, cancellation)) StatusText.Text = s; });
                var answer = await AiPdfService.AnswerAsync(selected, question, mode, provider, progress, cancellation.Token);
                if (!ReferenceEquals(document, selected) || closed) return null;
                HistoryPanel.Children.Add(new TextBlock { Text = mode ?? question, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) });
                HistoryPanel.Children.Add(new TextBox { Text = answer.Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent });
                var sources = new WrapPanel { Margin = new Thickness(0, 6, 0, 12) };
                // Source pages are 1-based, so each button shows page-1. Clicks made while another
                // operation runs are ignored.
                foreach (var page in answer.Sources.Select(s => s.Page).Distinct()) { var pageButton = new Button { Content = $"Page {page}", Padding = new Thickness(8, 4, 8, 4) }; pageButton.Click += async (_, _) => { if (!busy) await ShowPageAsync(page - 1); }; sources.Children.Add(pageButton); }
                // Each answer adds three children, so trimming the oldest children down to 60
                // keeps the latest twenty complete entries.
                HistoryPanel.Children.Add(sources);
                while (HistoryPanel.Children.Count > 60) HistoryPanel.Children.RemoveAt(0);
                StatusText.Text = "Answer ready. Verify the source before relying on it.";
                return answer;
            }
            catch (OperationCanceledException) { StatusText.Text = "Local AI request canceled or timed out."; return null; }
            catch (Exception ex) { StatusText.Text = Friendly(ex); return null; }
            finally { if (provider != null) { await provider.DisposeAsync(); provider = null; } operation = null; Busy(false); }
        }
        async void Ask_Click(object sender, RoutedEventArgs e) => _ = await AskAsync(QuestionBox.Text);
        /// <summary>
        /// SummaryMode index 1 maps to Action Items, 2 to Key Points, and any other index to Short
        /// Summary.
        /// </summary>
        async void Summary_Click(object sender, RoutedEventArgs e) => _ = await AskAsync("", SummaryMode.SelectedIndex switch { 1 => "Action Items", 2 => "Key Points", _ => "Short Summary" });
        async void Setup_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is downloaded unless the user confirms with OK.
            if (MessageBox.Show(this, $"Download local AI?\n\nModel: Qwen2.5 1.5B (Apache-2.0), about 1.12 GB\nRuntime: llama.cpp (MIT), about 18 MB\nStorage: { AiModelSetup.Root }\n\nRequires 64-bit Intel/AMD Windows. 8 GB RAM minimum planning target; 16 GB recommended. CPU only; no NVIDIA GPU needed. Allow 2.5 GB free disk.\n\nOnly model/runtime files are downloaded. Your document is not sent. Internet is needed only for setup.", "Local AI setup", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            using var cancellation = new CancellationTokenSource(); operation = cancellation; Busy(true);
            try { await AiModelSetup.InstallAsync(new Progress<string>(s => { if (ReferenceEquals(operation, cancellation)) StatusText.Text = s; }), cancellation.Token); StatusText.Text = "Local AI is ready."; }
            catch (OperationCanceledException) { StatusText.Text = "AI download canceled. You can retry later."; }
            catch (Exception ex) { StatusText.Text = Friendly(ex); }
            finally { operation = null; Busy(false); }
        }
        /// <summary>
        /// Only the tracked operation is cancelled; a preview that is still loading continues.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => operation?.Cancel();
        void Source_Click(object sender, RoutedEventArgs e)
        {
            if (source is null || busy) return;
            // Opens the PDF with the application the shell associates with it.
            try { Process.Start(new ProcessStartInfo(source.Path) { UseShellExecute = true }); }
            catch { StatusText.Text = "Select an application for PDF files in Windows."; }
        }
        /// <summary>
        /// InvalidOperationException messages are shown as they are; other known types get fixed
        /// advice. Cancellation never reaches this method, because each caller catches it first.
        /// </summary>
        static string Friendly(Exception ex) => ex switch {
            InvalidOperationException => ex.Message,
            OutOfMemoryException => "Not enough memory. Close other apps or use a smaller PDF.",
            HttpRequestException => "AI setup or local connection failed. Check the connection and retry.",
            IOException or UnauthorizedAccessException => "The file could not be read. Close programs using it and check access.",
            _ => "Local AI could not process this request. Try a smaller PDF or reinstall the model." };
    }
}
