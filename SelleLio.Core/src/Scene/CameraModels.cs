/*
 * Describes a camera flight through a star scene. Keyframes hold camera states with timing and
 * easing, and CameraPath turns a clock time into an interpolated CameraState and adds optional
 * orbit and roll motion. CameraState.ToCamera then maps that state into a Camera for a given
 * StarScene. Travel is a fraction of the background depth, capped at MaxTravel, and offsets are
 * fractions of image width. Paths rotate by quarter turns along with their image and are saved as
 * indented JSON next to the image file.
 */
using System.Text.Json.Serialization;
using SelleLio.Core.Imaging;

namespace SelleLio.Core.Scene;

public readonly record struct CameraState(
    double Travel, double TargetX, double TargetY,
    double OffsetX, double OffsetY, double Zoom, double Roll = 0)
{
    /// <summary>
    /// The eye sits at Travel times the background depth, and the target's offset from scene center
    /// is scaled by that eye distance plus the stereo shift. Because Travel is capped at MaxTravel,
    /// remaining is at least 1% of the depth, so the division below stays finite for a positive
    /// depth.
    /// </summary>
    public Camera ToCamera(StarScene scene)
    {
        double depth = scene.BackgroundDepth;
        double eye = Math.Clamp(Travel, 0, CameraPath.MaxTravel) * depth;
        double targetDx = TargetX - scene.CenterX, targetDy = TargetY - scene.CenterY;
        double stereoX = OffsetX * scene.Width * depth, stereoY = OffsetY * scene.Width * depth;
        double remaining = depth - eye;
        return new(eye, Math.Max(Zoom, 0.001),
            targetDx * eye + stereoX, targetDy * eye + stereoY,
            targetDx - stereoX / remaining, targetDy - stereoY / remaining,
            Roll * Math.PI / 180.0);
    }

    /// <summary>
    /// Starts with no travel, aimed at the image center, with no offset and zoom 1.
    /// </summary>
    public static CameraState Initial(int width, int height) =>
        new(0, width / 2.0, height / 2.0, 0, 0, 1, 0);

    public (double u, double v) BackgroundPointAt(StarScene scene, double sx, double sy) =>
        scene.BackgroundSource(sx, sy, ToCamera(scene));
}

public sealed class Keyframe
{
    [JsonIgnore]
    public CameraState State
    {
        // The state view leaves out the curve fields and reports zero roll, and the setter ignores
        // Roll, so roll comes from CameraPath.WithMotion rather than from keyframes.
        get => new(Travel, TargetX, TargetY, OffsetX, OffsetY, Zoom, 0);
        set
        {
            Travel = value.Travel; TargetX = value.TargetX; TargetY = value.TargetY;
            OffsetX = value.OffsetX; OffsetY = value.OffsetY; Zoom = value.Zoom;
        }
    }
    public double Duration { get; set; } = 5;
    public Easing Easing { get; set; } = Easing.EaseInOut;
    public double Travel { get; set; }
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double Zoom { get; set; } = 1;
    // Target-path Bezier control offset from the chord midpoint. Zero is linear.
    public double CurveX { get; set; }
    public double CurveY { get; set; }

    [JsonIgnore] public bool IsCurved => CurveX != 0 || CurveY != 0;

    public Keyframe Clone() => (Keyframe)MemberwiseClone();
}

public sealed class CameraPath
{
    /// <summary>
    /// Capping travel below 1 keeps the remaining depth above zero in ToCamera, Interpolate and
    /// WithMotion.
    /// </summary>
    public const double MaxTravel = 0.99;
    // Interpolate travel geometrically (constant spatial velocity toward the ray's end).
    public bool GeometricTravel { get; set; } = true;
    public List<Keyframe> Keyframes { get; set; } = new();
    public double FramesPerSecond { get; set; } = 30;
    public double DepthGamma { get; set; }
    public double BackgroundDistancePc { get; set; }
    public double ObjectDistancePc { get; set; }
    public double BackgroundGamma { get; set; }
    public string BackgroundMode { get; set; } = "";
    public int Rotation { get; set; }
    public string ObjectName { get; set; } = "";
    public string ObjectDistanceSource { get; set; } = "";
    public bool OrbitEnabled { get; set; }
    public double OrbitRadius { get; set; } = 0.01;
    public double OrbitTurns { get; set; } = 1;
    public bool RollEnabled { get; set; }
    public double RollDegrees { get; set; } = 3;
    public bool RollCover { get; set; } = true;
    public FlightOverlayOptions Overlay { get; set; }

