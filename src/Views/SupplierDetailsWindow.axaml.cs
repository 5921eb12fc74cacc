/*
 * Shows one supplier's details by building a SupplierDetailsViewModel for the given id and making
 * it the window's data context. Editing, new orders, payments, returns, refunds, exports and
 * confirmations are passed in as callbacks and handed to the view model. Double-tapping a row in
 * the returns or orders grid passes the selected item to the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierDetailsWindow : Window
{
    public SupplierDetailsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the controls exist before the
    /// DataContext is set; optional callbacks left out stay null.
    /// </summary>
    public SupplierDetailsWindow(
        int supplierId,
        Func<Supplier, Task<bool>> editSupplierAsync,
        Func<Supplier, Task<bool>> newOrderAsync,
        Func<PurchaseOrder, Task> showOrderAsync,
        Func<Supplier, Task> exportPdfAsync,
        Func<string, Task<bool>> confirmAsync,
        Func<int?, string, Task<bool>>? paySupplierAsync = null,
        Func<SupplierReturn, Task<bool>>? showReturnDetailAsync = null,
        Func<int?, Task<bool>>? showRefundAsync = null,
        Action<int>? openReport = null,
        Func<Supplier, Task>? exportStatementAsync = null) : this()
    {
        var vm = new SupplierDetailsViewModel(supplierId)
        {
            PaySupplierCallbackAsync = paySupplierAsync,
            ShowReturnDetailCallbackAsync = showReturnDetailAsync,
            ShowRefundCallbackAsync = showRefundAsync,
            EditSupplierCallbackAsync = editSupplierAsync,
            NewOrderCallbackAsync = newOrderAsync,
            ShowOrderDetailsAsync = showOrderAsync,
            ExportPdfCallbackAsync = exportPdfAsync,
            ExportStatementCallbackAsync = exportStatementAsync,

            ConfirmAsync = confirmAsync
        };
        // Opening a report closes this window first and then passes the index on; if openReport is
        // null, only the window closes.
        vm.OpenReportAction = (reportIndex) =>
        {
            Close();
            openReport?.Invoke(reportIndex);
        };

        DataContext = vm;
    }

    /// <summary>
    /// Does nothing unless the view model is the data context and a return row is selected.
    /// </summary>
    private async void OnReturnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is SupplierDetailsViewModel vm &&
            ReturnsGrid.SelectedItem is SupplierReturn selected)
        {
            await vm.OpenReturnAsync(selected);
        }
    }

    private async void OnOrderDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is SupplierDetailsViewModel vm &&
            OrdersGrid.SelectedItem is PurchaseOrder selected)
        {
            await vm.OpenOrderAsync(selected);
        }
    }
}
