namespace SelleLio.Core.Imaging;

/// <summary>
/// A loaded image as displayed: one float plane per channel (1 or 3), row-major, row 0 at the top,
/// values normalised to 0..1. Rotation records the quarter turns from the file's own pixel grid.
/// </summary>
public sealed class AstroImage
{
    private int? _fitsWidth;
    private int? _fitsHeight;

    public AstroImage(string sourcePath, int width, int height, float[][] planes)
    {
        SourcePath = sourcePath;
        Width = width;
        Height = height;
        Planes = planes;
    }

    /// <summary>The file the image was loaded from.</summary>
    public string SourcePath { get; }

    /// <summary>Width as displayed (after rotation).</summary>
    public int Width { get; }

    /// <summary>Height as displayed (after rotation).</summary>
    public int Height { get; }

    /// <summary>One plane per channel, width·height values each, row 0 at the top of the display.</summary>
    public float[][] Planes { get; }

    /// <summary>Number of channels: 1 (mono) or 3 (RGB).</summary>
    public int Channels => Planes.Length;

    /// <summary>True when the file's first row is the top row (TIFF); FITS stores row 1 at the bottom.</summary>
    public bool FitsRow1AtTop { get; init; }

    /// <summary>Observation time (UTC) from DATE-OBS, or null.</summary>
    public DateTime? DateObs { get; init; }

    /// <summary>Quarter turns clockwise from the file's orientation, 0..3.</summary>
    public int Rotation { get; init; }

    /// <summary>Width of the file's own, unrotated pixel grid.</summary>
    public int FitsWidth
    {
        get => _fitsWidth ?? ImageRotation.RotatedSize(Width, Height, Rotation).Item1;
        init => _fitsWidth = value;
    }

    /// <summary>Height of the file's own, unrotated pixel grid.</summary>
    public int FitsHeight
    {
        get => _fitsHeight ?? ImageRotation.RotatedSize(Width, Height, Rotation).Item2;
        init => _fitsHeight = value;
    }

    /// <summary>The FITS header, or null where the file has none.</summary>
    public FitsHeader? Header { get; init; }

    /// <summary>
    /// The image turned clockwise by the quarter turns (negative turns back); Rotation accumulates
    /// modulo 4 and the other properties are carried over.
    /// </summary>
    public AstroImage Rotated(int quarterTurns)
    {
        int q = ImageRotation.Normalize(quarterTurns);
        if (q == 0) return this;
        int w = Width, h = Height;
        var (nw, nh) = ImageRotation.RotatedSize(w, h, q);
        var planes = new float[Planes.Length][];
        for (int c = 0; c < planes.Length; c++)
        {
            var src = Planes[c];
            var dst = planes[c] = new float[src.Length];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Pixel (x, y) lands where ImageRotation.Forward puts its centre.
                    var (nx, ny) = q switch
                    {
                        1 => (h - 1 - y, x),
                        2 => (w - 1 - x, h - 1 - y),
                        _ => (y, w - 1 - x),
                    };
                    dst[ny * nw + nx] = src[y * w + x];
                }
            });
        }
        return new AstroImage(SourcePath, nw, nh, planes)
        {
            FitsRow1AtTop = FitsRow1AtTop,
            DateObs = DateObs,
            Rotation = ImageRotation.Normalize(Rotation + q),
            FitsWidth = FitsWidth,
            FitsHeight = FitsHeight,
            Header = Header,
        };
    }

    /// <summary>
    /// A display position to the FITS/WCS pixel of the unrotated file: 1-based pixel centres, FITS
    /// row 1 at the bottom unless FitsRow1AtTop; flipY mirrors the rows (the overlay's "flip Y").
    /// </summary>
    public (double, double) DisplayToFits(double x, double y, bool flipY)
    {
        var (ux, uy) = ImageRotation.Forward(x, y, Width, Height, -Rotation);
        bool rowsDown = FitsRow1AtTop != flipY;
        return (ux + 0.5, rowsDown ? uy + 0.5 : FitsHeight - uy + 0.5);
    }

    /// <summary>The inverse of DisplayToFits: a FITS/WCS pixel of the file to the display position.</summary>
    public (double, double) FitsToDisplay(double fitsX, double fitsY, bool flipY)
    {
        bool rowsDown = FitsRow1AtTop != flipY;
        double ux = fitsX - 0.5, uy = rowsDown ? fitsY - 0.5 : FitsHeight - fitsY + 0.5;
        return ImageRotation.Forward(ux, uy, FitsWidth, FitsHeight, Rotation);
    }
}