    [JsonIgnore]
    public double TotalDuration => Keyframes.Sum(k => Math.Max(0, k.Duration));

    // Absolute time of each keyframe (the end time of each segment).
    public double[] KeyframeTimes()
    {
        // Negative durations count as zero, so times never decrease; the first keyframe's own
        // duration is a lead-in before the first segment, e.g. durations 5, 5 give times 5, 10.
        var times = new double[Keyframes.Count];
        double total = 0;
        for (int i = 0; i < Keyframes.Count; i++)
        {
            total += Math.Max(0, Keyframes[i].Duration);
            times[i] = total;
        }
        return times;
    }

    /// <summary>
    /// The epsilon keeps round-off from losing the last frame; both ends are counted, so 10 s at 30
    /// fps yields 301 frames.
    /// </summary>
    public int FrameCount(double fps) =>
        Keyframes.Count == 0 ? 0 : (int)Math.Floor(TotalDuration * fps + 1e-9) + 1;

    public CameraState Evaluate(double time)
    {
        if (Keyframes.Count == 0)
            throw new InvalidOperationException(SelleLio.Core.Localization.Loc.Get("strErrNoKeyframes"));
        var times = KeyframeTimes();
        // Times up to the first keyframe's end hold its state; past the last time, the last state
        // holds.
        if (time <= times[0]) return Keyframes[0].State;
        for (int i = 1; i < Keyframes.Count; i++)
        {
            if (time <= times[i])
            {
                double d = times[i] - times[i - 1];
                // Segment i runs from times[i-1] to times[i] and uses the destination keyframe's
                // easing; with times 5 and 10, time 7 gives w = 0.4. A zero-length segment jumps
                // straight to its end state.
                double w = d > 0 ? (time - times[i - 1]) / d : 1;
                var from = Keyframes[i - 1]; var to = Keyframes[i];
                double eased = Ease(to.Easing, w);
                var baseState = Interpolate(from.State, to.State, eased, GeometricTravel);
                // Curved segments move the target along the Bezier path.
                if (!to.IsCurved) return baseState;
                // Only the target follows the curve; travel, offsets and zoom keep the eased
                // straight interpolation.
                var (targetX, targetY) = TargetOnSegment(from, to, eased);
                return baseState with { TargetX = targetX, TargetY = targetY };
            }
        }
        return Keyframes[^1].State;
    }

    public Camera CameraAt(StarScene scene, double time) =>
        WithMotion(Evaluate(time), time).ToCamera(scene);

    public static (double targetX, double targetY) ControlPoint(Keyframe a, Keyframe b)
    {
        // Adding twice the curve offset puts the Bezier's halfway point (w = 0.5) at chord
        // midpoint plus the curve offset, since that point is the average of the chord midpoint
        // and the control point.
        double targetX = (a.TargetX + b.TargetX) / 2, targetY = (a.TargetY + b.TargetY) / 2;
        return (targetX + 2 * b.CurveX, targetY + 2 * b.CurveY);
    }

    // Quadratic Bezier target position on a segment at eased time w.
    public static (double x, double y) TargetOnSegment(Keyframe a, Keyframe b, double w)
    {
        var (cx, cy) = ControlPoint(a, b);
        double u = 1 - w;
        return (u * u * a.TargetX + 2 * u * w * cx + w * w * b.TargetX,
            u * u * a.TargetY + 2 * u * w * cy + w * w * b.TargetY);
    }

    // True when the segment from a to b changes nothing; such holds get no motion.
    private static bool IsHold(Keyframe a, Keyframe b)
    {
        // Targets are image pixel positions and get a looser tolerance than the fractional fields;
        // zoom is compared in log space so equal ratios count equally at any scale.
        bool Eq(double x, double y, double tol) => Math.Abs(x - y) <= tol;
        return !b.IsCurved
            && Eq(a.Travel, b.Travel, 1e-6)
            && Eq(a.TargetX, b.TargetX, 1e-3)
            && Eq(a.TargetY, b.TargetY, 1e-3)
            && Eq(a.OffsetX, b.OffsetX, 1e-6)
            && Eq(a.OffsetY, b.OffsetY, 1e-6)
            && Eq(Math.Log(Math.Max(a.Zoom, 0.001)), Math.Log(Math.Max(b.Zoom, 0.001)), 1e-6);
    }

