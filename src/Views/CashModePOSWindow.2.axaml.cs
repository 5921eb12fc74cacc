/*
 * Creates its own CashModePOSViewModel and binds each of its request delegates to a modal dialog,
 * prompt or action owned by this window, so the view model can ask for input without knowing any
 * view type. Each async delegate builds a fresh dialog, awaits ShowDialog with this window as
 * owner and hands back the result. Some delegates also read a property from the dialog after it
 * closes and return it in a tuple. Focus requests are queued on the UI thread. When the window
 * opens, it focuses the search box and may open the customer display.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashModePOSWindow : Window
{
    /// <summary>
    /// Static template shared by all instances; each build yields a new horizontal StackPanel with
    /// 8 pixels between items.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });

    public CashModePOSWindow()
    {
        // Loads the markup first, so that PosSearchBox and TxtMontantRecu exist when the focus
        // delegates below run.
        InitializeComponent();

        // The view model is created here, not passed in, so every window gets its own independent
        // sale state.
        var vm = new CashModePOSViewModel();
        DataContext = vm;

        vm.RequestSerialsPickerAsync = async (product, variantId) =>
        {
            // An empty list is passed as the existing selection, so the picker opens with no
            // serial numbers preselected for this product and variant.
            var picker = new SelectSerialNumbersWindow(new SelectSerialNumbersViewModel(product, new System.Collections.Generic.List<int>(), variantId));
            // Avalonia's ShowDialog yields the type's default, here null, if the picker is closed
            // without setting a result.
            return await picker.ShowDialog<System.Collections.Generic.List<SerialNumber>>(this);
        };

        vm.RequestVariantPickerAsync = product => VariantPickerWindow.PickAsync(this, product);
        vm.RequestOptionsPickerAsync = (product, variant, preselected)
            => OptionsPickerWindow.PickAsync(this, product, variant, preselected);
        vm.RequestPromptAsync = async question =>
        {
            var prompt = new TextPromptWindow("Vente d'un lot périmé", question, "Motif de la dérogation");
            return await prompt.ShowDialog<string>(this);
        };
        vm.RequestDrawerOpenReasonAsync = async question =>
        {
            var prompt = new TextPromptWindow("Ouverture tiroir-caisse", question, "Motif (ex. rendu monnaie, contrôle fond)");
            return await prompt.ShowDialog<string>(this);
        };
        vm.RequestWeighInputAsync = async question =>
        {
            var prompt = new TextPromptWindow("Pesée balance", question, "Ex. 1.250 ou 750g");
            return await prompt.ShowDialog<string>(this);
        };
        vm.RequestToggleCustomerDisplayAction = () => ToggleCustomerDisplay(vm);
        vm.RequestQuickCustomerPickerAsync = async () =>
        {
            var picker = new QuickCustomerPickerWindow();
            return await picker.ShowDialog<Customer?>(this);
        };
        vm.RequestManagerAuthAsync = async operation =>
        {
            var unlock = new PosLockSwitchWindow(isUnlockMode: true, operationLabel: operation, allowManagerKeyShortcut: true);
            return await unlock.ShowDialog<User?>(this);
        };
        vm.RequestOpeningSessionInfoAsync = async allowCancel =>
        {
            // allowCancel feeds allowManagerKeyShortcut, so the same flag decides whether the
            // manager-key shortcut is offered when opening a session.
            var sw = new PosLockSwitchWindow(isUnlockMode: false, operationLabel: null, allowManagerKeyShortcut: allowCancel);
            var result = await sw.ShowDialog<User?>(this);
            // UsedMethodLabel is read after the dialog has closed, so it reflects how the user
            // identified; it is returned as a pair with the user, which may be null.
            return (result, sw.UsedMethodLabel);
        };
        vm.RequestCloseSessionDialogAsync = async session =>
        {
            var dialog = new CloseCashSessionWindow(session);
            return await dialog.ShowDialog<CashSession?>(this);
        };
        vm.RequestCashDropDialogAsync = async session =>
        {
            var dialog = new CashDropWindow(session);
            return await dialog.ShowDialog<CashMovement?>(this);
        };
        vm.RequestPriceCheckDialogAsync = async () =>
        {
            var dialog = new PosPriceCheckWindow();
            await dialog.ShowDialog(this);
        };
        vm.RequestVoucherPickerAsync = async customerId =>
        {
            var dialog = new PosVoucherPickerWindow(customerId);
            return await dialog.ShowDialog<CreditNote?>(this);
        };
        vm.RequestQuickExchangeDialogAsync = async () =>
        {
            var dialog = new PosQuickExchangeWindow();
            var credit = await dialog.ShowDialog<CreditNote?>(this);
            // OriginCustomer is read from the closed dialog and returned alongside the credit
            // note, which may be null.
            return (credit, dialog.OriginCustomer);
        };
        vm.RequestPosPromotionsDialogAsync = async () =>
        {
            var dialog = new PosPricingPromotionsWindow();
            return await dialog.ShowDialog<bool>(this);
        };
        vm.RequestConsignmentDialogAsync = async (session, customer) =>
        {
            var dialog = new PosPackagingDepositWindow(session, customer);
            var selection = await dialog.ShowDialog<PosConsignmentSelection>(this);
            // RefundRecorded is read after closing and returned alongside the selection, so a
            // recorded refund is reported even when the selection is empty.
            return (selection, dialog.RefundRecorded);
        };
        vm.RequestMultiCurrencyPaymentAsync = async totalDue =>
        {
            var dialog = new PosMultiCurrencyWindow(totalDue);
            return await dialog.ShowDialog<Services.Pos.MultiCurrencyPaymentResult>(this);
        };
        vm.RequestWhatsAppReceiptDialogAsync = async (sale, phone, earned, balance) =>
        {
            var dialog = new PosWhatsAppReceiptWindow(sale, phone, earned, balance);
            await dialog.ShowDialog<bool>(this);
        };
        vm.RequestPhoneLookupAsync = async question =>
        {
            var prompt = new TextPromptWindow("Fidélité par téléphone", question, "Ex. 0701020304");
            return await prompt.ShowDialog<string>(this);
        };
        vm.RequestOfflineSyncDialogAsync = async () =>
        {
            // Gets a new PendingSalesViewModel on each call, so the list is loaded fresh every
            // time.
            var dialog = new PendingSalesWindow(new PendingSalesViewModel());
            return await dialog.ShowDialog<Sale?>(this);
        };
        vm.RequestQuitCashModeDialogAsync = async () =>
        {
            var dialog = new QuitCashModeDialog();
            return await dialog.ShowDialog<string>(this);
        };
        vm.RequestConfirmDialogAsync = async msg => await new ConfirmDialog(msg).ShowDialog<bool>(this);
        // Reuses ConfirmDialog in information-only mode to show sale results; the bool it returns
        // is passed through.
        vm.RequestPosResultDialogAsync = async msg => await new ConfirmDialog(msg, isInformationOnly: true).ShowDialog<bool>(this);
        // Post queues the focus change to run after the current UI work, and SelectAll lets the
        // next scan or keystroke replace the previous search text.
        vm.RequestFocusSearchAction = () => Dispatcher.UIThread.Post(() =>
        {
            PosSearchBox.Focus();
            PosSearchBox.SelectAll();
        });
        vm.RequestFocusAmountAction = () => Dispatcher.UIThread.Post(() => TxtMontantRecu.Focus());

        vm.RequestReturnDialogAsync = async () =>
        {
            var dialog = new ReturnCreditNoteWindow(new ReturnCreditNoteViewModel());
            return await dialog.ShowDialog<CreditNote?>(this);
        };

        vm.RequestExitAction = () =>
        {
            // The flag is set before Close() so that the close is marked as requested by the view
            // model.
            _forceClose = true;
            Close();
        };

        // Runs once the window is shown: it focuses the search box, then opens the customer
        // display only if configuration enables it and no display window exists yet, so an open
        // display is never toggled shut.
        Opened += (_, _) =>
        {
            vm.RequestFocusSearchAction?.Invoke();
            if (Mon_Gestionnaire_Pro.Common.AppConfig.CustomerDisplayEnabled && _customerDisplayWindow == null)
                ToggleCustomerDisplay(vm);
        };
    }
}
