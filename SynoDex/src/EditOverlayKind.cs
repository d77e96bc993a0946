namespace SynoDex;

/// <summary>
/// The kind of manual change one overlay represents. Every kind shares the
/// same lifecycle: drawn, recorded as one undoable operation, and baked into
/// the PDF only at save.
/// </summary>
internal enum EditOverlayKind
{
    /// <summary>
    /// Free text block.
    /// </summary>
    Text,

    /// <summary>
    /// Image block. Its bytes are kept in <see cref="EditOverlay.ImageBytes"/>.
    /// </summary>
    Image,

    /// <summary>
    /// Date block: it starts as today's date (yyyy-MM-dd) and is edited as text.
    /// </summary>
    Date,

    /// <summary>
    /// Preset mark: a checkmark glyph.
    /// </summary>
    Checkmark,

    /// <summary>
    /// Preset mark: a cross glyph.
    /// </summary>
    Cross
}
