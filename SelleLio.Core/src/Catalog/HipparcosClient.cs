using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Hipparcos-Client für photometrisches Alignment (ESA, 1991,25). Abfrage per
/// TAP; gebündelt als <c>parallax;e_parallax;pmRA;pmDE;hpmag</c> (→
/// <see cref="GaiaStar"/>, Epoch=1991,25). Hipparcos hat keine BP/RP-
/// Banden; Farbe kommt aus dem Spektraltyp (<c>sptype</c>) bzw. einer
/// geschätzten Konstante.
/// </summary>
public sealed class HipparcosClient
{
    /// <summary>Standard-TAP-Endpunkt.</summary>
    public const string DefaultEndpoint = "https://dc.g-vo.org/tap/sync";

    /// <summary>TAP-Synchron-Endpunkt (Hipparcos, Tabelle hipparcos.main).</summary>
    public string Endpoint { get; init; } = DefaultEndpoint;

    /// <summary>Lokales Cache-Verzeichnis für Hipparcos-Abfragen: gleiche Geometrie →
    /// Datei LESEN statt TAP. Null schaltet den Cache aus (in user-data –
    /// schreibgeschützte Laufwerke ok).</summary>
    public string? CacheDirectory { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "DeepFlight", "hipparcos-cache");

    /// <summary>Hipparcos-Epoche in Jahren (ICRS).</summary>
    public const double HipparcosEpoch = 1991.25;

    private const double DegToMas = 3.6e+06;

