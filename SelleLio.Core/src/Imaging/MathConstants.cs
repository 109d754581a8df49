namespace SelleLio.Core.Imaging;

/// <summary>Default values of the scene's render options.</summary>
public static class MathConstants
{
    /// <summary>Star FWHM in image pixels; 0 means automatic (the scene's measured FWHM).</summary>
    public const double DefaultStarFwhmPx = 0;

    /// <summary>Splat cut-off: the level (output flux per pixel) where a star's profile stops being drawn, one step of a 16-bit frame.</summary>
    public const double DefaultThreshold = 1.0 / 65535;

    /// <summary>Largest magnification z/w at which a star is still drawn; nearer stars are passed.</summary>
    public const double DefaultMaxApproach = 100;

    /// <summary>Star colour saturation factor; 1 keeps the image's own.</summary>
    public const double DefaultStarSaturation = 1;

    /// <summary>Star size factor; 1 keeps the image's own.</summary>
    public const double DefaultStarSizeScale = 1;

    /// <summary>Star brightness factor; 1 keeps the image's own.</summary>
    public const double DefaultStarBrightness = 1;
}
