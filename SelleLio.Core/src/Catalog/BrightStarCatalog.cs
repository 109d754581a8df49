/*
 * Reads a CSV of bright stars, from the embedded resource or a file, into GaiaStar records and
 * answers cone searches over them by a linear scan. Both Load and the lazily built Default pass a
 * TextReader to Parse. Parse keeps '#' lines as header text and takes the first other non-empty
 * line as column names. It matches later rows to those names case-insensitively and turns V
 * magnitudes into G through VToG.
 */
using System.Globalization;
using System.IO;
using System.Reflection;

namespace SelleLio.Core.Catalog;

/// <summary>
/// A small catalogue of bright stars, read from CSV.
/// </summary>
public sealed class BrightStarCatalog
{
    public const string CatalogName = "Helle Sterne";

    public const string ResourceName = "SelleLio.Core.Catalog.Data.bright-stars.csv";

    /// <summary>
    /// The resource is read only when Default is first used, and the result, null included, is then
    /// reused.
    /// </summary>
    private static readonly Lazy<BrightStarCatalog?> Embedded = new(LoadEmbedded);

    /// <summary>The catalogue compiled into the application.</summary>
    public static BrightStarCatalog? Default => Embedded.Value;

    // MARK: - Loading

    private static BrightStarCatalog? LoadEmbedded()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        // A missing resource makes Default null rather than throwing.
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return Parse(reader);
    }

    public static BrightStarCatalog Load(string path)
    {
        using var reader = new StreamReader(path);
        return Parse(reader);
    }

    public static BrightStarCatalog Parse(TextReader reader)
    {
        var inv = CultureInfo.InvariantCulture;
        var header = new List<string>();
        var stars  = new List<GaiaStar>();
        string[]? cols = null;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            if (line[0] == '#') { header.Add(line.TrimStart('#', ' ')); continue; }

            string[] f = line.Split(',');
            // Fields are split on every comma, with no quoting, so the header row and the data
            // rows must line up field for field.
            if (cols == null) { cols = f; continue; }

            int Index(string name)
                => Array.FindIndex(cols!, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));

            double? Num(string name)
            {
                int i = Index(name);
                // A missing column, a short row or unparsable text all give null instead of an
                // exception.
                return i >= 0 && i < f.Length && double.TryParse(f[i], NumberStyles.Float, inv, out var d) ? d : null;
            }

            string? Str(string name)
            {
                int i = Index(name);
                return i >= 0 && i < f.Length && f[i].Length > 0 ? f[i] : null;
            }

            double? ra = Num("ra"), dec = Num("dec"), vm = Num("vmag");
            // Rows without position or V magnitude are skipped silently.
            if (ra is null || dec is null || vm is null) continue;

            double? plx = Num("plx"), perr = Num("plx_err");
            // A distance is kept only for a positive parallax that has no positive error or whose
            // ratio to its error is at least 3. For example, plx 10 with err 4 gives a ratio of
            // 2.5 and no distance, while err 2 gives 1000/10 = 100.
            double? dist  = plx is > 0 && (perr is not > 0 || plx / perr >= 3) ? 1000 / plx : null;

            double? bv = HipparcosClient.ColorFromSpectralType(Str("sptype"));
            double g   = VToG(vm.Value, bv);

            stars.Add(new GaiaStar(0L, ra.Value, dec.Value, Num("pmra"), Num("pmdec"), g, bv, dist, null, null, null)
            {
                Epoch    = CatalogEpoch,
                Catalog  = CatalogName,
                StarName = Str("name"),
                WikidataId = Str("wikidata"),
                VMag     = vm,
            });
        }
        return new(stars, header);
    }

    public const double CatalogEpoch = 2000.0;

    /// <summary>G magnitude from V and a colour index; a missing colour counts as 0.8.</summary>
    public static double VToG(double v, double? bpRp)
    {
        // A missing colour becomes 0.8, which gives G = V − 0.146, so V 5.0 becomes G ≈ 4.854.
        // Values are clamped to the range −0.5 to 5.0.
        double c = Math.Clamp(bpRp ?? 0.8, -0.5, 5.0);
        return v - 0.02704 + 0.01424 * c - 0.2156 * c * c + 0.01426 * c * c * c;
    }

    public IReadOnlyList<GaiaStar> Stars { get; }

    /// <summary>The '#' lines of the file, without the leading '#'.</summary>
    public IReadOnlyList<string> Header { get; }

    private BrightStarCatalog(IReadOnlyList<GaiaStar> stars, IReadOnlyList<string> header) { Stars = stars; Header = header; }

    /// <summary>
    /// All stars within <paramref name="radiusDeg"/> of (ra,dec) brighter than <paramref name="gMagLimit"/>.
    /// </summary>
    public IReadOnlyList<GaiaStar> QueryCone(double raDeg, double decDeg, double radiusDeg, double gMagLimit)
    {
        const double d2r = Math.PI / 180;
        // The radius is widened by 0.1° and capped at 180°, so any radius of 179.9° or more
        // returns every star bright enough. A larger cosine means a smaller separation.
        double cosR = Math.Cos(Math.Min(radiusDeg + 0.1, 180) * d2r);
        double sinD0 = Math.Sin(decDeg * d2r), cosD0 = Math.Cos(decDeg * d2r);

        var hits = new List<GaiaStar>();
        foreach (var s in Stars)
        {
            // A star exactly at the limit is kept.
            if (s.GMag > gMagLimit) continue;
            double sinD = Math.Sin(s.Dec * d2r), cosD = Math.Cos(s.Dec * d2r);
            double cos = sinD0 * sinD + cosD0 * cosD * Math.Cos((s.Ra - raDeg) * d2r);
            if (cos >= cosR) hits.Add(s);
        }
        return hits;
    }
}
