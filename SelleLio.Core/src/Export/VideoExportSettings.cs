using SelleLio.Core.Scene;

namespace SelleLio.Core.Export;

/// <summary>
/// Everything the encoder needs. <see cref="BitrateMbps"/> overrides the quality ladder
/// when positive — <see cref="EffectiveBitrateMbps"/> is what is actually used.
/// </summary>
public sealed record VideoExportSettings
{
    public required string OutputPath { get; init; }

    /// <summary>
    /// Defaults to 3840x2160 at 30 fps, H.264, High quality; these feed the derived bitrate when no
    /// custom value is given.
    /// </summary>
    public int               Width        { get; init; } = 3840;
    public int               Height       { get; init; } = 2160;
    public double            Fps             { get; init; } = 30;
    public VideoCodec        Codec           { get; init; } = VideoCodec.H264;
    /// <summary>
    /// Zero or any negative value means unset, since only a positive value overrides the quality
    /// ladder.
    /// </summary>
    public double            BitrateMbps     { get; init; }             // 0 = take it from Quality
    public VideoQuality      Quality         { get; init; } = VideoQuality.High;
    public FrameFit          Fit             { get; init; } = FrameFit.Fit;
    /// <summary>
    /// With LastFrame, bounds the exported range; either end left null leaves that end open.
    /// </summary>
    public int?              FirstFrame      { get; init; }             // null = from the start
    public int?              LastFrame       { get; init; }             // null = to the end

    /// <summary>
    /// The bitrate that is used. A custom Mbps value always wins; an unset one is derived from the
    /// quality preset, codec, resolution and frame rate.
    /// <see cref="VideoQuality.Custom"/> without a value falls back to High.
    /// </summary>
    public double EffectiveBitrateMbps => BitrateMbps > 0
        ? BitrateMbps
        : VideoCodecs.QualityBitrateMbps(
              Quality == VideoQuality.Custom ? VideoQuality.High : Quality,
              Codec, Width, Height, Fps);
}

/// <summary>One progress tick.</summary>
public readonly record struct ExportProgress(
    int      Done,
    int      Total,
    double  FramesPerSecond,
    TimeSpan Elapsed,
    TimeSpan Remaining);

/// <summary>
/// Cancelled marks a run that stopped early, so Frames may be fewer than requested.
/// </summary>
public sealed record ExportResult(string OutputPath, int Frames, TimeSpan Duration, bool Cancelled);
