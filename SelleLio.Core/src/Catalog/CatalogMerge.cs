using System;
using System.Collections.Generic;
using System.Linq;

namespace SelleLio.Core.Catalog;

/// <summary>Ergebnis eines MergeHipparcos-Laufs.</summary>
public sealed record CatalogMergeResult(
    IReadOnlyList<GaiaStar> Stars,
    int Added,
    int Matched,
    int DistancesFilled);

/// <summary>
/// Ordnet einen Zusatzkatalog (Hipparcos oder Stellarkatalog) nach dem Positionsabgleich
/// am Gaia-DR3-Cache an:
/// Stern bereits enthalten (&lt;=5'' und |dmag|&lt;=1,5) -> ggf. HipId nachtragen;
/// neu -> anhaengen. Da eine neue Epoche den Cache neu laedt, wird gegen die
/// ins Ziel projizierte Position abgeglichen.
/// </summary>
public static class CatalogMerge
{
    /// <summary>Haengt einen Zusatzkatalog an (Hipparcos/Stellarkatalog).</summary>
    public static CatalogMergeResult AddSupplement(IReadOnlyList<GaiaStar> gaia,
        IReadOnlyList<GaiaStar> extra, double epoch,
        double matchArcsec = 5.0, double maxMagDiff = 1.5)
    {
        // Both sides are compared at the same target epoch, so every main star is projected once
        // here rather than once for each supplement star.
        var gaiaTarget = gaia.Select(s => s.PositionAt(epoch)).ToArray();
        var result = new List<GaiaStar>(gaia);
        int added = 0, matched = 0, distFilled = 0;
        // Squared distance in degrees, so candidates are compared without a square root. For
        // example, 5 arcsec becomes (5/3600)^2, about 1.93e-6 square degrees.
        double matchLim = Math.Pow(matchArcsec / 3600, 2); // Quadrat des Winkels in Grad

        foreach (var hip in extra)
        {
            var (hRa, hDec) = hip.PositionAt(epoch);
            double cosDec = Math.Cos(hDec * Math.PI / 180);

            int best = -1;
            // Starting at the limit means only stars strictly inside the match radius can win.
            // When no star qualifies, best stays -1 and the supplement star is appended.
            double bestD2 = matchLim;
            // Only the main stars are searched, never stars appended in this run, so two
            // supplement stars can both match the same main star.
            for (int i = 0; i < gaia.Count; i++)
            {
                double dDec = gaiaTarget[i].Dec - hDec;
                if (Math.Abs(dDec) > matchArcsec / 3600)    // schneller Vorfilter
                    continue;
                // Adding 540 and then taking the modulo wraps the RA difference into [-180, 180)
                // across 0/360. For example, 359.9 - 0.1 gives -0.2 rather than 359.8. The cosDec
                // factor shrinks RA degrees to true arc on the sky.
                double dRa = ((gaiaTarget[i].Ra - hRa + 540) % 360 - 180) * cosDec;
                double d2 = dRa * dRa + dDec * dDec;
                // The brightness check prevents a close but much fainter or brighter neighbour
                // from being taken as the same star.
                if (d2 < bestD2 &&
                    Math.Abs(gaia[i].GMag - hip.GMag) <= maxMagDiff)
                {
                    bestD2 = d2;
                    best = i;
                }
            }

            if (best < 0)
            {
                result.Add(hip);
                added++;
            }
            else
            {
                matched++;
                // The matched star is read from result, so values already filled in by an earlier
                // supplement star are kept.
                var m = result[best];
                var merged = m with { HipId = m.HipId ?? hip.HipId };
                merged = merged with
                {
                    StarName = m.StarName ?? hip.StarName,
                    WikidataId = m.WikidataId ?? hip.WikidataId
                };
                // Nachtrag nur, wenn der Stern gar keine
                // Gaia-Distanz hat — Gaia bleibt vorrangig.
                if (m.Distance is null && hip.Distance is not null)
                {
                    // Clearing the Lo/Hi bounds and DistPhotoGeo keeps Distance equal to the
                    // supplement's distance and drops any Gaia bounds that no longer belong to it.
                    result[best] = merged with
                    {
                        BpRp = m.BpRp ?? hip.BpRp, // BP-RP bevorzugt aus dem Gaia-Stern
                        DistGeo = hip.Distance,    // Distanz des Zusatzkatalogs (pc)
                        DistGeoLo = null, DistGeoHi = null,
                        DistPhotoGeo = null,
                        DistanceCatalog = hip.Catalog
                    };
                    distFilled++;
                }
                else
                {
                    result[best] = merged;
                }
            }
        }
        return new CatalogMergeResult(result, added, matched, distFilled);
    }

    /// <summary>Alias fuer Hipparcos-Aufrufer (Legacy-MergeHipparcos).</summary>
    public static CatalogMergeResult AddHipparcos(IReadOnlyList<GaiaStar> gaia,
        IReadOnlyList<GaiaStar> hip, double epoch,
        double matchArcsec = 5.0, double maxMagDiff = 1.5)
        => AddSupplement(gaia, hip, epoch, matchArcsec, maxMagDiff);
}
