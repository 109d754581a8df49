namespace SelleLio.Core.Scene;

/// <summary>Depth parameters of a reprojection.</summary>
public sealed record DepthOptions
{
    /// <summary>Default gamma: perceived size of background stars and nebula
    /// compresses with distance (square-root, as in the libSelleLio demo).</summary>
    public double Gamma { get; init; } = 0.5;

    /// <summary>Distance (pc) placed at the pyramid depth; 0 = twice the 95th
    /// percentile of known star distances (~telephoto framing).</summary>
    public double BackgroundDistancePc { get; init; }

    /// <summary>Distance (pc) assumed for stars without a parallax; 0 = the 95th
    /// percentile of known star distances, as the web demo (cf. app/web_demo.py).</summary>
    public double UnknownDistancePc { get; init; }
}
