namespace SelleLio.Core.Overlay;

/// <summary>Maps a star's distance (pc) to a colour on a log scale: red for near, violet for far.</summary>
public sealed class DistanceColorMap
{
    /// <summary>Distance (pc) at t=0.</summary>
    public double NearPc { get; init; } = 30;

    /// <summary>Distance (pc) at t=1.</summary>
    public double FarPc { get; init; } = 10_000;

    /// <summary>Normalises a distance to t∈[0,1] on the log scale.</summary>
    public double Normalize(double distancePc) =>
        Math.Clamp((Math.Log10(Math.Max(distancePc, 0.001)) - Math.Log10(NearPc)) /
                   (Math.Log10(FarPc) - Math.Log10(NearPc)), 0, 1);

    /// <summary>Colour of a distance; grey for <c>null</c>.</summary>
    public (byte r, byte g, byte b) ColorFor(double? distancePc) =>
        distancePc is null ? ((byte)160, (byte)160, (byte)160) : ColorAt(Normalize(distancePc.Value));

    /// <summary>Colour of a normalised value (0=red, 1=violet), linear between the stops.</summary>
    public static (byte r, byte g, byte b) ColorAt(double t)
    {
        // The loop finds the first stop whose t is at or above the input and interpolates from the
        // stop before it. Inputs above 1 fall through to the last colour.
        for (var i = 1; i < Stops.Length; i++)
        {
            if (t > Stops[i].t) continue;
            var (t0, r0, g0, b0) = Stops[i - 1];
            var (t1, r1, g1, b1) = Stops[i];
            var u = (t - t0) / (t1 - t0);
            // Casting to byte truncates rather than rounds. Outside 0–1 the interpolation would
            // extrapolate, which Normalize's clamp prevents.
            return ((byte)(r0 + (r1 - r0) * u), (byte)(g0 + (g1 - g0) * u), (byte)(b0 + (b1 - b0) * u));
        }
        var last = Stops[^1];
        return (last.r, last.g, last.b);
    }

    /// <summary>Distance (pc) at a normalised t, the inverse of <see cref="Normalize"/>.</summary>
    public double DistanceAt(double t) =>
        Math.Pow(10, Math.Log10(NearPc) + t * (Math.Log10(FarPc) - Math.Log10(NearPc)));

    /// <summary>
    /// Stop t values must increase and start at 0. Otherwise `u` divides by zero or goes negative.
    /// </summary>
    private static readonly (double t, byte r, byte g, byte b)[] Stops =
    [
        (0.00, 255, 40, 40), (0.25, 255, 150, 30), (0.45, 255, 240, 60), (0.60, 90, 230, 90),
        (0.78, 60, 170, 255), (1.00, 170, 90, 255),
    ];
}
