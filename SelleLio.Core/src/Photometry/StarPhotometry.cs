using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;

namespace SelleLio.Core.Photometry;

/// <summary>
/// Star photometry. <c>original − starless</c> is the <b>star layer</b>; for each projected catalogue star the
/// centroid is refined, then background-subtracted aperture photometry is done. Distortion is corrected and the
/// stars re-measured; from Gaia G a magnitude calibration and (in colour) a BP−RP colour calibration are fitted,
/// and saturated or low-SNR stars get their predicted brightness.
/// </summary>
public static class StarPhotometry
{
    /// <param name="starless">When null, the original itself is the star layer.</param>
    public static PhotometryResult Measure(
        AstroImage original, AstroImage? starless, IReadOnlyList<OverlayStar> stars,
        PhotometryOptions? options = null, IProgress<string>? log = null)
    {
        options ??= new PhotometryOptions();
        if (starless is not null && (starless.Width != original.Width || starless.Height != original.Height))
            throw new ArgumentException(Loc.Get("strErrStarlessSize"));

        var ctx = new Context(original, starless);
        var satLevel = options.SaturationFraction * ctx.MaxOriginal;

        // 1) A preliminary FWHM from the bright stars sets the aperture radius.
        var fwhm = EstimateFwhm(ctx, stars, satLevel);
        // For example, FWHM 3 gives rAp 4.5. The lower bound of 2 keeps very sharp stars from
        // getting a tiny aperture.
        var rAp = options.ApertureRadius > 0 ? options.ApertureRadius : Math.Max(2, 1.5 * fwhm);
        log?.Report(Loc.FormatInvariant("strLogPhotFwhm",
            fwhm, rAp, satLevel, starless is not null ? Loc.Get("strLogPhotOnStarLayer") : Loc.Get("strLogPhotOnOriginal")));

        // 2) Per star: centroid refinement + aperture photometry
        var raw = new StarMeasurement[stars.Count];
        // Each iteration writes only its own slot of `raw` and only reads the images, so the loop
        // needs no locking.
        Parallel.For(0, stars.Count, i => raw[i] = MeasureOne(ctx, stars[i], rAp, fwhm, satLevel));

        // 3) Distortion correction: fit the offsets of measured centroids from projected positions, move the stars and re-measure (at most 3 passes).
        var correctedStars = stars.ToList();
        List<StarMeasurement> good;
        MagnitudeCalibration? calMag;
        ColorCalibration? calCol;
        for (var pass = 0; pass < 3; pass++)
        {
            // The Fit input's lambda below runs lazily inside ToList, and `correctedStars` is reassigned there.
            // Copying the list into a local keeps the lambda reading this pass's positions.
            var snapshot = correctedStars;
            // Only unsaturated stars with SNR ≥ 30 whose centroid actually moved feed the
            // distortion fit. Each sample is the catalogue position plus its measured offset.
            var correction = DistortionCorrection.Fit(raw.Zip(snapshot)
                .Where(p => !p.First.Saturated && p.First.Snr >= 30 && p.First.Shift > 0)
                .Select(p => (p.Second.X, p.Second.Y, dx: p.First.X - p.Second.X, dy: p.First.Y - p.Second.Y))
                .ToList(), original.Width, original.Height);
            if (correction is null) break;
            log?.Report(Loc.FormatInvariant("strLogPhotDistortion", pass + 1, correction.Count, correction.RmsBefore, correction.RmsAfter));
            correctedStars = snapshot.Select(s =>
            {
                var (dx, dy) = correction.Offset(s.X, s.Y);
                return s with { X = s.X + dx, Y = s.Y + dy };
            }).ToList();
            // The same capture rule applies to the parallel lambda. `next` is fixed for this pass,
            // while `correctedStars` keeps changing between passes.
            var next = correctedStars;
            // `next` has the same count as `stars` because Select maps one star to one star, so
            // indexing by `stars.Count` stays in range.
            Parallel.For(0, stars.Count, i => raw[i] = MeasureOne(ctx, next[i], rAp, fwhm, satLevel));
            // The exit is tested after remeasuring, so the corrected positions are always used
            // even on the last pass.
            if (correction.RmsBefore < 0.5) break;   // converged when the RMS before correction is below 0.5 px
        }

        // 4) Magnitude calibration fit
        good = raw.Where(m => !m.Saturated && m.Snr >= options.CalibrationSnr && m.MeasuredLum > 0
                              && m.Shift < 1.5 && !m.Star.IsSupplement).ToList();
        calMag = FitMagnitude(good);
        if (calMag is not null)
        {
            log?.Report(Loc.FormatInvariant("strLogPhotCalibration", calMag.Count, calMag.A, calMag.B, calMag.Scatter));
            if (calMag.A is < 0.8 or > 1.2)
                log?.Report(Loc.Get("strLogPhotSlope"));
        }
        else
            log?.Report(Loc.Get("strLogPhotNoCalibration"));

        // 5) Colour calibration fit (colour images only)
        calCol = original.Channels == 3 ? FitColors(good) : null;

        // 6) Final fill: measured values, and replacements for saturated or low-SNR stars.
        var measurements = new StarMeasurement[raw.Length];
        for (var n = 0; n < raw.Length; n++)
        {
            var m = raw[n];
            var predictedLum = calMag?.PredictFlux(m.Star.GMag) ?? 0d;
            // Without a magnitude calibration there is nothing to predict from. Every star then
            // keeps its measured flux, saturated or not.
            var measured = calMag is null || (!m.Saturated && m.Snr >= options.UseMeasuredSnr && m.MeasuredLum > 0);
            // A measurement over 6× brighter than predicted that moved over 1 px is taken as blended with a neighbour; the prediction is used.
            var blended = measured && calMag is not null && m.MeasuredLum > predictedLum * 6 && m.Shift > 1.0;
            double[] flux;
            if (measured && !blended)
                flux = m.MeasuredFlux.Select(v => Math.Max(0d, v)).ToArray();
            else
            {
                // For a saturated star the measured light is kept when it exceeds the prediction.
                // Unsaturated replacements take the prediction alone.
                var lum = Math.Max(predictedLum, m.Saturated ? m.MeasuredLum : 0d);
                flux = ColorRatios(m, calCol, original.Channels).Select(r => r * lum).ToArray();
            }
            // `Predicted` marks every star whose flux came from the calibration rather than the
            // aperture.
            measurements[n] = m with { PredictedLum = predictedLum, Flux = flux, Predicted = !measured || blended };
        }

        return new PhotometryResult(measurements, fwhm, rAp, calMag, calCol, starless is not null);
    }

