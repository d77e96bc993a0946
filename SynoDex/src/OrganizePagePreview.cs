/*
 * Represents one page thumbnail for data binding, loading it on demand and raising change
 * notifications for Thumbnail, Status and Rotation. LoadAsync rereads the PDF and renders a
 * 208-pixel thumbnail, and Release cancels any load in progress and drops the image so it can be
 * loaded again later.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace SynoDex;

public sealed class OrganizePagePreview : INotifyPropertyChanged
{
    private readonly string path;
    private CancellationTokenSource? loading;
    public int PageIndex { get; }
    public string Label => $"Page {PageIndex + 1}";
    public BitmapImage? Thumbnail { get; private set; }
    public string Status { get; private set; } = "Loading preview…";
    public int Rotation { get; private set; }
    public string RotationText => Rotation == 0 ? "" : $"Rotate {Rotation}°";
    public event PropertyChangedEventHandler? PropertyChanged;

    public OrganizePagePreview(string path, int pageIndex)
    {
        this.path = path;
        PageIndex = pageIndex;
    }

    public void SetRotation(int rotation)
    {
        Rotation = rotation;
        Notify(nameof(Rotation));
        Notify(nameof(RotationText));
    }

    public async Task LoadAsync()
    {
        // An existing thumbnail or a load already in progress makes repeated calls return at once.
        if (Thumbnail is not null || loading is not null) return;
        var cancellation = new CancellationTokenSource();
        loading = cancellation;
        Status = "Loading preview…";
        Notify(nameof(Status));
        try
        {
            BitmapImage? image = await PdfThumbnailRenderer.RenderAsync(
                await File.ReadAllBytesAsync(path, cancellation.Token), PageIndex, cancellation.Token, 208);
            // Release may have cancelled while the render was running; this check keeps a released
            // page from getting its thumbnail back.
            cancellation.Token.ThrowIfCancellationRequested();
            Thumbnail = image;
            Status = "";
            Notify(nameof(Thumbnail));
            Notify(nameof(Status));
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Errors that follow a cancellation leave Status unchanged instead of reporting a
            // failure.
            if (cancellation.IsCancellationRequested) return;
            Status = "Preview unavailable";
            Notify(nameof(Status));
        }
        finally
        {
            // The field is cleared only if it still holds this load's source, so a newer load
            // started after Release keeps its own token.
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

    private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
