/*
 * Caches a photometry result as gzipped JSON beside the image, keyed by SHA-256 digests of the
 * pixel data of the original and starless images, a digest of the overlay star list, and the
 * serialized options prefixed with the algorithm version. Save writes each measured star as a flat
 * number array whose first value is the star's position in the caller's overlay list. TryLoad
 * compares the stored key field by field, reports the first mismatch in reason, and rebuilds the
 * measurements from that same list. Save and TryLoad must therefore receive the same star list in
 * the same order; the star digest in the key covers that order.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Overlay;

namespace SelleLio.Core.Photometry;

/// <summary>What defines a photometry result: if any of these change, it's recomputed.</summary>
public sealed record PhotometryCacheKey(string Image, string Starless, string Stars, string Options);

/// <summary>
/// Saves the photometry result next to the image (<name>.photometry.json.gz) so it can be reused
/// while its inputs are unchanged.
/// </summary>
public static class PhotometryCache
{
    /// <summary>
    /// Increment when the computation changes in a way that alters the numbers without altering its
    /// inputs, so that a result cached under the old algorithm is not served.
    /// </summary>
    public const int AlgorithmVersion = 1;

    /// <summary>
    /// Layout version of the file itself; any other value on load is reported as a format mismatch.
    /// </summary>
    private const int FileVersion = 1;

    /// <summary>
    /// Cache file location. <paramref name="rotationQuarterTurns"/> keeps results for different
    /// rotations apart.
    /// </summary>
    public static string PathFor(string imagePath, int rotationQuarterTurns)
    {
        var stem = Path.GetFileNameWithoutExtension(imagePath);
        // For example, "dir/M31.fits" with 1 quarter turn maps to
        // "dir/M31.rot90.photometry.json.gz", and 0 quarter turns adds no suffix.
        var rotationSuffix = rotationQuarterTurns == 0 ? "" : $".rot{rotationQuarterTurns * 90}";
        return Path.Combine(Path.GetDirectoryName(imagePath)!, stem + rotationSuffix + ".photometry.json.gz");
    }

    public static PhotometryCacheKey KeyFor(AstroImage original, AstroImage? starless,
        IReadOnlyList<OverlayStar> stars, PhotometryOptions? options = null)
    {
        // A null options value is keyed exactly like a default-constructed PhotometryOptions.
        options ??= new PhotometryOptions();
        // A missing starless image is keyed as the literal "none", so adding or removing it
        // invalidates the cache.
        return new PhotometryCacheKey(
            PixelHash(original),
            starless is null ? "none" : PixelHash(starless),
            StarsHash(stars),
            $"v{AlgorithmVersion};{JsonSerializer.Serialize(options)}");
    }

    /// <summary>
    /// Order-preserving SHA-256 over the dimensions and the planes' raw bytes. The digest is
    /// memoized per image.
    /// </summary>
    public static string PixelHash(AstroImage img) =>
        PixelHashes.GetValue(img, static i =>
        {
            // The dimension prefix keeps images whose planes hold the same bytes but differ in
            // shape from sharing a digest.
            using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            h.AppendData(Encoding.ASCII.GetBytes($"{i.Width}x{i.Height}x{i.Channels};"));
            foreach (var plane in i.Planes)
            {
                // Raw in-memory bytes of each plane, in plane order.
                h.AppendData(MemoryMarshal.AsBytes(plane.AsSpan()));
            }
            return Convert.ToHexString(h.GetHashAndReset());
        });

    /// <summary>
    /// Digests are tied to the image instance and released with it, so pixels are treated as fixed
    /// once an instance has been hashed.
    /// </summary>
    private static readonly ConditionalWeakTable<AstroImage, string> PixelHashes = [];

    private static string StarsHash(IReadOnlyList<OverlayStar> stars)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One 8-byte buffer is reused for every double; absent colour or distance values are
        // hashed as NaN.
        var buf = new byte[8];
        void Add(double v)
        {
            BitConverter.TryWriteBytes(buf, v);
            h.AppendData(buf);
        }
        foreach (var s in stars)
        {
            var g = s.Star;
            // Text identifiers are separated by '|' so adjacent fields cannot run together.
            h.AppendData(Encoding.UTF8.GetBytes($"{g.Catalog}|{g.SourceId}|{g.HipId}|{g.WikidataId}|"));
            Add(g.GMag);
            Add(g.BpRp ?? double.NaN);
            Add(g.Distance ?? double.NaN);
            Add(s.X);
            Add(s.Y);
        }
        return Convert.ToHexString(h.GetHashAndReset());
    }

    public static void Save(string path, PhotometryCacheKey key, PhotometryResult result,
        IReadOnlyList<OverlayStar> stars)
    {
        // Identify stars by index in the loaded list, not by serialized coordinates.
        var index = new Dictionary<GaiaStar, int>(ReferenceEqualityComparer.Instance);
        // Stars are matched by reference; if the same GaiaStar object appears twice, its first
        // index is used.
        for (var i = 0; i < stars.Count; i++)
        {
            index.TryAdd(stars[i].Star, i);
        }

        var list = new List<double[]>(result.Stars.Count);
        foreach (var m in result.Stars)
        {
            // Measurements whose star is not in the supplied list are not written.
            if (index.TryGetValue(m.Star, out var si))
            {
                // Row layout is 12 fixed values with the measured-flux count at slot 11, then the
                // measured fluxes, then the flux count and the fluxes; 3 channels of each give 12
                // + 3 + 1 + 3 = 19 values.
                var row = new List<double>
                {
                    si, m.X, m.Y, m.Shift, m.Noise, m.Snr, m.Fwhm, m.Peak,
                    m.Saturated ? 1 : 0, m.PredictedLum, m.Predicted ? 1 : 0,
                    m.MeasuredFlux.Length,
                };
                row.AddRange(m.MeasuredFlux);
                row.Add(m.Flux.Length);
                row.AddRange(m.Flux);
                list.Add(row.ToArray());
            }
        }

        var file = new CacheFile
        {
            Version = FileVersion,
            Key = key,
            Fwhm = result.Fwhm,
            ApertureRadius = result.ApertureRadius,
            UsedStarLayer = result.UsedStarLayer,
            Calibration = result.Calibration,
            Colors = result.Colors,
            Columns = "index,x,y,shift,noise,snr,fwhm,peak,saturated,predicted_lum,predicted,n,measured_flux…,n,flux…",
            Stars = list,
        };
        // Writing to a temporary file and then moving it means an interrupted write leaves only
        // the .tmp file, and any earlier cache at path stays intact.
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
        {
            JsonSerializer.Serialize(gz, file, Json);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Allows NaN and infinities, which occur in measurements, to round-trip through JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private sealed class CacheFile
    {
        public int Version { get; set; }
        public PhotometryCacheKey? Key { get; set; }
        public double Fwhm { get; set; }
        public double ApertureRadius { get; set; }
        public bool UsedStarLayer { get; set; }
        public MagnitudeCalibration? Calibration { get; set; }
        public ColorCalibration? Colors { get; set; }
        public string? Columns { get; set; }
        public List<double[]> Stars { get; set; } = [];
    }

    /// <summary>
    /// Returns the cached result, or null if the file is absent, corrupt, or the images, the
    /// star/galaxy labels, or the options have changed. <paramref name="reason"/> is populated when a
    /// file existed but wasn't used.
    /// </summary>
    public static PhotometryResult? TryLoad(
        string path, PhotometryCacheKey key, IReadOnlyList<OverlayStar> stars, out string? reason)
    {
        reason = null;
        // A missing file is a plain miss, so reason stays null.
        if (!File.Exists(path))
        {
            return null;
        }

        CacheFile? file;
        // Any I/O, decompression or JSON failure becomes an unreadable-cache reason instead of an
        // exception.
        try
        {
            using var fs = File.OpenRead(path);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            file = JsonSerializer.Deserialize<CacheFile>(gz, Json);
        }
        catch (Exception ex)
        {
            reason = Localization.Loc.Format("strCacheUnreadable", ex.Message);
            return null;
        }

        // Key fields are checked in a fixed order, and only the first mismatch is reported.
        if (file is null || file.Version != FileVersion || file.Key is null)
        {
            reason = Localization.Loc.Get("strCacheFormat");
            return null;
        }
        if (file.Key.Image != key.Image)
        {
            reason = Localization.Loc.Get("strCacheImageChanged");
            return null;
        }
        if (file.Key.Starless != key.Starless)
        {
            reason = Localization.Loc.Get("strCacheStarlessChanged");
            return null;
        }
        if (file.Key.Stars != key.Stars)
        {
            reason = Localization.Loc.Get("strCacheStarsChanged");
            return null;
        }
        if (file.Key.Options != key.Options)
        {
            reason = Localization.Loc.Get("strCacheOptionsChanged");
            return null;
        }

        var measurements = new List<StarMeasurement>(file.Stars.Count);
        foreach (var a in file.Stars)
        {
            var si = (int)a[0];
            if (si < 0 || si >= stars.Count || a.Length < 12)
            {
                reason = Localization.Loc.Get("strCacheStarList");
                return null;
            }
            // Each count is checked before it is used, e.g. nm = 3 needs length ≥ 16 to read the
            // flux count at slot 15, and nf = 3 then needs length ≥ 19.
            var nm = (int)a[11];
            if (a.Length < 13 + nm) { reason = Localization.Loc.Get("strCacheStarList"); return null; }
            var nf = (int)a[12 + nm];
            if (a.Length < 13 + nm + nf) { reason = Localization.Loc.Get("strCacheStarList"); return null; }
            measurements.Add(new StarMeasurement
            {
                Star = stars[si].Star,
                X = a[1], Y = a[2], Shift = a[3], Noise = a[4], Snr = a[5], Fwhm = a[6], Peak = a[7],
                Saturated = a[8] != 0, PredictedLum = a[9], Predicted = a[10] != 0,
                MeasuredFlux = a[12..(12 + nm)],
                Flux = a[(13 + nm)..(13 + nm + nf)],
            });
        }

        // Fwhm, aperture, calibrations and the star-layer flag are restored as saved, beside the
        // rebuilt measurements.
        return new PhotometryResult(measurements, file.Fwhm, file.ApertureRadius, file.Calibration, file.Colors, file.UsedStarLayer);
    }
}
