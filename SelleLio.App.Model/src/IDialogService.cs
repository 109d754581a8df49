using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

/// <summary>The program's file pickers and modal dialogs.</summary>
public interface IDialogService
{
    /// <summary>True when the main window has focus and shows no dialog of its own.</summary>
    bool IsMainWindowFree { get; }

    /// <summary>Asks for a file to open; null when cancelled.</summary>
    Task<string?> OpenFileAsync(string filter, string? initialDirectory = null, string? title = null);

    /// <summary>Asks where to save a file; null when cancelled.</summary>
    Task<string?> SaveFileAsync(string filter, string fileName, string defaultExt,
        string? initialDirectory = null, string? title = null);

    /// <summary>Shows the licence dialog; true when the user chose Continue.</summary>
    Task<bool> ShowLicenseAsync(LicenseViewModel viewModel);

    /// <summary>Shows the update dialog until the user closes it.</summary>
    Task ShowUpdatesAsync(UpdateViewModel viewModel);

    /// <summary>Shows the StarNet licence; true when the user accepted it.</summary>
    Task<bool> ShowStarNetLicenseAsync(StarNetLicenseInfo info);

    /// <summary>Shows the language choice; true when the user confirmed it.</summary>
    Task<bool> ShowLanguageAsync(LanguageViewModel viewModel);
}
