/*
 * Holds the user inputs of the main view model and turns them into the values the rest of the
 * model reads: the target position, the field of view, the optics and the background gamma. The
 * constructor copies the stored settings into observable properties, then runs the Init steps and
 * logs the start state. A target name is resolved through ObjectResolver once and cached against
 * the text it was resolved for. A FITS header can fill in the optics and a position that counts as
 * already resolved. Background gamma is edited through a logarithmic slider and kept in range by
 * ValidGamma, and the tone function built from it is cached.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Export;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;
using SelleLio.Core.Photometry;
using SelleLio.Core.Scene;

namespace SelleLio.App;

public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(AppSettings settings, GaiaTapClient gaia, ILicenseService license,
                         IUpdateService updates, IDialogService dialogs, IThemeService theme,
                         IUiDispatcher ui, IClipboardService clipboard,
                         Func<LicenseViewModel> createLicenseViewModel,
                         Func<UpdateViewModel> createUpdateViewModel,
                         Func<LanguageViewModel> createLanguageViewModel,
                         IAppRestarter restarter, IVideoEncoderService videoEncoderService,
                         IUrlLauncher urls)
    {
        _settings = settings;
        _gaia = gaia;
        _license = license;
        _updates = updates;
        _dialogs = dialogs;
        _theme = theme;
        _ui = ui;
        _clipboard = clipboard;
        _createLicenseViewModel = createLicenseViewModel;
        _createUpdateViewModel = createUpdateViewModel;
        _createLanguageViewModel = createLanguageViewModel;
        _restarter = restarter;
        _videoEncoderService = videoEncoderService;
        _urls = urls;
        // Uses the path from settings if one is stored, otherwise the result of
        // AstapSolver.FindAstap, and otherwise an empty string; the empty case is what triggers
        // the not-found log line further down.
        AstapPath = !string.IsNullOrEmpty(settings.AstapPath)
            ? settings.AstapPath
            : AstapSolver.FindAstap() ?? "";
        SearchRadiusDeg = settings.SearchRadiusDeg;
        FieldHeightDeg = settings.FieldHeightDeg;
        Downsample = settings.Downsample;
        FocalLengthMm = settings.FocalLengthMm;
        PixelSizeUm = settings.PixelSizeUm;
        TargetText = settings.TargetText ?? "";
        MagLimit = settings.MagLimit;
        MaxStars = settings.MaxStars;
        NearPc = settings.NearPc;
        FarPc = settings.FarPc;
        InitStarRemoval();
        InitScene();
        InitCameraPath();
        InitExport();
        InitLicense();
        Log(Loc.Get("strLogReady"));
        // The two values logged are the two components of the tuple LicenseConfig.TrialSize
        // returns for DefaultFormatLongSide and 1080.
        if (IsTrial) Log(Loc.Format("strLogTrial", LicenseConfig.TrialSize(DefaultFormatLongSide, 1080).Item1, LicenseConfig.TrialSize(DefaultFormatLongSide, 1080).Item2));
        if (string.IsNullOrEmpty(AstapPath)) Log(Loc.Get("strLogAstapNotFound"));
        // The tools section starts expanded on a first run, or whenever IsToolsDone is false.
        ExpandToolsAtStart = settings.IsFirstRun || !IsToolsDone;
    }

    public ObservableCollection<string> LogLines { get; } = new();
    public ObservableCollection<KeyframeItem> Keyframes { get; } = new();
    public ObservableCollection<ExportFormatItem> ExportFormats { get; } = new();

    private string _lookupName = "";
    private IReadOnlyList<GaiaStar> _catalog = Array.Empty<GaiaStar>();
    /// <summary>
    /// Keys are compared by object identity, so a lookup only finds an entry when given the same
    /// GaiaStar instance that was stored, not an equal copy.
    /// </summary>
    private Dictionary<GaiaStar, StarMeasurement> _photometryByStar = new(ReferenceEqualityComparer.Instance);
    private string _sceneStarsSource = "";
    private CameraPath _path = new();

    // ---- Eingabe ----
    [ObservableProperty] public partial string AstapPath { get; set; } = "";
    [ObservableProperty] public partial double SearchRadiusDeg { get; set; }
    [ObservableProperty] public partial double FieldHeightDeg { get; set; }
    [ObservableProperty] public partial int Downsample { get; set; }
    [ObservableProperty] public partial double FocalLengthMm { get; set; }
    [ObservableProperty] public partial double PixelSizeUm { get; set; }
    [ObservableProperty] public partial string TargetText { get; set; } = "";
    [ObservableProperty] public partial string TargetInfo { get; private set; } = Loc.Get("strNoPositionHint");
    [ObservableProperty] public partial string ScaleInfo { get; private set; } = "";
    [ObservableProperty] public partial double MagLimit { get; set; }
    [ObservableProperty] public partial int MaxStars { get; set; }
    [ObservableProperty] public partial double NearPc { get; set; }
    [ObservableProperty] public partial double FarPc { get; set; }
    [ObservableProperty] public partial bool ShowOverlay { get; set; } = true;

    [RelayCommand]
    private async Task ResolveTargetAsync()
    {
        // A forced resolve always queries again, even for unchanged text; the distance lookup
        // after it is not forced.
        await EnsureTargetAsync(force: true);
        await FindObjectDistanceAsync(force: false);
    }

    /// <summary>Löst den Zielnamen einmalig auf (sonst Doppel-Log + Mehrfach-Netz).</summary>
    private async Task EnsureTargetAsync(bool force = false)
    {
        var text = TargetText.Trim();
        // Empty or whitespace-only text clears the cached target and its key, so the next
        // non-empty text is always resolved.
        if (text.Length == 0) { _target = null; _targetResolvedFor = null; TargetInfo = Loc.Get("strNoPositionHint"); return; }
        // Cache hit only when a target exists and was resolved for exactly this trimmed text. A
        // failed lookup leaves _target null, so the next call resolves again even though
        // _targetResolvedFor matches.
        if (!force && _target is not null && _targetResolvedFor == text) return;
        // Sends the resolver's progress messages to the log.
        var progress = new Progress<string>(Log);
        var resolved = await ObjectResolver.ResolveAsync(text, progress);
        _target = resolved;
        // The key is stored even when resolution failed, so the next forced call tries the same
        // text again.
        _targetResolvedFor = text;
        TargetInfo = resolved is null
            ? Loc.Format("strTargetNotFound", text)
            : $"{resolved.Name}: RA {FormatRa(resolved.RaDeg)}, Dec {FormatDec(resolved.DecDeg)} ({resolved.Source})";
        Log(TargetInfo);
    }

    private void UpdateFieldFromOptics()
    {
        var scale = Optics.PixelScaleArcsec(FocalLengthMm, PixelSizeUm);
        // A non-positive scale is treated as missing optics, and the field height is left
        // unchanged.
        if (scale <= 0) { ScaleInfo = Loc.Get("strScaleInfoMissing"); return; }
        if (Image is not null)
        {
            // With an image loaded, the field height is derived from the image height and rounded
            // to 4 decimals, overwriting any value typed in. The width is only computed for the
            // info text and is not stored.
            FieldHeightDeg = Math.Round(Optics.FieldDeg(FocalLengthMm, PixelSizeUm, Image.Height), 4);
            var fieldWidthDeg = Optics.FieldDeg(FocalLengthMm, PixelSizeUm, Image.Width);
            ScaleInfo = Loc.Format("strScaleInfoField", scale, fieldWidthDeg, FieldHeightDeg);
        }
        else ScaleInfo = $"{scale:F2}\"/px";
    }

    /// <summary>Zielname/Optik aus FITS-Header übernehmen.</summary>
    private void PrefillFromHeader(FitsHeader? h)
    {
        if (h is null) return;
        var notes = new List<string>();
        if (h.GetDouble("FOCALLEN") is { } f && f > 0) { FocalLengthMm = f; notes.Add(Loc.Format("strHeaderFocal", f)); }
        // XPIXSZ takes precedence; PIXSIZE1 is read only when XPIXSZ is absent.
        if ((h.GetDouble("XPIXSZ") ?? h.GetDouble("PIXSIZE1")) is { } pz && pz > 0) { PixelSizeUm = pz; notes.Add(Loc.Format("strHeaderPixel", pz)); }

        // oft fehlende Koordinaten aus OBJCTRA/OBJCTDEC (sexagesimal)
        if (ObjectResolver.TryParseHeaderCoordinates(h.GetString("OBJCTRA"), h.GetString("OBJCTDEC"), out double ra, out double dec)
            || (h.GetDouble("RA") is { } raD && h.GetDouble("DEC") is { } decD
                && (ra = raD) >= 0 && (dec = decD) >= -90))
        {
            // Reached when OBJCTRA/OBJCTDEC parse, or else when numeric RA and DEC both exist with
            // RA ≥ 0 and Dec ≥ −90. The assignments inside the condition fill ra and dec for this
            // second case. Without an OBJECT key the name falls back to "Header".
            var objName = h.GetString("OBJECT") ?? "Header";
            // Writes decimal degrees with five places and invariant culture, for example "83.82208
            // -5.39111", whatever the UI language.
            TargetText = $"{ra.ToString("F5", CultureInfo.InvariantCulture)} {dec.ToString("F5", CultureInfo.InvariantCulture)}";
            _target = new ResolvedTarget(objName, ra, dec, Loc.Get("strFitsHeader"));
            // Setting the key to the same trimmed text makes a later non-forced EnsureTargetAsync
            // a cache hit, so it keeps this header position instead of querying by text.
            _targetResolvedFor = TargetText.Trim(); // vom Header bestimmt – nicht überschreiben
            TargetInfo = $"{objName}: RA {FormatRa(ra)}, Dec {FormatDec(dec)} ({Loc.Get("strFitsHeader")})";
            notes.Add(Loc.Get("strHeaderPosition"));
        }
        else if (h.GetString("OBJECT") is { Length: > 0 } obj)
        {
            // Only the name is taken over; _target is left as it is, and the name is resolved by a
            // later EnsureTargetAsync.
            TargetText = obj;
            notes.Add(Loc.Format("strHeaderObject", obj));
        }
        // Logs only when at least one header value was taken over.
        if (notes.Count > 0) Log(Loc.Format("strLogFromHeader", string.Join(", ", notes)));
    }

    /// <summary>Hintergrund-Gamma: 1 = linear, Werte unter 1 heben den Grauboden. Untergrenze 0.3.</summary>
    [ObservableProperty] public partial double BackgroundGamma { get; set; } = 1.0;
    /// <summary>Gamma-Slider logarithmisch: feine Werte unter 1 und große über 1 gleichermaßen wählbar.</summary>
    public double BackgroundGammaSlider
    {
        // The getter clamps before taking log10, so an out-of-range gamma still gives a slider
        // position inside the slider's bounds.
        get => Math.Log10(Math.Clamp(BackgroundGamma, MinBackgroundGamma, MaxBackgroundGamma));
        // The setter does not clamp. For example, slider −0.30103 gives 10^−0.30103 ≈ 0.50, and
        // ValidGamma limits the value where it is read.
        set => BackgroundGamma = Math.Round(Math.Pow(10, value), 2);
    }

    /// <summary>Aktive Gamma-Transferfunktion (eingefrorene Stretch-Parameter + Gamma) oder null,
    /// wenn kein Stretch vorliegt oder Gamma 1 ist.</summary>
    private BackgroundTone? CurrentBackgroundTone()
    {
        // Reads _stretch once, so the null check and the cache comparison both use the same value.
        var stretch = _stretch;
        double gamma = ValidGamma(BackgroundGamma);
        // Gamma within 0.001 of 1 counts as linear, so no tone function is built or applied.
        if (stretch is null || Math.Abs(gamma - 1.0) < 0.001) return null;
        // The cached tone is rebuilt whenever the stretch or the validated gamma differs from the
        // values it was created with.
        if (_bgTone is null || _bgTone.Stretch != stretch || _bgTone.Gamma != gamma)
            _bgTone = BackgroundTone.Create(stretch, gamma);
        return _bgTone;
    }

    /// <summary>Stretch + (bei Gamma ≠ 1) Hintergrund-Tonfunktion.</summary>
    private static byte[] StarlessBgra(AstroImage starless,
                                       StretchParams stretch,
                                       BackgroundTone? tone)
        => tone is null
           ? AutoStretch.ToBgra(starless, stretch)
           : AutoStretch.ToBgra(starless.Width, starless.Height, starless.Channels,
                                (c, i) => tone.Apply(starless.Planes[c][i]), stretch);

    /// <summary>
    /// The slider bounds are in log10 units, matching the getter.
    /// </summary>
    public double BackgroundGammaSliderMin => Math.Log10(MinBackgroundGamma);
    public double BackgroundGammaSliderMax => Math.Log10(MaxBackgroundGamma);

    public bool HasStarless => Starless is not null;

    /// <summary>
    /// Shows two decimals in the current UI culture, so the decimal separator can be a comma.
    /// </summary>
    public string BackgroundGammaText => BackgroundGamma.ToString("0.00", CultureInfo.CurrentCulture);

    private void InitBackgroundGamma()
    {
        // The flag stays set only while the stored value is assigned; finally clears it even if
        // the assignment throws.
        _loadingBackgroundGamma = true;
        try { BackgroundGamma = ValidGamma(_settings.BackgroundGamma); }
        finally { _loadingBackgroundGamma = false; }
    }
    private void LoadBackgroundGamma(CameraPath path)
    {
        _loadingBackgroundGamma = true;
        // The gamma saved with the camera path is used if it is positive, otherwise the value from
        // settings; both go through ValidGamma.
        try { BackgroundGamma = ValidGamma(path.BackgroundGamma > 0 ? path.BackgroundGamma : _settings.BackgroundGamma); }
        finally { _loadingBackgroundGamma = false; }
    }
    /// <summary>
    /// Zero, negative, NaN or infinite values become 1.0 (linear). Any other value is clamped to
    /// MinBackgroundGamma..MaxBackgroundGamma, so 5.0 becomes 3.0.
    /// </summary>
    private static double ValidGamma(double g)
        => g > 0 && double.IsFinite(g) ? Math.Clamp(g, MinBackgroundGamma, MaxBackgroundGamma) : 1.0;

    /// <summary>
    /// Resets to linear gamma, which makes CurrentBackgroundTone return null.
    /// </summary>
    public void ResetBackgroundGamma() => BackgroundGamma = 1.0;
}
