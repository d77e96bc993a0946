/*
 * Runs a window for stamping a signature image onto one page of a PDF. Opening a PDF records its
 * page count, size and write time, then renders one page into a canvas. A signature comes either
 * from ink strokes, turned into PNG bytes, or from an uploaded PNG/JPEG checked and decoded off
 * the UI thread. The signature's position is kept as a page-relative rectangle, edited by click,
 * drag, corner resize, slider or arrow keys. Saving hands the PDF path, signature bytes,
 * zero-based page index and that rectangle to PdfSignatureWriter.Save.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IOPath = System.IO.Path;
using Microsoft.Win32;

namespace SynoDex;

public partial class SignWindow : Window
{
    /// <summary>
    /// Set only after a PDF opens with at least one page, and reset to null at the start of every
    /// new open.
    /// </summary>
    private string? selectedPdfPath;
    /// <summary>
    /// PNG or JPEG bytes of the current signature, or null when none is ready; cleared with
    /// Array.Clear before being dropped.
    /// </summary>
    private byte[]? signatureBytes;
    /// <summary>
    /// Zero-based index of the page shown in the preview, or -1 while no page is rendered; most
    /// actions check it before doing anything.
    /// </summary>
    private int previewPage = -1;
    private int totalPages;
    /// <summary>
    /// Signature box as fractions of the page, with X, Y, Width and Height in 0..1; Rect.Empty
    /// means nothing is placed.
    /// </summary>
    private Rect placement = Rect.Empty;
    /// <summary>
    /// Height divided by width of the signature image in pixels, used to derive the box height from
    /// its width.
    /// </summary>
    private double signatureAspect = 1;
    /// <summary>
    /// Shared by PDF opening and page rendering, so starting either one cancels whichever of them
    /// is still running.
    /// </summary>
    private CancellationTokenSource? pdfLoading;
    private CancellationTokenSource? signatureLoading;
    private Point? dragStart;
    private Point dragOrigin;
    private Point? resizeStart;
    private Rect resizeOrigin;
    /// <summary>
    /// The updatingSize and updatingPage guards let code set the slider or page box without its
    /// change handler reacting.
    /// </summary>
    private bool updatingSize, closed, updatingPage;
    /// <summary>
    /// Recorded with pdfLength when the PDF opens; SaveSignedPdf refuses to write if either differs
    /// from the file on disk.
    /// </summary>
    private DateTime pdfModified;
    private long pdfLength;
    /// <summary>
    /// While true, StrokesChanged does not re-render the drawing, which stops work on each stroke
    /// added during touch input or bulk clears.
    /// </summary>
    private bool suppressStrokeRefresh;
    private string currentSignatureMethod = "";
    private TouchDevice? activeTouchDevice;
    private Stroke? activeTouchStroke;
    /// <summary>
    /// Upload limits: at most 10 MiB of file, at most 10,000 pixels per side and at most 40 million
    /// pixels in all.
    /// </summary>
    private const long MaximumSignatureFileBytes = 10L * 1024L * 1024L;
    private const int MaximumImageDimension = 10_000;
    private const long MaximumImagePixels = 40_000_000;

    public SignWindow()
    {
        InitializeComponent();
        SignatureInkCanvas.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromRgb(23, 32, 51),
            Width = 2.6,
            Height = 2.6,
            FitToCurve = true,
            StylusTip = StylusTip.Ellipse
        };
        // Each stroke added or removed re-renders the drawing into signatureBytes unless refresh
        // is suppressed or the window has closed.
        SignatureInkCanvas.Strokes.StrokesChanged += (_, _) =>
        {
            if (!suppressStrokeRefresh && !closed) RefreshDrawingSignature();
        };
        // Checking this button raises SignatureMethod_Checked, which picks the method from the
        // button's Tag.
        DrawMethod.IsChecked = true;
        // On close, pending loads are cancelled, touch capture is released, images are detached
        // and the signature bytes are zeroed. The closed flag stops later async results from
        // touching the UI.
        Closed += (_, _) =>
        {
            closed = true;
            pdfLoading?.Cancel();
            signatureLoading?.Cancel();
            suppressStrokeRefresh = true;
            if (activeTouchDevice is not null)
                SignatureInkCanvas.ReleaseTouchCapture(activeTouchDevice);
            activeTouchDevice = null;
            activeTouchStroke = null;
            SignatureInkCanvas.Strokes.Clear();
            PageImage.Source = null;
            SignatureImage.Source = null;
            SignatureSample.Source = null;
            if (signatureBytes is not null) Array.Clear(signatureBytes);
            signatureBytes = null;
        };
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            Title = "Open PDF"
        };
        // The returned task is discarded; LoadPdfAsync handles its own errors and reports them in
        // the status text.
        if (dialog.ShowDialog() == true) _ = LoadPdfAsync(dialog.FileName);
    }

    /// <summary>
    /// Cancels any earlier open or page render, clears the old PDF state, counts pages on a worker
    /// thread and then renders the first page. If a newer load started meanwhile, the result is
    /// dropped.
    /// </summary>
    internal async Task LoadPdfAsync(string path)
    {
        pdfLoading?.Cancel();
        var cancellation = new CancellationTokenSource();
        pdfLoading = cancellation;
        selectedPdfPath = null;
        totalPages = 0;
        ResetPage();
        PdfFileText.Text = IOPath.GetFileName(path);
        PdfFileText.ToolTip = path;
        PageCountText.Text = "Reading PDF…";

        try
        {
            // The token only stops the worker from starting; cancellation after it starts is
            // caught by the check right after the await.
            var pageCount = await Task.Run(() =>
            {
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var document = PdfSignatureWriter.OpenForSigning(input);
                return document.PageCount;
            }, cancellation.Token);
            if (cancellation.IsCancellationRequested || closed) return;
            // A PDF with no pages goes to the general catch and shows "Unable to open PDF".
            if (pageCount == 0) throw new InvalidDataException();

            var info = new FileInfo(path);
            pdfModified = info.LastWriteTimeUtc;
            pdfLength = info.Length;
            selectedPdfPath = path;
            totalPages = pageCount;
            PageCountText.Text = $"{pageCount} pages";
            // The guard keeps PageNumber_Changed from starting a second render; LoadPageAsync is
            // called directly below.
            updatingPage = true;
            PageNumberBox.Text = "1";
            updatingPage = false;
            // LoadPageAsync replaces pdfLoading with its own source, so this method's source is
            // not nulled by its own finally block.
            await LoadPageAsync(0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException signingRestriction)
            when (signingRestriction.Message == PdfSignatureWriter.ProtectedMessage)
        {
            if (!cancellation.IsCancellationRequested && !closed)
            {
                PageCountText.Text = "Signing prohibited";
                EditorStatus.Text = signingRestriction.Message;
            }
        }
        catch
        {
            if (!cancellation.IsCancellationRequested)
            {
                PageCountText.Text = "Unable to open PDF";
                EditorStatus.Text = "Choose a readable, unlocked PDF.";
            }
        }
        finally
        {
            // Only clears the shared field if no newer operation has replaced it, so a newer load
            // can still be cancelled.
            if (ReferenceEquals(pdfLoading, cancellation)) pdfLoading = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Hides the old page and removes any placed signature, so a box is never kept against a page
    /// it was not placed on.
    /// </summary>
    private void ResetPage()
    {
        previewPage = -1;
        PageImage.Source = null;
        PageCanvas.Visibility = Visibility.Hidden;
        ClearPlacement();
        UpdateControls();
    }

    /// <summary>
    /// Reads the whole file again on each call and renders the page at the given zero-based index.
    /// An index outside 0..totalPages-1 leaves the page hidden and shows the valid range.
    /// </summary>
    internal async Task LoadPageAsync(int index)
    {
        pdfLoading?.Cancel();
        var cancellation = new CancellationTokenSource();
        pdfLoading = cancellation;
        ResetPage();
        EditorStatus.Text = "Loading page preview…";

        try
        {
            if (selectedPdfPath is null || index < 0 || index >= totalPages)
            {
                EditorStatus.Text = $"Choose a page from 1 to {totalPages}.";
                return;
            }
            var bytes = await File.ReadAllBytesAsync(selectedPdfPath, cancellation.Token);
            var rendered = await PdfThumbnailRenderer.RenderPageAsync(bytes, index, cancellation.Token, 1600);
            var bitmap = rendered.Image;
            cancellation.Token.ThrowIfCancellationRequested();
            // Sizing the canvas and image to the rendered pixels makes the page-relative placement
            // fractions map straight onto the page picture.
            PageCanvas.Width = rendered.Size.Width;
            PageCanvas.Height = rendered.Size.Height;
            PageImage.Width = rendered.Size.Width;
            PageImage.Height = rendered.Size.Height;
            PageImage.Source = bitmap;
            previewPage = index;
            PageCanvas.Visibility = Visibility.Visible;
            // The hint depends on whether a signature is ready and which method is active.
            EditorStatus.Text = signatureBytes is null
                ? currentSignatureMethod == "Upload"
                    ? "Choose a PNG or JPG image, then click on the page."
                    : currentSignatureMethod == "Initials"
                        ? "Draw your initials above, then click on the page."
                    : "Draw your signature above, then click on the page."
                : "Click on the page to place your signature.";
            UpdateControls();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!cancellation.IsCancellationRequested)
                EditorStatus.Text = "Unable to preview this page. Choose another page or PDF.";
        }
        finally
        {
            if (ReferenceEquals(pdfLoading, cancellation)) pdfLoading = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Fires when the user types or when the prev/next buttons rewrite the box. Text that does not
    /// parse leaves page at 0, so index -1 is requested and the range message appears.
    /// </summary>
    private async void PageNumber_Changed(object sender, TextChangedEventArgs e)
    {
        // PageCanvas is null while InitializeComponent is still building the window and can
        // already raise this event.
        if (updatingPage || PageCanvas is null || selectedPdfPath is null) return;
        _ = int.TryParse(PageNumberBox.Text, out var page);
        await LoadPageAsync(page - 1);
    }

    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // previewPage is zero-based, so its value is the one-based number of the page before it:
        // previewPage 3 (page 4) writes "3" and loads index 2.
        if (previewPage > 0) PageNumberBox.Text = previewPage.ToString();
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // For example, previewPage 3 of 6 pages writes "5", which loads index 4.
        if (previewPage >= 0 && previewPage + 1 < totalPages)
            PageNumberBox.Text = (previewPage + 2).ToString();
    }

    private void SelectSignature_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Signature Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            Title = "Select signature"
        };
        if (dialog.ShowDialog() == true) _ = LoadSignatureAsync(dialog.FileName);
    }

    private void SignatureMethod_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still running, before the canvas field is
        // set.
        if (SignatureInkCanvas is null) return;
        if (sender is ToggleButton { Tag: string method })
            SelectSignatureMethod(method);
    }

    /// <summary>
    /// Switches between Draw, Upload and Initials, dropping any current signature, strokes and
    /// placement, and updating the panes, hints and radio buttons.
    /// </summary>
    internal void SelectSignatureMethod(string method)
    {
        if (method != "Draw" && method != "Upload" && method != "Initials")
            throw new ArgumentException("Unknown signature method.", nameof(method));
        // Returning on the same method also ends the re-entry caused by setting IsChecked below,
        // which raises Checked again.
        if (currentSignatureMethod == method) return;
        currentSignatureMethod = method;
        ClearActiveSignature();
        CancelTouchStroke();
        // Suppression keeps clearing the strokes from re-rendering a drawing that is being
        // discarded.
        suppressStrokeRefresh = true;
        SignatureInkCanvas.Strokes.Clear();
        suppressStrokeRefresh = false;
        DrawingPane.Visibility = method == "Upload" ? Visibility.Collapsed : Visibility.Visible;
        UploadPane.Visibility = method == "Upload" ? Visibility.Visible : Visibility.Collapsed;
        DrawingHint.Text = method == "Initials"
            ? "Draw your initials with a mouse, pen, or touch."
            : "Draw your signature with a mouse, pen, or touch.";
        SignatureFileText.Text = method == "Upload"
            ? "No signature selected"
            : method == "Initials" ? "Draw your initials above" : "Draw your signature above";
        if (method == "Draw") DrawMethod.IsChecked = true;
        else if (method == "Upload") UploadMethod.IsChecked = true;
        else InitialsMethod.IsChecked = true;
        EditorStatus.Text = method == "Upload"
            ? "Choose a PNG or JPG image to place on the PDF."
            : "Draw above, then click on the PDF page to place it.";
        UpdateControls();
    }

    /// <summary>
    /// Cancels any pending upload, zeroes and drops the signature bytes, and removes the images and
    /// placement that depended on them.
    /// </summary>
    private void ClearActiveSignature()
    {
        signatureLoading?.Cancel();
        if (signatureBytes is not null) Array.Clear(signatureBytes);
        signatureBytes = null;
        SignatureImage.Source = null;
        SignatureSample.Source = null;
        ClearPlacement();
    }

    private void ClearDrawing_Click(object sender, RoutedEventArgs e) => ClearDrawingSignature();

    private void Redraw_Click(object sender, RoutedEventArgs e)
    {
        ClearDrawingSignature();
        SignatureInkCanvas.Focus();
    }

    /// <summary>
    /// Wipes the ink and the signature made from it while keeping the current draw or initials
    /// method.
    /// </summary>
    internal void ClearDrawingSignature()
    {
        CancelTouchStroke();
        // Clearing with refresh suppressed avoids RefreshDrawingSignature running for the
        // now-empty canvas; ClearActiveSignature below does the cleanup instead.
        suppressStrokeRefresh = true;
        SignatureInkCanvas.Strokes.Clear();
        suppressStrokeRefresh = false;
        ClearActiveSignature();
        SignatureFileText.Text = currentSignatureMethod == "Initials"
            ? "Draw your initials above"
            : "Draw your signature above";
        EditorStatus.Text = "Draw above, then click on the PDF page to place it.";
    }

    private void CancelTouchStroke()
    {
        if (activeTouchDevice is not null)
            SignatureInkCanvas.ReleaseTouchCapture(activeTouchDevice);
        activeTouchDevice = null;
        activeTouchStroke = null;
    }

    /// <summary>
    /// Draws with touch by building the stroke by hand. Only the first finger down is followed, and
    /// extra fingers are marked handled and ignored.
    /// </summary>
    private void Drawing_TouchDown(object? sender, TouchEventArgs e)
    {
        if (currentSignatureMethod == "Upload") return;
        e.Handled = true;
        if (activeTouchDevice is not null) return;
        activeTouchDevice = e.TouchDevice;
        var point = e.GetTouchPoint(SignatureInkCanvas).Position;
        activeTouchStroke = new Stroke(
            new StylusPointCollection { new StylusPoint(point.X, point.Y) },
            SignatureInkCanvas.DefaultDrawingAttributes.Clone());
        // Refresh stays suppressed until TouchUp, so the half-drawn stroke is not rendered into
        // the signature on the way.
        suppressStrokeRefresh = true;
        SignatureInkCanvas.Strokes.Add(activeTouchStroke);
        SignatureInkCanvas.CaptureTouch(e.TouchDevice);
    }

    private void Drawing_TouchMove(object? sender, TouchEventArgs e)
    {
        // Moves from any touch device other than the captured one are ignored.
        if (!ReferenceEquals(activeTouchDevice, e.TouchDevice) || activeTouchStroke is null) return;
        e.Handled = true;
        var point = e.GetTouchPoint(SignatureInkCanvas).Position;
        activeTouchStroke.StylusPoints.Add(new StylusPoint(point.X, point.Y));
    }

    private void Drawing_TouchUp(object? sender, TouchEventArgs e)
    {
        if (!ReferenceEquals(activeTouchDevice, e.TouchDevice) || activeTouchStroke is null) return;
        e.Handled = true;
        var point = e.GetTouchPoint(SignatureInkCanvas).Position;
        activeTouchStroke.StylusPoints.Add(new StylusPoint(point.X, point.Y));
        // CancelTouchStroke only releases capture and forgets the stroke; the finished stroke
        // stays in the canvas.
        CancelTouchStroke();
        suppressStrokeRefresh = false;
        RefreshDrawingSignature();
    }

    /// <summary>
    /// Renders all ink strokes into a transparent PNG cropped to their bounds plus 5 units of
    /// padding, and makes that the active signature. For strokes 200×50 the logical size is 210×60
    /// and the scale is min(3, 4096/210 ≈ 19.5, 4096/60 ≈ 68) = 3, giving a 630×180 bitmap with
    /// aspect 180/630 ≈ 0.286.
    /// </summary>
    internal void RefreshDrawingSignature()
    {
        if (currentSignatureMethod == "Upload") return;
        // Any earlier bytes and placement are dropped first, so a changed drawing must be placed
        // again.
        ClearActiveSignature();
        if (SignatureInkCanvas.Strokes.Count == 0)
        {
            SignatureFileText.Text = currentSignatureMethod == "Initials"
                ? "Draw your initials above"
                : "Draw your signature above";
            return;
        }

        try
        {
            var bounds = SignatureInkCanvas.Strokes.GetBounds();
            if (bounds.IsEmpty || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
                throw new InvalidDataException("Invalid drawing bounds.");
            var padding = 5d;
            // Math.Max keeps a single dot or a straight line from giving a zero-width or
            // zero-height bitmap.
            var logicalWidth = Math.Max(bounds.Width, 1) + padding * 2;
            var logicalHeight = Math.Max(bounds.Height, 1) + padding * 2;
            // Upscales at most 3x for sharpness and keeps either side of the bitmap from going
            // past 4096 pixels.
            var scale = Math.Min(3, Math.Min(4096 / logicalWidth, 4096 / logicalHeight));
            var width = Math.Max(1, (int)Math.Ceiling(logicalWidth * scale));
            var height = Math.Max(1, (int)Math.Ceiling(logicalHeight * scale));
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.PushTransform(new ScaleTransform(scale, scale));
                // Transforms apply innermost first: the strokes shift so their bounds start at the
                // padding, then the result is scaled.
                context.PushTransform(new TranslateTransform(padding - bounds.Left, padding - bounds.Top));
                foreach (var stroke in SignatureInkCanvas.Strokes) stroke.Draw(context);
                context.Pop();
                context.Pop();
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Clear();
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only so it can be shown in both image controls.
            bitmap.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = new MemoryStream();
            encoder.Save(output);
            signatureBytes = output.ToArray();
            // The aspect comes from the rounded pixel size, matching the PNG that is later written
            // into the PDF.
            signatureAspect = height / (double)width;
            SignatureImage.Source = bitmap;
            SignatureSample.Source = bitmap;
            SignatureFileText.Text = currentSignatureMethod == "Initials"
                ? "Handwritten initials ready"
                : "Handwritten signature ready";
            EditorStatus.Text = previewPage < 0
                ? "Open a PDF to place this drawing."
                : "Click on the page to place your drawing.";
        }
        catch
        {
            ClearActiveSignature();
            EditorStatus.Text = "Unable to use this drawing. Clear it and draw again.";
        }
    }

    /// <summary>
    /// Loads a signature image file, switching to Upload mode first if needed. Size is checked
    /// before and after reading, and decoding runs on a worker thread.
    /// </summary>
    internal async Task LoadSignatureAsync(string path)
    {
        if (currentSignatureMethod != "Upload")
            SelectSignatureMethod("Upload");
        // Cancels any earlier upload, which then ends quietly through its
        // OperationCanceledException branch.
        ClearActiveSignature();
        var cancellation = new CancellationTokenSource();
        signatureLoading = cancellation;
        SignatureFileText.Text = IOPath.GetFileName(path);
        byte[]? bytes = null;

        try
        {
            var info = new FileInfo(path);
            if (info.Length == 0 || info.Length > MaximumSignatureFileBytes)
                throw new InvalidDataException("Signature image size is unsupported.");
            bytes = await File.ReadAllBytesAsync(path, cancellation.Token);
            // Checked again because the file can change between the FileInfo check and the read.
            if (bytes.Length == 0 || bytes.Length > MaximumSignatureFileBytes)
                throw new InvalidDataException("Signature image size is unsupported.");
            var decoded = await Task.Run(() => DecodeUploadedSignature(path, bytes), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // Results that arrive after the window closed are dropped and the bytes are zeroed in
            // finally.
            if (closed) return;

            signatureBytes = bytes;
            signatureAspect = decoded.Aspect;
            SignatureImage.Source = decoded.Image;
            SignatureSample.Source = decoded.Image;
            EditorStatus.Text = previewPage < 0
                ? "Open a PDF to place this signature."
                : "Click on the page to place your signature.";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!cancellation.IsCancellationRequested)
                EditorStatus.Text = "Unable to load signature. Choose a PNG or JPG image.";
        }
        finally
        {
            // Bytes that were read but not adopted as the signature, after an error or
            // cancellation, are zeroed.
            if (bytes is not null && !ReferenceEquals(bytes, signatureBytes)) Array.Clear(bytes);
            if (ReferenceEquals(signatureLoading, cancellation)) signatureLoading = null;
            cancellation.Dispose();
            UpdateControls();
        }
    }

    /// <summary>
    /// Accepts the file only if its extension and its leading bytes both mark it as PNG, or both as
    /// JPEG, the decoder type agrees, and it has a single frame within the dimension limits. The
    /// returned image is frozen so it can cross from the worker thread to the UI.
    /// </summary>
    private static (BitmapSource Image, double Aspect) DecodeUploadedSignature(string path, byte[] bytes)
    {
        var extension = IOPath.GetExtension(path).ToLowerInvariant();
        var validPng = extension == ".png" && bytes.AsSpan().StartsWith(
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var validJpeg = (extension == ".jpg" || extension == ".jpeg") &&
                        bytes.Length >= 3 &&
                        bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!validPng && !validJpeg)
            throw new InvalidDataException("Only genuine PNG and JPEG images are supported.");

        using var stream = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.Default);
        // This rules out content that starts like one format but is decoded as another, and
        // multi-frame images.
        if (validPng && decoder is not PngBitmapDecoder ||
            validJpeg && decoder is not JpegBitmapDecoder ||
            decoder.Frames.Count != 1)
            throw new InvalidDataException("Image format does not match its file extension.");

        var sourceWidth = decoder.Frames[0].PixelWidth;
        var sourceHeight = decoder.Frames[0].PixelHeight;
        if (sourceWidth < 1 || sourceHeight < 1 ||
            sourceWidth > MaximumImageDimension || sourceHeight > MaximumImageDimension ||
            (long)sourceWidth * sourceHeight > MaximumImagePixels)
            throw new InvalidDataException("Signature image dimensions are unsupported.");

        // The aspect comes from the full-size frame, not the 1024-pixel preview decoded below.
        var aspect = sourceHeight / (double)sourceWidth;
        // The decoder above has read the stream, so it is rewound before BitmapImage reads it
        // again.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything in EndInit, so the stream can be disposed when this method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Setting only the longer side to 1024 pixels scales the other side in proportion.
        if (aspect > 1)
            image.DecodePixelHeight = 1024;
        else
            image.DecodePixelWidth = 1024;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return (image, aspect);
    }

    /// <summary>
    /// Centers the box on a page-relative point, taking its width from the slider percentage and
    /// its height from the page and image shapes. With slider 30, a 1200×1600 page and aspect 0.5:
    /// width 0.3, height 0.3×1200/1600×0.5 = 0.1125; a center X of 0.9 gives left 0.75, clamped to
    /// 0.7.
    /// </summary>
    internal void PlaceSignature(double centerX, double centerY)
    {
        if (previewPage < 0 || signatureBytes is null) return;
        var width = SizeSlider.Value / 100;
        // The width is a fraction of page width, so it becomes page-height units through the
        // page's width/height ratio.
        var height = width * PageCanvas.Width / PageCanvas.Height * signatureAspect;
        if (height > .95)
        {
            // Shrink both sides by the same factor so the image keeps its proportions once the
            // height is capped at 95% of the page.
            width *= .95 / height;
            height = .95;
        }
        // Clamping keeps the whole box on the page; the caps above keep 1 − width and 1 − height
        // from going negative.
        placement = new Rect(
            Math.Clamp(centerX - width / 2, 0, 1 - width),
            Math.Clamp(centerY - height / 2, 0, 1 - height),
            width,
            height);
        ShowPlacement();
    }

    private void Page_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (signatureBytes is null || previewPage < 0) return;
        var position = e.GetPosition(PageCanvas);
        // The click point is turned into fractions of the page before placing.
        PlaceSignature(position.X / PageCanvas.Width, position.Y / PageCanvas.Height);
        e.Handled = true;
    }

    private void Signature_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (placement.IsEmpty) return;
        // The drag keeps its start point and the box's starting corner, so each move is measured
        // from the start and errors do not add up.
        dragStart = e.GetPosition(PageCanvas);
        dragOrigin = placement.Location;
        SignatureOverlay.CaptureMouse();
        SignatureOverlay.Focus();
        e.Handled = true;
    }

    private void Signature_MouseMove(object sender, MouseEventArgs e)
    {
        if (!dragStart.HasValue || placement.IsEmpty) return;
        var position = e.GetPosition(PageCanvas);
        // The pixel offset from the drag start is divided by the canvas size to get page
        // fractions.
        MoveSignature(
            dragOrigin.X + (position.X - dragStart.Value.X) / PageCanvas.Width,
            dragOrigin.Y + (position.Y - dragStart.Value.Y) / PageCanvas.Height);
    }

    /// <summary>
    /// Moves the box's top-left corner, clamped so the box stays on the page, without changing its
    /// size.
    /// </summary>
    internal void MoveSignature(double left, double top)
    {
        if (placement.IsEmpty) return;
        placement.Location = new Point(
            Math.Clamp(left, 0, 1 - placement.Width),
            Math.Clamp(top, 0, 1 - placement.Height));
        ShowPlacement();
    }

    private void Signature_MouseUp(object sender, MouseButtonEventArgs e)
    {
        dragStart = null;
        SignatureOverlay.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Ending the drag here also covers capture lost without a mouse-up, such as when the window
    /// loses focus.
    /// </summary>
    private void Signature_LostCapture(object sender, MouseEventArgs e) => dragStart = null;

    private void Resize_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (placement.IsEmpty) return;
        resizeStart = e.GetPosition(PageCanvas);
        resizeOrigin = placement;
        ResizeHandle.CaptureMouse();
        SignatureOverlay.Focus();
        e.Handled = true;
    }

    private void Resize_MouseMove(object sender, MouseEventArgs e)
    {
        if (!resizeStart.HasValue || placement.IsEmpty) return;
        var position = e.GetPosition(PageCanvas);
        ResizeSignature(resizeOrigin, position.X - resizeStart.Value.X, position.Y - resizeStart.Value.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Resizes from a fixed top-left corner by projecting the drag onto the box's diagonal. For a
    /// 200×100 pixel box dragged (20, 10): (20×200 + 10×100)/(200² + 100²) = 0.1, so the multiplier
    /// is 1.1.
    /// </summary>
    internal void ResizeSignature(Rect original, double deltaX, double deltaY)
    {
        if (placement.IsEmpty || original.IsEmpty) return;
        var width = original.Width * PageCanvas.Width;
        var height = original.Height * PageCanvas.Height;
        var multiplier = 1 + (deltaX * width + deltaY * height) / (width * width + height * height);
        var displayAspect = PageCanvas.Width / PageCanvas.Height * signatureAspect;
        // The largest width is the slider maximum, the room to the right edge, or the room below
        // converted to width units.
        var maximum = Math.Min(SizeSlider.Maximum / 100, Math.Min(1 - original.X, (1 - original.Y) / displayAspect));
        var nextWidth = Math.Clamp(
            original.Width * multiplier,
            Math.Min(SizeSlider.Minimum / 100, maximum),
            maximum);
        // The height is always derived from the width, so the image keeps its proportions.
        placement = new Rect(original.X, original.Y, nextWidth, nextWidth * displayAspect);
        ShowPlacement();
    }

    private void Resize_MouseUp(object sender, MouseButtonEventArgs e)
    {
        resizeStart = null;
        ResizeHandle.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void Resize_LostCapture(object sender, MouseEventArgs e) => resizeStart = null;

    private void Signature_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (placement.IsEmpty) return;
        // Steps are 1 or 10 canvas pixels, divided by the canvas size below to get page fractions.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var horizontal = e.Key == System.Windows.Input.Key.Left ? -step :
            e.Key == System.Windows.Input.Key.Right ? step : 0d;
        var vertical = e.Key == System.Windows.Input.Key.Up ? -step :
            e.Key == System.Windows.Input.Key.Down ? step : 0d;
        // Other keys are not marked handled, so they keep their normal behavior.
        if (horizontal == 0 && vertical == 0) return;
        MoveSignature(placement.X + horizontal / PageCanvas.Width, placement.Y + vertical / PageCanvas.Height);
        e.Handled = true;
    }

    /// <summary>
    /// Re-places the box about its current center at the new width. updatingSize ignores the
    /// changes ShowPlacement makes to the slider itself.
    /// </summary>
    private void Size_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SizeText is null || updatingSize) return;
        SizeText.Text = $"{e.NewValue:F0}% of page width";
        if (!placement.IsEmpty)
            PlaceSignature(placement.X + placement.Width / 2, placement.Y + placement.Height / 2);
    }

    /// <summary>
    /// Turns the page-relative box into canvas pixels for the overlay and syncs the slider to the
    /// box width.
    /// </summary>
    private void ShowPlacement()
    {
        Canvas.SetLeft(SignatureOverlay, placement.X * PageCanvas.Width);
        Canvas.SetTop(SignatureOverlay, placement.Y * PageCanvas.Height);
        SignatureOverlay.Width = placement.Width * PageCanvas.Width;
        SignatureOverlay.Height = placement.Height * PageCanvas.Height;
        SignatureOverlay.Visibility = Visibility.Visible;
        // The guard stops Size_Changed from re-placing the signature in response to this write.
        updatingSize = true;
        SizeSlider.Value = placement.Width * 100;
        updatingSize = false;
        SizeText.Text = $"{placement.Width * 100:F1}% of page width";
        EditorStatus.Text = "Drag to move · Drag the corner or use the slider to resize · Arrow keys to fine-tune";
        UpdateControls();
    }

    /// <summary>
    /// Clears the placement and ends any drag or resize that is under way.
    /// </summary>
    private void ClearPlacement()
    {
        placement = Rect.Empty;
        dragStart = null;
        resizeStart = null;
        ResizeHandle.ReleaseMouseCapture();
        SignatureOverlay.ReleaseMouseCapture();
        SignatureOverlay.Visibility = Visibility.Collapsed;
        UpdateControls();
    }

    private void ClearPlacement_Click(object sender, RoutedEventArgs e)
    {
        ClearPlacement();
        EditorStatus.Text = "Click on the page to place your signature.";
    }

    /// <summary>
    /// Saving needs a rendered page, signature bytes and a placed box; the page buttons follow
    /// previewPage and totalPages.
    /// </summary>
    private void UpdateControls()
    {
        SaveButton.IsEnabled = previewPage >= 0 &&
                               signatureBytes is not null &&
                               !placement.IsEmpty;
        PreviousPageButton.IsEnabled = previewPage > 0;
        NextPageButton.IsEnabled = previewPage >= 0 && previewPage + 1 < totalPages;
    }

    /// <summary>
    /// Writes the signed PDF; throws InvalidOperationException if nothing is placed or the source
    /// file's length or write time changed since it was opened.
    /// </summary>
    internal void SaveSignedPdf(string output)
    {
        if (selectedPdfPath is null || signatureBytes is null ||
            placement.IsEmpty || previewPage < 0)
            throw new InvalidOperationException("Place your signature on a page before saving.");
        var info = new FileInfo(selectedPdfPath);
        if (info.Length != pdfLength || info.LastWriteTimeUtc != pdfModified)
            throw new InvalidOperationException("The PDF changed since it was opened. Reopen it before signing.");
        // The placement is passed as page fractions together with the zero-based page index.
        PdfSignatureWriter.Save(selectedPdfPath, output, signatureBytes, previewPage, placement, null);
    }

    private void SaveSignedPdf_Click(object sender, RoutedEventArgs e)
    {
        // The save dialog is not shown when UsageManager.CanUse returns false.
        if (!UsageManager.CanUse())
        {
            MessageBox.Show(
                "You have used all 3 free operations today.",
                "AlveFen Free Limit",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = "Signed.pdf",
            Title = "Save signed PDF"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            SaveSignedPdf(dialog.FileName);
            // The operation is recorded only after SaveSignedPdf returns without throwing.
            UsageManager.RecordOperation();
            MessageBox.Show("Signed PDF saved successfully!", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, including the changed-file and not-placed checks, is shown with its
            // exception message.
            MessageBox.Show("Unable to sign PDF." + Environment.NewLine + Environment.NewLine + ex.Message,
                "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
