/*
 * Renders a star scene through a camera into one float plane per background channel. The public
 * entry resolves a viewport, may raise the camera zoom so a rolled frame stays inside the scene
 * data, and fills the planes with a mip-sampled background. It then projects stars into splats and
 * adds each as a Gaussian or Moffat profile. PrepareStars fixes each splat's width and clipped
 * pixel box up front, so DrawStars can split the image into row bands and let each parallel band
 * sum every overlapping splat without sharing pixels. The result carries the planes and the number
 * of splats that survived culling.
 */
using SelleLio.Core.Imaging;

namespace SelleLio.Core.Scene;

public static class SceneRenderer
{
    /// <summary>
    /// Builds the viewport from the scene's own width and height at a uniform scale, then defers to
    /// the viewport overload.
    /// </summary>
    public static RenderResult Render(StarScene scene, Camera cam, double scale,
        RenderOptions? options = null, CancellationToken ct = default)
        => Render(scene, cam, Viewport.ForScale(scene.Width, scene.Height, scale), options, ct);

    public static RenderResult Render(StarScene scene, Camera cam, Viewport vp,
        RenderOptions? options = null, CancellationToken ct = default)
    {
        options ??= new RenderOptions();
        // Roll coverage adjusts the camera before anything is drawn, so the background and the
        // stars share the same zoom.
        if (options.CoverRoll) cam = CoverRoll(scene, cam, vp);
        int outW = vp.Width, outH = vp.Height;
        double sx = vp.ScaleX, sy = vp.ScaleY;
        double ox = vp.OffsetX, oy = vp.OffsetY;
        int channels = scene.Background.Channels;
        var planes = new float[channels][];
        // Planes start at zero, so with the background disabled the stars are added onto black.
        for (int c = 0; c < channels; c++) planes[c] = new float[outW * outH];

        // The background must come first: it assigns pixel values, while the star pass adds onto
        // them with +=.
        if (options.DrawBackground)
            DrawBackground(scene, cam, planes, outW, outH, sx, sy, ox, oy,
                options.Trilinear, options.BackgroundTone, ct);

        int stars = 0;
        if (options.DrawStars)
        {
            // The geometric mean of the two axis scales sets a single star-width scale when the
            // scale is anisotropic.
            var splats = PrepareStars(scene, cam, options, outW, outH,
                Math.Sqrt(sx * sy), sx, sy, ox, oy);
            // Counts only splats kept after depth and off-screen culling.
            stars = splats.Count;
            DrawStars(splats, options, planes, outW, outH, channels, ct);
        }

        return new RenderResult(outW, outH, planes, stars);
    }

    /// <summary>
    /// Camera zoomed in just enough that the rolled frame stays within the scene's data.
    /// A rolled frame is a rotated axis-aligned rectangle, so the minimal zoom-in factor has a
    /// closed form per dimension; the larger one is used.
    /// </summary>
    public static Camera CoverRoll(StarScene scene, Camera cam, Viewport vp)
    {
        // Zero roll needs no coverage correction, so the camera is returned unchanged.
        if (cam.Roll == 0) return cam;
        double amp = scene.BackgroundMagnification(cam);
        double cx = vp.Width / 2.0, cy = vp.Height / 2.0;
        // frame half-extents at Zoom = 1
        double halfWidth = scene.Width * vp.ScaleX / 2.0 * amp;
        double halfHeight = scene.Height * vp.ScaleY / 2.0 * amp;
        double c = Math.Abs(Math.Cos(cam.Roll)), s = Math.Abs(Math.Sin(cam.Roll));
        // Each term is a half-extent of the rotated frame projected onto a scene axis, divided by
        // the half-extent the data gives at zoom 1. For a square frame with cx = cy = halfWidth =
        // halfHeight at a 45° roll, c = s ≈ 0.707, so kFrame ≈ 1.414.
        double kFrame = Math.Max((cx * c + cy * s) / halfWidth, (cx * s + cy * c) / halfHeight);
        // Measures how far the unrolled frame already exceeds the data, floored at 1, so only the
        // extra demand caused by roll is applied.
        double kTexture = Math.Max(1.0, Math.Max(cx / halfWidth, cy / halfHeight));
        double factor = kFrame / kTexture;
        // Zoom is only ever increased; a factor at or below 1 leaves the camera as is.
        if (factor <= 1) return cam;
        return cam with { Zoom = cam.Zoom * factor };
    }

