// Stand-in for the Wikidata SPARQL endpoint that BrightStarCatalogBuilder queries, which can't be
// reached here. It turns a small JSON file of entities into triples in Wikidata's RDF shape
// (direct claims wdt:, statements p:/ps:/pq:/psv: with wikibase:rank, quantity value nodes,
// rdfs:label) and evaluates the queries it receives against them: PREFIX, SELECT [DISTINCT],
// basic graph patterns with ';' lists, OPTIONAL groups and FILTER comparisons (also LANG(?x)).
// Answers are application/sparql-results+json.
//
// Usage: sparql PORT ENTITIES.json — listens on 127.0.0.1 only. The file holds
// {"entities":[{"id":"Q1","labels":{"en":"..."},"P31":["Q5"],"P6257":12.3,
//   "P1215":[{"value":1.2,"rank":"preferred","qualifiers":{"P1227":"Q4892529"}}],
//   "P2214":[{"value":10.5,"unit":"Q21500224","lower":10.3,"upper":10.7}]}]}:
// a plain value or list of values gives best-rank claims, a list of objects gives statements.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: sparql PORT ENTITIES.json");
    return 2;
}

var store = Store.Load(args[1]);
using var listener = new HttpListener();
// Serves plain HTTP on the loopback address and answers at any path under the root, while the
// Wikidata endpoint is served over HTTPS at /sparql.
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
        body = Sparql.Run(form["query"] ?? throw new SparqlException("query missing"), store);
    }
    catch (SparqlException e)
    {
        status = 400;
        body = "Parse error: " + e.Message;
    }
    ctx.Response.StatusCode = status;
    // The Accept header and any format parameter are ignored, so every answer is SPARQL JSON,
    // whereas the Wikidata endpoint picks its result format from them.
    ctx.Response.ContentType = status == 200 ? "application/sparql-results+json" : "text/plain; charset=utf-8";
    var bytes = Encoding.UTF8.GetBytes(body);
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

sealed class SparqlException(string message) : Exception(message);

/// <summary>An RDF term: an IRI or a literal (numbers carry xsd:decimal, strings may carry a language).</summary>
sealed record Term(bool IsIri, string Value, string? Lang = null, bool Numeric = false)
{
    public double? Number => Numeric && double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

sealed class Store
{
    const string Wd = "http://www.wikidata.org/entity/";
    const string Wdt = "http://www.wikidata.org/prop/direct/";
    const string P = "http://www.wikidata.org/prop/";
    const string Wb = "http://wikiba.se/ontology#";

    readonly Dictionary<string, List<(Term S, Term P, Term O)>> _byPredicate = [];

    public IEnumerable<(Term S, Term P, Term O)> With(Term? predicate) =>
        predicate is null ? _byPredicate.Values.SelectMany(l => l)
            : _byPredicate.TryGetValue(predicate.Value, out var l) ? l : [];

    void Add(Term s, string p, Term o)
    {
        if (!_byPredicate.TryGetValue(p, out var list)) _byPredicate[p] = list = [];
        list.Add((s, new Term(true, p), o));
    }

    /// <summary>An entity id (Q…) becomes its IRI, a number a decimal, any other string a plain literal.</summary>
    static Term Value(JsonElement v) => v.ValueKind == JsonValueKind.Number
        ? new Term(false, v.GetDouble().ToString("R", CultureInfo.InvariantCulture), Numeric: true)
        : Regex.IsMatch(v.GetString()!, @"^Q\d+$") ? new Term(true, Wd + v.GetString()) : new Term(false, v.GetString()!);

