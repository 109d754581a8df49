namespace SelleLio.Core.Catalog;

/// <summary>
/// What the last Gaia cone query returned: the star count, whether the answer stopped at the
/// requested maximum, and the G magnitude the list is complete to in that case.
/// </summary>
public sealed record GaiaQueryInfo(int Count, bool Truncated, double CompleteToMag);
