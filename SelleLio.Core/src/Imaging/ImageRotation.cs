namespace SelleLio.Core.Imaging;

/// <summary>
/// Quarter-turn rotation of image coordinates (clockwise as displayed, y pointing down). Points use
/// continuous pixel coordinates: pixel (i, j) covers [i, i+1) × [j, j+1).
/// </summary>
public static class ImageRotation
{
    /// <summary>Quarter turns reduced to 0..3; negative turns count back (−1 gives 3).</summary>
    public static int Normalize(int quarterTurns) => ((quarterTurns % 4) + 4) % 4;

    /// <summary>Width and height of a w×h image after the turn.</summary>
    public static (int, int) RotatedSize(int width, int height, int quarterTurns) =>
        Normalize(quarterTurns) % 2 == 0 ? (width, height) : (height, width);

    /// <summary>A point of a w×h image to the same point of the image turned by the quarter turns.</summary>
    public static (double, double) Forward(double x, double y, int width, int height, int quarterTurns) =>
        Normalize(quarterTurns) switch
        {
            // Clockwise: the top-left corner goes to the top-right, whose x is the old height.
            1 => (height - y, x),
            2 => (width - x, height - y),
            3 => (y, width - x),
            _ => (x, y),
        };

    /// <summary>A displacement turned by the quarter turns (no origin, so no image size).</summary>
    public static (double, double) ForwardVector(double dx, double dy, int quarterTurns) =>
        Normalize(quarterTurns) switch
        {
            1 => (-dy, dx),
            2 => (-dx, -dy),
            3 => (dy, -dx),
            _ => (dx, dy),
        };
}
