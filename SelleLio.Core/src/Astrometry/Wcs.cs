using SelleLio.Core.Imaging;
using SelleLio.Core.Localization;

namespace SelleLio.Core.Astrometry;

/// <summary>
/// TAN (Gnomonic) projection world coordinate system. One linear PIXEL→WORLD
/// transform with optional SIP distortion (Simple Imaging Polynomial — the
/// distortion polynomial plate solvers embed in their solutions; essential
/// at wide field of view).
///
/// The linear part is read from a CD matrix, or from CDELT combined with a
/// PC matrix or a CROTA rotation. SIP is read when CTYPE carries "-SIP" or
/// A_ORDER is present: A_p_q / B_p_q polynomials + optional AP_/BP_ (inverse
/// coefficients).
/// For SIP, SkyToPixel inverts the polynomial by fixed-point iteration,
/// seeded from the inverse coefficients when the header has them.
/// </summary>
public sealed class Wcs
{
    /// <summary>
    /// Degrees-to-radians factor. Every trig call works in radians, while CRVAL and CD are in
    /// degrees.
    /// </summary>
    private const double Deg = Math.PI / 180.0;

    /// <summary>
    /// Inverse CD matrix, computed once in the constructor so SkyToPixel never has to invert it per
    /// call.
    /// </summary>
    private readonly double _icd11;
    private readonly double _icd12;
    private readonly double _icd21;
    private readonly double _icd22;

    public double CrVal1 { get; }
    public double CrVal2 { get; }
    public double CrPix1 { get; }
    public double CrPix2 { get; }
    public double Cd11 { get; }
    public double Cd12 { get; }
    public double Cd21 { get; }
    public double Cd22 { get; }

    // The solution's image size comes from the IMAGEW/IMAGEH keywords, falling
    // back to NAXIS1/NAXIS2.
    public int? ImageWidth { get; init; }
    public int? ImageHeight { get; init; }

    public SipPolynomial? SipA { get; init; }
    public SipPolynomial? SipB { get; init; }
    public SipPolynomial? SipAp { get; init; }
    public SipPolynomial? SipBp { get; init; }

    public bool HasSip => SipA is not null && SipB is not null;

    public Wcs(double crval1, double crval2, double crpix1, double crpix2,
        double cd11, double cd12, double cd21, double cd22)
    {
        CrVal1 = crval1; CrVal2 = crval2;
        CrPix1 = crpix1; CrPix2 = crpix2;
        Cd11 = cd11; Cd12 = cd12; Cd21 = cd21; Cd22 = cd22;

        // A zero determinant means the CD matrix cannot be inverted, so the constructor throws
        // rather than store NaN or infinite inverses.
        double det = cd11 * cd22 - cd12 * cd21;
        if (det == 0) throw new InvalidDataException(Loc.Get("strErrCdSingular"));
        // Closed-form 2x2 inverse. For example, CD = diag(0.001, 0.001) gives an inverse of
        // diag(1000, 1000).
        _icd11 = cd22 / det; _icd12 = -cd12 / det;
        _icd21 = -cd21 / det; _icd22 = cd11 / det;
    }

    /// <summary>Pixel scale in arcseconds per pixel (square root of the CD determinant).</summary>
    public double PixelScaleArcsec => Math.Sqrt(Math.Abs(Cd11 * Cd22 - Cd12 * Cd21)) * 3600.0;

    /// <summary>Field rotation in degrees, from the CD matrix.</summary>
    public double RotationDeg => Math.Atan2(Cd12, Cd22) / Deg;

    // ---- construction from a FITS header ----

