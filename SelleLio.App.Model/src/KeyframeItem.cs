using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SelleLio.Core.Localization;
using SelleLio.Core.Scene;

namespace SelleLio.App;

/// <summary>
/// Einzelner Keyframe als live verdrahtbares Objekt — so bindet das UI
/// direkt auf dieses Model.
/// </summary>
public sealed partial class KeyframeItem : ObservableObject
{
    private static IReadOnlyList<EasingChoice>? _easingChoices;

    /// <summary>
    /// Built once on first access, so the names keep the language active at that moment and a later
    /// language switch does not refresh them.
    /// </summary>
    public static IReadOnlyList<EasingChoice> EasingChoices =>
        _easingChoices ??= new[]
        {
            new EasingChoice(Easing.Linear, Loc.Get("strEasingLinear")),
            new EasingChoice(Easing.EaseIn, Loc.Get("strEasingIn")),
            new EasingChoice(Easing.EaseOut, Loc.Get("strEasingOut")),
            new EasingChoice(Easing.EaseInOut, Loc.Get("strEasingInOut")),
        };

    /// <summary>Anzeige + Tastaturreihenfolge.</summary>
    [ObservableProperty]
    public partial int Number { get; set; }

    /// <summary>
    /// Set by the timeline; IsDisplayOnly keeps preview edits away from it.
    /// </summary>
    [ObservableProperty]
    public partial double Time { get; set; }                  // Sekunden

    [ObservableProperty]
    public partial double Duration { get; set; }

    [ObservableProperty]
    public partial Easing Easing { get; set; }

    /// <summary>
    /// Stored as percent (0–100); ToKeyframe divides by 100.
    /// </summary>
    [ObservableProperty]
    public partial double TravelPercent { get; set; }

    /// <summary>Bild-X in Pixeln (Klick-Fokus) — geteilt, siehe <see cref="CameraState.TargetX"/>.</summary>
    [ObservableProperty]
    public partial double TargetX { get; set; }

    /// <summary>Bild-Y in Pixeln — geteilt.</summary>
    [ObservableProperty]
    public partial double TargetY { get; set; }

    /// <summary>Feinversatz X (%) — pro Keyframe, <b>unabhängig von Zoom</b>.</summary>
    [ObservableProperty]
    public partial double OffsetXPercent { get; set; }

    /// <summary>Feinversatz Y (%) — unabhängig.</summary>
    [ObservableProperty]
    public partial double OffsetYPercent { get; set; }

    /// <summary>
    /// Values of zero or below are replaced by 1 when converting to a Keyframe.
    /// </summary>
    [ObservableProperty]
    public partial double Zoom { get; set; }

    /// <summary>Freie Ziehkurve, Kartenmitte 0. Echte Koordinaten (auch außerhalb [-1,1] =
    /// übers Ziel hinaus / zurück, nicht-endliche Werte werden zu 0) — die Kartengrenze ist
    /// nur ein Starthilfe-Gitter, keine absolute Bindung.</summary>
    [ObservableProperty]
    public partial double CurveX { get; set; }

    [ObservableProperty]
    public partial double CurveY { get; set; }

    /// <summary>Inline-Bearbeitung im Preview. Zeit/Nummer gehören der Zeitachse
    /// (weiter unten editierbar) — die Map bearbeitet nur, was _über_ der Timeline liegt:
    /// Reisefortschritt, Offset, Zoom, Kurve.</summary>
    public static bool IsDisplayOnly(string property) => property is "Number" or "Time";

    /// <summary>
    /// Number and Time are not set here; the caller assigns them. Travel and offsets become
    /// percent, so a Travel of 0.25 shows as 25.
    /// </summary>
    public static KeyframeItem From(Keyframe k) => new()
    {
        Duration = k.Duration,
        Easing = k.Easing,
        TravelPercent = k.Travel * 100.0,
        TargetX = k.TargetX,
        TargetY = k.TargetY,
        OffsetXPercent = k.OffsetX * 100.0,
        OffsetYPercent = k.OffsetY * 100.0,
        Zoom = k.Zoom,
        CurveX = k.CurveX,
        CurveY = k.CurveY
    };

    /// <summary>
    /// Values are sanitized on the way out: negative Duration becomes 0, Travel is clamped to
    /// 0–0.99 (150 % gives 0.99), a zoom of zero or below becomes 1, and non-finite curve values
    /// become 0.
    /// </summary>
    public Keyframe ToKeyframe() => new()
    {
        Duration = Math.Max(0, Duration),
        Easing = Easing,
        Travel = Math.Clamp(TravelPercent / 100.0, 0, CameraPath.MaxTravel),
        TargetX = TargetX,
        TargetY = TargetY,
        OffsetX = OffsetXPercent / 100.0,
        OffsetY = OffsetYPercent / 100.0,
        Zoom = Zoom > 0 ? Zoom : 1,
        CurveX = double.IsFinite(CurveX) ? CurveX : 0,
        CurveY = double.IsFinite(CurveY) ? CurveY : 0
    };

    /// <summary>Ziel-Kameraausgang — alle Felder sind <b>Ziel des Segments</b>.</summary>
    public CameraState State => ToKeyframe().State;

    /// <summary>
    /// Copies only the camera fields from s; CurveX and CurveY keep their current values, so the
    /// curve shape survives a state change.
    /// </summary>
    public void SetState(CameraState s)
    {
        // Travel is written unclamped, so 1.0 shows as 100 here but goes back out as 0.99 through
        // ToKeyframe.
        TravelPercent = s.Travel * 100.0;
        TargetX = s.TargetX;
        TargetY = s.TargetY;
        OffsetXPercent = s.OffsetX * 100.0;
        OffsetYPercent = s.OffsetY * 100.0;
        Zoom = s.Zoom;
        // Kurve bleibt unangetastet.
    }

    public sealed record EasingChoice(Easing Value, string Name);
}
