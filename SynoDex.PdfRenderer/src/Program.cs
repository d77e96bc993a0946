/*
 * Renders one page of a PDF to a PNG inside a worker process that is given a transfer directory
 * and the parent's process id. It reads page.txt and pixels.txt from that directory, renders that
 * page of source.pdf so its longer side matches the requested pixel count, and writes preview.png
 * and page.json. A watchdog kills the process if the parent exits or 35 seconds pass before the
 * work ends. The exit code is 0 on success and 1 for bad arguments, invalid requests or any
 * exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SynoDex.PdfRenderer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exactly the flag, the transfer directory and a numeric parent id are accepted; anything
        // else exits with 1 before any file is read.
        if (args.Length != 3 || args[0] != "--pdf-preview-worker" || !int.TryParse(args[2], out var parentPid))
            return 1;

        try
        {
            using var parent = Process.GetProcessById(parentPid);
            using var finished = new CancellationTokenSource();
            var watchdog = Task.Run(async () =>
            {
                try
                {
                    await Task.WhenAny(
                        parent.WaitForExitAsync(finished.Token),
                        Task.Delay(TimeSpan.FromSeconds(35), finished.Token)).ConfigureAwait(false);
                    // If finished was cancelled, the work ended on its own; otherwise the parent
                    // exited or the deadline passed, so the process kills itself.
                    if (!finished.IsCancellationRequested)
                        Process.GetCurrentProcess().Kill();
                }
                catch (OperationCanceledException)
                {
                }
            });
            try
            {
                var transferRoot = Path.GetFullPath(args[1]);
                var requestedPage = int.Parse(
                    await File.ReadAllTextAsync(Path.Combine(transferRoot, "page.txt")).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
                var requestedPixels = int.Parse(
                    await File.ReadAllTextAsync(Path.Combine(transferRoot, "pixels.txt")).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
                // Both requested values are checked before the PDF is opened, so a bad request fails without
                // loading the document.
                if (requestedPixels is < 208 or > 6000
                    || requestedPage < 0)
                {
                    return 1;
                }

                var file = await StorageFile.GetFileFromPathAsync(Path.Combine(transferRoot, "source.pdf"));
                var document = await PdfDocument.LoadFromFileAsync(file);
                if (requestedPage >= document.PageCount)
                    return 1;

                using var page = document.GetPage((uint)requestedPage);
                var width = page.Size.Width;
                var height = page.Size.Height;
                if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
                    return 1;
                // The scale fits the longer side to requestedPixels: a 612 by 792 page at 1000
                // pixels gives a scale of about 1.263, so the output is 773 by 1000.
                var scale = requestedPixels / Math.Max(width, height);
                using var memory = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(memory, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, Math.Round(width * scale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Round(height * scale))
                });
                memory.Seek(0);
                using (var source = memory.AsStreamForRead())
                using (var destination = File.Create(Path.Combine(transferRoot, "preview.png")))
                    await source.CopyToAsync(destination).ConfigureAwait(false);
                await File.WriteAllTextAsync(
                    Path.Combine(transferRoot, "page.json"),
                    JsonSerializer.Serialize(new { Width = width, Height = height, PageCount = document.PageCount })).ConfigureAwait(false);
                // Keeps the document reachable until the page has been rendered and its data
                // written.
                GC.KeepAlive(document);
                return 0;
            }
            finally
            {
                // Cancelling before the watchdog is awaited stops it from killing the process, so
                // Main returns its own code, including from the early returns of 1.
                finished.Cancel();
                await watchdog;
            }
        }
        catch
        {
            return 1;
        }
    }
}