    /// <summary>The observed colour ratios (SNR ≥ 10, every channel &gt;0) first, else the ratios predicted from BP−RP.</summary>
    private static double[] ColorRatios(StarMeasurement m, ColorCalibration? colors, int channels)
    {
        if (channels == 1) return [1];
        // Observed colour ratios are normalised to a mean of 1, so multiplying by `lum` keeps the
        // channel average equal to `lum`.
        if (!m.Saturated && m.Snr >= 10 && m.MeasuredFlux.All(v => v > 0))
        {
            var mean = m.MeasuredFlux.Average();
            return m.MeasuredFlux.Select(v => v / mean).ToArray();
        }
        return colors?.Ratios(m.Star.BpRp, channels) ?? [1, 1, 1];
    }

    /// <summary>Centroid refinement + background-subtracted aperture photometry of one star.</summary>
    private static StarMeasurement MeasureOne(Context ctx, OverlayStar os, double rAp, double fwhm, double satLevel)
    {
        const double annGap = 2.0, annWidth = 4.0;
        var rIn = rAp + annGap;
        // For example, rAp = 4.5 gives rIn = 6.5 and rOut = 6.5 + max(4, 4.5) = 11.
        var rOut = rIn + Math.Max(annWidth, rAp);
        var maxShift = Math.Max(1.5, 0.5 * fwhm);
        // With FWHM 3 and rAp 4.5, this gives rCen = max(2, min(4.5, 2.4)) = 2.4.
        var rCen = Math.Max(2, Math.Min(rAp, 0.8 * fwhm));
        double cx = os.X, cy = os.Y;
        for (var iter = 0; iter < 3; iter++)
        {
            // Only pixels more than 2 sigma above the annulus median count toward the centroid.
            var thr = Background(ctx, cx, cy, rIn, rOut, out var s0) + 2 * s0;
            if (!Centroid(ctx, cx, cy, rCen, thr, out var nx, out var ny)) break;
            // The shift limit is checked against the catalogue position, not the previous iterate,
            // so small steps cannot drift far in total.
            if (Hypot(nx - os.X, ny - os.Y) > maxShift) break;   // pulled towards another star
            var moved = Hypot(nx - cx, ny - cy);
            cx = nx; cy = ny;
            if (moved < 0.05) break;
        }

        // per-channel aperture pixel sum after background subtraction
        var ch = ctx.Channels;
        var bgMed = new double[ch];
        var varSum = 0d;
        for (var c = 0; c < ch; c++)
        {
            bgMed[c] = BackgroundChannel(ctx, c, cx, cy, rIn, rOut, out var s);
            varSum += s * s;   // per-channel variance sum
        }
        // The channel variances are averaged and then square-rooted, giving the RMS background
        // sigma per channel.
        var bgSigma = Math.Sqrt(varSum / ch);

        var flux = new double[ch];
        var npix = 0;
        var peak = 0d;
        var sumW = 0d;
        var sumR2 = 0d;
        ForPixels(ctx, cx, cy, rAp, (i, px, py, r2) =>
        {
            npix++;
            var w = 0d;   // channel-mean brightness (weight)
            for (var c = 0; c < ch; c++)
            {
                var v = ctx.Star(c, i) - bgMed[c];
                flux[c] += v;
                w += v;
                peak = Math.Max(peak, ctx.Orig(c, i));
            }
            w /= ch;
            // Only positive pixels are weighted, so negative background residue cannot shrink or
            // invert the moment.
            if (w > 0) { sumW += w; sumR2 += w * r2; }   // brightness-weighted sum of radius²
        });
        var totalFlux = flux.Average();
        // Averaging ch channels with independent noise shrinks sigma by √ch.
        var noise = bgSigma / Math.Sqrt(ch);                 // noise of the channel mean
        // Summed noise grows with √npix. Using max(1, …) keeps sigma nonzero when the aperture
        // falls entirely off the image.
        var sigmaN = noise * Math.Sqrt(Math.Max(1, npix));
        return new StarMeasurement
        {
            Star = os.Star,
            X = cx, Y = cy,
            Shift = Hypot(cx - os.X, cy - os.Y),
            MeasuredFlux = flux,
            Noise = noise,
            Snr = sigmaN > 0 ? totalFlux / sigmaN : 0,
            Fwhm = sumW > 0 ? 2.3548 * Math.Sqrt(sumR2 / (2 * sumW)) : 0,   // second brightness moment → equivalent FWHM
            Peak = peak,
            Saturated = peak >= satLevel,
        };
    }

