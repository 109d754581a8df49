/*
 * Drives the export of the animated camera path. It holds the export panel's state (size preset,
 * fit, codec, quality, bitrate, time range and output path), derives bitrate and size hints from
 * it, and saves it to settings. InitExport restores the panel from settings and starts an encoder
 * query in the background; the query's result decides which formats are marked available.
 * StartExport validates the path, applies trial limits and even-size rounding, asks for the output
 * file, then runs VideoExporter on a worker thread with progress reporting and a token that
 * CancelExport cancels. It also holds helpers for image rotation keys, rotated star table paths
 * and an image info line.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.App.Licensing;
using SelleLio.Core.Export;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Scene;

namespace SelleLio.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each change re-evaluates the start, cancel and language commands, so exactly one of start or
    /// cancel is enabled at a time.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartExportCommand), nameof(CancelExportCommand), nameof(ChangeLanguageCommand))]
    public partial bool IsExporting { get; private set; }

    /// <summary>
    /// Fraction from 0 to 1 of the frames written, set by the progress callback in StartExport.
    /// </summary>
    [ObservableProperty]
    public partial double ExportProgressValue { get; private set; }

    [ObservableProperty]
    public partial string ExportStatus { get; private set; } = Loc.Get("strExportIdle");

    /// <summary>
    /// End of the export range in seconds. A value of 0 means the end of the timeline, both in
    /// ExportSeconds and in StartExport's frame range.
    /// </summary>
    [ObservableProperty]
    public partial double ExportTo { get; set; }

    [ObservableProperty]
    public partial string? ExportOutput { get; set; }

    public bool IsVideoCodec => VideoCodecs.IsVideo(ExportCodec);
    /// <summary>
    /// The bitrate field only matters for a video codec in Custom quality; StartExport passes 0
    /// (automatic) otherwise.
    /// </summary>
    public bool IsCustomBitrate => IsVideoCodec && ExportQuality == VideoQuality.Custom;

    /// <summary>Hint under Bitrate: "Automatic: X Mbit/s for W × H at F fps", as the exporter computes it.</summary>
    public string BitrateHint
    {
        get
        {
            // Uses the same effective size and fps as the size estimate, so the hint matches what
            // CurrentBitrateMbps feeds into ExportSizeHint for Auto/High.
            var (width, height) = EffectiveExportSize;
            return Loc.Format("strBitrateHint",
                VideoCodecs.AutoBitrateMbps(ExportCodec, width, height, ValidFps), width, height, ValidFps);
        }
    }

    /// <summary>
    /// Effective bitrate (Mbit/s) for the size estimate: in <see cref="VideoQuality.Custom"/> mode with a set
    /// <see cref="ExportBitrate"/> (>0) that value applies, otherwise the quality band for the codec and size.
    /// </summary>
    private double CurrentBitrateMbps
    {
        get
        {
            // A Custom bitrate of 0 or less falls through to the band calculation below.
            if (ExportQuality == VideoQuality.Custom && ExportBitrate > 0) return ExportBitrate;
            var (w, h) = EffectiveExportSize;
            // "Custom" without a bitrate is estimated like Auto (the High band).
            var effectiveQuality = ExportQuality == VideoQuality.Custom ? VideoQuality.High : ExportQuality;
            return VideoCodecs.QualityBitrateMbps(effectiveQuality, ExportCodec, w, h, ValidFps);
        }
    }

    /// <summary>Length of the exported range (s): FROM–TO, TO = 0 means to the end.</summary>
    private double ExportSeconds
    {
        get
        {
            double total = TimelineDuration;
            // With no timeline length there is no range to measure, so ExportSizeHint falls back
            // to its per-frame or per-minute wording.
            if (total <= 0) return 0;
            double from = Math.Clamp(ExportFrom, 0, total);
            // Example with a 30 s timeline and FROM = 5: TO = 0 gives 25 s, TO = 50 is clamped to
            // 30 and gives 25 s, and TO = 3 is raised to FROM and gives 0 s.
            double to = ExportTo > 0 ? Math.Clamp(ExportTo, from, total) : total;
            return to - from;
        }
    }

    /// <summary>Export size estimate (PNG sequence or video), with a codec/quality hint where it applies.</summary>
    public string ExportSizeHint
    {
        get
        {
            _ = CultureInfo.CurrentCulture; // format follows the language
            double seconds = ExportSeconds;
            if (ExportCodec == VideoCodec.Png16)
            {
                var (w, h) = EffectiveExportSize;
                const double png16BytesPerPixel = 6.0, pngCompression = 0.6;
                // The PNG estimate uses a fixed 6 bytes per pixel scaled by the compression factor.
                // For example, 1920×1080×6 is about 12.4 MB per frame before that factor.
                double perFrame = (double)w * h * png16BytesPerPixel * pngCompression;
                // With no measurable range only the size of one frame is shown.
                if (seconds <= 0) return Loc.Format("strSizePngPerFrame", FormatBytes(perFrame));
                // Frame count is the range times the fps, rounded. For example, 10 s at 25 fps
                // gives 250 frames.
                double frames = Math.Round(seconds * ValidFps);
                return Loc.Format("strSizePng", FormatBytes(perFrame * frames), seconds, frames);
            }
            // Bytes per second are Mbit/s × 1e6 / 8. For example, 20 Mbit/s is 2.5e6 B/s, so 60 s
            // comes to 150e6 bytes, shown as "150 MB".
            double mbit = CurrentBitrateMbps;
            string size = seconds > 0
                ? Loc.Format("strSizeVideo", mbit, FormatBytes(mbit * 1e6 / 8 * seconds), seconds)
                : Loc.Format("strSizeVideoPerMinute", mbit, FormatBytes(mbit * 1e6 / 8 * 60));
            // The HEVC suggestion takes precedence, so the blocking hint is shown for Small/Medium
            // only when the H.264 hint does not apply.
            if (ExportCodec == VideoCodec.H264 && ExportQuality != VideoQuality.Custom && IsAvailable(VideoCodec.Hevc))
                size += Loc.Get("strSizeHevcHint");
            else if (ExportQuality is VideoQuality.Small or VideoQuality.Medium)
                size += Loc.Get("strSizeBlockingHint");
            return size;
        }
    }

    /// <summary>Size in bytes as GB/MB/kB, formatted with CurrentCulture.</summary>
    private static string FormatBytes(double bytes) => bytes switch
    {
        >= 1e9 => string.Format(CultureInfo.CurrentCulture, "{0:0.0} GB", bytes / 1e9),
        >= 1e6 => string.Format(CultureInfo.CurrentCulture, "{0:0} MB", bytes / 1e6),
        _ => string.Format(CultureInfo.CurrentCulture, "{0:0} kB", Math.Max(1, bytes / 1e3)),
    };

    /// <summary>
    /// The hint properties have no backing fields, so bindings only re-read them when these
    /// notifications are raised after one of their inputs changes.
    /// </summary>
    private void NotifyExportSize()
    {
        OnPropertyChanged(nameof(BitrateHint));
        OnPropertyChanged(nameof(ExportSizeHint));
        OnPropertyChanged(nameof(TrialExportHint));
    }

    /// <summary>
    /// Restores the panel from settings. Codec and bitrate are set before quality because the
    /// quality fallback reads ExportBitrate.
    /// </summary>
    private void InitExport()
    {
        // The preset is found by the saved width and height rather than by the saved index; a size
        // with no matching preset falls back to the Full HD preset.
        int i = ExportPresets.ToList().FindIndex(p => p.Width == _settings.ExportWidth && p.Height == _settings.ExportHeight);
        ExportPresetIndex = i >= 0 ? i : FullHdPresetIndex;
        ApplyExportPreset();
        // Only 0 and 1 are valid; StartExport maps 1 to Fill and anything else to Fit.
        ExportFitIndex = Math.Clamp(_settings.ExportFit, 0, 1);
        ExportCodec = VideoCodecs.Parse(_settings.ExportFormat);
        // A negative saved bitrate becomes 0, meaning automatic.
        ExportBitrate = Math.Max(0, _settings.ExportBitrate);
        // Unparsable or unknown quality: bitrate > 0 → Custom (keeps the explicit setting), otherwise High (Auto).
        ExportQuality = Enum.TryParse<VideoQuality>(_settings.ExportQuality, out var q) && Enum.IsDefined(q)
            ? q
            : ExportBitrate > 0 ? VideoQuality.Custom : VideoQuality.High;
        // At this point no encoder query has finished, so IsAvailable treats H.264 as available
        // and HEVC as not until InitEncodersAsync rebuilds the list.
        RebuildExportFormats();
        // The task is discarded; InitEncodersAsync catches its own query failure.
        _ = InitEncodersAsync();
    }

    /// <summary>Saves the export panel settings (preset, size, fit, codec, bitrate, quality) to settings.</summary>
    private void SaveExportSettings()
    {
        // Codec and quality are stored as enum names, which InitExport parses back and validates.
        _settings.ExportPresetIndex = ExportPresetIndex;
        _settings.ExportWidth = ExportWidth;
        _settings.ExportHeight = ExportHeight;
        _settings.ExportFit = ExportFitIndex;
        _settings.ExportFormat = ExportCodec.ToString();
        _settings.ExportBitrate = ExportBitrate;
        _settings.ExportQuality = ExportQuality.ToString();
    }

    private async Task InitEncodersAsync()
    {
        // This runs fire-and-forget from InitExport; on failure VideoEncoders.None replaces null,
        // so IsAvailable and UpdateEncoderInfo stop reporting "querying" and show no encoder
        // instead.
        try { _videoEncoders = await _videoEncoderService.QueryAsync(); }
        catch (Exception ex)
        {
            _videoEncoders = VideoEncoders.None;
            Log(Loc.Format("strLogEncoderQueryError", ex.Message));
        }
        // Rebuilt after the query so each format's availability flag reflects the encoders
        // actually found.
        RebuildExportFormats();
        NotifyExportSize(); // the size depends on the codec actually available
    }

    /// <summary>
    /// While the query is pending (_videoEncoders null), H.264 counts as available and HEVC does
    /// not. Any other codec value, including the −1 sentinel used by RebuildExportFormats, counts
    /// as unavailable.
    /// </summary>
    private bool IsAvailable(VideoCodec c) => c switch
    {
        VideoCodec.H264 => _videoEncoders?.HasH264 ?? true,
        VideoCodec.Hevc => _videoEncoders?.HasHevc ?? false,
        VideoCodec.Png16 => true,
        _ => false,
    };

    private void RebuildExportFormats()
    {
        var prev = ExportCodec;
        // The list is rebuilt in FormatNames order with fresh availability flags.
        ExportFormats.Clear();
        foreach (var (code, name) in FormatNames)
            ExportFormats.Add(new ExportFormatItem(code, name, IsAvailable(code)));
        ExportCodec = (VideoCodec)(-1); // force OnExportCodecChanged even if it is the same
        // The generated setter only raises change when the value differs, so reassigning after the
        // sentinel makes the codec's change hooks run against the rebuilt list.
        ExportCodec = prev;
        UpdateEncoderInfo();
    }

    private void UpdateEncoderInfo()
    {
        // Read once into a local so the whole switch sees a single encoder result.
        var encoders = _videoEncoders;
        EncoderInfo = ExportCodec switch
        {
            VideoCodec.H264 => encoders is null ? Loc.Get("strEncoderQuerying")
                : encoders.HasH264 ? Loc.Format("strEncoderH264", string.Join(", ", encoders.H264))
                : Loc.Get("strEncoderNoH264"),
            VideoCodec.Hevc => encoders is null ? Loc.Get("strEncoderQuerying")
                : encoders.HasHevc ? Loc.Format("strEncoderHevc", string.Join(", ", encoders.Hevc))
                : Loc.Get("strEncoderNoHevc"),
            _ => Loc.Get("strEncoderPng"),
        };
    }

    /// <summary>Sets ExportWidth/Height to the currently selected resolution preset.</summary>
    private void ApplyExportPreset()
    {
        // The index is clamped so that an out-of-range index still selects a preset.
        var p = ExportPresets[Math.Clamp(ExportPresetIndex, 0, ExportPresets.Count - 1)];
        ExportWidth = p.Width;
        ExportHeight = p.Height;
    }

    /// <summary>
    /// If the current preset's orientation does not match the image, picks a preset with the image's orientation
    /// (longer side ≤ <see cref="DefaultFormatLongSide"/>): the largest that fits in the image, else the smallest.
    /// </summary>
    private void ChooseExportPresetFor(int imageWidth, int imageHeight)
    {
        // Example: a 4000×3000 image with a portrait preset selected gets the largest landscape
        // preset that fits inside 4000×3000; an 800×600 image, where none fits, gets the smallest
        // landscape preset. A nearly square image only accepts nearly square presets.
        int orientation = Orientation(imageWidth, imageHeight);
        var current = ExportPresets[Math.Clamp(ExportPresetIndex, 0, ExportPresets.Count - 1)];
        // A matching orientation keeps the user's current preset untouched.
        if (Orientation(current.Width, current.Height) == orientation) return;
        var candidates = ExportPresets.Where(p => Orientation(p.Width, p.Height) == orientation && Math.Max(p.Width, p.Height) <= DefaultFormatLongSide)
            .ToList();
        // If no preset of that orientation is within the long-side limit, the selection stays as
        // it is.
        if (candidates.Count == 0) return;
        var chosen = candidates.Where(p => p.Width <= imageWidth && p.Height <= imageHeight).MaxBy(p => p.Width * p.Height)
            ?? candidates.MinBy(p => p.Width * p.Height)!;
        ExportPresetIndex = ExportPresets.ToList().IndexOf(chosen);
    }

    /// <summary>1 = landscape, -1 = portrait, 0 = nearly square (<5 % difference).</summary>
    private static int Orientation(int width, int height)
    {
        // Non-positive sizes count as landscape.
        if (width <= 0 || height <= 0) return 1;
        double ratio = (double)width / height;
        // Example: 1000×960 has ratio 1.042 and counts as square, while 1000×940 has ratio 1.064
        // and counts as landscape.
        if (Math.Abs(ratio - 1) < 0.05) return 0;
        return ratio > 1 ? 1 : -1;
    }

    /// <summary>Rounds to an even number of pixels (at least 2), as video codecs require.</summary>
    private static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

    /// <summary>
    /// Prepares export for a newly loaded image. The range resets to the whole timeline and the
    /// output defaults to the image's folder and name.
    /// </summary>
    private void LoadExport(string imagePath)
    {
        // Default output next to the image, with the codec's extension.
        ExportOutput = Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + VideoCodecs.Extension(ExportCodec));
        ExportFrom = 0;
        ExportTo = 0;
        // The preset only adapts to the image's orientation when an image is actually loaded.
        if (Image is not null) ChooseExportPresetFor(Image.Width, Image.Height);
        OnPropertyChanged(nameof(ExportAspectHint));
    }

    /// <summary>Save dialog with the current output path as the default.</summary>
    private async Task<bool> AskExportOutputAsync()
    {
        // The codec is read once so that filter, extension and title all describe the same format.
        var codec = ExportCodec;
        // ExportOutput must already be set; LoadExport does this. The dialog opens on its folder
        // and file name.
        string? path = await _dialogs.SaveFileAsync(
            codec == VideoCodec.Png16 ? Loc.Get("strFilterPng") : Loc.Get("strFilterMp4"),
            Path.GetFileName(ExportOutput!),
            VideoCodecs.Extension(codec),
            Path.GetDirectoryName(ExportOutput!),
            codec == VideoCodec.Png16 ? Loc.Get("strSavePngTitle") : Loc.Get("strSaveVideoTitle"));
        // A null path means the dialog was dismissed; the output path stays unchanged and the
        // export does not start.
        if (path is null) return false;
        ExportOutput = path;
        return true;
    }

    private bool CanStartExport() => !IsExporting;
    private bool CanCancelExport() => IsExporting;

    [RelayCommand(CanExecute = nameof(CanCancelExport))]
    private void CancelExport()
    {
        // Only signals the token. StartExport's finally block clears IsExporting and disposes the
        // source once the exporter returns.
        _exportCts?.Cancel();
        ExportStatus = Loc.Get("strExportCancelling");
    }

    [RelayCommand(CanExecute = nameof(CanStartExport))]
    private async Task StartExport()
    {
        if (Image is null) { Log(Loc.Get("strLogExportNoImage")); return; }
        // Playback is stopped before the path is rebuilt and exported.
        IsPlaying = false;
        if (Keyframes.Count == 0) await EnsureSceneAsync();
        RebuildPath(false);
        // A path needs at least two keyframes and a positive duration before there is anything to
        // export.
        if (_path.Keyframes.Count < 2 || _path.TotalDuration <= 0)
        {
            Log(Loc.Get("strLogExportNeedsKeyframes"));
            return;
        }
        var codec = ExportCodec;
        if (!IsAvailable(codec))
        {
            // Logs the encoder info text, which explains why the codec is unavailable or that the
            // query is still running.
            Log(Loc.Format("strLogExport", EncoderInfo));
            return;
        }
        int exportW = ExportWidth, exportH = ExportHeight;
        // The trial confirmation comes before the size is limited; declining it ends the export.
        if (!await ConfirmTrialExportAsync(exportW, exportH)) return;

        // In trial mode the size is reduced to the trial size and the reduction is logged.
        if (IsTrial && LicenseConfig.IsLimitedInTrial(exportW, exportH))
        {
            var (trialW, trialH) = LicenseConfig.TrialSize(exportW, exportH);
            Log(Loc.Format("strLogExportTrial", exportW, exportH, trialW, trialH));
            exportW = trialW;
            exportH = trialH;
        }

        // Video codecs require even dimensions.
        if (codec != VideoCodec.Png16 && (exportW % 2 != 0 || exportH % 2 != 0))
        {
            // Even rounds to the nearest even number and never goes below 2. For example, 1081 →
            // 1080, because Math.Round uses banker's rounding on 540.5 → 540, and 1 → 2.
            exportW = Even(exportW);
            exportH = Even(exportH);
            Log(Loc.Format("strLogExportRounded", exportW, exportH));
        }

        // The save dialog only appears after all checks pass, so cancelling it leaves nothing
        // started.
        if (!await AskExportOutputAsync()) return;

        var scene = await EnsureSceneAsync();
        // Besides a scene, the stretch must be ready, since a snapshot of it is passed to the
        // exporter.
        if (scene is null || _stretch is null)
        {
            Log(Loc.Format("strLogExportSceneNotReady", SceneInfo));
            return;
        }
        double fps = ValidFps;
        // The exporter works on a copy with the export fps, so the live path object's own
        // FramesPerSecond is not touched.
        var path = _path.Clone();
        path.FramesPerSecond = fps;

        double exportFromSeconds = Math.Max(0, ExportFrom);
        int totalFrames = path.FrameCount(fps);
        // Example at 25 fps: FROM = 2 s gives frame 50. TO = 0 gives the last frame; TO = 10 s
        // gives 250, clamped between firstFrame and totalFrames − 1. A negative FROM counts as 0.
        int firstFrame = Math.Clamp((int)Math.Round(exportFromSeconds * fps), 0, totalFrames - 1);
        int lastFrame = Math.Clamp(ExportTo > 0 ? (int)Math.Round(ExportTo * fps) : totalFrames - 1, firstFrame, totalFrames - 1);

        var settings = new VideoExportSettings
        {
            OutputPath = ExportOutput!.Trim().Trim('"'),
            Width = exportW,
            Height = exportH,
            Fps = fps,
            Codec = codec,
            Quality = ExportQuality,
            // Only Custom mode uses ExportBitrate; the others pass 0 = automatic.
            BitrateMbps = ExportQuality == VideoQuality.Custom ? Math.Max(0, ExportBitrate) : 0,
            Fit = ExportFitIndex == 1 ? FrameFit.Fill : FrameFit.Fit,
            FirstFrame = firstFrame,
            LastFrame = lastFrame,
        };
        // A PNG sequence is written by its own sink; video codecs go through the encoder service.
        IVideoSink sink = codec == VideoCodec.Png16
            ? new PngSequenceSink(settings)
            : _videoEncoderService.CreateSink(settings);
        SaveSettings();

        // A new token source is made for each run; CancelExport reaches it through this field.
        _exportCts = new CancellationTokenSource();
        IsExporting = true;
        ExportProgressValue = 0;

        // The range is inclusive, so frames 50 to 250 count as 201.
        int frames = lastFrame - firstFrame + 1;
        string codecName = FormatNames.First(f => f.Codec == codec).Name;
        ExportStatus = Loc.Format("strExportStarting", frames, exportW, exportH, fps);
        Log(Loc.Format("strLogExportStart", frames, firstFrame / fps, lastFrame / fps, exportW, exportH, fps, codecName,
            VideoCodecs.IsVideo(codec) ? $", {ExportQualities.First(x => x.Quality == ExportQuality).Name}, {settings.EffectiveBitrateMbps:G3} Mbit/s" : "", sink.OutputPath));

        // Progress<T> posts its callback to the synchronization context captured here, so these
        // property updates reach the thread that started the export.
        var progress = new Progress<ExportProgress>(p =>
        {
            // Total = 0 is shown as no progress instead of dividing by zero.
            ExportProgressValue = p.Total > 0 ? (double)p.Done / p.Total : 0;
            ExportStatus = Loc.Format("strExportProgress", p.Done, p.Total, p.FramesPerSecond, FormatSpan(p.Elapsed), FormatSpan(p.Remaining));
        });

        try
        {
            // Options, stretch and token are read into locals on the calling thread; the worker
            // lambda only uses these locals.
            var opts = CurrentRenderOptions();
            var stretchSnapshot = _stretch;
            var token = _exportCts.Token;
            // The overlay job gets the export's cloned path, so it runs on the same path and fps
            // as the frames.
            var overlayCapture = CaptureOverlayJob(false);
            if (overlayCapture is not null)
                overlayCapture = overlayCapture with { Path = path };
            if (overlayCapture is not null)
                Log(Loc.Get("strLogExportOverlay"));
            var result = await Task.Run(() =>
            {
                // The overlay painter is built inside the worker, next to the export itself.
                var overlay = overlayCapture is not null ? BuildOverlayPainter(scene, overlayCapture, 20000).Painter : null;
                return VideoExporter.ExportAsync(scene, path, stretchSnapshot, opts, settings, sink, progress, token, overlay);
            });
            string summary = Loc.Format("strExportResult", result.Frames, FormatSpan(result.Duration),
                result.Frames / Math.Max(result.Duration.TotalSeconds, 0.000001), result.OutputPath);
            // A cancelled run still reports how many frames were written and where.
            ExportStatus = result.Cancelled ? Loc.Format("strExportCancelled", summary) : Loc.Format("strExportDone", summary);
            Log(Loc.Format("strLogExport", ExportStatus));
        }
        catch (Exception ex)
        {
            // Any exception from the run, including the sink's, ends in the failed status and its
            // message is logged.
            ExportStatus = Loc.Get("strExportFailed");
            Log(ex.Message);
        }
        finally
        {
            // Runs whether the export finished, was cancelled or failed, so the commands are
            // re-enabled and the token source is released.
            IsExporting = false;
            _exportCts.Dispose();
            _exportCts = null;
        }
    }

    /// <summary>
    /// Examples: 1 h 2 min 5 s shows as "1:02:05", and 95 s shows as "1:35". Whole hours keep
    /// counting past 24.
    /// </summary>
    private static string FormatSpan(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>
    /// Rotation is stored in quarter turns, so multiplying by 90 gives degrees.
    /// </summary>
    public int ImageRotationDegrees => (Image?.Rotation ?? 0) * 90;

    /// <summary>
    /// Rotation is blocked while busy, while exporting, or with no image loaded.
    /// </summary>
    private bool CanRotate() => !IsBusy && !IsExporting && Image is not null;

    /// <summary>
    /// The sign gives the direction: −1 rotates left and +1 rotates right.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRotate))]
    private Task RotateLeftAsync() => RotateImageAsync(-1);

    [RelayCommand(CanExecute = nameof(CanRotate))]
    private Task RotateRightAsync() => RotateImageAsync(1);

    private static string RotationKey(string imagePath)
    {
        // Using the full path lets relative and absolute forms of one file share a single entry.
        var full = Path.GetFullPath(imagePath);
        return OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full; // NTFS is case-insensitive — avoid duplicates
    }

    /// <summary>
    /// A file with no stored entry has rotation 0; stored values go through
    /// ImageRotation.Normalize.
    /// </summary>
    private int SavedRotation(string imagePath) =>
        _settings.ImageRotations.TryGetValue(RotationKey(imagePath), out var q) ? ImageRotation.Normalize(q) : 0;

    private static string StarTablePathFor(AstroImage img)
    {
        // A rotated image has its own star table (.rot<angle>.stars.csv).
        string path = StarTable.CsvPathFor(img.SourcePath);
        // An unrotated image uses StarTable's own path. For Rotation = 1, image.fits maps to
        // image.rot90.stars.csv in the same folder.
        if (img.Rotation == 0) return path;
        return Path.Combine(Path.GetDirectoryName(img.SourcePath)!,
            Path.GetFileNameWithoutExtension(img.SourcePath) + $".rot{img.Rotation * 90}.stars.csv");
    }

    private static string ImageInfoText(AstroImage img)
    {
        // Three channels are shown as RGB and anything else as mono. The observation time is added
        // in UTC only when DateObs has a value, and the rotation note only when the image is
        // rotated.
        return $"{Path.GetFileName(img.SourcePath)}: {img.Width} × {img.Height}, {(img.Channels == 3 ? "RGB" : "mono")}{(img.DateObs is { } d ? $", {d:yyyy-MM-dd HH:mm} UTC" : "")}{(img.Rotation != 0 ? Loc.Format("strImageInfoRotated", img.Rotation * 90) : "")}";
    }
}
