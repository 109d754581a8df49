/*
 * Static option lists for pickers, with one label list paired by index to a private value array;
 * name sets built with nameof; and small record types, including a resolution preset that derives
 * a display label and an aspect ratio.
 */
using SelleLio.Core.Scene;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

/// <summary>Feature part of the MainViewModel partial class.
/// Gathers choices, constants and helper records.
/// </summary>
public sealed partial class MainViewModel
{
    // ───── Choices ─────
    public static IReadOnlyList<StarNetArgStyle> ArgStyles { get; } = Enum.GetValues<StarNetArgStyle>();

    /// <summary>
    /// Paired by index with RenderScaleValues: index 1, "1/4", maps to 0.25, so any change to one
    /// list needs the same change in the other.
    /// </summary>
    public static IReadOnlyList<string> RenderScales { get; } = ["1/8", "1/4", "1/2", "1/1"];
    // Scale factors in the same order as RenderScales
    private static readonly double[] RenderScaleValues = [0.125, 0.25, 0.5, 1.0];

    public static IReadOnlyList<double> FrameRates { get; } = [15, 24, 25, 30, 50, 60];

    // ───── Status display ─────
    private static readonly HashSet<string> StatusTriggers = new()
    {
        nameof(AstapPath), nameof(StarNetPath), nameof(Image), nameof(Wcs), nameof(OverlayStars),
        nameof(Starless), nameof(Photometry), nameof(SceneInfo), nameof(TimelineInfo), nameof(PathInfo),
    };

    /// <summary>
    /// Built with nameof, as StatusTriggers is, so renaming a property updates these entries at
    /// compile time.
    /// </summary>
    private static readonly string[] StatusNames =
    [
        nameof(IsToolsDone), nameof(ToolsWarning), nameof(ToolsSummary), nameof(IsImageDone),
        nameof(IsSolveDone), nameof(IsCatalogDone), nameof(IsStarlessDone), nameof(IsPhotometryDone),
        nameof(IsPrepareDone), nameof(IsSceneDone), nameof(IsCameraDone), nameof(IsSceneTabDone),
    ];

    // ───── Helper records ─────
    private sealed record OverlayJob(CameraPath Path, FlightOverlayOptions Options, double PixelScale, string TargetName);

    public sealed record ResolutionPreset(string Name, int Width, int Height)
    {
        /// <summary>
        /// For ("HD", 1920, 1080) this gives "HD  (1920 × 1080)", with two spaces before the
        /// bracket.
        /// </summary>
        public string DisplayName => $"{Name}  ({Width} × {Height})";
        /// <summary>
        /// The cast gives floating division: 1920/1080 gives about 1.778, not 1; a Height of 0
        /// gives Infinity or NaN rather than an exception.
        /// </summary>
        public double AspectRatio => (double)Width / Height;
    }
}
