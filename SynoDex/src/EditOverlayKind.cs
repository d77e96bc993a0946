namespace SynoDex;

/// <summary>
/// The kind of manual change one overlay represents. Every kind shares the
/// same lifecycle: drawn, recorded as one undoable operation, persisted in
/// a session sidecar, and baked into the PDF only at save.
/// </summary>
internal enum EditOverlayKind
{
    /// <summary>
    /// Free text block. The only kind with in-canvas editing in this slice.
    /// </summary>
    Text,

    /// <summary>
    /// Image block. Bytes live in the image cache, keyed by <see
    /// cref="EditOverlay.ImageId"/>, so the overlay itself stays small.
    /// </summary>
    Image,

    /// <summary>
    /// Date block: its text is whatever the user's locale fills in, which
    /// only the shell knows, so the core takes explicit content in every
    /// overload.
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
