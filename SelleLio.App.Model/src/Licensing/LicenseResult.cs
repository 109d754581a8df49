namespace SelleLio.App.Licensing;

/// <summary>Outcome of a licensing operation.</summary>
public sealed record LicenseResult(bool Success, string Message);
