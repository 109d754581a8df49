/*
 * Offers German and English for the settings dialog, starts on German only when the installed UI
 * language is German, and exposes the choice as a culture string that round-trips through the
 * Language property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelleLio.App;

/// <summary>Sprachwahl für den Einstellungs-Dialog.</summary>
public sealed record LanguageOption(string DisplayName, string Culture);

public sealed partial class LanguageViewModel : ObservableObject
{
    public IReadOnlyList<LanguageOption> Languages { get; }

    [ObservableProperty]
    public partial LanguageOption SelectedLanguage { get; set; }

    public LanguageViewModel()
    {
        Languages = new[] { new LanguageOption("Deutsch", "de-DE"), new LanguageOption("English", "en") };
        // Languages must be assigned first, since Find searches that list.
        SelectedLanguage = Find(
            System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "de"
                ? "de-DE" : "en")!;
    }

    public string Language
    {
        get => SelectedLanguage.Culture;
        // An unlisted culture such as "fr" falls back to English, so the getter then returns "en".
        set => SelectedLanguage = Find(value) ?? Find("en")!;
    }

    private LanguageOption? Find(string culture) =>
        Languages.FirstOrDefault(l => l.Culture == culture);
}
