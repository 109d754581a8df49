// Builds the bright-star catalogue (SelleLio.Core/src/Catalog/Data/bright-stars.csv) from
// Wikidata with BrightStarCatalogBuilder.
// Usage: SelleLio.CatalogBuilder OUTPUT.csv [ENDPOINT] [VMAG-LIMIT]
using System.Globalization;
using SelleLio.Core.Catalog;
using SelleLio.Core.Localization;

if (args.Length is < 1 or > 3)
{
    Console.Error.WriteLine(Loc.Get("strCatalogBuilderUsage"));
    return 2;
}

var defaults = new BrightStarCatalogBuilder();
var builder = new BrightStarCatalogBuilder
{
    Endpoint = args.Length > 1 ? args[1] : defaults.Endpoint,
    VMagLimit = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : defaults.VMagLimit,
};
var result = await builder.BuildAsync(new ConsoleLog());
await File.WriteAllTextAsync(args[0], result.Csv);
return 0;

/// <summary>Writes progress at once, in order (Progress&lt;T&gt; would post it to the thread pool).</summary>
sealed class ConsoleLog : IProgress<string>
{
    public void Report(string value) => Console.WriteLine(value);
}
