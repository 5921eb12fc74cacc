using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Dialogue de confirmation affiché après une vente validée.
    /// Propose d'imprimer le reçu ou la facture, ou de lancer une nouvelle vente.
    /// </summary>
    public partial class SaleSuccessDialog : Window
    {
        private readonly Sale _sale;
        private readonly Action<Sale>? _onPrintReceipt;
        private readonly Action<Sale>? _onPrintInvoice;

        public SaleSuccessDialog()
        {
            InitializeComponent();
            // Gives a non-null sale, so the print callbacks never receive null.
            _sale = new Sale();
        }

        private void OnDialogKeyDown(object? s, KeyEventArgs e)
        {
            // Entrée ferme le dialogue (comportement "nouvelle vente" par défaut).
            if (e.Key == Key.Enter)
            {
                Close();
                // Marking the key as handled stops Enter from routing on to other handlers after
                // the dialog has closed.
                e.Handled = true;
            }
        }

        /// <summary>
        /// When no callback was supplied, the click does nothing; the callback always receives the
        /// dialog's own sale.
        /// </summary>
        private void OnPrintReceiptClick(object? s, RoutedEventArgs e) => _onPrintReceipt?.Invoke(_sale);
        private void OnPrintInvoiceClick(object? s, RoutedEventArgs e) => _onPrintInvoice?.Invoke(_sale);
        private void OnNewSaleClick(object? s, RoutedEventArgs e) => Close();
    }
}
