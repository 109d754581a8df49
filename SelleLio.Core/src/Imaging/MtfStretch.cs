namespace SelleLio.Core.Imaging;

/// <summary>
/// The midtones transfer function MTF(m, x) = (m − 1)·x / ((2m − 1)·x − m): 0 and 1 stay, m goes
/// to one half. StarNet gets the image through it and the result goes back through Inverse.
/// </summary>
public sealed class MtfStretch
{
    private MtfStretch(double midtone) => Midtone = midtone;

    /// <summary>The midtone balance m (0..1; 0.5 is linear).</summary>
    public double Midtone { get; }

    /// <summary>The stretch whose midtone maps the median to the target (both 0..1).</summary>
    public static MtfStretch FromMedian(double median, double target) =>
        new(MidtoneFor(median, target));

    /// <summary>Median of the per-pixel channel mean, sampled on at most about a million pixels.</summary>
    public static double MedianLuminance(AstroImage image) => Median(LuminanceSample(image));

    /// <summary>The per-pixel channel mean at evenly spaced pixels, at most about a million of them.</summary>
    internal static float[] LuminanceSample(AstroImage image)
    {
        var planes = image.Planes;
        int n = image.Width * image.Height;
        int step = Math.Max(1, n / 1_000_000);
        var sample = new float[(n + step - 1) / step];
        float inv = 1f / planes.Length;
        for (int k = 0; k < sample.Length; k++)
        {
            float s = 0;
            foreach (var p in planes) s += p[k * step];
            sample[k] = s * inv;
        }
        return sample;
    }

    /// <summary>The stretched value of a linear one (clamped to 0..1).</summary>
    public float Forward(float v) => (float)Mtf(Midtone, Math.Clamp(v, 0f, 1f));

    /// <summary>The linear value of a stretched one: MTF with 1 − m undoes MTF with m.</summary>
    public float Inverse(float v) => (float)Mtf(1 - Midtone, Math.Clamp(v, 0f, 1f));

    /// <summary>MTF(m, x) for x in 0..1.</summary>
    internal static double Mtf(double m, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        return (m - 1) * x / ((2 * m - 1) * x - m);
    }

    /// <summary>The m with MTF(m, x) = y, which is MTF(y, x); x is kept inside (0, 1) so m stays usable.</summary>
    internal static double MidtoneFor(double x, double y) =>
        Mtf(Math.Clamp(y, 1e-6, 1 - 1e-6), Math.Clamp(x, 1e-6, 1 - 1e-6));

    /// <summary>Median of the values (sorts them in place); NaNs sort first and count as values.</summary>
    internal static double Median(float[] values)
    {
        if (values.Length == 0) return 0;
        Array.Sort(values);
        int n = values.Length;
        return n % 2 == 1 ? values[n / 2] : 0.5 * (values[n / 2 - 1] + values[n / 2]);
    }
}
