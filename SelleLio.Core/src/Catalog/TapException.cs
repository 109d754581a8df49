namespace SelleLio.Core.Catalog;

/// <summary>
/// A TAP service refused a query or answered with something other than the requested table.
/// </summary>
public sealed class TapException(string message) : Exception(message);
