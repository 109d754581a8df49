/*
 * Tests VideoExporter with the PNG sequence sink: frame count, file naming, the PNG header,
 * cancellation part way, and how the bitrate is chosen. The shared Stretch is also used by
 * EncoderTests.
 */
using System.Buffers.Binary;
using SelleLio.Core.Export;
using SelleLio.Core.Imaging;
using SelleLio.Core.Scene;

namespace SelleLio.Tests;

public class ExportTests
{
    internal static readonly StretchParams Stretch = new(0.0, 0.05, 0.5);

    [Fact]
    public async Task APngExportWritesOneSixteenBitFilePerFrameOfTheAskedSize()
    {
        string dir = TestPaths.NewTempDir();
        var settings = new VideoExportSettings
        {
            OutputPath = Path.Combine(dir, "flight.png"), Width = 40, Height = 24, Fps = 10, Codec = VideoCodec.Png16,
        };
        var result = await VideoExporter.ExportAsync(SceneTests.SmallScene(), SceneTests.Flight(0.5), Stretch,
            new RenderOptions(), settings, new PngSequenceSink(settings), null, CancellationToken.None);

        // Ordering the names lets files[0] be the first frame, which must equal the OutputPath the
        // export reports.
        var files = Directory.GetFiles(Path.GetDirectoryName(result.OutputPath)!, "*.png").Order().ToArray();
        Assert.Equal((6, false), (result.Frames, result.Cancelled));
        Assert.Equal(6, files.Length);
        Assert.Equal(result.OutputPath, files[0]);
        var png = File.ReadAllBytes(files[^1]);
        // IHDR: width, height, bit depth 16, colour type 2 (RGB).
        Assert.Equal((40, 24, (byte)16, (byte)2), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
            BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), png[24], png[25]));
    }

    [Fact]
    public async Task ACancelledExportReportsCancelledWithTheFramesWrittenSoFar()
    {
        using var cts = new CancellationTokenSource();
        var settings = new VideoExportSettings
        {
            OutputPath = Path.Combine(TestPaths.NewTempDir(), "flight.png"), Width = 16, Height = 12, Fps = 10,
        };
        // Reports arrive during the export, so cancelling inside Report stops it after the second
        // frame, and result.Frames is 2.
        var progress = new CancelAfter(2, cts);
        var result = await VideoExporter.ExportAsync(SceneTests.SmallScene(), SceneTests.Flight(1), Stretch,
            new RenderOptions(), settings, new PngSequenceSink(settings), progress, cts.Token);
        Assert.Equal((2, true), (result.Frames, result.Cancelled));
        // The total is still the full 11 frames of Flight(1) at 10 fps.
        Assert.Equal(11, progress.Total);
    }

    [Fact]
    public void ACustomBitrateWinsOverTheQualityLadder()
    {
        var ladder = new VideoExportSettings { OutputPath = "x.mp4", Width = 1920, Height = 1080, Quality = VideoQuality.Small };
        // With no bitrate set, the rate follows the Small rung for this codec, size and 30 fps.
        Assert.Equal(VideoCodecs.QualityBitrateMbps(VideoQuality.Small, VideoCodec.H264, 1920, 1080, 30), ladder.EffectiveBitrateMbps);
        Assert.Equal(7.5, (ladder with { BitrateMbps = 7.5 }).EffectiveBitrateMbps);
        // Custom without a value takes High's rate, as an unset bitrate does.
        Assert.Equal(VideoCodecs.AutoBitrateMbps(VideoCodec.H264, 1920, 1080, 30),
            (ladder with { Quality = VideoQuality.Custom }).EffectiveBitrateMbps);
    }

    /// <summary>Cancels synchronously once <paramref name="frames"/> frames are reported.</summary>
    private sealed class CancelAfter(int frames, CancellationTokenSource cts) : IProgress<ExportProgress>
    {
        public int Total { get; private set; }

        /// <summary>
        /// Total keeps the last reported total. Cancelling once Done reaches the limit happens
        /// before the exporter goes on to the next frame.
        /// </summary>
        public void Report(ExportProgress value)
        {
            Total = value.Total;
            if (value.Done >= frames) cts.Cancel();
        }
    }
}
