using System.Windows;

namespace SynoDex;

/// <summary>
/// Placement rules for boxes given as fractions of the displayed page, so every result lies inside
/// 0..1.
/// </summary>
internal static class EditPlacement
{
    private const double Minimum = 0.01;

    /// <summary>
    /// Keeps the top-left at location and shrinks the size uniformly until the box fits the page.
    /// A 0.5 x 0.2 box at 0.7,0.3 becomes 0.3 x 0.12.
    /// </summary>
    internal static Rect Fit(Point location, double width, double height)
    {
        double x = Math.Clamp(location.X, 0, 1), y = Math.Clamp(location.Y, 0, 1);
        double scale = Math.Min(1, Math.Min((1 - x) / width, (1 - y) / height));
        return new(x, y, width * scale, height * scale);
    }

    /// <summary>
    /// Keeps the size and puts the top-left at x, y, clamped so the box stays on the page.
    /// </summary>
    internal static Rect Move(Rect placement, double x, double y) =>
        new(Math.Clamp(x, 0, Math.Max(0, 1 - placement.Width)), Math.Clamp(y, 0, Math.Max(0, 1 - placement.Height)), placement.Width, placement.Height);

    /// <summary>
    /// Moves the bottom-right corner by a pointer delta in view units, keeping the top-left and the
    /// aspect. The axis that grows more wins: dragging 100 right on a 100-wide box doubles it. The
    /// shorter side stays at least 1% of the page, and the box never leaves the page.
    /// </summary>
    internal static Rect Resize(Rect placement, Size view, double dx, double dy)
    {
        double scale = 1 + Math.Max(dx / (placement.Width * view.Width), dy / (placement.Height * view.Height));
        scale = Math.Max(scale, Minimum / Math.Min(placement.Width, placement.Height));
        scale = Math.Min(scale, Math.Min((1 - placement.X) / placement.Width, (1 - placement.Y) / placement.Height));
        return new(placement.X, placement.Y, placement.Width * scale, placement.Height * scale);
    }
}
