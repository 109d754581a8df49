/*
 * Builds a small star scene and a straight camera flight, then checks rendering, camera-path
 * interpolation, path rotation and flight telemetry. FlightOverlayTextTests checks how speeds and
 * distances are written under a fixed culture. SmallScene and Flight are shared helpers, and each
 * test builds its own scene, so no test sees another's changes.
 */
using System.Globalization;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.Localization.Generated;
using SelleLio.Core.Scene;

namespace SelleLio.Tests;

public class SceneTests
{
    /// <summary>
    /// A 64×48 mono scene: a dim floor with a bright 8×8 square at the centre, and stars at
    /// 10, 100 and 1000 pc (depths 3.16, 10, 31.6 at gamma 0.5); background at 2000 pc.
    /// </summary>
    internal static StarScene SmallScene()
    {
        const int w = 64, h = 48;
        var plane = new float[w * h];
        // The square covers pixels whose centre lies within 4 of (32, 24): columns 28..35 and rows
        // 20..27, 8 px each way.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                plane[y * w + x] = Math.Abs(x + 0.5 - w / 2.0) < 4 && Math.Abs(y + 0.5 - h / 2.0) < 4 ? 0.8f : 0.05f;
        var image = new AstroImage("scene.fits", w, h, [plane]);
        SceneStar[] stars =
        [
            new(10, 10, 10, [0.5]),
            new(50, 12, 100, [0.5]),
            new(20, 40, 1000, [0.5]),
        ];
        // The summary's depths are the square roots of the distances, so the background at 2000 pc
        // lies at depth ≈ 44.7.
        return StarScene.Create(new BackgroundPyramid(image), stars, 2, new DepthOptions { BackgroundDistancePc = 2000 });
    }

    /// <summary>A flight from T = 0 to half the background depth over <paramref name="seconds"/>.</summary>
    internal static CameraPath Flight(double seconds, double travel = 0.5) => new()
    {
        Keyframes =
        [
            new Keyframe { Duration = 0, TargetX = 32, TargetY = 24 },
            new Keyframe { Duration = seconds, Travel = travel, TargetX = 32, TargetY = 24, Easing = Easing.Linear },
        ],
    };

    [Fact]
    public void StarsPassInDistanceOrderAndTheBackgroundMagnifies()
    {
        var scene = SmallScene();
        var bare = new RenderOptions { DrawStars = false };
        int SquareWidth(double t)
        {
            var r = SceneRenderer.Render(scene, new Camera(t), 1.0, bare);
            // Row 24 crosses the square, and the 0.4 threshold separates the square's 0.8 from the
            // 0.05 floor.
            return Enumerable.Range(0, r.Width).Count(x => r.Planes[0][24 * r.Width + x] > 0.4f);
        }

        // With star depths 3.16, 10 and 31.6, a camera at T = 5 has passed one star, at 20 two,
        // and at 40 all three, while still short of the background at 44.7.
        int[] visible = new[] { 0, 5, 20, 40 }.Select(t => SceneRenderer.Render(scene, new Camera(t), 1.0).VisibleStars).ToArray();
        Assert.Equal(new[] { 3, 2, 1, 0 }, visible);
        Assert.Equal(1, scene.PassedCount(5));
        // Half way to the background plane it shows twice as large.
        Assert.Equal(8, SquareWidth(0));
        // At half depth the 8 px square doubles to 16 px; the range allows one pixel either way
        // for resampling.
        Assert.InRange(SquareWidth(scene.BackgroundDepth / 2), 15, 17);
    }

    [Fact]
    public void EvaluateHoldsEasesCurvesAndTravelsGeometrically()
    {
        var path = new CameraPath
        {
            GeometricTravel = true,
            Keyframes =
            [
                new Keyframe { Duration = 1, Travel = 0, TargetX = 0 },
                new Keyframe { Duration = 2, Travel = 0.9, TargetX = 10, Easing = Easing.Linear },
                new Keyframe { Duration = 2, Travel = 0.9, TargetX = 10, CurveY = 5, Easing = Easing.EaseIn },
            ],
        };
        // Before the first keyframe's time the first state holds.
        Assert.Equal(path.Keyframes[0].State, path.Evaluate(0.5));
        // Geometric travel: the remainder shrinks by a constant ratio.
        var mid = path.Evaluate(2);
        // Keyframes sit at T = 1, 3 and 5, so T = 2 is halfway through the second segment. The
        // remainder 1 − Travel shrinks from 1 to √0.1 ≈ 0.316 rather than to 0.55, giving Travel ≈
        // 0.684.
        Assert.Equal(1 - Math.Sqrt(0.1), mid.Travel, 9);
        Assert.Equal(5, mid.TargetX, 9);
        // The eased curved segment: at its middle w = 0.125, off the straight chord towards the control point.
        var curved = path.Evaluate(4);
        // Halfway through the third segment (T = 3..5) the eased weight is 0.125. The expected Y
        // is the quadratic Bézier term 2(1−w)w times a control offset of 10, twice CurveY, so the
        // curve would reach CurveY at w = 0.5. X stays at 10 because both ends are at 10.
        Assert.Equal(2 * 0.875 * 0.125 * 10, curved.TargetY, 9);
        Assert.Equal(10, curved.TargetX, 9);
        Assert.Equal(path.Keyframes[^1].State, path.Evaluate(99));

        path.GeometricTravel = false;
        // Linear travel over the same segment is simply halfway between 0 and 0.9.
        Assert.Equal(0.45, path.Evaluate(2).Travel, 9);
    }

