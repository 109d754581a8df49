using SelleLio.Core.Localization;

namespace SelleLio.Core.Scene;

/// <summary>
/// Depth ordering of the scene: g = distance^gamma; the camera at T = 0 is at
/// the observer, larger T moves it forward (cf. sellelio_scene.cpp). Stars are
/// passed once T exceeds their depth, so sweeping T reveals stars in distance
/// order regardless of where on the sky they lie.
/// </summary>
public sealed class StarScene
{
    private StarScene(BackgroundPyramid background, IReadOnlyList<SceneStar> stars,
                      double[] depth, double fwhm, DepthOptions options,
                      double backgroundPc, double unknownPc)
    {
        Background = background;
        Stars = stars;
        Depth = depth;
        Fwhm = fwhm;
        Options = options;
        BackgroundDistancePc = backgroundPc;
        UnknownDistancePc = unknownPc;
        BackgroundDepth = DepthOf(backgroundPc);
        // Only stars with positive luminance count toward the median reference flux; with none the
        // reference is 0.
        var known = stars.Select(s => s.Lum).Where(l => l > 0).OrderBy(l => l).ToList();
        ReferenceFlux = known.Count > 0 ? known[known.Count / 2] : 0.0;
    }

    /// <summary>The aligned image (colour or mono), a pyramid.</summary>
    public BackgroundPyramid Background { get; }
    public IReadOnlyList<SceneStar> Stars { get; }

    /// <summary>Per star coordinate along Z g = dist^gamma (Z axis of a star).</summary>
    public double[] Depth { get; }

    /// <summary>FWHM of a well-centered star [pixels] — the resample blur of the
    /// stars, in image pixels (cf. the export script's fwhm_star).</summary>
    public double Fwhm { get; }
    public DepthOptions Options { get; }

    /// <summary>Distance of the background (back) plane [pc].</summary>
    public double BackgroundDistancePc { get; }

    /// <summary>Distance assumed for stars without a parallax [pc].</summary>
    public double UnknownDistancePc { get; }

    /// <summary>Depth of the background plane, g(BackgroundDistancePc).</summary>
    public double BackgroundDepth { get; }

    /// <summary>Median luminance of the stars with some light — reference flux for
    /// the point spread function.</summary>
    public double ReferenceFlux { get; }

    /// <summary>Source dimensions = the aligned image, shared by the background
    /// pyramid and overlay.</summary>
    public int Width => Background.Width;
    public int Height => Background.Height;

    /// <summary>Centre position of the aligned image (optical axis).</summary>
    public double CenterX => Width / 2.0;
    public double CenterY => Height / 2.0;

    /// <summary>g(dist) = dist^gamma.</summary>
    public double DepthOf(double distancePc) =>
        Math.Pow(Math.Max(distancePc, 0.001), Options.Gamma);

    /// <summary>Inverse (dist): the distance for a depth — g^(1/gamma).</summary>
    public double DistanceOf(double depth) =>
        Math.Pow(Math.Max(depth, 1e-9), 1.0 / Options.Gamma);

    /// <summary>
    /// Build the scene: resolve the default plane distances and precompute depths.
    /// The background plane sits at 2 x the 95th-percentile star distance (~ the
    /// demo's back depth), stars without a parallax at the 95th percentile.
    /// </summary>
    public static StarScene Create(BackgroundPyramid background,
                                   IReadOnlyList<SceneStar> stars,
                                   double fwhm, DepthOptions options)
    {
        if (options.Gamma <= 0)
            throw new ArgumentException(Loc.Get("strErrGamma"));
        var distances = stars.Where(s => s.DistancePc is > 0).Select(s => s.DistancePc!.Value)
                        .OrderBy(d => d).ToList();
        // The 95th percentile index is rounded and capped. For example, 21 distances give index
        // round(19)=19.
        double p95Pc = distances.Count > 0
            ? distances[(int)Math.Min(distances.Count - 1, Math.Round(0.95 * (distances.Count - 1)))]
            : 1000.0; // assumed 1 kpc when no star has a parallax
        double bgPc = options.BackgroundDistancePc > 0 ? options.BackgroundDistancePc : 2.0 * p95Pc;
        double unknownPc = options.UnknownDistancePc > 0 ? options.UnknownDistancePc : p95Pc;
        var depth = new double[stars.Count];
        for (int i = 0; i < stars.Count; i++)
        {
            // Stars without a distance take the resolved unknown distance, so every star has a
            // finite depth, and depth order follows this fallback.
            double d = stars[i].DistancePc is > 0 ? stars[i].DistancePc!.Value : unknownPc;
            // This matches DepthOf except for its 0.001 pc floor; d is always positive here, so
            // the two agree.
            depth[i] = Math.Pow(d, options.Gamma);
        }
        return new StarScene(background, stars, depth, fwhm, options, bgPc, unknownPc);
    }

