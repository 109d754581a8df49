using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SelleLio.Core.Platform;

namespace SelleLio.Core.StarRemoval;

/// <summary>Reads the licence text that ships beside a StarNet program.</summary>
public static partial class StarNetLicense
{
    /// <summary>Id of the state in which no licence text was found beside the program.</summary>
    public const string NoLicenseId = "none";

    /// <summary>
    /// Finds the licence file in the program's folder (LICENSE*, LICENCE*, EULA*) and returns its
    /// text, the revision it names and an id that changes whenever the text does.
    /// </summary>
    public static StarNetLicenseInfo Read(string? exePath)
    {
        var file = FindLicenseFile(exePath);
        var text = file is null ? null : File.ReadAllText(file).Trim();
        if (string.IsNullOrEmpty(text))
            return new StarNetLicenseInfo(NoLicenseId, null, null, file);

        // Line endings are normalised so the same text does not count as changed after a copy
        // between systems.
        var normalised = text.ReplaceLineEndings("\n");
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)));
        var m = RevisionPattern().Match(normalised);
        return new StarNetLicenseInfo(id, m.Success ? m.Groups[1].Value : null, text, file);
    }

    private static string? FindLicenseFile(string? exePath)
    {
        var dir = string.IsNullOrEmpty(exePath) ? null : Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (dir is null || !Directory.Exists(dir)) return null;
        // Sorted so the same folder always yields the same file.
        return new[] { "licen*", "eula*" }
            .SelectMany(p => Directory.EnumerateFiles(dir, p, ExecutableSearch.IgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            .FirstOrDefault(f => Path.GetExtension(f).ToLowerInvariant() is "" or ".txt" or ".md");
    }

    [GeneratedRegex(@"\b(?:revision|rev\.|version)\s*[:#]?\s*(\d[\w.\-]*)", RegexOptions.IgnoreCase)]
    private static partial Regex RevisionPattern();
}
