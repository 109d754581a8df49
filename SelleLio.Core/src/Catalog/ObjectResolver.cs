using System.Globalization;
using System.Text.RegularExpressions;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Resolves a target label or coordinates to J2000 RA/Dec. Order: directly
/// parseable coordinates (no network) → CDS Sesame by name → built-in designation list.
/// </summary>
public static partial class ObjectResolver
{
    public const string SesameUrl = "https://cds.unistra.fr/cgi-bin/nph-sesame/-oI/SNV?";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<ResolvedTarget?> ResolveAsync(string text, IProgress<string>? log = null, CancellationToken ct = default)
    {
        text = text.Trim();
        // Whitespace-only input resolves to nothing without any network call.
        if (text.Length == 0) return null;

        // 1) Coordinates need no network.
        if (TryParseCoordinates(text, out var ra0, out var dec0))
            return new ResolvedTarget(text, ra0, dec0, Loc.Get("strSourceCoordinates"), null);

        // 2) Online over Sesame: -oI adds the object's identifiers to the answer (%I lines);
        //    %J lines carry the J2000 coordinates in degrees.
        // Common spellings map to Sesame's own naming ("Active Galaxy M87" → "M 87").
        var query = DesignationRegex().Match(text) is { Success: true } d
            ? d.Groups[1].Value.ToUpperInvariant() + " " + d.Groups[2].Value : text;
        try
        {
            // A cancellation by the caller is not caught below and propagates, while a timeout of
            // the shared client only logs and falls back.
            var payload = await Http.GetStringAsync(SesameUrl + Uri.EscapeDataString(query), ct);
            var lines = payload.Split('\n');
            List<string> aliases = [];
            foreach (var line in lines)   // collect all identifiers of the object
                if (line.StartsWith("%I"))
                {
                    int sp = line.IndexOf(' ');
                    // An identifier line with no space yields an empty key, which is skipped.
                    var key = sp > 0 ? line[(sp + 1)..].Trim() : "";
                    // The same identifier can appear more than once in the answer; only the first
                    // is kept.
                    if (key.Length > 0 && !aliases.Contains(key)) aliases.Add(key);
                }
            // The first %J line with two parseable numbers wins; the alias list is gathered
            // beforehand so it is complete on return.
            foreach (var line in lines)
                if (line.StartsWith("%J "))
                {
                    var p = line[3..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ra) &&
                        double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dec))
                        return new ResolvedTarget(query, ra, dec, "CDS Sesame", aliases);
                }

