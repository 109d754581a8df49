using SelleLio.Core.Imaging;

namespace SelleLio.Core.StarRemoval;

/// <summary>Ergebnis eines StarNet-Laufs.</summary>
/// <param name="Starless">Sternenloses Bild (Originalgröße und -orientierung).</param>
/// <param name="Duration">Laufzeit (inkl. TIFF-I/O).</param>
/// <param name="UsedStyle">Tatsächlich erfolgreich verwendete Kommandozeilenform.</param>
public sealed record StarNetResult(AstroImage Starless, TimeSpan Duration, StarNetArgStyle UsedStyle);
