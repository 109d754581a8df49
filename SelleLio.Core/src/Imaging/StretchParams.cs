namespace SelleLio.Core.Imaging;

/// <summary>
/// The preview's display stretch, fixed once per loaded image: values below Black clip to 0, the
/// rest is rescaled to 0..1 and bent by the midtones transfer function.
/// </summary>
/// <param name="Black">Shadows clipping point (linear).</param>
/// <param name="Median">The image's median (linear): the background level, the stars-only view's pedestal.</param>
/// <param name="Midtone">Midtone balance of the transfer function (0.5 is linear).</param>
public sealed record StretchParams(double Black, double Median, double Midtone)
{
    /// <summary>The displayed value (0..1) of a linear one.</summary>
    public double Apply(double linear) =>
        MtfStretch.Mtf(Midtone, Math.Clamp((linear - Black) / (1 - Black), 0, 1));

    /// <summary>The linear value that shows as the displayed value (0..1).</summary>
    internal double Inverse(double display) =>
        Black + (1 - Black) * MtfStretch.Mtf(1 - Midtone, Math.Clamp(display, 0, 1));
}
