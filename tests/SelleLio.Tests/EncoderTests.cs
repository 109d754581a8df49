/*
 * Runs the H.264 sink from MediaFoundationEncoderService against a real encoder. A small flight is
 * exported and ffprobe then checks its size and decoded frame count. A second test drives a sink
 * by hand to check that an encoder failure surfaces from FinishAsync.
 */
using System.Diagnostics;
using SelleLio.App.Export;
using SelleLio.Core.Export;
using SelleLio.Core.Scene;

namespace SelleLio.Tests;

public class EncoderTests
{
    [Fact]
    public async Task AnH264ExportGivesAnMp4OfTheAskedSizeAndFrameCount()
    {
        var service = new MediaFoundationEncoderService();
        await service.QueryAsync();
        var settings = new VideoExportSettings
        {
            OutputPath = Path.Combine(TestPaths.NewTempDir(), "flight.mp4"), Width = 64, Height = 48, Fps = 10,
        };
        var result = await VideoExporter.ExportAsync(SceneTests.SmallScene(), SceneTests.Flight(0.5), ExportTests.Stretch,
            new RenderOptions(), settings, service.CreateSink(settings), null, CancellationToken.None);

        // ffprobe must be on the PATH. -count_frames decodes the stream to count its frames, and
        // csv=p=0 prints "width,height,frames".
        var probe = Process.Start(new ProcessStartInfo("ffprobe",
            ["-v", "error", "-count_frames", "-select_streams", "v:0",
             "-show_entries", "stream=width,height,nb_read_frames", "-of", "csv=p=0", result.OutputPath])
            { RedirectStandardOutput = true })!;
        string line = (await probe.StandardOutput.ReadToEndAsync()).Trim();
        await probe.WaitForExitAsync();
        // A 0.5 flight at 10 fps gives 6 frames, as Flight(1) gives 11 in ExportTests, so both end
        // frames are counted.
        Assert.Equal("64,48,6", line);
    }

    [Fact]
    public async Task AFailingEncoderReportsFfmpegsMessageFromFinish()
    {
        var service = new MediaFoundationEncoderService();
        Assert.True((await service.QueryAsync()).HasH264);
        // H.264 in 4:2:0 refuses an odd width.
        var settings = new VideoExportSettings
        {
            OutputPath = Path.Combine(TestPaths.NewTempDir(), "odd.mp4"), Width = 33, Height = 32, Fps = 10,
        };
        await using var sink = service.CreateSink(settings);
        await sink.StartAsync(CancellationToken.None);
        // One BGRA frame takes 4 bytes per pixel: 33 × 32 × 4.
        await sink.WriteAsync(new byte[33 * 32 * 4], CancellationToken.None);
        // The encoder's complaint is expected only from FinishAsync, not from StartAsync or
        // WriteAsync.
        var ex = await Assert.ThrowsAsync<IOException>(sink.FinishAsync);
        Assert.Contains("divisible by 2", ex.Message);
    }
}
