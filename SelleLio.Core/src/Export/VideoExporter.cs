using System.Diagnostics;
using SelleLio.Core.Imaging;
using SelleLio.Core.Scene;

namespace SelleLio.Core.Export;

/// <summary>
/// The export render loop: each frame of the camera path rendered, stretched for display,
/// overlaid and handed to the sink, through one reusable frame buffer.
/// </summary>
public static class VideoExporter
{
    /// <summary>
    /// Renders frames FirstFrame..LastFrame (the whole path when unset) at t = frame / fps into
    /// <paramref name="sink"/>, then finishes and disposes it. Cancellation stops early and
    /// reports the frames written so far.
    /// </summary>
    public static async Task<ExportResult> ExportAsync(StarScene scene, CameraPath path,
        StretchParams stretch, RenderOptions options, VideoExportSettings settings, IVideoSink sink,
        IProgress<ExportProgress>? progress, CancellationToken ct, IFrameOverlay? overlay = null)
    {
        await using var _ = sink;
        double fps = settings.Fps;
        int last = settings.LastFrame ?? path.FrameCount(fps) - 1;
        int first = settings.FirstFrame ?? 0;
        int total = Math.Max(0, last - first + 1);
        int width = settings.Width, height = settings.Height;
        var format = sink.PixelFormat;
        var frame = new byte[width * height * (format == FramePixelFormat.Rgb48 ? 6 : 4)];
        var viewport = Viewport.ForFrame(scene.Width, scene.Height, width, height, settings.Fit);
        var clock = Stopwatch.StartNew();
        int done = 0;
        bool cancelled = false;

        await sink.StartAsync(ct);
        try
        {
            for (int i = first; i <= last; i++)
            {
                ct.ThrowIfCancellationRequested();
                double t = i / fps;
                var render = SceneRenderer.Render(scene, path.CameraAt(scene, t), viewport, options, ct);
                Fill(frame, render, stretch, format);
                overlay?.Apply(frame, width, height, format, t);
                // Not cancelled mid-frame: a half-written frame would spoil the file's end.
                await sink.WriteAsync(frame, CancellationToken.None);
                done++;
                var elapsed = clock.Elapsed;
                double rate = done / Math.Max(elapsed.TotalSeconds, 1e-6);
                progress?.Report(new ExportProgress(done, total, rate, elapsed,
                    TimeSpan.FromSeconds((total - done) / rate)));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            cancelled = true;
        }
        // Finishing a cancelled run still closes a playable file with the frames so far.
        await sink.FinishAsync();
        return new ExportResult(sink.OutputPath, done, clock.Elapsed, cancelled);
    }

    /// <summary>The rendered planes through the display stretch into the frame buffer.</summary>
    private static void Fill(byte[] frame, RenderResult render, StretchParams stretch, FramePixelFormat format)
    {
        var planes = render.Planes;
        // A mono render shows as grey: every channel reads plane 0.
        var r = planes[0];
        var g = planes.Length >= 3 ? planes[1] : r;
        var b = planes.Length >= 3 ? planes[2] : r;
        int width = render.Width;
        Parallel.For(0, render.Height, y =>
        {
            for (int i = y * width, end = i + width; i < end; i++)
            {
                if (format == FramePixelFormat.Rgb48)
                {
                    // R, G, B as 16-bit little-endian words.
                    int o = 6 * i;
                    Put16(frame, o, stretch.Apply(r[i]));
                    Put16(frame, o + 2, stretch.Apply(g[i]));
                    Put16(frame, o + 4, stretch.Apply(b[i]));
                }
                else
                {
                    int o = 4 * i;
                    frame[o] = To8(stretch.Apply(b[i]));
                    frame[o + 1] = To8(stretch.Apply(g[i]));
                    frame[o + 2] = To8(stretch.Apply(r[i]));
                    frame[o + 3] = 255;
                }
            }
        });
    }

    private static void Put16(byte[] frame, int o, double v)
    {
        int sample = (int)Math.Round(Math.Clamp(v, 0, 1) * 65535);
        frame[o] = (byte)sample;
        frame[o + 1] = (byte)(sample >> 8);
    }

    private static byte To8(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
