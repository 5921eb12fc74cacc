/*
 * Shows a sale's details and, when its data context is a SaleDetailViewModel, gives that view
 * model a PDF export action. The action names the file from the sale, then lets FileService save
 * and open the invoice, reporting messages in a modal dialog.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SaleDetailWindow : Window
    {
        public SaleDetailWindow()
        {
            InitializeComponent();
            CloseButton.Click += (_, _) => Close();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is SaleDetailViewModel vm)
            {
                // Set again on each data context change, so the current view model's action uses
                // this window as its owner.
                vm.ExportPdfAsync = async () =>
                {
                    // For example, sale id 42 gives "facture_42_", then the sale date as
                    // yyyy-MM-dd, then ".pdf".
                    var suggested = $"facture_{vm.SaleEntity.Id}_{vm.SaleEntity.DateVente:yyyy-MM-dd}.pdf";
                    await FileService.SaveAndOpenPdfAsync(this, suggested,
                        path => PdfExportService.GenerateSaleInvoicePdf(vm.SaleEntity, path), ShowMessageAsync);
                };
            }
        }

        private async Task ShowMessageAsync(string message)
        {
            await new ConfirmDialog(message, true).ShowDialog<bool>(this);
        }
    }
}
