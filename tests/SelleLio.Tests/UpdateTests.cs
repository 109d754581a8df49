using System.Net;
using System.Text;
using System.Text.Json;
using SelleLio.App;
using SelleLio.App.Updates;
using SelleLio.Core.Localization;

namespace SelleLio.Tests;

[Collection(CultureCollection.Name)]
public class UpdateTests
{
    [Fact]
    public async Task ACheckListsTheNewerFullReleasesNewestFirstEachWithItsOwnNotes()
    {
        string installed = UpdateService.CurrentVersion;
        string Newer(int majors) => $"{Version.Parse(installed).Major + majors}.0.0";
        // One release's notes hold the sections of two versions; a delta package and the installed version don't count.
        var feed = JsonSerializer.Serialize(new
        {
            Assets = new[]
            {
                new { Type = "Full", Version = Newer(1), NotesMarkdown = $"## Version {Newer(2)}\n- Faster export\n## Version {Newer(1)}\n- Labels fixed" },
                new { Type = "Delta", Version = Newer(3), NotesMarkdown = "" },
                new { Type = "Full", Version = Newer(2), NotesMarkdown = "" },
                new { Type = "Full", Version = installed, NotesMarkdown = $"## Version {installed}\n- Old" },
            },
        });
        using var server = new HttpListener();
        string feedUrl = $"http://127.0.0.1:{LicensingTestKit.ClosedPort()}/updates/";
        server.Prefixes.Add(feedUrl);
        server.Start();
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            bool index = context.Request.Url!.AbsolutePath == "/updates/releases.win.json";
            context.Response.StatusCode = index ? 200 : 404;
            if (index) await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(feed));
            context.Response.Close();
        });
        var dialog = new UpdateViewModel(new UpdateService(feedUrl), new AppSettings(), new LicensingTestKit.NoUrlLauncher());

        await dialog.CheckCommand.ExecuteAsync(null);

        Assert.Equal([(Newer(2), "• Faster export"), (Newer(1), "• Labels fixed")], dialog.Releases.Select(r => (r.Version, r.Notes)));
        Assert.Equal(Loc.Format("strUpdFoundMany", 2, Newer(2), installed), dialog.StatusText);
        // Listed from the feed alone: this copy is not an installation Velopack could update.
        Assert.False(dialog.IsUpdateAvailable);
    }
}
