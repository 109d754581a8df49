/*
 * Measures stars in a synthetic field whose true fluxes are known, and checks the results in three
 * ways. StarPhotometry.Measure must recover each flux and mark the one clipped star. The CSV that
 * the result writes must read back through StarTable.ReadCsv. PhotometryCache must reload a saved
 * result for the same key, and give a reason when the stars or the options change. Field() builds
 * the image, the overlay stars and the true fluxes together, with a fixed seed so every call gives
 * the same pixels.
 */
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;
using SelleLio.Core.Photometry;
using SelleLio.Core.Scene;

namespace SelleLio.Tests;

public class PhotometryTests
{
    /// <summary>
    /// Each test star's catalogue magnitude comes from this formula: flux 10 gives G = 12 − 2.5 =
    /// 9.5.
    /// </summary>
    private const double ZeroPoint = 12; // flux = 10^(-0.4 (G - ZeroPoint))

    /// <summary>
    /// A 128×128 mono field: a noisy floor and 16 Gaussian stars (sigma 1.2 px) on a 30 px grid,
    /// fluxes 0.5..6 and, at index 5, one of flux 40 that clips at 1.
    /// </summary>
    private static (AstroImage Image, List<OverlayStar> Stars, double[] Flux) Field()
    {
        const int size = 128;
        const double sigma = 1.2;
        var rng = new Random(7);
        var plane = new float[size * size];
        for (int i = 0; i < plane.Length; i++) plane[i] = 0.05f + (float)((rng.NextDouble() - 0.5) * 0.006);
        var stars = new List<OverlayStar>();
        var fluxes = new List<double>();
        for (int n = 0; n < 16; n++)
        {
            // Centres lie on a 4×4 grid 30 px apart, from (20.3, 20.6) to (110.3, 110.6), and are
            // offset from pixel centres. The last star's ±8 px stamp ends at 118, inside the 128
            // px frame.
            double x = 20 + 30 * (n % 4) + 0.3, y = 20 + 30 * (n / 4) + 0.6;
            // Fluxes run 0.5, 0.87 … 6.05. Star 5 gets 40, whose peak pixel is about 40 /
            // (2π·1.44) ≈ 4.4, so it clips; the brightest other star peaks near 0.71 including the
            // floor.
            double flux = n == 5 ? 40 : 0.5 + 0.37 * n;
            for (int py = (int)y - 8; py <= (int)y + 8; py++)
                for (int px = (int)x - 8; px <= (int)x + 8; px++)
                {
                    // Each pixel takes the normalised Gaussian at its centre, so a stamp of about
                    // ±6.7 sigma sums to roughly the star's flux.
                    double dx = px + 0.5 - x, dy = py + 0.5 - y;
                    plane[py * size + px] += (float)(flux / (2 * Math.PI * sigma * sigma) * Math.Exp(-(dx * dx + dy * dy) / (2 * sigma * sigma)));
                }
            // G inverts the ZeroPoint formula, so measured luminosity and catalogue flux should
            // agree with a calibration slope near 1, as the first test expects.
            double g = ZeroPoint - 2.5 * Math.Log10(flux);
            // The eighth argument, 50 + n, is what the CSV test reads back as DistancePc.
            stars.Add(new OverlayStar(new GaiaStar(1000 + n, 10, 20, null, null, g, null, 50 + n, null, null, null), x, y, 255, 255, 255));
            fluxes.Add(flux);
        }
        // Clipping runs after every star is added, so only pixels whose final sum exceeds 1 are
        // cut.
        for (int i = 0; i < plane.Length; i++) plane[i] = Math.Min(plane[i], 1f);
        return (new AstroImage("field.fits", size, size, [plane]), stars, fluxes.ToArray());
    }

    [Fact]
    public void StarsAreMeasuredNearTheirFluxesAndTheSaturatedOneIsPredicted()
    {
        var (image, stars, flux) = Field();
        var result = StarPhotometry.Measure(image, null, stars);

        Assert.Equal(16, result.Stars.Count);
        for (int n = 0; n < 16; n++)
        {
            var m = result.Stars[n];
            Assert.Equal(n == 5, m.Saturated);
            Assert.Equal(n == 5, m.Predicted);
            // Even the clipped star must come within 10 % of its true flux of 40.
            Assert.InRange(m.Lum / flux[n], 0.9, 1.1);
        }
        Assert.InRange(result.Calibration.A, 0.95, 1.05);
    }

    [Fact]
    public void TheCsvReadsBackAsTheStarTable()
    {
        var (image, stars, _) = Field();
        var result = StarPhotometry.Measure(image, null, stars);
        string csv = Path.Combine(TestPaths.NewTempDir(), "field.stars.csv");
        result.WriteCsv(csv);

        // For sigma 1.2 px the width would be 2.3548 × 1.2 ≈ 2.83 px, inside the accepted range.
        var (table, fwhm) = StarTable.ReadCsv(csv);
        Assert.Equal(16, table.Count);
        // Star 1 was given 50 + 1 = 51 pc, and star 5 is the predicted one.
        Assert.Equal((51.0, true), (table[1].DistancePc!.Value, table[5].Predicted));
        Assert.Equal(result.Stars[3].Lum, table[3].Lum, 3);
        Assert.InRange(fwhm, 2.2, 3.4);
    }

    [Fact]
    public void TheCacheHitsForTheSameInputsAndNamesTheOneThatChanged()
    {
        var (image, stars, _) = Field();
        var result = StarPhotometry.Measure(image, null, stars);
        string file = PhotometryCache.PathFor(Path.Combine(TestPaths.NewTempDir(), "field.fits"), 0);
        var key = PhotometryCache.KeyFor(image, null, stars);
        PhotometryCache.Save(file, key, result, stars);

        // A hit leaves reason null; a miss returns null and sets reason to the localised text
        // checked below.
        var hit = PhotometryCache.TryLoad(file, key, stars, out var reason);
        Assert.Null(reason);
        Assert.Equal(result.Stars.Select(s => s.Lum), hit!.Stars.Select(s => s.Lum));

        // Shifting only star 0 by one pixel is enough to make the key differ.
        var moved = stars.Select((s, n) => n == 0 ? s with { X = s.X + 1 } : s).ToList();
        Assert.Null(PhotometryCache.TryLoad(file, PhotometryCache.KeyFor(image, null, moved), moved, out reason));
        Assert.Equal(Loc.Get("strCacheStarsChanged"), reason);
        var options = new PhotometryOptions { ApertureRadius = 5 };
        Assert.Null(PhotometryCache.TryLoad(file, PhotometryCache.KeyFor(image, null, stars, options), stars, out reason));
        Assert.Equal(Loc.Get("strCacheOptionsChanged"), reason);
    }
}
