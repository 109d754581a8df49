using System.Windows;
using System.Windows.Media;

namespace SelleLio.App;

public sealed class ThemeService : IThemeService
{
    // Resource key, light colour, dark colour. The windows use the app's own keys through
    // DynamicResource; the system keys are replaced too so the standard controls follow. The menu keys
    // stay the system's: context menus keep their own light ground (App.xaml styles the menu bar).
    private static readonly (object Key, Color Light, Color Dark)[] ThemeBrushes =
    [
        ("BackgroundBrush", Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x20, 0x20, 0x24)),
        ("PanelBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x2C, 0x2C, 0x32)),
        ("ForegroundBrush", Color.FromRgb(0x1A, 0x1A, 0x1A), Color.FromRgb(0xE6, 0xE6, 0xE6)),
        ("WarningBrush", Color.FromRgb(0xB0, 0x40, 0x00), Color.FromRgb(0xFF, 0xB0, 0x50)),
        (SystemColors.WindowBrushKey, Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x2C, 0x2C, 0x32)),
        (SystemColors.WindowTextBrushKey, Color.FromRgb(0x1A, 0x1A, 0x1A), Color.FromRgb(0xE6, 0xE6, 0xE6)),
        (SystemColors.ControlBrushKey, Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x20, 0x20, 0x24)),
        (SystemColors.ControlTextBrushKey, Color.FromRgb(0x1A, 0x1A, 0x1A), Color.FromRgb(0xE6, 0xE6, 0xE6)),
        (SystemColors.GrayTextBrushKey, Color.FromRgb(0x80, 0x80, 0x80), Color.FromRgb(0x90, 0x90, 0x98)),
    ];

    /// <summary>
    /// Replaces the brushes in the application's resources; windows pick them up at once through
    /// their DynamicResource references.
    /// </summary>
    public void Apply(bool light)
    {
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, lightColor, darkColor) in ThemeBrushes)
        {
            var brush = new SolidColorBrush(light ? lightColor : darkColor);
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
