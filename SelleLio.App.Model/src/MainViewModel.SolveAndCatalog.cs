/*
 * Drives the image-to-overlay workflow: it opens an image, plate-solves it with ASTAP, fetches
 * Gaia stars for the solved field, and projects them into overlay markers and cursor readouts. The
 * solve path goes through SetWcs, and the catalogue path goes through LoadCatalogAsync. Both end
 * in RebuildOverlay, which combines the current Image, Wcs and _catalog. IsBusy gates the
 * long-running commands, and settings are saved before each run. Log lines may arrive from worker
 * threads and are marshalled to the UI thread into a log capped at 500 entries.
 */
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;

namespace SelleLio.App;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] public partial bool FlipOverlayY { get; set; }
    [ObservableProperty] public partial bool ShowLabels { get; set; } = true;
    [ObservableProperty] public partial AstroImage? Image { get; private set; }
    [ObservableProperty] public partial SKBitmap? Preview { get; private set; }
    [ObservableProperty] public partial Wcs? Wcs { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<OverlayStar> OverlayStars { get; private set; } = Array.Empty<OverlayStar>();
    [ObservableProperty] public partial string ImageInfo { get; private set; } = "";
    [ObservableProperty] public partial string WcsInfo { get; private set; } = "";
    [ObservableProperty] public partial string CatalogInfo { get; private set; } = "";
    [ObservableProperty] public partial string CursorInfo { get; set; } = "";

    /// <summary>
    /// Each change of IsBusy re-queries CanExecute on the listed commands, so they are disabled
    /// while a solve or query is running.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(OpenImageCommand), nameof(SolveCommand), nameof(QueryGaiaCommand),
        nameof(RunStarNetCommand), nameof(LoadStarlessCommand), nameof(MeasurePhotometryCommand),
        nameof(ChangeLanguageCommand))]
    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial bool IsLogCopied { get; private set; }

    /// <summary>
    /// A new map is built on each read. Near is clamped to at least 0.1 pc and Far to at least 1%
    /// beyond Near; for example, NearPc 0 and FarPc 0 give 0.1 and 0.101.
    /// </summary>
    public DistanceColorMap ColorMap => new()
    {
        NearPc = Math.Max(0.1, NearPc),
        FarPc = Math.Max(Math.Max(0.1, NearPc) * 1.01, FarPc),
    };

    private bool CanRun() => !IsBusy;
    /// <summary>
    /// Solving needs an image, and the Gaia query below also needs a WCS.
    /// </summary>
    private bool CanSolve() => !IsBusy && Image is not null;
    private bool CanQuery() => !IsBusy && Image is not null && Wcs is not null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task OpenImageAsync()
    {
        var path = await _dialogs.OpenFileAsync(ImageLoader.FileDialogFilter, _settings.LastFolder);
        if (path is null) return;  // cancelled — nothing is overwritten
        // The folder is stored and saved before loading, so it is kept even if LoadImageAsync
        // throws.
        _settings.LastFolder = Path.GetDirectoryName(path);
        _settings.Save();
        await LoadImageAsync(path);
    }

    [RelayCommand]
    private async Task BrowseAstapAsync()
    {
        var path = await _dialogs.OpenFileAsync(Loc.Get("strFilterAstap"), null);
        if (path is not null) AstapPath = path;
    }

    [RelayCommand(CanExecute = nameof(CanSolve))]
    private async Task SolveAsync()
    {
        if (Image is null) return;
        // Current UI values are persisted before the solve uses them.
        SaveSettings();
        IsBusy = true;
        // The target is resolved first; the distance lookup then runs alongside the solve.
        Task? distance = null;
        try
        {
            await EnsureTargetAsync();
            // Not awaited here, so the distance lookup runs concurrently with ASTAP.
            distance = FindObjectDistanceAsync(force: false);
            // A missing field height only logs a tip; the solve still proceeds.
            if (FieldHeightDeg <= 0)
                Log(Loc.Get("strLogSolveTip"));
            Log(Loc.Get("strLogSolving"));
            // The RA/Dec hints are null when no target was resolved.
            var opts = new AstapOptions
            {
                AstapPath = AstapPath,
                SearchRadiusDeg = SearchRadiusDeg,
                FieldHeightDeg = FieldHeightDeg,
                Downsample = Downsample,
                RaHintDeg = _target?.RaDeg,
                DecHintDeg = _target?.DecDeg,
            };
            // First attempt: pass the file to ASTAP as it is.
            var result = await AstapSolver.SolveAsync(Image.SourcePath, opts, new Progress<string>(Log));
            Log(result.Message);
            // Only on exit code 1 or 2, solve again with the star-field image.
            if (!result.Solved)
            {
                int code = result.ExitCode;
                // Any other failing exit code is reported without a second attempt.
                if (code == 1 || code == 2)
                {
                    Log(Loc.Get("strLogSecondTry"));
                    result = await AstapSolver.SolveStarFieldAsync(Image, opts, new Progress<string>(Log));
                    Log(result.Message);
                }
            }
            // The current WCS is replaced only on success, so a failed solve leaves the previous
            // one in place.
            if (result.Solved && result.Wcs is not null)
                SetWcs(result.Wcs, Loc.Get("strSourceAstap"));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogAstapError", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
        // The distance lookup is awaited only after IsBusy is cleared.
        if (distance is not null) await distance;
    }

    [RelayCommand(CanExecute = nameof(CanQuery))]
    private async Task QueryGaiaAsync()
    {
        if (Image is null || Wcs is null) return;
        SaveSettings();
        IsBusy = true;
        try
        {
            await LoadCatalogAsync(cacheOnly: false);
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogGaiaError", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Gaia: local cache, then online query. <paramref name="cacheOnly"/> forbids the network.</summary>
    private async Task<bool> LoadCatalogAsync(bool cacheOnly)
    {
        if (Image is null || Wcs is null) return false;
        // The circle is computed from the FITS dimensions, and the query pads its radius by 2%.
        // For example, 1.00° becomes 1.02°, while the log line shows the unpadded radius.
        var (ra, dec, radius) = Wcs.FieldCircle(Image.FitsWidth, Image.FitsHeight);
        double queryRadius = radius * 1.02;

        IReadOnlyList<GaiaStar> stars;
        if (cacheOnly)
        {
            var cached = await _gaia.TryLoadCachedAsync(ra, dec, queryRadius, MagLimit, MaxStars, new Progress<string>(Log));
            // On a cache miss the existing _catalog is left untouched, and the caller logs the
            // miss.
            if (cached is null) return false;
            stars = cached;
        }
        else
        {
            Log(Loc.Format("strLogGaiaQuery", ra, dec, radius, MagLimit, MaxStars));
            stars = await _gaia.QueryConeAsync(ra, dec, queryRadius, MagLimit, MaxStars, new Progress<string>(Log));
        }
        // The optional merges run on the new list and use the same padded circle.
        _catalog = stars;
        if (AddBrightStars) MergeBrightStars(ra, dec, queryRadius);
        if (AddHipparcos && HipparcosAvailable) await MergeHipparcosAsync(ra, dec, queryRadius);
        // Photometry is cleared before rebuilding so measurements are not applied to the new
        // catalogue.
        ClearPhotometry();
        RebuildOverlay();
        return true;
    }

    /// <summary>Restores the catalogue from the local cache (no network access).</summary>
    private async Task TryRestoreCatalogFromCacheAsync()
    {
        if (Wcs is null) return;
        try
        {
            // A false result means no cache entry. An exception means the cache could not be used.
            // Both are only logged.
            if (!await LoadCatalogAsync(cacheOnly: true))
                Log(Loc.Get("strLogGaiaNoCache"));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogGaiaCacheUnusable", ex.Message));
        }
    }

    [RelayCommand]
    private void ClearLog() => LogLines.Clear();

    /// <summary>Copies the timestamped log to the clipboard; with a selection, only those lines.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task CopyLogAsync(IList? selectedLines)
    {
        // A null or empty selection copies the whole log, preceded by a header.
        bool hasSelection = selectedLines is { Count: > 0 };
        var lines = hasSelection
            ? LogLines.Where(l => selectedLines!.Contains(l)).ToList()
            : LogLines.ToList();
        if (lines.Count == 0) return;
        if (!hasSelection)
            lines.Insert(0, Loc.Format("strLogCopyHeader", WindowTitle,
                RuntimeInformation.OSDescription, DateTime.Now));
        // A false result from the clipboard is logged, and the copied indicator is not shown.
        if (!await _clipboard.SetTextAsync(string.Join(Environment.NewLine, lines) + Environment.NewLine))
        {
            Log(Loc.Get("strLogClipboardBusy"));
            return;
        }
        // The copy button shows its copied state for 1.5 seconds.
        int count = ++_logCopiedCount;
        IsLogCopied = true;
        await Task.Delay(1500);
        if (count == _logCopiedCount) IsLogCopied = false;
    }

    private void SetWcs(Wcs wcs, string source)
    {
        Wcs = wcs;
        // Callers must ensure Image is set before calling.
        var image = Image!;
        // A mismatch between the image size the WCS expects and the FITS size is logged.
        if (wcs.ImageWidth is { } wcsWidth && wcs.ImageHeight is { } wcsHeight
            && (wcsWidth != image.FitsWidth || wcsHeight != image.FitsHeight))
            Log(Loc.Format("strLogWcsSizeMismatch", wcsWidth, wcsHeight, image.FitsWidth, image.FitsHeight));
        var (ra, dec, radius) = wcs.FieldCircle(image.FitsWidth, image.FitsHeight);
        WcsInfo = Loc.Format("strWcsInfo", source,
            FormatRa(ra), FormatDec(dec), wcs.PixelScaleArcsec, wcs.RotationDeg, radius,
            wcs.HasSip ? ", SIP" : "");
        Log(WcsInfo);
        // The existing _catalog is reprojected through the new WCS.
        RebuildOverlay();
    }

    private void RebuildOverlay()
    {
        // Without an image, a WCS or any catalogue stars, the overlay is emptied.
        if (Image is null || Wcs is null || _catalog.Count == 0)
        {
            OverlayStars = Array.Empty<OverlayStar>();
            return;
        }
        var overlay = StarOverlay.Build(Image, Wcs, _catalog, ColorMap, FlipOverlayY);
        // With photometry and no Y flip, stars use their measured centroid positions.
        if (Photometry is not null && !FlipOverlayY)
            overlay = overlay.Select(s => MeasurementFor(s.Star) is { } m ? s with { X = m.X, Y = m.Y } : s).ToList();
        OverlayStars = overlay;
        int withDist = overlay.Count(s => s.Star.Distance.HasValue);
        int supplement = overlay.Count(s => s.Star.IsSupplement);
        // The truncation note is added only when the last Gaia query reported truncation.
        CatalogInfo = Loc.Format("strCatalogInfo", overlay.Count, withDist,
            supplement > 0 ? Loc.Format("strCatalogInfoExtra", supplement) : "", _catalog.Count,
            _gaia.LastQuery is { Truncated: true } q ? Loc.Format("strCatalogInfoTruncated", q.CompleteToMag) : "");
        Log(CatalogInfo);
    }

    public void UpdateCursor(double x, double y, double pickRadiusPx)
    {
        // Bounds are checked in display coordinates using Image.Width and Image.Height.
        if (Image is null || x < 0 || y < 0 || x >= Image.Width || y >= Image.Height)
        {
            CursorInfo = "";
            return;
        }
        var info = $"x {x:F1}  y {y:F1}";
        // The scene view shows only the coordinates.
        if (ViewLayer == ViewLayer.Scene)
        {
            CursorInfo = info + Loc.Get("strCursorScene");
            return;
        }
        OverlayStar? best = null;
        if (Wcs is not null)
        {
            // Display coordinates are converted to FITS pixels, honouring the flip, before sky
            // projection.
            var (fitsX, fitsY) = Image.DisplayToFits(x, y, FlipOverlayY);
            var (ra, dec) = Wcs.PixelToSky(fitsX, fitsY);
            info += $"   RA {FormatRa(ra)}  Dec {FormatDec(dec)}";
        }
        // Squared distances avoid square roots, and a star must lie strictly inside the pick
        // radius. With a radius of 5, the limit is 25, so a star at offset (3,4) is not picked.
        // The nearest star wins, and on ties the first one is kept.
        double bestD2 = pickRadiusPx * pickRadiusPx;
        foreach (var s in OverlayStars)
        {
            double d2 = (s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y);
            if (d2 < bestD2) { bestD2 = d2; best = s; }
        }
        if (best is not null)
        {
            var star = best.Star;
            // "G≈" marks supplement stars, whose G magnitude is shown as approximate.
            info += $"   {star.Name}  {(star.IsSupplement ? "G≈" : "G ")}{star.GMag:F2}"
                  + (star.BpRp is { } c ? $"  BP−RP {c:F2}" : "")
                  + (star.Distance is { } d ? "  d ≈ " + FormatDistance(d) : Loc.Get("strCursorNoDistance"))
                  + (star.DistGeoLo is { } lo && star.DistGeoHi is { } hi ? $" (geo {lo:F0}–{hi:F0} pc)" : "")
                  + (star.DistanceCatalog is { } dc ? Loc.Format("strCursorParallaxFrom", CatalogDisplayName(dc)) : "")
                  + PhotometryText(star);
        }
        CursorInfo = info;
    }

    public static string FormatDistance(double pc)
    {
        // 3.2616 converts parsecs to light-years. For example, 2e5 pc takes the second branch and
        // shows 200 kpc and about 0.652 Mly.
        if (pc >= 1e6) return Loc.Format("strDistMpc", pc / 1e6, pc * 3.2616 / 1e6);
        if (pc >= 1e5) return Loc.Format("strDistKpcMly", pc / 1e3, pc * 3.2616 / 1e6);
        if (pc >= 1000) return Loc.Format("strDistKpc", pc / 1e3, pc * 3.2616 / 1e3);
        return Loc.Format("strDistPc", pc, pc * 3.2616);
    }

    /// <summary>Display name of the parallax source.</summary>
    public static string CatalogDisplayName(string catalog) => catalog switch
    {
        BrightStarCatalog.CatalogName => Loc.Get("strBrightStarCatalog"),
        _ => catalog,
    };

    private static string FormatRa(double deg)
    {
        // Degrees are divided by 15 to get hours, and each unit is truncated. For example,
        // 123.456° gives 8.2304 h, which shows as 08h13m49.4s.
        double h = deg / 15;
        int hh = (int)h;
        double m = (h - hh) * 60;
        int mm = (int)m;
        double s = (m - mm) * 60;
        return $"{hh:00}h{mm:00}m{s:00.0}s";
    }

    private static string FormatDec(double deg)
    {
        // The sign is taken before Abs because truncating −0.5° to int gives 0 and would lose it.
        // The result shows as −00°30'00".
        char sign = deg < 0 ? '−' : '+';
        double a = Math.Abs(deg);
        int dd = (int)a;
        double m = (a - dd) * 60;
        int mm = (int)m;
        double s = (m - mm) * 60;
        return $"{sign}{dd:00}°{mm:00}'{s:00}\"";
    }

    public bool IsLightMode
    {
        get => _settings.LightMode;
        set
        {
            // An unchanged value returns early, skipping the theme reapply and the settings save.
            if (_settings.LightMode == value) return;
            _settings.LightMode = value;
            _theme.Apply(value);
            OnPropertyChanged(nameof(IsLightMode));
            _settings.Save();
        }
    }

    /// <summary>
    /// All fields are copied into _settings, including the other sections, and written with a
    /// single Save.
    /// </summary>
    private void SaveSettings()
    {
        _settings.AstapPath = AstapPath;
        _settings.SearchRadiusDeg = SearchRadiusDeg;
        _settings.FieldHeightDeg = FieldHeightDeg;
        _settings.Downsample = Downsample;
        _settings.FocalLengthMm = FocalLengthMm;
        _settings.PixelSizeUm = PixelSizeUm;
        _settings.TargetText = TargetText;
        _settings.MagLimit = MagLimit;
        _settings.MaxStars = MaxStars;
        _settings.NearPc = NearPc;
        _settings.FarPc = FarPc;
        SaveStarRemovalSettings();
        SaveSceneSettings();
        SaveExportSettings();
        _settings.Save();
    }

    public void OnClosing()
    {
        // Playback is stopped and any export is cancelled before the camera path and settings are
        // saved.
        IsPlaying = false;
        _exportCts?.Cancel();
        SaveCameraPath();
        SaveSettings();
    }

    // Log lines also come from other threads (solver progress, Gaia). LogLines is only touched on the UI thread.
    private void Log(string line)
    {
        // Off the UI thread, the timestamp is taken now rather than when the posted action runs.
        if (!_ui.CheckAccess())
        {
            var stamped = $"{DateTime.Now:HH:mm:ss}  {line}";
            _ui.Post(() => AddLogLine(stamped));
            return;
        }
        AddLogLine($"{DateTime.Now:HH:mm:ss}  {line}");
    }

    private void AddLogLine(string stamped)
    {
        LogLines.Add(stamped);
        // Oldest lines are dropped so at most 500 are kept.
        while (LogLines.Count > 500)
            LogLines.RemoveAt(0);
    }

    private static SKBitmap CreateBitmap(int w, int h, byte[] bgra)
    {
        // bgra must hold at most w*h*4 bytes in opaque BGRA order, because Marshal.Copy writes
        // bgra.Length bytes into the bitmap's pixel buffer.
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
        return bmp;
    }

    /// <summary>
    /// The manual file name comes from localization, so each language can point to its own file.
    /// </summary>
    public static string ManualPath =>
        Path.Combine(AppContext.BaseDirectory, ManualFolder, Loc.Get("strManualFile"));
}
