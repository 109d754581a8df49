namespace SelleLio.App;

/// <summary>
/// The layer the preview shows. The order is the view's (ViewLayerIndex casts it).
/// </summary>
public enum ViewLayer
{
    Original,
    Starless,
    StarsOnly,
    Scene,
}
