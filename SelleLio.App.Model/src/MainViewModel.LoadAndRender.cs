using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;
using SelleLio.Core.Scene;

namespace SelleLio.App;

/// <summary>
/// Application state and presentation logic.
/// Heavy work (FITS parsing, stretching, plate solving, queries)
/// runs off the UI thread.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Loads an image, stretches it off the UI thread and restores whatever was already
    /// computed for it (WCS, starless, catalog, photometry).
    /// </summary>
    public async Task LoadImageAsync(string path)
    {
        // IsBusy is cleared in the finally block, so the busy state ends even when loading fails.
        IsBusy = true;
        try
        {
            try
            {
                Log(Loc.Format("strLogLoading", path));
                // The saved rotation is read on the UI thread and handed to the background load,
                // which then applies it.
                var rotation = SavedRotation(path);
                var (image, stretch, pixels) = await Task.Run(() => LoadAndStretch(path, rotation));
                // Earlier star-removal and scene results are reset only after a successful load, so a
                // failed load leaves the previous image and its data in place.
                ResetStarRemoval();
                ResetScene();
                _stretch = stretch;
                _previewOriginal = CreateBitmap(image.Width, image.Height, pixels);
                Image = image;
                ShowPreview();
                // Coordinates and catalogue data from the previous image are cleared before any
                // new source is looked up.
                Wcs = null;
                _catalog = Array.Empty<GaiaStar>();
                OverlayStars = Array.Empty<OverlayStar>();
                CatalogInfo = Loc.Get("strNoCatalog");
                ImageInfo = ImageInfoText(image);
                OnPropertyChanged(nameof(ImageRotationDegrees));
                Log(ImageInfo);
                PrefillFromHeader(image.Header);
                UpdateFieldFromOptics();

                // A WCS file next to the image takes priority over the FITS header. If that file
                // cannot be read, the header is not tried and the image stays without coordinates.
                string wcsFile = AstapSolver.FindExistingWcs(path);
                if (wcsFile != null)
                {
                    try
                    {
                        SetWcs(Wcs.FromFile(wcsFile), Loc.Format("strSourceFrom", Path.GetFileName(wcsFile)));
                    }
                    catch (Exception ex)
                    {
                        Log(Loc.Format("strLogWcsUnusable", ex.Message));
                    }
                }
                else if (Wcs.TryFromHeader(image.Header, out var wcs))
                {
                    SetWcs(wcs, Loc.Get("strSourceFitsHeader"));
                }
                else
                {
                    WcsInfo = Loc.Get("strNoWcs");
                }

                await TryLoadExistingStarlessAsync(path);
                await TryRestoreCatalogFromCacheAsync();
                // The star table is read from disk only when no photometry could be restored.
                if (!await TryRestorePhotometryAsync())
                {
                    await TryLoadExistingStarTableAsync(path);
                }
                LoadCameraPath(path);
                LoadExport(path);
            }
            catch (Exception ex)
            {
                // Load errors are logged and not rethrown, so callers never see an exception from
                // here.
                Log(Loc.Format("strLogLoadError", ex.Message));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Preview of the starless layer: recomputed off the UI thread;
    /// if another request arrives while it runs, it runs again when done.
    /// </summary>
    private async void RefreshPreviewAsync()
    {
        // Leaving the starless view frees its cached bitmap, unless that bitmap is still the one
        // on screen.
        if (ViewLayer != ViewLayer.Starless)
        {
            SKBitmap staleStarless = _previewStarless;
            _previewStarless = null;
            if (staleStarless != null && Preview != staleStarless)
            {
                staleStarless.Dispose();
            }
            return;
        }
        // Only one refresh runs at a time. Requests that arrive meanwhile set a flag, and the loop
        // runs once more with the latest state.
        if (_starlessRefreshRunning)
        {
            _starlessRefreshPending = true;
            return;
        }
        _starlessRefreshRunning = true;
        try
        {
            try
            {
                do
                {
                    // The flag is cleared before the state is captured, so a request made during
                    // the await triggers another pass.
                    _starlessRefreshPending = false;
                    var image = Image;
                    var starless = Starless;
                    var stretch = _stretch;
                    if (image == null || starless == null || stretch == null)
                    {
                        return;
                    }
                    var tone = CurrentBackgroundTone();
                    byte[] bgra = await Task.Run(() => StarlessBgra(starless, stretch, tone));
                    // If the image or the starless layer changed during the await, the result is
                    // stale and is dropped; a request made meanwhile still gets its pass.
                    if (Image != image || Starless != starless)
                    {
                        continue;
                    }
                    SKBitmap bitmap = CreateBitmap(starless.Width, starless.Height, bgra);
                    SKBitmap previous = _previewStarless;
                    _previewStarless = bitmap;
                    // The new bitmap is cached even when the view has changed, but it is shown
                    // only in the starless view.
                    if (ViewLayer == ViewLayer.Starless)
                    {
                        Preview = bitmap;
                    }
                    // The old bitmap is disposed only after the new one has replaced it, so the
                    // preview never points to a freed bitmap.
                    previous?.Dispose();
                }
                while (_starlessRefreshPending);
            }
            catch (Exception ex)
            {
                Log(Loc.Format("strLogPreviewError", ex.Message));
            }
        }
        finally
        {
            // This method is async void, so every exception is caught above and the running flag
            // is always reset.
            _starlessRefreshRunning = false;
        }
    }

    /// <summary>
    /// Scene preview: renders the current frame off the UI thread;
    /// if another request arrives while it runs, it runs again when done.
    /// </summary>
    private async void RenderPreviewAsync()
    {
        if (ViewLayer != ViewLayer.Scene || Image == null)
        {
            return;
        }
        // This uses the same coalescing scheme as the starless refresh: one render at a time, with
        // pending requests repeated.
        if (_renderRunning)
        {
            _renderPending = true;
            return;
        }
        _renderRunning = true;
        try
        {
            try
            {
                do
                {
                    _renderPending = false;
                    var image = Image;
                    StarScene scene = await EnsureSceneAsync();
                    // Without a scene, or for a replaced image, nothing is drawn; a request made
                    // meanwhile still gets its pass.
                    if (scene == null || _stretch == null || Image != image)
                    {
                        continue;
                    }
                    var cam = _path.WithMotion(CurrentCameraState, TimelineTime).ToCamera(scene);
                    // Clamping keeps an out-of-range index from throwing. An index of -1, for
                    // example, selects the first scale.
                    var scale = RenderScaleValues[Math.Clamp(RenderScaleIndex, 0, RenderScaleValues.Length - 1)];
                    var opts = CurrentRenderOptions();
                    // All values are captured on the UI thread before the background render, so
                    // later property changes cannot affect this frame.
                    var stretch = _stretch;
                    var overlayJob = CaptureOverlayJob(true);
                    var overlayAll = CaptureOverlayJob(false);
                    var overlayTime = TimelineTime;
                    var videoW = ExportWidth;
                    var videoH = ExportHeight;
                    var videoFit = (ExportFitIndex == 1) ? FrameFit.Fill : FrameFit.Fit;
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    (RenderResult result, byte[] pixels, (SKBitmap Panel, int X, int Y)? overlay, FlightTelemetry telemetry) =
                        await Task.Run(() => RenderFrame(scene, cam, scale, opts, stretch, overlayJob, overlayAll, overlayTime, videoW, videoH, videoFit));
                    // A stale frame is dropped, and its overlay bitmap is disposed because nothing
                    // else owns it.
                    if (Image != image || ViewLayer != ViewLayer.Scene)
                    {
                        overlay?.Panel.Dispose();
                        continue;
                    }
                    SKBitmap bitmap = CreateBitmap(result.Width, result.Height, pixels);
                    if (overlay.HasValue)
                    {
                        var (panel, x, y) = overlay.Value;
                        // The overlay bitmap is drawn at its offset and disposed right after.
                        using (panel)
                        using (SKCanvas canvas = new SKCanvas(bitmap))
                        {
                            canvas.DrawBitmap(panel, x, y);
                        }
                    }
                    UpdateOverlayInfo(telemetry, overlayAll?.Options ?? CurrentOverlayOptions());
                    SKBitmap previous = _previewScene;
                    _previewScene = bitmap;
                    Preview = bitmap;
                    previous?.Dispose();
                    _renderCount++;
                    // Roll is converted from radians to degrees, so π/2 shows as 90. At T of zero
                    // or less, the distance shows as "0 pc".
                    TravelInfo = Loc.Format("strTravelInfo", cam.T,
                        scene.BackgroundDepth,
                        cam.T > 0 ? FormatDistance(scene.DistanceOf(cam.T)) : "0 pc",
                        scene.BackgroundMagnification(cam),
                        cam.Zoom, result.VisibleStars,
                        scene.PassedCount(cam.T), result.Width, result.Height,
                        stopwatch.ElapsedMilliseconds, cam.Roll != 0 ? Loc.Format("strTravelInfoRoll", cam.Roll * 180 / Math.PI) : "");
                }
                while (_renderPending);
            }
            catch (Exception ex)
            {
                Log(Loc.Format("strLogRenderError", ex.Message));
            }
        }
        finally
        {
            _renderRunning = false;
        }
    }

    /// <summary>
    /// Loads an image turned by its saved rotation, with its display stretch and the stretched
    /// BGRA pixels of the preview.
    /// </summary>
    private static (AstroImage Image, StretchParams Stretch, byte[] Pixels) LoadAndStretch(string path, int rotation)
    {
        var image = ImageLoader.Load(path).Rotated(rotation);
        var stretch = AutoStretch.Compute(image);
        return (image, stretch, AutoStretch.ToBgra(image, stretch));
    }

    /// <summary>
    /// Renders one scene frame and its stretched BGRA pixels; with overlayJob the overlay panel
    /// and its offset inside the framed area, with overlayAll the telemetry for the overlay info.
    /// </summary>
    private static (RenderResult Result, byte[] Pixels, (SKBitmap Panel, int X, int Y)? Overlay, FlightTelemetry? Telemetry) RenderFrame(
        StarScene scene, Camera cam, double scale, RenderOptions opts, StretchParams stretch,
        OverlayJob? overlayJob, OverlayJob? overlayAll, double time, int videoW, int videoH, FrameFit fit)
    {
        var result = SceneRenderer.Render(scene, cam, scale, opts);
        byte[] pixels = AutoStretch.ToBgra(result.Width, result.Height, result.Planes.Length,
            (c, i) => result.Planes[c][i], stretch);
        (SKBitmap Panel, int X, int Y)? overlay = null;
        if (overlayJob is not null)
        {
            var (area, height) = PreviewFrameArea(scene.Width, scene.Height, result.Width, result.Height, videoW, videoH, fit);
            overlay = BuildOverlayPainter(scene, overlayJob, PreviewOverlaySamples).Painter.Render(time, height, area);
        }
        return (result, pixels, overlay,
            overlayAll is null ? null : BuildOverlayPainter(scene, overlayAll, PreviewOverlaySamples).Tel);
    }

    // A coarser arc table than the export's keeps each preview frame quick.
    private const int PreviewOverlaySamples = 2000;
}