    /// <summary>
    /// One shared client for all instances avoids socket exhaustion; the two-minute timeout covers
    /// slow TAP answers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>ADQL-Kegelsuche. Parallaxe im Katalog in mas, Eigenbewegung in
    /// mas/Jahr.</summary>
    public static string BuildQuery(double raDeg, double decDeg, double radiusDeg, double magLimit)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture with round-trip format keeps the decimal point and full precision in
        // ADQL regardless of the user's locale.
        return string.Format(inv,
            "SELECT hipno, ra, dec, parallax, e_parallax, pmra, pmde, hpmag, vmag, sptype" +
            " FROM hipparcos.main WHERE 1 = CONTAINS(POINT('ICRS', ra, dec)," +
            " CIRCLE('ICRS', {0:R}, {1:R}, {2:R})) AND hpmag <= {3:R} ORDER BY hpmag",
            raDeg, decDeg, radiusDeg, magLimit);
    }

    /// <summary>
    /// TAP-Abfrage per POST (ADQL, Antwort als CSV) mit Datei-Cache
    /// (Schlüssel Endpunkt+Query → LESEN statt Netz). Liefert sortiert nach
    /// hpmag.
    /// </summary>
    public async Task<IReadOnlyList<GaiaStar>> QueryConeAsync(
        double raDeg, double decDeg, double radiusDeg, double magLimit,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        var adql = BuildQuery(raDeg, decDeg, radiusDeg, magLimit);

        string? cacheFile = null;
        if (CacheDirectory is not null)
        {
            // Cache key is the first 16 hex characters of SHA-256 over endpoint and ADQL, so
            // changing either, or any query parameter, yields a new file; stale files are never
            // expired.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint + "\n" + adql)))[..16];
            cacheFile = Path.Combine(CacheDirectory, key + ".csv");
            if (File.Exists(cacheFile))
            {
                log?.Report(Localization.Loc.Format("strLogHipFromCache", cacheFile));
                return ParseCsv(await File.ReadAllTextAsync(cacheFile, ct));
            }
        }

        log?.Report(Localization.Loc.Format("strLogHipTap", Endpoint));
        var form = new Dictionary<string, string>
        {
            ["REQUEST"] = "doQuery",
            ["LANG"] = "ADQL",
            ["RESPONSEFORMAT"] = "csv",
            ["MAXREC"] = "20000",
            ["QUERY"] = adql,
        };
        using var content = new FormUrlEncodedContent(form);
        using var resp = await Http.PostAsync(Endpoint, content, ct);
        var csv = await resp.Content.ReadAsStringAsync(ct);
        // Some errors come back with a success status but an XML/VOTable body, so a leading '<' is
        // treated as failure as well.
        if (!resp.IsSuccessStatusCode || csv.TrimStart().StartsWith('<'))
            throw new TapException($"Hipparcos: HTTP {(int)resp.StatusCode}: {Truncate(csv.Trim(), 300)}");

        var result = ParseCsv(csv);
        // The raw CSV is written only after parsing succeeds, so a malformed answer throws before
        // it can be cached; it goes to a temporary file first, so a write that fails or is
        // cancelled leaves no partial cache file.
        if (cacheFile is not null)
        {
            Directory.CreateDirectory(CacheDirectory!);
            await File.WriteAllTextAsync(cacheFile + ".tmp", csv, ct);
            File.Move(cacheFile + ".tmp", cacheFile, overwrite: true);
        }
        log?.Report(Localization.Loc.Format("strLogHipReceived", result.Count));
        return result;
    }

    /// <summary>
    /// Parst die Hipparcos-CSV nach <see cref="GaiaStar"/> (Epoch =
    /// <see cref="HipparcosEpoch"/>). Sterne ohne verlässliche Parallaxe
    /// (leer, ≤ 0 oder π/σ_π &lt; 3) bekommen <c>DistGeo=null</c>, sonst
    /// 1000/π. <c>hipno</c> → HipId. <c>sptype</c> →
    /// <see cref="ColorFromSpectralType"/>; ohne Spektraltyp
    /// Fallback-Konstante 0,8.
    /// </summary>
    public static IReadOnlyList<GaiaStar> ParseCsv(string csv)
    {
        // Splitting on '\n' leaves '\r' on CRLF lines, so each line is trimmed before field
        // splitting.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return [];
        var cols = SplitCsv(lines[0].Trim());
        // Column lookup is case-insensitive and returns −1 when a name is missing.
        int Col(string name) => cols.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        int iHip = Col("hipno"), iRa = Col("ra"), iDec = Col("dec");
        int iPar = Col("parallax"), iParErr = Col("e_parallax");
        int iPmra = Col("pmra"), iPmde = Col("pmde");
        int iMag = Col("hpmag"), iVmag = Col("vmag");
        int iSp = Col("sptype");
        // hipno, parallax, proper motion and sptype columns are optional and yield null when
        // absent; only ra, dec and hpmag are required.
        if (iRa < 0 || iDec < 0 || iMag < 0)
            throw new InvalidDataException(Localization.Loc.Format("strErrUnexpectedHip", lines[0]));

        var list = new List<GaiaStar>();
        for (int i = 1; i < lines.Length; i++)
        {
            var f = SplitCsv(lines[i].Trim());
            double? D(int col) => col >= 0 && double.TryParse(f[col], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : null;
            // Rows with fewer fields than the header are skipped, which keeps the indexed reads in
            // D within bounds.
            if (f.Count < cols.Count) continue;
            // Falls back to vmag when hpmag is empty or unparsable; a row without ra, dec or any
            // magnitude is dropped.
            var ra = D(iRa); var dec = D(iDec); var mag = D(iMag) ?? D(iVmag);
            if (ra is null || dec is null || mag is null) continue;
            // Parallax is multiplied by DegToMas, so the catalogue value is read as degrees and
            // becomes mas; 1000/mas then gives parsecs, e.g. 10 mas → 100 pc.
            var par = D(iPar) is { } pv ? pv * DegToMas : (double?)null;
            var epar = D(iParErr) is { } pe ? pe * DegToMas : (double?)null;
            // Parallaxe nur bei verlässlicher Messung übernehmen (π > 0 und
            // π/σ_π ≥ 3 bzw. ohne Fehlerangabe), dann als 1000/π.
            double? dist = par is { } pp && pp > 0 && (epar is not { } ep || pp / ep >= 3)
                ? 1000.0 / pp : null;
            // Hipparcos kennt keine Radialgeschwindigkeit.
            var bpRp = ColorFromSpectralType(iSp >= 0 ? f[iSp] : null);
            // Stored magnitude is hpmag shifted by a colour term: with no colour, bpRp falls back to
            // 0.8, so hpmag 5.00 becomes 5.00 − 0.05 − 0.16 = 4.79.
            var gMag = mag.Value - 0.05 - 0.2 * (bpRp ?? 0.8);
            list.Add(new GaiaStar(
                SourceId: 0, Ra: ra.Value, Dec: dec.Value,
                PmRa: D(iPmra) is { } pmRa ? pmRa * DegToMas : (double?)null,
                PmDec: D(iPmde) is { } pmDec ? pmDec * DegToMas : (double?)null,
                GMag: gMag, BpRp: bpRp, DistGeo: dist,
                DistGeoLo: null, DistGeoHi: null, DistPhotoGeo: null)
            { Epoch = HipparcosEpoch, Catalog = "Hipparcos", HipId = iHip >= 0
                    && int.TryParse(f[iHip], out var hip) ? hip : null });
        }
        return list;
    }

    /// <summary>
    /// Grobe BP−RP-Farbe aus einem MK-Spektraltyp (Hipparcos <c>sptype</c>):
    /// linear über Spektralklasse und Unterklasse interpoliert (O≈−0,45 …
    /// M≈+4,0; B9≈−0,05, F2≈0,4, K0≈1,0, K7≈1,6). Überlagerungen (z. B.
    /// „G0III+K3V") zählen die erste Komponente.
    /// </summary>
    public static double? ColorFromSpectralType(string? sp)
    {
        if (string.IsNullOrWhiteSpace(sp)) return null;
        // Strips lower-case prefixes and 'D' before reading the class letter; only the first
        // character after trimming selects the range, so a composite type counts its first
        // component.
        sp = sp.Trim().TrimStart('k', 'g', 's', 'd', 'D');
        if (sp.Length == 0) return null;
        double[]? range = char.ToUpperInvariant(sp[0]) switch
        {
            'O' => [-0.50, -0.45],
            'B' => [-0.40, 0.00],
            'A' => [0.00, 0.35],
            'F' => [0.35, 0.75],
            'G' => [0.75, 1.00],
            'K' => [1.00, 1.95],
            'M' => [1.95, 4.00],
            // Kohlenstoff- und S-Sterne: rotes Ende, geschätzt
            'C' or 'N' or 'R' or 'S' => [2.50, 3.00],
            _ => null,
        };
        if (range is null) return null;
        // Unterklasse 0..9 → linear (ohne Ziffer: mittig)
        double t = sp.Length > 1 && char.IsDigit(sp[1]) ? (sp[1] - '0') / 10.0 : 0.5;
        return range[0] + (range[1] - range[0]) * t;
    }

    /// <summary>CSV-Felder mit Anführungszeichen-Escaping aufteilen.</summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (var ch in line)
        {
            // Quote characters toggle the quoted state and are never kept; a doubled quote inside
            // a field therefore disappears instead of becoming one quote.
            if (ch == '"') quoted = !quoted;
            else if (ch == ',' && !quoted) { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        fields.Add(sb.ToString());
        return fields;
    }

    /// <summary>
    /// Keeps exception messages short when the service returns a long error page.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "…" : s;
}
