/*
 * Builds a stack of images from a source image, each level a 2x2 box-averaged half of the one
 * before, and samples any level bilinearly. A renderer picks the level that matches its scale with
 * LevelFor and then reads values with Sample. Level 0 holds the source's own planes, and all
 * levels are built once in the constructor.
 */
using SelleLio.Core.Imaging;

namespace SelleLio.Core.Scene;

public sealed class BackgroundPyramid
{
    // Each level halves the previous one.
    public BackgroundPyramid(AstroImage image)
    {
        Source = image;
        var levels = new List<Level> { new(image.Width, image.Height, image.Planes) };
        // Halving continues while both sides are at least 32, so the smallest level has a side
        // below 32; e.g. 100x80 gives 100x80, 50x40, 25x20.
        while (levels[^1].Width >= 32 && levels[^1].Height >= 32)
            levels.Add(Halve(levels[^1]));
        Levels = levels;
    }

    public AstroImage Source { get; }
    public int Width => Source.Width;
    public int Height => Source.Height;
    public int Channels => Source.Channels;
    public IReadOnlyList<Level> Levels { get; }

    // 2x2 averaging of each plane.
    private static Level Halve(Level l)
    {
        // Integer division drops an odd last row or column of the larger level.
        int w = l.Width / 2, h = l.Height / 2;
        var planes = new float[l.Planes.Length][];
        for (int c = 0; c < planes.Length; c++)
        {
            var src = l.Planes[c];
            var dst = planes[c] = new float[w * h];
            Parallel.For(0, h, y =>
            {
                int r0 = 2 * y * l.Width, r1 = r0 + l.Width;
                for (int x = 0; x < w; x++)
                    dst[y * w + x] = 0.25f
                        * (src[r0 + 2 * x] + src[r0 + 2 * x + 1]
                           + src[r1 + 2 * x] + src[r1 + 2 * x + 1]);
            });
        }
        return new Level(w, h, planes);
    }

    // Level so that one output pixel covers about one source texel.
    public int LevelFor(double sourcePixelsPerOutputPixel) =>
        sourcePixelsPerOutputPixel <= 1
            ? 0
            : Math.Clamp((int)Math.Floor(Math.Log2(sourcePixelsPerOutputPixel)),
                0, Levels.Count - 1);

    // Bilinear sample at level coordinates (texel centers).
    public float Sample(int level, int channel, double x, double y)
    {
        var lv = Levels[level];
        // Source pixel coordinates are divided by 2^level, then shifted by half a texel so
        // integers land on texel centers; at level 1, x = 10 gives lx = 4.5, x0 = 4, fx = 0.5.
        double scale = 1.0 / (1 << level);
        double lx = x * scale - 0.5, ly = y * scale - 0.5;
        // Points more than half a texel outside the level read as 0; within that margin the
        // clamped indices below repeat the edge texels.
        if (lx < -0.5 || ly < -0.5 || lx > lv.Width - 0.5 || ly > lv.Height - 0.5)
            return 0f;
        int x0 = (int)Math.Floor(lx), y0 = (int)Math.Floor(ly);
        float fx = (float)(lx - x0), fy = (float)(ly - y0);
        int ax = Math.Clamp(x0, 0, lv.Width - 1), bx = Math.Clamp(x0 + 1, 0, lv.Width - 1);
        int ay = Math.Clamp(y0, 0, lv.Height - 1), by = Math.Clamp(y0 + 1, 0, lv.Height - 1);
        // A channel beyond the stored planes reads the last plane.
        float[] p = lv.Planes[Math.Min(channel, lv.Planes.Length - 1)];
        float top = p[ay * lv.Width + ax] + (p[ay * lv.Width + bx] - p[ay * lv.Width + ax]) * fx;
        float bot = p[by * lv.Width + ax] + (p[by * lv.Width + bx] - p[by * lv.Width + ax]) * fx;
        return top + (bot - top) * fy;
    }

    // Width/Height/Planes in a Level refer to the background pyramid level.
    public sealed record Level(int Width, int Height, float[][] Planes);
}
