namespace SelleLio.Core.Overlay;

/// <summary>별의 거리(pc)를 로그 눈금의 색으로 매핑한다. 가까울수록 빨강, 멀수록 보라.</summary>
public sealed class DistanceColorMap
{
    /// <summary>t=0에 해당하는 거리(pc).</summary>
    public double NearPc { get; init; } = 30;

    /// <summary>t=1에 해당하는 거리(pc).</summary>
    public double FarPc { get; init; } = 10_000;

    /// <summary>거리를 로그 눈금의 t∈[0,1]로 정규화.</summary>
    public double Normalize(double distancePc) =>
        Math.Clamp((Math.Log10(Math.Max(distancePc, 0.001)) - Math.Log10(NearPc)) /
                   (Math.Log10(FarPc) - Math.Log10(NearPc)), 0, 1);

    /// <summary>거리의 색. <c>null</c>이면 회색.</summary>
    public (byte r, byte g, byte b) ColorFor(double? distancePc) =>
        distancePc is null ? ((byte)160, (byte)160, (byte)160) : ColorAt(Normalize(distancePc.Value));

    /// <summary>정규화 값의 색(0=빨강, 1=보라), 구간별 선형 보간.</summary>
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

    /// <summary>정규화 t에 해당하는 거리(pc) — <see cref="Normalize"/>의 역.</summary>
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
