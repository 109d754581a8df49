using SelleLio.Core.Localization;

namespace SelleLio.Core.Scene;

/// <summary>
/// Star colours for the background overlay: from the measured flux (normalised
/// to unit mean — brightness comes from the image itself, cf. sellelio_scene.h)
/// or from the Gaia BP-RP colour index through the blackbody table.
/// </summary>
public static class StarColors
{
    public const double MinBpRp = -0.5;
    public const double MaxBpRp = 4.0;
    public const double Step = 0.01;

    /// <summary>Effective temperature of a main-sequence star with the given BP-RP
    /// colour.</summary>
    public static double TeffFromBpRp(double bpRp)
    {
        double c = Math.Clamp(bpRp, MinBpRp, MaxBpRp);
        double theta = 0.4929 + 0.5092 * c - 0.0353 * c * c;
        return 5040.0 / theta;
    }

    /// <summary>Blackbody chromaticity (unit-mean) at the temperature of the given
    /// BP-RP colour, interpolated from the computed table.</summary>
    public static (double R, double G, double B) FromBpRp(double bpRp)
    {
        // The position in the table is counted in 0.01 steps from -0.5. For example, BP-RP 0.82
        // gives pos 132, so entries 132 and 133 blend with f near 0.
        double pos = (Math.Clamp(bpRp, MinBpRp, MaxBpRp) - MinBpRp) / Step;
        // Capping at Length-2 keeps i+1 in range when the colour is clamped to 4.0, where pos
        // equals exactly 450.
        int i = Math.Min((int)pos, Lut.Length - 2);
        double f = pos - i;
        var (r0, g0, b0) = Lut[i];
        var (r1, g1, b1) = Lut[i + 1];
        return (r0 + (r1 - r0) * f, g0 + (g1 - g0) * f, b0 + (b1 - b0) * f);
    }

    /// <summary>Star colour (unit mean) for the given colour source; saturation 1.0
    /// keeps the image's own colours. Gaia falls back to the flux colour per star.</summary>
    public static (double R, double G, double B) Flux(SceneStar star, StarColorSource source,
                                                      double saturation)
    {
        var f = star.Flux;
        double r0 = f.Length > 0 ? f[0] : 0, g0 = f.Length > 1 ? f[1] : r0, b0 = f.Length > 2 ? f[2] : g0;
        bool usable = source == StarColorSource.Gaia
                      && double.IsFinite(star.BpRp);
        // Flux colour at saturation 1 needs no renormalising, so the measured values come back
        // untouched, including zero or odd channels.
        if (!usable && Math.Abs(saturation - 1.0) < 1e-6)
            return (r0, g0, b0);
        double mean = (r0 + g0 + b0) / 3.0;
        // A zero or negative mean has no chromaticity to scale, so the raw flux is returned
        // unchanged.
        if (mean <= 0)
            return (r0, g0, b0);
        double r, g, b;
        if (!usable)
        {
            (r, g, b) = (r0 / mean, g0 / mean, b0 / mean);
        }
        else
        {
            (r, g, b) = FromBpRp(star.BpRp);
        }
        (r, g, b) = Saturate(r, g, b, saturation);
        // Chromaticity is unit-mean, so multiplying by the flux mean restores the star's measured
        // brightness for both sources.
        return (mean * r, mean * g, mean * b);
    }

    /// <summary>Saturation control (cf. sellelio_scene.h), renormalised to unit
    /// mean: 0 gives grey chromaticity, 1 the loaded chromaticity, &gt; 1 more
    /// saturated. Channels are clamped at zero; a zero mean falls back to grey.</summary>
    public static (double R, double G, double B) Saturate(double r, double g, double b,
                                                          double saturation)
    {
        double s = Math.Max(0.0, saturation);
        // Each channel is scaled away from grey (1.0) by s. For example, r=1.5 at s=2 gives 2.0,
        // and channels that would go negative stop at 0.
        r = Math.Max(0.0, 1.0 + s * (r - 1.0));
        g = Math.Max(0.0, 1.0 + s * (g - 1.0));
        b = Math.Max(0.0, 1.0 + s * (b - 1.0));
        double mean = (r + g + b) / 3.0;
        return mean > 0 ? (r / mean, g / mean, b / mean) : (1.0, 1.0, 1.0);
    }

    /// <summary>(BP-RP - MinBpRp) / Step → unit-mean blackbody chromaticity.</summary>
    private static readonly (double R, double G, double B)[] Lut = BuildLut();

    private static (double R, double G, double B)[] BuildLut()
    {
        const int steps = 450;
        // 450 steps of 0.01 span -0.5 to 4.0, and the +1 includes both ends, giving 451 entries.
        int n = steps + 1;
        var lut = new (double R, double G, double B)[n];
        for (int k = 0; k < n; k++)
            lut[k] = Blackbody(TeffFromBpRp(MinBpRp + k * Step));
        return lut;
    }

    /// <summary>Blackbody chromaticity at the given effective temperature: Planck
    /// spectrum ⊗ CIE 1931 colour matching (Wyman, Sloan, Shirley 2013; stepsize 2nm),
    /// then XYZ→sRGB, normalised to unit mean (cf. chromaticity_from_teff in spectrum.cpp).</summary>
    public static (double R, double G, double B) Blackbody(double teff)
    {
        double x = 0, y = 0, z = 0;
        for (double nm = 380; nm <= 780; nm += 2)
        {
            double l = nm * 1e-9;
            // This is Planck's law without constant factors, with 0.014387769 m·K as the second
            // radiation constant; the later unit-mean normalisation cancels the scale.
            double j = 1.0 / (Math.Pow(l, 5) * (Math.Exp(0.014387769 / (l * teff)) - 1.0));
            x += j * (1.056 * G(nm, 599.8, 37.9, 31.0) + 0.362 * G(nm, 442.0, 16.0, 26.7)
                      - 0.065 * G(nm, 501.1, 20.4, 26.2));
            y += j * (0.821 * G(nm, 568.8, 46.9, 40.5) + 0.286 * G(nm, 530.9, 16.3, 31.1));
            z += j * (1.217 * G(nm, 437.0, 11.8, 36.0) + 0.681 * G(nm, 459.0, 26.0, 13.8));
        }
        // XYZ→sRGB (CIE 1931, the reference curves above)
        double r = Math.Max(0, 3.2406 * x - 1.5372 * y - 0.4986 * z);
        double g = Math.Max(0, -0.9689 * x + 1.8758 * y + 0.0415 * z);
        double b = Math.Max(0, 0.0557 * x - 0.204 * y + 1.0570 * z);
        double mean = (r + g + b) / 3.0;
        return mean > 0 ? (r / mean, g / mean, b / mean) : (1, 1, 1);
    }

    private static double G(double nm, double mu, double s1, double s2)
    {
        // Each lobe is an asymmetric Gaussian, with width s1 below the peak and s2 above it.
        double dx = (nm - mu) / (nm < mu ? s1 : s2);
        return Math.Exp(-0.5 * dx * dx);
    }
}