    private static void DrawBackground(StarScene scene, Camera cam, float[][] planes,
        int outW, int outH, double sx, double sy, double ox, double oy, bool trilinear,
        BackgroundTone? tone, CancellationToken ct)
    {
        var bg = scene.Background;
        // uniform background magnification for the current camera
        double amp = scene.BackgroundMagnification(cam);
        // base level from one output pixel of detail
        double pixelsPerTexel = 1.0 / (Math.Min(sx, sy) * amp);
        int level = bg.LevelFor(pixelsPerTexel);
        float blend = 0f;
        // Blending applies only when minifying and a coarser level exists. For example, 3 texels
        // per pixel at level 1 gives log2(3) - 1 ≈ 0.585 weight on level 2.
        if (trilinear && pixelsPerTexel > 1.0 && level < bg.Levels.Count - 1)
            blend = (float)Math.Clamp(Math.Log2(pixelsPerTexel) - level, 0, 1);

        // Maps the centres of pixels (0,0), (1,0) and (0,1) into background space. The per-pixel
        // steps below then treat the mapping as affine, so every other pixel is reached by linear
        // stepping.
        var (qx0, qy0) = scene.BackgroundSource((0.5 - ox) / sx, (0.5 - oy) / sy, cam);
        var (qux, quy) = scene.BackgroundSource((1.5 - ox) / sx, (0.5 - oy) / sy, cam);
        var (qvx, qvy) = scene.BackgroundSource((0.5 - ox) / sx, (1.5 - oy) / sy, cam);
        double dux = qux - qx0, duy = quy - qy0, dvx = qvx - qx0, dvy = qvy - qy0;

        // Each row writes only its own index range in every plane, so rows need no coordination.
        Parallel.For(0, outH, new ParallelOptions { CancellationToken = ct }, v =>
        {
            double rowX = qx0 + v * dvx, rowY = qy0 + v * dvy;
            int row = v * outW;
            for (int u = 0; u < outW; u++)
            {
                double qx = rowX + u * dux, qy = rowY + u * duy;
                for (int c = 0; c < planes.Length; c++)
                {
                    float val = bg.Sample(level, c, qx, qy);
                    if (blend > 0) val += (bg.Sample(level + 1, c, qx, qy) - val) * blend;
                    // The tone curve is applied after the level blend, when one is given.
                    planes[c][row + u] = tone is null ? val : tone.Apply(val);
                }
            }
        });
    }

    /// <summary>
    /// X0..X1 and Y0..Y1 form an inclusive pixel box already clipped to the image bounds.
    /// </summary>
    private readonly record struct Splat(double X, double Y, float R, float G, float B, double Fwhm,
        int X0, int X1, int Y0, int Y1);

    private static List<Splat> PrepareStars(StarScene scene, Camera cam, RenderOptions o,
        int outW, int outH, double s, double sx, double sy, double ox, double oy)
    {
        // Width precedence is the option value, then the scene value, then 3 px.
        double baseFwhm = o.FwhmPx > 0 ? o.FwhmPx : (scene.Fwhm > 0 ? scene.Fwhm : 3.0);
        // A non-positive or non-finite size scale or brightness is ignored rather than applied.
        if (o.StarSizeScale > 0 && double.IsFinite(o.StarSizeScale)) baseFwhm *= o.StarSizeScale;
        double brightness = o.StarBrightness > 0 && double.IsFinite(o.StarBrightness)
            ? o.StarBrightness : 1.0;
        // Adds the output pixel width in quadrature. For example, base 3 at s = 1 with
        // PixelFwhmOut 4 gives 5.
        double outFwhm = Math.Sqrt(baseFwhm * s * baseFwhm * s + o.PixelFwhmOut * o.PixelFwhmOut);
        double refFlux = scene.ReferenceFlux;
        var splats = new List<Splat>(scene.Stars.Count);
        for (int i = 0; i < scene.Stars.Count; i++)
        {
            var star = scene.Stars[i];
            var (rx, ry, depth) = scene.Project(star.X, star.Y, scene.Depth[i], cam);
            // Stars behind the camera or nearer than MaxApproach allows are skipped.
            if (depth <= 0 || depth > o.MaxApproach) continue;
            double cx = rx * sx + ox, cy = ry * sy + oy;
            // Flux grows with depth squared and with output pixel area, so zooming in does not dim
            // stars.
            double observed = depth * depth * sx * sy * brightness;
            var (cr, cg, cb) = StarColors.Flux(star, o.StarColorSource, o.StarSaturation);
            float fr = (float)(cr * observed);
            float fg = (float)(cg * observed);
            float fb = (float)(cb * observed);
            double flux = Math.Max(fr, Math.Max(fg, fb));
            double lum = star.Lum * depth * depth;
            // Stars brighter than the reference flux get wider halos. A luminosity ratio of 4 with
            // exponent 0.5 doubles the width.
            double fwhm = o.HaloExponent > 0 && refFlux > 0 && lum > refFlux
                ? outFwhm * Math.Pow(lum / refFlux, o.HaloExponent) : outFwhm;
            // The radius is capped at half the larger image dimension, so a huge halo cannot
            // exceed a bounded box.
            double radius = Math.Min(Radius(o, fwhm, flux), 0.5 * Math.Max(outW, outH));
            // Splats whose whole footprint lies outside the image are dropped before their box is
            // clamped.
            if (cx + radius < 0 || cy + radius < 0 || cx - radius > outW || cy - radius > outH) continue;
            splats.Add(new Splat(cx, cy, fr, fg, fb, fwhm, Math.Max(0, (int)Math.Floor(cx - radius)),
                Math.Min(outW - 1, (int)Math.Ceiling(cx + radius)),
                Math.Max(0, (int)Math.Floor(cy - radius)),
                Math.Min(outH - 1, (int)Math.Ceiling(cy + radius))));
        }
        return splats;
    }