    // Total motion time of the path, holds excluded.
    [JsonIgnore]
    public double MovingDuration
    {
        get
        {
            if (Keyframes.Count == 0) return 0;
            return MovingTime(TotalDuration);
        }
    }

    // Motion time elapsed at the given clock time, holds excluded.
    private double MovingTime(double time)
    {
        var times = KeyframeTimes();
        double accumulated = 0;
        // Zero-length and hold segments are skipped, so motion time stands still during them; the
        // segment containing the time adds its eased share and ends the sum.
        for (int i = 1; i < Keyframes.Count; i++)
        {
            double start = times[i - 1];
            double duration = times[i] - start;
            if (duration <= 0 || IsHold(Keyframes[i - 1], Keyframes[i])) continue;
            if (time >= times[i])
            {
                accumulated += duration;
            }
            else if (time > start)
            {
                accumulated += duration * Ease(Keyframes[i].Easing, (time - start) / duration);
                break;
            }
            else
            {
                break;
            }
        }
        return accumulated;
    }

    public const double OrbitRamp = 0.15; // ease radius in/out over first/last 15%

    public CameraState WithMotion(CameraState s, double time)
    {
        if (Keyframes.Count < 2 || (!OrbitEnabled && !RollEnabled)) return s;
        double total = MovingDuration;
        if (total <= 0) return s;
        // Orbit and roll run on motion time rather than clock time, so they pause during holds and
        // u goes from 0 at the first move to 1 at the last.
        double u = Math.Clamp(MovingTime(time) / total, 0, 1);
        if (OrbitEnabled && OrbitRadius != 0)
        {
            // The radius eases up over the first 15% of motion and down over the last 15%, full in
            // between; e.g. u = 0.075 gives Ease(0.5) = 0.5 of the radius.
            double ramp = Ease(Easing.EaseInOut, Math.Min(u, 1 - u) / OrbitRamp);
            // The orbit shrinks as travel grows; at travel 0.9 only a tenth of the radius is used.
            double radius = OrbitRadius * ramp * (1 - Math.Clamp(s.Travel, 0, MaxTravel));
            double theta = 2 * Math.PI * OrbitTurns * u;
            s = s with { OffsetX = s.OffsetX + radius * Math.Cos(theta), OffsetY = s.OffsetY + radius * Math.Sin(theta) };
        }
        if (RollEnabled && RollDegrees != 0)
            s = s with { Roll = s.Roll + RollDegrees * (0.5 - 0.5 * Math.Cos(Math.PI * u)) };
        return s;
    }

    public CameraPath Clone()
    {
        var c = (CameraPath)MemberwiseClone();
        // MemberwiseClone shares the list and overlay references, so both are replaced with copies
        // to keep edits to the clone out of this path.
        c.Keyframes = Keyframes.Select(k => k.Clone()).ToList();
        c.Overlay = Overlay?.Clone();
        return c;
    }

    public static double Ease(Easing e, double u)
    {
        // EaseInOut is the quintic smootherstep, whose slope and curvature are zero at both ends.
        u = Math.Clamp(u, 0, 1);
        return e switch
        {
            Easing.EaseIn => u * u * u,
            Easing.EaseOut => 1 - (1 - u) * (1 - u) * (1 - u),
            Easing.EaseInOut => u * u * u * (u * (6 * u - 15) + 10),
            _ => u,
        };
    }

