namespace SelleLio.Core.Scene;

/// <summary>
/// Where stars get their color: Image takes it from the frames themselves;
/// Gaia colors every star from its Gaia catalogue data.
/// </summary>
public enum StarColorSource
{
    /// <summary>
    /// Reordering members shifts their numeric values.
    /// </summary>
    Image,
    Gaia,
}
