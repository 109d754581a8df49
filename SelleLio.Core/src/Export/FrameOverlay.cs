namespace SelleLio.Core.Export;

/// <summary>
/// Layout of a raw-frame buffer handed to a sink or overlay: 16-bit RGB48 or
/// 8-bit BGRA8.
/// </summary>
public enum FramePixelFormat
{
    /// <summary>
    /// Six bytes per pixel (three 16-bit channels), so a frame is width·height·6 bytes. Bgra8 uses
    /// width·height·4.
    /// </summary>
    Rgb48,
    Bgra8,
}

/// <summary>
/// Per-frame overlay hook. The render loop composites overlays onto each
/// raw frame before the frame reaches a video sink, the PNG sequence, or the
/// in-app preview; one compositing point for every output.
///
/// Contract: <paramref name="frame"/> is a sink-owned scratch buffer rewritten
/// the next frame, so implementations mutate it in place and must NOT retain
/// the buffer. <paramref name="time"/> is THIS frame's timeline time in
/// seconds, so overlays key off the frame actually emitted right now. An
/// overlay that cannot run (a failed rasterise, say) simply leaves the frame
/// untouched — exporting bare frames beats failing the export.
/// </summary>
public interface IFrameOverlay
{
    /// <summary>
    /// Called once per overlay per frame on the same buffer, so overlays stack in call order.
    /// </summary>
    void Apply(byte[] frame, int width, int height, FramePixelFormat format, double time);
}