    /// <summary>Centroid weighted by the star-layer brightness above <paramref name="thr"/>; false when no pixel is above it.</summary>
    private static bool Centroid(Context ctx, double cx, double cy, double r, double thr, out double x, out double y)
    {
        var sw = 0d; var sx = 0d; var sy = 0d;
        ForPixels(ctx, cx, cy, r, (i, px, py, _) =>
        {
            var l = ctx.StarLum(i) - thr;
            if (l <= 0) return;
            // The +0.5 puts each sample at the pixel centre, matching the distance test in
            // ForPixels.
            sw += l; sx += l * (px + 0.5); sy += l * (py + 0.5);
        });
        // When no pixel clears the threshold, the position is left unchanged and the refinement
        // loop stops.
        if (sw <= 0) { x = cx; y = cy; return false; }
        x = sx / sw;
        y = sy / sw;
        return true;
    }

    /// <summary>Median and MAD sigma (robust) of the star-layer brightness in the ring outside the aperture.</summary>
    private static double Background(Context ctx, double cx, double cy, double rIn, double rOut, out double sigma)
    {
        var vals = new List<float>();
        ForAnnulus(ctx, cx, cy, rIn, rOut, i => vals.Add((float)ctx.StarLum(i)));
        return MedianSigma(vals, out sigma);
    }

    private static double BackgroundChannel(Context ctx, int c, double cx, double cy, double rIn, double rOut, out double sigma)
    {
        var vals = new List<float>();
        ForAnnulus(ctx, cx, cy, rIn, rOut, i => vals.Add(ctx.Star(c, i)));
        return MedianSigma(vals, out sigma);
    }

