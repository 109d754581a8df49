/*
 * Holds the scene part of the main view model: bindable camera, timeline, motion and star-render
 * settings, plus the cached star scene built from them. InitScene loads persisted settings and
 * corrects values that are out of range, and SaveSceneSettings writes them back in the same
 * encoding. Stars arrive through SetSceneStars, for example from a star table CSV read on a worker
 * thread. EnsureSceneAsync then builds a background pyramid from the starless image and a
 * StarScene from the pyramid and stars, caching both. ResetScene and InvalidateSceneBackground
 * clear those caches so the next EnsureSceneAsync call rebuilds them.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using SelleLio.Core.Imaging;
using SelleLio.Core.Scene;
using SelleLio.Core.Localization;

namespace SelleLio.App;

public sealed partial class MainViewModel
{
    [ObservableProperty] public partial KeyframeItem? SelectedKeyframe { get; set; }
    [ObservableProperty] public partial double TargetX { get; set; }
    [ObservableProperty] public partial double TargetY { get; set; }
    [ObservableProperty] public partial double OffsetXPercent { get; set; }
    [ObservableProperty] public partial double OffsetYPercent { get; set; }
    [ObservableProperty] public partial double ZoomFactor { get; set; }
    [ObservableProperty] public partial double TimelineTime { get; set; }
    [ObservableProperty] public partial double TimelineDuration { get; private set; }
    [ObservableProperty] public partial string TimelineInfo { get; private set; }
    [ObservableProperty] public partial bool IsPlaying { get; private set; }
    [ObservableProperty] public partial bool PlayLoop { get; set; }
    [ObservableProperty] public partial bool PlayEveryFrame { get; set; }
    [ObservableProperty] public partial double PathFps { get; set; }
    [ObservableProperty] public partial bool GeometricTravel { get; set; }
    [ObservableProperty] public partial string PathInfo { get; private set; }
    [ObservableProperty] public partial bool OrbitEnabled { get; set; }
    [ObservableProperty] public partial double OrbitRadiusPercent { get; set; }
    [ObservableProperty] public partial double OrbitTurns { get; set; }
    [ObservableProperty] public partial bool RollEnabled { get; set; }
    [ObservableProperty] public partial double RollDegrees { get; set; }
    [ObservableProperty] public partial bool RollCover { get; set; }
    [ObservableProperty] public partial string MotionInfo { get; private set; }
    [ObservableProperty] public partial double TravelFraction { get; set; }
    /// <summary>
    /// 0 selects the Gauss PSF and any other value selects Moffat, both here and in the persisted
    /// setting.
    /// </summary>
    [ObservableProperty] public partial int PsfIndex { get; set; }
    [ObservableProperty] public partial double MoffatBeta { get; set; }
    [ObservableProperty] public partial double FwhmOverride { get; set; }
    [ObservableProperty] public partial double HaloExponent { get; set; }
    [ObservableProperty] public partial double DepthGamma { get; set; }
    [ObservableProperty] public partial double BackgroundDistancePc { get; set; }
    [ObservableProperty] public partial int RenderScaleIndex { get; set; }
    /// <summary>
    /// 1 means Gaia colours; every other value means colours taken from the image.
    /// </summary>
    [ObservableProperty] public partial int StarColorIndex { get; set; }
    [ObservableProperty] public partial double StarSaturation { get; set; }
    [ObservableProperty] public partial double StarSize { get; set; }
    [ObservableProperty] public partial double StarBrightness { get; set; }
    [ObservableProperty] public partial string SceneInfo { get; private set; }
    [ObservableProperty] public partial string StarColorInfo { get; private set; }
    [ObservableProperty] public partial string TravelInfo { get; private set; }

    // --- Scene state ------------------------------------------------------

    private void InitScene()
    {
        // Any stored PSF name other than "Gauss", including an empty one, selects Moffat, matching
        // what SaveSceneSettings writes back.
        PsfIndex = _settings.ScenePsf == "Gauss" ? 0 : 1;
        // Beta must exceed 1; a stored 0.8, 1 or NaN falls back to 2.5.
        MoffatBeta = _settings.MoffatBeta > 1 ? _settings.MoffatBeta : 2.5;
        FwhmOverride = Math.Max(0, _settings.FwhmOverride);
        HaloExponent = Math.Max(0, _settings.HaloExponent);
        // A zero, negative or NaN stored gamma fails the test and becomes 0.5.
        DepthGamma = _settings.DepthGamma > 0 ? _settings.DepthGamma : 0.5;
        BackgroundDistancePc = Math.Max(0, _settings.BackgroundDistancePc);
        InitBackgroundGamma();
        // Keeps a stale stored index inside RenderScales; with three scales, a stored 7 becomes 2.
        RenderScaleIndex = Math.Clamp(_settings.RenderScaleIndex, 0, RenderScales.Count - 1);
        StarColorIndex = _settings.StarColorSource == "Gaia" ? 1 : 0;
        // NaN or infinity resets to 1.0, and finite values are limited to [0, 3], so 4.2 loads as
        // 3.
        StarSaturation = double.IsFinite(_settings.StarSaturation)
            ? Math.Clamp(_settings.StarSaturation, 0, 3) : 1.0;
        StarSize = ValidStarFactor(_settings.StarSize);
        StarBrightness = ValidStarFactor(_settings.StarBrightness);
        // Runs after StarColorIndex is set, because the info text depends on it.
        UpdateStarColorInfo();
    }

    /// <summary>
    /// Values are written as they stand, without clamping; InitScene corrects them on the next
    /// load. PsfIndex 0 saves "Gauss" and anything else "Moffat". StarColorIndex 1 saves "Gaia" and
    /// anything else "Image", which InitScene reads back as 0 or 1.
    /// </summary>
    private void SaveSceneSettings()
    {
        _settings.ScenePsf = PsfIndex == 0 ? "Gauss" : "Moffat";
        _settings.MoffatBeta = MoffatBeta;
        _settings.FwhmOverride = FwhmOverride;
        _settings.HaloExponent = HaloExponent;
        _settings.DepthGamma = DepthGamma;
        _settings.BackgroundDistancePc = BackgroundDistancePc;
        _settings.BackgroundGamma = BackgroundGamma;
        _settings.RenderScaleIndex = RenderScaleIndex;
        _settings.StarColorSource = StarColorIndex == 1 ? "Gaia" : "Image";
        _settings.StarSaturation = StarSaturation;
        _settings.StarSize = StarSize;
        _settings.StarBrightness = StarBrightness;
    }

    public void ResetStarSaturation() => StarSaturation = MathConstants.DefaultStarSaturation;

    public void ResetStarSize() => StarSize = MathConstants.DefaultStarSizeScale;

    public void ResetStarBrightness() => StarBrightness = MathConstants.DefaultStarBrightness;

    /// <summary>
    /// Has three outcomes: image colours; Gaia with no stars yet (pending); or Gaia with a count of
    /// stars whose BpRp is finite. For example, 100 of 120 stars resolved appends the rest note,
    /// while 120 of 120 appends an empty string.
    /// </summary>
    private void UpdateStarColorInfo()
    {
        if (StarColorIndex != 1)
        {
            StarColorInfo = Loc.Get("strStarColorInfoImage");
            return;
        }

        if (_sceneStars is not { } stars)
        {
            StarColorInfo = Loc.Get("strStarColorInfoGaiaPending");
            return;
        }

        var resolved = stars.Count(s => double.IsFinite(s.BpRp));
        StarColorInfo = Loc.Format("strStarColorInfoGaia", resolved, stars.Count,
            resolved < stars.Count ? Loc.Get("strStarColorInfoRest") : "");
    }

    /// <summary>
    /// Drops stars, pyramid, scene and preview together, so a new image starts with no cached data.
    /// </summary>
    private void ResetScene()
    {
        _sceneStars = null;
        _sceneStarsSource = "";
        _pyramid = null;
        _scene = null;
        _lastSceneHint = null;
        // Disposed before the field is cleared so the preview's resources are released.
        _previewScene?.Dispose();
        _previewScene = null;
        SceneInfo = Loc.Get("strSceneNotBuilt");
        TravelInfo = "";
        UpdateBackgroundGapWarning();
    }

    /// <summary>
    /// Keeps the stars; only the pyramid and the scene built on it are rebuilt on the next
    /// EnsureSceneAsync.
    /// </summary>
    private void InvalidateSceneBackground()
    {
        _pyramid = null;
        _scene = null;
    }

    private void SetSceneStars(List<SceneStar> stars, double fwhm, string source)
    {
        _sceneStars = stars;
        _sceneFwhm = fwhm;
        _sceneStarsSource = source;
        // The scene bakes in the stars, so it is dropped; the pyramid stays and is reused.
        _scene = null;
        UpdateStarColorInfo();

        UpdateBackgroundGapWarning();
        RenderPreviewAsync();
    }

    /// <summary>
    /// Returns quietly when there is no image or no table file. Parsing runs on the thread pool,
    /// and any exception is only logged, leaving the current stars unchanged.
    /// </summary>
    private async Task TryLoadExistingStarTableAsync(string imagePath)
    {
        if (Image is null)
        {
            return;
        }

        var starTablePath = StarTablePathFor(Image);
        if (!File.Exists(starTablePath))
        {
            return;
        }

        try
        {
            var (stars, fwhm) = await Task.Run(() => StarTable.ReadCsv(starTablePath));
            SetSceneStars(stars, fwhm, Loc.Format("strSourceFrom", Path.GetFileName(starTablePath)));
            Log(Loc.Format("strLogStarTable", Path.GetFileName(starTablePath), stars.Count, fwhm));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogStarTableUnusable", ex.Message));
        }
    }

    /// <summary>
    /// Always shows the text but logs it only when it differs from the last hint, so repeated scene
    /// requests do not flood the log.
    /// </summary>
    private void SceneHint(string text)
    {
        SceneInfo = text;

        if (_lastSceneHint == text)
        {
            return;
        }

        _lastSceneHint = text;
        Log(text);
    }

    /// <summary>
    /// Needs the image, the starless image and stars in that order. Each missing prerequisite
    /// returns null with a hint, and cached pyramid and scene are reused while still valid.
    /// </summary>
    private async Task<StarScene?> EnsureSceneAsync()
    {
        if (Image is null)
        {
            return null;
        }

        if (Starless is null)
        {
            SceneHint(Loc.Get("strSceneNeedsStarless"));
            return null;
        }

        if (_sceneStars is null)
        {
            SceneHint(Loc.Get("strSceneNeedsPhotometry"));
            return null;
        }

        // Rebuilds when there is no pyramid or it was made from a different starless image. The
        // starless image is captured in sl so the worker uses the image present at the start.
        if (_pyramid is null || _pyramid.Source != Starless)
        {
            var sl = Starless;
            SceneInfo = Loc.Get("strScenePreparing");
            _pyramid = await Task.Run(() => new BackgroundPyramid(sl));
            // The scene depends on the pyramid, so it must be rebuilt too.
            _scene = null;
            // A reset while the pyramid was built (a new image, say) has dropped the stars.
            if (_sceneStars is null) return null;
        }

        if (_scene is null)
        {
            // Gamma is limited to [0.05, 1.5] here, so a setting of 2 builds with 1.5.
            _scene = StarScene.Create(_pyramid, _sceneStars, _sceneFwhm, new DepthOptions
            {
                Gamma = Math.Clamp(DepthGamma, 0.05, 1.5),
                BackgroundDistancePc = EffectiveBackgroundPc,
            });

            var withDistance = _sceneStars.Count(s => s.DistancePc.HasValue);
            // DefaultIfEmpty(0) reports 0 for the min and max of an empty depth list instead of
            // throwing.
            SceneInfo = Loc.Format("strSceneInfo",
                _sceneStars.Count, _sceneStarsSource, withDistance,
                _scene.Fwhm, FormatDistance(_scene.BackgroundDistancePc), BackgroundOriginText,
                FormatDistance(_scene.UnknownDistancePc),
                _scene.Options.Gamma,
                _scene.Depth.DefaultIfEmpty(0).Min(),
                _scene.Depth.DefaultIfEmpty(0).Max(),
                _scene.BackgroundDepth, DepthHint(_scene));
            // Clears the hint memory so a later prerequisite message is logged again.
            _lastSceneHint = null;
        }

        // Runs on every successful return, including when the scene came from the cache.
        EnsureDefaultFlight();
        return _scene;
    }

    /// <summary>Render options for the current settings.</summary>
    private RenderOptions CurrentRenderOptions() => new()
    {
        Psf = PsfIndex == 0 ? PsfKind.Gauss : PsfKind.Moffat,
        MoffatBeta = Math.Clamp(MoffatBeta, 1.1, 20),
        FwhmPx = Math.Max(0, FwhmOverride),
        HaloExponent = Math.Clamp(HaloExponent, 0, 1),
        CoverRoll = RollCover,
        BackgroundTone = CurrentBackgroundTone(),
        StarColorSource = StarColorIndex == 1 ? StarColorSource.Gaia : StarColorSource.Image,
        StarSaturation = Math.Clamp(StarSaturation, 0, 3),
        StarSizeScale = ValidStarFactor(StarSize),
        StarBrightness = ValidStarFactor(StarBrightness),
    };

    public static IReadOnlyList<KeyframeItem.EasingChoice> EasingChoices => KeyframeItem.EasingChoices;

    /// <summary>
    /// Builds a new list of target pairs on each access.
    /// </summary>
    public IReadOnlyList<(double TargetX, double TargetY)> KeyframeTargets =>
        Keyframes.Select(k => (k.TargetX, k.TargetY)).ToList();

    /// <summary>The zoom shown in the window, mapped to the slider by order of magnitude.</summary>
    public double ZoomSlider
    {
        // Log base 2 of the zoom: a zoom of 4 gives 2, and zooms at or below 0.001 read about
        // -9.97.
        get => Math.Log2(Math.Max(ZoomFactor, 0.001));
        // The inverse mapping, rounded to three decimals: a slider value of 1.5 gives 2.828.
        set => ZoomFactor = Math.Round(Math.Pow(2, value), 3);
    }

    public string PlayButtonText => IsPlaying ? Loc.Get("strPause") : Loc.Get("strPlay");

    /// <summary>The camera state for the current window settings.</summary>
    public CameraState CurrentCameraState => new(
        Math.Clamp(TravelFraction, 0, CameraPath.MaxTravel), TargetX, TargetY,
        OffsetXPercent / 100.0, OffsetYPercent / 100.0,
        ZoomFactor > 0 ? ZoomFactor : 1.0, 0);

    /// <summary>The path sample rate; falls back to 30 outside (0, 240].</summary>
    private double ValidFps => PathFps is > 0 and <= 240 ? PathFps : 30.0;
}
