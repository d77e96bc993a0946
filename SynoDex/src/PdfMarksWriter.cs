using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SynoDex;

internal static class PdfMarksWriter
{
    /// <summary>
    /// Draws every mark onto a copy of the loaded bytes and writes it to output, which must differ
    /// from the source.
    /// </summary>
    internal static void Save(PdfMarksDocument document, string output, IReadOnlyList<PdfMark> marks)
    {
        PdfEditWriter.CheckOutput(document.Path, output);
        using MemoryStream input = new(document.Bytes);
        using PdfDocument pdf = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        foreach (IGrouping<int, PdfMark> group in marks.GroupBy(mark => mark.Page))
        {
            if (group.Key < 0 || group.Key >= pdf.PageCount)
                throw new InvalidOperationException("Invalid mark page.");
            PdfPage page = pdf.Pages[group.Key];
            using XGraphics graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            foreach (PdfMark mark in group)
            {
                XGraphicsState state = graphics.Save();
                // The placement maps the unit square onto the page, and the mark's own transform
                // maps its natural unit square (rotated) into the placement's.
                graphics.MultiplyTransform(PdfPagePlacement.CreateTransform(page, mark.Placement));
                var m = mark.Transform;
                graphics.MultiplyTransform(new XMatrix(m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY));
                PdfEditWriter.Draw(graphics, mark.Appearance, new XSolidBrush(XColor.FromArgb((int)Math.Round(mark.Opacity * 255), 0, 0, 0)));
                graphics.Restore(state);
            }
        }
        PdfEditWriter.SaveBeside(pdf, output);
    }
}
