using System.Threading;
using System.Threading.Tasks;

namespace SelleLio.Core.Export;

/// <summary>
/// Output codecs for the video export. H.264 and HEVC are encoder-pipe sinks;
/// PNG 16-bit is the archival fallback that needs no external tool, so export
/// always has a working path.
/// </summary>
public enum VideoCodec
{
    /// <summary>
    /// H264 and Hevc need an external encoder reachable through the pipe. Png16 does not.
    /// </summary>
    H264,
    Hevc,
    Png16,
}

/// <summary>Quality presets, mapped to encoder CRF / quantizer.</summary>
public enum VideoQuality
{
    /// <summary>
    /// Custom leaves the CRF or quantizer to the export settings instead of a preset.
    /// </summary>
    Highest,
    High,
    Medium,
    Small,
    VerySmall,
    Custom,
}

/// <summary>
/// Finds the available video encoders and creates the sink for a given set of
/// export settings.
/// </summary>
public interface IVideoEncoderService
{
    Task<VideoEncoders> QueryAsync();

    /// <summary>
    /// The returned sink must be started before the first frame, finished, then disposed.
    /// </summary>
    IVideoSink CreateSink(VideoExportSettings settings);
}

/// <summary>
/// A per-frame output endpoint. The render loop owns ONE reusable frame buffer;
/// the sink consumes the frame synchronously — an encoder sink copies it onto its
/// pipe, the PNG sink writes it to disk — so export stays constant-memory with no
/// queue of rasterised frames. Backpressure is the pipe (or the disk write).
/// </summary>
public interface IVideoSink : System.IAsyncDisposable
{
    /// <summary>Layout of the frame buffers this sink consumes. Rgb48 or
    /// Bgra8. Decided up front — the render loop sizes its one buffer from
    /// it — and constant for the sink's lifetime.</summary>
    FramePixelFormat PixelFormat { get; }

    /// <summary>Absolute path of the primary artifact this sink WILL write: the
    /// single video file, or — for the PNG codec — the frame SEQUENCE's first
    /// frame. Lets the render loop launch it on completion.</summary>
    string OutputPath { get; }

    /// <summary>Bring the sink up (spawn pipe + drain tasks, create directories)
    /// before the first frame, so failures surface up front.</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>Consume one frame in <see cref="PixelFormat"/> layout,
    /// synchronously as far as the caller is concerned (frame is reused).</summary>
    ValueTask WriteAsync(byte[] frame, CancellationToken ct);

    /// <summary>Flush and close the output but keep the sink ALIVE: the
    /// render loop surfaces any tail error, then disposes. Writing
    /// after FinishAsync is invalid.</summary>
    Task FinishAsync();
}
