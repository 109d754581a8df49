namespace SelleLio.Core.Scene;

/// <summary>Motion state at one instant of a flight. Distance fields are in real parsecs.</summary>
public readonly record struct FlightSample(
    double Time,
    /// <summary>Instantaneous apparent scene speed, scene parsecs of distance per second (centered finite difference).</summary>
    double SpeedPcPerSecond,
    /// <summary>Cumulative eye travel since the flight started: arc length of the eye position through space, not displacement.</summary>
    double TraveledPc,
    /// <summary>Distance of the camera eye from the Earth origin.</summary>
    double FromEarthPc,
    /// <summary>Distance to the target point on the background, or the background distance while there is no path.</summary>
    double ToTargetPc,
    /// <summary>Nearest loaded star's label while <see cref="FlightOverlayOptions.ShowNearestStar"/> is on, otherwise null.</summary>
    string? NearestName,
    /// <summary>Distance to <see cref="NearestName"/>, or NaN while the overlay is off or no star is loaded.</summary>
    double NearestPc,
    /// <summary>0..1, normalized time through the flight.</summary>
    double Progress,
    /// <summary>Multiplier from the configured fade; 1 when no fade is configured.</summary>
    double Fade);

/// <summary>
/// Motion telemetry of a flight: the eye position in real parsecs, the distance travelled along the path, the speed,
/// and the distances to the Earth origin, the target and the nearest star.
/// </summary>
public sealed class FlightTelemetry
{
    public const double LightYearsPerParsec = 3.261563777;
    public const double SecondsPerYear = 3.15576e7;
    /// <summary>Astronomical units per light-year, used for the small-distance switch.</summary>
    public const double AuPerLightYear = 63241.077;

    private readonly StarScene _scene;
    private readonly CameraPath _path;
    private readonly double _scaleRad;
    private readonly double _step;
    /// <summary>Arc length travelled from t = 0 at <see cref="_step"/> spacing; <c>double[1]</c> with 0 when there is no path.</summary>
    private readonly double[] _arc;
    private readonly (double X, double Y, double Distance)[] _starPos;
    private readonly string[] _starNames;

    /// <param name="pixelScaleArcsec">Arcseconds per working pixel of the scene; 0 leaves distances unresolved.</param>
    /// <param name="includeOrbit">Whether orbit motion is added to the evaluated path.</param>
    /// <param name="maxSamples">Cap on the precomputed arc table; the step never becomes finer than half a frame.</param>
    public FlightTelemetry(StarScene scene, CameraPath path, double pixelScaleArcsec, bool includeOrbit, int maxSamples = 20000)
    {
        _scene = scene;
        _path = path;
        // 206264.806 is arcseconds per radian, so _scaleRad is radians per working pixel; zero
        // makes every derived position collapse to the origin.
        _scaleRad = pixelScaleArcsec > 0 ? pixelScaleArcsec / 206264.806 : 0;
        IncludeOrbit = includeOrbit;
        Duration = path.Keyframes.Count > 0 ? path.TotalDuration : 0;
        double fps = path.FramesPerSecond > 0 ? path.FramesPerSecond : 30.0;
        // The arc step is the coarser of half a frame and Duration split into at least 10 and at
        // most maxSamples pieces, e.g. 600 s at 30 fps with 20000 samples gives max(1/60, 0.03) =
        // 0.03 s.
        _step = Math.Max(1.0 / (2.0 * fps), Duration / Math.Max(10, maxSamples));
        // One entry per step plus the t = 0 entry; 600 s at 0.03 s gives 20001 entries. Without a
        // duration the table keeps its single zero.
        int count = Duration > 0 ? (int)Math.Ceiling(Duration / _step) + 1 : 1;
        _arc = new double[count];
        if (path.Keyframes.Count > 0)
        {
            (double x, double y, double d) prev = CameraPosition(0);
            for (int i = 1; i < count; i++)
            {
                (double x, double y, double d) p = CameraPosition(Math.Min(i * _step, Duration));
                // Summing chord lengths between consecutive eye positions approximates arc length,
                // so a loop that returns home still counts its full travel.
                _arc[i] = _arc[i - 1] + Dist(p, prev);
                prev = p;
            }
        }
        _starPos = new (double, double, double)[scene.Stars.Count];
        _starNames = new string[scene.Stars.Count];
        for (int i = 0; i < scene.Stars.Count; i++)
        {
            SceneStar s = scene.Stars[i];
            double dist = scene.DistanceOf(scene.Depth[i]);
            // Pixel offset from the scene center times radians per pixel times depth gives the
            // lateral offset in parsecs under the small-angle approximation.
            _starPos[i] = ((s.X - scene.CenterX) * _scaleRad * dist, (s.Y - scene.CenterY) * _scaleRad * dist, dist);
            _starNames[i] = s.Name;
        }
    }

    public bool IncludeOrbit { get; }
    public double Duration { get; }
    /// <summary>Whether the scene had an evaluable path at all; when false every sample carries <see cref="FlightSample.Fade"/> 1, speed 0 and the background distance as target distance.</summary>
    public bool HasPath => _path.Keyframes.Count > 0;
    /// <summary>Whether a pixel scale was given, i.e. whether any distance figure is resolved at all.</summary>
    public bool HasPixelScale => _scaleRad > 0;
    /// <summary>Distance, in real parsecs, of the scene's background.</summary>
    public double BackgroundPc => _scene.BackgroundDistancePc;
    /// <summary>Arc length of the entire flight including orbit motion when enabled.</summary>
    public double TotalTraveledPc => _arc[_arc.Length - 1];

