namespace SelleLio.Core.Scene;

/// <summary>
/// The virtual camera: a position along view axis Z, a shift perpendicular to Z,
/// an in-plane roll, and a framing centre. Coordinates are in the aligned image's
/// width-height units, with Z in parsec — directions are unchanged, sizes are
/// scaled. Mirrors SelleLio::Camera (cf. sellelio_scene.h).
/// </summary>
public readonly record struct Camera(
    double T, double Zoom = 1.0, double Ex = 0.0, double Ey = 0.0,
    double LookX = 0.0, double LookY = 0.0, double Roll = 0.0);
