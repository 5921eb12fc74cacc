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

        public SaleSuccessDialog(Sale sale, Action<Sale>? onPrintReceipt, Action<Sale>? onPrintInvoice) : this()
        {
            _sale = sale;
            _onPrintReceipt = onPrintReceipt;
            _onPrintInvoice = onPrintInvoice;

            DialogTitleText.Text = $"Vente enregistrée — {sale.NumeroDisplay}";
            ClientText.Text = sale.ClientAffiche;
            PaymentModeText.Text = string.IsNullOrWhiteSpace(sale.ModePaiement) ? "—" : sale.ModePaiement;
            TotalText.Text = Common.AppConfig.FormatAmount(sale.Total);
            // Une vente soldée montre la monnaie rendue ; une vente à crédit montre le reste à payer.
            if (sale.ResteAPayer > 0)
            {
                ExtraLabelText.Text = "Reste à payer";
                ExtraValueText.Text = Common.AppConfig.FormatAmount(sale.ResteAPayer);
            }
            else
            {
                ExtraLabelText.Text = "Monnaie rendue";
                ExtraValueText.Text = Common.AppConfig.FormatAmount(sale.MonnaieRendue);
            }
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
