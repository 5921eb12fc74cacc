/*
 * Hosts a customer's details for a CustomerDetailViewModel, handing it callbacks to close this
 * window and to open a sale as a modal dialog, and routes sales-grid double-taps to its open-sale
 * command.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CustomerDetailWindow : Window
    {
        public CustomerDetailWindow() { InitializeComponent(); }

        public CustomerDetailWindow(CustomerDetailViewModel vm) : this()
        {
            DataContext = vm;
            // Lets the view model close the window without holding a reference to it.
            vm.RequestCloseAction = Close;

            // Wire sale-open action: opens SaleDetailWindow as modal
            vm.OpenSaleDetailAction = async saleId =>
            {
                var saleVm = new SaleDetailViewModel(saleId);
                var win    = new SaleDetailWindow { DataContext = saleVm };
                await win.ShowDialog(this);
            };

            // Wire double-tap in Sales history DataGrid
            var salesGrid = Avalonia.Controls.ControlExtensions.FindControl<DataGrid>(this, "SalesDataGrid");
            // Without the named grid, double-tap opening is simply not wired.
            if (salesGrid is not null)
            {
                salesGrid.DoubleTapped += (_, _) =>
                {
                    // Double-taps with no selected sale row do nothing.
                    if (salesGrid.SelectedItem is CustomerSaleTabItem si)
                        vm.OpenSaleDetailCommand.Execute(si);
                };
            }
        }
    }
}
