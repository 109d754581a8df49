/*
 * Keeps each image's camera path in step with the editor: it loads the path from the file that
 * CameraPath.PathFor derives from the image path, mirrors its keyframes into the observable
 * Keyframes list, and writes edits back after a short delay. Edits to the camera controls,
 * keyframe items and motion settings all end in RebuildPath, which copies the list into _path and
 * recomputes keyframe numbers, times and info texts. Two flags carry shared state. While
 * _syncingKeyframe is set, bulk updates don't trigger rebuilds. While _applyingCamera is set,
 * writes to the camera controls don't flow back into the selected keyframe. Playback moves
 * TimelineTime along the path, and the export section holds the video presets and settings.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.Core.Export;
using SelleLio.Core.Imaging;
using SelleLio.Core.Scene;
using Loc = SelleLio.Core.Localization.Loc;

namespace SelleLio.App;

// Camera path — keyframes, path preview, save/load
public sealed partial class MainViewModel
{
    /// <summary>
    /// Adds the change handler to each added keyframe item and removes it from each removed one, so
    /// editing any item in the list rebuilds the path.
    /// </summary>
    private void InitCameraPath()
    {
        // List change: subscribe and unsubscribe the keyframes' change handlers.
        Keyframes.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (KeyframeItem k in e.NewItems) k.PropertyChanged += Keyframe_PropertyChanged;
            if (e.OldItems != null)
                foreach (KeyframeItem k in e.OldItems) k.PropertyChanged -= Keyframe_PropertyChanged;
        };
        InitKeyframeOverview();
    }

    /// <summary>When an image is opened: loads the image's camera path (if one was saved).</summary>
    private void LoadCameraPath(string imagePath)
    {
        // Playback stops first because its loop reads _path, which is replaced below.
        IsPlaying = false;
        _pathFile = CameraPath.PathFor(imagePath);
        var path = new CameraPath { FramesPerSecond = ValidFps };

        ResetBackgroundPlane();
        // A saved file, even an empty or unreadable one, blocks EnsureDefaultFlight from adding
        // its default flight over it.
        _defaultFlightDone = File.Exists(_pathFile);
        if (File.Exists(_pathFile))
        {
            try
            {
                path = CameraPath.Load(_pathFile);
                // Only a positive gamma and a non-negative distance are taken, so other stored
                // values leave the current settings in place.
                if (path.DepthGamma > 0) DepthGamma = path.DepthGamma;
                if (path.BackgroundDistancePc >= 0) BackgroundDistancePc = path.BackgroundDistancePc;
                LoadBackgroundPlane(path);
                Log(Loc.Format("strLogFlightLoaded", Path.GetFileName(_pathFile), path.Keyframes.Count, path.TotalDuration));
            }
            catch (Exception ex)
            {
                // On a read failure the image starts over with an empty path.
                Log(Loc.Format("strLogFlightUnusable", ex.Message));
                path = new CameraPath();
            }
        }

        // If the saved path was made for another rotation, the keyframes are turned to the image's current rotation.
        if (Image is { } loaded)
        {
            // Rotation counts quarter turns, as the log shows Rotation * 90 degrees. For example,
            // a path saved at 1 and an image now at 3 are turned by 2, using the image size as it
            // was at the saved rotation.
            if (path.Rotation != loaded.Rotation && path.Keyframes.Count > 0)
            {
                (int savedWidth, int savedHeight) = ImageRotation.RotatedSize(loaded.FitsWidth, loaded.FitsHeight, path.Rotation);
                path.Rotate(loaded.Rotation - path.Rotation, savedWidth, savedHeight);
                Log(Loc.Format("strLogFlightRotated", loaded.Rotation * 90));
            }
            // Set even when no keyframes were turned, so a later save records the current
            // rotation.
            path.Rotation = loaded.Rotation;
        }

        _path = path;
        LoadOverlay(path);
        LoadBackgroundGamma(path);

        // Handlers that check this flag return early, so adding items and setting the motion
        // properties don't rebuild or save a half-loaded path.
        _syncingKeyframe = true;
        try
        {
            SelectedKeyframe = null;
            Keyframes.Clear();
            foreach (Keyframe k in path.Keyframes) Keyframes.Add(KeyframeItem.From(k));
            GeometricTravel = path.GeometricTravel;
            // A stored rate of 0 or below falls back to 30 fps.
            PathFps = path.FramesPerSecond > 0 ? path.FramesPerSecond : 30;
            OrbitEnabled = path.OrbitEnabled;
            // The path stores a fraction and the control shows percent, so 0.05 becomes 5.
            OrbitRadiusPercent = path.OrbitRadius * 100.0;
            OrbitTurns = path.OrbitTurns;
            RollEnabled = path.RollEnabled;
            RollDegrees = path.RollDegrees;
            RollCover = path.RollCover;
        }
        finally { _syncingKeyframe = false; }

        // No save is scheduled, because loading changed nothing the user made.
        RebuildPath(false);
        TimelineTime = 0;

        // The camera starts at the first keyframe, or at the initial state for the image size when
        // the path is empty.
        if (Keyframes.Count > 0)
            ApplyPathAt(0);
        else if (Image is { } img)
            SetCameraControls(CameraState.Initial(img.Width, img.Height));
    }

    /// <summary>Saves the camera path and its settings (if there is anything to save).</summary>
    private void SaveCameraPath()
    {
        // Nothing is written without a file name, or when the list is empty and no file exists
        // yet. An empty list still overwrites an existing file.
        if (_pathFile == null || (Keyframes.Count == 0 && !File.Exists(_pathFile))) return;
        try
        {
            // Keyframes and motion are already in _path from RebuildPath, so only the view
            // settings are copied in here, just before writing.
            _path.DepthGamma = DepthGamma;
            _path.BackgroundDistancePc = BackgroundDistancePc;
            SaveBackgroundPlane(_path);
            _path.BackgroundGamma = BackgroundGamma;
            if (Image is { } curImage) _path.Rotation = curImage.Rotation;
            _path.Save(_pathFile);
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogFlightSaveError", ex.Message));
        }
    }

    /// <summary>
    /// async void is used because callers do not wait for the save; SaveCameraPath catches its own
    /// failures, so nothing escapes to the caller.
    /// </summary>
    private async void ScheduleSavePath()
    {
        // Each call takes a new version, and only the latest one saves. For example, calls at 0,
        // 300 and 600 ms get versions 1, 2 and 3, and only version 3 writes, at about 1400 ms.
        int version = ++_saveVersion;
        await Task.Delay(800);                     // merges rapid successive changes into one save
        if (version != _saveVersion) return;     // a newer change came in meanwhile
        SaveCameraPath();
    }

    /// <summary>Copies the motion settings (Orbit/Roll) into the path and updates the description text.</summary>
    private void ApplyMotionSettings()
    {
        _path.OrbitEnabled = OrbitEnabled;
        // The controls are clamped before storing. A radius of 25 percent becomes 0.2, turns are
        // kept to -10..10 and roll to -45..45 degrees.
        _path.OrbitRadius = Math.Clamp(OrbitRadiusPercent, 0, 20) / 100.0;
        _path.OrbitTurns = Math.Clamp(OrbitTurns, -10, 10);
        _path.RollEnabled = RollEnabled;
        _path.RollDegrees = Math.Clamp(RollDegrees, -45, 45);
        _path.RollCover = RollCover;
        UpdateMotionInfo();
    }

    private void MotionChanged()
    {
        // Ignored while the load or the default flight sets these properties. Otherwise the
        // settings are copied, a save is queued and the preview is redrawn.
        if (_syncingKeyframe) return;
        ApplyMotionSettings();
        ScheduleSavePath();
        RenderPreviewAsync();
    }

    private void UpdateMotionInfo()
    {
        var parts = new List<string>();
        // Negative turns are shown as their absolute value with the clockwise suffix, so -2 reads
        // as 2 plus that suffix.
        if (OrbitEnabled)
            parts.Add(Loc.Format("strMotionOrbit", Math.Abs(_path.OrbitTurns), _path.OrbitRadius * 100) + (_path.OrbitTurns < 0 ? Loc.Get("strMotionClockwise") : ""));
        if (RollEnabled)
            parts.Add(Loc.Format("strMotionRoll", _path.RollDegrees));
        double moveDur = _path.MovingDuration;
        // Empty when neither motion is on. The no-move text is used when there is no moving time.
        // Otherwise the stills suffix is added when moving time is shorter than the total by more
        // than 1e-6.
        MotionInfo = parts.Count == 0 ? "" : moveDur <= 0
            ? Loc.Format("strMotionInfoNoMove", string.Join(", ", parts))
            : Loc.Format("strMotionInfo", string.Join(", ", parts), moveDur,
                moveDur < _path.TotalDuration - 1e-6 ? Loc.Get("strMotionInfoStills") : "");
    }

    /// <summary>The preview camera including motion (with RollCover, zoomed in to cover the roll).</summary>
    private Camera PreviewCamera(StarScene scene)
    {
        // Motion is applied to the current control state at the timeline time. With RollCover,
        // SceneRenderer.CoverRoll replaces the camera, using a viewport at scale 1.0.
        var cam = _path.WithMotion(CurrentCameraState, TimelineTime).ToCamera(scene);
        return RollCover
            ? SceneRenderer.CoverRoll(scene, cam, Viewport.ForScale(scene.Width, scene.Height, 1.0))
            : cam;
    }

    // ---------------- camera controls ----------------

    private void CameraControlsChanged()
    {
        // SetCameraControls sets this flag while writing the controls, so its writes don't get
        // copied back into the keyframe. It then renders on its own.
        if (_applyingCamera) return;
        var kf = SelectedKeyframe;
        // Only a selected keyframe follows the controls, and not during playback, where the path
        // drives them.
        if (kf != null && !IsPlaying)
        {
            // The flag keeps SetState's changes from reaching Keyframe_PropertyChanged and
            // PathEdited, which would jump the controls back to the keyframe. The rebuild is done
            // directly instead.
            _syncingKeyframe = true;
            try { kf.SetState(CurrentCameraState); }
            finally { _syncingKeyframe = false; }
            RebuildPath(true);
        }
        NotifyCameraState();
        RenderPreviewAsync();
    }

    private void SetCameraControls(CameraState s)
    {
        // All six controls are written under the flag, then notified and rendered once.
        _applyingCamera = true;
        try
        {
            TravelFraction = s.Travel;
            TargetX = s.TargetX;
            TargetY = s.TargetY;
            // Offsets are fractions in the state and percent in the controls, so 0.1 becomes 10.
            OffsetXPercent = s.OffsetX * 100.0;
            OffsetYPercent = s.OffsetY * 100.0;
            ZoomFactor = s.Zoom;
        }
        finally { _applyingCamera = false; }
        NotifyCameraState();
        RenderPreviewAsync();
    }

    // ---------------- keyframes ----------------

    private void Keyframe_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes that KeyframeItem.IsDisplayOnly reports, and changes made during syncing, don't
        // rebuild the path.
        if (_syncingKeyframe || KeyframeItem.IsDisplayOnly(e.PropertyName)) return;
        PathEdited();
    }

    /// <summary>Keyframes or path settings changed: rebuilds the path and updates the camera.</summary>
    private void PathEdited()
    {
        if (_syncingKeyframe) return;
        // After the rebuild, the camera snaps to the selected keyframe's exact state, or else is
        // re-evaluated on the path at the current time.
        RebuildPath(true);
        if (SelectedKeyframe is { } k)
            JumpToKeyframe(k);
        else if (Keyframes.Count > 0)
            ApplyPathAt(TimelineTime);
    }

    /// <summary>Rebuilds the path from the keyframes: updates numbers, times and info texts; saves on request.</summary>
    private void RebuildPath(bool save)
    {
        // _path gets a fresh list built from the items. KeyframeTimes returns one time per
        // keyframe, in the same order as Keyframes.
        _path.Keyframes = new List<Keyframe>(Keyframes.Select(k => k.ToKeyframe()));
        _path.GeometricTravel = GeometricTravel;
        _path.FramesPerSecond = ValidFps;
        ApplyMotionSettings();
        double[] times = _path.KeyframeTimes();
        for (int i = 0; i < Keyframes.Count; i++)
        {
            // Numbers start at 1 and follow the list position.
            Keyframes[i].Number = i + 1;
            Keyframes[i].Time = times[i];
        }
        TimelineDuration = _path.TotalDuration;
        // A shorter path pulls the timeline time back to its new end.
        if (TimelineTime > TimelineDuration) TimelineTime = TimelineDuration;

        // There are three texts: none, a single keyframe, and a summary with count, duration,
        // frame count and fps.
        PathInfo = Keyframes.Count switch
        {
            0 => Loc.Get("strPathInfoNone"),
            1 => Loc.Get("strPathInfoOne"),
            _ => Loc.Format("strPathInfo", Keyframes.Count, TimelineDuration, _path.FrameCount(ValidFps), ValidFps),
        };
        UpdateTimelineInfo();
        NotifyCameraState();
        if (save) ScheduleSavePath();
    }

    private void JumpToKeyframe(KeyframeItem keyframe)
    {
        // The timeline move is marked as coming from a keyframe selection. The flag is cleared
        // even if the setter throws.
        _selectingKeyframe = true;
        try { TimelineTime = keyframe.Time; }
        finally { _selectingKeyframe = false; }
        // The controls take the keyframe's stored state rather than the path evaluated at that
        // time.
        SetCameraControls(keyframe.State);
        UpdateTimelineInfo();
    }

    /// <summary>Sets the camera to the path's state at the given time.</summary>
    private void ApplyPathAt(double time)
    {
        // With an empty path the controls are left as they are.
        if (_path.Keyframes.Count == 0) return;
        SetCameraControls(_path.Evaluate(time));
    }

    private void UpdateTimelineInfo()
    {
        if (Keyframes.Count == 0) { TimelineInfo = Loc.Get("strTimelineNoKeyframes"); return; }
        double fps = ValidFps;
        // The frame is rounded from time times fps and shown from 1. For example, 1.0 s at 30 fps
        // gives frame 30, shown as 31.
        int frame = (int)Math.Round(TimelineTime * fps);
        TimelineInfo = Loc.Format("strTimelineInfo", TimelineTime, TimelineDuration, frame + 1, _path.FrameCount(fps),
            SelectedKeyframe is { } k ? Loc.Format("strTimelineKeyframe", k.Number) : "");
    }

    /// <summary>Creates a default two-keyframe flight when the image has no saved camera path.</summary>
    private void EnsureDefaultFlight()
    {
        // Runs at most once per image, and only when no file existed, the list is empty and
        // playback is off.
        if (_defaultFlightDone || Image is not { } img || Keyframes.Count > 0 || IsPlaying) return;
        _defaultFlightDone = true;

        var start = CameraState.Initial(img.Width, img.Height);
        // The first keyframe has zero duration as the start. The second differs only in Travel and
        // is reached after DefaultFlightDuration.
        var kf0 = new KeyframeItem { Duration = 0, Easing = Easing.EaseInOut };
        kf0.SetState(start);
        var kf1 = new KeyframeItem { Duration = DefaultFlightDuration, Easing = Easing.EaseInOut };
        var after = start with { Travel = DefaultFlightTravel };
        kf1.SetState(after);

        // Orbit and geometric travel are switched on under the flag. The rebuild that follows then
        // saves, so the flight is on disk for the next load.
        _syncingKeyframe = true;
        try
        {
            SelectedKeyframe = null;
            Keyframes.Add(kf0);
            Keyframes.Add(kf1);
            OrbitEnabled = true;
            GeometricTravel = true;
        }
        finally { _syncingKeyframe = false; }

        RebuildPath(true);
        TimelineTime = 0;
        ApplyPathAt(0);
        Log(Loc.Format("strLogDefaultFlight", DefaultFlightTravel, DefaultFlightDuration));
    }

    // ---------------- keyframe commands ----------------

    /// <summary>Adds the current camera state as a new keyframe after the selected one (or at the end).</summary>
    [RelayCommand]
    private void AddKeyframe()
    {
        if (Image is null) return;
        // The first keyframe gets duration 0. Later ones copy the selected (or last) keyframe's
        // duration if it is positive, else 5, so a selected duration of 3 gives 3 and 0 gives 5.
        var k = new KeyframeItem { Duration = Keyframes.Count == 0 ? 0 : (SelectedKeyframe ?? Keyframes[^1]) is { Duration: > 0 } prev ? prev.Duration : 5, Easing = Easing.EaseInOut };
        k.SetState(CurrentCameraState);
        // Inserted right after the selection, or appended.
        int position = SelectedKeyframe != null ? Keyframes.IndexOf(SelectedKeyframe) + 1 : Keyframes.Count;
        _syncingKeyframe = true;
        try { Keyframes.Insert(position, k); }
        finally { _syncingKeyframe = false; }
        RebuildPath(true);
        // Selected after the rebuild, so its Number and Time are already set.
        SelectedKeyframe = k;
    }

    private bool CanDeleteKeyframe() => SelectedKeyframe != null;

    [RelayCommand(CanExecute = nameof(CanDeleteKeyframe))]
    private void DeleteKeyframe()
    {
        var k = SelectedKeyframe;
        if (k == null) return;
        // After removal, the keyframe now at the same index is selected, or the last one. For
        // example, deleting index 2 of 3 selects index 1.
        int index = Keyframes.IndexOf(k);
        SelectedKeyframe = null;
        Keyframes.Remove(k);
        RebuildPath(true);
        if (Keyframes.Count > 0) SelectedKeyframe = Keyframes[Math.Min(index, Keyframes.Count - 1)];
    }

    [RelayCommand]
    private void ResetCamera()
    {
        if (Image is null) return;
        CameraState s = CameraState.Initial(Image.Width, Image.Height);
        // SetCameraControls suppresses the change handler, so it is called explicitly to push the
        // reset into the selected keyframe.
        SetCameraControls(s);
        CameraControlsChanged();
    }

    public int SelectedKeyframeIndex => SelectedKeyframe is { } k ? Keyframes.IndexOf(k) : -1;

    /// <summary>Index of the keyframe target nearest to (x, y) within radius; -1 if there is none, during
    /// playback or in scene view.</summary>
    public int KeyframeTargetAt(double x, double y, double radius)
    {
        if (IsPlaying || ViewLayer == ViewLayer.Scene) return -1;
        int best = -1;
        // Squared distances are compared. The threshold shrinks to the nearest hit so far, and
        // because of <= a later keyframe wins a tie.
        double threshold = radius * radius;
        for (int i = 0; i < Keyframes.Count; i++)
        {
            double dx = Keyframes[i].TargetX - x;
            double dy = Keyframes[i].TargetY - y;
            double d2 = dx * dx + dy * dy;
            if (d2 <= threshold) { threshold = d2; best = i; }
        }
        return best;
    }

    public bool BeginDragKeyframe(int index)
    {
        if (IsPlaying || index < 0 || index >= Keyframes.Count) return false;
        // Selects only when different, so dragging the already selected keyframe doesn't reset the
        // selection.
        if (!ReferenceEquals(SelectedKeyframe, Keyframes[index])) SelectedKeyframe = Keyframes[index];
        return true;
    }

    public void DragKeyframeTarget(double x, double y)
    {
        if (SelectedKeyframe == null) return;
        SetTargetFromView(x, y);
    }

    /// <summary>Sets the camera target from view coordinates; in scene view, projected onto the matching
    /// point of the background image.</summary>
    public void SetTargetFromView(double x, double y)
    {
        if (Image is null || IsPlaying) return;
        double imgX = x, imgY = y;
        // In scene view the view point is mapped back to background-image coordinates through the
        // current preview camera.
        if (ViewLayer == ViewLayer.Scene && _scene != null)
            (imgX, imgY) = _scene.BackgroundSource(x, y, PreviewCamera(_scene));
        _applyingCamera = true;
        try
        {
            // Clamped to the image bounds and rounded to 0.1 pixel.
            TargetX = Math.Round(Math.Clamp(imgX, 0, Image.Width), 1);
            TargetY = Math.Round(Math.Clamp(imgY, 0, Image.Height), 1);
        }
        finally { _applyingCamera = false; }
        CameraControlsChanged();
    }

    #region Timeline — playback

    [RelayCommand]
    private void TogglePlay()
    {
        // Stopping only clears the flag. The loop in PlayAsync sees it on its next pass and ends.
        if (IsPlaying) { IsPlaying = false; return; }
        _ = PlayAsync();
    }

    private async Task PlayAsync()
    {
        // With an empty list, the scene is prepared before the check below.
        if (Keyframes.Count == 0) await EnsureSceneAsync();
        double total = _path.TotalDuration;
        // Playback needs at least two keyframes and a positive duration.
        if (_path.Keyframes.Count < 2 || total <= 0) { Log(Loc.Get("strLogPlayNeedsKeyframes")); return; }
        if (ViewLayer != ViewLayer.Scene) ViewLayer = ViewLayer.Scene;
        SelectedKeyframe = null;                 // keyframes cannot be edited during playback
        IsPlaying = true;
        double fps = ValidFps;
        // Starts from 0 when the timeline is within half a frame of the end. At 30 fps and a 10 s
        // total, 9.99 s counts as the end.
        double start = TimelineTime >= total - 0.5 / fps ? 0 : TimelineTime;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int renders0 = _renderCount;
        try
        {
            while (IsPlaying)
            {
                double t;
                // Every-frame mode waits for a running render to finish, then steps one frame.
                // Otherwise time follows the stopwatch, and frames may be skipped.
                if (PlayEveryFrame)
                {
                    while (_renderRunning && IsPlaying) await Task.Delay(5);
                    // For example, 1.0 s at 30 fps gives (30 + 1) / 30, the next frame.
                    t = (Math.Round(TimelineTime * fps) + 1.0) / fps;
                }
                else t = start + sw.Elapsed.TotalSeconds;
                // Past the end, playback loops back to 0 or stops on the last time.
                if (t > total + 1e-9)
                {
                    if (PlayLoop) { start = 0; sw.Restart(); t = 0; }    // loop playback: back to the start
                    else { TimelineTime = total; break; }
                }
                // Time is snapped to the frame grid.
                TimelineTime = Math.Round(t * fps) / fps;
                await Task.Delay(PlayEveryFrame ? 1 : 15);
            }
        }
        finally
        {
            // Clears the flag even after an exception. For runs over half a second it logs renders
            // per second, so 150 renders in 5 s log 30.
            IsPlaying = false;
            double elapsed = sw.Elapsed.TotalSeconds;
            int renders = _renderCount - renders0;
            if (elapsed > 0.5)
                Log(Loc.Format("strLogPlayback", renders, elapsed, renders / elapsed));
        }
    }

    #endregion

    #region Export

    /// <summary>Common export resolutions.</summary>
    public static IReadOnlyList<ResolutionPreset> ExportPresets => _exportPresets ??=
    [
        new(Loc.Get("strPreset360"), 640, 360),
        new("SD 480p", 854, 480),
        new("HD 720p", 1280, 720),
        new("Full HD 1080p", DefaultFormatLongSide, 1080),
        new("QHD 1440p", 2560, 1440),
        new("4K UHD", 3840, 2160),
        new(Loc.Get("strPresetPortrait720"), 720, 1280),
        new(Loc.Get("strPresetPortrait1080"), 1080, DefaultFormatLongSide),
        new(Loc.Get("strPresetPortrait4K"), 2160, 3840),
        new(Loc.Get("strPresetSquare720"), 720, 720),
        new(Loc.Get("strPresetSquare1080"), 1080, 1080),
    ];

    /// <summary>
    /// Finds the preset by its size. FindIndex gives -1 if none matches.
    /// </summary>
    private static int FullHdPresetIndex => ExportPresets.ToList().FindIndex(p => p.Width == DefaultFormatLongSide && p.Height == 1080);

    /// <summary>The selectable video qualities.</summary>
    public static IReadOnlyList<ExportQualityItem> ExportQualities => _exportQualities ??=
    [
        new(VideoQuality.Highest, Loc.Get("strQualityHighest")),
        new(VideoQuality.High, Loc.Get("strQualityHigh")),
        new(VideoQuality.Medium, Loc.Get("strQualityMedium")),
        new(VideoQuality.Small, Loc.Get("strQualitySmall")),
        new(VideoQuality.VerySmall, Loc.Get("strQualityVerySmall")),
        new(VideoQuality.Custom, Loc.Get("strQualityCustom")),
    ];

    /// <summary>The selectable video formats.</summary>
    private static (VideoCodec Codec, string Name)[] FormatNames => [
        (VideoCodec.H264, Loc.Get("strFormatH264")),
        (VideoCodec.Hevc, Loc.Get("strFormatHevc")),
        (VideoCodec.Png16, Loc.Get("strFormatPng"))];

    [ObservableProperty]
    public partial string EncoderInfo { get; private set; }

    [ObservableProperty]
    public partial int ExportPresetIndex { get; set; }

    [ObservableProperty]
    public partial int ExportWidth { get; set; }

    [ObservableProperty]
    public partial int ExportHeight { get; set; }

    [ObservableProperty]
    public partial int ExportFitIndex { get; set; }

    /// <summary>Fill (with cropping) instead of fitting with borders.</summary>
    public bool ExportFill
    {
        // Index 0 means fill; any other index means fit.
        get => ExportFitIndex == 0;
        set => ExportFitIndex = value ? 0 : 1;
    }

    /// <summary>Warning when the image and export aspect ratios differ: borders or cropping.</summary>
    public string ExportAspectHint
    {
        get
        {
            // No hint without an image or with a zero height.
            if (Image is null || Image.Height == 0 || ExportHeight == 0) return "";
            double imageAspect = (double)Image.Width / Image.Height;
            double exportAspect = (double)ExportWidth / ExportHeight;
            // Ratios within 1 percent count as equal. A 4000×3000 image (1.33) exported at 16:9
            // (1.78) is cropped top and bottom when filling, or gets borders when fitting.
            if (Math.Abs(imageAspect / exportAspect - 1) < 0.01) return "";
            if (!ExportFill) return Loc.Get("strAspectBorders");
            return imageAspect > exportAspect ? Loc.Get("strCropLeftRight") : Loc.Get("strCropTopBottom");
        }
    }

    [ObservableProperty]
    public partial VideoCodec ExportCodec { get; set; }

    [ObservableProperty]
    public partial double ExportBitrate { get; set; }

    [ObservableProperty]
    public partial VideoQuality ExportQuality { get; set; }

    [ObservableProperty]
    public partial double ExportFrom { get; set; }

    #endregion
}
