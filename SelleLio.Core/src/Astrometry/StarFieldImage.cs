/*
 * Turns a real frame into a synthetic star-field FITS image. Create rotates the frame back to zero
 * rotation, and Detect finds star centroids in it. Detect averages the channels to gray, subtracts
 * an interpolated block-median background, and estimates noise from a median absolute deviation.
 * It then blurs the image and takes local maxima above six sigma as candidates. Each candidate is
 * measured against its own ring background, elongated or faint ones are dropped, and the brightest
 * survivors are kept greedily with a minimum separation. WriteFits draws the kept stars as
 * Gaussians on deterministic noise and writes a 16-bit FITS file.
 */
using System.Buffers.Binary;
using System.Text;
using SelleLio.Core.Imaging;

namespace SelleLio.Core.Astrometry;

/// <summary>Helper image for ASTAP plate solving: the detected stars are redrawn as artificial, ideal point stars and written as a FITS file that serves as the search pattern.</summary>
public static class StarFieldImage
{
    /// <summary>
    /// X and Y are pixel coordinates in the unrotated frame, with integer values at pixel centers;
    /// Flux is the background-subtracted sum over the measurement disk.
    /// </summary>
    public readonly record struct DetectedStar(double X, double Y, double Flux);

    /// <summary>
    /// Background mesh cell edge in pixels; each cell contributes one median to the interpolated
    /// background.
    /// </summary>
    const int BlockSize = 32;
    const double SmoothSigma = 1.2;
    const int SmoothRadius = 4;
    const int PeakRadius = 3;
    /// <summary>
    /// Peak threshold in multiples of the noise sigma, applied to the blurred image.
    /// </summary>
    const double PeakSigmas = 6;
    /// <summary>
    /// Besides sizing the measurement window, this margin keeps every candidate far enough from the
    /// border that all later offset reads stay inside the array.
    /// </summary>
    const int MeasureRadius = 9;
    const int CentroidRadius = 5;
    /// <summary>
    /// Ratio of the principal axis lengths, sqrt(l1/l2), above which a candidate is treated as
    /// non-stellar.
    /// </summary>
    const double MaxElongation = 1.3;
    const double MinContrast = 4;
    const double MinSeparation = 3;
    const double DrawSigma = 1.6;
    const int DrawRadius = 8;
    /// <summary>
    /// Drawn sky level and its Gaussian noise sigma, in output ADU.
    /// </summary>
    const double DrawBackground = 1000;
    const double DrawNoise = 25;

    /// <summary>Writes the helper image for the current (already leveled) frame as a FITS file with ASTAP-compatible orientation and returns the number of detected stars.</summary>
    public static int Create(AstroImage image, string fitsPath, int maxStars = 3000, CancellationToken ct = default)
    {
        // Detection runs on the unrotated image.
        AstroImage work = image.Rotation == 0 ? image : image.Rotated(-image.Rotation);
        // WriteFits gets the dimensions of the same unrotated image, so the star coordinates and
        // the written pixel grid agree.
        List<DetectedStar> stars = Detect(work, maxStars, ct);
        WriteFits(fitsPath, work.Width, work.Height, stars, work.FitsRow1AtTop);
        return stars.Count;
    }