    public static Store Load(string path)
    {
        var store = new Store();
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        int node = 0;
        foreach (var e in doc.RootElement.GetProperty("entities").EnumerateArray())
        {
            string id = e.GetProperty("id").GetString()!;
            var s = new Term(true, Wd + id);
            foreach (var prop in e.EnumerateObject())
            {
                if (prop.Name == "labels")
                {
                    foreach (var l in prop.Value.EnumerateObject())
                        store.Add(s, "http://www.w3.org/2000/01/rdf-schema#label", new Term(false, l.Value.GetString()!, l.Name));
                    continue;
                }
                if (!Regex.IsMatch(prop.Name, @"^P\d+$")) continue;
                var items = prop.Value.ValueKind == JsonValueKind.Array ? prop.Value.EnumerateArray().ToList() : [prop.Value];
                if (items.All(i => i.ValueKind != JsonValueKind.Object))
                {
                    foreach (var i in items) store.Add(s, Wdt + prop.Name, Value(i));
                    continue;
                }
                // Statements: direct claims hold the best rank only (preferred if any, else normal).
                string Rank(JsonElement i) => i.TryGetProperty("rank", out var r) ? r.GetString()! : "normal";
                string best = items.Any(i => Rank(i) == "preferred") ? "preferred" : "normal";
                foreach (var i in items)
                {
                    var value = Value(i.GetProperty("value"));
                    var st = new Term(true, $"{Wd}statement/{id}-{++node}");
                    string rank = Rank(i);
                    store.Add(s, P + prop.Name, st);
                    store.Add(st, P + "statement/" + prop.Name, value);
                    store.Add(st, Wb + "rank", new Term(true, Wb + char.ToUpperInvariant(rank[0]) + rank[1..] + "Rank"));
                    if (rank == best) store.Add(s, Wdt + prop.Name, value);
                    if (i.TryGetProperty("qualifiers", out var q))
                        foreach (var qp in q.EnumerateObject())
                            store.Add(st, P + "qualifier/" + qp.Name, Value(qp.Value));
                    if (!value.Numeric) continue;
                    var vn = new Term(true, $"http://www.wikidata.org/value/{++node}");
                    store.Add(st, P + "statement/value/" + prop.Name, vn);
                    store.Add(vn, Wb + "quantityAmount", value);
                    // Unit "1" (Q199) is Wikidata's unit of plain numbers.
                    store.Add(vn, Wb + "quantityUnit", new Term(true, Wd + (i.TryGetProperty("unit", out var u) ? u.GetString() : "Q199")));
                    if (i.TryGetProperty("upper", out var up)) store.Add(vn, Wb + "quantityUpperBound", Value(up));
                    if (i.TryGetProperty("lower", out var lo)) store.Add(vn, Wb + "quantityLowerBound", Value(lo));
                }
            }
        }
        return store;
    }
}

static class Sparql
{
    abstract record Element;
    sealed record Triple(object S, object P, object O) : Element;      // each a Term or a variable name
    sealed record Optional(Group Inner) : Element;
    sealed record Filter(object Left, string Op, object Right) : Element; // operands: Term, variable, Lang
    sealed record Lang(object Inner);
    sealed record Group(List<Element> Elements);

    static readonly Regex Token = new(
        @"\s*(?:(?<op><=|>=|!=)|(?<iri><[^<>\s]*>)|(?<var>[?$]\w+)|(?<str>""(?:[^""\\]|\\.)*"")(?:@(?<lang>[\w-]+))?|" +
        @"(?<num>[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)|(?<pn>[A-Za-z][\w-]*:[\w-]*)|(?<word>[A-Za-z]+)|(?<p>[{}().;,=<>*]))",
        RegexOptions.Compiled);

    public static string Run(string query, Store store)
    {
        var tokens = new List<(string Kind, string Text, string? Lang)>();
        int pos = 0;
        while (pos < query.Length && !string.IsNullOrWhiteSpace(query[pos..]))
        {
            var m = Token.Match(query, pos);
            // A '#' comment or any character the token pattern lacks, such as a lone '!' or '|',
            // fails here with status 400, whereas the Wikidata endpoint accepts comments and the
            // full expression syntax.
            if (!m.Success || m.Index != pos) throw new SparqlException("unexpected text at " + pos);
            var g = m.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).First(x => x.Success && x.Name != "lang");
            tokens.Add((g.Name, g.Value, m.Groups["lang"].Success ? m.Groups["lang"].Value : null));
            pos = m.Index + m.Length;
        }
        return new Parser(tokens).Query(store);
    }

