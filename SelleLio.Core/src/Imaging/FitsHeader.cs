using System.Globalization;
using System.Text;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Imaging;

/// <summary>
/// The keyword values of a FITS header (80-column cards). The first card of a keyword wins;
/// COMMENT, HISTORY and cards without a value are skipped.
/// </summary>
public sealed class FitsHeader
{
    internal const int CardLength = 80;
    internal const int BlockLength = 2880;

    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A header given as text, as ASTAP writes its <c>.wcs</c> files: 80-column cards, one per line
    /// or run together without line breaks.
    /// </summary>
    public static FitsHeader ParseText(string text)
    {
        var header = new FitsHeader();
        foreach (var line in text.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            // A line longer than one card holds several cards written without line breaks.
            for (int i = 0; i < l.Length || i == 0; i += CardLength)
            {
                if (!header.Add(l.Substring(i, Math.Min(CardLength, l.Length - i))))
                    return header;
            }
        }
        return header;
    }

    /// <summary>Reads the header blocks at the start of a FITS stream, leaving it at the data.</summary>
    public static FitsHeader Read(Stream stream)
    {
        var header = new FitsHeader();
        var block = new byte[BlockLength];
        while (true)
        {
            stream.ReadExactly(block);
            for (int i = 0; i < BlockLength; i += CardLength)
            {
                string card = Encoding.ASCII.GetString(block, i, CardLength);
                if (header._values.Count == 0 && !card.StartsWith("SIMPLE", StringComparison.Ordinal))
                    throw new InvalidDataException(Loc.Format("strErrFitsFile", "SIMPLE"));
                if (!header.Add(card)) return header;
            }
        }
    }

    /// <summary>True when the header has the keyword.</summary>
    public bool Contains(string key) => _values.ContainsKey(key);

    /// <summary>The keyword's value with quotes and padding removed, or null when absent.</summary>
    public string? GetString(string key) => _values.TryGetValue(key, out var v) ? v : null;

    /// <summary>The keyword's value as a number (invariant culture), or null when absent or not a number.</summary>
    public double? GetDouble(string key)
    {
        var s = GetString(key);
        // Fortran-style exponents ("1.5D-03") appear in older headers.
        return s is not null && double.TryParse(s.Replace('D', 'E').Replace('d', 'e'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    /// <summary>The keyword's value as an integer, or null when absent or not a whole number.</summary>
    public int? GetInt(string key) =>
        GetDouble(key) is { } d && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    /// <summary>Adds one card; false at END.</summary>
    private bool Add(string card)
    {
        string key = (card.Length >= 8 ? card[..8] : card).Trim();
        if (key == "END") return false;
        if (key.Length == 0 || card.Length < 10 || card[8] != '=' || _values.ContainsKey(key)) return true;
        var raw = card[9..].Trim();
        string value;
        if (raw.StartsWith('\''))
        {
            // A quote inside a string is written twice; trailing blanks are padding.
            var sb = new StringBuilder();
            for (int i = 1; i < raw.Length; i++)
            {
                if (raw[i] == '\'')
                {
                    if (i + 1 < raw.Length && raw[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                    break;
                }
                sb.Append(raw[i]);
            }
            value = sb.ToString().TrimEnd();
        }
        else
        {
            int slash = raw.IndexOf('/');
            value = (slash >= 0 ? raw[..slash] : raw).Trim();
        }
        _values[key] = value;
        return true;
    }
}
