using SelleLio.Core.Localization;

namespace SelleLio.App.Updates;

/// <summary>
/// A version available to update to: its number and its notes.
/// </summary>
public sealed class UpdateRelease
{
    /// <summary>
    /// The version and notes are stored as given, without checks. Title is recomputed from the
    /// version each time it is read.
    /// </summary>
    public UpdateRelease(string version, string notes) { Version = version; Notes = notes; }

    public string Version { get; }

    /// <summary>Display title of the entry: the version name, localized.</summary>
    public string Title => Loc.Format("strVersionTitle", Version);

    public string Notes { get; }
}
