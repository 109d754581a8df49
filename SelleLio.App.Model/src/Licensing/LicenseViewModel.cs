using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.Core.Localization;

namespace SelleLio.App.Licensing;

/// <summary>
/// The licence dialog: the licence state, key entry and activation, and the purchase link. Made
/// with <see cref="ForExport"/> it asks before an export the trial reduces, and its Continue then
/// means "export at the trial size".
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly IUrlLauncher _urls;

    public LicenseViewModel(ILicenseService license, IUrlLauncher urls) { _license = license; _urls = urls; }

    /// <summary>True once a licence is activated.</summary>
    public bool IsLicensed => _license.IsLicensed;

    /// <summary>The licence state in words.</summary>
    public string StatusText => IsLicensed ? Loc.Get("strLicenseTipActivated") : Loc.Get("strLicenseTipTrial");

    /// <summary>The price shown beside the purchase button.</summary>
    public string PriceText => LicenseConfig.PriceText;

    /// <summary>The licence key the user enters.</summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ActivateCommand))] public partial string LicenseKey { get; set; } = "";

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ActivateCommand))] public partial bool IsBusy { get; private set; }

    /// <summary>The message of the last activation.</summary>
    [ObservableProperty] public partial string Message { get; private set; } = "";

    /// <summary>True when the dialog was opened before an export the trial reduces.</summary>
    public bool IsForExport { get; private set; }

    /// <summary>The size the trial will export instead of the asked one; empty unless <see cref="IsForExport"/>.</summary>
    public string ExportText { get; private set; } = "";

    /// <summary>Words the dialog for an export of the given size, which the trial reduces.</summary>
    public LicenseViewModel ForExport(int width, int height)
    {
        var (trialWidth, trialHeight) = LicenseConfig.TrialSize(width, height);
        IsForExport = true;
        ExportText = Loc.Format("strTrialExportHint", trialWidth, trialHeight, width, height);
        return this;
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        IsBusy = true;
        try { Message = (await _license.ActivateAsync(LicenseKey)).Message; }
        finally { IsBusy = false; }
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(StatusText));
    }
    private bool CanActivate() => !IsBusy && !string.IsNullOrWhiteSpace(LicenseKey);

    [RelayCommand]
    private void Buy() => _urls.Open(LicenseConfig.BuyUrl);
}
