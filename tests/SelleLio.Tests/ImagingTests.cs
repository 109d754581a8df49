/*
 * Tests image loading and geometry. FITS files come from StarFieldImage.WriteFits or are built
 * byte by byte in WriteRgbFits; a TIFF is written and read back. Rotation and display-to-FITS
 * mapping are checked against ImageRotation.Forward and a Wcs, and AutoStretch, MtfStretch,
 * BackgroundTone and FitsHeader parsing are checked with small worked values. Brightest locates a
 * star's peak so positions can be compared after flips and rotations.
 */
using System.Buffers.Binary;
using System.Text;
using SelleLio.Core.Astrometry;
using SelleLio.Core.Imaging;
using static SelleLio.Core.Astrometry.StarFieldImage;

namespace SelleLio.Tests;

public class ImagingTests
{
    const int W = 120, H = 80;
    /// <summary>
    /// X and Y are top-down pixel positions, as Brightest compares them with the row-major planes.
    /// </summary>
    static readonly DetectedStar[] Stars = [new(30, 20, 5000), new(90, 60, 3000), new(15, 70, 2000)];

    static string WriteStarField(bool fitsRow1AtTop)
    {
        string path = Path.Combine(TestPaths.NewTempDir(), "field.fits");
        WriteFits(path, W, H, Stars, fitsRow1AtTop);
        return path;
    }

    /// <summary>
    /// Scans a (2r+1)-square window clipped to the image and keeps the first pixel strictly
    /// brighter than the best so far. It starts from the centre, so a flat window gives the centre
    /// back.
    /// </summary>
    static (int X, int Y) Brightest(AstroImage img, int cx, int cy, int r)
    {
        (int, int) best = (cx, cy);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(img.Height - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(img.Width - 1, cx + r); x++)
                if (img.Planes[0][y * img.Width + x] > img.Planes[0][best.Item2 * img.Width + best.Item1]) best = (x, y);
        return best;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OpenFitsPutsTheStarsWhereTheyWereDrawn(bool fitsRow1AtTop)
    {
        var img = ImageLoader.Load(WriteStarField(fitsRow1AtTop));

        Assert.Equal((W, H, 1), (img.Width, img.Height, img.Channels));
        Assert.Equal(W, img.Header!.GetInt("NAXIS1"));
        // Both file orders must load with this flag false, while a TIFF loads with it true.
        Assert.False(img.FitsRow1AtTop);
        float background = img.Planes[0][0];
        foreach (var s in Stars)
        {
            // FITS row 1 is the bottom row, so a file written top row first loads mirrored.
            int y = fitsRow1AtTop ? H - 1 - (int)s.Y : (int)s.Y;
            Assert.Equal(((int)s.X, y), Brightest(img, (int)s.X, y, 4));
            // The peak must stand at least 0.003 above the corner pixel, which is taken as
            // background.
            Assert.True(img.Planes[0][y * W + (int)s.X] > background + 0.003);
        }
    }

    [Fact]
    public void ColourTiffReadsBackWithinOne16BitStep()
    {
        // A fixed seed keeps the 35 random samples per channel the same on every run.
        var rng = new Random(3);
        var planes = Enumerable.Range(0, 3).Select(_ => Enumerable.Range(0, 35).Select(_ => (float)rng.NextDouble()).ToArray()).ToArray();
        string path = Path.Combine(TestPaths.NewTempDir(), "rgb.tif");
        TiffWriter.Write16(path, new AstroImage("x", 7, 5, planes));

        var back = ImageLoader.Load(path);

        Assert.Equal((7, 5, 3, true), (back.Width, back.Height, back.Channels, back.FitsRow1AtTop));
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < 35; i++)
                Assert.InRange(back.Planes[c][i] - planes[c][i], -1f / 65535, 1f / 65535);
    }

    [Theory]
    [InlineData(8, 2.0, 10.0, 200, (10 + 2.0 * 200) / 255)]
    [InlineData(32, 1.0, 2147483648.0, 0, 2147483648.0 / 4294967295)]
    [InlineData(-32, 1.0, 0.0, 0.25, 0.25)]
    [InlineData(-64, 1.0, 0.0, 0.75, 0.75)]
    public void FitsSamplesAreScaledByTheirTypeAndBzeroBscale(int bitpix, double bscale, double bzero, double raw, double expected)
    {
        string path = Path.Combine(TestPaths.NewTempDir(), "t.fit");
        WriteRgbFits(path, bitpix, bscale, bzero, raw);

        var img = ImageLoader.Load(path);

        Assert.Equal((2, 2, 3), (img.Width, img.Height, img.Channels));
        // Only the first pixel of the file's first row holds raw; it lands bottom-left.
        Assert.Equal(expected, img.Planes[0][2], 6);
        // DATE-OBS carries no zone and must load as UTC.
        Assert.Equal(new DateTime(2024, 3, 1, 21, 4, 5, DateTimeKind.Utc), img.DateObs);
        Assert.Equal(DateTimeKind.Utc, img.DateObs!.Value.Kind);
    }

