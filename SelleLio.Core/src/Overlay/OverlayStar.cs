using SelleLio.Core.Catalog;

namespace SelleLio.Core.Overlay;

/// <summary>
/// A catalogue star placed on the displayed image: display pixel (x right, y down) and the colour
/// the overlay draws it in.
/// </summary>
public sealed record OverlayStar(GaiaStar Star, double X, double Y, byte R, byte G, byte B);
