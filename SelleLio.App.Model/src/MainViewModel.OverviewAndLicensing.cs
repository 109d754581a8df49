/*
 * Covers the keyframe overview overlay, license and trial export limits, update checks, language
 * switching and the text overlay options of the main view model. Most values here are computed
 * getters with no storage, so they stay current only because change notifications are raised for
 * them by hand. InitKeyframeOverview turns the model's own property changes into those
 * notifications, while NotifyCameraState and OnLicenseChanged raise whole batches after camera or
 * license changes. Overview gizmo edits set a guard flag around their property writes and then
 * make one follow-up call. Background checks revalidate the license, then may check for updates
 * and wait for a free moment to show the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.Localization;
using SelleLio.Core.Scene;
namespace SelleLio.App
{
    public sealed partial class MainViewModel : ObservableObject
    {
        [RelayCommand]
        private void OpenManual()
        {
            var path = ManualPath;
            // When the local manual is absent, the missing path is logged and the product website
            // opens instead.
            if (File.Exists(path))
            {
                _urls.Open(path);
                return;
            }
            Log(Loc.Format("strLogManualMissing", path));
            _urls.Open("https://www.product-site.example/");
        }

        /// <summary>Snapshot frame size (sky pixels) for the overview overlay: the exported canvas as the
        /// image is framed, or the image itself when no export size is picked.</summary>
        public double FrameBaseWidth => FrameBase().Width;
        public double FrameBaseHeight => FrameBase().Height;
        /// <summary>
        /// Returns (0, 0) without an image, and the raw image size when either export dimension is
        /// zero or negative. Otherwise it frames the image into the export canvas, using Fill when
        /// ExportFitIndex is 1 and Fit for any other index. Dividing by the scale turns viewport
        /// pixels back into sky pixels: a viewport 1920 wide with ScaleX 0.5 gives 3840.
        /// </summary>
        private (double Width, double Height) FrameBase()
        {
            var image = Image;
            if (image is null) return (0, 0);
            if (ExportWidth <= 0 || ExportHeight <= 0) return (image.Width, image.Height);
            var viewport = Viewport.ForFrame(image.Width, image.Height, ExportWidth, ExportHeight, ExportFitIndex == 1 ? FrameFit.Fill : FrameFit.Fit);
            return (viewport.Width / viewport.ScaleX, viewport.Height / viewport.ScaleY);
        }

        public SKBitmap? OriginalPreview => _previewOriginal;

        public bool IsNotPlaying => !IsPlaying;

        public string OverviewInfo
        {
            get
            {
                if (Image is null) return "";
                var camera = CurrentCameraState;
                // The tail names the selected keyframe if there is one, else says there are no
                // keyframes, else gives the camera at the current timeline time.
                var tail = SelectedKeyframe is { } selected ? Loc.Format("strOverviewKeyframe", selected.Number)
                    : Keyframes.Count == 0 ? Loc.Get("strOverviewCameraNoKeyframes")
                    : Loc.Format("strOverviewCameraAt", TimelineTime);
                // Travel is a fraction shown as a percentage, so 0.25 appears as 25.
                return Loc.Format("strOverviewInfo", tail, camera.Travel * 100, camera.Zoom, camera.TargetX, camera.TargetY);
            }
        }

        /// <summary>Shown when the flight barely moves: no keyframe travels or shifts the view.</summary>
        public string FlightWarning
        {
            get
            {
                // No warning with fewer than two keyframes or with orbit on. Any keyframe with
                // TravelPercent of at least 0.5, or any nonzero offset, counts as movement. For
                // example, travels of 0.3 and 0.4 with no offsets produce the warning.
                if (Keyframes.Count < 2 || OrbitEnabled) return "";
                if (Keyframes.Any(k => k.TravelPercent >= 0.5)) return "";
                if (Keyframes.Any(k => k.OffsetXPercent != 0 || k.OffsetYPercent != 0)) return ""; // moves
                return Loc.Get("strFlightWarning");
            }
        }

        private void InitKeyframeOverview()
        {
            // Derived getters have no backing fields, so each change to a source property
            // re-raises the names that depend on it. Calling this twice would attach a second
            // handler and double every notification.
            PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(Image) or nameof(ExportWidth) or nameof(ExportHeight) or nameof(ExportFitIndex):
                        OnPropertyChanged(nameof(FrameBaseWidth));
                        OnPropertyChanged(nameof(FrameBaseHeight));
                        OnPropertyChanged(nameof(OverviewInfo));
                        break;
                    case nameof(IsPlaying): OnPropertyChanged(nameof(IsNotPlaying)); break;
                    // Here FlightWarning is refreshed only for OrbitEnabled; keyframe edits
                    // refresh it through NotifyCameraState.
                    case nameof(OrbitEnabled): OnPropertyChanged(nameof(FlightWarning)); break;
                    case nameof(TimelineTime): case nameof(SelectedKeyframe): OnPropertyChanged(nameof(OverviewInfo)); break;
                }
            };
        }

        /// <summary>
        /// Raises the camera and keyframe derived properties together, including both overview
        /// texts.
        /// </summary>
        private void NotifyCameraState()
        {
            OnPropertyChanged(nameof(KeyframeTargets));
            OnPropertyChanged(nameof(CurrentCameraState));
            OnPropertyChanged(nameof(OverviewInfo));
            OnPropertyChanged(nameof(FlightWarning));
        }

        /// <summary>The keyframes panel remembers where the user put it (left, top, width, height).</summary>
        public (double Left, double Top, double Width, double Height) KeyframePanelPlacement
        {
            get => (_settings.KeyframePanelLeft, _settings.KeyframePanelTop, _settings.KeyframePanelWidth, _settings.KeyframePanelHeight);
            // The setter deconstructs the tuple into the four settings values in a single
            // statement.
            set => (_settings.KeyframePanelLeft, _settings.KeyframePanelTop, _settings.KeyframePanelWidth, _settings.KeyframePanelHeight) = value;
        }

        /// <summary>Sets the curve of a keyframe's leg, rounded to one decimal.</summary>
        public void SetSegmentCurve(KeyframeItem keyframe, double curveX, double curveY)
        {
            // Ignored when there is no image, during playback, or when the keyframe is not in the
            // list.
            if (Image is null || IsPlaying || !Keyframes.Contains(keyframe)) return;
            // The flag covers only the two writes, and the finally clears it even if a setter
            // throws. PathEdited then runs once after both values are set; for example, 0.46 is
            // stored as 0.5.
            _syncingKeyframe = true;
            try
            {
                keyframe.CurveX = Math.Round(curveX, 1);
                keyframe.CurveY = Math.Round(curveY, 1);
            }
            finally { _syncingKeyframe = false; }
            PathEdited();
        }

        /// <summary>The overview gizmo sets target, travel and zoom of the selected keyframe at once.</summary>
        public void SetFrameFromOverview(KeyframeItem keyframe, double targetX, double targetY, double travel, double zoom)
        {
            if (Image is null || IsPlaying) return;
            // A different keyframe is selected first, but only if it belongs to the list. A null
            // keyframe leaves the current selection as it is.
            if (keyframe is not null && !ReferenceEquals(SelectedKeyframe, keyframe))
            {
                if (!Keyframes.Contains(keyframe)) return;
                SelectedKeyframe = keyframe;
            }
            // The flag covers all four writes, and CameraControlsChanged runs once after them.
            _applyingCamera = true;
            try
            {
                // The target is clamped to the image bounds and rounded to 0.1. For example, -5
                // becomes 0 and 1234.56 becomes 1234.6 if the image is wider than that.
                TargetX = Math.Round(Math.Clamp(targetX, 0, Image.Width), 1);
                TargetY = Math.Round(Math.Clamp(targetY, 0, Image.Height), 1);
                // Travel stops at CameraPath.MaxTravel and never reaches 1, and zoom is kept between
                // OverviewMinZoom and OverviewMaxZoom.
                TravelFraction = Math.Round(Math.Clamp(travel, 0, CameraPath.MaxTravel), 5);
                // Zoom keeps four decimals and travel keeps five.
                ZoomFactor = Math.Round(Math.Clamp(zoom, OverviewMinZoom, OverviewMaxZoom), 4);
            }
            finally { _applyingCamera = false; }
            CameraControlsChanged();
        }

        [RelayCommand(CanExecute = nameof(CanChangeLanguage))]
        private async Task ChangeLanguageAsync()
        {
            var dialog = _createLanguageViewModel();
            dialog.Language = _settings.Language;
            // Leaves when the dialog is cancelled or the same language is picked. Otherwise it
            // saves the choice, runs OnClosing and restarts, so the new language takes effect
            // through the restart.
            if (!await _dialogs.ShowLanguageAsync(dialog) || dialog.Language == _settings.Language) return;
            _settings.Language = dialog.Language;
            OnClosing();
            _restarter.Restart();
        }
        /// <summary>
        /// Blocked while busy or exporting.
        /// </summary>
        private bool CanChangeLanguage() => !IsBusy && !IsExporting;
        
        private void InitLicense()
        {
            // Every license status event funnels into OnLicenseChanged.
            _license.StatusChanged += (_, _) => OnLicenseChanged();
        }

        public bool IsLicensed => _license.IsLicensed;
        public bool IsTrial => !_license.IsLicensed;

        /// <summary>
        /// Appends the localized trial suffix only when unlicensed.
        /// </summary>
        public string WindowTitle => "DeepFlight " + UpdateService.CurrentVersion + (IsTrial ? Loc.Get("strTitleTrial") : "");
        public string LicenseToolTip => IsLicensed ? Loc.Get("strLicenseTipActivated") : Loc.Get("strLicenseTipTrial");

        /// <summary>The size an export will really have, limited in the trial.</summary>
        public (int Width, int Height) EffectiveExportSize => IsLicensed
            ? (ExportWidth, ExportHeight)
            : LicenseConfig.TrialSize(ExportWidth, ExportHeight);
        /// <summary>
        /// Empty when licensed. A size that the trial limits shows both the reduced and the
        /// requested size; any other size gets the short hint.
        /// </summary>
        public string TrialExportHint
        {
            get
            {
                if (IsLicensed) return "";
                var (width, height) = EffectiveExportSize;
                return LicenseConfig.IsLimitedInTrial(ExportWidth, ExportHeight)
                    ? Loc.Format("strTrialExportHint", width, height, ExportWidth, ExportHeight)
                    : Loc.Get("strTrialExportHintSmall");
            }
        }

        [ObservableProperty] public partial bool IsUpdateAvailable { get; private set; }

        [RelayCommand]
        private async Task ShowLicenseAsync() => await _dialogs.ShowLicenseAsync(_createLicenseViewModel());
        
        /// <summary>True when the file can be written: licensed, under the trial limit, or the user agrees to activate.</summary>
        private async Task<bool> ConfirmTrialExportAsync(int width, int height)
        {
            // Returns true at once when licensed or when the size is within the trial limit.
            // Otherwise the result of the license dialog, opened for this export size, decides.
            if (IsLicensed || !LicenseConfig.IsLimitedInTrial(width, height)) return true;
            var license = _createLicenseViewModel().ForExport(width, height);
            return await _dialogs.ShowLicenseAsync(license);
        }


        [RelayCommand(CanExecute = nameof(CanShowUpdate))]
        private async Task ShowUpdateAsync()
        {
            // Set before showing, so ShowUpdateWhenFreeAsync will not open a second update dialog.
            _updateDialogShown = true;
            var dialog = _createUpdateViewModel();
            // Passes whether no update is currently known, and OnClosing as a callback.
            dialog.Initialize(!IsUpdateAvailable, OnClosing);
            await _dialogs.ShowUpdatesAsync(dialog);
            IsUpdateAvailable = _updates.AvailableVersion != null; // may have become stale
        }
        private bool CanShowUpdate() => !IsBusy && !IsExporting;

        /// <summary>Revalidate the license and check for updates shortly after startup.</summary>
        public async void StartBackgroundChecks()
        {
            try
            {
                // Waits three seconds after start. License revalidation always runs, but the
                // update check runs only when auto-check is enabled and the updater reports an
                // installed copy.
                await Task.Delay(TimeSpan.FromSeconds(3));
                await _license.RevalidateAsync();

                if (_settings.AutoCheckUpdates && _updates.IsInstalled)
                {
                    IsUpdateAvailable = await _updates.CheckAsync();
                    if (IsUpdateAvailable)
                    {
                        Log(Loc.Format("strLogUpdateAvailable", _updates.AvailableVersion));
                        // An available update is logged with its version, then shown once the
                        // window is free.
                        await ShowUpdateWhenFreeAsync();
                    }
                }
            }
            catch (Exception) { /* never let the background check crash anything */ }
        }

        /// <summary>The update dialog only appears at a moment with no export running and no queued dialogs.</summary>
        private async Task ShowUpdateWhenFreeAsync()
        {
            // Polls every two seconds for up to five minutes and gives up without showing anything
            // if no free moment comes.
            DateTime giveUp = DateTime.Now.AddMinutes(5);
            while (DateTime.Now < giveUp)
            {
                if (_updateDialogShown || !IsUpdateAvailable) return; // shown already, or no longer current
                // Needs both the command's CanExecute conditions and a main window with no dialog
                // open.
                if (CanShowUpdate() && _dialogs.IsMainWindowFree)
                {
                    await ShowUpdateAsync();
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
		private void OnLicenseChanged()
		{
			// Re-raises every license-dependent value, and the export size through
			// NotifyExportSize, because all of them read _license live.
			OnPropertyChanged(nameof(IsLicensed));
			OnPropertyChanged(nameof(IsTrial));
			OnPropertyChanged(nameof(WindowTitle));
			OnPropertyChanged(nameof(LicenseToolTip));
			OnPropertyChanged(nameof(TrialExportHint));
			NotifyExportSize();
		}


		/// <summary>
		/// Builds a new array of localized strings on each read.
		/// </summary>
		public static IReadOnlyList<string> OverlayUnits => new[] { Loc.Get("strUnitLightYears"), Loc.Get("strUnitParsec") };

        public static IReadOnlyList<string> OverlayCorners => new[]
        {
            Loc.Get("strCornerTopLeft"), Loc.Get("strCornerTopRight"), Loc.Get("strCornerBottomLeft"),
            Loc.Get("strCornerBottomRight"), Loc.Get("strCornerBottomCenter")
        };

        [ObservableProperty] public partial bool OverlayEnabled { get; set; }
        [ObservableProperty] public partial bool OverlayInPreview { get; set; }
        [ObservableProperty] public partial bool OverlaySpeedC { get; set; }
        [ObservableProperty] public partial bool OverlaySpeedPerSecond { get; set; }
        [ObservableProperty] public partial bool OverlayTraveled { get; set; }
        [ObservableProperty] public partial bool OverlayToTarget { get; set; }
        [ObservableProperty] public partial bool OverlayFromEarth { get; set; }
        [ObservableProperty] public partial bool OverlayNearestStar { get; set; }
        [ObservableProperty] public partial bool OverlayProgress { get; set; }
        [ObservableProperty] public partial int OverlayUnitIndex { get; set; }
        [ObservableProperty] public partial bool OverlayIncludeOrbit { get; set; }
        [ObservableProperty] public partial double OverlaySmoothing { get; set; }
        /// <summary>
        /// Only this class can set it.
        /// </summary>
        [ObservableProperty] public partial string OverlayInfo { get; private set; }

        [ObservableProperty] public partial int OverlayCornerIndex { get; set; }

        /// <summary>Size, opacity, backdrop, fade and target name of the overlay text.</summary>
        [ObservableProperty] public partial double OverlayFontPercent { get; set; }
        [ObservableProperty] public partial double OverlayOpacity { get; set; }
        [ObservableProperty] public partial bool OverlayBackdrop { get; set; }
        [ObservableProperty] public partial double OverlayFadeSeconds { get; set; }
        [ObservableProperty] public partial string OverlayTargetName { get; set; }
        
        private void OverlayChanged()
        {
            // Does nothing while overlay options are being loaded, so loading does not write them
            // back. Otherwise the current options are stored on the path, a save is scheduled and
            // a preview render starts without being awaited.
            if (_loadingOverlay) return;
            _path.Overlay = CurrentOverlayOptions();
            ScheduleSavePath();
            RenderPreviewAsync();
        }
    }
}
