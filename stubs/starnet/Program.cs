// Stand-in for the StarNet star-removal program, as StarNetRunner calls it: either
// "-i input.tif -o output.tif -s stride" or "input.tif output.tif stride". It reads the 16-bit
// TIFF, removes small bright point sources with a morphological opening (a minimum then a
// maximum filter over a 7 x 7 square, which keeps smooth background and flattens anything
// narrower) and writes the result as a 16-bit TIFF. The stride is checked but not used.
using System.Globalization;
using SelleLio.Core.Imaging;

const int Radius = 3;

string? input = null, output = null, stride = null;
if (args.Length >= 6 && args[0] == "-i" && args[2] == "-o" && args[4] == "-s")
    (input, output, stride) = (args[1], args[3], args[5]);
else if (args.Length >= 3 && !args[0].StartsWith('-'))
    (input, output, stride) = (args[0], args[1], args[2]);

if (input is null || output is null || !int.TryParse(stride, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) || s <= 0)
{
    Console.Error.WriteLine("usage: starnet -i input.tif -o output.tif -s stride | starnet input.tif output.tif stride");
    return 2;
}

Console.WriteLine($"Reading {input}");
var image = TiffReader.Read(input);
int w = image.Width, h = image.Height;
var planes = image.Planes.Select(p => Open(p, w, h)).ToArray();
TiffWriter.Write16(output, w, h, planes.Length, (c, i) => planes[c][i]);
Console.WriteLine($"Wrote {output}");
return 0;

// Opening: erosion then dilation with the same square, each done as two 1-D passes.
static float[] Open(float[] plane, int w, int h)
{
    var eroded = Filter(Filter(plane, w, h, 1, 0, Math.Min), w, h, 0, 1, Math.Min);
    return Filter(Filter(eroded, w, h, 1, 0, Math.Max), w, h, 0, 1, Math.Max);
}

// One pass along x (dx = 1) or y (dy = 1), the window clipped at the edges.
static float[] Filter(float[] src, int w, int h, int dx, int dy, Func<float, float, float> pick)
{
    var dst = new float[src.Length];
    Parallel.For(0, h, y =>
    {
        for (int x = 0; x < w; x++)
        {
            float v = src[y * w + x];
            for (int k = -Radius; k <= Radius; k++)
            {
                int xx = x + k * dx, yy = y + k * dy;
                if (xx >= 0 && xx < w && yy >= 0 && yy < h) v = pick(v, src[yy * w + xx]);
            }
            dst[y * w + x] = v;
        }
    });
    return dst;
}
