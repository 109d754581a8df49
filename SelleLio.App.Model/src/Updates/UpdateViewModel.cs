/*
 * Drives the update dialog: runs checks and installs through the update service and exposes status
 * text, progress and the newer-release list for binding, plus a persisted auto-check preference.
 * IsWorking disables both commands while either runs, and installing also needs IsUpdateAvailable.
 * Initialize starts a check or shows cached results and stores the callback run just before the
 * restart.
 */
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.Core.Localization;

namespace SelleLio.App.Updates;

public sealed partial class UpdateViewModel : ObservableObject
{
    private const string AppHomepage = "https://www.product-site.example/";

    private readonly IUpdateService _updates;
    private readonly AppSettings _settings;
    private readonly IUrlLauncher _urls;
    /// <summary>
    /// A no-op default lets InstallAsync call it even if Initialize never set one.
    /// </summary>
    private Action _beforeRestart = () => { };

    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(InstallCommand))] public partial bool IsUpdateAvailable { get; private set; }
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(CheckCommand))] public partial bool IsWorking { get; private set; }
    /// <summary>
    /// -1 shows an indeterminate bar; 0 to 100 is the download percentage.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))] public partial int Progress { get; private set; } = -1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasReleases))] public partial IReadOnlyList<UpdateRelease> Releases { get; private set; } = [];

    public UpdateViewModel(IUpdateService updates, AppSettings settings, IUrlLauncher urls) { _updates = updates; _settings = settings; _urls = urls; }

    public bool IsInstalled => _updates.IsInstalled;
    public bool IsNotInstalled => !_updates.IsInstalled;
    public bool HasReleases => Releases.Count > 0;
    public bool IsProgressIndeterminate => Progress < 0;
    /// <summary>
    /// Drops the scheme and trailing slash for display.
    /// </summary>
    public string HomepageText => AppHomepage.Replace("https://", "").TrimEnd('/');
    /// <summary>
    /// Settings are saved and change is raised only when the value really changes.
    /// </summary>
    public bool AutoCheck { get => _settings.AutoCheckUpdates; set { if (_settings.AutoCheckUpdates == value) return; _settings.AutoCheckUpdates = value; _settings.Save(); OnPropertyChanged(nameof(AutoCheck)); } }

    public void Initialize(bool checkNow, Action beforeRestart)
    {
        _beforeRestart = beforeRestart;
        // Earlier results held by the service are reused unless a fresh check is asked for; the
        // check runs without being awaited.
        if (checkNow || _updates.NewerReleases.Count == 0) _ = CheckAsync();
        else ShowAvailable();
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        // Old results are cleared first so a failed check does not leave a stale list shown.
        IsWorking = true; IsUpdateAvailable = false; Releases = [];
        Progress = -1; StatusText = Loc.Get("strUpdChecking");
        try
        {
            // Exceptions from the check become status text instead of propagating.
            await _updates.CheckAsync();
            if (_updates.NewerReleases.Count > 0) ShowAvailable();
            else StatusText = Loc.Format("strUpdUpToDate", UpdateService.CurrentVersion);
        }
        catch (Exception ex) { StatusText = Loc.Format("strUpdCheckFailed", ex.Message); }
        finally { IsWorking = false; }
    }
    /// <summary>
    /// Backs CheckCommand, whose state is refreshed whenever IsWorking changes.
    /// </summary>
    private bool CanCheck() => !IsWorking;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // Only a failure resets IsWorking; on success it stays true, so both commands stay
        // disabled while the app restarts.
        IsWorking = true; Progress = 0; StatusText = Loc.Format("strUpdDownloading", 0);
        // Created here, so reports are posted to the synchronization context current at this point
        // before properties change.
        var progress = new Progress<int>(p => { Progress = p; StatusText = Loc.Format("strUpdDownloading", p); });
        try
        {
            await _updates.DownloadAsync(p => ((IProgress<int>)progress).Report(p));
            StatusText = Loc.Get("strUpdInstalling");
            // Runs before ApplyAndRestart so the host can prepare for the restart.
            _beforeRestart();
            _updates.ApplyAndRestart();
        }
        catch (Exception ex) { Progress = -1; IsWorking = false; StatusText = Loc.Format("strUpdFailed", ex.Message); }
    }
    private bool CanInstall() => !IsWorking && IsUpdateAvailable;

    [RelayCommand]
    private void OpenHomepage() => _urls.Open(AppHomepage);

    private void ShowAvailable()
    {
        Releases = _updates.NewerReleases;
        // Releases can be listed while install stays disabled: when the manager found no update,
        // for example because the app is not installed, AvailableVersion is null.
        IsUpdateAvailable = _updates.AvailableVersion != null;
        // Then the first, newest listed release is shown; both callers reach this only with a
        // non-empty list.
        var available = _updates.AvailableVersion ?? Releases[0].Version;
        var current = UpdateService.CurrentVersion;
        StatusText = Releases.Count > 1 ? Loc.Format("strUpdFoundMany", Releases.Count, available, current) : Loc.Format("strUpdFoundOne", available, current);
    }
}
