/*
 * Builds a CSV catalog of bright stars by sending a series of SPARQL queries to a Wikidata
 * endpoint and merging the returned rows per entity. Every query reuses one candidate clause, so
 * each one returns facts about the same set of objects. RunAsync posts a query, retries when the
 * request times out, and turns the JSON bindings into Row objects. BuildAsync folds those rows
 * into Entry objects keyed by entity id, and it needs all the queries to finish before it filters
 * and reduces the entries. It then replaces system entries with their components, merges
 * near-coincident positions starting with the brightest, and writes the survivors sorted by right
 * ascension.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Baut den Katalog heller Sterne aus Wikidata über einen SPARQL-Endpunkt (QLever).
///
/// Ausgewählt werden Objekte mit Johnson-V-Helligkeit bis <see cref="VMagLimit"/>.
/// Werte mit Rang Deprecated werden übergangen; gibt es Preferred-Werte, zählen
/// nur diese. Die Helligkeit ist der Median der Werte, die Parallaxe die mit der
/// kleinsten Unsicherheit. Sternhaufen, Galaxien, Nebel und ähnliche Nicht-Sterne
/// fallen über ihre P31-Klassen heraus. Systemeinträge, deren Komponenten die
/// Systemhelligkeit erklären, werden durch die Komponenten ersetzt; Einträge näher
/// als <see cref="DuplicateArcsec"/> gelten als doppelt.
/// </summary>
public sealed class BrightStarCatalogBuilder
{
    /// <summary>Öffentlicher QLever-Endpunkt für Wikidata.</summary>
    public const string DefaultEndpoint = "https://qlever.cs.uni-freiburg.de/api/wikidata";

    /// <summary>
    /// Every query is posted to this address, and it is also echoed into the CSV header.
    /// </summary>
    public string Endpoint { get; init; } = DefaultEndpoint;

    /// <summary>Obergrenze der Johnson-V-Helligkeit.</summary>
    public double VMagLimit { get; init; } = 7.5;

    /// <summary>Sterne unter diesem Winkelabstand (Bogensekunden) gelten als doppelt.</summary>
    public double DuplicateArcsec { get; init; } = 5.0;

    // Eine Instanz für alle Aufrufe – pro Abfrage einen neuen HttpClient anzulegen
    // kostet den Aufbau der Verbindung jedesmal und macht unter Last gern den Port eng
    static readonly HttpClient Http = CreateHttp();

    static HttpClient CreateHttp()
    {
        // The five-minute timeout surfaces as an OperationCanceledException, which RunAsync treats
        // as a reason to retry; the Accept header asks for SPARQL JSON results, which is the shape
        // RunAsync parses.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DeepFlight-CatalogBuilder/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/sparql-results+json");
        return http;
    }

    /// <summary>
    /// This is matched against each P31 class label, or against the bare entity id when no English
    /// label exists. A single match on any class drops the entry. The anchored alternatives only
    /// hit labels that begin with those words, and the last one only hits the exact label.
    /// </summary>
    static readonly Regex NonStellar = new(
        "cluster|galax|nebula|planet|supernova|\\bnova\\b|asterism|association|moving group|" +
        "H II|Herbig.Haro|star-forming|gamma-ray burst|BL Lac|active galactic|remnant|kinematics|" +
        "^gas giant|^ice giant|^astronomical object$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// This is case-sensitive and anchored at the start. A name such as "HD 1234", or a bare entity
    /// id with no label, counts as a designation, so DisplayName suppresses it.
    /// </summary>
    static readonly Regex CatalogDesignation = new(
        "^(HD|HR|HIP|BD|SAO|GC|Gaia|TYC|2MASS|CD|CPD|GSC|PPM|NGC|IC|Q\\d)", RegexOptions.Compiled);

    const string VBand = "Q4892529";   // wd:Q4892529 – Johnson-V
    const string Mas = "Q21500224";    // Milliarcsecond
    const string Arcsec = "Q829073";   // Bogensekunde

    /// <summary>
    /// RunAsync prepends this block to every query string.
    /// </summary>
    const string Prefixes =
        "PREFIX wd: <http://www.wikidata.org/entity/> " +
        "PREFIX wdt: <http://www.wikidata.org/prop/direct/> " +
        "PREFIX p: <http://www.wikidata.org/prop/> " +
        "PREFIX ps: <http://www.wikidata.org/prop/statement/> " +
        "PREFIX psv: <http://www.wikidata.org/prop/statement/value/> " +
        "PREFIX pq: <http://www.wikidata.org/prop/qualifier/> " +
        "PREFIX wikibase: <http://wikiba.se/ontology#> " +
        "PREFIX rdfs: <http://www.w3.org/2000/01/rdf-schema#> ";

    /// <summary>
    /// This is the mutable accumulator for one entity id. The lists collect raw values from the
    /// queries, and VMag, Parallax and ParallaxErr are only set by the reduction loop in
    /// BuildAsync.
    /// </summary>
    sealed class Entry
    {
        public required string Id;
        public readonly List<(double V, bool Preferred)> V = [];
        public double? Ra, Dec, PmRa, PmDec;
        public string? Sp, Name;
        /// <summary>
        /// Parallax values are stored already converted to milliarcseconds.
        /// </summary>
        public readonly List<(double Val, double? Err, bool Preferred)> Plx = [];
        public readonly List<string> Classes = [];
        public readonly List<string> Parts = [];
        public double VMag;
        public double? Parallax, ParallaxErr;
    }

    /// <summary>
    /// Total counts the entries that passed the magnitude and class filters, before systems and
    /// duplicates are removed. Written is the number of CSV rows.
    /// </summary>
    public sealed record BuildResult(string Csv, int Total, int NonStellar, int Systems, int Duplicates, int Written);

    public async Task<BuildResult> BuildAsync(IProgress<string>? log = null, CancellationToken ct = default)
    {
        var map = new Dictionary<string, Entry>();
        // The map is shared by all the query loops, so an id first seen in any query gets an
        // Entry, and later queries add to it.
        Entry EntryFor(string id) => map.TryGetValue(id, out var e) ? e : map[id] = new Entry { Id = id };

        // The limit is formatted with "R" and the invariant culture so that the SPARQL literal
        // keeps a dot as the decimal separator. The candidate clause only requires one V value at
        // or below the limit and a right ascension.
        var candidates =
            $"?s p:P1215 ?ms0 . ?ms0 ps:P1215 ?v0 ; pq:P1227 wd:{VBand} . " +
            $"FILTER(?v0 <= {VMagLimit.ToString("R", CultureInfo.InvariantCulture)}) " +
            $"?s wdt:P6257 ?ra0 .";

        // Helligkeitswerte mit Rang; Deprecated wird übergangen, Preferred markiert.
        var phot = await RunAsync(
            $"SELECT DISTINCT ?s ?v ?rank WHERE {{ {candidates} " +
            $"?s p:P1215 ?ms . ?ms ps:P1215 ?v ; pq:P1227 wd:{VBand} ; " +
            $"wikibase:rank ?rank . }}",
            "V-Helligkeiten", log, ct);
        foreach (var r in phot)
        {
            // Rank is "Normal" when the binding lacks it, so only an explicit Deprecated rank
            // excludes a value.
            if (r.Rank == "Deprecated") continue;
            if (r.Num("v") is not { } v) continue;
            var e = EntryFor(r.Id!);
            e.V.Add((v, r.Rank == "Preferred"));
        }

        var pos = await RunAsync(
            $"SELECT DISTINCT ?s ?ra ?dec WHERE {{ {candidates} " +
            "?s wdt:P6257 ?ra ; wdt:P6258 ?dec . }",
            "Positionen", log, ct);
        foreach (var r in pos)
        {
            var e = EntryFor(r.Id!);
            // Only the first row per entity is used, and RA and Dec are taken from the same row so
            // that the pair stays consistent.
            if (e.Ra is null) { e.Ra = r.Num("ra"); e.Dec = r.Num("dec"); }
        }

        var parallax = await RunAsync(
            $"SELECT DISTINCT ?s ?plx ?u ?rank ?up ?lo WHERE {{ {candidates} " +
            "?s p:P2214 ?st . ?st psv:P2214 ?vn ; wikibase:rank ?rank . " +
            "?vn wikibase:quantityAmount ?plx ; wikibase:quantityUnit ?u . " +
            "OPTIONAL { ?vn wikibase:quantityUpperBound ?up ; wikibase:quantityLowerBound ?lo } }",
            "Parallaxen", log, ct);
        foreach (var r in parallax)
        {
            if (r.Rank == "Deprecated") continue;
            if (r.Num("plx") is not { } plx) continue;
            // Only milliarcseconds and arcseconds are understood, and NaN marks any other unit so
            // that the value is skipped. For example, 0.0124 arcsec becomes 12.4 mas.
            var scale = r.Entity("u") switch { Mas => 1.0, Arcsec => 1000.0, _ => double.NaN };
            if (double.IsNaN(scale)) continue;
            // The half-width of the bounds becomes the error. For example, bounds of 12.4 and 11.6
            // mas give 0.4 mas. The error exists only when both bounds are present, and a width of
            // zero or less counts as unknown.
            double? err = r.Num("up") is { } up && r.Num("lo") is { } lo ? (up - lo) / 2 * scale : null;
            EntryFor(r.Id!).Plx.Add((plx * scale, err is > 0 ? err : null, r.Rank == "Preferred"));
        }

        var motion = await RunAsync(
            $"SELECT DISTINCT ?s ?pmra ?pmde WHERE {{ {candidates} " +
            "OPTIONAL { ?s wdt:P10752 ?pmra } OPTIONAL { ?s wdt:P10751 ?pmde } }",
            "Eigenbewegungen", log, ct);
        foreach (var r in motion)
        {
            var e = EntryFor(r.Id!);
            // Both properties are OPTIONAL in the query, so a row can carry just one of them. Each
            // field takes the first non-null value it sees.
            if (e.PmRa is null) e.PmRa = r.Num("pmra");
            if (e.PmDec is null) e.PmDec = r.Num("pmde");
        }

        var sp = await RunAsync(
            $"SELECT DISTINCT ?s ?sp WHERE {{ {candidates} ?s wdt:P215 ?sp . }}",
            "Spektralklassen", log, ct);
        foreach (var r in sp)
        {
            var e = EntryFor(r.Id!);
            if (e.Sp is null) e.Sp = r.Str("sp");
        }

        var classes = await RunAsync(
            $"SELECT DISTINCT ?s ?c ?cl WHERE {{ {candidates} ?s wdt:P31 ?c . " +
            "OPTIONAL { ?c rdfs:label ?cl FILTER(LANG(?cl)=\"en\") } }",
            "Objektklassen", log, ct);
        foreach (var r in classes)
        {
            var e = EntryFor(r.Id!);
            // When there is no English label, the entity id is kept instead, so every P31 row
            // still adds one class string.
            e.Classes.Add(r.Str("cl") ?? r.Entity("c") ?? "");
        }
        foreach (var r in await RunAsync(
            $"SELECT DISTINCT ?s ?l WHERE {{ {candidates} " +
            "?s rdfs:label ?l FILTER(LANG(?l)=\"en\") }",
            "Namen", log, ct))
        {
            var e = EntryFor(r.Id!);
            if (e.Name is null) e.Name = r.Str("l");
        }
        foreach (var r in await RunAsync(
            $"SELECT DISTINCT ?s ?part WHERE {{ {candidates} ?s wdt:P527 ?part . }}",
            "Komponenten", log, ct))
        {
            // Parts are stored as entity ids. They are resolved against the filtered entries only
            // later.
            if (r.Entity("part") is { } part) EntryFor(r.Id!).Parts.Add(part);
        }

        var entries = new List<Entry>();
        int nonStellar = 0;

        foreach (var e in map.Values)
        {
            // An entry needs a position and at least one usable V value. Ids that appear only in
            // the other queries end here.
            if (e.Ra is null || e.Dec is null || e.V.Count == 0) continue;
            var vs = (e.V.Any(x => x.Preferred) ? e.V.Where(x => x.Preferred) : e.V)
                .Select(x => x.V).OrderBy(x => x).ToList();
            // For an even count this takes the lower middle value: with 5.0, 5.1, 5.2 and 5.3 the
            // index is (4-1)/2 = 1, giving 5.1.
            e.VMag = vs[(vs.Count - 1) / 2]; // median
            // The candidate query only guarantees that one value is at or below the limit. With
            // values 7.4, 7.6 and 7.8, the median 7.6 exceeds 7.5 and the entry is dropped.
            if (e.VMag > VMagLimit) continue;
            if (e.Classes.Any(c => NonStellar.IsMatch(c))) { nonStellar++; continue; }
            if (e.Plx.Count > 0)
            {
                var competing = e.Plx.Any(x => x.Preferred) ? e.Plx.Where(x => x.Preferred).ToList() : e.Plx;
                // A missing error sorts as double.MaxValue, so a value without bounds wins only if
                // no competitor has bounds. OrderBy is stable, so ties keep the order in which the
                // values arrived.
                var pick = competing.OrderBy(x => x.Err ?? double.MaxValue).First();
                e.Parallax = pick.Val;
                e.ParallaxErr = pick.Err;
            }
            entries.Add(e);
        }
        int total = entries.Count;

        // Systems and duplicate merging work on this dictionary; removing a system here keeps it
        // out of the output.
        var byId = entries.ToDictionary(s => s.Id);
        int systems = 0;
        var withParts = entries.Where(s => s.Parts.Count > 0).ToList();
        foreach (var sys in withParts)
        {
            // Parts are only kept if they survived filtering themselves. A self-reference is
            // dropped, and so is a part whose own entry was already removed as a system.
            var parts = sys.Parts.Where(byId.ContainsKey).Select(p => byId[p])
                .Where(p => p != sys).ToList();
            if (parts.Count == 0) continue;
            // sanity check: parts must account for the system magnitude
            double flux = parts.Sum(p => Math.Pow(10, -0.4 * p.VMag));
            // The component fluxes are summed and turned back into a magnitude. Two parts of 1.0
            // mag give 2×0.398 = 0.796, which is -2.5·log10 ≈ 0.25 mag. The system is replaced
            // only if this is no fainter than its own VMag plus 0.5.
            if (-2.5 * Math.Log10(flux) > sys.VMag + 0.5) continue;
            foreach (var p in parts)
            {
                // Components inherit parallax and spectral type from the system only where they
                // have none of their own; the parallax error comes only with the parallax.
                if (p.Parallax is null)
                {
                    p.Parallax = sys.Parallax;
                    p.ParallaxErr = sys.ParallaxErr;
                }
                // The spectral type is copied only if the component has none of its own.
                p.Sp ??= sys.Sp;
            }
            byId.Remove(sys.Id);
            systems++;
        }

        // Einträge näher als DuplicateArcsec gelten als doppelt: der hellere bleibt
        // und übernimmt fehlende Angaben des schwächeren.
        var written = new List<Entry>();
        // Entries are bucketed into declination rows 0.05 degrees high. The lookup below scans
        // only the row of the entry and its two neighbours, which covers radii of up to 0.05
        // degrees (180 arcsec).
        var cells = new Dictionary<int, List<Entry>>();
        double radius = DuplicateArcsec / 3600; // Grad
        int dupes = 0;
        // Processing in order of brightness means that whichever entry is kept is the brighter
        // one, and each later match folds into it.
        foreach (var e in byId.Values.OrderBy(s => s.VMag))
        {
            // Floor keeps the rows contiguous across zero; for example, Dec -0.01 gives
            // floor(-0.2) = -1.
            var cy = (int)Math.Floor(e.Dec!.Value / 0.05);
            var cosDec = Math.Cos(e.Dec.Value * Math.PI / 180);
            Entry? existing = null;
            for (int dy = cy - 1; dy <= cy + 1 && existing is null; dy++)
                if (cells.TryGetValue(dy, out var row))
                    foreach (var c in row)
                    {
                        // Adding 540 and taking the modulo 360 wraps the RA difference into [-180,
                        // 180): for 359.9 and 0.1 this gives 899.8 % 360 - 180 = -0.2 degrees. The
                        // difference is then scaled by cos Dec to get an on-sky distance.
                        var dRa = ((c.Ra!.Value - e.Ra!.Value + 540) % 360 - 180) * cosDec;
                        var dDec = c.Dec!.Value - e.Dec.Value;
                        if (dRa * dRa + dDec * dDec < radius * radius) { existing = c; break; }
                    }
            if (existing is not null)
            {
                dupes++;
                if (existing.Parallax is null)
                {
                    existing.Parallax = e.Parallax;
                    existing.ParallaxErr = e.ParallaxErr;
                }
                existing.Sp ??= e.Sp;
                // The brighter entry takes over the fainter one's name only if its own name is
                // empty or a catalog designation, and it keeps its own if the other name is null.
                if (DisplayName(existing.Name) is null) existing.Name = e.Name ?? existing.Name;
                continue;
            }
            written.Add(e);
            if (!cells.TryGetValue(cy, out var list)) cells[cy] = list = [];
            list.Add(e);
        }

        var csv = new StringBuilder();
        csv.AppendLine("# DeepFlight – Katalog heller Sterne");
        // The header carries the UTC build date, so two runs on different days give different text
        // even from the same data.
        csv.AppendLine($"# Erzeugt {DateTime.UtcNow:yyyy-MM-dd} mit SelleLio.CatalogBuilder aus Wikidata (https://www.wikidata.org)");
        csv.AppendLine("# Lizenz der Daten: CC0 1.0 (gemeinfrei), https://creativecommons.org/publicdomain/zero/1.0/");
        csv.AppendLine($"# Abfrage: {Endpoint}; Auswahl: Johnson-V <= {VMagLimit.ToString(CultureInfo.InvariantCulture)}, ohne Sternhaufen/Galaxien/Nebel");
        csv.AppendLine("# Positionen ICRS, Epoche J2000; Eigenbewegung mas/Jahr (pmra mit cos dec); Parallaxe mas");
        csv.AppendLine("# Keine Daten aus den Hipparcos- oder Tycho-Dateien der ESA verwendet.");
        csv.AppendLine("wikidata,name,ra,dec,pmra,pmdec,vmag,plx,plx_err,sptype");
        // Commas inside names become spaces, and commas and spaces are removed from spectral
        // types, so no field can break the column layout. Data rows end in '\n' regardless of
        // platform.
        foreach (var e in written.OrderBy(s => s.Ra))
        {
            csv.Append(e.Id).Append(',')
               .Append(DisplayName(e.Name)?.Replace(',', ' ') ?? "").Append(',')
               .Append(FormatInvariant(e.Ra, "F6")).Append(',')
               .Append(FormatInvariant(e.Dec, "F6")).Append(',')
               .Append(FormatInvariant(e.PmRa, "0.###")).Append(',')
               .Append(FormatInvariant(e.PmDec, "0.###")).Append(',')
               .Append(FormatInvariant(e.VMag, "0.###")).Append(',')
               .Append(FormatInvariant(e.Parallax, "0.####")).Append(',')
               .Append(FormatInvariant(e.ParallaxErr, "0.####")).Append(',')
               .Append(e.Sp?.Replace(",", "").Replace(" ", "") ?? "")
               .Append('\n');
        }

        log?.Report($"Katalog: {total} Sterne bis V {VMagLimit.ToString(CultureInfo.InvariantCulture)}, " +
                    $"{nonStellar} Nicht-Sterne entfernt, {systems} Systemeinträge durch Komponenten ersetzt, " +
                    $"{dupes} Doppelte entfernt, {written.Count} geschrieben");

        return new(csv.ToString(), total, nonStellar, systems, dupes, written.Count);
    }

    /// <summary>
    /// Null, NaN and infinite values become empty fields, and the invariant culture keeps dots as
    /// the decimal separators.
    /// </summary>
    static string FormatInvariant(double? x, string fmt) =>
        x is { } v && double.IsFinite(v) ? v.ToString(fmt, CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// This returns a trimmed name, or null for blank names and for names that the designation
    /// pattern treats as catalog ids.
    /// </summary>
    static string? DisplayName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !CatalogDesignation.IsMatch(name) ? name.Trim() : null;

    async Task<List<Row>> RunAsync(string query, string what, IProgress<string>? log, CancellationToken ct)
    {
        // The retry wait starts at 8 seconds and doubles up to a maximum of 64: 8, 16, 32, 64, 64,
        // and so on. There is no retry limit.
        for (var delay = 8; ; delay = Math.Min(delay * 2, 64))
        {
            string text;
            try
            {
                using var resp = await Http.PostAsync(Endpoint,
                    content: new FormUrlEncodedContent(new Dictionary<string, string> { ["query"] = Prefixes + query }), ct);
                text = await resp.Content.ReadAsStringAsync(ct);
                // An HTTP error status is thrown with up to 300 characters of the body. It is not
                // caught below, so it ends the whole build.
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Endpunkt-Fehler ({resp.StatusCode}): {text[..Math.Min(300, text.Length)]}");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                log?.Report($"  Wiederhole ({what}, {delay} s)");
                await Task.Delay(delay * 1000, ct);
                continue;
            }

            using var doc = JsonDocument.Parse(text);
            var rows = new List<Row>();
            // Only the "value" of each binding is kept, so datatype and language tags are dropped
            // and every cell becomes a string.
            foreach (var binding in doc.RootElement.GetProperty("results").GetProperty("bindings").EnumerateArray())
            {
                var values = new Dictionary<string, string>();
                foreach (var p in binding.EnumerateObject())
                    if (p.Value.GetProperty("value").GetString() is { } s) values[p.Name] = s;
                rows.Add(new Row(values));
            }
            log?.Report($"  {rows.Count} {what}");
            return rows;
        }
    }

    sealed class Row
    {
        readonly Dictionary<string, string> _v;
        public Row(Dictionary<string, string> values) => _v = values;

        /// <summary>
        /// The subject variable is "s" in every query, so this gives the bare entity id.
        /// </summary>
        public string? Id => Entity("s");

        public string? Str(string k) => _v.TryGetValue(k, out var s) ? s : null;

        public double? Num(string k) =>
            Str(k) is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

        /// <summary>
        /// This keeps the text after the last slash, which turns a full entity URI into an id such
        /// as those compared against the unit constants.
        /// </summary>
        public string? Entity(string k) => Str(k) is { } s ? s[(s.LastIndexOf('/') + 1)..] : null;

        /// <summary>
        /// Text after the '#' with "Rank" removed, so "…#PreferredRank" becomes "Preferred"; an
        /// unbound rank yields "Normal".
        /// </summary>
        public string Rank => Str("rank") is { } s ? s[(s.LastIndexOf('#') + 1)..].Replace("Rank", "") : "Normal";
    }
}
