using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Gaia DR3 client: cone search over TAP (ADQL, answered as CSV) with the Bailer-Jones geometric
/// and photogeometric distances, brightest stars first, with a file cache.
/// </summary>
public sealed class GaiaTapClient
{
    /// <summary>The Gaia archive's TAP endpoint.</summary>
    public const string DefaultEndpoint = "https://gea.esac.esa.int/tap-server/tap/sync";

    /// <summary>TAP sync endpoint (gaiadr3.gaia_source, external.gaiaedr3_distance).</summary>
    public string Endpoint { get; init; } = DefaultEndpoint;

    /// <summary>Local cache folder for Gaia queries (beside the Hipparcos cache); null turns the
    /// cache off.</summary>
    public string? CacheDirectory { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "DeepFlight", "gaia-cache");

    /// <summary>The last query's answer (from the network or the cache); null before the first.</summary>
    public GaiaQueryInfo? LastQuery { get; private set; }

    // One shared client for all instances; Gaia cone queries can take minutes.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>ADQL cone search: TOP maxStars sorted by G (brightest first), the distances by
    /// LEFT JOIN so that stars without one are kept.</summary>
    public static string BuildQuery(double raDeg, double decDeg, double radiusDeg, double magLimit, int maxStars)
    {
        // Invariant culture with round-trip format keeps the decimal point and full precision.
        return string.Format(CultureInfo.InvariantCulture,
            "SELECT TOP {4} g.source_id, g.ra, g.dec, g.pmra, g.pmdec, g.phot_g_mean_mag, g.bp_rp," +
            " d.r_med_geo, d.r_lo_geo, d.r_hi_geo, d.r_med_photogeo" +
            " FROM gaiadr3.gaia_source AS g LEFT OUTER JOIN external.gaiaedr3_distance AS d" +
            " ON g.source_id = d.source_id" +
            " WHERE 1 = CONTAINS(POINT('ICRS', g.ra, g.dec), CIRCLE('ICRS', {0:R}, {1:R}, {2:R}))" +
            " AND g.phot_g_mean_mag <= {3:R} ORDER BY g.phot_g_mean_mag",
            raDeg, decDeg, radiusDeg, magLimit, maxStars);
    }

    /// <summary>Cone search over TAP; a query asked before is read from the cache.</summary>
    public async Task<IReadOnlyList<GaiaStar>> QueryConeAsync(
        double raDeg, double decDeg, double radiusDeg, double magLimit, int maxStars,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        if (await TryLoadCachedAsync(raDeg, decDeg, radiusDeg, magLimit, maxStars, log, ct) is { } cached)
            return cached;

        var adql = BuildQuery(raDeg, decDeg, radiusDeg, magLimit, maxStars);
        log?.Report(Localization.Loc.Format("strLogGaiaTap", Endpoint));
        var form = new Dictionary<string, string>
        {
            ["REQUEST"] = "doQuery",
            ["LANG"] = "ADQL",
            ["FORMAT"] = "csv",
            // The service's own row limit could otherwise cut the answer short of TOP.
            ["MAXREC"] = maxStars.ToString(CultureInfo.InvariantCulture),
            ["QUERY"] = adql,
        };
        using var content = new FormUrlEncodedContent(form);
        using var resp = await Http.PostAsync(Endpoint, content, ct);
        var csv = await resp.Content.ReadAsStringAsync(ct);
        // Errors can come with a success status and a VOTable body, as with Hipparcos.
        if (!resp.IsSuccessStatusCode || csv.TrimStart().StartsWith('<'))
            throw new TapException($"Gaia: HTTP {(int)resp.StatusCode}: {Truncate(csv.Trim(), 300)}");

        var result = ParseCsv(csv);
        // Only a parsed answer is cached, so a malformed one is fetched again next time; like
        // Hipparcos's, it is moved in place from a temporary file, so no partial file is served.
        if (CacheFile(adql) is { } cacheFile)
        {
            Directory.CreateDirectory(CacheDirectory!);
            await File.WriteAllTextAsync(cacheFile + ".tmp", csv, ct);
            File.Move(cacheFile + ".tmp", cacheFile, overwrite: true);
        }
        SetLastQuery(result, maxStars);
        log?.Report(Localization.Loc.Format("strLogGaiaReceived", result.Count));
        return result;
    }

    /// <summary>The same query from the local cache only (no network); null when nothing is
    /// cached.</summary>
    public async Task<IReadOnlyList<GaiaStar>?> TryLoadCachedAsync(
        double raDeg, double decDeg, double radiusDeg, double magLimit, int maxStars,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        var cacheFile = CacheFile(BuildQuery(raDeg, decDeg, radiusDeg, magLimit, maxStars));
        if (cacheFile is null || !File.Exists(cacheFile)) return null;
        log?.Report(Localization.Loc.Format("strLogGaiaFromCache", cacheFile));
        var result = ParseCsv(await File.ReadAllTextAsync(cacheFile, ct));
        SetLastQuery(result, maxStars);
        return result;
    }

    /// <summary>Cache file keyed like HipparcosClient's: SHA-256 over endpoint and ADQL.</summary>
    private string? CacheFile(string adql)
    {
        if (CacheDirectory is null) return null;
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint + "\n" + adql)))[..16];
        return Path.Combine(CacheDirectory, key + ".csv");
    }

    private void SetLastQuery(IReadOnlyList<GaiaStar> stars, int maxStars)
    {
        // The answer is sorted by G, so a full answer is complete down to its faintest star.
        bool truncated = stars.Count >= maxStars;
        LastQuery = new GaiaQueryInfo(stars.Count, truncated,
            truncated && stars.Count > 0 ? stars.Max(s => s.GMag) : double.NaN);
    }

    /// <summary>Parses the Gaia CSV into <see cref="GaiaStar"/> (epoch J2016.0); rows without a
    /// position or G magnitude are dropped.</summary>
    public static IReadOnlyList<GaiaStar> ParseCsv(string csv)
    {
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return [];
        var cols = lines[0].Trim().Split(',');
        int Col(string name) => Array.FindIndex(cols, c => c.Trim('"').Equals(name, StringComparison.OrdinalIgnoreCase));
        int iId = Col("source_id"), iRa = Col("ra"), iDec = Col("dec"), iPmra = Col("pmra"), iPmdec = Col("pmdec");
        int iMag = Col("phot_g_mean_mag"), iBpRp = Col("bp_rp");
        int iGeo = Col("r_med_geo"), iLo = Col("r_lo_geo"), iHi = Col("r_hi_geo"), iPhoto = Col("r_med_photogeo");
        if (iId < 0 || iRa < 0 || iDec < 0 || iMag < 0)
            throw new TapException($"Gaia: {Truncate(lines[0].Trim(), 300)}");

        var list = new List<GaiaStar>(lines.Length - 1);
        for (int i = 1; i < lines.Length; i++)
        {
            // Gaia's CSV has no quoted fields in these numeric columns.
            var f = lines[i].Trim().Split(',');
            if (f.Length < cols.Length) continue;
            double? D(int col) => col >= 0 && double.TryParse(f[col], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : null;
            var ra = D(iRa); var dec = D(iDec); var g = D(iMag);
            if (ra is null || dec is null || g is null || !long.TryParse(f[iId], out var id)) continue;
            list.Add(new GaiaStar(id, ra.Value, dec.Value, D(iPmra), D(iPmdec), g.Value, D(iBpRp),
                D(iGeo), D(iLo), D(iHi), D(iPhoto)));
        }
        return list;
    }

    /// <summary>Keeps exception messages short when the service returns a long error page.</summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "…" : s;
}
