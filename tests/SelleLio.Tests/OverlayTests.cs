using SelleLio.Core.Astrometry;
using SelleLio.Core.Catalog;
using SelleLio.Core.Imaging;
using SelleLio.Core.Overlay;

namespace SelleLio.Tests;

public class OverlayTests
{
    [Theory]
    [InlineData(0, 40.0, 20.0)]
    [InlineData(1, 60.0, 40.0)]   // turned clockwise: 80 px wide, the old top row on the right
    public void StarLandsOnItsPixelAtTheImageEpoch(int quarterTurns, double x, double y)
    {
        // 1″ per pixel, north up, east left, tangent point in the middle of a 100×80 FITS image.
        var wcs = new Wcs(180, 0, 50.5, 40.5, -1 / 3600.0, 0, 0, 1 / 3600.0);
        var image = new AstroImage("field.fits", 100, 80, [new float[100 * 80]]) { DateObs = new DateTime(2026, 1, 1) }
            .Rotated(quarterTurns);
        var map = new DistanceColorMap();
        // 10″ east and 10″ north in 2016, moving 1″ a year north: 20″ north in 2026.
        var star = new GaiaStar(1, 180 + 10 / 3600.0, 10 / 3600.0, 0, 1000, 9, 0.8, 50, null, null, null);
        var far = new GaiaStar(2, 181, 0, null, null, 9, 0.8, null, null, null, null);

        var placed = Assert.Single(StarOverlay.Build(image, wcs, [star, far], map, flipY: false));
        Assert.Equal((x, y), (Math.Round(placed.X, 3), Math.Round(placed.Y, 3)));
        Assert.Equal(map.ColorFor(50), (placed.R, placed.G, placed.B));
    }
}
