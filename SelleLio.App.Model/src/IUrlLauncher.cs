namespace SelleLio.App;

/// <summary>Opens web addresses and documents with the system's default program.</summary>
public interface IUrlLauncher
{
    /// <summary>Opens the URL or file path; an empty one is ignored.</summary>
    void Open(string url);
}
