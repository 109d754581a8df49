using SelleLio.App.Export;
using SelleLio.Core.Export;

namespace SelleLio.Tests;

public class EncoderTests
{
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
        await sink.WriteAsync(new byte[33 * 32 * 4], CancellationToken.None);
        var ex = await Assert.ThrowsAsync<IOException>(sink.FinishAsync);
        Assert.Contains("divisible by 2", ex.Message);
    }
}
