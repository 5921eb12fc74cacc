/*
 * Hosts a payment view model in a window, giving it a modal confirmation dialog and closing the
 * window with the result the view model raises.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CustomerPaymentWindow : Window
{
    public CustomerPaymentWindow() => InitializeComponent();

    public CustomerPaymentWindow(CustomerPaymentViewModel vm) : this()
    {
        DataContext = vm;
        vm.ConfirmAsync = ShowConfirmAsync;
        vm.RequestClose += result =>
        {
            Close(result);
        };
    }

    private async Task<bool> ShowConfirmAsync(string message)
    {
        var dlg = new ConfirmDialog(message);
        // The dialog is modal to this window, and its boolean result is returned to the view
        // model.
        return await dlg.ShowDialog<bool>(this);
    }
}
