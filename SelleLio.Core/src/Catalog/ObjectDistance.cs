namespace SelleLio.Core.Catalog;

/// <summary>
/// Objektabstand in Parsec mit Name, Quelle und Anzahl.
/// </summary>
public sealed record ObjectDistance(string Name, double DistancePc, string Source, int Count);
