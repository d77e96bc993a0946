/*
 * Holds the options for stamping a PDF with a text or image watermark, page numbers, and a
 * three-slot header and footer, each with its own page range. Validate throws
 * InvalidOperationException with a user-facing message when nothing is enabled, when required text
 * or image data is missing, or when values exceed fixed limits. Expand fills a template's
 * placeholders for one page, numbering only the selected pages.
 */
namespace SynoDex;
/// <summary>Watermark, optional header/footer, and page-number settings.</summary>
internal sealed record PdfMarkSettings
{
    internal bool Watermark { get; init; }
    internal bool ImageWatermark { get; init; }
    internal string WatermarkText { get; init; } = "CONFIDENTIAL";
    internal byte[]? ImageBytes { get; init; }
    internal double WatermarkFontSize { get; init; } = 48;
    internal double ImageWidth { get; init; } = 180;
    internal double Opacity { get; init; } = .25;
    internal double Rotation { get; init; } = -45;
    internal MarkPosition WatermarkPosition { get; init; } = MarkPosition.DiagonalCenter;
    internal MarkRange WatermarkRange { get; init; } = new("All pages", "");
    internal bool Numbers { get; init; }
    internal MarkRange NumberRange { get; init; } = new("All pages", "");
    internal string NumberFormat { get; init; } = "Page {page} of {total}";
    internal int StartNumber { get; init; } = 1;
    internal double NumberFontSize { get; init; } = 12;
    internal MarkPosition NumberPosition { get; init; } = MarkPosition.BottomCenter;
    internal bool HeaderFooter { get; init; }
    /// <summary>Three header tokens.</summary>
    internal string[] Headers { get; init; } = ["", "", ""];
    /// <summary>Three footer tokens.</summary>
    internal string[] Footers { get; init; } = ["", "", ""];
    internal MarkRange HeaderRange { get; init; } = new("All pages", "");
    internal double HeaderFontSize { get; init; } = 12;
    internal double Margin { get; init; } = 24;
    internal void Validate()
    {
        if (!Watermark && !Numbers && !HeaderFooter) throw new InvalidOperationException("Enable a watermark, page numbers, or header/footer first.");
        // Only the input matching the chosen watermark kind is required: ImageBytes when
        // ImageWatermark is set, otherwise non-blank WatermarkText.
        if (Watermark && (ImageWatermark ? ImageBytes is null : string.IsNullOrWhiteSpace(WatermarkText)))
            throw new InvalidOperationException(ImageWatermark ? "Choose a PNG or JPG watermark." : "Enter watermark text.");
        // Both arrays must keep exactly three slots, and at least one of the six entries must
        // contain non-whitespace text.
        if (HeaderFooter && (Headers.Length != 3 || Footers.Length != 3 || Headers.Concat(Footers).All(string.IsNullOrWhiteSpace)))
            throw new InvalidOperationException("Enter at least one header or footer.");
        if (Numbers && string.IsNullOrWhiteSpace(NumberFormat)) throw new InvalidOperationException("Enter a page-number format.");
        // Sizes, opacity, rotation and margin are checked even for features that are turned off.
        if (!Valid(WatermarkFontSize, 6, 300) || !Valid(NumberFontSize, 6, 72) || !Valid(HeaderFontSize, 6, 72)
            || !Valid(ImageWidth, 10, 2000) || !Valid(Margin, 8, 144) || !Valid(Opacity, .1, 1) || !Valid(Rotation, -180, 180))
            throw new InvalidOperationException("Use the displayed size, opacity, rotation and margin limits.");
        if (WatermarkText.Length > 500 || Headers.Concat(Footers).Any(value => value.Length > 300) || NumberFormat.Length > 300)
            throw new InvalidOperationException("Use shorter marking text (watermark: 500 characters; header/footer/format: 300).");
    }
    /// <summary>
    /// Bounds are inclusive, and NaN or infinity always fails, so 0.1 opacity passes and 0.09 does
    /// not.
    /// </summary>
    private static bool Valid(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    /// <summary>Expands a header, footer or page-number template. The numbered position counts only selected pages.</summary>
    internal string Expand(string template, int page, int total, int[] numberedPages, string filename, DateTime date)
    {
        // IndexOf gives -1 when numbering is off or the page is not listed, which selects the
        // fallback below.
        var index = Numbers ? Array.IndexOf(numberedPages, page) : -1;
        // The fallback page + 1 treats page as zero-based. For example, with numberedPages
        // [2,3,4], StartNumber 1 and page 3, index is 1, so the number is 2. The sum is done in
        // long so a large StartNumber cannot overflow.
        long number = index < 0 ? page + 1L : StartNumber + (long)index;
        // The file name is substituted last, so placeholder text inside it stays literal.
        return template.Replace("{page}", number.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{total}", total.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{date}", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{filename}", filename);
    }
}
