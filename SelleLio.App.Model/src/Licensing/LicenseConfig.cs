namespace SelleLio.App.Licensing;

/// <summary>
/// Public license constants.
/// </summary>
public static class LicenseConfig
{
    /// <summary>Checkout link for the purchase button.</summary>
    public const string BuyUrl = "https://license-server.example/buy";

    /// <summary>Displayed next to the purchase button.</summary>
    public const string PriceText = "· 19 €";

    public const string LicenseServerUrl = "https://license-server.example";

    /// <summary>
    /// These two values are the embedded public key; IsConfigured requires both to be non-empty.
    /// </summary>
    public const string PublicKeyX = "D6IZHsjG8wJxJq6TNUykPwhgt1YumLR3Q-8UiUFpUW0";
    public const string PublicKeyY = "Wyhqls80tmmUzOeifN50rpI8IQouyzU05rbZZznUqHE";
    public const string Product = "obvidor";

    public const int RevalidateDays = 7;

    /// <summary>Trial downsampling cap: 640 px on the long side, or at most ~0.23 Mpx (e.g. 480 × 480).</summary>
    public const int TrialMaxLongSide = 640;
    public const int TrialMaxPixels = 480 * 480;

    /// <summary>True once a public key has been embedded.</summary>
    public static bool IsConfigured => PublicKeyX.Length > 0 && PublicKeyY.Length > 0;

    /// <summary>The output dimensions the trial limit produces for a source of the given size.</summary>
    public static (int Width, int Height) TrialSize(int width, int height)
    {
        // Rounds to an even size of at least 2, e.g. 479.6 gives 480 and 0.4 gives 2.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2d) * 2);
        // Zero or negative sizes are passed through unchanged.
        if (width <= 0 || height <= 0) return (width, height);

        // The smaller of the long-side and pixel-count limits wins, and nothing is upscaled. For
        // 4000 × 3000 the long side gives 0.16 and the pixel count about 0.139, so the output is
        // 554 × 416.
        var scale = Math.Min(1d, Math.Min(TrialMaxLongSide / (double)Math.Max(width, height),
                                          Math.Sqrt(TrialMaxPixels / ((double)width * height))));
        return scale >= 1d ? (width, height) : (Even(width * scale), Even(height * scale));
    }

    /// <summary>Whether the trial limit changes the output size at all.</summary>
    public static bool IsLimitedInTrial(int width, int height)
    {
        var (trialWidth, trialHeight) = TrialSize(width, height);
        // Even-rounding can change a size when the scale is below 1, so the sizes are compared
        // instead of the scale.
        return trialWidth != width || trialHeight != height;
    }
}
