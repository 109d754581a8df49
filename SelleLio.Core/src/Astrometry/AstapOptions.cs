namespace SelleLio.Core.Astrometry;

public sealed record AstapOptions
{
    public required string AstapPath { get; init; }
    /// <summary>-r in degrees: how far radec_hint may be off. 30 covers alt-az mount levelling errors.</summary>
    public double SearchRadiusDeg { get; init; } = 30;
    /// <summary>-fov in degrees: sensor field height.</summary>
    public double FieldHeightDeg { get; init; }
    /// <summary>-z: bin factor.</summary>
    public int Downsample { get; init; }
    /// <summary>
    /// The hint is optional; when either value is null no position hint can be formed and the
    /// search relies on the radius alone.
    /// </summary>
    public double? RaHintDeg { get; init; }
    public double? DecHintDeg { get; init; }
    /// <summary>
    /// Upper bound for one solving run; the default allows three minutes.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(3);
}

public sealed record AstapResult(bool Solved, Wcs? Wcs, string? WcsFile, string Message, int ExitCode);
