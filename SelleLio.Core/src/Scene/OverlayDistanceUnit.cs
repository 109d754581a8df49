namespace SelleLio.Core.Scene;

/// <summary>Unit in which an overlay shows distances.</summary>
public enum OverlayDistanceUnit
{
    /// <summary>
    /// Reordering members shifts their numeric values.
    /// </summary>
    LightYears,
    Parsec,
}
