/*
 * Dialog that binds its view to the given language view model and reports acceptance through OK.
 */
using System.Windows;

namespace SelleLio.App;

public partial class LanguageWindow : Window
{
    public LanguageWindow(LanguageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
