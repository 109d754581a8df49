namespace SelleLio.Core.Scene;

/// <summary>
/// One scene star with its per-channel flux.
/// </summary>
/// <param name="BpRp">Gaia BP-RP color index (blue minus red magnitude); NaN when unknown.</param>
public sealed record SceneStar(double X, double Y, double? DistancePc,
    double[] Flux, bool Predicted = false, double GMag = double.NaN, string? Name = null,
    double BpRp = double.NaN)
{
    /// <summary>Mean flux across channels — output luminosity.</summary>
    public double Lum => Flux.Length == 0 ? 0 : Flux.Average();
}
