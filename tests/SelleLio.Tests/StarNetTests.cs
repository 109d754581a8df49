using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;
using SelleLio.Core.StarRemoval;

namespace SelleLio.Tests;

public class StarNetTests
{
    static readonly (int x, int y)[] Stars = [(20, 20), (60, 25), (35, 70), (80, 85)];

    /// <summary>A 100 x 100 mono frame: a sky ramp with four small bright stars.</summary>
    static AstroImage Frame(out float[] sky)
    {
        const int n = 100;
        sky = new float[n * n];
        var plane = new float[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            // The sky is a ramp from 0.05 at the top left to 0.248 at the bottom right, kept
            // separately so the starless output can be compared with it.
            sky[y * n + x] = 0.05f + 0.001f * (x + y);
            // Each star is a Gaussian with peak 0.6 and sigma 1 px, added to the sky.
            plane[y * n + x] = sky[y * n + x]
                + Stars.Sum(s => 0.6f * MathF.Exp(-((x - s.x) * (x - s.x) + (y - s.y) * (y - s.y)) / 2f));
        }
        return new AstroImage(Path.Combine(TestPaths.NewTempDir(), "frame.fits"), n, n, [plane]);
    }

    [Fact]
    public async Task RunRemovesTheStarsAndKeepsTheSky()
    {
        var image = Frame(out var sky);

        var r = await StarNetRunner.RunAsync(image, new StarNetOptions { ExePath = TestPaths.Stub("starnet") });

        Assert.Equal(StarNetArgStyle.Named, r.UsedStyle);
        var starless = r.Starless.Planes[0];
        // At each star centre the starless value must be back within 0.01 of the sky beneath it.
        foreach (var (x, y) in Stars)
            Assert.InRange(starless[y * 100 + x] - sky[y * 100 + x], -0.01f, 0.01f);
        // Away from the stars, and from the frame's edge where the stand-in's filter window is cut off.
        for (int y = 4; y < 96; y++)
        for (int x = 4; x < 96; x++)
            if (Stars.All(s => Math.Abs(s.x - x) > 8 || Math.Abs(s.y - y) > 8))
                Assert.InRange(starless[y * 100 + x] - sky[y * 100 + x], -0.001f, 0.001f);
    }

    [Fact]
    public async Task ProgramThatWritesNothingGivesTheNoResultError()
    {
        // The stand-in refuses a stride of 0 in both forms and writes no output.
        var options = new StarNetOptions { ExePath = TestPaths.Stub("starnet"), Stride = 0 };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => StarNetRunner.RunAsync(Frame(out _), options));

        Assert.Equal(Loc.Get("strErrStarNetNoResult"), ex.Message);
    }

    [Fact]
    public void ConformRefusesASizeMismatch()
    {
        var original = new AstroImage("a.tif", 4, 2, [new float[8]]);
        // Both images hold 8 pixels, so the refusal comes from 4×2 against 2×4, not from the
        // buffer length.
        var raw = new AstroImage("b.tif", 2, 4, [new float[8]]);

        Assert.Throws<InvalidDataException>(() => StarNetRunner.Conform(original, raw, null));
    }

    [Fact]
    public void ConformMapsAMonoResultOntoEveryChannelOfAnRgbOriginalAndUndoesTheStretch()
    {
        var original = new AstroImage("a.tif", 2, 1, [[0.1f, 0.2f], [0.1f, 0.2f], [0.1f, 0.2f]]) { Rotation = 1 };
        var stretch = MtfStretch.FromMedian(0.1, 0.25);
        // The raw result holds the stretched values of 0.3 and 0.6, the form in which a stretched
        // input comes back from the program.
        var raw = new AstroImage("b.tif", 2, 1, [[stretch.Forward(0.3f), stretch.Forward(0.6f)]]);

        // Conform inverts the stretch, copies the single plane to all three channels and keeps the
        // original's Rotation.
        var result = StarNetRunner.Conform(original, raw, stretch);

        Assert.Equal(3, result.Channels);
        Assert.Equal(1, result.Rotation);
        foreach (var plane in result.Planes)
        {
            Assert.Equal(0.3f, plane[0], 1e-4f);
            Assert.Equal(0.6f, plane[1], 1e-4f);
        }
    }

    [Fact]
    public void ChangedLicenseTextGivesNewIdAndNoFileHasItsOwn()
    {
        string dir = TestPaths.NewTempDir();
        string exe = Path.Combine(dir, "starnet2");
        File.WriteAllText(exe, "");
        // With no licence file beside the executable, the Id is still non-empty and differs from
        // the Id once a text exists.
        var none = StarNetLicense.Read(exe);
        // CRLF here and LF below give the same Id, so line endings do not enter it; the "Version
        // 2.0" line supplies Revision.
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Terms\r\nVersion 2.0\r\n");
        var first = StarNetLicense.Read(exe);
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Terms\nVersion 2.0\n");
        var sameText = StarNetLicense.Read(exe);
        File.WriteAllText(Path.Combine(dir, "LICENSE.txt"), "Other terms\nVersion 2.1\n");
        var changed = StarNetLicense.Read(exe);

        Assert.False(none.HasText);
        Assert.False(string.IsNullOrEmpty(none.Id));
        Assert.Equal("2.0", first.Revision);
        Assert.Equal(first.Id, sameText.Id);
        Assert.NotEqual(first.Id, changed.Id);
        Assert.NotEqual(none.Id, first.Id);
    }
}
