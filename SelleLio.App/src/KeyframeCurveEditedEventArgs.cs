/*
 * Immutable event data carrying the keyframe whose curve was edited and the new curve X and Y
 * values.
 */
using System;

namespace SelleLio.App;

public sealed class KeyframeCurveEditedEventArgs : EventArgs
{
    public KeyframeCurveEditedEventArgs(KeyframeItem keyframe, double curveX, double curveY)
    {
        Keyframe = keyframe;
        CurveX = curveX;
        CurveY = curveY;
    }

    public KeyframeItem Keyframe { get; }
    public double CurveX { get; }
    public double CurveY { get; }
}
