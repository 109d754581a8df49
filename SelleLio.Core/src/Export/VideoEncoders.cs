namespace SelleLio.Core.Export;

/// <summary>
/// The available encoder names, per codec family.
/// </summary>
public sealed record VideoEncoders(
    IReadOnlyList<string> H264,
    IReadOnlyList<string> Hevc)
{
    /// <summary>
    /// A family counts as available as soon as it lists at least one encoder name.
    /// </summary>
    public bool HasH264 => H264.Count > 0;
    public bool HasHevc => Hevc.Count > 0;

    /// <summary>
    /// Shared instance with both lists empty, so both Has flags are false.
    /// </summary>
    public static VideoEncoders None { get; } = new([], []);
}
