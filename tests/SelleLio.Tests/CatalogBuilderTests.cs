using SelleLio.Core.Catalog;

namespace SelleLio.Tests;

public class CatalogBuilderTests
{
    [Fact]
    public async Task BuilderReplacesSystemsDropsNonStarsAndDuplicatesAndWritesAReadableCsv()
    {
        using var sparql = new StubServer("sparql",
            Path.Combine(TestPaths.RepoRoot, "tests", "SelleLio.Tests", "Data", "sparql", "entities.json"));
        var result = await new BrightStarCatalogBuilder { Endpoint = sparql.Endpoint }.BuildAsync();
        Assert.Equal((6, 1, 1, 1, 4), (result.Total, result.NonStellar, result.Systems, result.Duplicates, result.Written));

        var stars = BrightStarCatalog.Parse(new StringReader(result.Csv)).Stars;
        Assert.Equal(["Q101", "Q103", "Q104", "Q106"], stars.Select(s => s.WikidataId));
        // Preferred V only; the parallax with the smallest error.
        Assert.Equal(("Alpha Testi", 1.0, 90.91, 12.5, -7.25),
            (stars[0].StarName, stars[0].VMag, Math.Round(stars[0].Distance!.Value, 2), stars[0].PmRa, stars[0].PmDec));
        // Components take the system's parallax (given in arcseconds) where they have none.
        Assert.Equal((200.0, 200.0), (Math.Round(stars[1].Distance!.Value, 6), Math.Round(stars[2].Distance!.Value, 6)));
        // The brighter duplicate stays and takes the fainter one's name and parallax.
        Assert.Equal(("Delta Testi", 50.0, 5.0), (stars[3].StarName, Math.Round(stars[3].Distance!.Value, 6), stars[3].VMag));
    }
}
