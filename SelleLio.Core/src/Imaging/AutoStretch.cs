namespace SelleLio.Core.Imaging;

/// <summary>
/// The preview's automatic display stretch (linked over the channels): the black point a few
/// noise widths below the median, and the midtone that puts the median at a quarter of full scale.
/// </summary>
public static class AutoStretch
{
    private const double TargetBackground = 0.25;
    private const double ShadowSigmas = 2.8;
    // MAD × 1.4826 estimates a Gaussian sigma.
    internal const double MadToSigma = 1.4826;

    /// <summary>The stretch of an image, from the median and spread of its channel mean.</summary>
    public static StretchParams Compute(AstroImage image)
    {
        var sample = MtfStretch.LuminanceSample(image);
        double median = MtfStretch.Median(sample);
        for (int k = 0; k < sample.Length; k++) sample[k] = (float)Math.Abs(sample[k] - median);
        double sigma = MadToSigma * MtfStretch.Median(sample);
        // The black point stays in 0..median and below 1, so the rescale never divides by zero.
        double black = Math.Clamp(median - ShadowSigmas * sigma, 0, Math.Min(median, 0.999));
        double midtone = MtfStretch.MidtoneFor((median - black) / (1 - black), TargetBackground);
        return new StretchParams(black, median, midtone);
    }

    /// <summary>The image through the stretch as width·height·4 bytes BGRA (mono as grey, alpha opaque).</summary>
    public static byte[] ToBgra(AstroImage image, StretchParams stretch) =>
        ToBgra(image.Width, image.Height, image.Channels, (c, i) => image.Planes[c][i], stretch);

    /// <summary>
    /// Values given per (channel, pixel index) through the stretch as width·height·4 bytes BGRA;
    /// channels 0, 1, 2 are red, green and blue, one channel is grey.
    /// </summary>
    public static byte[] ToBgra(int width, int height, int channels, Func<int, int, float> valueAt, StretchParams stretch)
    {
        var bgra = new byte[width * height * 4];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x, o = 4 * i;
                byte r = ToByte(stretch.Apply(valueAt(0, i)));
                if (channels >= 3)
                {
                    bgra[o] = ToByte(stretch.Apply(valueAt(2, i)));
                    bgra[o + 1] = ToByte(stretch.Apply(valueAt(1, i)));
                }
                else
                {
                    bgra[o] = bgra[o + 1] = r;
                }
                bgra[o + 2] = r;
                bgra[o + 3] = 255;
            }
        });
        return bgra;
    }

    private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
