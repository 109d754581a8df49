/*
 * Serves a one-shot update feed from a local HttpListener. It checks that UpdateViewModel's check
 * lists only newer full releases, newest first, each with its own slice of the release notes, and
 * that no install is offered.
 */
using System.Net;
using System.Text;
using SelleLio.App;
using SelleLio.App.Updates;

namespace SelleLio.Tests;

public class UpdateTests
{
    [Fact]
    public async Task ACheckListsTheNewerFullReleasesNewestFirstEachWithItsOwnNotes()
    {
        // Newer versions are built from the installed major: an installed 1.4.0 gives 2.0.0 and
        // 3.0.0.
        string installed = UpdateService.CurrentVersion, v1 = Newer(1), v2 = Newer(2);
        string Newer(int majors) => $"{Version.Parse(installed).Major + majors}.0.0";
        // The first release's notes hold both versions' sections; a delta package and the installed version don't count.
        var feed = Encoding.UTF8.GetBytes($$"""
            {"Assets": [{"Type": "Full", "Version": "{{v1}}", "NotesMarkdown": "## Version {{v2}}\n- Faster export\n## Version {{v1}}\n- Labels fixed"},
              {"Type": "Delta", "Version": "{{Newer(3)}}"}, {"Type": "Full", "Version": "{{v2}}"}, {"Type": "Full", "Version": "{{installed}}"}]}
            """);
        using var server = new HttpListener();
        string feedUrl = $"http://127.0.0.1:{LicensingTestKit.ClosedPort()}/updates/";
        server.Prefixes.Add(feedUrl);
        server.Start();
        // Only the first request gets an answer; the handler writes the feed bytes and then closes
        // the response.
        _ = server.GetContextAsync().ContinueWith(async c => { await c.Result.Response.OutputStream.WriteAsync(feed); c.Result.Response.Close(); });
        var dialog = new UpdateViewModel(new UpdateService(feedUrl), new AppSettings(), new LicensingTestKit.NoUrlLauncher());

        await dialog.CheckCommand.ExecuteAsync(null);

        // v2 has no notes of its own. Its bullet comes from the "## Version" section in v1's
        // markdown, with "-" rendered as "•".
        Assert.Equal([(v2, "• Faster export"), (v1, "• Labels fixed")], dialog.Releases.Select(r => (r.Version, r.Notes)));
        // Listed from the feed alone: nothing installed for Velopack to update.
        Assert.False(dialog.IsUpdateAvailable);
    }
}
