using SelleLio.Core.Export;
using SelleLio.Core.Localization;

namespace SelleLio.App;

/// <summary>
/// A video format offered by the dropdown (value + display name).
/// The picker shows <see cref="Display"/>.
/// </summary>
public sealed record ExportFormatItem(VideoCodec Codec, string Name, bool Available)
{
    /// <summary>Text the dropdown shows: marks unavailable formats.</summary>
    public string Display => Available ? Name : Loc.Format("strFormatUnavailable", Name);
}

/// <summary>
/// A quality profile for the dropdown: the value (<see cref="Quality"/>) and its display name.
/// </summary>
public sealed record ExportQualityItem(VideoQuality Quality, string Name);
