/*
 * Loads a small thumbnail for one image file on demand, decoding on a worker thread. A static
 * semaphore shared by every entry allows at most two decodes at once. Release cancels any pending
 * load and drops the thumbnail, so a later LoadAsync starts over.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace SynoDex;

public sealed class ImagePdfEntry(string path) : INotifyPropertyChanged
{
    private static readonly SemaphoreSlim DecodeGate = new(2);
    private CancellationTokenSource? loading;
    public string FilePath { get; } = path;
    public string FileName => Path.GetFileName(FilePath);
    public string Details { get; private set; } = "JPG or PNG image";
    public string Status { get; private set; } = "Loading preview…";
    public BitmapImage? Thumbnail { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task LoadAsync()
    {
        // Returns at once if a thumbnail exists or a load is already running, so repeated calls
        // start no second decode.
        if (Thumbnail is not null || loading is not null) return;
        CancellationTokenSource cancellation = new();
        loading = cancellation;
        Status = "Loading preview…";
        Notify(nameof(Status));
        try
        {
            await DecodeGate.WaitAsync(cancellation.Token);
            try
            {
                (BitmapImage preview, int width, int height) = await Task.Run(() =>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    using FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Delayed creation reads only what is needed for the pixel sizes. The stream
                    // is then rewound so BitmapImage decodes from the start.
                    BitmapDecoder decoder = BitmapDecoder.Create(stream,
                        BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    int sourceWidth = decoder.Frames[0].PixelWidth;
                    int sourceHeight = decoder.Frames[0].PixelHeight;
                    stream.Position = 0;
                    BitmapImage image = new();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Caps the longer side at 208 pixels without enlarging small images. A 4000 ×
                    // 3000 image decodes 208 wide with its height scaled to match, while 100 × 50
                    // stays 100 wide.
                    if (sourceWidth >= sourceHeight) image.DecodePixelWidth = Math.Min(sourceWidth, 208);
                    else image.DecodePixelHeight = Math.Min(sourceHeight, 208);
                    image.StreamSource = stream;
                    image.EndInit();
                    // OnLoad caching reads the whole image before the stream is disposed. Freezing
                    // lets the bitmap made on the worker thread be used by the UI.
                    image.Freeze();
                    return (image, sourceWidth, sourceHeight);
                }, cancellation.Token);
                // Checks again after the await so a Release during decoding cannot put a thumbnail
                // back.
                cancellation.Token.ThrowIfCancellationRequested();
                Thumbnail = preview;
                Details = $"{width} × {height} pixels";
                Status = "";
                Notify(nameof(Thumbnail));
                Notify(nameof(Details));
                Notify(nameof(Status));
            }
            finally { DecodeGate.Release(); }
        }
        catch (OperationCanceledException) { return; }
        catch when (cancellation.IsCancellationRequested) { return; }
        catch
        {
            Status = "Preview unavailable";
            Notify(nameof(Status));
        }
        finally
        {
            // Clears loading only if it still holds this token, because Release may already have
            // cleared it and a newer load may own the field.
            if (ReferenceEquals(loading, cancellation)) loading = null;
            cancellation.Dispose();
        }
    }

    public void Release()
    {
        loading?.Cancel();
        loading = null;
        Thumbnail = null;
        Notify(nameof(Thumbnail));
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
}
