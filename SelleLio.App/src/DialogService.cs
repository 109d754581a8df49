/*
 * Shows the app's file pickers and modal windows, wrapping each blocking ShowDialog call in an
 * already-completed Task so callers can await it. Each call returns only after the user closes the
 * dialog. Modal windows take the application's main window as owner when there is one. The
 * language prompt uses it only when it is visible, so it also works before any main window exists.
 * IsMainWindowFree reports whether the main window is active with no visible owned windows on top
 * of it.
 */
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

public sealed class DialogService : IDialogService
{
    private static Window? MainWindowOrNull => System.Windows.Application.Current?.MainWindow;

    public bool IsMainWindowFree
    {
        get
        {
            var owner = MainWindowOrNull;
            // False when there is no main window or it is inactive, and also when any owned
            // window, such as an open modal, is still visible.
            return owner is { IsActive: true } &&
                   owner.OwnedWindows.Cast<Window>().All(w => !w.IsVisible);
        }
    }

    public Task<string?> OpenFileAsync(string filter, string? initialDirectory = null, string? title = null) =>
        Task.FromResult(OpenFile(filter, initialDirectory, title));

    private static string? OpenFile(string filter, string? initialDirectory, string? title)
    {
        var dlg = new OpenFileDialog { Filter = filter };
        if (!string.IsNullOrEmpty(initialDirectory)) dlg.InitialDirectory = initialDirectory;
        if (!string.IsNullOrEmpty(title)) dlg.Title = title;
        // ShowDialog returns a nullable bool, and only an explicit true counts as confirmed, so
        // cancelling or closing the dialog yields null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public Task<string?> SaveFileAsync(string filter, string fileName, string defaultExt,
        string? initialDirectory = null, string? title = null) =>
        Task.FromResult(SaveFile(filter, fileName, defaultExt, initialDirectory, title));

    private static string? SaveFile(string filter, string fileName, string defaultExt,
        string? initialDirectory, string? title)
    {
        var dlg = new SaveFileDialog { Filter = filter, FileName = fileName, DefaultExt = defaultExt };
        if (!string.IsNullOrEmpty(initialDirectory)) dlg.InitialDirectory = initialDirectory;
        if (!string.IsNullOrEmpty(title)) dlg.Title = title;
        // Same confirmation rule as OpenFile; the proposed file name and default extension are set
        // on the dialog before it opens.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public Task<bool> ShowLicenseAsync(LicenseViewModel viewModel)
    {
        // Owner may be null when the application has no main window, and the dialog is then shown
        // without an owner.
        var window = new LicenseWindow(viewModel) { Owner = MainWindowOrNull };
        return Task.FromResult(window.ShowDialog() == true);
    }

    public Task ShowUpdatesAsync(UpdateViewModel viewModel)
    {
        var window = new UpdateWindow(viewModel) { Owner = MainWindowOrNull };
        // The dialog result is ignored, and the completed task is returned only after the window
        // closes.
        window.ShowDialog();
        return Task.CompletedTask;
    }

    public Task<bool> ShowStarNetLicenseAsync(StarNetLicenseInfo info)
    {
        var window = new StarNetLicenseWindow(info) { Owner = MainWindowOrNull };
        return Task.FromResult(window.ShowDialog() == true);
    }

    public Task<bool> ShowLanguageAsync(LanguageViewModel viewModel) => Task.FromResult(ShowLanguage(viewModel));

    private static bool ShowLanguage(LanguageViewModel viewModel)
    {
        var window = new LanguageWindow(viewModel);

        // First run has no MainWindow yet (it's created after this prompt resolves) — centre on the
        // desktop rather than an owner that doesn't exist.
        if (MainWindowOrNull is { IsVisible: true } main)
        {
            window.Owner = main;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        return window.ShowDialog() == true;
    }
}
