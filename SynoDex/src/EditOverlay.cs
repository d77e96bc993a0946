using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SynoDex;

/// <summary>
/// One object added in Edit PDF, or one page mark. Placement is a fraction of the displayed page;
/// the look (Outline, NaturalSize in points and Preview) is made by BuildAppearance. The class is
/// kept by reference, so the editor's undo history holds clones.
/// </summary>
internal sealed class EditOverlay
{
    private static readonly ImageSource Blank = (ImageSource)new DrawingImage().GetAsFrozen();

    internal Guid Id { get; init; } = Guid.NewGuid();
    internal EditOverlayKind Kind { get; init; }
    internal int Page { get; init; }
    internal Rect Placement { get; set; }
    /// <summary>
    /// The text for Text and Date, the file name for Image and a label for the marks.
    /// </summary>
    internal string Content { get; set; } = "";
    internal double FontSize { get; set; } = 18;
    internal bool Bold { get; set; }
    internal bool Italic { get; set; }
    /// <summary>
    /// PNG or JPEG bytes, the only formats the save path draws.
    /// </summary>
    internal byte[]? ImageBytes { get; init; }
    internal bool IsText => Kind is EditOverlayKind.Text or EditOverlayKind.Date;
    internal Size NaturalSize { get; private set; }
    /// <summary>
    /// Lies inside 0,0 to NaturalSize; empty for an image, which is drawn from its bytes.
    /// </summary>
    internal Geometry Outline { get; private set; } = Geometry.Empty;
    /// <summary>
    /// Frozen, with bounds exactly 0,0 to NaturalSize, because it is stretched into the placement.
    /// </summary>
    internal ImageSource Preview { get; private set; } = Blank;

    /// <summary>
    /// Text kinds become glyph outlines in Arial, as FormAppearance writes form text, so the PDF
    /// needs no font. The checkmark and cross are their Segoe UI Symbol glyphs at FontSize. An image
    /// is decoded from its bytes; missing or unreadable bytes throw.
    /// </summary>
    internal void BuildAppearance()
    {
        if (Kind == EditOverlayKind.Image)
        {
            using MemoryStream stream = new(ImageBytes ?? throw new InvalidDataException("Choose a PNG or JPEG image."), false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder is not (PngBitmapDecoder or JpegBitmapDecoder)) throw new InvalidDataException("Choose a PNG or JPEG image.");
            var frame = decoder.Frames[0];
            // A pixel counts as one 96-dpi unit, so 800 x 600 pixels give 600 x 450 points.
            NaturalSize = new(frame.PixelWidth * 72.0 / 96, frame.PixelHeight * 72.0 / 96);
            Outline = Geometry.Empty;
            Preview = Freeze(new ImageDrawing(frame, new(NaturalSize)));
            return;
        }
        FormattedText text = new(IsText ? Content : Kind == EditOverlayKind.Checkmark ? "\u2713" : "\u2717", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            IsText ? new Typeface(new FontFamily("Arial"), Italic ? FontStyles.Italic : FontStyles.Normal, Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal) : new Typeface("Segoe UI Symbol"),
            FontSize, Brushes.Black, 1);
        // The box is the text's line box, widened by any glyph that overhangs it; the outline is
        // rebuilt shifted when a glyph reaches left of or above the origin. Empty text keeps a
        // 1-point box so sizes never divide by zero.
        Rect bounds = Rect.Union(new(0, 0, Math.Max(1, text.WidthIncludingTrailingWhitespace), Math.Max(1, text.Height)), text.BuildGeometry(default).Bounds);
        Geometry outline = text.BuildGeometry(new(-bounds.X, -bounds.Y));
        outline.Freeze();
        Outline = outline;
        NaturalSize = bounds.Size;
        DrawingGroup group = new();
        // The transparent rectangle pins the preview's bounds to the whole box.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(NaturalSize))));
        group.Children.Add(new GeometryDrawing(Brushes.Black, null, outline));
        Preview = Freeze(group);
    }

    private static ImageSource Freeze(Drawing drawing)
    {
        DrawingImage image = new(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Keeps the Id, so a replacement still matches its visual; the appearance parts are frozen and
    /// shared.
    /// </summary>
    internal EditOverlay Clone() => (EditOverlay)MemberwiseClone();

    public override string ToString() => IsText || Kind == EditOverlayKind.Image ? $"{Kind}: {Content.ReplaceLineEndings(" ")}" : Content;
}