            // Reached when Sesame answered but gave no usable %J line; the built-in list is tried
            // next.
            log?.Report(Loc.Format("strLogSesameUnknown", query));
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Catalog outage isn't the user's fault
            log?.Report(Loc.Format("strLogSesameUnreachable", e.Message));
        }

        // 3) Fallback: built-in list with the designations Sesame couldn't find.
        var normalized = Normalize(query);
        // The normalized raw text is tried second, because a proper name such as "Orion Nebula"
        // has no designation and only matches the built-in keys in its joined upper-case form.
        if (BuiltIn.TryGetValue(normalized, out var hit) || BuiltIn.TryGetValue(Normalize(text), out hit))
            return new ResolvedTarget(query, hit.Ra, hit.Dec, Loc.Get("strBuiltInList"), null);

        return null;
    }

    /// <summary>
    /// Parses coordinates, tolerating "h m s" words AND typographic separators as found on
    /// observatory pages/in LX200 protocols ("33 32 43 -06 27 25", "+084.7091666667, 23.5"):
    /// colons, commas, h/m/s, ° ' " separate, signs attach to the following number.
    ///   2 numbers → J2000 degrees (RA 0–360, Dec −90–+90)
    ///   6 numbers → sexagesimal: H M S (RA ×15) and D M S (Dec as an own ± group)
    /// </summary>
    public static bool TryParseCoordinates(string text, out double raDeg, out double decDeg)
    {
        raDeg = decDeg = 0;
        // The letters h, m and s are blanked anywhere in the input, so a name that happens to
        // contain only those letters and digits may split into numbers; any other text fails the
        // parse and goes on to the name lookup.
        var parts = text.Replace(':', ' ').Replace(',', ' ').Replace('h', ' ').Replace('m', ' ')
            .Replace('s', ' ').Replace('°', ' ').Replace('\'', ' ').Replace('"', ' ')
            .Replace('−', '-').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double[] v = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
        if (v.Length == 2) { raDeg = v[0]; decDeg = v[1]; }
        else if (v.Length == 6)
        {
            // Sexagesimal RA hours become degrees: 5 35 17 gives (5 + 35/60 + 17/3600) × 15 =
            // 83.82°.
            raDeg = (v[0] + v[1] / 60 + v[2] / 3600) * 15;
            // The sign comes from the text, not the number, so "-00 27 25" still gives a negative
            // declination even though -00 parses as zero.
            double sign = parts[3].StartsWith('-') ? -1 : 1;
            // Abs is taken so that a negative degree part gets its minutes and seconds added away
            // from zero rather than toward it.
            decDeg = sign * (Math.Abs(v[3]) + v[4] / 60 + v[5] / 3600);
        }
        else return false;
        // Parsed values outside RA 0 to below 360 and Dec −90 to +90 are rejected rather than
        // wrapped, so "400 10" falls through to the name lookup.
        return raDeg is >= 0 and < 360 && decDeg is >= -90 and <= 90;
    }

    /// <summary>RA/Dec from the FITS header (sexagesimal h / °).</summary>
    public static bool TryParseHeaderCoordinates(string ra, string dec, out double raDeg, out double decDeg)
    {
        raDeg = decDeg = 0;
        // A null header value fails instead of being joined into the text; RA and Dec must
        // together yield 2 or 6 numbers.
        return ra is not null && dec is not null && TryParseCoordinates(ra + " " + dec, out raDeg, out decDeg);
    }

    /// <summary>
    /// Built-in keys are stored in this form: upper case with spaces and hyphens removed, so "m
    /// 31", "M-31" and "M31" all match "M31".
    /// </summary>
    internal static string Normalize(string s) => s.ToUpperInvariant().Replace(" ", "").Replace("-", "");

    /// <summary>Standardmäßige Bezeichnung einer Katalognummer ("M 31" statt "M031").
    /// Nicht jede Eingabe ist eine—Orion ist keine—dann ist das Ergebnis null.</summary>
    public static string? Designation(string text)
    {
        Match match = DesignationRegex().Match(text);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() + " " + match.Groups[2].Value : null;
    }

    /// <summary>Rückfallliste, wenn der Online-Dienst ein Objekt nicht findet oder nicht erreichbar ist
    /// (Katalognummern und Eigennamen). Position gerundet.</summary>
    private static readonly Dictionary<string, (double Ra, double Dec)> BuiltIn = new()
    {
        ["M1"] = (83.633, 22.015), ["M3"] = (205.548, 28.377), ["M8"] = (270.904, -24.387),
        ["M11"] = (282.771, -6.27), ["M13"] = (250.423, 36.461), ["M16"] = (274.7, -13.807),
        ["M17"] = (275.196, -16.171), ["M20"] = (270.596, -23.03), ["M27"] = (299.902, 22.721),
        ["M31"] = (10.685, 41.269), ["M32"] = (10.674, 40.865), ["M33"] = (23.462, 30.66),
        ["M35"] = (92.25, 24.333), ["M38"] = (82.167, 35.833), ["M42"] = (83.822, -5.391),
        ["M44"] = (130.1, 19.667), ["M45"] = (56.75, 24.117), ["M51"] = (202.47, 47.195),
        ["M57"] = (283.396, 33.029), ["M63"] = (198.955, 42.029), ["M64"] = (194.182, 21.683),
        ["M65"] = (169.733, 13.092), ["M66"] = (170.063, 12.991), ["M74"] = (24.174, 15.784),
        ["M76"] = (25.582, 51.575), ["M77"] = (40.67, -0.013), ["M78"] = (86.691, 0.079),
        ["M81"] = (148.888, 69.065), ["M82"] = (148.97, 69.68), ["M83"] = (204.254, -29.866),
        ["M87"] = (187.706, 12.391), ["M92"] = (259.281, 43.136), ["M94"] = (192.721, 41.12),
        ["M97"] = (168.699, 55.019), ["M101"] = (210.802, 54.349), ["M104"] = (189.998, -11.623),
        ["M106"] = (184.74, 47.304), ["M110"] = (10.092, 41.685),
        ["NGC224"] = (10.685, 41.269), ["NGC253"] = (11.888, -25.288), ["NGC281"] = (13.2, 56.6),
        ["NGC869"] = (34.75, 57.133), ["NGC884"] = (35.583, 57.15), ["NGC891"] = (35.639, 42.349),
        ["NGC2237"] = (97.95, 5.0), ["NGC2244"] = (97.983, 4.933), ["NGC2403"] = (114.214, 65.603),
        ["NGC4565"] = (189.087, 25.988), ["NGC6888"] = (303.025, 38.35), ["NGC6960"] = (311.4, 30.7),
        ["NGC6992"] = (314.0, 31.7), ["NGC7000"] = (314.75, 44.333), ["NGC7293"] = (337.411, -20.837),
        ["NGC7331"] = (339.267, 34.416), ["NGC7635"] = (350.2, 61.2),
        ["IC434"] = (85.25, -2.458), ["IC1396"] = (324.7, 57.5), ["IC1805"] = (38.2, 61.45),
        ["IC1848"] = (42.8, 60.4), ["IC5070"] = (312.75, 44.367),
        // Proper names in several languages ("Andromeda", "Orion Nebula").
        ["ANDROMEDA"] = (10.685, 41.269), ["ANDROMEDAGALAXIE"] = (10.685, 41.269), ["ANDROMEDAGALAXY"] = (10.685, 41.269),
        ["ORIONNEBEL"] = (83.822, -5.391), ["ORIONNEBULA"] = (83.822, -5.391),
        ["PLEJADEN"] = (56.75, 24.117), ["PLEIADES"] = (56.75, 24.117),
        ["NORDAMERIKANEBEL"] = (314.75, 44.333), ["NORTHAMERICANEBULA"] = (314.75, 44.333),
        ["PFERDEKOPFNEBEL"] = (85.25, -2.458), ["HORSEHEADNEBULA"] = (85.25, -2.458),
        ["ROSETTENNEBEL"] = (97.95, 5.0), ["ROSETTENEBULA"] = (97.95, 5.0),
        ["HERZNEBEL"] = (38.2, 61.45), ["HEARTNEBULA"] = (38.2, 61.45),
        ["DREIECKSNEBEL"] = (23.462, 30.66), ["TRIANGULUMGALAXY"] = (23.462, 30.66),
        ["WHIRLPOOLGALAXY"] = (202.47, 47.195), ["HANTELNEBEL"] = (299.902, 22.721),
        ["DUMBBELLNEBULA"] = (299.902, 22.721), ["RINGNEBEL"] = (283.396, 33.029),
        ["RINGNEBULA"] = (283.396, 33.029), ["KREBSNEBEL"] = (83.633, 22.015), ["CRABNEBULA"] = (83.633, 22.015),
    };

    /// <summary>
    /// The trailing word boundary keeps "M31a" from matching, and the optional hyphen and spaces
    /// accept "NGC-7000" or "ngc 7000".
    /// </summary>
    [GeneratedRegex(@"\b(M|NGC|IC|SH2|C)\s*-?\s*(\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DesignationRegex();
}
