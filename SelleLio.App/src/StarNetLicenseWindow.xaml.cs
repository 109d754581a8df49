using System.Windows;
using SelleLio.Core.Localization;
using SelleLio.Core.StarRemoval;

namespace SelleLio.App;

public partial class StarNetLicenseWindow : Window
{
    /// <summary>Shows the licence text that ships beside the StarNet program.</summary>
    public StarNetLicenseWindow(StarNetLicenseInfo info)
    {
        InitializeComponent();
        LicenseText.Text = info.HasText ? info.Text! : Loc.Get("strStarNetNoLicenseFile");
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns true only through this button; closing or declining gives false.
        DialogResult = true;
    }
}
