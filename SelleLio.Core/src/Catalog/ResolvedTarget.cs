namespace SelleLio.Core.Catalog;

/// <summary>J2000 coordinates of a target, plus how they were obtained.</summary>
public sealed record ResolvedTarget(
    string Name,
    double RaDeg,
    double DecDeg,
    string Source,
    IReadOnlyList<string>? Identifiers = null);
