namespace SelleLio.Core.Platform;

/// <summary>
/// Locates command-line tools a GUI launch does not forward: the GUI apps inherit
/// the display session's (minimal) environment rather than the user's shell PATH,
/// so <c>$PATH</c> alone misses tools installed under <c>~/.local/bin</c>.
/// </summary>
public static class ExecutableSearch
{
    /// <summary>Platform-specific on-disk file names for the given base names.</summary>
    public static string[] FileNames(params string[] baseNames) =>
        OperatingSystem.IsWindows()
            ? baseNames.Select(n => n + ".exe").ToArray()
            : baseNames;

    /// <summary>First on-disk <paramref name="fileNames"/> entry found on the PATH,
    /// or null.</summary>
    public static string? FindInPath(IEnumerable<string> fileNames)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With no PATH variable at all, the search returns null instead of searching the current
        // directory.
        if (string.IsNullOrEmpty(path))
            return null;
        foreach (var dir in path.Split(Path.PathSeparator,
                                       StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // For each directory all names are tried before moving on, so PATH order takes
            // precedence over the order of the names.
            foreach (var name in fileNames)
            {
                // Path.Combine and File.Exists can throw on malformed PATH entries; one bad entry
                // must not end the search.
                try
                {
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                    // Ignore invalid path components.
                }
            }
        }
        return null;
    }

    /// <summary>Root directories of the fixed (non-network) drives that are
    /// currently ready; empty on other platforms than Windows.</summary>
    public static IEnumerable<string> FixedDriveRoots()
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<string>();
        try
        {
            // ToList forces the enumeration inside the try, so errors raised by IsReady or
            // RootDirectory are caught here too.
            return DriveInfo.GetDrives()
                            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                            .Select(d => d.RootDirectory.FullName)
                            .ToList();
        }
        catch
        {
            // The drive list itself can fail (stale mounts, dying drives); no
            // drives are searched then.
            return Array.Empty<string>();
        }
    }

    /// <summary>Home of the desktop session.</summary>
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Enumeration options for the shim/launcher searches: case-insensitive,
    /// skipping inaccessible entries, and shallow — a recursive scan of a mount
    /// point would take forever.</summary>
    public static readonly EnumerationOptions IgnoreCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
    };
}