    [Fact]
    public void RotateTurnsTargetsOffsetsAndCurvesAndCountsTheTurns()
    {
        var path = new CameraPath { Keyframes = [new Keyframe { TargetX = 10, TargetY = 20, OffsetX = 0.1, CurveX = 3 }] };
        // A quarter turn of a 100×50 image sends (x, y) to (50 − y, x), so (10, 20) becomes (30,
        // 10), and the curve (3, 0) turns to (0, 3).
        path.Rotate(1, 100, 50);
        var k = path.Keyframes[0];
        Assert.Equal((30.0, 10.0), (k.TargetX, k.TargetY));
        // The offset is a fraction of the width, which is 50 after the turn.
        Assert.Equal(0.2, k.OffsetY, 9);
        Assert.Equal((0.0, 3.0), (k.CurveX, k.CurveY));
        Assert.Equal(1, path.Rotation);
        // Three more turns, given the turned image's 50×100 size, make four in all, so the target
        // returns to (10, 20) and Rotation wraps to 0.
        path.Rotate(3, 50, 100);
        Assert.Equal((10.0, 20.0, 0), (path.Keyframes[0].TargetX, path.Keyframes[0].TargetY, path.Rotation));
    }

    [Fact]
    public void TelemetryTravelsAlongTheAxisAndStopsOnHolds()
    {
        var scene = SmallScene();
        var path = Flight(1);
        // This keyframe holds Travel at 0.5 from T = 1 to 2, a hold with no motion.
        path.Keyframes.Add(new Keyframe { Duration = 1, Travel = 0.5, TargetX = 32, TargetY = 24 });
        var telemetry = new FlightTelemetry(scene, path, 1.0, includeOrbit: true);
        var options = new FlightOverlayOptions { SmoothingSeconds = 0.2 };

        // Half of depth 44.7 maps back to 500 pc under the square-root depth rule.
        var end = telemetry.Sample(2, options);
        Assert.Equal(scene.DistanceOf(scene.BackgroundDepth / 2), end.FromEarthPc, 6);
        // The flight starts at Earth and moves only outward, so the distance travelled equals the
        // distance from Earth.
        Assert.Equal(end.FromEarthPc, end.TraveledPc, 3);
        Assert.True(telemetry.Sample(0.5, options).SpeedPcPerSecond > 0);
        // T = 1.6 lies more than the 0.2 s smoothing window inside the hold, so no motion from the
        // first segment leaks into the speed.
        Assert.Equal(0, telemetry.Sample(1.6, options).SpeedPcPerSecond, 9);
    }
}

/// <summary>
/// Joins the collection that runs without parallelism, because these tests change the process
/// culture.
/// </summary>
[Collection(CultureCollection.Name)]
public class FlightOverlayTextTests
{
    /// <summary>
    /// 5,000 c stays plain because it is below ten thousand. 9.96·10⁵ rounds to 10.0·10⁵ at one
    /// decimal and is written renormalised as 1.0 · 10⁶.
    /// </summary>
    [Theory]
    [InlineData(5000, "5,000 c")]
    [InlineData(1.5e6, "1.5 · 10⁶ c")]
    [InlineData(9.96e5, "1.0 · 10⁶ c")]
    public void SpeedInCUsesASuperscriptExponentFromTenThousand(double multipleOfC, string expected)
    {
        // en-US fixes the comma grouping and dot decimal in the expected text; the finally block
        // restores the culture for later tests.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            // c is one light year per year, so a multiple of c in pc/s is that multiple divided by
            // light years per parsec times seconds per year.
            double pcPerSecond = multipleOfC / (FlightTelemetry.LightYearsPerParsec * FlightTelemetry.SecondsPerYear);
            Assert.Equal(expected, FlightOverlayText.SpeedC(pcPerSecond));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    [Fact]
    public void DistancesBelowATenthOfALightYearSwitchToAu()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            // 0.01 pc is about 0.033 ly, under a tenth of a light year, so it is shown as 0.01 ×
            // 206,265 ≈ 2,063 AU. 1 pc asked for in light years gives 3.26.
            Assert.Equal("2,063 " + Loc.Get(S.strUnitAu), FlightOverlayText.Distance(0.01, OverlayDistanceUnit.Parsec));
            Assert.Equal("10.0 pc", FlightOverlayText.Distance(10, OverlayDistanceUnit.Parsec));
            Assert.Equal("3.26 " + Loc.Get(S.strUnitLy), FlightOverlayText.Distance(1, OverlayDistanceUnit.LightYears));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
