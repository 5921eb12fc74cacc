using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Fenêtre du Mode Caisse — POS plein écran optimisé ultra-rapide</summary>
public partial class CashModePOSWindow : Window
{
    public CashModePOSWindow()
    {
        InitializeComponent();
        ShowActivated = true;
        // Topmost stays on only until Opened, so the window first shows above the main window and
        // is released right after.
        Topmost = true;
        ZIndex = 900;            // au-dessus de la fenêtre principale
        Focusable = true;

        this.Opened  += (s, e) =>
        {
            Focus();            // focus clavier sur la fenêtre Mode Caisse
            Topmost = false;    // libérer après ouverture : TextBox natives fonctionnelles
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // Drops the view model reference so bindings stop targeting it once the window is closed.
        DataContext = null;
        base.OnClosed(e);
    }

    private void CashModePOSWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Shortcuts act only while DataContext is a CashModePOSViewModel; after OnClosed clears
        // it, every key is ignored.
        if (this.DataContext is ViewModels.CashModePOSViewModel vm)
        {
            // Ne pas bloquer les touches si une modal est ouverte (laissée à sa fenêtre)
            if (CashModePOSViewModel.HasModalOpen)
                return;

            // F1 - Focus recherche
            if (e.Key == Avalonia.Input.Key.F1)
            {
                vm.FocusSearchCommand.Execute(null);
                e.Handled = true;
            }
            // F2 - Ouvrir détails du panier
            else if (e.Key == Avalonia.Input.Key.F2)
            {
                vm.ShowCartPanelCommand.Execute(null);
                e.Handled = true;
            }
            // F3 - Refocus code barre
            else if (e.Key == Avalonia.Input.Key.F3)
            {
                vm.RefocusBarcodeCommand.Execute(null);
                e.Handled = true;
            }
            // F4 - Valider paiement (si actif)
            else if (e.Key == Avalonia.Input.Key.F4 && vm.CanValidateQuick)
            {
                vm.ValidateQuickSaleCommand.Execute(null);
                e.Handled = true;
            }
            // F6 - Validation rapide après paiement (nouveau client)
            else if (e.Key == Avalonia.Input.Key.F6 && vm.CanValidateFastAfterPayment)
            {
                vm.ValidateSaleFastAfterPayAndReloadCommand.Execute(null);
                e.Handled = true;
            }
            // Ctrl+R - Changer raison de vente
            else if (e.Key == Avalonia.Input.Key.R && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
            {
                vm.ChangeSaleReasonCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
