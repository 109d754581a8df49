using System.Globalization;
using SelleLio.Core.Localization;
using SelleLio.Core.Photometry;

namespace SelleLio.Core.Scene;

/// <summary>
/// Reads the star table produced by the photometry pipeline, one row per star:
/// x, y, dist_pc, flux_r, flux_g, flux_b, predicted, g_mag, snr, fwhm, saturated.
/// <c>dist_pc</c> is empty for stars Gaia cannot place; <c>predicted</c> marks a position
/// filled in from the star's proper motion, where no star was actually detected.
/// </summary>
public static class StarTable
{
    /// <summary>
    /// Stars with a usable position and at least some light, and the typical FWHM.
    /// <c>dist_pc</c> may be null: such stars are still drawn, just not placed in
    /// depth by the reprojection. <c>predicted</c> stars carry <c>dist_pc</c> and colour,
    /// and are drawn like catalogue stars — they differ only in not being in the image.
    /// </summary>
    public static (List<SceneStar> Stars, double Fwhm) FromPhotometry(PhotometryResult result)
    {
        // Rows without flux or with zero luminance have nothing to draw and are dropped here,
        // matching the CSV reader's checks on the three flux channels.
        var stars = result.Stars
            .Where(m => m.Flux.Length != 0 && m.Lum > 0)
            .Select(m => new SceneStar(
                m.X, m.Y, m.Star.Distance, m.Flux, m.Predicted, m.Star.GMag,
                DisplayName(m.Star.StarName, m.Star.HipId),
                m.Star.BpRp ?? double.NaN))
            .ToList();
        // The FWHM is taken from the photometry result as is; only the CSV path has to recompute
        // it from per-star columns.
        return (stars, result.Fwhm);
    }

    /// <summary>
    /// A popup heading: the catalogue's display name, or else its Hipparcos
    /// identifier — "HIP 91262". Null when neither is available.
    /// </summary>
    public static string? DisplayName(string? starName, int? hip)
    {
        if (!string.IsNullOrWhiteSpace(starName))
            return starName.Trim();
        // A HIP number of zero or below counts as missing, so a blank catalogue id never turns
        // into a "HIP 0" heading.
        return hip is > 0 ? $"HIP {hip}" : null;
    }

    public static (List<SceneStar> Stars, double Fwhm) ReadCsv(string path)
    {
        var inv = CultureInfo.InvariantCulture;
        using var reader = new StreamReader(path);
        var header = (reader.ReadLine()
                      ?? throw new InvalidDataException(Loc.Get("strErrEmptyStarTable")))
            .Split(',');
        // Every required column must be present by exact header text; a missing one fails the
        // whole import instead of reading a shifted column.
        int Col(string name) =>
            Array.IndexOf(header, name) is var i && i >= 0
                ? i
                : throw new InvalidDataException(Loc.Format("strErrStarTableColumn", name));

        int ix = Col("x"), iy = Col("y"), idist = Col("dist_pc"),
            ir = Col("flux_r"), ig = Col("flux_g"), ib = Col("flux_b"),
            ipred = Col("predicted"), igmag = Col("g_mag"), isnr = Col("snr"),
            ifwhm = Col("fwhm"), isat = Col("saturated");
        // older star tables lack these columns
        int iname = Array.IndexOf(header, "name"), ihip = Array.IndexOf(header, "hip"),
            ibprp = Array.IndexOf(header, "bp_rp");
        var stars = new List<SceneStar>();
        var fwhms = new List<double>();

        for (string? line; (line = reader.ReadLine()) != null;)
        {
            if (line.Length == 0)
                continue;
            var f = line.Split(',');
            // Short rows are skipped because the column indices below assume the full header
            // width; extra fields are tolerated.
            if (f.Length < header.Length)
                continue;
            // Lenient number parsing, like load_stars(): a malformed value is
            // skipped rather than failing the import.
            double D(int c) => double.TryParse(f[c], NumberStyles.Float, inv, out var v) ? v : double.NaN;
            double r = D(ir), g = D(ig), b = D(ib);
            // NaN, a negative channel or an all-zero sum rejects the star, while a partially dark
            // star with one positive channel is kept.
            if (new[] { r, g, b }.Any(v => double.IsNaN(v) || v < 0))
                continue;
            if (r + g + b <= 0)
                continue;
            double dist = D(idist);
            bool predicted = f[ipred] == "1";
            string? name = iname >= 0 && iname < f.Length ? f[iname] : null;
            // A missing or unparsable hip field leaves the id null, and DisplayName then falls
            // back to the name alone.
            int? hip = ihip >= 0 && int.TryParse(f[ihip], NumberStyles.Integer, inv, out var hv) ? hv : null;
            double bpRp = ibprp >= 0 ? D(ibprp) : double.NaN;
            stars.Add(new SceneStar(
                D(ix), D(iy),
                double.IsNaN(dist) || dist <= 0 ? null : dist,
                [r, g, b], predicted, D(igmag), DisplayName(name, hip), bpRp));
            // FWHM of well-measured stars (cf. the export script's fwhm_star,
            // which centroids the same detections): real stars only, bright,
            // unsaturated, FWHM above the resample blur (0.8 px).
            if (!predicted && f[isat] != "1"
                && D(isnr) >= 20 && D(ifwhm) > 0.8)
                fwhms.Add(D(ifwhm));
        }
        fwhms.Sort();
        // This is the upper median: with 4 values it takes index 2. An empty list gives 0, meaning
        // no reliable FWHM.
        return (stars, fwhms.Count > 0 ? fwhms[fwhms.Count / 2] : 0.0);
    }

    /// <summary>The star table written next to the aligned image (cf. C Star.csv_path).</summary>
    public static string CsvPathFor(string imagePath) =>
        Path.Combine(Path.GetDirectoryName(imagePath)!,
            Path.GetFileNameWithoutExtension(imagePath) + ".stars.csv");
}
