/*
 * Checks coordinate parsing in decimal, unit-marked sexagesimal and colon forms, and checks that
 * an out-of-range RA, a four-number text and a name are refused. It then cuts off outside network
 * access and checks that ResolveAsync and ObjectDistanceResolver still answer from built-in lists.
 */
using System.Net;
using System.Net.Sockets;
using SelleLio.Core.Catalog;
using SelleLio.Core.Localization;

namespace SelleLio.Tests;

public class ResolverTests
{
    /// <summary>
    /// RA in sexagesimal form is in hours: 00h42m44.3s = (42/60 + 44.3/3600) × 15 = 10.684583°.
    /// "-00:27:25" gives −(27/60 + 25/3600) = −0.456944°.
    /// </summary>
    [Theory]
    [InlineData("10.6847 41.2687", 10.6847, 41.2687)]
    [InlineData("00h42m44.3s +41°16'09\"", 10.684583, 41.269167)]
    [InlineData("05:35:17, -00:27:25", 83.820833, -0.456944)]   // the sign of "-00" counts
    [InlineData("400 10", null, null)]
    [InlineData("12 30 45 +10", null, null)]
    [InlineData("M31", null, null)]
    public void CoordinatesParse(string text, double? ra, double? dec)
    {
        bool ok = ObjectResolver.TryParseCoordinates(text, out double r, out double d);
        Assert.Equal(ra is not null, ok);
        if (ok) Assert.Equal((ra!.Value, dec!.Value), (Math.Round(r, 6), Math.Round(d, 6)));
    }

    [Fact]
    public async Task WithoutCdsTheBuiltInListsAnswer()
    {
        // Every request off this machine goes to a closed local port, as if CDS were unreachable;
        // the stand-ins on 127.0.0.1 stay reachable for the other tests.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, and stopping the listener leaves that port
        // closed, so every proxied request is refused. DefaultProxy is process-wide and stays set
        // after this test.
        probe.Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}", BypassOnLocal: true);
        probe.Stop();

        // The lower-case, spaced query comes back under the list's own spelling, "M 31".
        var target = await ObjectResolver.ResolveAsync("m 31");
        Assert.Equal(("M 31", 10.685, 41.269, Loc.Get("strBuiltInList")), (target!.Name, target.RaDeg, target.DecDeg, target.Source));
        var distance = await ObjectDistanceResolver.ResolveAsync("Andromeda");
        Assert.Equal((765e3, Loc.Get("strBuiltInListRounded")), (distance!.DistancePc, distance.Source));
        Assert.Null(await ObjectResolver.ResolveAsync("Nowhere Nebula"));
    }
}
