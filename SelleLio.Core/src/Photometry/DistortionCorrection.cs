/*
 * Fits and applies a smooth correction for lens distortion, modelled as a cubic polynomial in
 * image coordinates scaled to about −1…1 around the image centre. Fit solves one least-squares
 * problem for the x offsets and another for the y offsets over 10 polynomial terms, drops outliers
 * over up to four passes, and gives up when the model is underdetermined or does not cut the
 * residual RMS by at least 10%. Offset then evaluates both polynomials at any position, using the
 * same centring and scaling stored from the fit.
 */
using System.Linq;

namespace SelleLio.Core.Photometry;

/// <summary>
/// Lens-distortion model fitted from higher-order star residuals.
/// </summary>
public sealed class DistortionCorrection
{
    /// <summary>
    /// Coefficients for the x and y offsets, in the same order as the entries returned by Terms;
    /// the half sizes are the centre and scale used to normalize positions.
    /// </summary>
    private readonly double[] _cx, _cy;
    private readonly double _halfW, _halfH;

    private DistortionCorrection(double[] cx, double[] cy, double halfW, double halfH,
        int count, double before, double after)
    {
        _cx = cx;
        _cy = cy;
        _halfW = halfW;
        _halfH = halfH;
        Count = count;
        RmsBefore = before;
        RmsAfter = after;
    }

    public int Count { get; }
    public double RmsBefore { get; }
    public double RmsAfter { get; }

    /// <summary>Correction offset for an observed position.</summary>
    public (double X, double Y) Offset(double x, double y)
    {
        // Positions are normalized exactly as in Fit, e.g. width 4000 and x 3000 give u = (3000 −
        // 2000) / 2000 = 0.5.
        var t = Terms((x - _halfW) / _halfW, (y - _halfH) / _halfH);
        double dx = 0, dy = 0;
        for (var i = 0; i < t.Length; i++)
        {
            dx += _cx[i] * t[i];
            dy += _cy[i] * t[i];
        }
        return (dx, dy);
    }

    /// <summary>
    /// Fits the model from positional residuals (x, y, dx, dy), in whole-image pixels.
    /// </summary>
    public static DistortionCorrection? Fit(
        IReadOnlyList<(double X, double Y, double Dx, double Dy)> pts, int width, int height)
    {
        // Well above the 10 unknowns per axis, so the clipped fit stays overdetermined.
        const int MinPoints = 40;
        if (pts.Count < MinPoints)
        {
            return null;
        }

        var halfW = width / 2.0;
        var halfH = height / 2.0;
        var rows = pts.Select(p => (T: Terms((p.X - halfW) / halfW, (p.Y - halfH) / halfH), p.Dx, p.Dy)).ToList();
        // The baseline RMS is taken over every input point, before any clipping.
        var before = Math.Sqrt(pts.Average(p => p.Dx * p.Dx + p.Dy * p.Dy));

        double[]? cx = null, cy = null;
        var after = before;
        // Each pass refits on the surviving rows, then keeps only points whose residual is within
        // 3× the current RMS.
        for (var pass = 0; pass < 4; pass++)
        {
            cx = Solve(rows.Select(r => (r.T, r.Dx)).ToList());
            cy = Solve(rows.Select(r => (r.T, r.Dy)).ToList());
            if (cx is null || cy is null)
            {
                return null;
            }

            var res = rows.Select(r =>
            {
                var ex = r.Dx - Dot(cx, r.T);
                var ey = r.Dy - Dot(cy, r.T);
                return Math.Sqrt(ex * ex + ey * ey);
            }).ToList();
            // RMS of the residual vector length over the rows fitted in this pass, before this
            // pass's clipping.
            after = Math.Sqrt(res.Average(v => v * v));
            var limit = 3 * after;
            var kept = rows.Where((_, i) => res[i] <= limit).ToList();
            // Stops once nothing was rejected, or when clipping would leave fewer than 40 points;
            // in that case the current rows and coefficients are kept.
            if (kept.Count == rows.Count || kept.Count < MinPoints)
            {
                break;
            }

            rows = kept;
        }

        if (cx is null || cy is null)
        {
            return null;
        }

        // Requires at least a 10% RMS improvement, e.g. before 1.0 px and after 0.95 px returns
        // null.
        if (after > before * 0.9)
        {
            return null;
        }

        return new DistortionCorrection(cx, cy, halfW, halfH, rows.Count, before, after);
    }

    /// <summary>u and v terms up to third order: 10 terms.</summary>
    private static double[] Terms(double u, double v) =>
        [1, u, v, u * u, u * v, v * v, u * u * u, u * u * v, u * v * v, v * v * v];

    /// <summary>
    /// Sums over the length of a; b must be at least as long.
    /// </summary>
    private static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (var i = 0; i < a.Length; i++)
        {
            s += a[i] * b[i];
        }
        return s;
    }

    /// <summary>Least squares via normal equations with partial pivoting.</summary>
    private static double[]? Solve(List<(double[] T, double Y)> rows)
    {
        // rows is never empty here because Fit has already required 40 points.
        var n = rows[0].T.Length;
        // Augmented normal-equation matrix [TᵀT | Tᵀy] of size n × (n+1), filled row by row.
        var m = new double[n, n + 1];
        foreach (var (t, y) in rows)
        {
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < n; j++)
                {
                    m[i, j] += t[i] * t[j];
                }
                m[i, n] += t[i] * y;
            }
        }
        for (var i = 0; i < n; i++)
        {
            var pivot = i;
            for (var r = i + 1; r < n; r++)
            {
                if (Math.Abs(m[r, i]) > Math.Abs(m[pivot, i]))
                {
                    pivot = r;
                }
            }
            // A near-zero pivot means the terms are degenerate (for example, all points on a
            // line), so no solution is returned and Fit returns null.
            if (Math.Abs(m[pivot, i]) < 1e-12)
            {
                return null;
            }
            if (pivot != i)
            {
                for (var c = 0; c <= n; c++)
                {
                    (m[i, c], m[pivot, c]) = (m[pivot, c], m[i, c]);
                }
            }
            // Gauss–Jordan elimination clears column i in every other row, leaving a diagonal
            // system for the final division.
            for (var r = 0; r < n; r++)
            {
                if (r == i)
                {
                    continue;
                }
                var f = m[r, i] / m[i, i];
                if (f != 0)
                {
                    for (var c = i; c <= n; c++)
                    {
                        m[r, c] -= f * m[i, c];
                    }
                }
            }
        }
        var result = new double[n];
        for (var i = 0; i < n; i++)
        {
            result[i] = m[i, n] / m[i, i];
        }
        return result;
    }
}
