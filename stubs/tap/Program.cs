// Stand-in for the TAP sync services the catalogue clients query (the Gaia archive for
// GaiaTapClient, the Hipparcos service for HipparcosClient), which can't be reached here.
// It answers the ADQL those clients send: SELECT [TOP n] columns FROM table [AS a]
// [LEFT OUTER JOIN table [AS b] ON a.x = b.y] WHERE 1 = CONTAINS(POINT('ICRS', ra, dec),
// CIRCLE('ICRS', ra0, dec0, r)) AND column <= value ... [ORDER BY column [ASC|DESC]], in CSV,
// selecting, joining and sorting for real over the CSV tables it is given.
//
// Usage: tap PORT TABLE.csv... — each file is one table named after the file without ".csv"
// (e.g. gaiadr3.gaia_source.csv), its first line naming the columns. Listens on 127.0.0.1 only.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

// Serves the given CSV tables over HTTP on the loopback address and answers TAP sync requests one
// at a time. Parameters come from the body and the query string together, and the ADQL runs
// through Adql.Run. A query the stub cannot handle gets a 400 reply in plain text starting "ERROR:
// ".
if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: tap PORT TABLE.csv...");
    return 2;
}

var tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
foreach (var file in args.Skip(1))
{
    string name = Path.GetFileName(file);
    if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
    tables[name] = Table.Load(file);
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

while (true)
{
    var ctx = listener.GetContext();
    int status = 200;
    string body;
    try
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
        form.Add(ctx.Request.QueryString);
        body = Answer(form, tables);
    }
    catch (AdqlException e)
    {
        status = 400;
        body = "ERROR: " + e.Message;
    }
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = status == 200 ? "text/csv; charset=utf-8" : "text/plain; charset=utf-8";
    var bytes = Encoding.UTF8.GetBytes(body);
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

static string Answer(System.Collections.Specialized.NameValueCollection form, Dictionary<string, Table> tables)
{
    if (!string.Equals(form["REQUEST"], "doQuery", StringComparison.OrdinalIgnoreCase))
        throw new AdqlException("REQUEST must be doQuery");
    if (!string.Equals(form["LANG"], "ADQL", StringComparison.OrdinalIgnoreCase))
        throw new AdqlException("LANG must be ADQL");
    // A TAP service answers in VOTable when no format is named. This stub refuses every format but
    // CSV, that default included, with a 400.
    string format = form["RESPONSEFORMAT"] ?? form["FORMAT"] ?? "votable";
    if (!format.StartsWith("csv", StringComparison.OrdinalIgnoreCase) && format != "text/csv")
        throw new AdqlException("only csv output is served");
    string query = form["QUERY"] ?? throw new AdqlException("QUERY missing");
    int maxRec = int.TryParse(form["MAXREC"], out int m) ? m : int.MaxValue;
    return Adql.Run(query, tables, maxRec);
}

/// <summary>One CSV table: its column names and rows (empty cells are nulls).</summary>
sealed class Table(string[] columns, List<string[]> rows)
{
    public string[] Columns { get; } = columns;
    public List<string[]> Rows { get; } = rows;

    public static Table Load(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Length > 0 && l[0] != '#').ToList();
        return new Table(lines[0].Split(',').Select(c => c.Trim()).ToArray(),
            lines.Skip(1).Select(l => l.Split(',')).ToList());
    }
}

sealed class AdqlException(string message) : Exception(message);

static class Adql
{
    const string Num = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";

    static readonly Regex Select = new(
        @"^\s*SELECT\s+(?:TOP\s+(?<top>\d+)\s+)?(?<cols>.+?)\s+FROM\s+(?<t1>[\w.]+)(?:\s+AS\s+(?<a1>\w+))?" +
        @"(?:\s+LEFT\s+OUTER\s+JOIN\s+(?<t2>[\w.]+)(?:\s+AS\s+(?<a2>\w+))?\s+ON\s+(?<k1>[\w.]+)\s*=\s*(?<k2>[\w.]+))?" +
        @"(?:\s+WHERE\s+(?<where>.+?))?(?:\s+ORDER\s+BY\s+(?<order>[\w.]+)(?:\s+(?<dir>ASC|DESC))?)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    static readonly Regex Cone = new(
        @"^1\s*=\s*CONTAINS\s*\(\s*POINT\s*\(\s*'ICRS'\s*,\s*(?<x>[\w.]+)\s*,\s*(?<y>[\w.]+)\s*\)\s*,\s*" +
        $@"CIRCLE\s*\(\s*'ICRS'\s*,\s*(?<ra>{Num})\s*,\s*(?<dec>{Num})\s*,\s*(?<r>{Num})\s*\)\s*\)$",
        RegexOptions.IgnoreCase);

    static readonly Regex Compare = new($@"^(?<col>[\w.]+)\s*(?<op><=|>=|<|>|=)\s*(?<v>{Num})$");