    // Constant-ratio travel: constant spatial velocity toward the end of the ray.
    public static CameraState Interpolate(CameraState a, CameraState b, double w, bool geometricTravel)
    {
        double Lerp(double x, double y, double t) => x + (y - x) * t;
        double travel;
        if (geometricTravel)
        {
            double remA = 1 - Math.Clamp(a.Travel, 0, MaxTravel);
            double remB = 1 - Math.Clamp(b.Travel, 0, MaxTravel);
            // The remaining fraction 1 - travel shrinks by a constant ratio per unit of w; from
            // travel 0 to 0.9, w = 0.5 leaves sqrt(0.1) ≈ 0.316 remaining, so travel ≈ 0.684.
            travel = 1 - remA * Math.Pow(remB / remA, w);
        }
        else
        {
            travel = Lerp(a.Travel, b.Travel, w);
        }
        // Zoom is interpolated geometrically too, so 1 to 4 passes 2 at w = 0.5; Roll is left at
        // zero.
        double zoomA = Math.Max(a.Zoom, 0.001), zoomB = Math.Max(b.Zoom, 0.001);
        return new CameraState(
            travel,
            Lerp(a.TargetX, b.TargetX, w), Lerp(a.TargetY, b.TargetY, w),
            Lerp(a.OffsetX, b.OffsetX, w), Lerp(a.OffsetY, b.OffsetY, w),
            zoomA * Math.Pow(zoomB / zoomA, w));
    }

    public void Rotate(int quarterTurns, int width, int height)
    {
        int q = ImageRotation.Normalize(quarterTurns);
        // A rotation that normalizes to zero leaves keyframes and Rotation untouched.
        if (q == 0) return;
        int newWidth = ImageRotation.RotatedSize(width, height, q).Item1;
        foreach (var key in Keyframes)
            RotateKeyframe(key, q, width, height, newWidth);
        Rotation = ImageRotation.Normalize(Rotation + q);
    }

    public static void RotateKeyframe(Keyframe k, int quarterTurns, int width, int height, int newWidth)
    {
        (k.TargetX, k.TargetY) = ImageRotation.Forward(k.TargetX, k.TargetY, width, height, quarterTurns);
        // Offsets are stored as fractions of image width, so they are turned into pixels, rotated
        // as vectors and divided by the rotated width; curve offsets are pixel vectors and need
        // only the rotation.
        var (offsetX, offsetY) = ImageRotation.ForwardVector(k.OffsetX * width, k.OffsetY * width, quarterTurns);
        k.OffsetX = offsetX / newWidth;
        k.OffsetY = offsetY / newWidth;
        (k.CurveX, k.CurveY) = ImageRotation.ForwardVector(k.CurveX, k.CurveY, quarterTurns);
    }

    /// <summary>
    /// For example, m31.fits gives m31.flight.json in the same folder.
    /// </summary>
    public static string PathFor(string imagePath) =>
        Path.Combine(Path.GetDirectoryName(imagePath)!, Path.GetFileNameWithoutExtension(imagePath) + ".flight.json");

    /// <summary>
    /// Enums are written as their names rather than numbers.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public void Save(string file) =>
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(this, JsonOptions));

    /// <summary>
    /// A JSON null yields a default path instead of null.
    /// </summary>
    public static CameraPath Load(string file) =>
        System.Text.Json.JsonSerializer.Deserialize<CameraPath>(File.ReadAllText(file), JsonOptions) ?? new CameraPath();
}

/// <summary>
/// Display settings for the flight overlay; CameraPath.Clone copies them through this Clone.
/// </summary>
public sealed class FlightOverlayOptions
{
    public bool Enabled { get; set; }
    public bool ShowInPreview { get; set; } = true;
    public bool ShowSpeedC { get; set; } = true;
    public bool ShowSpeedPerSecond { get; set; } = true;
    public bool ShowFromEarth { get; set; }
    public bool ShowNearestStar { get; set; }
    public bool ShowTraveled { get; set; } = true;
    public bool ShowToTarget { get; set; } = true;
    public bool ShowProgress { get; set; }
    public bool IncludeOrbit { get; set; } = true;
    public double SmoothingSeconds { get; set; } = 0.5;
    public OverlayCorner Corner { get; set; } = OverlayCorner.BottomLeft;
    public string TargetName { get; set; } = "";
    public double FontPercent { get; set; } = 2.5;
    public double Opacity { get; set; } = 0.85;
    public bool Backdrop { get; set; } = true;
    public double FadeSeconds { get; set; } = 1.0;
    public OverlayDistanceUnit Unit { get; set; }
    public FlightOverlayOptions Clone() => (FlightOverlayOptions)MemberwiseClone();
}
