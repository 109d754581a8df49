namespace SelleLio.Core.Scene;

/// <summary>
/// How the stretched frame is composited into the output box: Filled
/// (cropping the overshoot) or Fit-ted with background bars when its aspect
/// differs from the source.
/// </summary>
public enum FrameFit
{
    /// <summary>Scale up to cover the box; overshoot hangs off the sides
    /// and is cropped away.</summary>
    Fill,
    /// <summary>Contain: the whole frame fits inside the box and any
    /// remainder area is background.</summary>
    Fit,
}
