using SelleLio.Core.Astrometry;
using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;

namespace SelleLio.Tests;

public class SolveTests
{
    /// <summary>
    /// This is an expression-bodied property, so each read builds a new options object, and the
    /// with copy in the last test leaves the other tests' options unchanged.
    /// </summary>
    static AstapOptions Hinted => new()
    {
        AstapPath = TestPaths.Stub("astap"), FieldHeightDeg = 2, RaHintDeg = 150, DecHintDeg = 20,
    };

    /// <summary>A 200 x 160 mono frame with 40 round stars on a flat sky.</summary>
    static AstroImage StarField(string sourcePath)
    {
        const int w = 200, h = 160;
        var plane = new float[w * h];
        var rng = new Random(7);
        for (int i = 0; i < plane.Length; i++) plane[i] = 0.1f + 0.002f * (float)rng.NextDouble();
        for (int s = 0; s < 40; s++)
        {
            // Stars sit on an 8×5 grid, 24 px by 30 px apart, with up to 1 px of jitter. The last
            // lies near (184, 136), so its ±6 px stamp stays inside 200×160.
            double sx = 15 + (s % 8) * 24 + rng.NextDouble(), sy = 15 + (s / 8) * 30 + rng.NextDouble();
            for (int y = (int)sy - 6; y <= (int)sy + 6; y++)
            for (int x = (int)sx - 6; x <= (int)sx + 6; x++)
                plane[y * w + x] += (float)(0.5 * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / 4.0));
        }
        return new AstroImage(sourcePath, w, h, [plane]);
    }

    [Fact]
    public async Task SolveWithHintGivesWcsCentredOnItNextToTheImage()
    {
        string fits = Path.Combine(TestPaths.NewTempDir(), "m42.fits");
        StarFieldImage.WriteFits(fits, 300, 200, [], fitsRow1AtTop: false);

        var r = await AstapSolver.SolveAsync(fits, Hinted);

        Assert.True(r.Solved, r.Message);
        Assert.Equal(150, r.Wcs!.CrVal1, 6);
        Assert.Equal(20, r.Wcs.CrVal2, 6);
        // The hint's 2° field height over the 200 px image height gives 7200 / 200 = 36″ per
        // pixel.
        Assert.Equal(2 * 3600.0 / 200, r.Wcs.PixelScaleArcsec, 6);
        Assert.Equal(Path.ChangeExtension(fits, ".wcs"), r.WcsFile);
        Assert.Equal(r.WcsFile, AstapSolver.FindExistingWcs(fits));
    }

    [Fact]
    public async Task ImageTheSolverCannotReadIsSolvedThroughTheStarFieldHelper()
    {
        string tif = Path.Combine(TestPaths.NewTempDir(), "stack.tif");
        var image = StarField(tif);
        TiffWriter.Write16(tif, image);

        var direct = await AstapSolver.SolveAsync(tif, Hinted);
        var helper = await AstapSolver.SolveStarFieldAsync(image, Hinted);

        Assert.False(direct.Solved);
        Assert.Equal(1, direct.ExitCode);
        Assert.True(helper.Solved, helper.Message);
        Assert.Equal(160, helper.Wcs!.ImageHeight);
        Assert.Equal(Path.ChangeExtension(tif, ".wcs"), helper.WcsFile);
    }

    [Fact]
    public async Task MissingSolverGivesAFailedResultNamingThePath()
    {
        string exe = Path.Combine(TestPaths.NewTempDir(), "astap_cli");

        var r = await AstapSolver.SolveAsync(Path.Combine(TestPaths.RepoRoot, "README.md"), Hinted with { AstapPath = exe });

        Assert.False(r.Solved);
        // With the executable absent, the result carries exit code −1 and a localised message
        // naming the path tried.
        Assert.Equal(-1, r.ExitCode);
        Assert.Equal(Loc.Format("strAstapNotFoundPath", exe), r.Message);
    }
}
