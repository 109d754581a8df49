using SelleLio.Core.Localization;

namespace SelleLio.App.Updates;

/// <summary>
/// Una versión disponible para actualizar: su número y sus notas.
/// </summary>
public sealed class UpdateRelease
{
    /// <summary>
    /// The version and notes are stored as given, without checks. Title is recomputed from the
    /// version each time it is read.
    /// </summary>
    public UpdateRelease(string version, string notes) { Version = version; Notes = notes; }

    public string Version { get; }

    /// <summary>Título visible de la entrada: el nombre de la versión, traducido.</summary>
    public string Title => Loc.Format("strVersionTitle", Version);

    public string Notes { get; }
}
