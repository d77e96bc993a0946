using System.Windows;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SynoDex;

/// <summary>
/// Maps between PDF user space and placements given in fractions of the displayed page (x right,
/// y down from the displayed top-left), which is the CropBox clipped to the MediaBox, turned by
/// /Rotate.
/// </summary>
internal static class PdfPagePlacement
{
    internal static Size GetDisplaySize(PdfPage page)
    {
        var (width, height, rotate) = Geometry(page, out _);
        return rotate % 180 == 0 ? new Size(width, height) : new Size(height, width);
    }

    /// <summary>
    /// Maps the unit square onto the placement in XGraphics.FromPdfPage coordinates, which start at
    /// the top left of a MediaBox-high page, y down, and ignore /Rotate and the MediaBox origin.
    /// </summary>
    internal static XMatrix CreateTransform(PdfPage page, Rect placement)
    {
        if (placement.IsEmpty || !double.IsFinite(placement.X) || !double.IsFinite(placement.Y) ||
            !double.IsFinite(placement.Width) || !double.IsFinite(placement.Height) || placement.Width <= 0 || placement.Height <= 0 ||
            placement.X < 0 || placement.Y < 0 || placement.Right > 1.000001 || placement.Bottom > 1.000001)
            throw new InvalidOperationException("The placement lies outside the page.");
        XMatrix toPdf = ToPdf(page);
        double top = Math.Abs(page.MediaBox.Y2 - page.MediaBox.Y1);
        XPoint Map(double x, double y)
        {
            XPoint point = toPdf.Transform(new XPoint(placement.X + x * placement.Width, placement.Y + y * placement.Height));
            return new XPoint(point.X, top - point.Y);
        }
        XPoint origin = Map(0, 0), right = Map(1, 0), down = Map(0, 1);
        return new XMatrix(right.X - origin.X, right.Y - origin.Y, down.X - origin.X, down.Y - origin.Y, origin.X, origin.Y);
    }

    internal static Point FromPdfPoint(PdfPage page, double x, double y)
    {
        XMatrix matrix = ToPdf(page);
        matrix.Invert();
        XPoint point = matrix.Transform(new XPoint(x, y));
        return new Point(point.X, point.Y);
    }

    internal static Rect FromPdfRectangle(PdfPage page, PdfRectangle rectangle) =>
        new(FromPdfPoint(page, rectangle.X1, rectangle.Y1), FromPdfPoint(page, rectangle.X2, rectangle.Y2));

    /// <summary>
    /// Maps fractions of the displayed page to PDF user space. For /Rotate 90 the displayed
    /// top-left is the box's bottom-left, and displayed x runs up the page.
    /// </summary>
    private static XMatrix ToPdf(PdfPage page)
    {
        var (width, height, rotate) = Geometry(page, out XRect box);
        return rotate switch
        {
            0 => new XMatrix(width, 0, 0, -height, box.Left, box.Bottom),
            90 => new XMatrix(0, height, width, 0, box.Left, box.Top),
            180 => new XMatrix(-width, 0, 0, height, box.Right, box.Top),
            _ => new XMatrix(0, -height, -width, 0, box.Right, box.Bottom)
        };
    }

    /// <summary>
    /// The displayed box in user space (Top is its lower y, Bottom its upper y) and the rotation
    /// as 0, 90, 180 or 270.
    /// </summary>
    private static (double Width, double Height, int Rotate) Geometry(PdfPage page, out XRect box)
    {
        box = Normalize(page.MediaBox);
        // Reading CropBox on a page without one would add an empty CropBox to it.
        if (page.HasCropBox) box.Intersect(Normalize(page.CropBox));
        int rotate = (page.Rotate % 360 + 360) % 360;
        if (box.IsEmpty || !(box.Width > 0 && box.Height > 0 && double.IsFinite(box.Width) && double.IsFinite(box.Height)) || rotate % 90 != 0)
            throw new InvalidOperationException("This PDF page has unusable page geometry.");
        return (box.Width, box.Height, rotate);
    }

    private static XRect Normalize(PdfRectangle rectangle) =>
        new(new XPoint(rectangle.X1, rectangle.Y1), new XPoint(rectangle.X2, rectangle.Y2));
}
