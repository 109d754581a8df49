/*
 * Adds star-size and star-brightness sliders on a log scale, runs StarNet star removal behind a
 * license prompt, loads a starless image from disk, merges a bright-star catalog into the current
 * catalog, and measures photometry with a cache on disk. The long-running commands set IsBusy,
 * keep the current Image in a local and, after awaiting, compare it with Image by reference so
 * that results for an image that was replaced in the meantime are dropped. Each photometry result,
 * whether freshly measured or restored from the cache, goes through ApplyPhotometry. That method
 * feeds the scene stars, the overlay and the per-star lookup used by the cursor readout.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Overlay;
using SelleLio.Core.Photometry;
using SelleLio.Core.Scene;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

public sealed partial class MainViewModel : ObservableObject
{
    public string StarSaturationText => Loc.Format("strStarSaturationFormat", StarSaturation);

    /// <summary>Log10 of starSize for the slider; setter writes starSize back via 10^x rounded
    /// to two digits.</summary>
    public double StarSizeSlider
    {
        // ValidStarFactor keeps Log10 away from zero, negative or NaN values; for example StarSize
        // 2 gives 0.301, and a slider value of 0.5 sets 10^0.5 ≈ 3.162, stored as 3.16.
        get => Math.Log10(ValidStarFactor(StarSize));
        set => StarSize = Math.Round(Math.Pow(10, value), 2);
    }

    /// <summary>
    /// Uses the same log mapping as StarSizeSlider, so both factors share StarFactorSliderMin and
    /// StarFactorSliderMax.
    /// </summary>
    public double StarBrightnessSlider
    {
        get => Math.Log10(ValidStarFactor(StarBrightness));
        set => StarBrightness = Math.Round(Math.Pow(10, value), 2);
    }

    /// <summary>
    /// The slider range is the factor clamp in log space, so every slider position maps to a factor
    /// that ValidStarFactor leaves unchanged.
    /// </summary>
    public double StarFactorSliderMin => Math.Log10(MinStarFactor);
    /// <summary>
    /// The upper bound matches the MaxStarFactor clamp in ValidStarFactor.
    /// </summary>
    public double StarFactorSliderMax => Math.Log10(MaxStarFactor);

    public string StarSizeText => Loc.Format("strStarSizeFormat", StarSize);
    public string StarBrightnessText
    {
        get
        {
            // Converts the brightness factor into a magnitude difference; a factor of 2.0 gives
            // −2.5·0.301 ≈ −0.75 mag, meaning brighter.
            double deltaMag = -2.5 * Math.Log10(ValidStarFactor(StarBrightness));
            // A factor of 1.0 gives 0 mag and uses the plain format; 0.99 already gives about
            // +0.011 mag and shows the magnitude.
            return Math.Abs(deltaMag) < 0.005
                ? Loc.Format("strStarBrightnessFormat", StarBrightness)
                : Loc.Format("strStarBrightnessMagFormat", StarBrightness, deltaMag);
        }
    }

    /// <summary>Defensive clamp for log-scale factors — non-positive, infinite or NaN
    /// values fall back to 1.</summary>
    private static double ValidStarFactor(double f) =>
        f > 0 && double.IsFinite(f) ? Math.Clamp(f, MinStarFactor, MaxStarFactor) : 1.0;

    [RelayCommand(CanExecute = nameof(CanStarNet))]
    private async Task RunStarNetAsync()
    {
        if (Image is null) return;
        // The executable is checked before the license prompt, so a missing file never triggers a
        // dialog.
        if (!File.Exists(StarNetPath))
        {
            Log(Loc.Get("strLogStarNetMissing"));
            return;
        }

        // starnet.exe is a third-party binary → its license must be reviewed and accepted
        // before it is run.
        if (!await EnsureStarNetLicenseAcceptedAsync())
        {
            Log(Loc.Get("strLogStarNetNotAccepted"));
            return;
        }

        SaveSettings();
        IsBusy = true;
        try
        {
            // The local reference is compared with Image after the run to tell whether the result
            // still belongs to the displayed image.
            var img = Image;
            // Copy: worker threads must not read UI-bound properties.
            var options = new StarNetOptions
            {
                ExePath = StarNetPath,
                Stride = Math.Clamp(StarNetStride, 16, 1024),
                StretchLinear = StarNetLinear,
                ArgStyle = StarNetArgStyle,
                ExtraArguments = StarNetExtraArgs,
            };
            Log(Loc.Format("strLogStarNetStart", img.Width, img.Height));
            // Progress<string> routes each status line from the runner into Log.
            var result = await StarNetRunner.RunAsync(img, options, new Progress<string>(Log));
            // If the image was replaced, the starless result is neither saved nor applied, and the
            // finally block still clears IsBusy.
            if (!ReferenceEquals(Image, img))
                return; // image was replaced while it was running

            // Keep a copy of the starless background next to the image.
            string starlessPath = StarlessPathFor(img.SourcePath);
            try
            {
                // The result is rotated back by −Rotation so the saved file matches the source
                // orientation; LoadStarlessAsync applies +Rotation when reading such a file.
                await Task.Run(() => TiffWriter.Write16(starlessPath,
                    result.Starless.Rotated(-img.Rotation)));
                Log(Loc.Format("strLogStarlessSaved", starlessPath));
            }
            catch (Exception saveEx)
            {
                // A failed save is only logged; the starless layer is still set below.
                Log(Loc.Format("strLogStarlessSaveError", saveEx.Message));
            }

            SetStarless(result.Starless, Loc.Format("strSourceStarNet", result.Duration));
            // Auto detected the older positional argument style, so it is pinned to Positional for
            // later runs.
            if (StarNetArgStyle == StarNetArgStyle.Auto && result.UsedStyle == StarNetArgStyle.Positional)
            {
                StarNetArgStyle = StarNetArgStyle.Positional;
                Log(Loc.Get("strLogStarNetOldStyle"));
            }

            // Show the starless result right away, like loading one from disk does.
            ViewLayer = ViewLayer.Starless;
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogStarNetError", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>License-gate for starnet.exe: prompts when the license is new or changed (or when
    /// forced) and remembers the decision. Returns true when running is allowed.</summary>
    private async Task<bool> EnsureStarNetLicenseAcceptedAsync(bool force = false)
    {
        // The decision is keyed on the license Id that was read, so a different or changed
        // executable asks again unless its Id equals the stored one.
        var info = StarNetLicense.Read(StarNetPath);
        if (!force && _settings.StarNetLicenseAccepted == info.Id)
            return true;

        // The change message is logged only when an earlier acceptance exists and differs from the
        // current Id, not on the first prompt.
        if (!string.IsNullOrEmpty(_settings.StarNetLicenseAccepted)
            && _settings.StarNetLicenseAccepted != info.Id)
            Log(Loc.Get("strLogStarNetLicenseChanged"));

        // Declining leaves the stored acceptance as it was and returns false.
        if (!await _dialogs.ShowStarNetLicenseAsync(info))
            return false;

        // Stores the Id and saves the settings immediately, so the acceptance persists even if the
        // run then fails.
        _settings.StarNetLicenseAccepted = info.Id;
        _settings.Save();
        // The log shows the revision if there is one, otherwise whether license text was found at
        // all.
        Log(Loc.Format("strLogStarNetAccepted", info.Revision is not null
            ? Loc.Format("strStarNetRevision", info.Revision) : info.HasText
                ? Loc.Get("strStarNetNoRevision") : Loc.Get("strStarNetNoLicenseFile")));
        // StarNetLicenseInfoText reads _settings, which raises no change notification, so the view
        // is told explicitly.
        OnPropertyChanged(nameof(StarNetLicenseInfoText));
        return true;
    }

    /// <summary>
    /// Depends only on whether some acceptance is stored, not on whether it matches the currently
    /// selected executable.
    /// </summary>
    public string StarNetLicenseInfoText => string.IsNullOrEmpty(_settings.StarNetLicenseAccepted)
        ? Loc.Get("strStarNetLicenseInfo")
        : Loc.Get("strStarNetLicenseInfoAccepted");

    /// <summary>Shows the license of the currently selected starnet.exe (the same reader the
    /// accept flow uses) and asks for acceptance again.</summary>
    [RelayCommand]
    private async Task ShowStarNetLicenseAsync() => await EnsureStarNetLicenseAcceptedAsync(force: true);

    [RelayCommand(CanExecute = nameof(CanStarNet))]
    private async Task LoadStarlessAsync()
    {
        if (Image is null) return;
        // The file dialog opens in the folder of the current image.
        var path = await _dialogs.OpenFileAsync(
            ImageLoader.FileDialogFilter, Path.GetDirectoryName(Image.SourcePath),
            Loc.Get("strLoadStarlessTitle"));
        if (path is null) return;

        IsBusy = true;
        try
        {
            var img = Image;
            // The loaded file is rotated like the current image before Conform matches it to img,
            // which keeps it aligned with the displayed orientation.
            var conformed = await Task.Run(() =>
                StarNetRunner.Conform(img, ImageLoader.Load(path).Rotated(img.Rotation), null));
            SetStarless(conformed, Loc.Format("strSourceFrom", Path.GetFileName(path)));
            ViewLayer = ViewLayer.Starless;
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogStarlessError", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void MergeBrightStars(double ra, double dec, double radius)
    {
        try
        {
            var catalog = BrightStarCatalog.Default;
            if (catalog is null)
            {
                Log(Loc.Get("strLogBrightCatalogMissing"));
                return;
            }
            // Stars are limited both by the cone radius and by MagLimit.
            var cone = catalog.QueryCone(ra, dec, radius, MagLimit);
            // The epoch comes from the image date when there is one; otherwise Gaia's reference
            // epoch is used.
            double epoch = Image?.DateObs is { } date ?
                GaiaStar.ToEpoch(date) :
                GaiaStar.GaiaEpoch;    // image undated — Gaia's own reference epoch
            var result = CatalogMerge.AddSupplement(_catalog, cone, epoch, 5.0, 1.5);
            // _catalog is replaced only after a successful merge; an exception leaves it unchanged
            // and is only logged.
            _catalog = result.Stars;
            Log(Loc.Format("strLogBrightMerged",
                cone.Count, result.Matched, result.Added, result.DistancesFilled));
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogBrightError", ex.Message));
        }
    }

    private async Task MergeHipparcosAsync(double ra, double dec, double radius)
    {
        await Task.CompletedTask;
    }

    /// <summary>Measures photometry for the current catalog, caches it next to the image, and turns
    /// it into the scene stars.</summary>
    [RelayCommand(CanExecute = nameof(CanPhotometry))]
    private async Task MeasurePhotometryAsync()
    {
        if (Image is null || Wcs is null) return;
        // An empty catalog triggers a Gaia query first; if it is still empty afterwards, the
        // method stops before IsBusy is set.
        if (_catalog.Count == 0)
        {
            await QueryGaiaAsync();
            if (_catalog.Count == 0) return;
        }
        SaveSettings();
        IsBusy = true;
        try
        {
            var img = Image;
            var sl = Starless;
            var stars = CatalogOverlayStars();
            // Measurement still runs without a starless layer; the log only notes that it is
            // missing.
            if (sl is null) Log(Loc.Get("strLogPhotometryNoStarless"));
            var result = await Task.Run(() =>
                StarPhotometry.Measure(img, sl, stars, null, new Progress<string>(Log)));
            // A result for a replaced image is discarded before it is applied or written to disk.
            if (!ReferenceEquals(Image, img)) return;
            ApplyPhotometry(result);
            Log(Loc.Format("strLogPhotometry", PhotometryInfo ?? ""));
            var csv = StarTablePathFor(img);
            // The cache path includes the rotation, so each rotation of one source file has its
            // own cache.
            var cache = PhotometryCache.PathFor(img.SourcePath, img.Rotation);
            try
            {
                await Task.Run(() =>
                {
                    result.WriteCsv(csv);
                    // The key is built from the same img, sl and stars that
                    // TryRestorePhotometryAsync rebuilds, which lets a later load tell whether the
                    // cache is stale.
                    PhotometryCache.Save(cache, PhotometryCache.KeyFor(img, sl, stars), result, stars);
                });
                Log(Loc.Format("strLogStarTableSaved", csv));
                Log(Loc.Format("strLogPhotometrySaved", cache));
            }
            catch (Exception saveEx)
            {
                // Save errors are logged while the applied result stays in place.
                Log(Loc.Format("strLogPhotometrySaveError", saveEx.Message));
            }
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogPhotometryError", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The catalog overlay entries.</summary>
    private IReadOnlyList<OverlayStar> CatalogOverlayStars() =>
        Image is { } && Wcs is not null && _catalog.Count > 0
            ? StarOverlay.Build(Image, Wcs, _catalog, ColorMap, FlipOverlayY) : [];

    private void ApplyPhotometry(PhotometryResult result)
    {
        Photometry = result;
        // Lookups use reference identity, so MeasurementFor finds only the same GaiaStar instances
        // that are held in the result; a later entry for the same instance overwrites an earlier
        // one.
        _photometryByStar = new Dictionary<GaiaStar, StarMeasurement>(ReferenceEqualityComparer.Instance);
        foreach (var m in result.Stars) _photometryByStar[m.Star] = m;
        var (sceneStars, ageSlope) = StarTable.FromPhotometry(result);
        SetSceneStars(sceneStars, ageSlope, Loc.Get("strSourcePhotometry"));
        RebuildOverlay();
        // The unmeasured count is the total minus the measured count, for example 120 − 95 = 25;
        // the calibration scatter is appended only when a calibration exists.
        PhotometryInfo = Loc.Format("strPhotometryInfo",
            result.Stars.Count, result.MeasuredCount, result.Stars.Count - result.MeasuredCount,
            result.SaturatedCount, result.DetectedCount, result.Fwhm) +
            (result.Calibration is { } cal ? Loc.Format("strPhotometryCalibration", cal.Scatter) : "");
    }

    /// <summary>Tries to restore the cached measurements. True on a valid hit.</summary>
    private async Task<bool> TryRestorePhotometryAsync()
    {
        var img = Image;
        if (img is null || Wcs is null || _catalog.Count == 0) return false;
        // A missing cache file returns false without any log entry.
        string file = PhotometryCache.PathFor(img.SourcePath, img.Rotation);
        if (!File.Exists(file)) return false;
        var sl = Starless;
        var stars = CatalogOverlayStars();
        try
        {
            string? reason = null;
            // TryLoad compares the stored key against one built from the current inputs and
            // reports a stale cache as null with a reason.
            PhotometryResult? result = await Task.Run(() =>
                PhotometryCache.TryLoad(file,
                    PhotometryCache.KeyFor(img, sl, stars), stars, out reason));
            // As in MeasurePhotometryAsync, a restore that finishes after the image was replaced
            // returns false.
            if (!ReferenceEquals(Image, img)) return false;
            if (result is null)
            {
                Log(Loc.Format("strLogPhotometryCacheStale", reason ?? ""));
                return false;
            }
            ApplyPhotometry(result);
            Log(Loc.Format("strLogPhotometryFromFile", Path.GetFileName(file), PhotometryInfo ?? ""));
            return true;
        }
        catch (Exception ex)
        {
            Log(Loc.Format("strLogPhotometryCacheUnusable", ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Returns null for any star instance that has no entry in the current measurement map.
    /// </summary>
    public StarMeasurement? MeasurementFor(GaiaStar star) => _photometryByStar.GetValueOrDefault(star);

    /// <summary>Measurement part of a star's cursor readout — empty when it was not measured.</summary>
    private string PhotometryText(GaiaStar st)
    {
        var m = MeasurementFor(st);
        if (m is null) return "";
        // The readout starts with the flux, adds a predicted or saturated-predicted marker, and
        // shows SNR with no decimals, so 42.6 reads as SNR 43.
        var s = Loc.Format("strCursorFlux", m.Lum);
        if (m.Predicted) s += m.Saturated ? Loc.Get("strCursorSaturatedPredicted") : Loc.Get("strCursorPredicted");
        s += $"  SNR {m.Snr:F0}";
        // FWHM is shown only for stars that were actually measured and have a positive FWHM; a
        // position shift appears only above 0.3 px.
        if (!m.Predicted && m.Fwhm > 0) s += $"  FWHM {m.Fwhm:F1}";
        if (m.Shift > 0.3) s += $"  Δ {m.Shift:F1} px";
        return s;
    }
}
