/*
 * Finds a parsec distance for a typed object name or designation. ResolveAsync first checks a
 * session cache and maps popular names to a catalogue designation through Aliases. Variants then
 * builds a list of identifier spellings, and QuerySimbadAsync sends them as one ADQL query to
 * SIMBAD's TAP service. It parses the CSV reply with ParseCsvLine and reduces the measurements to
 * a median. When SIMBAD gives no usable distance, ResolveAsync falls back to BuiltInPc. The
 * HttpClient and the concurrent Cache are static, so every caller and thread shares them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Resolves distances online via the public CDS/SIMBAD TAP endpoint. Distances are taken from
/// SIMBAD's measurement table (mesDistance) and combined into a median, because the
/// individual estimates scatter by roughly a factor of two. The lookup is cached per session and
/// backed by a small built-in list for offline operation.
/// </summary>
public static class ObjectDistanceResolver
{
    public const string SimbadTapUrl = "https://simbad.cds.unistra.fr/simbad/sim-tap/sync";

    /// <summary>
    /// A single client is reused for every request. Its 20 s timeout surfaces as a
    /// TaskCanceledException, which ResolveAsync treats as an outage as long as the caller's token
    /// has not been cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The cache is keyed by the normalized text and stores null values too, so a confirmed "no
    /// distance" is also remembered and not queried again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ObjectDistance?> Cache = new();

    public static async Task<ObjectDistance?> ResolveAsync(
        string text,
        IEnumerable<string>? knownIdentifiers = null,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        text = text.Trim();
        // Coordinate input has no distance to look up, so it returns null without touching the
        // cache or the network.
        if (text.Length == 0 || ObjectResolver.TryParseCoordinates(text, out _, out _))
            return null;

        string key = ObjectResolver.Normalize(text);
        // TryGetValue tells a cached null apart from a missing entry, so a remembered negative
        // answer also returns immediately.
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        // The alias lookup uses the same normalized key as the cache. A designation found directly
        // in the text takes precedence over an alias.
        string? designation = ObjectResolver.Designation(text)
            ?? (Aliases.TryGetValue(key, out string? alias) ? ObjectResolver.Designation(alias) : null);
        string name = designation ?? text;

        ObjectDistance? result = null;
        bool simbadFailed = false;
        // HTTP failures, timeouts and unexpected CSV layouts are logged and fall through to the
        // offline list. Cancellation requested by the caller is not caught and propagates, as do
        // all other exception types.
        try
        {
            result = await QuerySimbadAsync(name, Variants(text, designation, knownIdentifiers), ct);
            if (result is null)
                log?.Report(Loc.Format("strLogSimbadNoDistance", name));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or FormatException)
                                   && !ct.IsCancellationRequested)
        {
            log?.Report(Loc.Format("strLogSimbadUnreachable", ex.Message));
            simbadFailed = true;
        }

        if (result is null)
        {
            // Compare canonically (spaces, leading zeros), so "M 033" still hits the offline list.
            string canonicalKey = designation is null ? key : ObjectResolver.Normalize(designation);
            // A built-in value is reported with a measurement count of 0, which marks it as not
            // coming from SIMBAD.
            if (BuiltInPc.TryGetValue(canonicalKey, out double pc))
                result = new ObjectDistance(name, pc, Loc.Get("strBuiltInListRounded"), 0);
        }

        // Only a definitive answer is cached for the session; a transient SIMBAD outage must not
        // suppress the correct result once the site is reachable again.
        if (!simbadFailed)
            Cache[key] = result;
        // If SIMBAD answered without a distance and the offline list has no entry, null is
        // returned and cached.
        return result;
    }

    /// <summary>The typed text, its SIMBAD name form, and the catalogue designation, for any identifier.</summary>
    private static List<string> Variants(string text, string? designation, IEnumerable<string>? knownIdentifiers)
    {
        // The raw text and its "NAME " form are always included, since popular names may be stored
        // in SIMBAD's ident table in that form.
        var ids = new List<string> { text, "NAME " + text };
        if (designation is not null)
        {
            // Example: "M 033" splits into "M" and "033", giving "M 33", "M33" and the padded "M
            // 33". A designation with no number part, or one made only of zeros, yields the number
            // "0".
            string[] split = designation.Split(' ', 2);
            string cat = split[0];
            string num = split.Length > 1 ? split[1].TrimStart('0') : "";
            if (num.Length == 0)
                num = "0";
            ids.Add($"{cat} {num}");
            ids.Add(cat + num);
            // Padding reproduces fixed-width spellings. For NGC and IC with four digits, e.g. "NGC
            // 7000", the padded form matches the plain one, and Distinct removes it.
            int pad = cat switch { "M" => 3, "NGC" => 4, "IC" => 4, _ => 0 };
            if (pad > 0)
                ids.Add($"{cat} {num.PadLeft(pad)}");
            if (cat == "SH2")
                ids.Add("SH 2-" + num);
        }

        // Only the first 20 known identifiers are used, which keeps the IN list and the request
        // size bounded.
        if (knownIdentifiers is not null)
            ids.AddRange(knownIdentifiers.Take(20));

        // Distinct keeps the first occurrence, so the order of the spellings is preserved and
        // blank entries are dropped before quoting.
        return ids.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    private static async Task<ObjectDistance?> QuerySimbadAsync(string name, List<string> ids, CancellationToken ct)
    {
        // Single quotes are doubled to form valid ADQL string literals, e.g. O'Neil becomes
        // 'O''Neil'.
        string idList = string.Join(", ", ids.Select(s => "'" + s.Replace("'", "''") + "'"));
        // Joining on ident lets any matching spelling select the object. If the spellings resolve
        // to different objects, rows for all of them come back.
        string query = "SELECT d.oidref, d.dist, d.unit, d.bibcode FROM mesDistance AS d " +
                       "JOIN ident AS i ON d.oidref = i.oidref " +
                       $"WHERE i.id IN ({idList})";
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["REQUEST"] = "doQuery",
            ["LANG"] = "ADQL",
            ["FORMAT"] = "csv",
            ["QUERY"] = query,
        });
        using var resp = await Http.PostAsync(SimbadTapUrl, content, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        // A non-success status becomes an HttpRequestException, which ResolveAsync handles as an
        // outage, so that answer is not cached.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");

        // CR characters are stripped so CRLF and LF replies parse alike. An empty body counts as
        // "no distance" rather than as a failure.
        string[] lines = body.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;
        // Header names are lowercased for lookup. The bibcode column is optional, but the other
        // three are required.
        var headers = ParseCsvLine(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
        int oidCol = headers.IndexOf("oidref");
        int distCol = headers.IndexOf("dist");
        int unitCol = headers.IndexOf("unit");
        int bibCol = headers.IndexOf("bibcode");
        if (oidCol < 0 || distCol < 0 || unitCol < 0)
            throw new FormatException(Loc.Get("strErrSimbadUnexpected"));

        // Measurements grouped per object, duplicates (same value, unit and bibcode) counted once.
        var objects = new Dictionary<string, Dictionary<string, double>>();
        foreach (string line in lines.Skip(1))
        {
            var f = ParseCsvLine(line);
            // Rows too short to hold the required columns are skipped rather than indexed out of
            // range.
            if (f.Count <= Math.Max(oidCol, Math.Max(distCol, unitCol)))
                continue;
            // Unparseable, zero or negative distances are discarded before unit conversion.
            if (!double.TryParse(f[distCol], NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) || dist <= 0)
                continue;
            // Example: a row with 1.2 and "kpc" is stored as 1200 pc. Any unit outside pc, kpc and
            // Mpc maps to 0 and the row is skipped.
            double toPc = f[unitCol].Trim().ToLowerInvariant() switch
            {
                "pc" => 1.0,
                "kpc" => 1e3,
                "mpc" => 1e6,
                _ => 0.0,
            };
            if (toPc == 0)
                continue;
            string bibcode = bibCol >= 0 && bibCol < f.Count ? f[bibCol] : "";
            if (!objects.TryGetValue(f[oidCol], out var measurements))
                objects[f[oidCol]] = measurements = [];
            // Several ident rows matching the same object repeat each measurement in the join.
            // Keying on value, unit and bibcode collapses those duplicates, so each measurement is
            // counted once.
            measurements[$"{dist.ToString(CultureInfo.InvariantCulture)}|{f[unitCol].Trim()}|{bibcode}"] = dist * toPc;
        }
        if (objects.Count == 0)
            return null;

        // The object with the most measurements wins; its distance is the median of those values
        // (geometric mean of the two middle values for an even count).
        var mostMeasured = objects.Values.MaxBy(m => m.Count)!;
        // Example: [700, 765, 800] gives 765. [500, 700, 800, 1000] gives sqrt(700 × 800), about
        // 748.3 pc.
        var ordered = mostMeasured.Values.OrderBy(v => v).ToList();
        int n = ordered.Count;
        double pc = n % 2 == 1 ? ordered[n / 2] : Math.Sqrt(ordered[n / 2 - 1] * ordered[n / 2]);
        // The basis text distinguishes a single measurement from a median over n values, and n is
        // returned as the measurement count.
        string basis = n == 1 ? Loc.Get("strSimbadOneMeasurement") : Loc.Format("strSimbadMedian", n);
        return new ObjectDistance(name, pc, basis, n);
    }

    /// <summary>Minimal RFC 4180 field splitting (SIMBAD quotes the bibcode column).</summary>
    private static List<string> ParseCsvLine(string line)
    {
        // The parser is a two-state scanner: inside quotes, commas are literal, and outside quotes
        // they end a field.
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field yields one literal quote. Example:
                // 1,"x,""y""",z gives 1 / x,"y" / z.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    cur.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote opens quoting even in the middle of a field, and the quote characters
                // themselves are never copied.
                quoted = true;
            }
            else if (c == ',')
            {
                fields.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(c);
            }
        }
        // The last field is always added, so "a,b," yields three fields and an empty line yields
        // one empty field.
        fields.Add(cur.ToString());
        return fields;
    }

    // Common German/popular-name aliases for the app's resolvable objects.
    private static readonly Dictionary<string, string> Aliases = new()
    {
        // Galaxies
        ["ANDROMEDA"] = "M 31", ["ANDROMEDAGALAXIE"] = "M 31", ["ANDROMEDAGALAXY"] = "M 31",
        ["ANDROMEDANEBEL"] = "M 31",
        ["DREIECKSNEBEL"] = "M 33", ["DREIECKSGALAXIE"] = "M 33", ["TRIANGULUMGALAXY"] = "M 33",
        ["WHIRLPOOLGALAXY"] = "M 51", ["WHIRLPOOLGALAXIE"] = "M 51", ["STRUDELGALAXIE"] = "M 51",
        ["BODESGALAXIE"] = "M 81", ["BODESGALAXY"] = "M 81",
        ["ZIGARRENGALAXIE"] = "M 82", ["CIGARGALAXY"] = "M 82",
        ["FEUERRADGALAXIE"] = "M 101", ["PINWHEELGALAXY"] = "M 101",
        ["SOMBRERO"] = "M 104", ["SOMBREROGALAXIE"] = "M 104", ["SOMBREROGALAXY"] = "M 104",
        // Emission, dust and planetary nebulae
        ["ORIONNEBEL"] = "M 42", ["ORIONNEBULA"] = "M 42", ["PLEJADEN"] = "M 45", ["PLEIADES"] = "M 45",
        ["KREBSNEBEL"] = "M 1", ["CRABNEBULA"] = "M 1", ["LAGUNENNEBEL"] = "M 8", ["LAGOONNEBULA"] = "M 8",
        ["ADLERNEBEL"] = "M 16", ["EAGLENEBULA"] = "M 16",
        ["OMEGANEBEL"] = "M 17", ["OMEGANEBULA"] = "M 17", ["SCHWANENNEBEL"] = "M 17", ["SWANNEBULA"] = "M 17",
        ["TRIFIDNEBEL"] = "M 20", ["TRIFIDNEBULA"] = "M 20",
        ["HANTELNEBEL"] = "M 27", ["DUMBBELLNEBULA"] = "M 27",
        ["RINGNEBEL"] = "M 57", ["RINGNEBULA"] = "M 57",
        ["EULENNEBEL"] = "M 97", ["OWLNEBULA"] = "M 97",
        ["NORDAMERIKANEBEL"] = "NGC 7000", ["NORTHAMERICANEBULA"] = "NGC 7000", ["PELIKANNEBEL"] = "IC 5070",
        ["PELICANNEBULA"] = "IC 5070",
        ["CIRRUS"] = "NGC 6960", ["CIRRUSNEBEL"] = "NGC 6960", ["SCHLEIERNEBEL"] = "NGC 6960",
        ["VEIL"] = "NGC 6960", ["VEILNEBULA"] = "NGC 6960", ["WESTLICHERSCHLEIER"] = "NGC 6960",
        ["WESTERNVEIL"] = "NGC 6960", ["HEXENBESEN"] = "NGC 6960", ["WITCHSBROOM"] = "NGC 6960",
        ["ÖSTLICHERSCHLEIER"] = "NGC 6992", ["OESTLICHERSCHLEIER"] = "NGC 6992", ["EASTERNVEIL"] = "NGC 6992",
        ["SICHELNEBEL"] = "NGC 6888", ["CRESCENTNEBULA"] = "NGC 6888",
        ["BLASENNEBEL"] = "NGC 7635", ["BUBBLENEBULA"] = "NGC 7635",
        ["PACMAN"] = "NGC 281", ["PACMANNEBULA"] = "NGC 281",
        ["ROSETTENNEBEL"] = "NGC 2237", ["ROSETTENEBULA"] = "NGC 2237", ["FLAMMENNEBEL"] = "NGC 2024",
        ["FLAMENEBULA"] = "NGC 2024",
        ["PFERDEKOPFNEBEL"] = "IC 434", ["HORSEHEADNEBULA"] = "IC 434",
        ["HERZNEBEL"] = "IC 1805", ["HEARTNEBULA"] = "IC 1805",
        ["SEELENNEBEL"] = "IC 1848", ["SOULNEBULA"] = "IC 1848",
        ["ELEFANTENRÜSSEL"] = "IC 1396", ["ELEFANTENRUESSEL"] = "IC 1396", ["ELEPHANTSTRUNK"] = "IC 1396",
        ["HELIXNEBEL"] = "NGC 7293", ["HELIXNEBULA"] = "NGC 7293",
        ["KATZENAUGENNEBEL"] = "NGC 6543", ["CATSEYENEBULA"] = "NGC 6543",
    };

    // Offline fallback only: rounded, order-of-magnitude values.
    private static readonly Dictionary<string, double> BuiltInPc = new()
    {
        ["M31"] = 765e3, ["NGC224"] = 765e3, ["M32"] = 765e3, ["M110"] = 800e3,
        ["M33"] = 840e3, ["NGC598"] = 840e3,
        ["M51"] = 8.6e6, ["M63"] = 9.0e6, ["M64"] = 5.3e6, ["M65"] = 10.7e6, ["M66"] = 11.0e6,
        ["M74"] = 9.5e6, ["M77"] = 14.4e6,
        ["M81"] = 3.6e6, ["M82"] = 3.5e6, ["M83"] = 4.6e6, ["M87"] = 16.5e6, ["M94"] = 4.7e6,
        ["M101"] = 6.4e6, ["M104"] = 9.5e6, ["M106"] = 7.4e6,
        ["NGC253"] = 3.5e6, ["NGC891"] = 9.5e6, ["NGC2403"] = 3.2e6, ["NGC4565"] = 12e6,
        ["NGC7331"] = 14e6,
        ["M1"] = 2000, ["M8"] = 1250, ["M16"] = 1740, ["M17"] = 1700, ["M20"] = 1250, ["M27"] = 400,
        ["M42"] = 410, ["M43"] = 410, ["M45"] = 136, ["M57"] = 790, ["M76"] = 780, ["M78"] = 415, ["M97"] = 620,
        ["NGC6960"] = 730, ["NGC6992"] = 730, ["NGC6995"] = 730, ["NGC7000"] = 795, ["IC5070"] = 795,
        ["NGC6888"] = 1500, ["NGC7635"] = 2700, ["NGC281"] = 2900, ["NGC2237"] = 1500, ["NGC2244"] = 1500,
        ["NGC2024"] = 400, ["IC434"] = 400, ["IC1396"] = 900, ["IC1805"] = 2100, ["IC1848"] = 2100,
        ["NGC7293"] = 200, ["NGC6543"] = 1000,
    };
}
