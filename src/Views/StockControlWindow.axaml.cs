/*
 * Wires a stock-control view model to a confirmation dialog, starts its run once the window loads,
 * and closes with whether it reports changes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class StockControlWindow : Window
{
    public StockControlWindow()
    {
        InitializeComponent();
    }

    public StockControlWindow(StockControlViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.ConfirmAsync = async message =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);
        Loaded += async (_, _) => await viewModel.RunAsync();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Returns true only when the DataContext is a StockControlViewModel whose HasChanged is
        // true.
        Close((DataContext as StockControlViewModel)?.HasChanged == true);
    }
}
