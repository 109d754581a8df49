/*
 * Dialog that binds its view to the given license view model and reports acceptance through
 * Continue.
 */
using System.Windows;

namespace SelleLio.App;

public partial class LicenseWindow : Window
{
    public LicenseWindow(Licensing.LicenseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The same as OK in the language dialog: the ShowDialog caller sees true.
        DialogResult = true;
    }
}