    /// <summary>Magnification factor of the background layer at camera T:
    /// BackgroundDepth / (BackgroundDepth - T), times the zoom.</summary>
    public double BackgroundMagnification(Camera cam) =>
        BackgroundDepth / Math.Max(BackgroundDepth - cam.T, 1e-9) * cam.Zoom;

    /// <summary>
    /// One star's state at camera T (sellelio_scene_project): its depth z, position
    /// relative to the frame centre offset by the shift perpendicular to Z, and
    /// in-plane roll about the centre. (double.NaN, double.NaN, 0) behind the camera.
    /// </summary>
    public (double Px, double Py, double Scale) Project(double px, double py, double z, Camera cam)
    {
        double w = z - cam.T; // distance between camera (T) and star (z), on the parallel Z axis
        // A star at or behind the camera plane returns NaN position and zero scale, and callers
        // must skip it.
        if (w <= 0)
            return (double.NaN, double.NaN, 0.0); // behind the camera
        // The offset from the centre is scaled by z/w, so stars grow apart as the camera nears
        // them. The shift Ex is divided by w for parallax, and LookX is subtracted after the
        // perspective step.
        double dxr = cam.Zoom * (((px - CenterX) * z - cam.Ex) / w - cam.LookX);
        double dyr = cam.Zoom * (((py - CenterY) * z - cam.Ey) / w - cam.LookY);
        if (cam.Roll != 0)
            (dxr, dyr) = Turn(dxr, dyr, cam.Roll);
        return (CenterX + dxr, CenterY + dyr, z / w);
    }

    /// <summary>A vector turned by the roll angle about the origin; positive angles
    /// turn counter-clockwise in the displayed image (C nebula_roll_vector).</summary>
    public static (double X, double Y) Turn(double x, double y, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // Passing -angle gives the exact inverse rotation, which BackgroundSource relies on to
        // undo roll.
        return (x * c + y * s, -x * s + y * c);
    }

    /// <summary>
    /// The pixel of the background image seen at output display (sx, sy) — inverse
    /// of the magnification (cf. sellelio_scene_background_source). The background
    /// plane sits at depth BackgroundDepth; it is magnified about the centre as the
    /// camera approaches and shifted by Ex/ez, Ey/ez to preserve parallax.
    /// </summary>
    public (double X, double Y) BackgroundSource(double sx, double sy, Camera cam)
    {
        double ez = BackgroundDepth;
        // The floor at 1e-9 keeps m positive once T reaches or passes the background depth,
        // matching the clamp in BackgroundMagnification.
        double m = Math.Max(ez - cam.T, 1e-9) / ez; // dilation of the background plane
        double dx = sx - CenterX, dy = sy - CenterY;
        if (cam.Roll != 0)
            (dx, dy) = Turn(dx, dy, -cam.Roll); // un-roll, the inverse of Project
        // magnify by m about the centre, re-zoom, and take back the initial shift
        return (CenterX + (dx / cam.Zoom + cam.LookX) * m + cam.Ex / ez,
                CenterY + (dy / cam.Zoom + cam.LookY) * m + cam.Ey / ez);
    }

    /// <summary>Number of stars whose plane the camera has passed
    /// (sellelio_scene_passed_count).</summary>
    public int PassedCount(double t) => Depth.Count(z => z <= t);
}
