using SelleLio.Core.Export;
using SelleLio.Core.Localization;

namespace SelleLio.App;

/// <summary>
/// Formato de vídeo que ofrece el desplegable (valor + nombre visible).
/// El selector muestra <see cref="Display"/>.
/// </summary>
public sealed record ExportFormatItem(VideoCodec Codec, string Name, bool Available)
{
    /// <summary>Texto que muestra el desplegable: marca los no disponibles.</summary>
    public string Display => Available ? Name : Loc.Format("strFormatUnavailable", Name);
}

/// <summary>
/// Perfil de calidad del desplegable: el valor (<see cref="Quality"/>) y su nombre visible.
/// </summary>
public sealed record ExportQualityItem(VideoQuality Quality, string Name);
