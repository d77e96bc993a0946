namespace SynoDex;

/// <summary>
/// Where a mark is placed on the page.
/// </summary>
internal enum MarkPosition
{
    Center,
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    /// <summary>
    /// Unlike the other positions, this one is set diagonally across the page.
    /// </summary>
    DiagonalCenter
}
