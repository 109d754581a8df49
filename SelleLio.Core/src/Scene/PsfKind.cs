namespace SelleLio.Core.Scene;

/// <summary>Point-spread-function profile used for stars.</summary>
public enum PsfKind
{
    /// <summary>
    /// Reordering members shifts their numeric values.
    /// </summary>
    Gauss,
    Moffat,
}
