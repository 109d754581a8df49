/*
 * Manages the far background plane of the star scene. Its distance comes from one of three places:
 * the target object's looked-up distance, an automatic star-based value that shows here as 0, or a
 * distance typed in by hand. The plane's settings are loaded from and saved to the camera path,
 * and a warning is raised when the plane leaves a wide empty gap behind the stars. Any change to
 * the plane drops the cached scene, requests a preview render and schedules a path save. While
 * _loadingBackground is set, that save is skipped and a new gap warning is not logged. The object
 * distance is resolved asynchronously, with guards against overlapping lookups and against results
 * that arrive after the image has changed.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Export;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Photometry;
using SelleLio.Core.Scene;
using SelleLio.Core.StarRemoval;
using SkiaSharp;

namespace SelleLio.App;

/// <summary>
/// View model holding the state and actions used by the main window.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Background depth mode – the last plane sits at the distance of the target object.</summary>
    private const int BackgroundObject = 0;

    /// <summary>Background depth mode – the last plane sits at twice the 95th-percentile star distance.</summary>
    private const int BackgroundStars = 1;

    /// <summary>Background depth mode – the last plane sits at a distance entered by hand.</summary>
    private const int BackgroundManual = 2;

    /// <summary>
    /// Set while background values are restored or reset, so that BackgroundPlaneChanged skips the
    /// path save and UpdateBackgroundGapWarning does not log.
    /// </summary>
    private bool _loadingBackground;

    /// <summary>
    /// The gap warning is never shown while the background is at most this many times farther than
    /// the 99th-percentile star distance.
    /// </summary>
    private const double GapRatioLimit = 10;

    /// <summary>
    /// Shared threshold: the gap warning needs the gamma-adjusted fraction below it, and DepthHint
    /// reports when the median depth over the background depth falls below it.
    /// </summary>
    private const double GapPassedLimit = 0.35;

    public const double MinBackgroundGamma = 0.3;

    public const double MaxBackgroundGamma = 3.0;

    private BackgroundTone _bgTone;

    private bool _loadingBackgroundGamma;

    private bool _starlessRefreshRunning;
    private bool _starlessRefreshPending;

    private readonly AppSettings _settings;
    private readonly GaiaTapClient _gaia;
    private readonly IDialogService _dialogs;
    private readonly IThemeService _theme;
    private readonly IUiDispatcher _ui;
    private readonly IClipboardService _clipboard;
    private readonly IVideoEncoderService _videoEncoderService;

    private ResolvedTarget? _target;

    /// <summary>
    /// Trimmed TargetText that _target was resolved from; identifiers from _target are only passed
    /// to the distance lookup while this still matches the current text.
    /// </summary>
    private string _targetResolvedFor = "";

    private int _logCopiedCount;

    private readonly IUrlLauncher _urls;

    public const string ManualFolder = "Docs";

    private const double OverviewMinZoom = 0.5;
    private const double OverviewMaxZoom = 16.0;

    private readonly Func<LanguageViewModel> _createLanguageViewModel;
    private readonly IAppRestarter _restarter;

    private readonly ILicenseService _license;

    private readonly IUpdateService _updates;
    private readonly Func<LicenseViewModel> _createLicenseViewModel;
    private readonly Func<UpdateViewModel> _createUpdateViewModel;

    private bool _updateDialogShown;
    private bool _loadingOverlay;

    private StretchParams _stretch;
    private SKBitmap? _previewOriginal, _previewStarless, _previewStars;

    private List<SceneStar>? _sceneStars;
    private double _sceneFwhm;
    private BackgroundPyramid? _pyramid;
    private StarScene? _scene;
    private SKBitmap? _previewScene;
    private bool _renderRunning;
    private bool _renderPending;
    private string? _lastSceneHint;

    public const double MinStarFactor = 0.25;

    public const double MaxStarFactor = 4.0;

    private string? _pathFile;
    private bool _applyingCamera;
    private bool _syncingKeyframe;
    private bool _selectingKeyframe;
    private int _saveVersion;
    private int _renderCount;
    private bool _defaultFlightDone;

    private const double DefaultFlightTravel = 0.6;
    private const double DefaultFlightDuration = 12;

    private CancellationTokenSource? _exportCts;
    private VideoEncoders? _videoEncoders;

    private static IReadOnlyList<ResolutionPreset>? _exportPresets;

    private const int DefaultFormatLongSide = 1920;

    private static IReadOnlyList<ExportQualityItem>? _exportQualities;

    /// <summary>
    /// Built on each read so the labels follow the current language; the list order must match the
    /// mode constants 0 to 2 used as BackgroundModeIndex.
    /// </summary>
    public static IReadOnlyList<string> BackgroundModes =>
    [
        Loc.Get("strBgModeObject"),
        Loc.Get("strBgModeStars"),
        Loc.Get("strBgModeManual"),
    ];

    [ObservableProperty]
    public partial int BackgroundModeIndex { set; get; }

    [ObservableProperty]
    public partial double ObjectDistancePc { private set; get; }

    [ObservableProperty]
    public partial string ObjectDistanceName { private set; get; }

    [ObservableProperty]
    public partial string ObjectDistanceSource { private set; get; }

    [ObservableProperty]
    public partial bool IsLookingUpDistance { private set; get; }

    public bool IsObjectBackground => BackgroundModeIndex == BackgroundObject;
    public bool IsManualBackground => BackgroundModeIndex == BackgroundManual;

    /// <summary>
    /// Stars mode yields 0, which makes the gap warning return empty; a negative manual distance is
    /// clamped to 0.
    /// </summary>
    private double EffectiveBackgroundPc => BackgroundModeIndex switch
    {
        BackgroundObject => ObjectDistancePc,
        BackgroundManual => Math.Max(0, BackgroundDistancePc),
        _ => 0,
    };

    /// <summary>
    /// A manual distance of 0 or less falls through to the automatic text.
    /// </summary>
    private string BackgroundOriginText => BackgroundModeIndex switch
    {
        BackgroundObject when ObjectDistancePc > 0 => $" ({ObjectDistanceName}, {ObjectDistanceSource})",
        BackgroundObject => Loc.Get("strBgOriginObjectUnknown"),
        BackgroundManual when BackgroundDistancePc > 0 => Loc.Get("strBgOriginManual"),
        _ => Loc.Get("strBgOriginAuto"),
    };

    public string BackgroundInfo
    {
        get
        {
            // An active lookup takes precedence over every mode and shows the name being resolved.
            if (IsLookingUpDistance)
                return Loc.Format("strBgLookingUp", _lookupName);
            return BackgroundModeIndex switch
            {
                BackgroundObject when ObjectDistancePc > 0 => Loc.Format("strBgInfoObject",
                    ObjectDistanceName, FormatDistance(ObjectDistancePc), ObjectDistanceSource),
                BackgroundObject => Loc.Get("strBgInfoObjectUnknown"),
                BackgroundManual => Loc.Get("strBgInfoManual"),
                _ => Loc.Get("strBgInfoAuto"),
            };
        }
    }

    /// <summary>
    /// The cached scene depends on the plane, so it is dropped before a new preview render is
    /// requested.
    /// </summary>
    private void BackgroundPlaneChanged()
    {
        _scene = null;
        RenderPreviewAsync();
        if (!_loadingBackground)
            ScheduleSavePath();
    }

    /// <summary>
    /// Returns empty without depths or without a positive background depth. It counts the stars
    /// deeper than the plane, then takes the upper median (index Length/2, so element 2 of 4 or 5).
    /// For example, a median of 30 against a background of 100 gives 0.3, which is below 0.35, so
    /// the half hint is appended.
    /// </summary>
    private static string DepthHint(StarScene scene)
    {
        if (scene.Depth.Length == 0 || scene.BackgroundDepth <= 0)
            return "";
        string hint = "";
        int behind = scene.Depth.Count(z => z > scene.BackgroundDepth);
        if (behind > 0)
            hint += Loc.Format("strDepthHintBehind", behind);
        var z = scene.Depth.OrderBy(z => z).ToArray();
        double median = z[z.Length / 2] / scene.BackgroundDepth;
        if (median < GapPassedLimit)
            hint += Loc.Format("strDepthHintHalf", median);
        return hint;
    }

    [ObservableProperty]
    public partial string BackgroundGapWarning { private set; get; } = "";

    /// <summary>
    /// Assigns only when the text changes, and logs only when a warning appears where there was
    /// none and no load is in progress.
    /// </summary>
    private void UpdateBackgroundGapWarning()
    {
        string warning = ComputeBackgroundGapWarning();
        if (warning == BackgroundGapWarning)
            return;
        bool appeared = BackgroundGapWarning.Length == 0 && warning.Length > 0;
        BackgroundGapWarning = warning;
        if (appeared && !_loadingBackground)
            Log(warning);
    }

    private string ComputeBackgroundGapWarning()
    {
        double background = EffectiveBackgroundPc;
        if (background <= 0 || _sceneStars == null)
            return "";
        // Stars without a positive distance are ignored; fewer than 20 left is treated as too few
        // for a percentile.
        var distances = _sceneStars.Where(s => s.DistancePc is > 0).Select(s => s.DistancePc!.Value)
            .OrderBy(d => d).ToList();
        if (distances.Count < 20)
            return "";
        // Nearest-rank 99th percentile of the sorted list: with 101 distances the index is
        // round(0.99·100) = 99.
        double far = distances[(int)Math.Round(0.99 * (distances.Count - 1))];
        if (far <= 0)
            return "";
        // Example: a background of 5000 pc and a far star at 200 pc give a ratio of 25, which is
        // above 10, so the check continues.
        double ratio = background / far;
        if (ratio <= GapRatioLimit)
            return "";
        // With gamma 0.5 and a ratio of 25, passed = (1/25)^0.5 = 0.2, which is below 0.35, so the
        // warning is produced.
        double gamma = Math.Clamp(DepthGamma, 0.05, 1.5);
        double passed = Math.Pow(1 / ratio, gamma);
        if (passed >= GapPassedLimit)
            return "";
        // fold is the exponent for which ratio^fold = 2. For a ratio of 25 it is ln 2 / ln 25 ≈
        // 0.215, and it is floored at 0.1.
        double fold = Math.Max(0.1, Math.Log(2) / Math.Log(ratio));
        return Loc.Format("strBgGapWarning", FormatDistance(background), ratio, FormatDistance(far),
            passed, fold);
    }

    /// <summary>
    /// Clears the object distance and switches to star mode under the loading guard. BackgroundInfo
    /// is then raised and the warning recomputed once after the guard lifts.
    /// </summary>
    private void ResetBackgroundPlane()
    {
        _loadingBackground = true;
        try
        {
            ObjectDistancePc = 0;
            ObjectDistanceName = "";
            ObjectDistanceSource = "";
            BackgroundModeIndex = BackgroundStars;
        }
        finally { _loadingBackground = false; }
        OnPropertyChanged(nameof(BackgroundInfo));
        UpdateBackgroundGapWarning();
    }

    /// <summary>
    /// Non-finite or negative object distances become 0. A missing or unknown mode string falls
    /// back to Manual when the path holds a positive manual distance, and to Stars otherwise.
    /// </summary>
    private void LoadBackgroundPlane(CameraPath path)
    {
        _loadingBackground = true;
        try
        {
            ObjectDistancePc = double.IsFinite(path.ObjectDistancePc) ? Math.Max(0, path.ObjectDistancePc) : 0;
            ObjectDistanceName = path.ObjectName ?? "";
            ObjectDistanceSource = path.ObjectDistanceSource ?? "";
            BackgroundModeIndex = path.BackgroundMode switch
            {
                "Object" => BackgroundObject,
                "Stars" => BackgroundStars,
                "Manual" => BackgroundManual,
                _ => path.BackgroundDistancePc > 0 ? BackgroundManual : BackgroundStars,
            };
        }
        finally { _loadingBackground = false; }
        OnPropertyChanged(nameof(BackgroundInfo));
        UpdateBackgroundGapWarning();
    }

    /// <summary>
    /// Any index other than Stars or Manual is stored as "Object"; the manual distance itself is
    /// not written here.
    /// </summary>
    private void SaveBackgroundPlane(CameraPath path)
    {
        path.BackgroundMode = BackgroundModeIndex switch
        {
            BackgroundStars => "Stars",
            BackgroundManual => "Manual",
            _ => "Object",
        };
        path.ObjectDistancePc = ObjectDistancePc;
        path.ObjectName = ObjectDistanceName;
        path.ObjectDistanceSource = ObjectDistanceSource;
    }

    /// <summary>
    /// A forced lookup runs even when a distance for the same object is known, and logs when no
    /// object name is available.
    /// </summary>
    [RelayCommand]
    private async Task LookupObjectDistanceAsync() => await FindObjectDistanceAsync(force: true);

    private async Task FindObjectDistanceAsync(bool force)
    {
        var image = Image;
        if (image is null || IsLookingUpDistance)
            return;
        string? name = ObjectNameForDistance();
        if (name is null)
        {
            if (force) Log(Loc.Get("strLogNoObjectForDistance"));
            return;
        }
        // A non-forced call is skipped when a distance is already known for the same object.
        if (!force && ObjectDistancePc > 0 && SameObject(name, ObjectDistanceName))
            return;

        _lookupName = name;
        IsLookingUpDistance = true;
        try
        {
            // Identifiers from the resolved target are used only while it was resolved from the
            // current trimmed target text.
            var ids = _target != null && _targetResolvedFor == TargetText.Trim() ? _target.Identifiers : null;
            var progress = new Progress<string>(Log);
            var result = await ObjectDistanceResolver.ResolveAsync(name, ids, progress);
            // The image was replaced during the await, so the result belongs to the old image and
            // is discarded.
            if (!ReferenceEquals(image, Image))
                return;
            if (result is null)
            {
                Log(ObjectDistancePc > 0
                    ? Loc.Format("strLogNoDistanceKeep", name, FormatDistance(ObjectDistancePc), ObjectDistanceName)
                    : Loc.Format("strLogNoDistanceAuto", name));
                return;
            }
            ObjectDistanceName = result.Name;
            ObjectDistanceSource = result.Source;
            // Below 1000 pc the distance keeps one decimal (850.37 becomes 850.4); above that it
            // is whole parsecs (2537.6 becomes 2538).
            ObjectDistancePc = Math.Round(result.DistancePc, result.DistancePc < 1000 ? 1 : 0);
            Log(Loc.Format("strLogDistanceFound", result.Name, FormatDistance(ObjectDistancePc), result.Source,
                IsObjectBackground ? Loc.Get("strLogDistanceToPlane") : Loc.Get("strLogDistanceChooseMode")));
            // Only object mode uses this distance for the plane, so only then is the scene
            // rebuilt; in other modes the value is just saved.
            if (IsObjectBackground)
                BackgroundPlaneChanged();
            else
                ScheduleSavePath();
            OnPropertyChanged(nameof(BackgroundInfo));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogDistanceError", ex.Message));
        }
        finally
        {
            IsLookingUpDistance = false;
        }
    }

    /// <summary>
    /// Prefers the typed text unless it parses as coordinates. Otherwise it uses the resolved
    /// target's name, unless that name is empty, "Header" or coordinates. It returns null when
    /// neither qualifies.
    /// </summary>
    private string? ObjectNameForDistance()
    {
        string typed = TargetText.Trim();
        if (typed.Length > 0 && !ObjectResolver.TryParseCoordinates(typed, out _, out _))
            return typed;
        var target = _target;
        if (target is { Name.Length: > 0 } && target.Name != "Header" &&
            !ObjectResolver.TryParseCoordinates(target.Name, out _, out _))
            return target.Name;
        return null;
    }

    /// <summary>
    /// Compares designations, or the raw names where Designation gives null, with spaces removed
    /// and case ignored; raw names "M 31" and "m31" therefore match.
    /// </summary>
    private static bool SameObject(string a, string b) =>
        string.Equals((ObjectResolver.Designation(a) ?? a).Replace(" ", ""),
            (ObjectResolver.Designation(b) ?? b).Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
}
