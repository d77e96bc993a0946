/*
 * Checks a PDF for OCR, runs a bundled Tesseract engine on its no-text pages, and saves the
 * result. OcrSource.Load reads the file once into memory, rejects protected, signed, oversized or
 * unreadable PDFs, and classifies each page. RecognizeAsync works only from those stored bytes: it
 * renders each Scanned page to a PNG, runs RunEngineAsync on it, and draws the returned text-only
 * PDF page over the original page. Save then writes the result beside the source only if the file
 * on disk still hashes the same as the loaded bytes.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace SynoDex;

internal sealed record OcrSource(string Path, byte[] Bytes, OcrPageKind[] Pages)
{
    internal int PageCount => Pages.Length;
    /// <summary>
    /// The summary counts come from the classifications made in Load; only Scanned pages are later
    /// recognized, so Unknown pages are left as they are.
    /// </summary>
    internal string Notice => Pages.All(page => page == OcrPageKind.ExistingText)
        ? "This PDF already contains searchable text."
        : $"{Pages.Count(page => page == OcrPageKind.Scanned)} scanned / no-text pages; " +
          $"{Pages.Count(page => page == OcrPageKind.ExistingText)} existing-text pages; " +
          $"{Pages.Count(page => page == OcrPageKind.Unknown)} uncertain pages. Only no-text pages will be recognized.";

    internal static OcrSource Load(string path)
    {
        if (!System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a PDF file.");
        // The file is read once into a byte array, so classification, rendering and the later hash
        // check in Save all use the same snapshot.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > 100_000_000) throw new InvalidOperationException("Choose a PDF smaller than 100 MB.");
        using var copy = new MemoryStream();
        file.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        using var stream = new MemoryStream(bytes);
        try
        {
            // The password callback aborts, so an encrypted file fails to open or is caught by the
            // security-handler check below instead of prompting.
            using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify,
                new PdfPasswordProvider(args => args.Abort = true));
            if (pdf is null || pdf.Internals.GetAllObjects().OfType<PdfStandardSecurityHandler>().Any())
                throw new InvalidOperationException("This PDF is protected. Use Protect PDF with the correct password to remove protection first.");
            if (pdf.PageCount == 0 || pdf.PageCount > 500) throw new InvalidOperationException("Choose a PDF with 1–500 pages.");
            // A catalog /Perms entry, or any field dictionary with /FT Sig and a dictionary /V
            // value, counts as signed, because rewriting the page content would affect the
            // signature.
            if (pdf.Internals.Catalog.Elements.ContainsKey("/Perms") || pdf.Internals.GetAllObjects().OfType<PdfDictionary>()
                .Any(item => AcroFormReader.Text(item.Elements["/FT"]) == "Sig" && AcroFormReader.Dict(item.Elements["/V"]) is not null))
                throw new InvalidOperationException("OCR cannot modify a digitally signed PDF.");
            var kinds = pdf.Pages.Cast<PdfPage>().Select(page =>
            {
                // The result is discarded; because this call sits outside the inner try, an
                // exception from it fails the whole load instead of marking the page Unknown.
                _ = PdfPagePlacement.GetDisplaySize(page);
                try
                {
                    // Text detection starts from the page's own or inherited /Resources with an
                    // empty visited set and depth 0; any exception during parsing marks the page
                    // Unknown, not Scanned.
                    return PdfWordSource.HasText(ContentReader.ReadContent(page),
                        AcroFormReader.Dict(AcroFormReader.Inherited(page, "/Resources")), new HashSet<PdfDictionary>(), 0)
                        ? OcrPageKind.ExistingText : OcrPageKind.Scanned;
                }
                catch { return OcrPageKind.Unknown; }
            }).ToArray();
            return new OcrSource(System.IO.Path.GetFullPath(path), bytes, kinds);
        }
        catch (PdfReaderException)
        {
            throw new InvalidOperationException("This PDF cannot be read. It may be damaged, protected or unsupported.");
        }
    }
}

internal sealed record OcrResult(byte[] Bytes, int RecognizedPages, int EmptyPages, string[] Text);

internal static class OcrService
{
    internal static string EngineDirectory => Path.Combine(AppContext.BaseDirectory, "Tools", "OCR");

    internal static void CheckDeployment()
    {
        if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("OCR requires 64-bit Windows.");
        string[] needed = ["tesseract.exe", "tesseract55.dll", "leptonica-1.85.0.dll", "vcruntime140.dll", "vcruntime140_1.dll",
            "msvcp140.dll", "tessdata/eng.traineddata", "tessdata/osd.traineddata", "tessdata/pdf.ttf"];
        // Each path is checked under EngineDirectory; osd.traineddata is needed because the engine
        // runs with page segmentation mode 1.
        if (needed.Any(file => !File.Exists(Path.Combine(EngineDirectory, file))))
            throw new InvalidOperationException("OCR files or English language data are missing. Reinstall the complete AlveFen folder.");
    }

    internal static async Task<OcrResult> RecognizeAsync(
        OcrSource source, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        CheckDeployment();
        if (!source.Pages.Contains(OcrPageKind.Scanned))
            throw new InvalidOperationException("No scanned pages need OCR. Pages with existing or uncertain text are preserved.");
        // A unique temporary folder per call keeps concurrent runs from overwriting each other's
        // images and outputs.
        string directory = Path.Combine(Path.GetTempPath(), "SynoDex-ocr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            using var stream = new MemoryStream(source.Bytes);
            using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
            int recognized = 0, empty = 0;
            string[] text = new string[pdf.PageCount];
            byte[] renderBytes = source.Bytes;
            // If any page has /Text annotations, rendering uses a copy with them removed, while
            // the overlay is still drawn into pdf, which keeps its annotations.
            if (pdf.Pages.Cast<PdfPage>().Any(page =>
                page.Annotations.Cast<PdfDictionary>().Any(note => note.Elements.GetName("/Subtype") == "/Text")))
            {
                using var temporary = new MemoryStream(source.Bytes);
                using var renderCopy = PdfReader.Open(temporary, PdfDocumentOpenMode.Modify);
                foreach (PdfPage page in renderCopy.Pages)
                    for (int i = page.Annotations.Count - 1; i >= 0; i--)
                        if (page.Annotations[i].Elements.GetName("/Subtype") == "/Text")
                            page.Annotations.Remove(page.Annotations[i]);
                using var output = new MemoryStream();
                renderCopy.Save(output, false);
                renderBytes = output.ToArray();
            }
            for (int index = 0; index < pdf.PageCount; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                if (source.Pages[index] != OcrPageKind.Scanned) continue;
                progress?.Report($"Recognizing page {index + 1} of {pdf.PageCount}...");
                Size size = PdfPagePlacement.GetDisplaySize(pdf.Pages[index]);
                // Scale is capped at 300 dpi, 6000 pixels on the long side and 20 million pixels
                // in area; for a 612×792 point page the limits are 4.17, 7.58 and 6.42, so 4.17
                // wins and the long side renders at 3300 pixels.
                double pixelsPerPoint = Math.Min(300d / 72, Math.Min(6000d / Math.Max(size.Width, size.Height), Math.Sqrt(20_000_000d / (size.Width * size.Height))));
                int pixels = Math.Max(208, (int)Math.Round(Math.Max(size.Width, size.Height) * pixelsPerPoint));
                BitmapSource? bitmap = await IsolatedPdfPreview.RenderAsync(renderBytes, index, cancellation, maxPixels: pixels);
                if (bitmap is null) throw new InvalidOperationException($"Page {index + 1} could not be rendered safely for OCR.");
                // One image path is reused and overwritten for every page, while the engine output
                // base name includes the page index.
                string imagePath = Path.Combine(directory, "page.png");
                string output = Path.Combine(directory, "text-" + index);
                await Task.Run(() =>
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var file = File.Create(imagePath);
                    encoder.Save(file);
                }, cancellation);
                // Dropping the reference before the engine runs lets the large bitmap be collected
                // during OCR.
                bitmap = null;
                await RunEngineAsync(imagePath, output, cancellation);
                text[index] = await File.ReadAllTextAsync(output + ".txt", cancellation);
                // A page with only whitespace text counts as empty and receives no overlay, but
                // its text entry is kept.
                if (string.IsNullOrWhiteSpace(text[index])) { empty++; continue; }
                using (var overlay = XPdfForm.FromFile(output + ".pdf"))
                using (var graphics = XGraphics.FromPdfPage(pdf.Pages[index]))
                {
                    // The transform maps a unit square onto the page's displayed area; dividing by
                    // the overlay's point size first makes the overlay fill that area exactly,
                    // whatever page size the engine reported.
                    var transform = PdfPagePlacement.CreateTransform(pdf.Pages[index], new Rect(0, 0, 1, 1));
                    graphics.MultiplyTransform(new XMatrix(transform.M11 / overlay.PointWidth, transform.M12 / overlay.PointWidth,
                        transform.M21 / overlay.PointHeight, transform.M22 / overlay.PointHeight, transform.OffsetX, transform.OffsetY));
                    graphics.DrawImage(overlay, 0, 0, overlay.PointWidth, overlay.PointHeight);
                }
                recognized++;
            }
            // A document where every processed page came back empty is rejected, so no unchanged
            // copy is returned as searchable.
            if (recognized == 0) throw new InvalidOperationException("No English text was recognized. Try a clearer scan. No searchable PDF was created.");
            cancellation.ThrowIfCancellationRequested();
            using var saved = new MemoryStream();
            pdf.Save(saved, false);
            return new OcrResult(saved.ToArray(), recognized, empty, text);
        }
        finally
        {
            // Cleanup failures are ignored so they cannot replace the method's result or the
            // exception already being thrown.
            try { Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static async Task RunEngineAsync(string image, string output, CancellationToken cancellation)
    {
        var start = new ProcessStartInfo(Path.Combine(EngineDirectory, "tesseract.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = EngineDirectory
        };
        // The engine writes output.txt and an output.pdf that holds only the text layer; --dpi 300
        // matches the highest render scale used by RecognizeAsync.
        foreach (string value in new[] {
            image, output, "--tessdata-dir", Path.Combine(EngineDirectory, "tessdata"), "-l", "eng", "--psm", "1", "--dpi", "300",
            "-c", "textonly_pdf=1", "-c", "tessedit_create_pdf=1", "-c", "tessedit_create_txt=1"
        })
            start.ArgumentList.Add(value);
        // This limits the engine's OpenMP worker threads to two.
        start.Environment["OMP_THREAD_LIMIT"] = "2";
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Unable to start local OCR.");
        // Both pipes are drained while the process runs, so a full output buffer cannot block the
        // engine.
        var error = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEndAsync();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source adds a two-minute limit per page on top of the caller's token.
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            await process.WaitForExitAsync(deadline.Token);
            await Task.WhenAll(error, stdout);
            if (process.ExitCode != 0 || !File.Exists(output + ".pdf"))
                throw new InvalidOperationException("OCR could not recognize this page. Check the scan and the installed OCR files.");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new InvalidOperationException("OCR timed out on this page. Try a smaller or clearer scan.");
        }
        finally
        {
            // On timeout, cancellation or error, the engine and its child processes are killed
            // before the pipe reads are awaited.
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
            await Task.WhenAll(error, stdout);
        }
    }

    internal static void Save(OcrSource source, OcrResult result, string path)
    {
        // The comparison ignores case, so a target path that differs from the source only in
        // letter case is still rejected.
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFullPath(path).Equals(source.Path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Save to a different PDF filename to preserve the original.");
        using (var file = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The hash of the file now on disk is compared with the bytes captured by Load, which
            // blocks saving over a source that changed in between.
            if (!SHA256.HashData(file).SequenceEqual(SHA256.HashData(source.Bytes)))
                throw new InvalidOperationException("The source changed. Open it again before saving.");
        }
        // The temporary file is placed in the target folder so the move stays on one volume; the
        // finally block removes it if the write or move fails.
        string temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            ".synodex-ocr-" + Guid.NewGuid().ToString("N") + ".pdf");
        try { File.WriteAllBytes(temporary, result.Bytes); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
