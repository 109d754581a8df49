/*
 * Each constant holds its own name as its value through nameof, so code passes a key such as
 * strUnitLy to Loc.Get while the compiler checks its spelling.
 */
namespace SelleLio.Core.Localization.Generated;

/// <summary>Resource keys used through constants; each equals its name.</summary>
public static class S
{
    public const string strOvlFromEarth = nameof(strOvlFromEarth);
    public const string strOvlNearestStar = nameof(strOvlNearestStar);
    public const string strOvlSpeed = nameof(strOvlSpeed);
    public const string strOvlToNamed = nameof(strOvlToNamed);
    public const string strOvlToTarget = nameof(strOvlToTarget);
    public const string strOvlTraveled = nameof(strOvlTraveled);
    public const string strUnitAu = nameof(strUnitAu);
    public const string strUnitLy = nameof(strUnitLy);
}