    /// <summary>
    /// Builds a 2 × 2 × 3 file. Each header card is padded to 80 characters and the header to one
    /// 2880-byte block. The 12 big-endian samples follow, and only the first holds raw.
    /// </summary>
    static void WriteRgbFits(string path, int bitpix, double bscale, double bzero, double raw)
    {
        // Values are right-aligned in 20 characters after "KEY     = ", so they end in column 30,
        // the FITS fixed format.
        string[] cards = ["SIMPLE  =                    T", $"BITPIX  = {bitpix,20}", "NAXIS   =                    3",
            "NAXIS1  =                    2", "NAXIS2  =                    2", "NAXIS3  =                    3",
            $"BSCALE  = {bscale,20:R}", $"BZERO   = {bzero,20:R}", "DATE-OBS= '2024-03-01T21:04:05' / UTC", "END"];
        var head = string.Concat(cards.Select(c => c.PadRight(80)));
        var bytes = new List<byte>(Encoding.ASCII.GetBytes(head.PadRight(2880)));
        int size = Math.Abs(bitpix) / 8;
        for (int k = 0; k < 12; k++)
        {
            var b = new byte[size];
            double v = k == 0 ? raw : 0;
            switch (bitpix)
            {
                case 8: b[0] = (byte)v; break;
                case 32: BinaryPrimitives.WriteInt32BigEndian(b, (int)v); break;
                case -32: BinaryPrimitives.WriteSingleBigEndian(b, (float)v); break;
                // The default case covers BITPIX −64, which takes 8 bytes.
                default: BinaryPrimitives.WriteDoubleBigEndian(b, v); break;
            }
            bytes.AddRange(b);
        }
        File.WriteAllBytes(path, bytes.ToArray());
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void RotatedMovesPixelsAsForwardMovesPointsAndFourTurnsGiveTheOriginal(int q)
    {
        var plane = new float[6 * 4];
        plane[1 * 6 + 4] = 1;   // pixel (4, 1)
        // Starting from Rotation 3 makes the check below wrap: 3 + q goes past 3 for every q
        // tested.
        var img = new AstroImage("x", 6, 4, [plane]) { Rotation = 3 };

        var r = img.Rotated(q);
        // The pixel centre (4.5, 1.5) is mapped forward; removing 0.5 from each coordinate gives
        // the index in the rotated plane.
        var (x, y) = ImageRotation.Forward(4.5, 1.5, 6, 4, q);

        Assert.Equal(ImageRotation.RotatedSize(6, 4, q), (r.Width, r.Height));
        Assert.Equal(1f, r.Planes[0][(int)(y - 0.5) * r.Width + (int)(x - 0.5)]);
        Assert.Equal(ImageRotation.Normalize(3 + q), r.Rotation);
        // Three more turns make 4q quarter turns in all, which must give the original pixels, size
        // and Rotation 3.
        var back = r.Rotated(q).Rotated(q).Rotated(q);
        Assert.Equal(plane, back.Planes[0]);
        Assert.Equal((6, 4, 3), (back.Width, back.Height, back.Rotation));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void DisplayToFitsOfAStarOnARotatedImageGivesItsWcsPosition(int q)
    {
        // The WCS puts its reference point on the first star: FITS x = column + 1, y = H − row.
        var s = Stars[0];
        // Worked case: the star at (30, 20) gives CRPIX (31, 60) in an image 80 rows high.
        var wcs = new Wcs(150, 30, s.X + 1, H - s.Y, -0.001, 0, 0, 0.001);
        var img = ImageLoader.Load(WriteStarField(false)).Rotated(q);
        // The expected spot is the star's pixel centre rotated. Brightest then finds the actual
        // peak within 3 pixels of it.
        var (ex, ey) = ImageRotation.Forward(s.X + 0.5, s.Y + 0.5, W, H, q);
        var (px, py) = Brightest(img, (int)ex, (int)ey, 3);

        // The peak pixel's centre must map back to CRPIX, where the WCS gives exactly (150, 30),
        // and FitsToDisplay must invert the mapping.
        var (fx, fy) = img.DisplayToFits(px + 0.5, py + 0.5, flipY: false);
        var (ra, dec) = wcs.PixelToSky(fx, fy);

        Assert.Equal(150, ra, 9);
        Assert.Equal(30, dec, 9);
        Assert.Equal((px + 0.5, py + 0.5), img.FitsToDisplay(fx, fy, false));
    }

    [Fact]
    public void MtfInverseUndoesForwardAndMapsTheMedianToTheTarget()
    {
        // The median 0.002 must map to 0.25, and Inverse must undo Forward across 0 to 1.
        var mtf = MtfStretch.FromMedian(0.002, 0.25);
        Assert.Equal(0.25, mtf.Forward(0.002f), 4);
        foreach (float v in new[] { 0f, 0.001f, 0.05f, 0.3f, 0.9f, 1f })
            Assert.Equal(v, mtf.Inverse(mtf.Forward(v)), 4);
    }

    [Fact]
    public void ToBgraOfAMonoImageIsOpaqueGreyWithTheMedianNearAQuarter()
    {
        // The values rise evenly from 0.01 to 0.0595, so the stretched bytes must rise with the
        // index.
        var plane = Enumerable.Range(0, 100).Select(i => 0.01f + i * 0.0005f).ToArray();
        var img = new AstroImage("x", 10, 10, [plane]);
        var stretch = AutoStretch.Compute(img);

        var bgra = AutoStretch.ToBgra(img, stretch);

        // 100 pixels of 4 bytes each, in the order B, G, R, A; a mono image must give B = G = R
        // and A = 255.
        Assert.Equal(400, bgra.Length);
        for (int i = 0; i < 100; i++)
            Assert.Equal((bgra[4 * i], bgra[4 * i], (byte)255), (bgra[4 * i + 1], bgra[4 * i + 2], bgra[4 * i + 3]));
        Assert.True(bgra[4 * 99] > bgra[4 * 50] && bgra[4 * 50] > bgra[0]);
        Assert.InRange(stretch.Apply(stretch.Median), 0.24, 0.26);
    }

    [Fact]
    public void BackgroundToneShowsTheStretchedValueToTheGammaAndWhiteKeepsIt()
    {
        var stretch = new StretchParams(0.01, 0.02, 0.05);
        // With gamma 0.5, stretching the toned value must give the square root of the stretched
        // original, while White leaves every value as it is.
        var tone = BackgroundTone.Create(stretch, 0.5);

        foreach (float v in new[] { 0.015f, 0.02f, 0.2f })
        {
            Assert.Equal(Math.Sqrt(stretch.Apply(v)), stretch.Apply(tone.Apply(v)), 4);
            Assert.Equal(v, BackgroundTone.White.Apply(v));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FitsHeaderParseTextOfAWcsFileGivesWcsItsValuesBack(bool lineBreaks)
    {
        // The OBJECT card writes its quote as '', which must read back as one ', and the text
        // after a slash is a comment.
        string[] cards = ["SIMPLE  =                    T", "CTYPE1  = 'RA---TAN'           / first axis",
            "CRVAL1  =      83.822083333333 / RA of reference pixel", "CRVAL2  =      -5.391111111111",
            "CRPIX1  =                 60.5", "CRPIX2  =                 40.5", "CD1_1   =   -2.7777777778E-004",
            "CD1_2   =    1.0000000000E-005", "CD2_1   =    1.0000000000E-005", "CD2_2   =    2.7777777778E-004",
            "OBJECT  = 'M 42''s core'", "END"];
        // Parsing must work both with CRLF between the 80-character cards and with none.
        string text = string.Join(lineBreaks ? "\r\n" : "", cards.Select(c => c.PadRight(80)));

        var h = FitsHeader.ParseText(text);
        var wcs = Wcs.FromHeader(h);

        Assert.Equal((83.822083333333, -5.391111111111), (wcs.CrVal1, wcs.CrVal2));
        Assert.Equal((-2.7777777778E-004, 1e-5, 1e-5, 2.7777777778E-004), (wcs.Cd11, wcs.Cd12, wcs.Cd21, wcs.Cd22));
        Assert.Equal("M 42's core", h.GetString("OBJECT"));
        // A text value read as a number gives null, as a missing key does.
        Assert.Null(h.GetDouble("OBJECT"));
        Assert.Null(h.GetInt("MISSING"));
    }

    [Fact]
    public void LoadRefusesOtherFormatsAndFilesThatAreNotFits()
    {
        string dir = TestPaths.NewTempDir();
        File.WriteAllText(Path.Combine(dir, "a.png"), "x");
        // 3000 characters is more than one 2880-byte block but holds no FITS header.
        File.WriteAllText(Path.Combine(dir, "a.fits"), new string('x', 3000));

        // The .png is expected as NotSupportedException and the bad .fits as InvalidDataException.
        Assert.Throws<NotSupportedException>(() => ImageLoader.Load(Path.Combine(dir, "a.png")));
        Assert.Throws<InvalidDataException>(() => ImageLoader.Load(Path.Combine(dir, "a.fits")));
    }
}
