namespace SelleLio.App.Updates;

/// <summary>Finds, downloads and installs newer versions of the program.</summary>
public interface IUpdateService
{
    /// <summary>True when the program runs from an installation that can update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>The version the last check found to install; null when there is none.</summary>
    string? AvailableVersion { get; }

    /// <summary>The releases newer than this one that the last check listed, newest first.</summary>
    IReadOnlyList<UpdateRelease> NewerReleases { get; }

    /// <summary>Looks for a newer version; true when one can be installed. Throws when the feed can't be read.</summary>
    Task<bool> CheckAsync();

    /// <summary>Downloads the update the last check found, reporting percent done.</summary>
    Task DownloadAsync(Action<int> progress);

    /// <summary>Installs the downloaded update and restarts the program.</summary>
    void ApplyAndRestart();
}
