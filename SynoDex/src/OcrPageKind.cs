namespace SynoDex;

/// <summary>
/// How to treat one page for OCR, by what is on it rather than per-document
/// choice (overview.md Section 3.20).
/// </summary>
internal enum OcrPageKind
{
    /// <summary>
    /// Embedded-image dominant with no usable text layer: carries the Scan
    /// badge, the pre-OCR content snapshot, and the browse chip.
    /// </summary>
    Scanned,

    /// <summary>
    /// Native text present (native session or reliable text layer): OCR
    /// never silently rewrites or duplicates it.
    /// </summary>
    ExistingText,

    /// <summary>
    /// Classification failed for this page: skipped, counted in the summary
    /// as classification-failed, and recoverable through the unclassifiable
    /// recovery prompt.
    /// </summary>
    Unknown
}
