using SelleLio.Core.Catalog;

namespace SelleLio.Core.Photometry;

/// <summary>Photometric measurement of a single star.</summary>
public sealed record StarMeasurement
{
    public required GaiaStar Star { get; init; }
    public required double X { get; init; }
    public required double Y { get; init; }
    /// <summary>Astrometric mismatch vs. plate solve (px).</summary>
    public double Shift { get; init; }
    /// <summary>Per-channel flux — needed for color analysis and as the base of luminance.</summary>
    public required double[] MeasuredFlux { get; init; }
    /// <summary>Average of the channel fluxes.</summary>
    public double MeasuredLum => MeasuredFlux.Average();
    /// <summary>Background noise taken from the star's annulus.</summary>
    public double Noise { get; init; }
    public double Snr { get; init; }
    /// <summary>Full width at half maximum (px).</summary>
    public double Fwhm { get; init; }
    /// <summary>Peak value in the aperture, background-relative.</summary>
    public double Peak { get; init; }
    public bool Saturated { get; init; }
    /// <summary>Predicted photometric luminance.</summary>
    public double PredictedLum { get; init; }
    /// <summary>Calibrated per-channel flux (empty until calibrated).</summary>
    public double[] Flux { get; init; } = [];

    /// <summary>Average of the calibrated channel fluxes, or 0 if there are none.</summary>
    public double Lum => Flux.Length > 0 ? Flux.Average() : 0;
    /// <summary>True if the star was added from the star overlay rather than detected.</summary>
    public bool Predicted { get; init; }

    /// <summary>
    /// Detection threshold: SNR of at least 3. A NaN SNR counts as not detected.
    /// </summary>
    public bool Detected => Snr >= 3;
}