    private CameraState StateAt(double t)
    {
        CameraState s = _path.Evaluate(t);
        return IncludeOrbit ? _path.WithMotion(s, t) : s;
    }

    /// <summary>Converts a camera's apparent position into its real position: scene angle ratio × the scene's own depth map.</summary>
    public (double X, double Y, double Distance) RealPosition(Camera cam)
    {
        // A camera at or behind zero depth is treated as sitting at the origin, which also avoids
        // dividing by a near-zero T.
        if (cam.T <= 1e-12) return (0, 0, 0);
        double d = _scene.DistanceOf(cam.T);
        // Scales apparent eye offsets by the real-to-apparent depth ratio so they land in the same
        // parsec frame as the stars.
        double ratio = d / cam.T * _scaleRad;
        return (cam.Ex * ratio, cam.Ey * ratio, d);
    }

    private (double X, double Y, double Distance) CameraPosition(double t) => RealPosition(StateAt(t).ToCamera(_scene));

    private static double Dist((double X, double Y, double Distance) a, (double X, double Y, double Distance) b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Distance - b.Distance;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Cumulative arc length from t = 0 to t, interpolated from the arc table.</summary>
    public double TraveledAt(double t)
    {
        // A single-entry table means no path or zero duration, and index i + 1 below would not
        // exist.
        if (_arc.Length == 1) return 0;
        double index = Math.Clamp(t, 0, Duration) / _step;
        // Capping at Length - 2 keeps i + 1 valid when t equals Duration exactly.
        int i = Math.Min((int)index, _arc.Length - 2);
        // The last entry lies at Duration, so the last segment may be shorter than one step.
        double f = Math.Clamp((index - i) * _step / (Math.Min((i + 1) * _step, Duration) - i * _step), 0, 1);
        return _arc[i] + (_arc[i + 1] - _arc[i]) * f;
    }

    /// <summary>
    /// Speed as a centered difference of the travelled distance over a window of <paramref name="smoothingSeconds"/>,
    /// at least one arc step on each side and clamped to the flight.
    /// </summary>
    public double SpeedAt(double t, double smoothingSeconds)
    {
        if (Duration <= 0) return 0;
        // The half window never drops below one arc step, otherwise both ends could fall in one
        // linear segment and hide changes in speed.
        double half = Math.Max(smoothingSeconds / 2.0, _step);
        double lo = Math.Clamp(t - half, 0, Duration);
        double hi = Math.Clamp(t + half, 0, Duration);
        // Near the ends the window is clipped, so the difference becomes one-sided there; an empty
        // window reports zero.
        return hi - lo < 1e-9 ? 0 : (TraveledAt(hi) - TraveledAt(lo)) / (hi - lo);
    }

    /// <summary>The instant of maximum sampled speed, so reports can quote one number answering "how fast did we go".</summary>
    public (double Speed, double Time) MaxSpeed(double smoothingSeconds, int samples = 400)
    {
        double best = 0, bestT = 0;
        for (int i = 0; i <= samples && Duration > 0; i++)
        {
            // samples + 1 evenly spaced instants, both ends included; ties keep the earliest time
            // because only a strictly greater speed replaces the best.
            double t = Duration * i / samples;
            double v = SpeedAt(t, smoothingSeconds);
            if (v > best) { best = v; bestT = t; }
        }
        return (best, bestT);
    }

    public FlightSample Sample(double t, FlightOverlayOptions o)
    {
        // Without a path the sample is a fixed placeholder: progress 0, full fade, and target
        // distance equal to the background.
        if (!HasPath) return new(t, 0, 0, 0, BackgroundPc, null, double.NaN, 0, 1);
        t = Math.Clamp(t, 0, Duration);
        CameraState state = StateAt(t);
        Camera cam = state.ToCamera(_scene);
        (double x, double y, double d) eye = RealPosition(cam);
        double bgPc = BackgroundPc;
        // The target lies on the background plane, so its pixel offsets are scaled by the
        // background distance rather than a per-pixel depth.
        var target = ((state.TargetX - _scene.CenterX) * _scaleRad * bgPc, (state.TargetY - _scene.CenterY) * _scaleRad * bgPc, bgPc);
        double toTarget = Dist(eye, target);
        string? nearestName = null;
        double nearestPc = double.NaN;
        if (o.ShowNearestStar)
        {
            double best = double.PositiveInfinity;
            int bestIndex = -1;
            for (int i = 0; i < _starPos.Length; i++)
            {
                double d = Dist(eye, _starPos[i]);
                if (d < best) { best = d; bestIndex = i; }
            }
            // bestIndex stays -1 only when no stars are loaded, which leaves the name null and the
            // distance NaN.
            if (bestIndex >= 0) { nearestPc = best; nearestName = _starNames[bestIndex]; }
        }
        double fade = 1;
        if (o.FadeSeconds > 0 && Duration > 0)
        {
            // p measures seconds from the nearer end in fade lengths, so the readout fades in at
            // the start and out at the end symmetrically.
            double p = Math.Min(t, Duration - t) / o.FadeSeconds;
            fade = CameraPath.Ease(Easing.EaseInOut, p);
        }
        return new(t, SpeedAt(t, o.SmoothingSeconds), TraveledAt(t), Math.Sqrt(eye.x * eye.x + eye.y * eye.y + eye.d * eye.d), toTarget,
            nearestName, nearestPc, Duration > 0 ? t / Duration : 0, fade);
    }
}
