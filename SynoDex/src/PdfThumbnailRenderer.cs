/*
 * Renders one page of a PDF as a thumbnail through the isolated preview renderer, with a default
 * size limit of 208 pixels. A null render result becomes an InvalidDataException, so callers get
 * either a page or an error; RenderAsync returns only the page's image.
 */
using System.IO; using System.Threading; using System.Threading.Tasks;
namespace SynoDex;
internal static class PdfThumbnailRenderer
{
    internal static async Task<IsolatedPdfPreview.RenderedPage> RenderPageAsync(byte[] pdf, int index,
        CancellationToken cancellation = default, int maxPixels = 208)
        => await IsolatedPdfPreview.RenderPageAsync(pdf, index, cancellation, maxPixels: maxPixels)
            ?? throw new InvalidDataException("Preview unavailable for this PDF.");
    internal static async Task<System.Windows.Media.Imaging.BitmapImage> RenderAsync(byte[] pdf, int index,
        CancellationToken cancellation = default, int maxPixels = 208)
        => (await RenderPageAsync(pdf, index, cancellation, maxPixels)).Image;
}