    private static double MedianSigma(List<float> vals, out double sigma)
    {
        // An empty annulus, fully off-image, reports a background of 0 with sigma 0.
        if (vals.Count == 0) { sigma = 0; return 0; }
        vals.Sort();
        // For an even count this takes the upper middle element, not the mean of the two middle
        // elements.
        double med = vals[vals.Count / 2];
        var devs = vals.Select(v => Math.Abs(v - med)).OrderBy(v => v).ToList();
        // The factor 1.4826 turns a MAD into a Gaussian sigma. For example, MAD 2 gives sigma ≈
        // 2.97.
        sigma = devs[devs.Count / 2] * AutoStretch.MadToSigma;   // MAD → standard deviation
        return med;
    }

    private delegate void PixelAction(int index, int px, int py, double r2);

    private static void ForPixels(Context ctx, double cx, double cy, double r, PixelAction action)
    {
        // The bounding box is clamped to the image, so apertures at the edge simply see fewer
        // pixels.
        var x0 = Math.Max(0, (int)Math.Floor(cx - r));
        var x1 = Math.Min(ctx.Width - 1, (int)Math.Ceiling(cx + r));
        var y0 = Math.Max(0, (int)Math.Floor(cy - r));
        var y1 = Math.Min(ctx.Height - 1, (int)Math.Ceiling(cy + r));
        var r2 = r * r;
        for (var py = y0; py <= y1; py++)
        {
            var dy = py + 0.5 - cy;
            for (var px = x0; px <= x1; px++)
            {
                var dx = px + 0.5 - cx;
                var d = dx * dx + dy * dy;
                if (d <= r2) action(py * ctx.Width + px, px, py, d);
            }
        }
    }

    private static void ForAnnulus(Context ctx, double cx, double cy, double rIn, double rOut, Action<int> action)
    {
        var ri2 = rIn * rIn;
        ForPixels(ctx, cx, cy, rOut, (i, _, _, d2) => { if (d2 >= ri2) action(i); });
    }

    /// <summary>Median FWHM of bright stars (at most 150 that pass, from the 3000 brightest by magnitude).</summary>
    private static double EstimateFwhm(Context ctx, IReadOnlyList<OverlayStar> stars, double satLevel)
    {
        // Stars are tried from brightest to faintest, and at most 3000 preliminary measurements
        // are made.
        var bright = stars.OrderBy(s => s.Star.GMag).Take(3000).ToList();
        var fwhms = new List<double>();
        foreach (var os in bright)
        {
            if (fwhms.Count >= 150) break;
            var m = MeasureOne(ctx, os, 6, 3, satLevel);   // preliminary measurement with a fixed aperture (radius 6, assumed FWHM 3)
            if (m.Saturated || m.Snr < 30 || m.Shift > 2 || m.Fwhm <= 0.8) continue;
            fwhms.Add(m.Fwhm);
        }
        // Fewer than five usable stars fall back to FWHM 3. Otherwise the median is clamped to
        // 1.2–15 pixels.
        if (fwhms.Count < 5) return 3.0;   // default when the sample is too small
        fwhms.Sort();
        return Math.Clamp(fwhms[fwhms.Count / 2], 1.2, 15);
    }