    private static double Radius(RenderOptions o, double fwhm, double flux)
    {
        double halo;
        // The radius is where the profile peak falls to Threshold; solving peak·(1 + r²/α²)^-β =
        // Threshold gives the expression below.
        if (o.Psf == PsfKind.Moffat)
        {
            // The beta floor keeps beta - 1 positive, so the normalisation and peak stay positive.
            double beta = Math.Max(1.05, o.MoffatBeta);
            double alpha = MoffatAlpha(fwhm, beta);
            double peak = flux * (beta - 1.0) / (Math.PI * alpha * alpha);
            halo = peak > o.Threshold ? alpha * Math.Sqrt(Math.Pow(peak / o.Threshold, 1.0 / beta) - 1.0) : 0;
            halo = Math.Max(halo, fwhm); // at least the core footprint
        }
        else
        {
            // FWHM converts to sigma by dividing by 2√(2 ln 2); the halo radius solves
            // peak·exp(-r²/2σ²) = Threshold.
            double sigma = fwhm / 2.3548;
            double peak = flux / (2.0 * Math.PI * sigma * sigma);
            halo = peak > o.Threshold ? sigma * Math.Sqrt(2.0 * Math.Log(peak / o.Threshold)) : 0;
            halo = Math.Max(halo, 2.0 * sigma);
        }
        // A one-pixel margin covers pixels that the profile only partly reaches.
        return halo + 1.0;
    }

    /// <summary>
    /// Alpha is chosen so the Moffat profile falls to half its peak at radius fwhm/2.
    /// </summary>
    private static double MoffatAlpha(double fwhm, double beta)
        => fwhm / (2.0 * Math.Sqrt(Math.Pow(2.0, 1.0 / beta) - 1.0));

    /// <summary>Order-independent parallel deposit: disjoint row bands, each sums all
    /// overlapping stars clipped to its band.</summary>
    private static void DrawStars(List<Splat> splats, RenderOptions o, float[][] planes,
        int outW, int outH, int channels, CancellationToken ct)
    {
        const int BandRows = 16;
        // Rounds up so a partial final band is included. For example, outH = 100 gives 7 bands,
        // the last covering rows 96 to 99.
        int bands = (outH + BandRows - 1) / BandRows;
        Parallel.For(0, bands, new ParallelOptions { CancellationToken = ct }, band =>
        {
            int ly0 = band * BandRows, ly1 = Math.Min(outH - 1, ly0 + BandRows - 1);
            foreach (var sp in splats)
            {
                // Each band scans every splat but draws only those whose box overlaps its rows,
                // clipped to them.
                if (sp.Y1 < ly0 || sp.Y0 > ly1) continue;
                int y0 = Math.Max(sp.Y0, ly0), y1 = Math.Min(sp.Y1, ly1);
                if (o.Psf == PsfKind.Moffat)
                    DrawMoffat(sp, Math.Max(1.05, o.MoffatBeta), y0, y1, planes, outW, channels);
                else
                    DrawGauss(sp, y0, y1, planes, outW, channels);
            }
        });
    }

