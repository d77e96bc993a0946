/*
 * Works out where watermarks, page numbers, headers and footers sit on each PDF page, producing
 * PdfMark records with page-relative placement, a normalized transform and a frozen preview.
 * MarkRange turns a mode and range text into sorted zero-based page indices. Build resolves each
 * enabled feature's pages once, then walks the pages in order: headers and footers first, then
 * page numbers stacked beside them, then the watermark fitted into the space left between. Place
 * is a local function that reads the loop's current page and size and appends to the shared result
 * list, so it only makes sense inside the loop.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoDex;

internal sealed record MarkRange(string Mode = "All pages", string Text = "")
{
    /// <summary>
    /// Any mode other than the two named ones parses Text as comma-separated one-based pages or
    /// ranges; with count 6, "1-3,5,2" yields [0,1,2,4], because the SortedSet drops duplicates and
    /// sorts. An empty part such as in "1,,2", or "3-5-7", throws.
    /// </summary>
    internal int[] Resolve(int count, int current) => Mode == "All pages" ? [.. Enumerable.Range(0, count)] : Mode == "Current page" ? current >= 0 && current < count ? [current] : throw new InvalidOperationException("Choose a PDF page first.") : Text.Split(',').Aggregate(new SortedSet<int>(), (pages, part) =>
    {
        var bounds = part.Trim().Split('-');
        if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out var first) || first < 1 || first > count) throw new InvalidOperationException($"Enter a page range from 1 to {count}, for example 1-3,5.");
        var last = first;
        // last starts equal to first, so "5" adds only index 4; a reversed range like "5-3" is
        // rejected.
        if (bounds.Length == 2 && (!int.TryParse(bounds[1], out last) || last < first || last > count)) throw new InvalidOperationException($"Enter a page range from 1 to {count}, for example 1-3,5.");
        for (var page = first; page <= last; page++) pages.Add(page - 1);
        return pages;
    }) is { Count: > 0 } result ? [.. result] : throw new InvalidOperationException("Select at least one page.");
}

/// <summary>
/// Placement holds fractions of the page width and height; Transform maps the appearance's unit
/// square into the unit box of Placement.
/// </summary>
internal sealed record PdfMark(int Page, Rect Placement, EditOverlay Appearance, Matrix Transform, ImageSource Preview, double Opacity, string Label);

internal static class PdfMarkLayout
{
    internal static List<PdfMark> Build(Size[] sizes, PdfMarkSettings settings, int current, string filename, DateTime date)
    {
        settings.Validate();
        // Disabled features get empty arrays, so the Contains checks below are simply false.
        var watermarkPages = settings.Watermark ? settings.WatermarkRange.Resolve(sizes.Length, current) : [];
        var numberedPages = settings.Numbers ? settings.NumberRange.Resolve(sizes.Length, current) : [];
        var headerFooterPages = settings.HeaderFooter ? settings.HeaderRange.Resolve(sizes.Length, current) : [];
        var result = new List<PdfMark>();
        EditOverlay? watermark = settings.Watermark ? settings.ImageWatermark
            ? new() { Kind = EditOverlayKind.Image, ImageBytes = WithOpacity(settings.ImageBytes, settings.Opacity) }
            : Text(settings.WatermarkText, settings.WatermarkFontSize) : null;
        // Only the image case needs this call, since Text already builds its appearance.
        if (settings.Watermark && settings.ImageWatermark) watermark!.BuildAppearance();
        // Declared outside the loop so Place can capture the current page and size.
        int page;
        Size size;
        for (page = 0; page < sizes.Length; page++)
        {
            size = sizes[page];
            // The margin is capped at an eighth of the shorter side: a margin of 72 on a 400x300
            // page becomes 37.5, so the usable area cannot collapse.
            var margin = Math.Min(settings.Margin, Math.Min(size.Width, size.Height) / 8);
            var area = new Rect(margin, margin, size.Width - 2 * margin, size.Height - 2 * margin);
            double topUsed = 0, bottomUsed = 0;
            var markHeight = Math.Min(settings.HeaderFontSize * 1.7 + 4, (size.Height - 2 * margin) / 6);
            if (headerFooterPages.Contains(page))
            {
                // The three columns are left, centre and right, and the column index doubles as
                // the alignment code 0, 1 or 2.
                var cell = area.Width / 3;
                for (var column = 0; column < 3; column++)
                {
                    if (!string.IsNullOrWhiteSpace(settings.Headers[column]))
                    {
                        // topUsed is assigned rather than added, because all three columns share
                        // one row; the extra 6 is the gap before the next mark.
                        Place(Text(Expand(settings.Headers[column], page), settings.HeaderFontSize), new(margin + column * cell, margin, cell - 4, markHeight), column, 0, 1, "Header"); topUsed = markHeight + 6;
                    }
                    if (!string.IsNullOrWhiteSpace(settings.Footers[column]))
                    {
                        Place(Text(Expand(settings.Footers[column], page), settings.HeaderFontSize), new(margin + column * cell, size.Height - margin - markHeight, cell - 4, markHeight), column, 0, 1, "Footer"); bottomUsed = markHeight + 6;
                    }
                }
            }
            if (numberedPages.Contains(page))
            {
                var top = settings.NumberPosition is MarkPosition.TopLeft or MarkPosition.TopCenter or MarkPosition.TopRight;
                var h = Math.Min(settings.NumberFontSize * 1.7 + 4, (size.Height - 2 * margin) / 6);
                // Numbers stack inside any header or footer row: with margin 36, a footer row of
                // 20 and h 15 on an 800-high page, y is 800-36-26-15 = 723.
                var y = top ? margin + topUsed : size.Height - margin - bottomUsed - h;
                Place(Text(Expand(settings.NumberFormat, page), settings.NumberFontSize), new(margin, y, area.Width, h), Align(settings.NumberPosition), 0, 1, "Page number");
                if (top) topUsed += h + 6; else bottomUsed += h + 6;
            }
            if (watermarkPages.Contains(page))
            {
                // The watermark gets whatever height the header, footer and number rows leave,
                // kept at least 1 so fitting never divides by zero.
                var watermarkArea = new Rect(margin, margin + topUsed, area.Width, Math.Max(1, size.Height - 2 * margin - topUsed - bottomUsed));
                // An image is scaled to the requested width; text keeps scale 1, so Place may
                // shrink it but never enlarges it.
                var scale = settings.ImageWatermark ? settings.ImageWidth / watermark!.NaturalSize.Width : 1;
                // Image opacity is already baked into the pixels, so passing 1 avoids applying it
                // twice.
                Place(watermark!, watermarkArea, Align(settings.WatermarkPosition), settings.Rotation, settings.ImageWatermark ? 1 : settings.Opacity, "Watermark", scale, settings.WatermarkPosition);
            }
        }
        return result;

        string Expand(string text, int pageIndex) => settings.Expand(text, pageIndex, sizes.Length, numberedPages, filename, date);

        void Place(EditOverlay appearance, Rect area, int align, double angle, double opacity, string label, double scale = 1, MarkPosition? position = null)
        {
            var m = Matrix.Identity;
            var natural = appearance.NaturalSize;
            // Rotating about the centre and then shifting by the rotated bounds puts the box at
            // the origin; a 100x20 text at 90 degrees becomes a 20x100 box.
            m.RotateAt(angle, natural.Width / 2, natural.Height / 2);
            var rotated = Rect.Transform(new(default, natural), m);
            m.Translate(-rotated.X, -rotated.Y);
            // fit is the smaller of the requested scale and the scale that fits the area in both
            // directions.
            var fit = Math.Min(scale, Math.Min(area.Width / rotated.Width, area.Height / rotated.Height));
            var w = rotated.Width * fit;
            var h = rotated.Height * fit;
            var x = align == 0 ? area.Left : align == 2 ? area.Right - w : area.Left + (area.Width - w) / 2;
            // Headers, footers and numbers pass no position, so they are centred vertically in
            // their row.
            var y = position is MarkPosition.TopLeft or MarkPosition.TopCenter or MarkPosition.TopRight ? area.Top : position is MarkPosition.BottomLeft or MarkPosition.BottomCenter or MarkPosition.BottomRight ? area.Bottom - h : area.Top + (area.Height - h) / 2;
            var group = new DrawingGroup();
            // The transparent rectangle makes the drawing's bounds the full rotated box, so the
            // image is not cropped to the visible content.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(0, 0, rotated.Width, rotated.Height))));
            var content = new DrawingGroup { Transform = new MatrixTransform(m), Opacity = opacity };
            content.Children.Add(new ImageDrawing(appearance.Preview, new(default, natural)));
            group.Children.Add(content);
            group.Freeze();
            var drawing = new DrawingImage(group);
            drawing.Freeze();
            // Maps a point given as fractions of the natural size to fractions of the rotated box;
            // three such points define the affine Transform.
            Point Normal(double u, double v)
            {
                var p = m.Transform(new Point(u * natural.Width, v * natural.Height));
                return new(p.X / rotated.Width, p.Y / rotated.Height);
            }
            var origin = Normal(0, 0);
            var across = Normal(1, 0);
            var down = Normal(0, 1);
            result.Add(new(page, new(x / size.Width, y / size.Height, w / size.Width, h / size.Height), appearance, new(across.X - origin.X, across.Y - origin.Y, down.X - origin.X, down.Y - origin.Y, origin.X, origin.Y), drawing, opacity, label));
        }
    }

    private static int Align(MarkPosition position) => position switch { MarkPosition.TopLeft or MarkPosition.BottomLeft => 0, MarkPosition.TopRight or MarkPosition.BottomRight => 2, _ => 1 };

    private static EditOverlay Text(string text, double size)
    {
        EditOverlay overlay = new() { Kind = EditOverlayKind.Text, Content = text, FontSize = size };
        overlay.BuildAppearance();
        return overlay;
    }

    private static byte[] WithOpacity(byte[] bytes, double opacity)
    {
        using MemoryStream input = new(bytes);
        var source = new FormatConvertedBitmap(BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        // The pixel count is multiplied as a long so very large images hit this limit instead of
        // overflowing.
        if (source.PixelWidth * (long)source.PixelHeight > 40000000) throw new InvalidOperationException("Choose a watermark image smaller than 40 megapixels.");
        var stride = checked(source.PixelWidth * 4);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        // Each alpha byte at offset 3 of every Bgra32 pixel is scaled, so 0.5 turns 255 into 128.
        for (var alpha = 3; alpha < pixels.Length; alpha += 4) pixels[alpha] = (byte)Math.Round(pixels[alpha] * opacity);
        var bitmap = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream output = new();
        encoder.Save(output);
        return output.ToArray();
    }
}
