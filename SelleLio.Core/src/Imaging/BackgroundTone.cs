namespace SelleLio.Core.Imaging;

/// <summary>
/// A tone curve for the background applied before the display stretch: a linear value whose
/// stretched value s would show is replaced by the one that shows as s^Gamma (1 = linear, values
/// under 1 lift the grey floor).
/// </summary>
public sealed class BackgroundTone
{
    private BackgroundTone(StretchParams stretch, double gamma)
    {
        Stretch = stretch;
        Gamma = gamma;
    }

    /// <summary>The neutral tone: Apply returns its input.</summary>
    public static BackgroundTone White { get; } = new(new StretchParams(0, 0.5, 0.5), 1.0);

    /// <summary>The display stretch the tone is computed through.</summary>
    public StretchParams Stretch { get; }

    /// <summary>The exponent on the stretched value.</summary>
    public double Gamma { get; }

    /// <summary>The tone for a display stretch and gamma.</summary>
    public static BackgroundTone Create(StretchParams stretch, double gamma) => new(stretch, gamma);

    /// <summary>The linear value that shows, after the stretch, as the original's stretched value to the power Gamma.</summary>
    public float Apply(float linear)
    {
        if (Gamma == 1.0) return linear;
        double s = Stretch.Apply(linear);
        return (float)Stretch.Inverse(Math.Pow(s, Gamma));
    }
}