    public static string Run(string query, Dictionary<string, Table> tables, int maxRec)
    {
        var m = Select.Match(query);
        if (!m.Success) throw new AdqlException("unsupported query: " + query);

        // Rows as dictionaries keyed by "alias.column" and by the bare column (first table wins).
        var left = Get(tables, m.Groups["t1"].Value);
        string a1 = m.Groups["a1"].Success ? m.Groups["a1"].Value : m.Groups["t1"].Value;
        var rows = left.Rows.Select(r => Row(left, r, a1, null)).ToList();
        if (m.Groups["t2"].Success)
        {
            var right = Get(tables, m.Groups["t2"].Value);
            string a2 = m.Groups["a2"].Success ? m.Groups["a2"].Value : m.Groups["t2"].Value;
            // Whichever ON side names the right table is its key; the other is the left row's.
            string k1 = m.Groups["k1"].Value, k2 = m.Groups["k2"].Value;
            var (leftKey, rightKey) = k2.StartsWith(a2 + ".", StringComparison.OrdinalIgnoreCase) ? (k1, k2) : (k2, k1);
            // A SQL LEFT OUTER JOIN gives one row for each matching right row. This stub keeps
            // only the first right row per key, so a key that repeats on the right still yields
            // one joined row.
            var byKey = new Dictionary<string, string[]>();
            foreach (var r in right.Rows)
                byKey.TryAdd(Value(Row(right, r, a2, null), rightKey) ?? "", r);
            rows = rows.Select(row =>
                    Row(right, Value(row, leftKey) is { } k && byKey.TryGetValue(k, out var r) ? r : null, a2, row))
                .ToList();
        }

        if (m.Groups["where"].Success)
            foreach (var term in Regex.Split(m.Groups["where"].Value.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase))
                rows = rows.Where(Condition(term.Trim())).ToList();

        if (m.Groups["order"].Success)
        {
            string col = m.Groups["order"].Value;
            // Nulls sort last either way, as in the services' databases.
            var sorted = rows.OrderBy(r => Number(r, col) is null);
            rows = (m.Groups["dir"].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase)
                ? sorted.ThenByDescending(r => Number(r, col))
                : sorted.ThenBy(r => Number(r, col))).ToList();
        }

        int top = m.Groups["top"].Success ? int.Parse(m.Groups["top"].Value) : int.MaxValue;
        rows = rows.Take(Math.Min(top, maxRec)).ToList();

        var select = m.Groups["cols"].Value.Split(',').Select(c =>
        {
            var p = Regex.Match(c.Trim(), @"^(?<col>[\w.]+)(?:\s+AS\s+(?<name>\w+))?$", RegexOptions.IgnoreCase);
            if (!p.Success) throw new AdqlException("unsupported column: " + c.Trim());
            string col = p.Groups["col"].Value;
            return (col, name: p.Groups["name"].Success ? p.Groups["name"].Value : col[(col.LastIndexOf('.') + 1)..]);
        }).ToList();
        foreach (var (col, _) in select)
            if (rows.Count > 0 && !rows[0].ContainsKey(col.ToLowerInvariant()))
                throw new AdqlException("unknown column: " + col);

        var csv = new StringBuilder();
        csv.Append(string.Join(",", select.Select(s => s.name))).Append("\r\n");
        foreach (var row in rows)
            csv.Append(string.Join(",", select.Select(s => Quote(Value(row, s.col))))).Append("\r\n");
        return csv.ToString();
    }

    static Table Get(Dictionary<string, Table> tables, string name) =>
        tables.TryGetValue(name, out var t) ? t : throw new AdqlException("unknown table: " + name);

    static Dictionary<string, string?> Row(Table t, string[]? cells, string alias, Dictionary<string, string?>? into)
    {
        var row = into is null ? new Dictionary<string, string?>() : new Dictionary<string, string?>(into);
        for (int i = 0; i < t.Columns.Length; i++)
        {
            string? v = cells is not null && i < cells.Length && cells[i].Length > 0 ? cells[i] : null;
            string col = t.Columns[i].ToLowerInvariant();
            row[alias.ToLowerInvariant() + "." + col] = v;
            row.TryAdd(col, v);
        }
        return row;
    }

    static string? Value(Dictionary<string, string?> row, string col) =>
        row.TryGetValue(col.ToLowerInvariant(), out var v) ? v
            : throw new AdqlException("unknown column: " + col);

    static double? Number(Dictionary<string, string?> row, string col) =>
        double.TryParse(Value(row, col), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    static double N(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    static Func<Dictionary<string, string?>, bool> Condition(string term)
    {
        if (Cone.Match(term) is { Success: true } c)
        {
            string x = c.Groups["x"].Value, y = c.Groups["y"].Value;
            double ra0 = N(c.Groups["ra"].Value), dec0 = N(c.Groups["dec"].Value), r = N(c.Groups["r"].Value);
            return row => Number(row, x) is { } ra && Number(row, y) is { } dec && Separation(ra0, dec0, ra, dec) <= r;
        }
        if (Compare.Match(term) is { Success: true } k)
        {
            string col = k.Groups["col"].Value, op = k.Groups["op"].Value;
            double v = N(k.Groups["v"].Value);
            // A null never satisfies a comparison.
            return row => Number(row, col) is { } a && op switch
            {
                "<=" => a <= v, ">=" => a >= v, "<" => a < v, ">" => a > v, _ => a == v,
            };
        }
        throw new AdqlException("unsupported condition: " + term);
    }

    /// <summary>Angular separation in degrees (haversine, exact at small angles).</summary>
    static double Separation(double ra1, double dec1, double ra2, double dec2)
    {
        const double d = Math.PI / 180;
        double s = Math.Pow(Math.Sin((dec2 - dec1) * d / 2), 2) +
                   Math.Cos(dec1 * d) * Math.Cos(dec2 * d) * Math.Pow(Math.Sin((ra2 - ra1) * d / 2), 2);
        return 2 * Math.Asin(Math.Min(1, Math.Sqrt(s))) / d;
    }

    static string Quote(string? v) =>
        v is null ? "" : v.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}
