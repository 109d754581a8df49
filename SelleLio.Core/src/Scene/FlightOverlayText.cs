using System.Globalization;
using SelleLio.Core.Localization;
using SelleLio.Core.Localization.Generated;

namespace SelleLio.Core.Scene;

public sealed record OverlayLine(string Label, string Value, string Template);

/// <summary>
/// Formatting of the optional on-screen flight readout: the translated label and the distance in parsecs or light-years (AU when close),
/// plus the speed in the distance unit per second and as a multiple of light speed.
/// </summary>
public static class FlightOverlayText
{
    static string LightYear => Loc.Get(S.strUnitLy);

    /// <summary>Label/value lines for the enabled readouts, each with a fixed sample value as width template.</summary>
    public static List<OverlayLine> Lines(FlightSample s, FlightOverlayOptions o, string? targetName)
    {
        List<OverlayLine> lines = [];
        string unitLabel = o.Unit == OverlayDistanceUnit.Parsec ? "pc" : LightYear;
        // Width templates use wide digits so label columns do not jitter as values change.
        string speedTemplate = "88.888 " + unitLabel + "/s";
        if (o.ShowSpeedC) lines.Add(new(Loc.Get(S.strOvlSpeed), SpeedC(s.SpeedPcPerSecond), "8,8 · 10⁸⁸ c"));
        // When the c readout is also shown, this line drops its label and reads as a continuation
        // of the speed line.
        if (o.ShowSpeedPerSecond) lines.Add(new(o.ShowSpeedC ? "" : Loc.Get(S.strOvlSpeed), Number(ToUnit(s.SpeedPcPerSecond, o.Unit)) + " " + unitLabel + "/s", speedTemplate));
        if (o.ShowTraveled) lines.Add(new(Loc.Get(S.strOvlTraveled), Distance(s.TraveledPc, o.Unit), speedTemplate.Replace("/s", "", StringComparison.Ordinal)));
        if (o.ShowToTarget) lines.Add(new(string.IsNullOrWhiteSpace(targetName) ? Loc.Get(S.strOvlToTarget) : Loc.Format(S.strOvlToNamed, targetName.Trim()), Distance(s.ToTargetPc, o.Unit), speedTemplate.Replace("/s", "", StringComparison.Ordinal)));
        if (o.ShowFromEarth) lines.Add(new(Loc.Get(S.strOvlFromEarth), Distance(s.FromEarthPc, o.Unit), speedTemplate.Replace("/s", "", StringComparison.Ordinal)));
        // NaN means the nearest-star search was off or found no star, so the line is omitted
        // rather than shown empty.
        if (o.ShowNearestStar && !double.IsNaN(s.NearestPc))
            lines.Add(new(Loc.Get(S.strOvlNearestStar) + (s.NearestName is { Length: > 0 } n ? " (" + n + ")" : ""), Distance(s.NearestPc, o.Unit),
                speedTemplate.Replace("/s", "", StringComparison.Ordinal)));
        return lines;
    }

    public static double ToUnit(double pc, OverlayDistanceUnit u) => u == OverlayDistanceUnit.Parsec ? pc : pc * FlightTelemetry.LightYearsPerParsec;

    /// <summary>Distance value in the chosen unit, or in AU below a tenth of a light-year whatever the unit.</summary>
    public static string Distance(double pc, OverlayDistanceUnit u)
    {
        double lightYears = pc * FlightTelemetry.LightYearsPerParsec;
        // Very short distances switch to AU whatever the unit, e.g. 0.01 pc is about 0.0326 ly,
        // shown as roughly 2063 AU. Zero stays in the chosen unit.
        if (lightYears < 0.1 && pc > 0)
            return Number(lightYears * FlightTelemetry.AuPerLightYear) + " " + Loc.Get(S.strUnitAu);
        return Number(ToUnit(pc, u)) + (u == OverlayDistanceUnit.Parsec ? " pc" : " " + LightYear);
    }

    /// <summary>Speed as a multiple of light speed for the current locale, in scientific notation with a superscript exponent from 10 000 c.</summary>
    public static string SpeedC(double pcPerSecond)
    {
        // Parsecs per second times light-years per parsec times seconds per year gives light-years
        // per year, which is the multiple of c.
        double lightSpeedMultiple = pcPerSecond * FlightTelemetry.LightYearsPerParsec * FlightTelemetry.SecondsPerYear;
        if (lightSpeedMultiple < 10000) return Number(lightSpeedMultiple) + " c";
        int exponent = (int)Math.Floor(Math.Log10(lightSpeedMultiple));
        double mantissa = lightSpeedMultiple / Math.Pow(10, exponent);
        // A mantissa that would round to 10.0 under "0.0" is carried into the exponent, so 9.96e5
        // becomes 1.0 · 10⁶ rather than 10.0 · 10⁵.
        if (mantissa >= 9.95) { mantissa /= 10; exponent += 1; }
        return mantissa.ToString("0.0", CultureInfo.CurrentCulture) + " · 10" + Superscript(exponent) + " c";
    }

    /// <summary>
    /// Maps each invariant-culture digit to its superscript form by offset from '0', and the minus
    /// sign to superscript minus.
    /// </summary>
    static string Superscript(int n) => new string(n.ToString(CultureInfo.InvariantCulture).Select(ch => ch == '-' ? '⁻' : "⁰¹²³⁴⁵⁶⁷⁸⁹"[ch - '0']).ToArray());

    public static string Number(double v)
    {
        var c = CultureInfo.CurrentCulture;
        var a = Math.Abs(v);
        // Precision falls as magnitude grows: whole numbers from 100, one decimal from 10, two
        // from 1, and up to three significant decimals below 1.
        return a >= 100 ? v.ToString("N0", c) : a >= 10 ? v.ToString("N1", c) : a >= 1 ? v.ToString("N2", c) : v.ToString("0.###", c);
    }
}
