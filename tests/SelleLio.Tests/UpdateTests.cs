using SelleLio.App;
using SelleLio.App.Updates;
using SelleLio.Core.Localization;

namespace SelleLio.Tests;

[Collection(CultureCollection.Name)]
public class UpdateTests
{
    [Fact]
    public async Task ACheckWithTheFeedUnreachableEndsInCheckFailedAndListsNothing()
    {
        var service = new UpdateService("http://127.0.0.1:" + LicensingTestKit.ClosedPort() + "/updates");
        var dialog = new UpdateViewModel(service, new AppSettings(), new LicensingTestKit.NoUrlLauncher());

        await dialog.CheckCommand.ExecuteAsync(null);

        var failed = Loc.Get("strUpdCheckFailed").Split("{0}");
        Assert.StartsWith(failed[0], dialog.StatusText);
        Assert.EndsWith(failed[^1], dialog.StatusText);
        Assert.Empty(dialog.Releases);
        Assert.False(dialog.IsUpdateAvailable);
        Assert.False(dialog.IsWorking);
    }
}