    sealed class Parser(List<(string Kind, string Text, string? Lang)> t)
    {
        int _i;
        readonly Dictionary<string, string> _prefixes = [];

        (string Kind, string Text, string? Lang) Peek => _i < t.Count ? t[_i] : ("eof", "", null);
        bool Is(string text) => Peek.Text.Equals(text, StringComparison.OrdinalIgnoreCase);
        void Expect(string text)
        {
            if (!Is(text)) throw new SparqlException($"expected '{text}' but found '{Peek.Text}'");
            _i++;
        }

        public string Query(Store store)
        {
            while (Is("PREFIX"))
            {
                _i++;
                string pn = t[_i++].Text;
                // Prefixes come only from PREFIX lines, so an undeclared wd:, wdt: or rdfs: name
                // makes Node throw, while the Wikidata endpoint has these and the other Wikibase
                // prefixes predefined.
                _prefixes[pn[..^1]] = t[_i++].Text.Trim('<', '>');
            }
            Expect("SELECT");
            bool distinct = Is("DISTINCT");
            if (distinct) _i++;
            var vars = new List<string>();
            while (Peek.Kind == "var") vars.Add(t[_i++].Text[1..]);
            // SELECT * and projected expressions such as (COUNT(?x) AS ?n) are rejected here, and
            // the WHERE keyword is required, whereas the Wikidata endpoint accepts all three
            // forms.
            if (vars.Count == 0) throw new SparqlException("no variables selected");
            Expect("WHERE");
            var group = ParseGroup();
            // Anything after the WHERE group, such as ORDER BY, LIMIT or GROUP BY, is rejected, as
            // is a SERVICE clause inside it, so the Wikidata endpoint's wikibase:label service
            // cannot be used here.
            if (Peek.Kind != "eof") throw new SparqlException("unexpected " + Peek.Text);

            var rows = Eval(group, [new Dictionary<string, Term>()], store)
                .Select(s => vars.Select(v => s.GetValueOrDefault(v)).ToArray());
            if (distinct) rows = rows.DistinctBy(r => string.Join("\u0001", r.Select(x => x?.ToString() ?? "")));
            return Json(vars, rows);
        }

        Group ParseGroup()
        {
            Expect("{");
            var elements = new List<Element>();
            while (!Is("}"))
            {
                if (Is("OPTIONAL")) { _i++; elements.Add(new Optional(ParseGroup())); }
                else if (Is("FILTER"))
                {
                    _i++; Expect("(");
                    var left = Operand();
                    string op = t[_i++].Text;
                    if (op is not ("<=" or ">=" or "<" or ">" or "=" or "!=")) throw new SparqlException("unsupported operator " + op);
                    elements.Add(new Filter(left, op, Operand()));
                    Expect(")");
                }
                else if (Is(".")) _i++;
                else
                {
                    var s = Node();
                    while (true)
                    {
                        var p = Node();
                        elements.Add(new Triple(s, p, Node()));
                        if (!Is(";")) break;
                        _i++;
                    }
                }
            }
            _i++;
            return new Group(elements);
        }

        object Operand()
        {
            if (!Is("LANG")) return Node();
            _i++; Expect("(");
            var v = Node();
            Expect(")");
            return new Lang(v);
        }

        object Node()
        {
            var (kind, text, lang) = t[_i++];
            return kind switch
            {
                "var" => text[1..],
                "iri" => new Term(true, text[1..^1]),
                "pn" => _prefixes.TryGetValue(text[..text.IndexOf(':')], out var ns)
                    ? new Term(true, ns + text[(text.IndexOf(':') + 1)..])
                    : throw new SparqlException("unknown prefix in " + text),
                "str" => new Term(false, Regex.Unescape(text[1..^1]), lang),
                "num" => new Term(false, text, Numeric: true),
                _ => throw new SparqlException("unexpected " + text),
            };
        }
    }

