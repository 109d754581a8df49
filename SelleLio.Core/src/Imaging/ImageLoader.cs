using System.Buffers.Binary;
using System.Globalization;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Imaging;

/// <summary>Loads FITS (.fit .fits .fts) and uncompressed TIFF (.tif .tiff) images.</summary>
public static class ImageLoader
{
    /// <summary>The open dialogs' filter for the formats Load reads.</summary>
    public static string FileDialogFilter => Loc.Get("strFilterImages");

    /// <summary>Loads an image by its extension, values normalised to 0..1.</summary>
    public static AstroImage Load(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".fit" or ".fits" or ".fts" => LoadFits(path),
            ".tif" or ".tiff" => TiffReader.Read(path),
            var ext => throw new NotSupportedException(Loc.Format("strErrImageFormat", ext)),
        };

    /// <summary>
    /// The primary image of a FITS file: BITPIX 8, 16, 32, −32 or −64 with BZERO/BSCALE; NAXIS3 = 3
    /// is colour. FITS row 1 is the bottom row of the picture.
    /// </summary>
    private static AstroImage LoadFits(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var h = FitsHeader.Read(fs);
        int bitpix = h.GetInt("BITPIX") ?? 0;
        int naxis = h.GetInt("NAXIS") ?? 0;
        int width = h.GetInt("NAXIS1") ?? 0, height = h.GetInt("NAXIS2") ?? 0;
        if (bitpix is not (8 or 16 or 32 or -32 or -64))
            throw new InvalidDataException(Loc.Format("strErrFitsFile", "BITPIX=" + bitpix));
        if (naxis < 2 || width <= 0 || height <= 0)
            throw new InvalidDataException(Loc.Format("strErrFitsFile", "NAXIS=" + naxis));
        int channels = naxis >= 3 && h.GetInt("NAXIS3") == 3 ? 3 : 1;
        double bzero = h.GetDouble("BZERO") ?? 0, bscale = h.GetDouble("BSCALE") ?? 1;
        // Integers are scaled by their type's (unsigned) range; floats are taken as they are.
        double range = bitpix switch { 8 => 255.0, 16 => 65535.0, 32 => 4294967295.0, _ => 1.0 };
        double scale = bscale / range, offset = bzero / range;

        int bytes = Math.Abs(bitpix) / 8;
        int n = width * height;
        var row = new byte[width * bytes];
        var planes = new float[channels][];
        float max = float.MinValue;
        for (int c = 0; c < channels; c++)
        {
            var p = planes[c] = new float[n];
            for (int fitsRow = 0; fitsRow < height; fitsRow++)
            {
                fs.ReadExactly(row);
                int dst = (height - 1 - fitsRow) * width;
                for (int x = 0; x < width; x++)
                {
                    var s = row.AsSpan(x * bytes, bytes);
                    double raw = bitpix switch
                    {
                        8 => s[0],
                        16 => BinaryPrimitives.ReadInt16BigEndian(s),
                        32 => BinaryPrimitives.ReadInt32BigEndian(s),
                        -32 => BinaryPrimitives.ReadSingleBigEndian(s),
                        _ => BinaryPrimitives.ReadDoubleBigEndian(s),
                    };
                    float v = (float)(raw * scale + offset);
                    p[dst + x] = v;
                    if (v > max) max = v;
                }
            }
        }
        // Float data in ADU rather than 0..1 is brought into range by its maximum.
        if (bitpix < 0 && max > 1)
            foreach (var p in planes)
                for (int i = 0; i < p.Length; i++) p[i] /= max;

        return new AstroImage(path, width, height, planes)
        {
            FitsRow1AtTop = false,
            DateObs = ParseDate(h.GetString("DATE-OBS")),
            FitsWidth = width,
            FitsHeight = height,
            Header = h,
        };
    }

    /// <summary>DATE-OBS as UTC ("2024-03-01T21:04:05.5" or a date alone), or null.</summary>
    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}
