using System;

namespace SelleLio.Core.Catalog;

/// <summary>
/// Ein Stern aus dem Gaia-DR3-Cache.
/// Referenzepoche J2016.0 (Gaia-Rahmen). PM in mas/yr, Distanzen in Parsec.
/// DistGeo/DistGeoLo/DistGeoHi: Geometrieloesung.
/// DistPhotoGeo: Photometrie-Loesung.
/// </summary>
public sealed record GaiaStar(
    long SourceId,
    double Ra,
    double Dec,
    double? PmRa,
    double? PmDec,
    double GMag,
    double? BpRp,
    double? DistGeo,
    double? DistGeoLo,
    double? DistGeoHi,
    double? DistPhotoGeo)
{
    /// <summary>Referenzepoche des Gaia-DR3-Rahmens (J2016.0).</summary>
    public const double GaiaEpoch = 2016.0;

    /// <summary>Katalog-Etikett Gaia-Sterne.</summary>
    public const string GaiaCatalogName = "Gaia DR3";

    /// <summary>Referenzepoche der Position.</summary>
    public double Epoch { get; init; } = GaiaEpoch;

    /// <summary>Katalogherkunft: "Gaia DR3" | "Hipparcos" | Zusatzkatalog.</summary>
    public string Catalog { get; init; } = GaiaCatalogName;

    /// <summary>Hipparcos-HIP-Nummer.</summary>
    public int? HipId { get; init; }

    /// <summary>Sternname.</summary>
    public string? StarName { get; init; }

    /// <summary>Wikidata-Item-ID (Q...).</summary>
    public string? WikidataId { get; init; }

    /// <summary>
    /// Sichtbare Helligkeit V.
    /// null = unbekannt.
    /// </summary>
    public double? VMag { get; init; }

    /// <summary>
    /// Herkunft dieser Distanz
    /// (Hipparcos | Helle Sterne | Wikidata); null = Gaia.
    /// </summary>
    public string? DistanceCatalog { get; init; }

    /// <summary>Distanz des Sterns aus Hipparcos.</summary>
    public bool DistanceFromHipparcos => DistanceCatalog == "Hipparcos";

    /// <summary>Nachtrag aus einem Zusatzkatalog.</summary>
    public bool IsSupplement => Catalog != GaiaCatalogName;

    /// <summary>Hipparcos-Nachtrag (Etikett).</summary>
    public bool IsHipparcos => Catalog == "Hipparcos";

    /// <summary>Angezeigter Name des Sterns.</summary>
    public string Name => Catalog switch
    {
        "Hipparcos" => $"HIP {HipId}",
        GaiaCatalogName => $"Gaia DR3 {SourceId}" + (StarName is { } n ? $" ({n})"
            : (HipId is { } h ? $" (HIP {h})" : "")),
        _ => StarName ??
             (WikidataId is { } w
                 ? "Wikidata " + w
                 : (Catalog == BrightStarCatalog.CatalogName
                     ? SelleLio.Core.Localization.Loc.Get("strBrightStarCatalog")
                     : Catalog))
    };

    /// <summary>Beste verfügbare Distanz (pc).</summary>
    public double? Distance => DistPhotoGeo ?? DistGeo;

    /// <summary>
    /// Position zur Zielepoche (lineare Eigenbewegung).
    /// </summary>
    public (double Ra, double Dec) PositionAt(double epoch)
    {
        // dt is measured from this star's own epoch, so supplement stars with a different
        // reference epoch are propagated correctly.
        double dt = epoch - Epoch;
        // Without both proper-motion components, the catalogue position is returned unchanged for
        // every epoch.
        if (dt == 0 || PmRa is null || PmDec is null)
            return (Ra, Dec);

        double cosDec = Math.Cos(Dec * Math.PI / 180);
        // One degree is 3,600,000 mas. For example, 100 mas/yr over 10 years moves the star 1000
        // mas, about 0.000278 degrees.
        double dDec = PmDec.Value * dt / 3_600_000;           // mas/yr -> Grad
        // PmRa already includes the cos(dec) factor, so dividing by cosDec gives degrees of RA.
        // Near the poles, cosDec approaches zero and the RA shift is set to 0 to avoid division
        // blow-up.
        double dRa = cosDec > 1e-9
            ? PmRa.Value * dt / 3_600_000 / cosDec           // mas/yr*cos(dec) -> Grad RA
            : 0;

        // The result is not wrapped, so RA can leave the 0..360 range and Dec can exceed ±90. The
        // match in CatalogMerge wraps RA differences itself.
        return (Ra + dRa, Dec + dDec);
    }

    /// <summary>Zeitpunkt (UTC) als Dezimaljahr (Tagesbruchteil durch Jahreslaenge 365/366).</summary>
    public static double ToEpoch(DateTime utc)
    {
        // DayOfYear starts at 1, so 1 January 00:00 gives a fraction of 0. Noon on 2 July 2024
        // (day 184) gives 183.5/366, about 2024.501.
        double doy = utc.DayOfYear - 1 + utc.TimeOfDay.TotalDays;
        return utc.Year + doy / (DateTime.IsLeapYear(utc.Year) ? 366.0 : 365.0);
    }
}
