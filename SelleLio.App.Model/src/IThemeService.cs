namespace SelleLio.App;

/// <summary>Switches the program's colours between the light and the dark theme.</summary>
public interface IThemeService
{
    /// <summary>Applies the light theme when <paramref name="light"/> is true, else the dark one.</summary>
    void Apply(bool light);
}
