namespace SelleLio.Core.StarRemoval;

/// <summary>The licence text that ships beside a StarNet program, as shown for acceptance.</summary>
/// <param name="Id">Identifies the text (a hash of it), or the state of having none; what the settings store once accepted.</param>
/// <param name="Revision">The revision the text names, or null when it names none.</param>
/// <param name="Text">The licence text, or null when no licence file was found.</param>
/// <param name="FilePath">The licence file that was read, or null.</param>
public sealed record StarNetLicenseInfo(string Id, string? Revision, string? Text, string? FilePath)
{
    /// <summary>True when a licence file with text was found.</summary>
    public bool HasText => !string.IsNullOrEmpty(Text);
}
