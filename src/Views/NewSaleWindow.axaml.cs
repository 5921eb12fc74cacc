/*
 * Hosts the point-of-sale view model in an Avalonia window and supplies it with every UI
 * interaction it needs: dialogs, pickers, PDF export and search focus. Each of these is a delegate
 * on the view model that opens a modal window owned by this one. Function keys map onto view-model
 * commands or onto focus helpers of the embedded POS control. Closing with a non-empty cart is
 * intercepted, and the user is offered to park the sale as a draft. Two flags coordinate the
 * closing paths.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fenêtre dédiée à la caisse (mode Point de Vente).
    /// Raccourcis : F1=Rechercher, F2=Client, F3=Quantité +1, F4=Retirer, F5=Remise, F6=Paiement,
    /// F7=Attente, F8=Brouillons, F9=Retour, F10=Valider, F11=Plein écran, Échap=Fermer.
    /// </summary>
    public partial class NewSaleWindow : Window
    {
        /// <summary>
        /// Set once closing has been decided, either by the view model's RequestClose or after the
        /// draft prompt, so OnWindowClosing lets the close through without asking again.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// True while the unsaved-cart prompt is open; further close attempts in that time are
        /// cancelled without opening a second prompt.
        /// </summary>
        private bool _isClosingPromptActive;
        public NewSaleWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assigning DataContext also raises OnDataContextChanged, which attaches the same view
        /// model before the explicit call below.
        /// </summary>
        public NewSaleWindow(NewSaleViewModel vm) : this()
        {
            DataContext = vm;
            AttachViewModel(vm);
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is NewSaleViewModel vm)
            {
                AttachViewModel(vm);
            }
        }

        /// <summary>
        /// The delegate properties are plain assignments, so re-attaching rebinds them to this
        /// window. RequestClose is an event, so each call adds another handler.
        /// </summary>
        private void AttachViewModel(NewSaleViewModel vm)
        {
            // === HOOKS D'INTERACTION UI (Avalonia) ===
            vm.ShowAddCustomerDialogAsync = async () => await new AddCustomerWindow(new AddCustomerViewModel()).ShowDialog<Customer>(this);
            // Variant and option selection are delegated to static helpers that show their pickers
            // owned by this window.
            vm.ShowVariantPickerAsync = product => VariantPickerWindow.PickAsync(this, product);
            vm.ShowOptionsPickerAsync = (product, variant, preselected) => OptionsPickerWindow.PickAsync(this, product, variant, preselected);
            // Used when an expired batch is sold; the returned text is the justification the view
            // model receives.
            vm.PromptReasonAsync = async question => await new TextPromptWindow("Vente d'un lot périmé", question, "Motif de la dérogation").ShowDialog<string>(this);
            vm.ShowSelectSerialNumbersDialogAsync = async (p, variantId, ids) => await new SelectSerialNumbersWindow(new SelectSerialNumbersViewModel(p, ids, variantId)).ShowDialog<System.Collections.Generic.List<SerialNumber>>(this);
            vm.ShowPendingSalesDialogAsync = async () => await new PendingSalesWindow(new PendingSalesViewModel()).ShowDialog<Sale>(this);
            // The success dialog gets the same export routines as the print callbacks, so the
            // receipt or invoice can be produced directly from it.
            vm.ShowSaleSuccessDialogAsync = async sale =>
            {
                var successDlg = new SaleSuccessDialog(sale,
                    async s => await ExportReceiptAsync(s),
                    async s => await ExportInvoiceAsync(s));
                await successDlg.ShowDialog(this);
            };
            vm.PrintReceiptCallbackAsync = async sale => await ExportReceiptAsync(sale);
            vm.PrintInvoiceCallbackAsync = async (sale) => await ExportInvoiceAsync(sale);
            vm.ConfirmAsync = async msg => await new ConfirmDialog(msg).ShowDialog<bool>(this);
            vm.ShowMessageAsync = async msg => await new ConfirmDialog(msg, true).ShowDialog<bool>(this);

            // F1 goes through this same action, so keyboard and view-model requests focus the
            // search box the same way.
            vm.FocusSearchAction = () => PosControl.FocusSearchBox();

            vm.ShowOpenSessionDialogAsync = async () => await new OpenCashSessionWindow().ShowDialog<CashSession>(this);
            vm.ShowReturnCreditNoteDialogAsync = async () => await new ReturnCreditNoteWindow(new ReturnCreditNoteViewModel()).ShowDialog<CreditNote>(this);

            // _forceClose is raised before Close, so OnWindowClosing skips the cart check; the
            // saved flag becomes the window's dialog result.
            vm.RequestClose += saved =>
            {
                _forceClose = true;
                Close(saved);
            };
        }

        private async System.Threading.Tasks.Task ExportReceiptAsync(Mon_Gestionnaire_Pro.Models.Sale sale)
        {
            // The name combines the sale number with a minute-resolution timestamp
            // (yyyyMMdd_HHmm), so two exports of one sale within the same minute propose the same
            // name.
            string defaultName = $"ticket_{sale.NumeroDisplay}_{System.DateTime.Now:yyyyMMdd_HHmm}.pdf";
            // FileService receives the generator for the chosen path plus a callback that shows
            // messages in an information-only ConfirmDialog.
            await Mon_Gestionnaire_Pro.Services.FileService.SaveAndOpenPdfAsync(
                this, defaultName,
                path => Mon_Gestionnaire_Pro.Services.PdfExportService.GenerateReceiptPdf(sale, path),
                async msg => await new ConfirmDialog(msg, true).ShowDialog<bool>(this));
        }

        private async System.Threading.Tasks.Task ExportInvoiceAsync(Mon_Gestionnaire_Pro.Models.Sale sale)
        {
            string defaultName = $"facture_{sale.NumeroDisplay}_{System.DateTime.Now:yyyyMMdd_HHmm}.pdf";
            await Mon_Gestionnaire_Pro.Services.FileService.SaveAndOpenPdfAsync(
                this, defaultName,
                path => Mon_Gestionnaire_Pro.Services.PdfExportService.GenerateSaleInvoicePdf(sale, path),
                async msg => await new ConfirmDialog(msg, true).ShowDialog<bool>(this));
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Without a NewSaleViewModel no shortcut is handled and the key continues to other
            // handlers.
            if (DataContext is not NewSaleViewModel vm) return;

            switch (e.Key)
            {
                case Key.F1:
                    e.Handled = true;
                    vm.FocusSearchAction?.Invoke();
                    break;
                case Key.F2:
                    e.Handled = true;
                    vm.OpenAddNewCustomerCommand.Execute(null);
                    break;
                case Key.F3:
                    e.Handled = true;
                    // F3 does nothing without a selected line; after the increment the totals are
                    // recalculated explicitly.
                    if (vm.SelectedCartLine != null)
                    {
                        vm.SelectedCartLine.IncrementQtyCommand.Execute(null);
                        vm.RecalculateTotals();
                    }
                    break;
                case Key.F4:
                    e.Handled = true;
                    if (vm.SelectedCartLine != null)
                    {
                        vm.RemoveLineCommand.Execute(vm.SelectedCartLine);
                    }
                    break;
                case Key.F5:
                    e.Handled = true;
                    PosControl.FocusDiscountInput();
                    break;
                case Key.F6:
                    e.Handled = true;
                    PosControl.FocusReceivedCashInput();
                    break;
                case Key.F7:
                    e.Handled = true;
                    vm.MettreEnAttenteCommand.Execute(null);
                    break;
                case Key.F8:
                    e.Handled = true;
                    vm.OpenPendingDraftsCommand.Execute(null);
                    break;
                case Key.F9:
                    e.Handled = true;
                    vm.OpenReturnCreditNoteCommand.Execute(null);
                    break;
                case Key.F10:
                    e.Handled = true;
                    vm.EncaisserCommand.Execute(null);
                    break;
                case Key.F11:
                    e.Handled = true;
                    // F11 toggles between full screen and normal, not back to a maximized state.
                    WindowState = WindowState == WindowState.FullScreen
                        ? WindowState.Normal
                        : WindowState.FullScreen;
                    break;
                case Key.Escape:
                    e.Handled = true;
                    // Escape uses the normal close path, so the unsaved-cart prompt still applies.
                    Close();
                    break;
            }
        }

        /// <summary>
        /// async void event handler: e.Cancel must be set before the first await, because the
        /// closing decision is read when the handler yields. The real close is re-issued later.
        /// </summary>
        private async void OnWindowClosing(object sender, WindowClosingEventArgs e)
        {
            if (_forceClose) return;
            if (DataContext is NewSaleViewModel vm && vm.IsCartNotEmpty)
            {
                e.Cancel = true;
                if (_isClosingPromptActive) return;
                _isClosingPromptActive = true;
                try
                {
                    var confirm = new ConfirmDialog("Votre panier contient des articles non validés.\n\nSouhaitez-vous mettre la vente en attente (brouillon) avant de quitter ?");
                    // Whatever the answer, the window then closes; only a true result parks the
                    // cart as a draft first.
                    if (await confirm.ShowDialog<bool>(this))
                    {
                        vm.MettreEnAttenteCommand.Execute(null);
                    }
                    _forceClose = true;
                    // The flag set just above makes this nested Close pass straight through
                    // OnWindowClosing.
                    Close();
                }
                finally
                {
                    // Reset in finally so a failing dialog cannot leave later close attempts
                    // silently cancelled.
                    _isClosingPromptActive = false;
                }
            }
        }
    }
}
