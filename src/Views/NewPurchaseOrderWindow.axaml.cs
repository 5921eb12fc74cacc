/*
 * Hosts a purchase-order editor as a dialog and gives its view model callbacks that open owned
 * modal windows. A user-started close with unsaved changes is cancelled and replaced by a
 * confirmation prompt. Closes started by the code set a flag so the closing handler lets them
 * through.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class NewPurchaseOrderWindow : Window
{
    private readonly NewPurchaseOrderViewModel? _vm;
    /// <summary>
    /// Set just before each programmatic Close so OnWindowClosing does not prompt again.
    /// </summary>
    private bool _isClosingExplicitly = false;

    public NewPurchaseOrderWindow()
    {
        InitializeComponent();
    }

    public NewPurchaseOrderWindow(NewPurchaseOrderViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;

        vm.RequestClose += (success) =>
        {
            _isClosingExplicitly = true;
            Close(success);
        };

        vm.ShowAddNewSupplierDialogAsync = async () =>
        {
            var newSupplierVm = new AddSupplierViewModel();
            var win = new AddSupplierWindow(newSupplierVm);
            return await win.ShowDialog<bool>(this);
        };

        vm.ConfirmDiscardAsync = async (msg) =>
        {
            var dialog = new ConfirmDialog(msg);
            return await dialog.ShowDialog<bool>(this);
        };

        Closing += OnWindowClosing;
    }

    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_isClosingExplicitly) return;

        if (_vm != null && _vm.HasUnsavedChanges)
        {
            // Cancel must be set before the first await, because the handler returns to Avalonia
            // at that point.
            e.Cancel = true;

            var dialog = new ConfirmDialog("Des modifications sont en cours sur cette commande.\nVoulez-vous vraiment quitter sans enregistrer ?");
            bool result = await dialog.ShowDialog<bool>(this);

            if (result)
            {
                _isClosingExplicitly = true;
                // Close(false) gives the caller a false dialog result, so a discarded order reads
                // as not saved.
                Close(false);
            }
        }
    }
}
