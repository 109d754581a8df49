using System.Globalization;
using System.Resources;

namespace SelleLio.Core.Localization;

/// <summary>
/// The program's translated strings (Strings.resx in English, Strings.de.resx in German), looked up by key.
/// </summary>
public static class Loc
{
    static readonly ResourceManager Resources = new("SelleLio.Core.Localization.Strings", typeof(Loc).Assembly);

    // The cultures the process started with, which an empty culture name goes back to.
    static readonly CultureInfo SystemCulture = CultureInfo.CurrentCulture;
    static readonly CultureInfo SystemUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>The text of a key in the current UI culture; the key itself when no resource has it.</summary>
    public static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>The text of a key with its arguments filled in the current culture.</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>The text of a key with its arguments filled in the invariant culture (log lines with numbers).</summary>
    public static string FormatInvariant(string key, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key), args);

    /// <summary>Sets the UI and formatting culture of the process; an empty name restores the system's.</summary>
    public static void SetCulture(string name)
    {
        var culture = string.IsNullOrEmpty(name) ? SystemCulture : CultureInfo.GetCultureInfo(name);
        var uiCulture = string.IsNullOrEmpty(name) ? SystemUiCulture : culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
    }
}
