namespace SelleLio.Core.Scene;

/// <summary>
/// Easing curve applied to a param track segment over its ease window.
/// </summary>
public enum Easing
{
    /// <summary>
    /// Member order sets the numeric values; reordering changes any value stored as a number.
    /// </summary>
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}
