/*
 * Avalonia window that binds a sale-installments view model, starts its loading once opened, and
 * on Escape or the close button closes with the view model's HasChanges flag as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SaleInstallmentsWindow : Window
{
    public SaleInstallmentsWindow()
    {
        InitializeComponent();
    }

    public SaleInstallmentsWindow(SaleInstallmentsViewModel vm) : this()
    {
        DataContext = vm;
        // Loading starts only after the window opens, not in the constructor.
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Returns false when DataContext isn't this view model, as after the parameterless
            // constructor.
            Close((DataContext as SaleInstallmentsViewModel)?.HasChanges ?? false);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close((DataContext as SaleInstallmentsViewModel)?.HasChanges ?? false);
    }
}