    public static Wcs FromHeader(FitsHeader h)
    {
        // A missing or empty CTYPE1 is accepted as TAN. Any value containing "TAN" passes,
        // including "RA---TAN-SIP".
        string ctype = h.GetString("CTYPE1") ?? "";
        if (ctype.Length > 0 && !ctype.Contains("TAN", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(Loc.Format("strErrProjection", ctype));

        double crval1 = h.GetDouble("CRVAL1") ?? throw new InvalidDataException(Loc.Format("strErrKeywordMissing", "CRVAL1"));
        double crval2 = h.GetDouble("CRVAL2") ?? throw new InvalidDataException(Loc.Format("strErrKeywordMissing", "CRVAL2"));
        double crpix1 = h.GetDouble("CRPIX1") ?? throw new InvalidDataException(Loc.Format("strErrKeywordMissing", "CRPIX1"));
        double crpix2 = h.GetDouble("CRPIX2") ?? throw new InvalidDataException(Loc.Format("strErrKeywordMissing", "CRPIX2"));

        double cd11, cd12, cd21, cd22;
        // CD keywords take priority over CDELT when either diagonal term is present. Absent CD
        // terms default to 0, so a header with only CD1_1 ends in the singular-matrix throw.
        if (h.Contains("CD1_1") || h.Contains("CD2_2"))
        {
            cd11 = h.GetDouble("CD1_1") ?? 0; cd12 = h.GetDouble("CD1_2") ?? 0;
            cd21 = h.GetDouble("CD2_1") ?? 0; cd22 = h.GetDouble("CD2_2") ?? 0;
        }
        else if (h.Contains("CDELT1"))
        {
            double cdelt1 = h.GetDouble("CDELT1")!.Value;
            // A missing CDELT2 reuses CDELT1, which means square pixels.
            double cdelt2 = h.GetDouble("CDELT2") ?? cdelt1;
            if (h.Contains("PC1_1"))
            {
                // Missing PC terms fall back to the identity matrix.
                cd11 = cdelt1 * (h.GetDouble("PC1_1") ?? 1); cd12 = cdelt1 * (h.GetDouble("PC1_2") ?? 0);
                cd21 = cdelt2 * (h.GetDouble("PC2_1") ?? 0); cd22 = cdelt2 * (h.GetDouble("PC2_2") ?? 1);
            }
            else
            {
                // CROTA2 is preferred over CROTA1. A rotation of 0 yields a diagonal CD of
                // (CDELT1, CDELT2).
                double rot = (h.GetDouble("CROTA2") ?? h.GetDouble("CROTA1") ?? 0) * Deg;
                cd11 = cdelt1 * Math.Cos(rot); cd12 = -cdelt2 * Math.Sin(rot);
                cd21 = cdelt1 * Math.Sin(rot); cd22 = cdelt2 * Math.Cos(rot);
            }
        }
        else throw new InvalidDataException(Loc.Get("strErrNoCd"));

        // A_ORDER alone is enough to enable SIP. SipPolynomial.FromHeader returns null for an
        // absent or non-positive order, so HasSip also needs both A and B to load.
        bool hasSip = ctype.Contains("-SIP", StringComparison.OrdinalIgnoreCase) || h.Contains("A_ORDER");
        return new Wcs(crval1, crval2, crpix1, crpix2, cd11, cd12, cd21, cd22)
        {
            ImageWidth = h.GetInt("IMAGEW") ?? h.GetInt("NAXIS1"),
            ImageHeight = h.GetInt("IMAGEH") ?? h.GetInt("NAXIS2"),
            SipA = hasSip ? SipPolynomial.FromHeader(h, "A") : null,
            SipB = hasSip ? SipPolynomial.FromHeader(h, "B") : null,
            SipAp = hasSip ? SipPolynomial.FromHeader(h, "AP") : null,
            SipBp = hasSip ? SipPolynomial.FromHeader(h, "BP") : null,
        };
    }

    /// <summary>Non-throwing header read: false when the header carries no
    /// usable WCS keywords (no CRVAL/CRPIX) or the projection can't be read.</summary>
    public static bool TryFromHeader(FitsHeader? h, out Wcs? wcs)
    {
        wcs = null;
        // This cheap precheck lets headers without WCS return false without throwing. Any failure
        // inside FromHeader is also reported as false.
        if (h is null || !h.Contains("CRVAL1") || !h.Contains("CRPIX1")) return false;
        try { wcs = FromHeader(h); return true; }
        catch { return false; }
    }

    public static Wcs FromFile(string path)
        => FromHeader(FitsHeader.ParseText(File.ReadAllText(path)));

    // ---- projection ----

    /// <summary>Pixel (same convention as CRPIX) → (RA, Dec) in degrees.</summary>
    public (double ra, double dec) PixelToSky(double x, double y)
    {
        double u = x - CrPix1, v = y - CrPix2;
        if (HasSip)
        {
            // SIP distortion is added to the pixel offsets before the linear CD transform.
            // SkyToPixel has to undo it in the reverse order.
            double du = SipA!.Evaluate(u, v);
            double dv = SipB!.Evaluate(u, v);
            u += du;
            v += dv;
        }
        double xi = (Cd11 * u + Cd12 * v) * Deg;
        double eta = (Cd21 * u + Cd22 * v) * Deg;
        double ra0 = CrVal1 * Deg, dec0 = CrVal2 * Deg;
        // Inverse gnomonic projection of the tangent-plane coordinates (xi, eta) about (CRVAL1,
        // CRVAL2).
        double denom = Math.Cos(dec0) - eta * Math.Sin(dec0);
        double ra = ra0 + Math.Atan2(xi, denom);
        double dec = Math.Atan2(Math.Sin(dec0) + eta * Math.Cos(dec0), Math.Sqrt(xi * xi + denom * denom));
        return (NormalizeRa(ra / Deg), dec / Deg);
    }

    /// <summary>(RA, Dec) in degrees → pixel. Returns false when the point is
    /// on the far hemisphere from the projection center. Fixed-point SIP inversion.</summary>
    public bool SkyToPixel(double raDeg, double decDeg, out double x, out double y)
    {
        double ra = raDeg * Deg, dec = decDeg * Deg;
        double ra0 = CrVal1 * Deg, dec0 = CrVal2 * Deg;
        double dra = ra - ra0;

        double cosc = Math.Sin(dec0) * Math.Sin(dec) + Math.Cos(dec0) * Math.Cos(dec) * Math.Cos(dra);
        // Points 90° or more from the projection center have no tangent-plane image. The outputs
        // become NaN and the method returns false.
        if (cosc <= 1e-6) { x = y = double.NaN; return false; }

        // xi and eta are converted back to degrees to match the units of the CD matrix.
        double xi = Math.Cos(dec) * Math.Sin(dra) / cosc / Deg;
        double eta = (Math.Cos(dec0) * Math.Sin(dec) - Math.Sin(dec0) * Math.Cos(dec) * Math.Cos(dra)) / cosc / Deg;

        double u0 = _icd11 * xi + _icd12 * eta;
        double v0 = _icd21 * xi + _icd22 * eta;
        double u = u0, v = v0;

        if (HasSip)
        {
            // The AP/BP inverse polynomials give a close starting point. Without them the
            // iteration starts from the linear solution.
            if (SipAp is not null && SipBp is not null)
            {
                u = u0 + SipAp.Evaluate(u0, v0);
                v = v0 + SipBp.Evaluate(u0, v0);
            }
            // Fixed point: detector = ideal - f(detector); iterate until stable.
            for (int i = 0; i < 10; i++)
            {
                double nextU = u0 - SipA!.Evaluate(u, v);
                double nextV = v0 - SipB!.Evaluate(u, v);
                // Residual is the total absolute change in u and v since the previous pass.
                double res = Math.Abs(nextU - u) + Math.Abs(nextV - v);
                u = nextU; v = nextV;
                if (res < 1e-6) break;
            }
        }
        x = u + CrPix1;
        y = v + CrPix2;
        return true;
    }

    /// <summary>
    /// Solution footprint: image center plus a circle radius that covers all
    /// four corners (great-circle distance), so a circle mask never clips a
    /// corner even under strong SIP distortion.
    /// </summary>
    public (double raDeg, double decDeg, double radiusDeg) FieldCircle(int width, int height)
    {
        // Pixel centers are 1-based. For a width of 100, the center is 50.5 and the outer edges
        // are 0.5 and 100.5.
        var (cr, cdec) = PixelToSky((width + 1) / 2.0, (height + 1) / 2.0);
        var corners = new[] { (0.5, 0.5), (width + 0.5, 0.5), (0.5, height + 0.5), (width + 0.5, height + 0.5) };
        double maxDist = 0;
        foreach (var (cx, cy) in corners)
        {
            var (ra, dec) = PixelToSky(cx, cy);
            maxDist = Math.Max(maxDist, AngularDistanceDeg(cr, cdec, ra, dec));
        }
        return (cr, cdec, maxDist);
    }

    public static double AngularDistanceDeg(double ra1, double dec1, double ra2, double dec2)
    {
        // Haversine form of the great-circle distance.
        double r1 = dec1 * Deg, r2 = dec2 * Deg, dra = (ra2 - ra1) * Deg;
        double a = Math.Sin((r2 - r1) / 2), b = Math.Sin(dra / 2);
        double h = a * a + Math.Cos(r1) * Math.Cos(r2) * b * b;
        // Min(1, …) clamps rounding above 1 so Asin never returns NaN.
        return 2 * Math.Asin(Math.Min(1, Math.Sqrt(h))) / Deg;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, hence the +360 and second modulo. For example, -10
    /// becomes 350.
    /// </summary>
    private static double NormalizeRa(double ra)
        => (ra % 360.0 + 360.0) % 360.0;
}

/// <summary>
/// SIP polynomial A/B_p_q: coefficients for u^p · v^q with p+q ≤ Order.
/// </summary>
public sealed class SipPolynomial
{
    /// <summary>
    /// Sized (order+1)², but only entries with p+q ≤ order are set or read. The rest stay 0.
    /// </summary>
    private readonly double[,] _c; // [p][q]

    public SipPolynomial(int order, double[,] coefficients)
    {
        Order = order;
        _c = coefficients;
    }

    public int Order { get; }

    public static SipPolynomial? FromHeader(FitsHeader h, string prefix)
    {
        int? order = h.GetInt($"{prefix}_ORDER");
        if (order is null || order <= 0) return null;

        var c = new double[order.Value + 1, order.Value + 1];
        for (int p = 0; p <= order.Value; p++)
            for (int q = 0; p + q <= order.Value; q++)
                c[p, q] = h.GetDouble($"{prefix}_{p}_{q}") ?? 0.0;
        return new SipPolynomial(order.Value, c);
    }

    /// <summary>Evaluates Σ c[p][q] · u^p · v^q.</summary>
    public double Evaluate(double u, double v)
    {
        double sum = 0;
        // Powers are built up incrementally rather than with Math.Pow.
        double upow = 1;
        for (int p = 0; p <= Order; p++)
        {
            double vpow = 1;
            for (int q = 0; p + q <= Order; q++)
            {
                sum += _c[p, q] * upow * vpow;
                vpow *= v;
            }
            upow *= u;
        }
        return sum;
    }
}