    /// <summary>Detects the brightest star centroids (at least 3 px apart) from the channel average.</summary>
    public static List<DetectedStar> Detect(AstroImage image, int maxStars = 3000, CancellationToken ct = default)
    {
        int w = image.Width, h = image.Height;
        int n = w * h;
        // Needs room for the 19x19 measurement window.
        if (w <= 2 * MeasureRadius + 1 || h <= 2 * MeasureRadius + 1)
            return [];

        // Channel average (grayscale proxy).
        float[] gray = new float[n];
        // Each plane is read as a row-major w*h array; dividing by the plane count gives the mean.
        var planes = image.Planes;
        float inv = 1f / planes.Length;
        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                float s = 0f;
                foreach (var p in planes) s += p[row + x];
                gray[row + x] = s * inv;
            }
        });
        ct.ThrowIfCancellationRequested();

        // Background is removed in place before the noise estimate, so the threshold is measured
        // from a flat sky near zero.
        SubtractBackground(gray, w, h);
        ct.ThrowIfCancellationRequested();

        double sigma = NoiseSigma(gray);
        // The negated test also catches NaN; a constant image would otherwise give a zero
        // threshold.
        if (!(sigma > 0)) sigma = 1e-7;

        float[] sm = GaussianBlur(gray, w, h);
        ct.ThrowIfCancellationRequested();

        var thr = (float)(PeakSigmas * sigma);
        var peaks = new List<int>[h];
        // Rows and columns stop MeasureRadius short of each edge, so no window read later needs a
        // bounds check.
        Parallel.For(MeasureRadius, h - MeasureRadius, y =>
        {
            List<int>? row = null;
            int rowBase = y * w;
            for (int x = MeasureRadius; x < w - MeasureRadius; x++)
            {
                int idx = rowBase + x;
                float v = sm[idx];
                if (v <= thr) continue;
                // A pixel qualifies if no neighbour in the 7x7 box is strictly greater, so a flat
                // plateau yields several peaks; the separation pass later removes the extras.
                bool ok = true;
                for (int dy = -PeakRadius; dy <= PeakRadius && ok; dy++)
                {
                    int o = idx + dy * w;
                    for (int dx = -PeakRadius; dx <= PeakRadius; dx++)
                        if (sm[o + dx] > v) { ok = false; break; }
                }
                if (ok) (row ??= []).Add(idx);
            }
            // Rows without peaks leave null, which the flattening below filters out.
            peaks[y] = row!;
        });
        int[] candidates = peaks.Where(l => l != null).SelectMany(l => l).ToArray();
        ct.ThrowIfCancellationRequested();

        // Annuli for the local background estimate, core for the flux-weighted centroid.
        var ring = new List<(int dx, int dy)>();
        var core = new List<(int dx, int dy)>();
        var disk = new List<(int dx, int dy)>();
        const int R = MeasureRadius;
        for (int dy = -R; dy <= R; dy++)
        for (int dx = -R; dx <= R; dx++)
        {
            int d = dx * dx + dy * dy;
            // The ring holds pixels with 7 < r <= 9, leaving a two-pixel gap outside the centroid
            // core so star light barely reaches the background estimate.
            if (d > (CentroidRadius + 2) * (CentroidRadius + 2) && d <= MeasureRadius * MeasureRadius) ring.Add((dx, dy));
            if (d <= CentroidRadius * CentroidRadius) core.Add((dx, dy));
            if (d <= MeasureRadius * MeasureRadius) disk.Add((dx, dy));
        }

        var measured = new DetectedStar?[candidates.Length];
        // Each thread gets one scratch array for ring values; it is sorted in place and returned
        // so the same thread reuses it.
        Parallel.For(0, candidates.Length, () => new float[ring.Count], (k, _, ringValues) =>
        {
            int idx = candidates[k];
            int py = idx / w, px = idx % w;

            double rsum = 0, rsum2 = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                float v = gray[idx + ring[i].dy * w + ring[i].dx];
                ringValues[i] = v;
                rsum += v; rsum2 += (double)v * v;
            }
            Array.Sort(ringValues);
            int rc = ringValues.Length;
            // The ring median is the local background; mean and sigma come from the running sums.
            double median = rc % 2 == 1 ? ringValues[rc / 2] : 0.5 * (ringValues[rc / 2 - 1] + ringValues[rc / 2]);
            double mean = rsum / rc;
            // Clamping at zero absorbs small negative variances caused by rounding.
            double ringSigma = Math.Sqrt(Math.Max(rsum2 / rc - mean * mean, 0));

            // Flux-weighted centroid and second moments on background-subtracted values above median.
            double f = 0, cx = 0, cy = 0;
            foreach (var (dx, dy) in core)
            {
                double v = gray[idx + dy * w + dx] - median;
                if (v <= 0) continue;
                f += v; cx += v * dx; cy += v * dy;
            }
            // When no core pixel lies above the median, the candidate is rejected and measured[k]
            // stays null.
            if (f <= 0) return ringValues;
            // mx and my are subpixel offsets from the peak pixel.
            double mx = cx / f, my = cy / f;
            double sxx = 0, syy = 0, sxy = 0;
            foreach (var (dx, dy) in core)
            {
                double v = gray[idx + dy * w + dx] - median;
                if (v <= 0) continue;
                double ux = dx - mx, uy = dy - my;
                sxx += v * ux * ux; syy += v * uy * uy; sxy += v * ux * uy;
            }
            sxx /= f; syy /= f; sxy /= f;
            double trace = sxx + syy;
            double detMat = sxx * syy - sxy * sxy;
            double disc = Math.Sqrt(Math.Max(trace * trace / 4 - detMat, 0));
            // Eigenvalues of the 2x2 moment matrix. For example, sxx=2, syy=1 and sxy=0 give l1=2
            // and l2=1, so elong is about 1.41 and the candidate is rejected.
            double l1 = trace / 2 + disc, l2 = trace / 2 - disc;
            double elong = Math.Sqrt(l1 / Math.Max(l2, 1e-9));
            // Contrast is the peak height over the median in units of ring sigma, with the sigma
            // floored at one 16-bit step.
            double contrast = (gray[idx] - median) / Math.Max(ringSigma, 1.0 / 65535);

            if (elong >= MaxElongation || contrast <= MinContrast)
                return ringValues;

            // Total flux sums only the positive residuals over the full 9-pixel disk, not just the
            // core.
            double fluxTotal = 0;
            foreach (var (dx, dy) in disk)
            {
                double v = gray[idx + dy * w + dx] - median;
                if (v > 0) fluxTotal += v;
            }
            measured[k] = new DetectedStar(px + mx, py + my, fluxTotal);
            return ringValues;
        }, _ => { });
        ct.ThrowIfCancellationRequested();

        // Brightest first; then a minimum separation via coarse grid.
        var bright = measured.Where(s => s.HasValue).Select(s => s!.Value).OrderByDescending(s => s.Flux);
        var kept = new List<DetectedStar>();
        var grid = new Dictionary<long, List<int>>();
        double cellSize = MinSeparation;
        double minSep2 = cellSize * cellSize;
        foreach (var star in bright)
        {
            // The cell size equals the separation, so any conflicting star must lie in the 3x3
            // block of cells around this one; cell coordinates are packed into one long key.
            long gx = (long)Math.Floor(star.X / cellSize), gy = (long)Math.Floor(star.Y / cellSize);
            bool tooClose = false;
            for (long yy = gy - 1; yy <= gy + 1 && !tooClose; yy++)
            for (long xx = gx - 1; xx <= gx + 1 && !tooClose; xx++)
            {
                if (!grid.TryGetValue(yy * 1_000_000 + xx, out var cellList)) continue;
                foreach (int i in cellList)
                {
                    double ddx = kept[i].X - star.X, ddy = kept[i].Y - star.Y;
                    if (ddx * ddx + ddy * ddy < minSep2) { tooClose = true; break; }
                }
            }
            if (tooClose) continue;
            long key = gy * 1_000_000 + gx;
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
            // Cells store indices into kept rather than copies of the stars.
            list.Add(kept.Count);
            kept.Add(star);
            if (kept.Count >= maxStars) break;
        }
        return kept;
    }

    /// <summary>Writes a 16-bit FITS with artificial stars (Gaussian PSF, flux-proportional amplitude) on a low-noise background.</summary>
    public static void WriteFits(string path, int width, int height, IReadOnlyList<DetectedStar> stars, bool fitsRow1AtTop)
    {
        var values = new float[width * height];
        // The fixed seed gives identical noise, and so identical files, for identical star lists.
        var noiseRng = new Random(1); // deterministic background noise
        // Box-Muller.
        for (int k = 0; k < values.Length; k += 2)
        {
            // u1 lies in (0,1], so the logarithm never sees zero.
            double u1 = 1 - noiseRng.NextDouble();
            double u2 = noiseRng.NextDouble();
            double m = Math.Sqrt(-2 * Math.Log(u1));
            values[k] = (float)(DrawBackground + DrawNoise * m * Math.Cos(2 * Math.PI * u2));
            // Each Box-Muller pair fills two pixels; for an odd pixel count the last pixel gets
            // only the cosine value.
            if (k + 1 < values.Length)
                values[k + 1] = (float)(DrawBackground + DrawNoise * m * Math.Sin(2 * Math.PI * u2));
        }

        // Brightness scaling relative to the 600th-brightest star (or the faintest one if there are fewer).
        double referenceFlux = stars.Count > 0 ? stars[Math.Min(599, stars.Count - 1)].Flux : 1;
        // The reference is the 600th star, or the last one if there are fewer, which assumes the
        // brightest-first order that Detect returns; a zero or NaN reference falls back to 1.
        if (!(referenceFlux > 0)) referenceFlux = 1;

        double gaussDenom = 2 * DrawSigma * DrawSigma;
        foreach (var s in stars)
        {
            // A star at the reference flux gets amplitude 3000. One at four times the reference
            // gets 12000, while one at 1/20 would get 150 and is raised to 300.
            double amplitude = Math.Clamp(3000 * s.Flux / referenceFlux, 300, 60000);
            // Drawing around the rounded pixel with offsets in [-0.5, 0.5] keeps the subpixel
            // position in the profile.
            int cx = (int)Math.Round(s.X), cy = (int)Math.Round(s.Y);
            double ofx = s.X - cx, ofy = s.Y - cy;
            // A 17x17 box is clipped at the image edges; overlapping stars add up.
            for (int dy = -DrawRadius; dy <= DrawRadius; dy++)
            {
                int y = cy + dy;
                if (y < 0 || y >= height) continue;
                for (int dx = -DrawRadius; dx <= DrawRadius; dx++)
                {
                    int x = cx + dx;
                    if (x < 0 || x >= width) continue;
                    double rx = dx - ofx, ry = dy - ofy;
                    values[y * width + x] += (float)(amplitude * Math.Exp(-(rx * rx + ry * ry) / gaussDenom));
                }
            }
        }

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        // BITPIX 16 with BZERO 32768 stores signed shorts that readers map back to the range
        // 0..65535.
        string[] cards =
        [
            Card("SIMPLE", "T"), Card("BITPIX", "16"), Card("NAXIS", "2"),
            Card("NAXIS1", width.ToString()), Card("NAXIS2", height.ToString()),
            Card("BZERO", "32768"), Card("BSCALE", "1"),
            "COMMENT DeepFlight: erkannte Sterne, neu gezeichnet (Hilfsbild fuer ASTAP)",
            "END",
        ];
        var header = new StringBuilder();
        // Cards are padded to the fixed card length, and the header is then blank-filled to a
        // whole block, as FITS requires.
        foreach (string card in cards) header.Append(card.PadRight(FitsHeader.CardLength));
        while (header.Length % FitsHeader.BlockLength != 0) header.Append(' ');
        fs.Write(Encoding.ASCII.GetBytes(header.ToString()));

        var rowBytes = new byte[width * 2];
        for (int y = 0; y < height; y++)
        {
            // When the flag is false, the last memory row is written first, which flips the image
            // vertically in the file.
            int src = (fitsRow1AtTop ? y : height - 1 - y) * width;
            for (int x = 0; x < width; x++)
            {
                // Values are clamped to the unsigned range and shifted by the zero offset; sky at
                // 1000 is stored as -31768.
                int v = (int)Math.Round(Math.Clamp(values[src + x], 0f, 65535f)) - 32768;
                BinaryPrimitives.WriteInt16BigEndian(rowBytes.AsSpan(2 * x), (short)v);
            }
            fs.Write(rowBytes);
        }
        long dataBytes = (long)width * height * 2;
        // The outer modulo makes the padding zero when the data already ends on a block boundary.
        int pad = (int)((FitsHeader.BlockLength - dataBytes % FitsHeader.BlockLength) % FitsHeader.BlockLength);
        if (pad > 0) fs.Write(new byte[pad]);
    }

    /// <summary>
    /// The key is left-justified in 8 characters and the value is right-justified in 20 characters
    /// after "= ", the FITS fixed format.
    /// </summary>
    static string Card(string key, string value) => key.PadRight(8) + "= " + value.PadLeft(20);

    // ---- Background and noise estimates ----

    static void SubtractBackground(float[] img, int w, int h)
    {
        // Ceiling division leaves partial blocks at the edges; for example, w=100 gives four
        // blocks, the last one 4 columns wide.
        int nbx = (w + BlockSize - 1) / BlockSize;
        int nby = (h + BlockSize - 1) / BlockSize;
        var grid = new float[nby, nbx];
        Parallel.For(0, nby, by =>
        {
            var buf = new float[BlockSize * BlockSize];
            for (int bx = 0; bx < nbx; bx++)
            {
                int c = 0;
                for (int y = by * BlockSize; y < Math.Min((by + 1) * BlockSize, h); y++)
                for (int x = bx * BlockSize; x < Math.Min((bx + 1) * BlockSize, w); x++)
                    buf[c++] = img[y * w + x];
                // Only the first c entries are used, and Median sorts them in place.
                grid[by, bx] = Median(buf, c);
            }
        });

        // A 3x3 median over the block medians suppresses blocks raised by bright objects; edge
        // blocks use fewer neighbours.
        var smooth = new float[nby, nbx];
        var nb = new float[9];
        for (int y = 0; y < nby; y++)
        for (int x = 0; x < nbx; x++)
        {
            int c = 0;
            for (int yy = Math.Max(y - 1, 0); yy <= Math.Min(y + 1, nby - 1); yy++)
            for (int xx = Math.Max(x - 1, 0); xx <= Math.Min(x + 1, nbx - 1); xx++)
                nb[c++] = grid[yy, xx];
            smooth[y, x] = Median(nb, c);
        }

        var x0 = new int[w];
        var x1 = new int[w];
        var fxs = new float[w];
        for (int x = 0; x < w; x++)
        {
            // Maps the pixel into block-center coordinates; x=15.5 would be exactly 0. Pixels
            // before the first center or past the last one clamp to the edge block, so the
            // background is held constant there.
            double fx = (x + 0.5) / BlockSize - 0.5;
            int ix0 = Math.Clamp((int)Math.Floor(fx), 0, nbx - 1);
            x0[x] = ix0;
            x1[x] = Math.Min(ix0 + 1, nbx - 1);
            fxs[x] = (float)Math.Clamp(fx - ix0, 0, 1);
        }

        Parallel.For(0, h, y =>
        {
            double fy = (y + 0.5) / BlockSize - 0.5;
            int iy0 = Math.Clamp((int)Math.Floor(fy), 0, nby - 1);
            int iy1 = Math.Min(iy0 + 1, nby - 1);
            float ty = (float)Math.Clamp(fy - iy0, 0, 1);

            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int mx0 = x0[x], mx1 = x1[x];
                float tx = fxs[x];
                float b00 = smooth[iy0, mx0], b10 = smooth[iy0, mx1];
                float b01 = smooth[iy1, mx0], b11 = smooth[iy1, mx1];
                float b0 = b00 * (1 - tx) + b10 * tx;
                float b1 = b01 * (1 - tx) + b11 * tx;
                // Bilinear interpolation between the four surrounding block centers, subtracted in
                // place.
                img[row + x] -= b0 * (1 - ty) + b1 * ty;
            }
        });
    }

    static double NoiseSigma(float[] img)
    {
        // Sampling every 7th pixel gives ceil(n/7) values.
        var sample = new float[(img.Length + 6) / 7];
        int c = 0, j = 0;
        for (; c < img.Length; c += 7) sample[j++] = img[c];
        float med = Median(sample, sample.Length);
        for (int k = 0; k < sample.Length; k++) sample[k] = Math.Abs(sample[k] - med);
        // Median absolute deviation about the median, converted to a Gaussian sigma by the shared
        // factor; both Median calls reorder sample.
        return AutoStretch.MadToSigma * Median(sample, sample.Length);
    }

    static float[] GaussianBlur(float[] src, int w, int h)
    {
        var tmp = new float[src.Length];
        var dst = new float[src.Length];
        var k = new float[2 * SmoothRadius + 1];
        double sum = 0;
        for (int i = -SmoothRadius; i <= SmoothRadius; i++)
        {
            // The 9-tap kernel is normalized to sum 1 below, so the blur preserves flat levels.
            k[i + SmoothRadius] = (float)Math.Exp(-(i * i) / (2 * SmoothSigma * SmoothSigma));
            sum += k[i + SmoothRadius];
        }
        for (int i = 0; i < k.Length; i++) k[i] = (float)(k[i] / sum);

        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                float acc = 0;
                for (int j = -SmoothRadius; j <= SmoothRadius; j++)
                    acc += k[j + SmoothRadius] * src[row + Math.Clamp(x + j, 0, w - 1)];
                tmp[row + x] = acc;
            }
        });
        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                float acc = 0;
                for (int j = -SmoothRadius; j <= SmoothRadius; j++)
                    acc += k[j + SmoothRadius] * tmp[Math.Clamp(y + j, 0, h - 1) * w + x];
                dst[row + x] = acc;
            }
        });
        return dst;
    }

    static float Median(float[] buf, int count)
    {
        // An empty range yields 0; otherwise the caller's buffer is left partly sorted.
        if (count == 0) return 0;
        Array.Sort(buf, 0, count);
        return count % 2 == 1 ? buf[count / 2] : 0.5f * (buf[count / 2 - 1] + buf[count / 2]);
    }
}
