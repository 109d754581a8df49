/*
 * Runs every main-window job end to end through MainViewModel on a private UI thread. Session
 * plays the whole WPF side at once: its SynchronizationContext queue is the dispatcher, its Files
 * queue and answer fields are what the dialogs return, and its counters record saves and restarts.
 * Session.Start builds the view model on that thread and runs the stages in enum order: open,
 * solve, catalogue query, star removal and photometry, each needing the ones before it. WriteField
 * draws a synthetic FITS field and writes the catalogue CSVs that StubServer serves, so the solved
 * and queried stars land on the drawn ones.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using SelleLio.App;
using SelleLio.App.Export;
using SelleLio.App.Licensing;
using SelleLio.App.Updates;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.StarRemoval;

namespace SelleLio.Tests;

/// <summary>Every job of the program, run through MainViewModel as the window drives it.</summary>
[Collection(CultureCollection.Name)]
public class MainViewModelTests
{
    [Fact]
    public async Task OpenImageShowsThePreviewTheInfoAndTakesTargetAndOpticsFromTheHeader()
    {
        await using var s = await Session.Start(Stage.Loaded);
        await s.Ui(vm =>
        {
            // The header written by WriteField carries OBJCTRA/OBJCTDEC, FOCALLEN 500 and XPIXSZ
            // 5, which become the target text and the optics. The field height is compared after
            // rounding to four decimals.
            Assert.Equal((Session.W, Session.H), (vm.Preview!.Width, vm.Preview.Height));
            Assert.StartsWith($"field.fits: {Session.W} × {Session.H}, mono", vm.ImageInfo);
            Assert.Equal("279.23473 38.78369", vm.TargetText);
            Assert.Equal((500.0, 5.0), (vm.FocalLengthMm, vm.PixelSizeUm));
            Assert.Equal(Math.Round(Optics.FieldDeg(500, 5, Session.H), 4), vm.FieldHeightDeg);
            Assert.Equal(s.Dir, s.Settings.LastFolder);
        });
    }

    [Fact]
    public async Task ResolvingATargetLooksUpItsDistanceInTheBuiltInLists()
    {
        await using var s = await Session.Start(Stage.Loaded);
        await s.Ui(async vm =>
        {
            vm.TargetText = "M57";
            await vm.ResolveTargetCommand.ExecuteAsync(null);
            // Any request off this machine goes to the refused proxy port, so the distance has to
            // come from the built-in list.
            Assert.StartsWith("M 57: RA 18h53m35.0s", vm.TargetInfo);
            Assert.Equal((790.0, Loc.Get("strBuiltInListRounded")), (vm.ObjectDistancePc, vm.ObjectDistanceSource));
        });
    }

    [Fact]
    public async Task SolveWritesTheWcsBesideTheImage()
    {
        await using var s = await Session.Start(Stage.Solved);
        await s.Ui(vm =>
        {
            // Solving leaves a .wcs file beside the FITS. CRVAL1 must match WriteField's centre RA
            // to five decimals, and the pixel scale must match what the optics give to two
            // decimals.
            Assert.True(File.Exists(Path.ChangeExtension(s.Fits, ".wcs")));
            Assert.Equal(279.234733, vm.Wcs!.CrVal1, 5);
            Assert.Equal(Optics.PixelScaleArcsec(500, 5), vm.Wcs.PixelScaleArcsec, 2);
        });
    }

    [Fact]
    public async Task CatalogueQueryPlacesTheStarsMergesTheBrightOneAndTheNextLoadUsesTheCache()
    {
        await using var s = await Session.Start(Stage.Catalogued);
        string info = await s.Ui(vm =>
        {
            // There is one more star than the 24 catalogue rows because the bright target star
            // from the header is merged in as a supplement. Each catalogue star must appear within
            // a pixel of where it was drawn.
            Assert.Equal(Session.Stars.Length + 1, vm.OverlayStars.Count);
            Assert.Equal("Vega", Assert.Single(vm.OverlayStars, o => o.Star.IsSupplement).Star.StarName);
            foreach (var (x, y, _, _) in Session.Stars)
                Assert.Contains(vm.OverlayStars, o => Math.Abs(o.X - x) < 1 && Math.Abs(o.Y - y) < 1);
            return vm.CatalogInfo;
        });
        // With the TAP server stopped, reopening the image can only get its stars from the cache
        // folder, so an equal CatalogInfo shows that the cache was used.
        s.StopTap();
        await s.Ui(async vm =>
        {
            await vm.LoadImageAsync(s.Fits);
            Assert.Equal(Session.Stars.Length + 1, vm.OverlayStars.Count);
            Assert.Equal(info, vm.CatalogInfo);
        });
    }

    [Fact]
    public async Task CursorOverAStarReadsItsPositionAndDistance()
    {
        await using var s = await Session.Start(Stage.Catalogued);
        await s.Ui(vm =>
        {
            var (x, y, _, pc) = Session.Stars[0];
            // Stars[0] is at display (30, 24) and 40 pc. Moving the cursor to x = -1, outside the
            // image, empties the text.
            vm.UpdateCursor(x, y, 5);
            Assert.Contains("RA 18h3", vm.CursorInfo);
            Assert.Contains("d ≈ " + MainViewModel.FormatDistance(pc), vm.CursorInfo);
            vm.UpdateCursor(-1, 0, 5);
            Assert.Equal("", vm.CursorInfo);
        });
    }

    [Fact]
    public async Task StarRemovalAsksForTheLicenceSavesTheStarlessAndAStarlessFileLoads()
    {
        await using var s = await Session.Start(Stage.Starless);
        string starless = Path.Combine(s.Dir, "field_starless.tif");
        Assert.True(File.Exists(starless));
        // Accepting the licence stores its id in the settings.
        Assert.Equal(StarNetLicense.Read(s.Settings.StarNetPath!).Id, s.Settings.StarNetLicenseAccepted);
        await s.Ui(async vm =>
        {
            Assert.Equal(ViewLayer.Starless, vm.ViewLayer);
            // The star's peak is gone from the starless layer.
            var (x, y, _, _) = Session.Stars[0];
            // Planes are row-major in display rows, so the index is y·W + x. Star 0 is the
            // brightest at G 9 and adds up to 0.6 over the 0.05 background in the original, so the
            // starless layer must be more than 0.05 lower there.
            Assert.True(vm.Starless!.Planes[0][(int)y * Session.W + (int)x] < vm.Image!.Planes[0][(int)y * Session.W + (int)x] - 0.05);

            File.Copy(starless, Path.Combine(s.Dir, "other.tif"));
            // The next open dialog returns other.tif, so the starless info names that file as its
            // source.
            s.Files.Enqueue(Path.Combine(s.Dir, "other.tif"));
            await vm.LoadStarlessCommand.ExecuteAsync(null);
            Assert.Equal(Loc.Format("strStarlessInfo", Loc.Format("strSourceFrom", "other.tif")), vm.StarlessInfo);
        });
    }

    [Fact]
    public async Task ReplacingTheShownStarlessLayerFreesNoShownBitmapAndItsPreviewTakesTheLatestGamma()
    {
        await using var s = await Session.Start(Stage.Starless);
        string starless = Path.Combine(s.Dir, "field_starless.tif");
        // Both are filled on the UI thread and checked after the callback has finished.
        byte[] atHalf = [];
        bool shownAlive = false;
        await s.Ui(async vm =>
        {
            vm.ViewLayer = ViewLayer.Original;
            var original = vm.Preview;
            vm.BackgroundGamma = 0.5;
            s.Files.Enqueue(starless);
            await vm.LoadStarlessCommand.ExecuteAsync(null);
            // The starless load refreshes the preview in the background, and waiting for a new
            // bitmap captures the frame for gamma 0.5.
            await Session.Until(() => vm.Preview != original);
            atHalf = vm.Preview!.Bytes;
            // The same layer loaded again: its result waits first in the UI queue, then a move back to
            // gamma 0.5, then the result of the refresh for gamma 0.7 that runs meanwhile.
            s.Files.Enqueue(starless);
            // Not awaited, because the load must still be pending while the sleeps below block the
            // UI thread.
            _ = vm.LoadStarlessCommand.ExecuteAsync(null);
            // Blocking the UI thread lets background work finish while every continuation waits in
            // the queue, which fixes the order the comment above describes.
            Thread.Sleep(1000);
            // Posted now, this runs after the load's result: it checks that the bitmap shown at
            // that moment still has a live handle, then sets gamma back to 0.5.
            s.Post(() => { shownAlive = vm.Preview!.Handle != IntPtr.Zero; vm.BackgroundGamma = 0.5; });
            vm.BackgroundGamma = 0.7;
            Thread.Sleep(1000);
        });
        // In the end the shown preview must be alive and equal the gamma 0.5 frame, the last gamma
        // set, not the 0.7 refresh that finished later.
        await s.Ui(vm => Session.Until(() => vm.Preview is { } p && p.Handle != IntPtr.Zero && p.Bytes.SequenceEqual(atHalf)));
        Assert.True(shownAlive);
    }

    [Fact]
    public async Task DecliningTheStarNetLicenceRunsNothing()
    {
        await using var s = await Session.Start(Stage.Loaded);
        s.StarNetAnswer = false;
        await s.Ui(vm => vm.RunStarNetCommand.ExecuteAsync(null));
        Assert.False(File.Exists(Path.Combine(s.Dir, "field_starless.tif")));
        Assert.Equal("", s.Settings.StarNetLicenseAccepted);
    }

    [Fact]
    public async Task PhotometryWritesTheStarTableAndCacheAndIsRestoredOnReload()
    {
        await using var s = await Session.Start(Stage.Starless);
        await s.Ui(async vm =>
        {
            // Reopened, the image takes its starless layer from the saved file, as the cache key expects.
            await vm.LoadImageAsync(s.Fits);
            await vm.MeasurePhotometryCommand.ExecuteAsync(null);
            // Photometry covers the 24 catalogue stars plus the merged target star, and it writes
            // its table and cache under the image's base name.
            Assert.Equal(Session.Stars.Length + 1, vm.Photometry!.Stars.Count);
            Assert.True(File.Exists(Path.Combine(s.Dir, "field.stars.csv")));
            Assert.True(File.Exists(Path.Combine(s.Dir, "field.photometry.json.gz")));
            string info = vm.PhotometryInfo;
            // Reloading must bring the measurement back with the same info text.
            await vm.LoadImageAsync(s.Fits);
            Assert.NotNull(vm.Photometry);
            Assert.Equal(info, vm.PhotometryInfo);
        });
    }

    [Fact]
    public async Task ScenePreviewRendersAndDepthGammaAndBackgroundModeChangeIt()
    {
        await using var s = await Session.Start(Stage.Measured);
        await s.Ui(async vm =>
        {
            // A scene frame (render scale 1/4) unlike the previous one, since one started before the change may
            // still arrive; a change that alters nothing times out.
            async Task<byte[]> Frame(byte[] previous, Action change)
            {
                change();
                byte[] bytes = [];
                // Scene frames are a quarter of the image width, 240 / 4 = 60, which tells them
                // apart from image previews. The assignment inside the condition keeps the frame
                // that differed.
                await Session.Until(() => vm.Preview is { } p && p.Width == Session.W / 4 && !(bytes = p.Bytes).SequenceEqual(previous));
                return bytes;
            }
            // One keyframe halfway in, so no default flight moves the camera.
            vm.AddKeyframeCommand.Execute(null);
            vm.TravelFraction = 0.5;
            (vm.OverlayProgress, vm.OverlayInPreview, vm.OverlayEnabled) = (true, true, true);
            var first = await Frame([], () => vm.ViewLayer = ViewLayer.Scene);
            Assert.Equal(Loc.Get("strOverlayNeedsKeyframes"), vm.OverlayInfo);   // drawn over a path of one keyframe
            string scene = vm.SceneInfo;
            var gamma = await Frame(first, () => vm.DepthGamma = 1.2);
            // Moving the background to 200 pc in mode index 2 changes the scene's description as
            // well as the frame.
            await Frame(gamma, () => { vm.BackgroundDistancePc = 200; vm.BackgroundModeIndex = 2; });
            Assert.NotEqual(scene, vm.SceneInfo);
        });
    }

    [Fact]
    public async Task OpeningAnotherImageWhileTheSceneIsBuiltLeavesTheSceneViewToTheNewImage()
    {
        await using var s = await Session.Start(Stage.Measured);
        string other = Path.Combine(s.Dir, "other.fits");
        File.Copy(s.Fits, other);
        await s.Ui(vm =>
        {
            // The new image's result waits first in the UI queue, then the switch to its scene view,
            // then the background of the old image's scene, built meanwhile.
            _ = vm.LoadImageAsync(other);
            Thread.Sleep(1000);
            // Queued behind the new image's result, this switch runs after it and asks for the new
            // image's scene.
            s.Post(() => vm.ViewLayer = ViewLayer.Scene);
            vm.ViewLayer = ViewLayer.Scene;
            Thread.Sleep(1000);
        });
        // No starless file exists for the copied FITS, so the final scene text must be the one
        // asking for a starless layer, not the old image's scene.
        await s.Ui(vm => Session.Until(() => vm.SceneInfo == Loc.Get("strSceneNeedsStarless")));
    }

    [Fact]
    public async Task KeyframesAreAddedDeletedDraggedCurvedAndTheFlightIsSavedAndLoaded()
    {
        await using var s = await Session.Start(Stage.Loaded);
        await s.Ui(async vm =>
        {
            // Two keyframes are added at 0.3. Deleting one leaves the first keyframe plus one at
            // 30 %.
            vm.AddKeyframeCommand.Execute(null);
            vm.TravelFraction = 0.3;
            vm.AddKeyframeCommand.Execute(null);
            vm.AddKeyframeCommand.Execute(null);
            Assert.Equal(3, vm.Keyframes.Count);
            vm.DeleteKeyframeCommand.Execute(null);
            Assert.Equal(2, vm.Keyframes.Count);

            // Both targets sit at the image centre; the later keyframe is picked.
            Assert.True(vm.BeginDragKeyframe(vm.KeyframeTargetAt(Session.W / 2.0, Session.H / 2.0, 3)));
            vm.DragKeyframeTarget(50, 40);
            // A curve x of 0.44 is expected back as 0.4 while -0.3 stays, and both must survive
            // the save and the reload.
            vm.SetSegmentCurve(vm.Keyframes[1], 0.44, -0.3);
            Assert.Equal((50.0, 40.0, 0.4, -0.3), (vm.Keyframes[1].TargetX, vm.Keyframes[1].TargetY, vm.Keyframes[1].CurveX, vm.Keyframes[1].CurveY));
            Assert.Equal(30, vm.Keyframes[1].TravelPercent, 6);

            // Closing saves the flight as field.flight.json, which the reload reads back.
            vm.OnClosing();
            Assert.True(File.Exists(Path.Combine(s.Dir, "field.flight.json")));
            await vm.LoadImageAsync(s.Fits);
            Assert.Equal(2, vm.Keyframes.Count);
            Assert.Equal((50.0, 40.0, 0.4, -0.3), (vm.Keyframes[1].TargetX, vm.Keyframes[1].TargetY, vm.Keyframes[1].CurveX, vm.Keyframes[1].CurveY));
        });
    }

    [Fact]
    public async Task PlayRunsTheTimelineToTheEnd()
    {
        await using var s = await Session.Start(Stage.Loaded);
        await s.Ui(async vm =>
        {
            vm.AddKeyframeCommand.Execute(null);
            vm.TravelFraction = 0.2;
            vm.AddKeyframeCommand.Execute(null);
            // The second keyframe's segment lasts 0.4 s, so playback stops with the timeline at
            // 0.4 and leaves the scene view shown.
            vm.Keyframes[1].Duration = 0.4;
            vm.TogglePlayCommand.Execute(null);
            Assert.True(vm.IsPlaying);
            await Session.Until(() => !vm.IsPlaying);
            Assert.Equal(0.4, vm.TimelineTime, 6);
            Assert.Equal(ViewLayer.Scene, vm.ViewLayer);
        });
    }

    [Fact]
    public async Task RotateTurnsImageOverlayAndFlightAndIsRemembered()
    {
        await using var s = await Session.Start(Stage.Catalogued);
        await s.Ui(async vm =>
        {
            vm.AddKeyframeCommand.Execute(null);
            vm.DragKeyframeTarget(30, 20);
            var (x, y, _, _) = Session.Stars[0];
            await vm.RotateRightCommand.ExecuteAsync(null);

            // Width and height swap to 160 × 240. Star 0 at (30, 24) moves to (160 - 24, 30) =
            // (136, 30), and the keyframe target (30, 20) moves to (140, 30).
            Assert.Equal((Session.H, Session.W, 90), (vm.Image!.Width, vm.Image.Height, vm.ImageRotationDegrees));
            // A quarter turn clockwise takes (x, y) to (H - y, x).
            Assert.Contains(vm.OverlayStars, o => Math.Abs(o.X - (Session.H - y)) < 1 && Math.Abs(o.Y - x) < 1);
            Assert.Equal((Session.H - 20.0, 30.0), (vm.Keyframes[0].TargetX, vm.Keyframes[0].TargetY));

            // Reopening after the close keeps both the 90° turn and the turned keyframe.
            vm.OnClosing();
            await vm.LoadImageAsync(s.Fits);
            Assert.Equal((Session.H, 90), (vm.Image!.Width, vm.ImageRotationDegrees));
            Assert.Equal((Session.H - 20.0, 30.0), (vm.Keyframes[0].TargetX, vm.Keyframes[0].TargetY));
        });
    }

    [Theory]
    [InlineData("H264", "flight.mp4")]
    [InlineData("Png16", "flight/flight_000004.png")]
    public async Task ExportWritesTheFlight(string codec, string written)
    {
        await using var s = await Session.Start(Stage.Measured);
        await s.Export(codec, 320, 180);
        Assert.True(File.Exists(Path.Combine(s.Dir, written)));
        // At 10 fps up to 0.4 s the export writes frames 0 to 4, so frame 000004 exists and 000005
        // never does.
        Assert.False(File.Exists(Path.Combine(s.Dir, "flight", "flight_000005.png")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TheTrialReducesTheExportAndDecliningTheLicenceWritesNothing(bool accept)
    {
        await using var s = await Session.Start(Stage.Measured);
        s.LicenseAnswer = accept;
        // A full-HD export in the trial, where LicenseAnswer decides whether the licence dialog
        // lets it go on.
        await s.Export("Png16", 1920, 1080);
        string frame = Path.Combine(s.Dir, "flight", "flight_000000.png");
        Assert.Equal(accept, File.Exists(frame));
        // The save dialog is reached only when the licence dialog is accepted.
        Assert.Equal(accept, s.Saves > 0);
        if (accept)
        {
            // The PNG's IHDR holds width and height big-endian at bytes 16 and 20.
            var png = File.ReadAllBytes(frame);
            // The 8-byte signature, the chunk length and the type "IHDR" come before those two
            // fields, and the size written must be the trial size for 1920 × 1080.
            Assert.Equal(LicenseConfig.TrialSize(1920, 1080), (ReadBigEndian(png, 16), ReadBigEndian(png, 20)));
        }
    }

    /// <summary>
    /// Combines four bytes, most significant first. PNG sizes stay below 2^31, so the int cannot
    /// turn negative.
    /// </summary>
    static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    [Fact]
    public async Task ChangingTheLanguageSavesItAndAsksForARestart()
    {
        await using var s = await Session.Start(Stage.None);
        // The language dialog returns de-DE as the choice.
        s.Language = "de-DE";
        await s.Ui(vm => vm.ChangeLanguageCommand.ExecuteAsync(null));
        // A language change asks for a restart exactly once and saves the choice in the settings
        // file under the redirected config folder.
        Assert.Equal(1, s.Restarts);
        Assert.Equal("de-DE", AppSettings.Load().Language);
    }

    [Fact]
    public async Task CopyLogPutsTheHeaderAndTheLinesOnTheClipboard()
    {
        await using var s = await Session.Start(Stage.None);
        await s.Ui(async vm =>
        {
            await vm.CopyLogCommand.ExecuteAsync(null);
            // The clipboard text starts with the window title and " · ", followed by the log
            // lines, which include the ready message.
            Assert.StartsWith(vm.WindowTitle + " · ", s.Clipboard);
            Assert.Contains(Loc.Get("strLogReady"), s.Clipboard);
            // IsLogCopied must be false again once the command has finished.
            Assert.False(vm.IsLogCopied);
        });
    }

    [Fact]
    public async Task TheUpdateDialogChecksAndFailsOffline()
    {
        await using var s = await Session.Start(Stage.None);
        await s.Ui(async vm =>
        {
            await vm.ShowUpdateCommand.ExecuteAsync(null);
            // The update server is a refused local port, so the check fails. Only the text before
            // the {0} placeholder is compared.
            var dialog = Assert.IsType<UpdateViewModel>(s.Shown.Single());
            await Session.Until(() => !dialog.IsWorking);
            Assert.StartsWith(Loc.Get("strUpdCheckFailed").Split("{0}")[0], dialog.StatusText);
            Assert.False(vm.IsUpdateAvailable);
        });
    }

    [Fact]
    public async Task TheGapWarningShowsForABackgroundFarBeyondTheStarsOnly()
    {
        await using var s = await Session.Start(Stage.Measured);
        await s.Ui(vm =>
        {
            vm.BackgroundModeIndex = 2;
            vm.BackgroundDistancePc = 1e6;      // ratio ≈ 500 to the farthest star: the flight barely reaches the stars
            Assert.NotEqual("", vm.BackgroundGapWarning);
            // The warning is also written to the log.
            Assert.Contains(vm.LogLines, l => l.EndsWith(vm.BackgroundGapWarning));
            vm.BackgroundDistancePc = 10_000;   // ratio 5: close enough
            Assert.Equal("", vm.BackgroundGapWarning);
        });
    }

    [Theory]
    [InlineData(0, 15.0, 20_000, 3840, 17.0, 100_000, 1920)]   // old shipped defaults are raised
    [InlineData(0, 15.5, 50_000, 2560, 15.5, 50_000, 2560)]    // the user's own values stay
    [InlineData(2, 15.0, 20_000, 3840, 15.0, 20_000, 3840)]    // an upgraded file is not touched again
    public void SettingsUpgradeReplacesOnlyOldDefaults(int version, double mag, int stars, int width,
        double newMag, int newStars, int newWidth)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Session.SettingsFile)!);
        // Writes an old settings file whose height follows the width at 16:9: 3840 gives 2160 and
        // 2560 gives 1440.
        File.WriteAllText(Session.SettingsFile, $$"""
            {"SettingsVersion":{{version}},"MagLimit":{{mag.ToString(CultureInfo.InvariantCulture)}},"MaxStars":{{stars}},"ExportWidth":{{width}},"ExportHeight":{{width * 9 / 16}}}
            """);
        var settings = AppSettings.Load();
        // Every case loads as version 2, and the height still follows the width, so 1920 gives
        // 1080.
        Assert.Equal((newMag, newStars, newWidth, newWidth * 9 / 16, 2), (settings.MagLimit, settings.MaxStars, settings.ExportWidth, settings.ExportHeight, settings.SettingsVersion));
    }
}

/// <summary>
/// Start compares stages with &gt;=, so the declaration order matters and each stage includes all
/// the stages before it.
/// </summary>
enum Stage { None, Loaded, Solved, Catalogued, Starless, Measured }

/// <summary>
/// One run of the program: MainViewModel made as App.xaml.cs makes it, with the program's own services,
/// a TAP stand-in that serves the star field's stars, and test parts for what only WPF provides: the
/// dialogs, one UI thread, theme, clipboard, restarter.
/// </summary>
sealed class Session : SynchronizationContext, IUiDispatcher, IDialogService, IThemeService, IClipboardService,
    IAppRestarter, ISecretStore, IAsyncDisposable
{
    /// <summary>
    /// The field is 240 × 160. Stars lays 24 stars on a 6 × 4 grid 36 pixels apart, nudged by i % 3
    /// and i % 2. For example i = 7 gives (67, 61), G 10.6 and 880 pc, and the distances run from
    /// 40 to 2800 pc.
    /// </summary>
    public const int W = 240, H = 160;

    /// <summary>The field's stars: display position, G magnitude and distance (pc).</summary>
    public static readonly (double X, double Y, double G, double Pc)[] Stars =
        Enumerable.Range(0, 24).Select(i => (30.0 + i % 6 * 36 + i % 3, 24.0 + i / 6 * 36 + i % 2, 9 + i % 5 * 0.8, 40.0 + i * 120)).ToArray();

    /// <summary>Where AppSettings keeps its file; the tests point the user's config folder at a temp one.</summary>
    public static readonly string SettingsFile;

    static Session()
    {
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so settings go to a fresh temp
        // folder. This runs before any Session is made and before SettingsFile is read.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestPaths.NewTempDir());
        SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeepFlight", "settings.json");
        // Requests off this machine go to a closed local port, as if CDS were unreachable.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{LicensingTestKit.ClosedPort()}", BypassOnLocal: true);
    }

    /// <summary>
    /// Each session gets its own folder for the FITS, the catalogue CSVs, the cache and every file
    /// the jobs write.
    /// </summary>
    public readonly string Dir = TestPaths.NewTempDir();
    public string Fits => Path.Combine(Dir, "field.fits");
    public AppSettings Settings { get; }
    public MainViewModel Vm { get; private set; } = null!;
    public readonly Queue<string> Files = new();
    public readonly List<object> Shown = [];
    /// <summary>
    /// StarNetAnswer starts true and LicenseAnswer false, so by default star removal goes ahead and
    /// the licence dialog is declined.
    /// </summary>
    public bool StarNetAnswer = true, LicenseAnswer;
    public string? Language, Clipboard;
    public int Restarts, Saves;

    /// <summary>
    /// Posted callbacks run in order, one at a time, on _thread.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = [];
    private readonly Thread _thread;
    private readonly Dictionary<string, string> _secrets = [];
    private StubServer? _tap;

    private Session()
    {
        // The UI thread loops over the queue forever, and IsBackground keeps that loop from
        // holding the test process open.
        _thread = new Thread(() =>
        {
            // With this context installed on the thread, awaits inside posted callbacks resume
            // through Post, back onto the same queue.
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true };
        _thread.Start();
        // The field's CSV files must exist before StubServer is handed their paths.
        WriteField();
        _tap = new StubServer("tap", Path.Combine(Dir, "gaiadr3.gaia_source.csv"), Path.Combine(Dir, "external.gaiaedr3_distance.csv"));
        // SettingsVersion 2 keeps the settings upgrade from touching these values. The solver and
        // star remover paths point at test stubs.
        Settings = new AppSettings
        {
            AstapPath = TestPaths.Stub("astap"), StarNetPath = TestPaths.Stub("starnet"), MagLimit = 16, TargetText = "",
            LastFolder = "", Language = "en", SettingsVersion = 2,
        };
    }

    public static async Task<Session> Start(Stage stage)
    {
        var s = new Session();
        // The licence and update servers each sit on a refused local port, and each port is found
        // separately.
        var license = new LicenseService(s) { ServerUrl = "http://127.0.0.1:" + LicensingTestKit.ClosedPort() };
        var updates = new UpdateService("http://127.0.0.1:" + LicensingTestKit.ClosedPort() + "/updates");
        var urls = new LicensingTestKit.NoUrlLauncher();
        // Catalogue answers come from this session's StubServer and are cached in the session
        // folder.
        var gaia = new GaiaTapClient { Endpoint = s._tap!.Endpoint, CacheDirectory = Path.Combine(s.Dir, "cache") };
        await s.Ui(async vm =>
        {
            // The view model is built inside the first posted callback so it belongs to the UI
            // thread. The callback's vm argument is still null at this point, which is why s.Vm is
            // used.
            s.Vm = new MainViewModel(s.Settings, gaia, license, updates, s, s, s, s,
                () => new LicenseViewModel(license, urls), () => new UpdateViewModel(updates, s.Settings, urls),
                () => new LanguageViewModel(), s, new MediaFoundationEncoderService(), urls);
            // Each stage awaits the one before it, and opening takes the FITS from the Files
            // queue.
            if (stage >= Stage.Loaded) { s.Files.Enqueue(s.Fits); await s.Vm.OpenImageCommand.ExecuteAsync(null); }
            if (stage >= Stage.Solved) await s.Vm.SolveCommand.ExecuteAsync(null);
            if (stage >= Stage.Catalogued) await s.Vm.QueryGaiaCommand.ExecuteAsync(null);
            if (stage >= Stage.Starless) await s.Vm.RunStarNetCommand.ExecuteAsync(null);
            if (stage >= Stage.Measured) await s.Vm.MeasurePhotometryCommand.ExecuteAsync(null);
        });
        return s;
    }

    /// <summary>Runs on the UI thread, as the window's bindings and commands do.</summary>
    public Task Ui(Action<MainViewModel> action) => Ui(vm => { action(vm); return Task.FromResult(0); });
    public Task Ui(Func<MainViewModel, Task> action) => Ui(async vm => { await action(vm); return 0; });
    public Task<T> Ui<T>(Func<MainViewModel, T> get) => Ui(vm => Task.FromResult(get(vm)));
    /// <summary>
    /// Every overload ends here. The action runs as a posted callback, and its result or exception
    /// completes the returned task, so a failed assertion on the UI thread fails the awaiting test.
    /// </summary>
    public Task<T> Ui<T>(Func<MainViewModel, Task<T>> action)
    {
        var done = new TaskCompletionSource<T>();
        Post(async () =>
        {
            try { done.SetResult(await action(Vm)); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Exports the first 0.4 s of the flight at 10 fps (5 frames) through the export panel.</summary>
    public Task Export(string codec, int width, int height) => Ui(async vm =>
    {
        vm.ExportCodec = Enum.Parse<SelleLio.Core.Export.VideoCodec>(codec);
        (vm.ExportWidth, vm.ExportHeight, vm.PathFps, vm.ExportTo) = (width, height, 10, 0.4);
        await vm.StartExportCommand.ExecuteAsync(null);
    });

    /// <summary>Waits on the UI thread, letting posted work run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // When called from the UI thread, each Task.Delay resumes through Post, so queued work
        // runs between the 10 ms polls. After 30 s it throws TimeoutException.
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(10))
            if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
    }

    /// <summary>
    /// Once the server is disposed, later catalogue requests cannot reach it, which forces the
    /// cache to be used.
    /// </summary>
    public void StopTap() { _tap?.Dispose(); _tap = null; }

    // The UI thread stays: delayed saves may still post to it.
    public ValueTask DisposeAsync()
    {
        StopTap();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The star field as a FITS (row 1 at the bottom) with target and optics in its header, and the TAP
    /// tables of its stars, placed on the sky by the solution the ASTAP stand-in will give for it.
    /// </summary>
    private void WriteField()
    {
        const double ra = 279.234733, dec = 38.783689;
        double deg = Optics.PixelScaleArcsec(500, 5) / 3600;
        // The solution is centred at (120.5, 80.5) in 1-based FITS pixels, with RA growing to the
        // left because CD1_1 is negative.
        var wcs = Wcs.FromHeader(FitsHeader.ParseText(Cards(("CTYPE1", "'RA---TAN'"), ("CTYPE2", "'DEC--TAN'"),
            ("CRVAL1", Num(ra)), ("CRVAL2", Num(dec)), ("CRPIX1", Num((W + 1) / 2.0)), ("CRPIX2", Num((H + 1) / 2.0)),
            ("CD1_1", Num(-deg)), ("CD1_2", "0"), ("CD2_1", "0"), ("CD2_2", Num(deg)))));
        var data = new float[W * H];
        // The fixed seed makes the background noise, from 0.05 to 0.054, the same on every run.
        var noise = new Random(3);
        for (int i = 0; i < data.Length; i++) data[i] = 0.05f + 0.004f * (float)noise.NextDouble();
        var gaia = new StringBuilder("source_id,ra,dec,pmra,pmdec,phot_g_mean_mag,bp_rp\n");
        var dist = new StringBuilder("source_id,r_med_geo,r_lo_geo,r_hi_geo,r_med_photogeo,flag\n");
        for (int n = 0; n < Stars.Length; n++)
        {
            var (x, y, g, pc) = Stars[n];
            // Display (x, y) is FITS pixel (x + 0.5, H - y + 0.5); data row r holds FITS row r + 1.
            double fx = x - 0.5, fy = H - y - 0.5;
            // Brightness is 0.6 at G 9 and falls by a factor of 10^-0.4 per magnitude fainter, so
            // G 10.6 gives about 0.14.
            float amp = (float)(0.6 * Math.Pow(10, -0.4 * (g - 9)));
            // An 11 × 11 box around the centre gets a Gaussian exp(-d²/2.5). For star 0, fy = 160
            // - 24 - 0.5 = 135.5, so rows 130 to 140 are filled.
            for (int r = (int)fy - 5; r <= (int)fy + 5; r++)
            for (int c = (int)fx - 5; c <= (int)fx + 5; c++)
                data[r * W + c] += amp * (float)Math.Exp(-((c - fx) * (c - fx) + (r - fy) * (r - fy)) / 2.5);
            // Each star's sky position comes from the same WCS, so solving and querying put it
            // back on the pixel where it was drawn.
            var (sra, sdec) = wcs.PixelToSky(x + 0.5, H - y + 0.5);
            // Ids start at 1001 and join the two tables. Proper motions are zero, and BP−RP cycles
            // from 0.5 to 1.7 in steps of 0.4.
            gaia.Append(CultureInfo.InvariantCulture, $"{1001 + n},{sra:R},{sdec:R},0,0,{g:R},{0.5 + n % 4 * 0.4:R}\n");
            // The distance bounds are ±10 % of the median.
            dist.Append(CultureInfo.InvariantCulture, $"{1001 + n},{pc:R},{pc * 0.9:R},{pc * 1.1:R},{pc:R},10\n");
        }
        File.WriteAllText(Path.Combine(Dir, "gaiadr3.gaia_source.csv"), gaia.ToString());
        File.WriteAllText(Path.Combine(Dir, "external.gaiaedr3_distance.csv"), dist.ToString());

        var header = Cards(("SIMPLE", "T"), ("BITPIX", "-32"), ("NAXIS", "2"), ("NAXIS1", Num(W)), ("NAXIS2", Num(H)),
            ("OBJECT", "'Vega'"), ("OBJCTRA", "'18 36 56.336'"), ("OBJCTDEC", "'+38 47 01.28'"),
            ("FOCALLEN", "500"), ("XPIXSZ", "5"));
        using var file = File.Create(Fits);
        // FITS blocks are 2880 bytes. The 11 cards of 80 characters make 880 bytes, which are
        // space-padded to one block.
        file.Write(Encoding.ASCII.GetBytes(header.PadRight((header.Length + 2879) / 2880 * 2880)));
        // 38 400 floats take 153 600 bytes, rounded up to 54 blocks of zero-filled space, 155 520
        // bytes.
        var bytes = new byte[(data.Length * 4 + 2879) / 2880 * 2880];
        // BITPIX -32 means big-endian IEEE single floats.
        for (int i = 0; i < data.Length; i++)
            System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(bytes.AsSpan(i * 4), data[i]);
        file.Write(bytes);
    }

    /// <summary>
    /// "R" gives a round-trip representation with a decimal point, whatever the current culture.
    /// </summary>
    private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>A FITS header as text: 80-column cards closed by END.</summary>
    private static string Cards(params (string Key, string Value)[] cards) =>
        string.Concat(cards.Select(c => (c.Key.PadRight(8) + "= " + (c.Value.StartsWith('\'') ? c.Value : c.Value.PadLeft(20))).PadRight(80)))
        + "END".PadRight(80);

    // ---- the UI thread ----
    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
    /// <summary>
    /// Only code running on the queue thread counts as being on the UI thread.
    /// </summary>
    public bool CheckAccess() => Thread.CurrentThread == _thread;
    public void Post(Action action) => Post(_ => action(), null);

    // ---- dialogs: the file the user picks and the answers given ----
    public bool IsMainWindowFree => true;
    /// <summary>
    /// An empty Files queue answers null, as a cancelled dialog would.
    /// </summary>
    public Task<string?> OpenFileAsync(string filter, string? initialDirectory = null, string? title = null) =>
        Task.FromResult(Files.TryDequeue(out var f) ? f : null);
    public Task<string?> SaveFileAsync(string filter, string fileName, string defaultExt, string? initialDirectory = null, string? title = null)
    {
        Saves++;
        // Every save goes to Dir/flight plus the default extension, and Saves counts how often the
        // dialog was reached.
        return Task.FromResult<string?>(Path.Combine(Dir, "flight" + defaultExt));
    }
    public Task<bool> ShowLicenseAsync(LicenseViewModel viewModel) { Shown.Add(viewModel); return Task.FromResult(LicenseAnswer); }
    public Task ShowUpdatesAsync(UpdateViewModel viewModel) { Shown.Add(viewModel); return Task.CompletedTask; }
    public Task<bool> ShowStarNetLicenseAsync(StarNetLicenseInfo info) => Task.FromResult(StarNetAnswer);
    public Task<bool> ShowLanguageAsync(LanguageViewModel viewModel)
    {
        // A null Language means the dialog was cancelled. Otherwise the set language becomes the
        // dialog's choice.
        if (Language is not null) viewModel.Language = Language;
        return Task.FromResult(Language is not null);
    }

    // ---- theme, clipboard, restarter, licence store ----
    public void Apply(bool light) { }
    /// <summary>
    /// The copy is always reported as done.
    /// </summary>
    public Task<bool> SetTextAsync(string text) { Clipboard = text; return Task.FromResult(true); }
    public void Restart() => Restarts++;
    /// <summary>
    /// The same in-memory licence store as MemorySecretStore: null comes back for names never
    /// written.
    /// </summary>
    public string? Read(string name) => _secrets.GetValueOrDefault(name);
    public void Write(string name, string value) => _secrets[name] = value;
    public void Delete(string name) => _secrets.Remove(name);
}
