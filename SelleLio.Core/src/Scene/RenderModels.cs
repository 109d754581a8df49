namespace SelleLio.Core.Scene;

/// <summary>
/// 视图到图像的仿射映射。<c>屏 = 图 * Scale + Offset</c>。
/// </summary>
public readonly record struct Viewport(
    int Width,
    int Height,
    double ScaleX,
    double ScaleY,
    double OffsetX,
    double OffsetY)
{
    /// <summary>按缩放倍数（均匀缩放）构造视口。</summary>
    public static Viewport ForScale(int imageWidth, int imageHeight, double scale)
    {
        int w = Math.Max(1, (int)Math.Round(imageWidth * scale));
        int h = Math.Max(1, (int)Math.Round(imageHeight * scale));
        // Scale is recomputed from the rounded size, so it can differ slightly from the requested
        // scale and may differ per axis. Example: a 101-pixel width at 0.5 rounds to 50 (banker's
        // rounding), giving ScaleX 0.495.
        return new Viewport(w, h, (double)w / imageWidth, (double)h / imageHeight, 0, 0);
    }

    /// <summary>按充满（Fill，以大者为准）或完整显示（以小者为准）铺开指定视口。</summary>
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

/// <summary>一帧渲染结果：若干颜色平面。</summary>
public sealed record RenderResult(int Width, int Height, float[][] Planes, int VisibleStars);
