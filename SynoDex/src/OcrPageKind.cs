namespace SynoDex;

/// <summary>
/// How to treat one page for OCR, by what is on it rather than per-document
/// choice.
/// </summary>
internal enum OcrPageKind
{
    /// <summary>
    /// No text is shown on the page or its form XObjects; only these pages
    /// are recognized.
    /// </summary>
    Scanned,

    /// <summary>
    /// Text already present: OCR never silently rewrites or duplicates it.
    /// </summary>
    ExistingText,

    /// <summary>
    /// Classification failed for this page: skipped, and counted in the
    /// notice as uncertain.
    /// </summary>
    Unknown
}
