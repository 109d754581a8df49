using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SelleLio.Core.Catalog;

namespace SelleLio.Tests;

public class CatalogTests
{
    static StubServer Tap(params string[] tables) => new("tap",
        tables.Select(t => Path.Combine(TestPaths.RepoRoot, "tests", "SelleLio.Tests", "Data", "tap", t + ".csv")).ToArray());

    [Fact]
    public async Task GaiaConeQueryReturnsTheConeUnderTheLimitAndIsCached()
    {
        string cache = TestPaths.NewTempDir();
        IReadOnlyList<GaiaStar> stars;
        string endpoint;
        using (var tap = Tap("gaiadr3.gaia_source", "external.gaiaedr3_distance"))
        {
            endpoint = tap.Endpoint;
            var gaia = new GaiaTapClient { Endpoint = endpoint, CacheDirectory = cache };
            // The three fixture rows are asserted, and the test name calls this result the cone
            // under the limit.
            stars = await gaia.QueryConeAsync(100, 20, 0.25, 14, 10);
            Assert.Equal([1001L, 1002L, 1003L], stars.Select(s => s.SourceId));
            // These fields are expected from the external.gaiaedr3_distance table served next to
            // gaia_source, and the star checked below is expected to have no distance.
            Assert.Equal<(double?, double?, double?, double?)>((120.5, 118.0, 123.0, 121.0), (stars[0].DistGeo, stars[0].DistGeoLo, stars[0].DistGeoHi, stars[0].DistPhotoGeo));
            Assert.Null(stars[2].Distance);
            Assert.False(gaia.LastQuery!.Truncated);

            // Only the last argument changes from 10 to 2, and LastQuery must then report 2 and
            // Truncated.
            await gaia.QueryConeAsync(100, 20, 0.25, 14, 2);
            Assert.Equal(new GaiaQueryInfo(2, true, 10.0), gaia.LastQuery);
        }

        // The server is gone: the same query comes from the cache, another cone finds nothing there.
        var offline = new GaiaTapClient { Endpoint = endpoint, CacheDirectory = cache };
        Assert.Equal(stars, await offline.QueryConeAsync(100, 20, 0.25, 14, 10));
        Assert.False(offline.LastQuery!.Truncated);
        Assert.Null(await offline.TryLoadCachedAsync(100, 20, 0.3, 14, 10));
    }

    [Fact]
    public async Task HipparcosConeIsServedAndARefusedQueryIsATapException()
    {
        using var tap = Tap("hipparcos.main");
        // Hipparcos number 501 is asserted as the only row returned for this cone.
        var hip = await new HipparcosClient { Endpoint = tap.Endpoint, CacheDirectory = null }.QueryConeAsync(100, 20, 0.25, 8);
        Assert.Equal([501], hip.Select(s => s.HipId));
        // This server has no Gaia tables, so it refuses the Gaia query.
        var gaia = new GaiaTapClient { Endpoint = tap.Endpoint, CacheDirectory = null };
        await Assert.ThrowsAsync<TapException>(() => gaia.QueryConeAsync(100, 20, 0.25, 14, 10));
    }

    /// <summary>
    /// Worked case: a parallax of 10 mas gives 1000 / 10 = 100 pc. A ratio of parallax to error
    /// below 3, or a negative or empty parallax, gives no distance.
    /// </summary>
    [Theory]
    [InlineData("10", "1", 100.0)]    // π/σ = 10
    [InlineData("10", "", 100.0)]     // no error given: taken as it is
    [InlineData("10", "4", null)]     // π/σ = 2.5 < 3
    [InlineData("-2", "0.1", null)]
    [InlineData("", "", null)]
    public void HipparcosParallaxBecomesADistanceOnlyWhenReliable(string plxMas, string errMas, double? pc)
    {
        // The Hipparcos service gives parallaxes in degrees.
        static string Deg(string mas) => mas.Length == 0 ? "" : (double.Parse(mas, CultureInfo.InvariantCulture) / 3.6e6).ToString("R", CultureInfo.InvariantCulture);
        // The row gives Hp 5 and K0III, which the next assertions require to come back as G 4.75
        // and BP−RP 1.0.
        var star = Assert.Single(HipparcosClient.ParseCsv(
            "hipno,ra,dec,parallax,e_parallax,hpmag,sptype\r\n" + $"7,10,20,{Deg(plxMas)},{Deg(errMas)},5,K0III\r\n"));
        Assert.Equal(pc, star.Distance is { } d ? Math.Round(d, 6) : null);
        Assert.Equal((7, 1.0, 4.75), (star.HipId!.Value, star.BpRp!.Value, Math.Round(star.GMag, 6)));
    }

    /// <summary>
    /// A type the colour scale does not cover, such as WC8, or an empty type must give null.
    /// </summary>
    [Theory]
    [InlineData("B9", -0.04)]
    [InlineData("kA2hA5mA7V", 0.07)]    // lower-case prefixes are skipped
    [InlineData("M", 2.975)]            // no subclass: middle of the class
    [InlineData("", null)]
    [InlineData("WC8", null)]
    public void ColourFromSpectralType(string sp, double? bpRp) =>
        Assert.Equal(bpRp, HipparcosClient.ColorFromSpectralType(sp) is { } c ? Math.Round(c, 6) : null);

    [Fact]
    public void BrightStarsLoadAndMergeIntoTheGaiaList()
    {
        var catalog = BrightStarCatalog.Default;
        Assert.NotNull(catalog);
        // Passes for any default catalogue holding at least 20 stars.
        Assert.True(catalog.Stars.Count >= 20);
        // Exactly one star is expected in this cone, and it must be Sirius, at 2.64 pc after
        // rounding.
        var sirius = Assert.Single(catalog.QueryCone(101.29, -16.72, 1, 6));
        Assert.Equal(("Sirius", 2.64), (sirius.StarName, Math.Round(sirius.Distance!.Value, 2)));

        // A Gaia star at Sirius's place in 2016 without a distance is matched and gets one; Vega is added.
        var (ra, dec) = sirius.PositionAt(2016);
        // The copy sits at Sirius's 2016 position, 0.3 mag fainter and with no distance. The match
        // must still succeed, and the merged star must keep SourceId 42 while taking Sirius's name
        // and distance.
        var gaia = new GaiaStar(42, ra, dec, null, null, sirius.GMag + 0.3, null, null, null, null, null);
        var vega = catalog.QueryCone(279.23, 38.78, 1, 6);
        // The supplement is Sirius plus the Vega cone, so one star is matched and one added.
        var merged = CatalogMerge.AddSupplement([gaia], [sirius, .. vega], 2016);
        Assert.Equal((1, 1, 1), (merged.Added, merged.Matched, merged.DistancesFilled));
        Assert.Equal((42L, "Sirius", BrightStarCatalog.CatalogName), (merged.Stars[0].SourceId, merged.Stars[0].StarName, merged.Stars[0].DistanceCatalog));
        Assert.Equal("Vega", merged.Stars[1].StarName);
    }
}

/// <summary>A stand-in server from stubs/ on a free 127.0.0.1 port, stopped on dispose.</summary>
sealed class StubServer : IDisposable
{
    readonly Process _process;

    public int Port { get; }

    public string Endpoint => $"http://127.0.0.1:{Port}/sync";

    public StubServer(string name, params string[] args)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var psi = new ProcessStartInfo(TestPaths.Stub(name)) { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Port.ToString(CultureInfo.InvariantCulture));
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // The stand-in writes one line once it listens.
        if (_process.StandardOutput.ReadLine() is null)
            throw new InvalidOperationException($"stand-in {name} did not start");
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
