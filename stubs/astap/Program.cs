// Stand-in for the ASTAP plate solver's command line, as AstapSolver calls it
// (-f image -o outbase -r radius -fov height -z bin [-ra hours -spd southpolar] -wcs -log).
// It has no star database: with a position hint it answers a TAN solution centred on the hint,
// its scale -fov over the image height (north up, east left, CRPIX at the centre); without a hint,
// or for a file that is not FITS, it finds no solution. Results go to <o>.ini, <o>.wcs and <o>.log
// with ASTAP's exit codes (0 solved, 1 no solution).
using System.Globalization;
using System.Text;

var inv = CultureInfo.InvariantCulture;
var opts = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i < args.Length; i++)
{
    // Switches without a value (-wcs, -log) are followed by another switch or nothing.
    bool hasValue = i + 1 < args.Length && !(args[i + 1].StartsWith('-') && !double.TryParse(args[i + 1], NumberStyles.Float, inv, out _));
    opts[args[i].TrimStart('-')] = hasValue ? args[++i] : null;
}

string? file = opts.GetValueOrDefault("f");
string outBase = opts.GetValueOrDefault("o") ?? (file is null ? "astap" : Path.ChangeExtension(file, null));
var log = new List<string> { "astap stand-in: " + string.Join(' ', args) };
var ini = new List<string>();

int exit = Solve();
File.WriteAllLines(outBase + ".ini", ini);
if (opts.ContainsKey("log")) File.WriteAllLines(outBase + ".log", log);
foreach (var line in log) Console.WriteLine(line);
return exit;

int Solve()
{
    var size = file is null ? null : ReadFitsSize(file);
    if (size is not { } wh)
    {
        log.Add("Error reading image file: " + file);
        ini.Add("PLTSOLVD=F");
        ini.Add("ERROR=Error reading image file " + file);
        return 1;
    }
    log.Add($"Image {wh.w} x {wh.h}");
    double fov = Number("fov") ?? 0;
    if (Number("ra") is not { } raHours || Number("spd") is not { } spd || fov <= 0)
    {
        log.Add("No position hint or field of view: no solution found.");
        ini.Add("PLTSOLVD=F");
        return 1;
    }

    double ra = raHours * 15, dec = spd - 90, scale = fov / wh.h;
    var cards = new (string key, string value)[]
    {
        ("SIMPLE", "T"), ("BITPIX", "8"), ("NAXIS", "2"), ("NAXIS1", Int(wh.w)), ("NAXIS2", Int(wh.h)),
        ("EQUINOX", "2000.0"), ("CTYPE1", "'RA---TAN'"), ("CTYPE2", "'DEC--TAN'"),
        ("CUNIT1", "'deg'"), ("CUNIT2", "'deg'"),
        ("CRVAL1", Num(ra)), ("CRVAL2", Num(dec)), ("CRPIX1", Num((wh.w + 1) / 2.0)), ("CRPIX2", Num((wh.h + 1) / 2.0)),
        ("CDELT1", Num(-scale)), ("CDELT2", Num(scale)), ("CROTA1", "0.0"), ("CROTA2", "0.0"),
        // East left: RA grows towards smaller x.
        ("CD1_1", Num(-scale)), ("CD1_2", "0.0"), ("CD2_1", "0.0"), ("CD2_2", Num(scale)),
        ("PLTSOLVD", "T"), ("IMAGEW", Int(wh.w)), ("IMAGEH", Int(wh.h)),
    };
    // A FITS header as text: 80-column cards without line breaks, closed by END; strings start
    // in column 11, numbers end in column 30.
    var wcs = new StringBuilder();
    foreach (var (key, value) in cards)
        wcs.Append((key.PadRight(8) + "= " + (value.StartsWith('\'') ? value : value.PadLeft(20))).PadRight(80));
    wcs.Append("END".PadRight(80));
    File.WriteAllText(outBase + ".wcs", wcs.ToString(), Encoding.ASCII);

    ini.Add("PLTSOLVD=T");
    foreach (var (key, value) in cards.Where(c => c.key.StartsWith("CR") || c.key.StartsWith("CD")))
        ini.Add(key + "=" + value);
    log.Add($"Solution found: {ra.ToString("0.00000", inv)}, {dec.ToString("0.00000", inv)}");
    return 0;
}

double? Number(string key) =>
    opts.GetValueOrDefault(key) is { } s && double.TryParse(s, NumberStyles.Float, inv, out var v) ? v : null;
string Num(double v) => v.ToString("R", inv);
string Int(int v) => v.ToString(inv);

// Width and height from the primary header, or null when the file is not FITS.
static (int w, int h)? ReadFitsSize(string path)
{
    if (!File.Exists(path)) return null;
    using var fs = File.OpenRead(path);
    var card = new byte[80];
    int? w = null, h = null;
    for (int n = 0; fs.Read(card, 0, 80) == 80; n++)
    {
        string text = Encoding.ASCII.GetString(card);
        string key = text[..8].Trim();
        if (n == 0 && key != "SIMPLE") return null;
        if (key == "END") break;
        string value = text.Length > 10 && text[8] == '=' ? text[10..].Split('/')[0].Trim() : "";
        if (key == "NAXIS1" && int.TryParse(value, out var a)) w = a;
        if (key == "NAXIS2" && int.TryParse(value, out var b)) h = b;
    }
    return w > 0 && h > 0 ? (w.Value, h.Value) : null;
}
