/*
 * Renders one PDF page in a separate worker process and returns the image together with the page's
 * size and the document's page count. Any failure other than caller cancellation gives null. The
 * inputs are written as files into a fresh temporary folder, and the worker executable is started
 * with that folder and this process's id. After a zero exit code, preview.png and page.json are
 * read back from the folder. The finally block then tries to stop the worker and delete the
 * folder, whether the render succeeded, failed or was cancelled.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SynoDex;

/// <summary>Renders PDF pages through a one-off preview worker process with a temporary working folder.</summary>
internal static class IsolatedPdfPreview
{
    /// <summary>Renders a page as an image, or returns null when rendering fails.</summary>
    internal static async Task<BitmapSource?> RenderAsync(
        byte[] pdf,
        int pageIndex,
        CancellationToken cancellation = default,
        TimeSpan? timeout = null,
        Func<ProcessStartInfo, Process>? launch = null,
        int maxPixels = 1600)
        => (await RenderPageAsync(pdf, pageIndex, cancellation, timeout, launch, maxPixels))?.Image;

    /// <summary>Renders one page together with that same page's size in one consistent result.</summary>
    internal static async Task<RenderedPage?> RenderPageAsync(
        byte[] pdf,
        int pageIndex,
        CancellationToken cancellation = default,
        TimeSpan? timeout = null,
        Func<ProcessStartInfo, Process>? launch = null,
        int maxPixels = 1600)
    {
        // A pixel limit outside this range throws instead of returning null, unlike the other
        // failures here.
        if (maxPixels is < 208 or > 6000) throw new ArgumentOutOfRangeException(nameof(maxPixels));
        // A new GUID for each call keeps concurrent renders from sharing a folder.
        var work = Path.Combine(Path.GetTempPath(), "SynoDex-preview-page-" + Guid.NewGuid().ToString("N"));
        Process? process = null;
        RenderedPage? result;
        try
        {
            try
            {
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(work);
                await File.WriteAllBytesAsync(Path.Combine(work, "source.pdf"), pdf, cancellation);
                // Invariant culture writes the numbers in the same form regardless of the user's
                // locale.
                await File.WriteAllTextAsync(Path.Combine(work, "page.txt"), pageIndex.ToString(CultureInfo.InvariantCulture), cancellation);
                await File.WriteAllTextAsync(Path.Combine(work, "pixels.txt"), maxPixels.ToString(CultureInfo.InvariantCulture), cancellation);
                var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SynoDex.PdfRenderer.exe"))
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                info.ArgumentList.Add("--pdf-preview-worker"); info.ArgumentList.Add(work); info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                // The launch hook lets callers replace how the process is started; a null process
                // gives a null result.
                process = launch is null ? Process.Start(info) : launch(info);
                if (process is null)
                {
                    result = null;
                }
                else
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                    // When the timeout fires (30 s by default), WaitForExitAsync throws
                    // OperationCanceledException while the caller's token is still uncancelled, so
                    // the bare catch turns it into null.
                    linked.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
                    await process.WaitForExitAsync(linked.Token);
                    // Caller cancellation that arrives just as the worker exits still ends in an
                    // exception rather than a result.
                    cancellation.ThrowIfCancellationRequested();
                    if (process.ExitCode is not 0)
                    {
                        result = null;
                    }
                    else
                    {
                        using var stream = File.OpenRead(Path.Combine(work, "preview.png"));
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole PNG during EndInit, so the stream and the folder
                        // can go away afterwards; Freeze lets the image be used from other
                        // threads.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(work, "page.json"), cancellation));
                        var width = json.RootElement.GetProperty("Width").GetDouble();
                        var height = json.RootElement.GetProperty("Height").GetDouble();
                        var pageCount = json.RootElement.GetProperty("PageCount").GetInt32();
                        // Rejects non-finite or non-positive sizes and any index outside the
                        // document: pageIndex 5 with PageCount 5 gives null.
                        result = !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || pageIndex < 0 || pageIndex >= pageCount
                            ? null
                            : new RenderedPage(image, new Size(width, height), pageCount);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch { result = null; }
        }
        finally
        {
            try
            {
                if (process is not null)
                {
                    // A worker still running after a timeout or cancellation is killed and
                    // awaited, so it releases its files before the folder is deleted.
                    try { if (!process.HasExited) { process.Kill(); await process.WaitForExitAsync(); } }
                    catch (InvalidOperationException) { }
                    finally { process.Dispose(); }
                }
            }
            finally
            {
                // Delete failures are ignored, so a folder can remain in the temp directory.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return result;
    }

    internal sealed record RenderedPage(BitmapImage Image, Size Size, int PageCount);
}