    static List<Dictionary<string, Term>> Eval(Group g, List<Dictionary<string, Term>> input, Store store)
    {
        var sols = input;
        foreach (var e in g.Elements)
            sols = e switch
            {
                Triple tr => sols.SelectMany(s => Match(tr, s, store)).ToList(),
                // Left join: a solution the optional part can't extend stays as it is.
                Optional o => sols.SelectMany(s => Eval(o.Inner, [s], store) is { Count: > 0 } r ? r : [s]).ToList(),
                _ => sols,
            };
        // Filters hold for the whole group, wherever they stand in it.
        foreach (var f in g.Elements.OfType<Filter>())
            sols = sols.Where(s => Test(f, s)).ToList();
        return sols;
    }

    static IEnumerable<Dictionary<string, Term>> Match(Triple tr, Dictionary<string, Term> sol, Store store)
    {
        Term? Bound(object n) => n is Term term ? term : sol.GetValueOrDefault((string)n);
        var (s, p, o) = (Bound(tr.S), Bound(tr.P), Bound(tr.O));
        foreach (var (ts, tp, to) in store.With(p))
        {
            if (s is not null && s != ts || o is not null && o != to) continue;
            var next = new Dictionary<string, Term>(sol);
            if (s is null) next[(string)tr.S] = ts;
            if (p is null) next[(string)tr.P] = tp;
            // The same variable in two places must bind one term.
            if (o is null && !(next.TryGetValue((string)tr.O, out var prev) && prev != to)) next[(string)tr.O] = to;
            else if (o is null) continue;
            yield return next;
        }
    }

    static bool Test(Filter f, Dictionary<string, Term> sol)
    {
        Term? Resolve(object x) => x switch
        {
            Term term => term,
            string v => sol.GetValueOrDefault(v),
            Lang l => Resolve(l.Inner) is { IsIri: false } lit ? new Term(false, lit.Lang ?? "") : null,
            _ => null,
        };
        // An unbound variable makes the filter an error, which drops the solution.
        if (Resolve(f.Left) is not { } a || Resolve(f.Right) is not { } b) return false;
        // When either side is not a number, the ordering operators compare the bare text
        // ordinally, which also orders IRIs and puts a number and a string in an order; in SPARQL
        // those comparisons are type errors that drop the solution.
        int cmp;
        if (a.Number is { } x && b.Number is { } y) cmp = x.CompareTo(y);
        else if (f.Op is "=" or "!=") cmp = a.IsIri == b.IsIri && a.Value == b.Value && (a.Lang ?? "") == (b.Lang ?? "") ? 0 : 1;
        else cmp = string.CompareOrdinal(a.Value, b.Value);
        return f.Op switch
        {
            "<=" => cmp <= 0, ">=" => cmp >= 0, "<" => cmp < 0, ">" => cmp > 0, "=" => cmp == 0, _ => cmp != 0,
        };
    }

    static string Json(List<string> vars, IEnumerable<Term?[]> rows)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteStartObject("head");
            w.WriteStartArray("vars");
            foreach (var v in vars) w.WriteStringValue(v);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteStartObject("results");
            w.WriteStartArray("bindings");
            foreach (var row in rows)
            {
                w.WriteStartObject();
                for (int i = 0; i < vars.Count; i++)
                {
                    if (row[i] is not { } term) continue;
                    w.WriteStartObject(vars[i]);
                    w.WriteString("type", term.IsIri ? "uri" : "literal");
                    w.WriteString("value", term.Value);
                    if (term.Lang is { } lang) w.WriteString("xml:lang", lang);
                    if (term.Numeric) w.WriteString("datatype", "http://www.w3.org/2001/XMLSchema#decimal");
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