    /// <summary>
    /// The Gaussian is separable, so each pixel's weight is the product of the erf-integrated
    /// coverage along x and along y.
    /// </summary>
    private static void DrawGauss(Splat sp, int y0, int y1, float[][] planes, int outW, int channels)
    {
        double sigma = sp.Fwhm / 2.3548;
        double k = 1.0 / (Math.Sqrt(2.0) * sigma);
        int width = sp.X1 - sp.X0 + 1;
        // Column weights are computed once per splat and band; widths up to 1024 stay on the
        // stack.
        var wx = width <= 1024 ? stackalloc float[width] : new float[width];
        for (int u = 0; u < width; u++)
        {
            double dx = (sp.X0 + u) - sp.X;
            wx[u] = (float)(0.5 * (Erf((dx + 1) * k) - Erf(dx * k)));
        }
        for (int row = y0; row <= y1; row++)
        {
            double dy = row - sp.Y;
            float wy = (float)(0.5 * (Erf((dy + 1) * k) - Erf(dy * k)));
            // Rows whose weight underflows to zero are skipped.
            if (wy <= 0f) continue;
            AddRow(planes, channels, row * outW + sp.X0, wx, wy, sp);
        }
    }

    /// <summary>
    /// The Moffat profile is not separable, so column weights are recomputed for each row and the
    /// row weight passed to AddRow is 1.
    /// </summary>
    private static void DrawMoffat(Splat sp, double beta, int y0, int y1, float[][] planes,
        int outW, int channels)
    {
        double alpha = MoffatAlpha(sp.Fwhm, beta);
        double a2 = 1.0 / (alpha * alpha);
        double norm = (beta - 1.0) / (Math.PI * alpha * alpha);
        // stars narrower than 3 output px use 4x4 sub-sampling so the integrated flux stays
        // constant across sub-pixel positions
        int sub = sp.Fwhm < 3.0 ? 4 : 1;
        double subStep = 1.0 / sub, subOffset = subStep / 2.0;
        int width = sp.X1 - sp.X0 + 1;
        var wx = width <= 1024 ? stackalloc float[width] : new float[width];
        for (int row = y0; row <= y1; row++)
        {
            for (int u = 0; u < width; u++)
            {
                double sum = 0;
                for (int j = 0; j < sub; j++)
                {
                    double dy = row + subOffset + j * subStep - sp.Y;
                    for (int i = 0; i < sub; i++)
                    {
                        double dx = (sp.X0 + u) + subOffset + i * subStep - sp.X;
                        sum += Math.Pow(1.0 + (dx * dx + dy * dy) * a2, -beta);
                    }
                }
                // Averages the sub-samples and applies the normalisation, so each weight
                // approximates the profile integrated over one pixel.
                wx[u] = (float)(sum * norm / (sub * sub));
            }
            AddRow(planes, channels, row * outW + sp.X0, wx, 1f, sp);
        }
    }

    private static void AddRow(float[][] planes, int channels, int start, ReadOnlySpan<float> wx,
        float wy, Splat sp)
    {
        // Single-channel output receives the mean of the three colour fluxes; otherwise planes 0
        // to 2 are read as R, G and B.
        if (channels == 1)
        {
            float f = (sp.R + sp.G + sp.B) / 3f * wy;
            var lum = planes[0];
            for (int u = 0; u < wx.Length; u++) lum[start + u] += f * wx[u];
            return;
        }
        float r = sp.R * wy, g = sp.G * wy, b = sp.B * wy;
        var rr = planes[0]; var gg = planes[1]; var bb = planes[2];
        for (int u = 0; u < wx.Length; u++)
        {
            float wu = wx[u];
            rr[start + u] += r * wu;
            gg[start + u] += g * wu;
            bb[start + u] += b * wu;
        }
    }

    /// <summary>
    /// Polynomial approximation of the error function, used by DrawGauss to integrate the Gaussian
    /// over pixel edges.
    /// </summary>
    public static double Erf(double x)
    {
        // erf is odd, so the approximation is evaluated on |x| and the sign restored at the end.
        double sign = x < 0 ? -1 : 1;
        x = Math.Abs(x);
        double t = 1.0 / (1.0 + 0.3275911 * x);
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t
            + 0.254829592) * t * Math.Exp(-x * x);
        return sign * y;
    }
}
