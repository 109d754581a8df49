namespace SelleLio.App.Licensing;

/// <summary>The licence state: activation of a key, and the trial when there is no licence.</summary>
public interface ILicenseService
{
    /// <summary>True while a verified licence is held; false means the program runs as the trial.</summary>
    bool IsLicensed { get; }

    /// <summary>Raised when a licence is gained or dropped.</summary>
    event EventHandler? StatusChanged;

    /// <summary>Activates a licence key with the licence server and keeps the licence it returns.</summary>
    Task<LicenseResult> ActivateAsync(string key);

    /// <summary>Asks the licence server again once the revalidation period has passed.</summary>
    Task RevalidateAsync();
}
