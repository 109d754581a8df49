namespace SelleLio.Core.Scene;

/// <summary>Where an overlay is anchored on the frame.</summary>
public enum OverlayCorner
{
    /// <summary>
    /// Reordering members shifts their numeric values.
    /// </summary>
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    BottomCenter,
}
