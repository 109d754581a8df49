using System;
using System.Collections.Generic;
using System.Linq;
using SelleLio.Core.Catalog;

namespace SelleLio.Core.Photometry;

/// <summary>
/// Tuning knobs for the photometry stage.
/// </summary>
public sealed record PhotometryOptions
{
    /// <summary>Flux aperture radius. Zero = auto.</summary>
    public double ApertureRadius { get; init; }

    /// <summary>Peak fraction above which a star counts as clipped.</summary>
    public double SaturationFraction { get; init; } = 0.97;

    /// <summary>Minimum linear-data SNR for a star to enter the magnitude/colour calibration.</summary>
    public double CalibrationSnr { get; init; } = 20.0;

    /// <summary>Minimum linear-data SNR for a measured star to be used.</summary>
    public double UseMeasuredSnr { get; init; } = 5.0;
}

/// <summary>
/// Log-linear flux→magnitude relation calibrated from catalog G-band against measured linear-data flux:
/// mag = <see cref="A"/>·g + <see cref="B"/>.
/// </summary>
public sealed record MagnitudeCalibration(double A, double B, double Scatter, int Count)
{
    /// <summary>Linear-data flux a star of catalog G <paramref name="g"/> should have.</summary>
    public double PredictFlux(double g) => Math.Pow(10.0, -0.4 * (A * g + B));

    /// <summary>Instrumental magnitude of a summed flux.</summary>
    public double InstMag(double flux) => -2.5 * Math.Log10(flux);
}

/// <summary>
/// Linear color corrections: channel_gain = 10^(A + B·bp_rp), anchored at gain_G = 1.
/// </summary>
public sealed record ColorCalibration(double RgA, double RgB, double BgA, double BgB, int Count)
{
    /// <summary>Per-channel multipliers for a star of bp_rp <paramref name="bpRp"/>, normalised so the
    /// three average to 1. A missing bp_rp falls back to 0.8; a single channel always gets 1.</summary>
    public double[] Ratios(double? bpRp, int channels)
    {
        // A single channel needs no colour balance, so this returns a one-element array; any
        // channel count other than 1 gets three ratios.
        if (channels == 1)
            return [1.0];
        // A missing bp_rp falls back to 0.8, so a star without colour still gets finite gains from
        // the fitted lines instead of no correction.
        double c = bpRp ?? 0.8;
        double r = Math.Pow(10.0, RgA + (RgB * c));
        double b = Math.Pow(10.0, BgA + (BgB * c));
        // Dividing by the mean of the three gains makes the returned ratios always average to
        // exactly 1. For example, r = 1.2 and b = 0.9 give s = 1.0333, so the ratios are about
        // 1.161, 0.968 and 0.871.
        double s = (r + 1.0 + b) / 3.0;
        return [r / s, 1.0 / s, b / s];
    }
}

/// <summary>
/// Everything the stage produces, handed back as one value. <c>Stars</c> holds the measured stars.
/// </summary>
public sealed record PhotometryResult(
    IReadOnlyList<StarMeasurement> Stars,
    double Fwhm,
    double ApertureRadius,
    MagnitudeCalibration Calibration,
    ColorCalibration Colors,
    // Whether the measurement read the star layer rather than the full stack.
    bool UsedStarLayer)
{
    /// <summary>Stars that were measured rather than predicted.</summary>
    public int MeasuredCount => Stars.Count(s => !s.Predicted);

    /// <summary>Clipped stars.</summary>
    public int SaturatedCount => Stars.Count(s => s.Saturated);

    /// <summary>Stars flagged as detected.</summary>
    public int DetectedCount => Stars.Count(s => s.Detected);

    /// <summary>Catalog supplement stars.</summary>
    public int SupplementCount => Stars.Count(s => s.Star.IsSupplement);

    /// <summary>Flat CSV export (one row per star, three per-channel flux columns). Invariant-culture
    /// numbers; the free-text star name is sanitised of commas and quotes.</summary>
    public void WriteCsv(string path)
    {
        // Invariant culture keeps the decimal point a '.', so locale commas never collide with the
        // CSV separator.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        // The column order here must match the Join arguments below one for one, because nothing
        // checks the count.
        sb.AppendLine("catalog,source_id,hip,ra,dec,epoch,x,y,shift_px,g_mag,bp_rp,dist_pc,dist_catalog,"
            + "flux_r,flux_g,flux_b,flux_lum,predicted,meas_r,meas_g,meas_b,snr,fwhm,peak,saturated,name");
        foreach (StarMeasurement m in Stars)
        {
            GaiaStar s = m.Star;
            // Only the name is stripped of commas and quotes. Catalog and DistanceCatalog go out
            // unescaped, so a comma in either would shift every later column.
            sb.AppendLine(string.Join(',',
                s.Catalog,
                s.SourceId.ToString(inv),
                s.HipId?.ToString(inv) ?? "",
                s.Ra.ToString("R", inv),
                s.Dec.ToString("R", inv),
                s.Epoch.ToString(inv),
                m.X.ToString("F3", inv),
                m.Y.ToString("F3", inv),
                m.Shift.ToString("F2", inv),
                s.GMag.ToString("F3", inv),
                s.BpRp?.ToString("F3", inv) ?? "",
                s.Distance?.ToString("F2", inv) ?? "",
                s.DistanceCatalog ?? "",
                Chan(m.Flux, 0).ToString("G6", inv),
                Chan(m.Flux, 1).ToString("G6", inv),
                Chan(m.Flux, 2).ToString("G6", inv),
                m.Lum.ToString("G6", inv),
                m.Predicted ? "1" : "0",
                Chan(m.MeasuredFlux, 0).ToString("G6", inv),
                Chan(m.MeasuredFlux, 1).ToString("G6", inv),
                Chan(m.MeasuredFlux, 2).ToString("G6", inv),
                m.Snr.ToString("F1", inv),
                m.Fwhm.ToString("F2", inv),
                m.Peak.ToString("F4", inv),
                m.Saturated ? "1" : "0",
                (s.StarName ?? "").Replace(',', ' ').Replace('"', ' ').Trim()));
        }
        // The whole file is built in memory and written in one call, which overwrites any existing
        // file at the path.
        System.IO.File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Returns 0 for an empty flux array and repeats the last channel for a short one, so a mono
    /// star (length 1) writes the same flux into all three columns.
    /// </summary>
    internal static double Chan(double[] f, int c) => f.Length == 0 ? 0 : f[Math.Min(c, f.Length - 1)];
}
