using SelleLio.Core.Imaging;

namespace SelleLio.Core.Scene;

/// <summary>渲染参数。</summary>
public sealed record RenderOptions
{
    /// <summary>点扩散函数类型。</summary>
    public PsfKind Psf { get; init; } = PsfKind.Moffat;

    /// <summary>Moffat 幂律指数。</summary>
    public double MoffatBeta { get; init; } = 2.5;

    /// <summary>星点 FWHM（图像像素）。</summary>
    public double FwhmPx { get; init; } = MathConstants.DefaultStarFwhmPx;

    /// <summary>输出像素尺度。</summary>
    public double PixelFwhmOut { get; init; } = 1.0;

    /// <summary>星晕（halo）的衰减指数。</summary>
    public double HaloExponent { get; init; } = 0.2;

    /// <summary>星点亮度阈值。</summary>
    public double Threshold { get; init; } = MathConstants.DefaultThreshold;

    /// <summary>最大逼近值。</summary>
    public double MaxApproach { get; init; } = MathConstants.DefaultMaxApproach;

    /// <summary>呈现背景。</summary>
    public bool DrawBackground { get; init; } = true;

    /// <summary>呈现恒星。</summary>
    public bool DrawStars { get; init; } = true;

    /// <summary>是否启用三线性插值。</summary>
    public bool Trilinear { get; init; } = true;

    /// <summary>是否覆盖滚转。</summary>
    public bool CoverRoll { get; init; } = true;

    /// <summary>背景色调。</summary>
    public BackgroundTone BackgroundTone { get; init; } = BackgroundTone.White;

    /// <summary>星点颜色来源。</summary>
    public StarColorSource StarColorSource { get; init; } = StarColorSource.Gaia;

    /// <summary>星点颜色饱和度系数。</summary>
    public double StarSaturation { get; init; } = MathConstants.DefaultStarSaturation;

    /// <summary>星点大小缩放系数。</summary>
    public double StarSizeScale { get; init; } = MathConstants.DefaultStarSizeScale;

    /// <summary>星点亮度缩放系数。</summary>
    public double StarBrightness { get; init; } = MathConstants.DefaultStarBrightness;
}
