namespace SelleLio.Core.Scene;

/// <summary>
/// Affine mapping from the image to the view: <c>screen = image * Scale + Offset</c>.
/// </summary>
public readonly record struct Viewport(
    int Width,
    int Height,
    double ScaleX,
    double ScaleY,
    double OffsetX,
    double OffsetY)
{
    /// <summary>Viewport for a scale factor (uniform scaling).</summary>
    public static Viewport ForScale(int imageWidth, int imageHeight, double scale)
    {
        int w = Math.Max(1, (int)Math.Round(imageWidth * scale));
        int h = Math.Max(1, (int)Math.Round(imageHeight * scale));
        // Scale is recomputed from the rounded size, so it can differ slightly from the requested
        // scale and may differ per axis. Example: a 101-pixel width at 0.5 rounds to 50 (banker's
        // rounding), giving ScaleX 0.495.
        return new Viewport(w, h, (double)w / imageWidth, (double)h / imageHeight, 0, 0);
    }

    /// <summary>Lays the image into the given viewport, filling it (Fill, the larger ratio) or shown whole (the smaller).</summary>
    public static Viewport ForFrame(int imageWidth, int imageHeight, int width, int height, FrameFit fit)
    {
        double sx = (double)width / imageWidth;
        double sy = (double)height / imageHeight;
        // Fill takes the larger ratio so the image covers the frame and overflow is cropped;
        // otherwise the smaller ratio shows it whole with margins.
        double scale = fit == FrameFit.Fill ? Math.Max(sx, sy) : Math.Min(sx, sy);
        // Centres the scaled image; the offset is negative when Fill overflows.
        double offX = width / 2.0 - imageWidth / 2.0 * scale;
        double offY = height / 2.0 - imageHeight / 2.0 * scale;
        return new Viewport(width, height, scale, scale, offX, offY);
    }
}

/// <summary>One rendered frame: its colour planes.</summary>
public sealed record RenderResult(int Width, int Height, float[][] Planes, int VisibleStars);
