/*
 * Stamps edit overlays, either images or filled outlines, onto the pages of a copy of a PDF. Save
 * first makes sure the output is not the source. It then opens the source for modification and
 * maps a unit square onto each overlay's spot through PdfPagePlacement.CreateTransform, where Draw
 * paints the overlay. SaveBeside writes a temporary file in the output's folder and moves it over
 * the target. CreatePath turns a WPF outline into a PDFsharp path scaled into that unit square.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;
internal static class PdfEditWriter
{
    internal static void Save(string source, string output, IReadOnlyList<EditOverlay> objects)
    {
        CheckOutput(source, output);
        if (objects.Count == 0)
            throw new InvalidOperationException("Add an object before saving.");
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        // Grouping by page gives each page one XGraphics in append mode, drawn over the existing
        // content. A page index out of range aborts the whole save before anything is written.
        foreach (IGrouping<int, EditOverlay> group in objects.GroupBy(item => item.Page))
        {
            if (group.Key < 0 || group.Key >= document.PageCount)
                throw new InvalidOperationException("Invalid object page.");
            PdfPage page = document.Pages[group.Key];
            using XGraphics graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            foreach (EditOverlay item in group)
            {
                // Save and Restore keep one overlay's transform from stacking onto the next
                // overlay's.
                XGraphicsState state = graphics.Save();
                graphics.MultiplyTransform(PdfPagePlacement.CreateTransform(page, item.Placement));
                Draw(graphics, item, XBrushes.Black);
                graphics.Restore(state);
            }
        }
        SaveBeside(document, output);
    }

    /// <summary>
    /// Draws the item into the unit square: an image stretched over it, or its outline filled with
    /// brush.
    /// </summary>
    internal static void Draw(XGraphics graphics, EditOverlay item, XBrush brush)
    {
        if (item.Kind == EditOverlayKind.Image)
        {
            using MemoryStream stream = new(item.ImageBytes!);
            using XImage image = XImage.FromStream(stream);
            graphics.DrawImage(image, 0, 0, 1, 1);
        }
        else if (!item.Outline.IsEmpty())
            graphics.DrawPath(brush, CreatePath(item));
    }

    internal static void CheckOutput(string source, string output)
    {
        // Full paths are compared case-insensitively, so a.pdf and A.PDF in the same folder count
        // as the same file.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a different filename to keep the original PDF unchanged.");
    }

    internal static void SaveBeside(PdfDocument document, string output)
    {
        // The temporary name is unique and sits in the target's folder. If saving or moving fails,
        // the finally block deletes the leftover file.
        string temporaryPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!, $".synodex-{Guid.NewGuid():N}.pdf");
        try { document.Save(temporaryPath); File.Move(temporaryPath, output, true); }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    internal static XGraphicsPath CreatePath(EditOverlay item)
    {
        // Curves are flattened to lines at 0.01 tolerance, so only line and polyline segments need
        // handling below.
        var geometry = item.Outline.GetFlattenedPathGeometry(0.01, System.Windows.Media.ToleranceType.Absolute);
        XPoint Map(System.Windows.Point point)
        {
            point = geometry.Transform?.Transform(point) ?? point;
            // Dividing by NaturalSize lands points in the unit square: (50, 20) in a 100 × 40
            // outline maps to (0.5, 0.5).
            return new(point.X / item.NaturalSize.Width, point.Y / item.NaturalSize.Height);
        }
        // The WPF fill rule carries over: EvenOdd becomes Alternate, and anything else becomes
        // Winding.
        XGraphicsPath path = new() { FillMode = geometry.FillRule == System.Windows.Media.FillRule.EvenOdd ? XFillMode.Alternate : XFillMode.Winding };
        foreach (var figure in geometry.Figures)
        {
            path.StartFigure();
            XPoint current = Map(figure.StartPoint);
            foreach (var segment in figure.Segments)
            {
                if (segment is System.Windows.Media.PolyLineSegment polyLine)
                    foreach (System.Windows.Point point in polyLine.Points)
                    { XPoint next = Map(point); path.AddLine(current, next); current = next; }
                else if (segment is System.Windows.Media.LineSegment line)
                { XPoint next = Map(line.Point); path.AddLine(current, next); current = next; }
            }
            if (figure.IsClosed) path.CloseFigure();
        }
        return path;
    }
}