    /// <summary>Fits −2.5·log(brightness) = a·G + b with sigma clipping (at most 5 passes); an implausible slope keeps the previous values.</summary>
    private static MagnitudeCalibration? FitMagnitude(List<StarMeasurement> good)
    {
        // At least eight stars are required both before the fit and during clipping.
        if (good.Count < 8) return null;
        var pts = good.Select(m => (x: m.Star.GMag, y: -2.5 * Math.Log10(m.MeasuredLum))).ToList();
        var slope = 1.0;
        // The starting zero point is the median of y − G under an assumed slope of 1. It stays in
        // use if every fit slope is rejected.
        var b = pts.Select(p => p.y - p.x).OrderBy(v => v).ElementAt(pts.Count / 2);   // starting zero point under an assumed slope of 1

        var kept = pts;
        var scatter = 0d;
        for (var iter = 0; iter < 5; iter++)
        {
            LinearFit(kept, out var a, out var fb);
            // Slopes outside 0.3–2.0, or non-finite ones, are ignored, and the previous slope and
            // zero point are reused.
            if (double.IsFinite(a) && a is > 0.3 and < 2.0) { slope = a; b = fb; }
            var res = kept.Select(p => p.y - (slope * p.x + b)).ToList();
            var devs = res.Select(v => Math.Abs(v)).OrderBy(v => v).ToList();
            scatter = devs[devs.Count / 2] * AutoStretch.MadToSigma;
            // The 0.05 mag floor stops near-zero scatter from clipping almost every point.
            var lim = Math.Max(3 * scatter, 0.05);
            var next = kept.Where((_, k) => Math.Abs(res[k]) <= lim).ToList();
            // Clipping stops once a pass rejects nothing or would leave fewer than eight stars.
            if (next.Count == kept.Count || next.Count < 8) break;
            kept = next;
        }
        return new MagnitudeCalibration(slope, b, scatter, kept.Count);
    }

    /// <summary>Colour calibration: linear fits of log(F_0/F_1) and log(F_2/F_1) against BP−RP.</summary>
    private static ColorCalibration? FitColors(List<StarMeasurement> good)
    {
        var cand = good.Where(m => m.Star.BpRp is not null && m.MeasuredFlux.Length == 3
                                   && m.MeasuredFlux.All(v => v > 0)).ToList();
        if (cand.Count < 8) return null;
        // Channel 1 is the reference, so the ratios are log(F0/F1) and log(F2/F1).
        var rg = cand.Select(m => (x: m.Star.BpRp!.Value, y: Math.Log10(m.MeasuredFlux[0] / m.MeasuredFlux[1]))).ToList();
        var bg = cand.Select(m => (x: m.Star.BpRp!.Value, y: Math.Log10(m.MeasuredFlux[2] / m.MeasuredFlux[1]))).ToList();
        LinearFit(rg, out var slopeRg, out var interceptRg);
        LinearFit(bg, out var slopeBg, out var interceptBg);
        return new ColorCalibration(interceptRg, slopeRg, interceptBg, slopeBg, cand.Count);
    }

    private static void LinearFit(IReadOnlyList<(double x, double y)> pts, out double slope, out double intercept)
    {
        var n = (double)pts.Count;
        var sx = 0d; var sy = 0d; var sxx = 0d; var sxy = 0d;
        foreach (var (x, y) in pts) { sx += x; sy += y; sxx += x * x; sxy += x * y; }
        var den = n * sxx - sx * sx;
        // den/n² is the variance of x. Below 1e-4 (sd 0.01) the slope is set to 0 and y is taken
        // as its mean.
        if (den / (n * n) < 1e-4) { slope = 0; intercept = sy / n; return; }   // the mean when the x variance is too small
        slope = (n * sxy - sx * sy) / den;
        intercept = (sy - slope * sx) / n;
    }

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

    /// <summary>Reads star-layer pixels from the original and the starless image.</summary>
    private sealed class Context
    {
        private readonly AstroImage _orig;
        private readonly AstroImage? _starless;

        public Context(AstroImage orig, AstroImage? starless)
        {
            _orig = orig;
            _starless = starless;
            Width = orig.Width;
            Height = orig.Height;
            Channels = orig.Channels;
            MaxOriginal = 0;
            // MaxOriginal is the largest value across all planes, and the saturation level is a
            // fraction of it.
            foreach (var pl in orig.Planes)
                foreach (var v in pl)
                    if (v > MaxOriginal) MaxOriginal = v;
        }

        public int Width { get; }
        public int Height { get; }
        public int Channels { get; }
        public double MaxOriginal { get; }

        public float Orig(int c, int i) => _orig.Planes[c][i];
        /// <summary>
        /// Without a starless image, the original serves as the star layer, background included.
        /// </summary>
        public float Star(int c, int i) => _starless is null ? _orig.Planes[c][i] : _orig.Planes[c][i] - _starless.Planes[c][i];
        public double StarLum(int i)
        {
            var s = 0d;
            for (var c = 0; c < Channels; c++) s += Star(c, i);
            return s / Channels;
        }
    }
}
