using SelleLio.Core.Imaging;

namespace SelleLio.Core.Scene;

/// <summary>Render parameters.</summary>
public sealed record RenderOptions
{
    /// <summary>Point spread function of a star.</summary>
    public PsfKind Psf { get; init; } = PsfKind.Moffat;

    /// <summary>Moffat power-law exponent.</summary>
    public double MoffatBeta { get; init; } = 2.5;

    /// <summary>Star FWHM (image pixels).</summary>
    public double FwhmPx { get; init; } = MathConstants.DefaultStarFwhmPx;

    /// <summary>FWHM of an output pixel, added to the star's in quadrature.</summary>
    public double PixelFwhmOut { get; init; } = 1.0;

    /// <summary>Exponent by which stars brighter than the reference flux widen (halo).</summary>
    public double HaloExponent { get; init; } = 0.2;

    /// <summary>Brightness level at which a star's splat is cut off.</summary>
    public double Threshold { get; init; } = MathConstants.DefaultThreshold;

    /// <summary>Largest magnification at which a star is still drawn.</summary>
    public double MaxApproach { get; init; } = MathConstants.DefaultMaxApproach;

    /// <summary>Draw the background.</summary>
    public bool DrawBackground { get; init; } = true;

    /// <summary>Draw the stars.</summary>
    public bool DrawStars { get; init; } = true;

    /// <summary>Trilinear interpolation of the background pyramid.</summary>
    public bool Trilinear { get; init; } = true;

    /// <summary>Zoom in so a rolled frame stays covered by the image.</summary>
    public bool CoverRoll { get; init; } = true;

    /// <summary>Background tone.</summary>
    public BackgroundTone BackgroundTone { get; init; } = BackgroundTone.White;

    /// <summary>Source of the star colours.</summary>
    public StarColorSource StarColorSource { get; init; } = StarColorSource.Gaia;

    /// <summary>Star colour saturation factor.</summary>
    public double StarSaturation { get; init; } = MathConstants.DefaultStarSaturation;

    /// <summary>Star size factor.</summary>
    public double StarSizeScale { get; init; } = MathConstants.DefaultStarSizeScale;

    /// <summary>Star brightness factor.</summary>
    public double StarBrightness { get; init; } = MathConstants.DefaultStarBrightness;
}
