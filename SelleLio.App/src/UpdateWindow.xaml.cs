/*
 * Window whose bindings read from the given view model, closed by its button handler.
 */
using System.Windows;
using SelleLio.App.Updates;

namespace SelleLio.App;

public partial class UpdateWindow : Window
{
    public UpdateWindow(UpdateViewModel viewModel)
    {
        InitializeComponent();
        // Bindings without an explicit source resolve against this view model.
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
