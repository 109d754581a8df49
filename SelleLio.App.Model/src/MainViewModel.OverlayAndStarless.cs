using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Photometry;
using SelleLio.Core.Scene;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

/// <summary>
/// App logic. Celestial target + image upload -> star match -> StarNet
/// star removal -> per-star photometry -> rendering. View-only model; all
/// actual work is delegated to SelleLio.Core modules.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Values are clamped here, so a stored or bound value out of range never reaches the render.
    /// Unit index 1 means parsecs and any other value light-years. The corner index is kept within
    /// the defined corners.
    /// </summary>
    private FlightOverlayOptions CurrentOverlayOptions() => new()
    {
        Enabled = OverlayEnabled,
        ShowInPreview = OverlayInPreview,
        ShowSpeedC = OverlaySpeedC,
        ShowSpeedPerSecond = OverlaySpeedPerSecond,
        ShowTraveled = OverlayTraveled,
        ShowToTarget = OverlayToTarget,
        ShowFromEarth = OverlayFromEarth,
        ShowNearestStar = OverlayNearestStar,
        ShowProgress = OverlayProgress,
        Unit = OverlayUnitIndex == 1 ? OverlayDistanceUnit.Parsec : OverlayDistanceUnit.LightYears,
        IncludeOrbit = OverlayIncludeOrbit,
        SmoothingSeconds = Math.Clamp(OverlaySmoothing, 0, 5),
        Corner = (OverlayCorner)Math.Clamp(OverlayCornerIndex, 0, OverlayCorners.Count - 1),
        FontPercent = Math.Clamp(OverlayFontPercent, 0.5, 10),
        Opacity = Math.Clamp(OverlayOpacity, 0.1, 1),
        Backdrop = OverlayBackdrop,
        FadeSeconds = Math.Clamp(OverlayFadeSeconds, 0, 10),
        TargetName = OverlayTargetName?.Trim() ?? "",
    };

    /// <summary>Fills the panel from a path's stored overlay settings.</summary>
    private void LoadOverlay(CameraPath path)
    {
        // A path without stored settings adopts the panel's current values, so the panel and the
        // path agree from then on.
        FlightOverlayOptions o = path.Overlay;
        if (o is null)
        {
            path.Overlay = CurrentOverlayOptions();
            return;
        }
        // The flag stays true while the properties are assigned one by one. The finally block
        // resets it even if a setter throws.
        _loadingOverlay = true;
        try
        {
            OverlayEnabled = o.Enabled;
            OverlayInPreview = o.ShowInPreview;
            OverlaySpeedC = o.ShowSpeedC;
            OverlaySpeedPerSecond = o.ShowSpeedPerSecond;
            OverlayTraveled = o.ShowTraveled;
            OverlayToTarget = o.ShowToTarget;
            OverlayFromEarth = o.ShowFromEarth;
            OverlayNearestStar = o.ShowNearestStar;
            OverlayProgress = o.ShowProgress;
            OverlayUnitIndex = o.Unit == OverlayDistanceUnit.Parsec ? 1 : 0;
            OverlayIncludeOrbit = o.IncludeOrbit;
            OverlaySmoothing = o.SmoothingSeconds;
            OverlayCornerIndex = (int)o.Corner;
            OverlayFontPercent = o.FontPercent;
            OverlayOpacity = o.Opacity;
            OverlayBackdrop = o.Backdrop;
            OverlayFadeSeconds = o.FadeSeconds;
            OverlayTargetName = o.TargetName ?? "";
        }
        finally { _loadingOverlay = false; }
    }

    /// <summary>Pixel scale of the target frame (image plate preferred).</summary>
    private double OverlayPixelScale()
    {
        Wcs w = Wcs;
        // A plate-solved scale takes precedence over the scale derived from focal length and pixel
        // size. A non-positive result is reported as 0, meaning no scale.
        if (w is not null && w.PixelScaleArcsec > 0) return w.PixelScaleArcsec;
        double p = Optics.PixelScaleArcsec(FocalLengthMm, PixelSizeUm);
        return p > 0 ? p : 0;
    }

    /// <summary>Name to put on the overlay's AT/TO line.</summary>
    private string OverlayTargetDisplayName()
    {
        // Precedence runs from the typed name, to the FITS OBJECT header, to the resolved target.
        // Null means there is no name to show.
        if (!string.IsNullOrWhiteSpace(OverlayTargetName)) return OverlayTargetName.Trim();
        string obj = Image?.Header?.GetString("OBJECT");
        if (obj is not null && obj.Trim().Length > 0) return obj.Trim();
        ResolvedTarget t = _target;
        // The resolved name is skipped when it is the literal "Header" or parses as coordinates,
        // since neither is a readable object name.
        if (t is not null && t.Name.Length > 0 && t.Name != "Header"
            && !ObjectResolver.TryParseCoordinates(t.Name, out _, out _))
            return t.Name;
        return null;
    }

    /// <summary>
    /// Immutable snapshot for the overlay math, or null when the overlay is
    /// off for this purpose. Render jobs carry one so a later UI edit can
    /// not change a render in flight.
    /// </summary>
    private OverlayJob CaptureOverlayJob(bool forPreview)
    {
        if (!OverlayEnabled) return null;
        if (forPreview && !OverlayInPreview) return null;
        // FPS is set on the clone, so the live path is not modified. The keyframe check runs on
        // that same snapshot.
        CameraPath p = _path.Clone();
        p.FramesPerSecond = ValidFps;
        if (p.Keyframes.Count == 0) return null;
        return new OverlayJob(p, CurrentOverlayOptions(), OverlayPixelScale(),
            OverlayTargetDisplayName());
    }

    private static (FlightOverlayPainter Painter, FlightTelemetry Tel) BuildOverlayPainter(
        StarScene scene, OverlayJob job, int maxSamples)
    {
        FlightTelemetry tel = new(scene, job.Path, job.PixelScale,
            job.Options.IncludeOrbit, maxSamples);
        return (new FlightOverlayPainter(tel, job.Options, job.TargetName), tel);
    }

    /// <summary>
    /// Where the video sits inside the preview, in preview pixels, for the
    /// same framing as <c>Viewport.ForFrame</c> in image pixels. Also
    /// returns the framed area's height in preview pixels.
    /// </summary>
    private static (SKRectI Area, double PreviewScale) PreviewFrameArea(
        int imageW, int imageH, int previewW, int previewH,
        int videoW, int videoH, FrameFit fit)
    {
        // The viewport maps image pixels to video pixels. Inverting it gives the video edges in
        // image pixels, and ps scales those to the preview. Example: image 4000 wide, preview
        // 1000, so ps = 0.25. With ScaleX 0.5 and OffsetX -100, x0 = 200 * 0.25 = 50. A 1920-wide
        // video spans 3840 image pixels, or 960 preview pixels, so x1 = 1010, clamped to 1000.
        Viewport vp = Viewport.ForFrame(imageW, imageH, videoW, videoH, fit);
        double ps = previewW / (double)imageW;
        double x0 = -vp.OffsetX / vp.ScaleX * ps;
        double y0 = -vp.OffsetY / vp.ScaleY * ps;
        double x1 = x0 + videoW / vp.ScaleX * ps;
        double y1 = y0 + videoH / vp.ScaleY * ps;
        // The rectangle is clamped to the preview, but the returned height is the unclamped y1 -
        // y0. Overlay sizing therefore follows the full framed area even when it extends beyond
        // the preview.
        return (new SKRectI((int)Math.Round(Math.Max(0, x0)),
                            (int)Math.Round(Math.Max(0, y0)),
                            (int)Math.Round(Math.Min(previewW, x1)),
                            (int)Math.Round(Math.Min(previewH, y1))),
                y1 - y0);
    }

    private void UpdateOverlayInfo(FlightTelemetry tel, FlightOverlayOptions o)
    {
        // Without a usable path or with zero duration, the only message is the keyframes hint, and
        // only while the overlay is enabled.
        if (tel is null || !tel.HasPath || tel.Duration <= 0)
        {
            OverlayInfo = OverlayEnabled ? Loc.Get("strOverlayNeedsKeyframes") : "";
            return;
        }
        var (maxMeasured, maxCommanded) = tel.MaxSpeed(o.SmoothingSeconds);
        List<string> parts =
        [
            Loc.Format("strOverlayInfoTotal",
                FlightOverlayText.Distance(tel.TotalTraveledPc, o.Unit),
                tel.Duration, maxCommanded, FlightOverlayText.SpeedC(maxMeasured),
                FlightOverlayText.Distance(maxMeasured, o.Unit)),
            Loc.Format("strOverlayInfoTarget",
                FlightOverlayText.Distance(tel.BackgroundPc, o.Unit))
        ];
        if (!tel.HasPixelScale)
            parts.Add(Loc.Get("strOverlayInfoNoScale"));
        // All() is also true for an empty star list, so the no-names notice appears then too.
        if (o.ShowNearestStar && _sceneStars is { } stars
            && stars.All(s => s.Name is null))
            parts.Add(Loc.Get("strOverlayInfoNoNames"));
        OverlayInfo = string.Join(" ", parts);
    }

    // ---- Star removal inputs -------------------------------------------

    /// <summary>StarNet2.exe location (backup/manual mode).</summary>
    [ObservableProperty] public partial string StarNetPath { get; set; }

    /// <summary>StarNet padding/stride (-s); defaults to 256.</summary>
    [ObservableProperty] public partial int StarNetStride { get; set; } = 256;

    /// <summary>Work in linear light (-l); off presents nonlinear data.</summary>
    [ObservableProperty] public partial bool StarNetLinear { get; set; }

    /// <summary>How the image path is handed over on the command line.</summary>
    [ObservableProperty] public partial StarNetArgStyle StarNetArgStyle { get; set; }

    /// <summary>Extra command-line options, e.g. "-g" or "-r 512".</summary>
    [ObservableProperty] public partial string StarNetExtraArgs { get; set; } = "";

    /// <summary>Also put back bright stars from the catalog.</summary>
    [ObservableProperty] public partial bool AddBrightStars { get; set; } = true;

    /// <summary>Add the Hipparcos supplement below the Gaia limit.</summary>
    [ObservableProperty] public partial bool AddHipparcos { get; set; } = true;

    /// <summary>Hipparcos inclusion limit in magnitudes (default 9).</summary>
    [ObservableProperty] public partial double HipparcosMagLimit { get; set; } = 9.0;

    /// <summary>Whether the Hipparcos supplement can be used; always off.</summary>
    public bool HipparcosAvailable => false;

    private void InitStarRemoval()
    {
        StarNetPath = !string.IsNullOrEmpty(_settings.StarNetPath)
            ? _settings.StarNetPath
            : StarNetRunner.FindStarNet() ?? "";
        // Zero or negative saved values fall back to the defaults, 256 for the stride and 9 for
        // the magnitude limit.
        StarNetStride = _settings.StarNetStride > 0 ? _settings.StarNetStride : 256;
        StarNetLinear = _settings.StarNetLinear;
        // An unknown or missing saved style name falls back to Auto.
        StarNetArgStyle = Enum.TryParse(_settings.StarNetArgStyle, out StarNetArgStyle style)
            ? style : StarNetArgStyle.Auto;
        StarNetExtraArgs = _settings.StarNetExtraArgs ?? "";
        AddBrightStars = _settings.AddBrightStars;
        // Hipparcos is unavailable, so this always loads as off regardless of the saved setting.
        AddHipparcos = _settings.AddHipparcos && HipparcosAvailable;
        HipparcosMagLimit = _settings.HipparcosMagLimit > 0 ? _settings.HipparcosMagLimit : 9.0;
        if (string.IsNullOrEmpty(StarNetPath))
            Log(Loc.Get("strLogStarNetMissingStart"));
    }

    private void SaveStarRemovalSettings()
    {
        _settings.StarNetPath = StarNetPath;
        _settings.StarNetStride = StarNetStride;
        _settings.StarNetLinear = StarNetLinear;
        // The style is saved by name, matching the Enum.TryParse used on load.
        _settings.StarNetArgStyle = StarNetArgStyle.ToString();
        _settings.StarNetExtraArgs = StarNetExtraArgs;
        _settings.AddBrightStars = AddBrightStars;
        _settings.AddHipparcos = AddHipparcos;
        _settings.HipparcosMagLimit = HipparcosMagLimit;
    }

    [RelayCommand]
    private async Task BrowseStarNetAsync()
    {
        string path = await _dialogs.OpenFileAsync(Loc.Get("strFilterStarNet"));
        if (path is not null) StarNetPath = path;
    }

    // ---- Star removal (StarNet) ----------------------------------------

    /// <summary>Star-removed (starless-equivalent) version of the image.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasurePhotometryCommand))]
    public partial AstroImage Starless { get; private set; }

    [ObservableProperty]
    public partial string StarlessInfo { get; private set; }

    /// <summary>Exactly one layer is shown in the preview; default original.</summary>
    [ObservableProperty] public partial ViewLayer ViewLayer { get; set; }

    /// <summary>Mirrors <see cref="ViewLayer"/> for view-side data binding.</summary>
    public int ViewLayerIndex { get => (int)ViewLayer; set => ViewLayer = (ViewLayer)value; }

    // ---- Photometry ------------------------------------------------------

    /// <summary>Star list joining catalog photometry with image measurements.</summary>
    [ObservableProperty] public partial PhotometryResult Photometry { get; private set; }

    [ObservableProperty] public partial string PhotometryInfo { get; private set; }

    /// <summary>Draw a triangle under predicted (catalog-only) stars.</summary>
    [ObservableProperty] public partial bool MarkPredicted { get; set; }

    private void ResetStarRemoval()
    {
        Starless = null;
        StarlessInfo = Loc.Get("strNoStarless");
        ClearPhotometry();
        ViewLayer = ViewLayer.Original;
        // The old bitmaps are collected and every field and Preview are cleared before disposal,
        // so the view is never left bound to a disposed bitmap.
        SKBitmap[] old = [_previewOriginal, _previewStarless, _previewStars];
        _previewOriginal = _previewStarless = _previewStars = null;
        Preview = null;
        foreach (SKBitmap bitmap in old)
            bitmap?.Dispose();
    }

    private void ClearPhotometry()
    {
        Photometry = null;
        // The dictionary uses reference equality, so two star objects with equal values stay
        // separate keys.
        _photometryByStar = new Dictionary<GaiaStar, StarMeasurement>(ReferenceEqualityComparer.Instance);
        PhotometryInfo = Loc.Get("strNotMeasured");
    }

    private bool CanStarNet() => !IsBusy && Image is not null;
    private bool CanPhotometry() => !IsBusy && Image is not null && Wcs is not null;

    private async void ShowPreview()
    {
        try
        {
            AstroImage img = Image;
            if (img is null || _stretch is null) return;
            // Without a starless image only the original can be built, whatever layer is selected.
            ViewLayer layer = Starless is null ? ViewLayer.Original : ViewLayer;
            var sl = Starless;
            StretchParams p = _stretch;
            if (layer is ViewLayer.Starless && _previewStarless is null && sl is not null)
            {
                BackgroundTone tone = CurrentBackgroundTone();
                byte[] pix = await Task.Run(() => StarlessBgra(sl, p, tone));
                // A parallel call may have filled the cache while this one awaited. The bitmap
                // already there is kept rather than replaced.
                _previewStarless = _previewStarless ?? CreateBitmap(img.Width, img.Height, pix);
            }
            else if (layer is ViewLayer.StarsOnly && _previewStars is null && sl is not null)
            {
                // Stars-only is original minus starless plus the stretch median as a pedestal.
                // Pixels where both images agree land at the background level instead of zero, so
                // the stretch keeps them visible.
                float ped = (float)p.Median;
                byte[] pix = await Task.Run(() => AutoStretch.ToBgra(img.Width, img.Height, img.Channels,
                    (c, i) => img.Planes[c][i] - sl.Planes[c][i] + ped, p));
                _previewStars = _previewStars ?? CreateBitmap(img.Width, img.Height, pix);
            }
            // ShowPreview is async void and can overlap itself, so after the awaits the image may
            // have been replaced. The result is dropped unless the image captured at the start is
            // still current.
            if (Image != img) return;   // a newer image superseded this one
            // This reads the live ViewLayer, not the local copy, so a layer switch made during the
            // await still takes effect. A layer whose bitmap is missing falls back to the
            // original.
            SKBitmap shown = ViewLayer switch
            {
                ViewLayer.Starless when _previewStarless is not null => _previewStarless,
                ViewLayer.StarsOnly when _previewStars is not null => _previewStars,
                ViewLayer.Scene when _previewScene is not null => _previewScene,
                _ => _previewOriginal
            };
            Preview = shown;
            if (ViewLayer == ViewLayer.Scene)
                RenderPreviewAsync();   // refresh the 3D sketch
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogPreviewError", ex.Message));
        }
    }

    private void SetStarless(AstroImage starless, string source)
    {
        // The cached starless and stars-only bitmaps were derived from the previous starless
        // image. They must be dropped, or the preview would mix the old and new removal. The
        // preview shows the original meanwhile, so it is never left on a disposed bitmap.
        if (Preview is not null && (Preview == _previewStarless || Preview == _previewStars))
            Preview = _previewOriginal;
        _previewStarless?.Dispose();
        _previewStars?.Dispose();
        _previewStarless = _previewStars = null;
        Starless = starless;
        InvalidateSceneBackground();
        StarlessInfo = Loc.Format("strStarlessInfo", source);
        Log(StarlessInfo);
        // Measurements depend on the starless image, so any earlier photometry no longer applies.
        ClearPhotometry();
        ShowPreview();
    }

    /// <summary>Sibling _starless file StarNetRunner writes for an input file.</summary>
    private static string StarlessPathFor(string imagePath) =>
        Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + "_starless.tif");

    /// <summary>
    /// Picks up a _starless sibling left from a previous session so the
    /// photometry step needs no StarNet round trip. Skips starless files
    /// themselves: only an original loads its own _starless file.
    /// </summary>
    private async Task TryLoadExistingStarlessAsync(string imagePath)
    {
        if (Image is null) return;
        // A file already named _starless would otherwise look for a _starless_starless sibling.
        if (Path.GetFileNameWithoutExtension(imagePath)
            .EndsWith("_starless", StringComparison.OrdinalIgnoreCase)) return;
        string file = StarlessPathFor(imagePath);
        if (!File.Exists(file)) return;
        try
        {
            // The image is captured before the background work, so the conform runs against the
            // frame that was current when loading began.
            AstroImage img = Image;
            // Same conform as a fresh StarNet run, without its stretch: the saved file is linear.
            SetStarless(
                await Task.Run(() => StarNetRunner.Conform(
                    img, ImageLoader.Load(file).Rotated(img.Rotation), null)),
                Loc.Format("strSourceFrom", Path.GetFileName(file)));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogStarlessUnusable", ex.Message));
        }
    }
}
