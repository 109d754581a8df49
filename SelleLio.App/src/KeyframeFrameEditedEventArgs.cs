/*
 * Immutable event data for a keyframe framing edit, holding the keyframe plus new target X and Y,
 * travel and zoom, all set once.
 */
using System;
using System.Windows;

namespace SelleLio.App;

public sealed class KeyframeFrameEditedEventArgs : EventArgs
{
    public KeyframeFrameEditedEventArgs(KeyframeItem keyframe, double targetX, double targetY, double travel, double zoom)
    {
        Keyframe = keyframe; TargetX = targetX; TargetY = targetY; Travel = travel; Zoom = zoom;
    }
    public KeyframeItem Keyframe { get; }
    public double TargetX { get; }
    public double TargetY { get; }
    public double Travel { get; }
    public double Zoom { get; }
}
