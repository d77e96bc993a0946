using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SynoDex;

/// <summary>
/// A row in the merge list whose page count and thumbnail fill in later, with each change raised
/// through PropertyChanged.
/// </summary>
public sealed class MergePdfEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by all entries, so only one file is read and rendered at a time when many are added
    /// together.
    /// </summary>
    private static readonly SemaphoreSlim PreviewGate = new(1);
    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public string PageCountText { get; private set; } = "Reading page count…";
    public BitmapImage? Thumbnail { get; private set; }
    public string PreviewStatus { get; private set; } = "Loading preview…";
    public event PropertyChangedEventHandler? PropertyChanged;

    public MergePdfEntry(string filePath) => FilePath = filePath;

    public async Task LoadPreviewAsync()
    {
        await PreviewGate.WaitAsync();
        try
        {
            try
            {
                var pages = await Task.Run(() =>
                {
                    using var doc = PdfReader.Open(FilePath, PdfDocumentOpenMode.Import);
                    return doc.PageCount;
                });
                PageCountText = pages == 1 ? "1 page" : $"{pages} pages";
                Notify(nameof(PageCountText));
            }
            catch { PageCountText = "Page count unavailable"; Notify(nameof(PageCountText)); }
            var image = await PdfThumbnailRenderer.RenderAsync(await File.ReadAllBytesAsync(FilePath));
            Thumbnail = image; PreviewStatus = ""; Notify(nameof(Thumbnail));
        }
        catch { PreviewStatus = "Preview unavailable — the file can still be removed or merged."; }
        finally { Notify(nameof(PreviewStatus)); PreviewGate.Release(); }
    }
    private void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
}
