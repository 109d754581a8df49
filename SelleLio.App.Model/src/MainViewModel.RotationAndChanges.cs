/*
 * Rotates the loaded image by quarter turns and carries everything positioned in image pixels
 * along with it: the preview bitmap, scene stars, camera keyframes and the saved per-file
 * rotation. It also exposes readiness flags for each workflow block, and the generated
 * property-change hooks that keep dependent properties, commands and previews in step.
 * RotateImageAsync does the pixel work on the thread pool and returns to the model to swap in
 * state for the new size. It then calls RotateCameraPath and, once the busy flag is cleared,
 * restores or re-measures photometry. The OnPropertyChanged override re-raises the status names
 * whenever a trigger property changes. Most On...Changed hooks forward to shared refresh methods
 * such as OverlayChanged, RenderPreviewAsync, CameraControlsChanged, MotionChanged and
 * NotifyExportSize.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velopack;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Export;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Scene;
using SelleLio.Core.Photometry;
using SkiaSharp;

namespace SelleLio.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rotates the image by a quarter turn and moves the camera path
    /// along with it. quarterTurns: -1 = left, +1 = right.
    /// The model marks itself busy while rotating.
    /// </summary>
    private async Task RotateImageAsync(int quarterTurns)
    {
        // Image and _stretch are captured once, so the background task works on fixed references
        // and the ReferenceEquals check after the await can detect a replacement.
        var img = Image;
        var stretch = _stretch;
        if (img == null || stretch == null)
        {
            return;
        }

        // Only the normalized turn count is used for the pixel and coordinate work; the raw sign
        // of quarterTurns still picks the left or right log message.
        int q = ImageRotation.Normalize(quarterTurns);
        IsPlaying = false;
        // ClearPhotometry below drops the measurement, so this flag decides whether the tail of
        // the method restores or re-measures it.
        bool hadPhotometry = Photometry != null;
        // The old dimensions are needed after Image is replaced, to map scene stars and camera
        // keyframes from the old pixel grid.
        int widthBefore = img.Width, heightBefore = img.Height;

        IsBusy = true;
        try
        {
            var starless = Starless;
            // Starless is read before Task.Run so the lambda never reads the property from a pool
            // thread; both layers are rotated and the stretched BGRA buffer for the preview is
            // built there as well.
            var (rotated, rotatedStarless, prepared) = await Task.Run(() =>
            {
                var r = img.Rotated(q);
                return (r, starless?.Rotated(q), AutoStretch.ToBgra(r, stretch));
            });

            if (!ReferenceEquals(Image, img))
            {
                // The early return also skips the photometry restore at the end, while finally
                // still clears IsBusy.
                return; // the image was changed meanwhile, so the result is stale
            }

            // Everything tied to the old size is reset: the previews before the image
            // changes, so handlers never show bitmaps of the old size.
            var oldPreviews = new[] { _previewOriginal, _previewStarless, _previewStars, _previewScene };
            // The new preview is built and assigned before Image changes, so handlers fired by the
            // Image setter already see a bitmap of the new size.
            _previewOriginal = CreateBitmap(rotated.Width, rotated.Height, prepared);
            _previewStarless = _previewStars = _previewScene = null;
            Image = rotated;
            Starless = rotatedStarless;
            Preview = _previewOriginal;
            // The old bitmaps are disposed only after Preview points at the new one, so the view
            // never holds a disposed bitmap.
            foreach (var old in oldPreviews)
            {
                old?.Dispose();
            }
            // Photometry, the pyramid and the scene all depend on the old pixel layout, so they
            // are dropped; clearing _scene also makes IsSceneDone false.
            ClearPhotometry();
            _pyramid = null;
            _scene = null;

            // Scene stars are kept, and their positions are mapped with the pre-rotation width and
            // height; the record with-expression produces moved copies in a new list.
            if (_sceneStars != null)
            {
                _sceneStars = _sceneStars.Select(s =>
                {
                    var (x, y) = ImageRotation.Forward(s.X, s.Y, widthBefore, heightBefore, q);
                    return s with { X = x, Y = y };
                }).ToList();
            }

            // The overlay is rebuilt only after the star positions have been moved.
            RebuildOverlay();
            RotateCameraPath(q, widthBefore, heightBefore, rotated.Width);

            // The new rotation is stored under the key for the source path and saved at once, not
            // through the delayed path save.
            _settings.ImageRotations[RotationKey(rotated.SourcePath)] = rotated.Rotation;
            _settings.Save();
            ImageInfo = ImageInfoText(rotated);
            OnPropertyChanged(nameof(ImageRotationDegrees));
            ChooseExportPresetFor(rotated.Width, rotated.Height);
            OnPropertyChanged(nameof(ExportAspectHint));
            // The logged angle is Rotation times 90, so a stored Rotation of 3 logs 270 degrees.
            Log(quarterTurns < 0
                ? Loc.Format("strLogRotatedLeft", rotated.Rotation * 90, rotated.Width, rotated.Height)
                : Loc.Format("strLogRotatedRight", rotated.Rotation * 90, rotated.Width, rotated.Height));
            ShowPreview();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the return skips the photometry step, and finally still
            // releases IsBusy.
            Log(Loc.Format("strLogRotateError", ex.Message));
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // This runs after finally, so IsBusy is already false when CanExecute is checked. A
        // successful restore makes a new measurement unnecessary; otherwise the measurement runs
        // only if the command allows it.
        if (hadPhotometry && !await TryRestorePhotometryAsync()
            && MeasurePhotometryCommand.CanExecute(null))
        {
            await MeasurePhotometryCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The camera path is given in image pixels: after rotating the image, the
    /// keyframes and the current camera state are moved with it.
    /// </summary>
    private void RotateCameraPath(int quarterTurns, int widthBefore, int heightBefore, int widthAfter)
    {
        // The current camera state is rotated through a temporary keyframe.
        var probe = new Keyframe { State = CurrentCameraState };
        // The probe carries the rotated current camera state; it is applied directly at the end
        // when there are no keyframes to rebuild from.
        CameraPath.RotateKeyframe(probe, quarterTurns, widthBefore, heightBefore, widthAfter);

        // Keyframes are moved without syncing them back to the path.
        _syncingKeyframe = true;
        try
        {
            // _syncingKeyframe is set just before this loop and cleared in finally, so edits to
            // the items here are not written back to the path one by one.
            foreach (var k in Keyframes)
            {
                // Each item is converted to a Keyframe, rotated, and only its target and offsets
                // are copied back. Keyframe offsets are fractions and the item shows percent, so
                // 0.25 becomes 25.
                var scratch = k.ToKeyframe();
                CameraPath.RotateKeyframe(scratch, quarterTurns, widthBefore, heightBefore, widthAfter);
                k.TargetX = scratch.TargetX;
                k.TargetY = scratch.TargetY;
                k.OffsetXPercent = scratch.OffsetX * 100;
                k.OffsetYPercent = scratch.OffsetY * 100;
            }
        }
        finally
        {
            _syncingKeyframe = false;
        }

        // The path's rotation follows the image and falls back to 0 when no image is loaded.
        _path.Rotation = Image?.Rotation ?? 0;
        // With keyframes, the path is rebuilt and the current timeline time re-applied, so the
        // camera comes from the rotated path rather than from the probe.
        if (Keyframes.Count > 0)
        {
            RebuildPath(true);
            ApplyPathAt(TimelineTime);
        }
        else
        {
            SetCameraControls(probe.State);
        }
    }

    // ---------------------- Block readiness ---------------------

    /// <summary>Tools — plate solving and star removal do not work without them.</summary>
    public bool IsToolsDone => FileOk(AstapPath) && FileOk(StarNetPath);

    /// <summary>
    /// The Tools block is expanded at startup when a tool is missing
    /// or on the first run.
    /// </summary>
    public bool ExpandToolsAtStart { get; private set; }

    /// <summary>
    /// The Image block is expanded exactly when the Tools block is not.
    /// </summary>
    public bool ExpandImageAtStart => !ExpandToolsAtStart;

    public string ToolsWarning
    {
        get
        {
            // Each missing tool adds one localized line; when both tools are found, the result is
            // an empty string.
            var missing = new List<string>(2);
            if (!FileOk(AstapPath))
            {
                missing.Add(Loc.Get("strToolsWarningAstap"));
            }
            if (!FileOk(StarNetPath))
            {
                missing.Add(Loc.Get("strToolsWarningStarNet"));
            }
            return string.Join("\n", missing);
        }
    }

    public string ToolsSummary => IsToolsDone ? Loc.Get("strStepToolsSummary") : Loc.Get("strStepToolsMissing");

    /// <summary>An image is open.</summary>
    public bool IsImageDone => Image != null;

    public bool IsSolveDone => Wcs != null;

    public bool IsCatalogDone => OverlayStars.Count > 0;

    public bool IsStarlessDone => Starless != null;

    public bool IsPhotometryDone => Photometry != null;

    /// <summary>Image, solve, catalog, starless and photometry.</summary>
    public bool IsPrepareDone => IsImageDone && IsSolveDone && IsCatalogDone && IsStarlessDone && IsPhotometryDone;

    public bool IsSceneDone => _scene != null;

    /// <summary>
    /// A camera move needs at least two keyframes.
    /// </summary>
    public bool IsCameraDone => Keyframes.Count >= 2;

    public bool IsSceneTabDone => IsSceneDone && IsCameraDone;

    /// <summary>
    /// Null or blank paths fail without touching the disk; surrounding whitespace and then double
    /// quotes are trimmed, so a quoted path with trailing spaces still resolves.
    /// </summary>
    private static bool FileOk(string path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path.Trim().Trim('"'));

    // --------------------- MVVM notification -------------------------

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Status names are raised through base rather than through this override, so those
        // notifications are not checked against the triggers again and cannot recurse.
        base.OnPropertyChanged(e);

        // Block statuses are computed properties: when any of their
        // sources changes, they are notified here.
        if (e.PropertyName != null && StatusTriggers.Contains(e.PropertyName))
        {
            foreach (var name in StatusNames)
            {
                base.OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }

        // Whether rotation is available depends on the image, busy state and export.
        switch (e.PropertyName)
        {
            // Rotation availability is re-evaluated whenever the image, the busy state or the
            // export state changes.
            case nameof(Image):
            case nameof(IsBusy):
            case nameof(IsExporting):
                RotateLeftCommand.NotifyCanExecuteChanged();
                RotateRightCommand.NotifyCanExecuteChanged();
                break;
        }
    }

    // --------------------- Reacting to property changes -------------------------

    partial void OnBackgroundModeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsObjectBackground));
        OnPropertyChanged(nameof(IsManualBackground));
        OnPropertyChanged(nameof(BackgroundInfo));
        // A mode change affects the background plane itself, not just its info text, so the plane
        // is recomputed as well.
        UpdateBackgroundGapWarning();
        BackgroundPlaneChanged();
    }

    partial void OnObjectDistancePcChanged(double value)
    {
        OnPropertyChanged(nameof(BackgroundInfo));
        UpdateBackgroundGapWarning();
    }

    partial void OnIsLookingUpDistanceChanged(bool value)
    {
        OnPropertyChanged(nameof(BackgroundInfo));
    }

    partial void OnBackgroundGammaChanged(double value)
    {
        OnPropertyChanged(nameof(BackgroundGammaSlider));
        OnPropertyChanged(nameof(BackgroundGammaText));
        RefreshPreviewAsync();
        RenderPreviewAsync();
        // Values applied while loading settings are not written back or rescheduled for saving.
        if (!_loadingBackgroundGamma)
        {
            _settings.BackgroundGamma = value;
            ScheduleSavePath();
        }
    }

    partial void OnFocalLengthMmChanged(double value) => UpdateFieldFromOptics();

    partial void OnPixelSizeUmChanged(double value) => UpdateFieldFromOptics();

    partial void OnTargetTextChanged(string value)
    {
        // Editing the target text drops the resolved target unless the trimmed text still matches
        // the text it was resolved for.
        if (value.Trim() != _targetResolvedFor)
        {
            _target = null;
            TargetInfo = Loc.Get("strHintResolvedOnSolve");
        }
    }

    partial void OnNearPcChanged(double value)
    {
        OnPropertyChanged(nameof(ColorMap));
        RebuildOverlay();
    }

    partial void OnFarPcChanged(double value)
    {
        OnPropertyChanged(nameof(ColorMap));
        RebuildOverlay();
    }

    partial void OnFlipOverlayYChanged(bool value) => RebuildOverlay();

    partial void OnImageChanged(AstroImage value)
    {
        // Each command whose availability depends on the loaded image is re-evaluated.
        SolveCommand.NotifyCanExecuteChanged();
        QueryGaiaCommand.NotifyCanExecuteChanged();
        RunStarNetCommand.NotifyCanExecuteChanged();
        LoadStarlessCommand.NotifyCanExecuteChanged();
        MeasurePhotometryCommand.NotifyCanExecuteChanged();
    }

    partial void OnWcsChanged(Wcs value)
    {
        QueryGaiaCommand.NotifyCanExecuteChanged();
        MeasurePhotometryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The update command is blocked while busy or exporting, so both flags refresh it.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => ShowUpdateCommand.NotifyCanExecuteChanged();

    partial void OnOverlayEnabledChanged(bool value) => OverlayChanged();

    partial void OnOverlayInPreviewChanged(bool value) => OverlayChanged();

    partial void OnOverlaySpeedCChanged(bool value) => OverlayChanged();

    partial void OnOverlaySpeedPerSecondChanged(bool value) => OverlayChanged();

    partial void OnOverlayTraveledChanged(bool value) => OverlayChanged();

    partial void OnOverlayToTargetChanged(bool value) => OverlayChanged();

    partial void OnOverlayFromEarthChanged(bool value) => OverlayChanged();

    partial void OnOverlayNearestStarChanged(bool value) => OverlayChanged();

    partial void OnOverlayProgressChanged(bool value) => OverlayChanged();

    partial void OnOverlayUnitIndexChanged(int value) => OverlayChanged();

    partial void OnOverlayIncludeOrbitChanged(bool value) => OverlayChanged();

    partial void OnOverlaySmoothingChanged(double value) => OverlayChanged();

    partial void OnOverlayCornerIndexChanged(int value) => OverlayChanged();

    partial void OnOverlayFontPercentChanged(double value) => OverlayChanged();

    partial void OnOverlayOpacityChanged(double value) => OverlayChanged();

    partial void OnOverlayBackdropChanged(bool value) => OverlayChanged();

    partial void OnOverlayFadeSecondsChanged(double value) => OverlayChanged();

    partial void OnOverlayTargetNameChanged(string value) => OverlayChanged();

    partial void OnStarlessChanged(AstroImage value) => OnPropertyChanged(nameof(HasStarless));

    partial void OnViewLayerChanged(ViewLayer value)
    {
        OnPropertyChanged(nameof(ViewLayerIndex));
        ShowPreview();
    }

    partial void OnPsfIndexChanged(int value) => RenderPreviewAsync();

    partial void OnMoffatBetaChanged(double value) => RenderPreviewAsync();

    partial void OnFwhmOverrideChanged(double value) => RenderPreviewAsync();

    partial void OnHaloExponentChanged(double value) => RenderPreviewAsync();

    partial void OnDepthGammaChanged(double value)
    {
        // Depth gamma feeds the scene, so the cached scene is discarded and IsSceneDone turns
        // false until it is rebuilt.
        _scene = null;
        UpdateBackgroundGapWarning();
        RenderPreviewAsync();
    }

    partial void OnBackgroundDistancePcChanged(double value)
    {
        // The background distance also feeds the scene, so the same cache reset applies here.
        _scene = null;
        UpdateBackgroundGapWarning();
        RenderPreviewAsync();
    }

    partial void OnRenderScaleIndexChanged(int value) => RenderPreviewAsync();

    partial void OnStarColorIndexChanged(int value)
    {
        UpdateStarColorInfo();
        RenderPreviewAsync();
    }

    partial void OnStarSaturationChanged(double value)
    {
        OnPropertyChanged(nameof(StarSaturationText));
        RenderPreviewAsync();
    }

    partial void OnStarSizeChanged(double value)
    {
        OnPropertyChanged(nameof(StarSizeSlider));
        OnPropertyChanged(nameof(StarSizeText));
        RenderPreviewAsync();
    }

    partial void OnStarBrightnessChanged(double value)
    {
        OnPropertyChanged(nameof(StarBrightnessSlider));
        OnPropertyChanged(nameof(StarBrightnessText));
        RenderPreviewAsync();
    }

    partial void OnTravelFractionChanged(double value) => CameraControlsChanged();

    partial void OnSelectedKeyframeChanged(KeyframeItem value)
    {
        OnPropertyChanged(nameof(SelectedKeyframeIndex));
        DeleteKeyframeCommand.NotifyCanExecuteChanged();
        // Selecting a keyframe moves the timeline to it only when not playing, so playback is not
        // interrupted.
        if (value != null && !IsPlaying)
        {
            JumpToKeyframe(value);
        }
    }

    partial void OnTargetXChanged(double value) => CameraControlsChanged();

    partial void OnTargetYChanged(double value) => CameraControlsChanged();

    partial void OnOffsetXPercentChanged(double value) => CameraControlsChanged();

    partial void OnOffsetYPercentChanged(double value) => CameraControlsChanged();

    partial void OnZoomFactorChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomSlider));
        CameraControlsChanged();
    }

    partial void OnTimelineTimeChanged(double value)
    {
        // Time changes caused by selecting a keyframe are ignored here. Otherwise, a time more
        // than 1e-6 away from the selected keyframe clears the selection.
        if (_selectingKeyframe)
        {
            return;
        }
        var selected = SelectedKeyframe;
        if (selected != null && Math.Abs(selected.Time - value) > 1e-6)
        {
            SelectedKeyframe = null;
        }
        if (Keyframes.Count > 0)
        {
            ApplyPathAt(value);
        }
        UpdateTimelineInfo();
    }

    partial void OnTimelineDurationChanged(double value) => NotifyExportSize();

    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(PlayButtonText));

    partial void OnPathFpsChanged(double value)
    {
        NotifyExportSize();
        // The path gets ValidFps rather than the raw value, so an invalid entry never reaches it.
        _path.FramesPerSecond = ValidFps;
        UpdateTimelineInfo();
        ScheduleSavePath();
    }

    partial void OnGeometricTravelChanged(bool value) => PathEdited();

    partial void OnOrbitEnabledChanged(bool value) => MotionChanged();

    partial void OnOrbitRadiusPercentChanged(double value) => MotionChanged();

    partial void OnOrbitTurnsChanged(double value) => MotionChanged();

    partial void OnRollEnabledChanged(bool value) => MotionChanged();

    partial void OnRollDegreesChanged(double value) => MotionChanged();

    partial void OnRollCoverChanged(bool value) => MotionChanged();

    partial void OnExportPresetIndexChanged(int value) => ApplyExportPreset();

    partial void OnExportWidthChanged(int value)
    {
        NotifyExportSize();
        OnPropertyChanged(nameof(ExportAspectHint));
        // A size change only alters the rendered preview when the overlay is drawn, so the
        // re-render is skipped otherwise.
        if (OverlayEnabled)
        {
            RenderPreviewAsync();
        }
    }

    partial void OnExportHeightChanged(int value)
    {
        NotifyExportSize();
        OnPropertyChanged(nameof(ExportAspectHint));
        if (OverlayEnabled)
        {
            RenderPreviewAsync();
        }
    }

    partial void OnExportFitIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ExportFill));
        OnPropertyChanged(nameof(ExportAspectHint));
        if (OverlayEnabled)
        {
            RenderPreviewAsync();
        }
    }

    partial void OnExportCodecChanged(VideoCodec value)
    {
        // Values outside the enum are ignored entirely, before any dependent property or the
        // output path is touched.
        if (!Enum.IsDefined(value))
        {
            return;
        }
        OnPropertyChanged(nameof(IsVideoCodec));
        OnPropertyChanged(nameof(IsCustomBitrate));
        NotifyExportSize();
        UpdateEncoderInfo();
        if (!string.IsNullOrWhiteSpace(ExportOutput))
        {
            // A non-blank output path keeps its name and directory but gets the new codec's
            // extension.
            ExportOutput = Path.ChangeExtension(ExportOutput, VideoCodecs.Extension(value));
        }
    }

    partial void OnExportBitrateChanged(double value) => NotifyExportSize();

    partial void OnExportQualityChanged(VideoQuality value)
    {
        // Switching to Custom with no positive bitrate seeds it from the codec's automatic rate
        // for the effective export size and frame rate.
        if (value == VideoQuality.Custom && ExportBitrate <= 0)
        {
            var (width, height) = EffectiveExportSize;
            ExportBitrate = VideoCodecs.AutoBitrateMbps(ExportCodec, width, height, ValidFps);
        }
        OnPropertyChanged(nameof(IsCustomBitrate));
        NotifyExportSize();
    }

    partial void OnExportFromChanged(double value) => NotifyExportSize();

    partial void OnExportToChanged(double value) => NotifyExportSize();

    partial void OnIsExportingChanged(bool value) => ShowUpdateCommand.NotifyCanExecuteChanged();
}
