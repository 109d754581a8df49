using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;

namespace SelleLio.Core.Overlay;

/// <summary>Places catalogue stars on the displayed image through its plate solution.</summary>
public static class StarOverlay
{
    /// <summary>
    /// The catalogue stars that land on the image, at the image's epoch (DATE-OBS, else Gaia's
    /// J2016.0), in display pixels of the possibly rotated image, coloured by distance.
    /// </summary>
    public static IReadOnlyList<OverlayStar> Build(AstroImage image, Wcs wcs, IReadOnlyList<GaiaStar> catalog,
        DistanceColorMap colors, bool flipY)
    {
        double epoch = image.DateObs is { } date ? GaiaStar.ToEpoch(date) : GaiaStar.GaiaEpoch;
        var stars = new List<OverlayStar>();
        foreach (var star in catalog)
        {
            var (ra, dec) = star.PositionAt(epoch);
            // Stars on the far side of the tangent point have no pixel.
            if (!wcs.SkyToPixel(ra, dec, out double fx, out double fy)) continue;
            var (x, y) = image.FitsToDisplay(fx, fy, flipY);
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height) continue;
            var (r, g, b) = colors.ColorFor(star.Distance);
            stars.Add(new OverlayStar(star, x, y, r, g, b));
        }
        return stars;
    }
}
