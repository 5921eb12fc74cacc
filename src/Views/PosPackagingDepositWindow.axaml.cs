/*
 * A point-of-sale dialog with two actions: build a packaging deposit line for the cart, or record
 * an immediate refund for returned packaging. Both sections share one preset list. Picking a
 * preset fills in the label and unit amount, and any quantity or amount change recomputes the
 * rounded totals. After the window opens, it loads the customer's open deposits and shows them in
 * a banner. A deposit closes the dialog with a PosConsignmentSelection as its result; a refund
 * needs a cash session and a signed-in user, may ask for admin authorization, calls the service,
 * sets RefundRecorded and closes with null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PosPackagingDepositWindow : Window
    {
        /// <summary>
        /// Captured at construction; the refund action refuses to run while this is null.
        /// </summary>
        private readonly CashSession? _activeSession;
        private readonly Customer? _customer;
        /// <summary>
        /// Blocks repeated clicks while the async refund is awaited; it is reset only on failure,
        /// because success closes the window.
        /// </summary>
        private bool _refundInProgress;

        /// <summary>Consigne ajoutée au panier (null si annulé)</summary>
        public PosConsignmentSelection? SelectedConsignment { get; private set; }

        /// <summary>True si un remboursement de déconsignation a été comptabilisé immédiatement</summary>
        public bool RefundRecorded { get; private set; }

        /// <summary>
        /// Passes nulls, so the refund action always shows the no-session error and no open
        /// deposits are loaded.
        /// </summary>
        public PosPackagingDepositWindow() : this(null, null) { }

        public PosPackagingDepositWindow(CashSession? activeSession, Customer? customer)
        {
            InitializeComponent();
            _activeSession = activeSession;
            _customer      = customer;

            // Labels are built in preset order, so a combo's SelectedIndex is used directly as an
            // index into CommonPresets by the selection handlers.
            var labels = PackagingDepositService.CommonPresets
                .Select(p => p.Label + " (" + AppConfig.FormatAmount(p.UnitRefund) + ")")
                .ToList();
            CmbConsignPreset.ItemsSource = labels;
            CmbReturnPreset.ItemsSource  = labels;
            CmbConsignPreset.SelectedIndex = 0;
            CmbReturnPreset.SelectedIndex  = 0;

            UpdateTotals();

            // Loading is deferred until the window has opened; failures are logged inside the
            // method, not raised.
            Opened += async (_, _) => await LoadOpenDepositsAsync();
        }

        // ─── Consignes ouvertes du client ────────────────────────────────────

        private async Task LoadOpenDepositsAsync()
        {
            // Walk-in cash customers and customers without a stored Id are skipped, which leaves
            // the banner hidden.
            if (_customer == null || _customer.IsClientComptant || _customer.Id <= 0)
                return;

            try
            {
                var open = await PackagingDepositService.GetCustomerOpenDepositsAsync(_customer.Id);
                if (open.Count > 0)
                {
                    BrdCustomerDeposits.IsVisible = true;
                    // Each open deposit is shown as quantity × label with its formatted amount,
                    // and entries are joined with " • ".
                    TxtCustomerDeposits.Text =
                        "Emballages consignés en cours pour " + _customer.Nom + " : " +
                        string.Join(" • ", open.Select(o =>
                            $"{o.OpenQuantity} × {o.ItemLabel} ({AppConfig.FormatAmount(o.OpenAmountFcfa)})"));
                }
            }
            catch (Exception ex) { LoggerService.LogException(ex, nameof(PosPackagingDepositWindow) + ".LoadOpenDeposits"); }
        }

        // ─── UI events ───────────────────────────────────────────────────────

        private void OnConsignPresetChanged(object? sender, SelectionChangedEventArgs e)
        {
            int idx = CmbConsignPreset.SelectedIndex;
            // The bounds check ignores a cleared selection (-1) or an index beyond the presets.
            if (idx >= 0 && idx < PackagingDepositService.CommonPresets.Length)
            {
                var p = PackagingDepositService.CommonPresets[idx];
                TxtConsignLabel.Text = p.Label;
                NumConsignUnit.Value = p.UnitRefund;
                UpdateTotals();
            }
        }

        private void OnReturnPresetChanged(object? sender, SelectionChangedEventArgs e)
        {
            int idx = CmbReturnPreset.SelectedIndex;
            if (idx >= 0 && idx < PackagingDepositService.CommonPresets.Length)
            {
                var p = PackagingDepositService.CommonPresets[idx];
                TxtReturnLabel.Text = p.Label;
                NumReturnUnit.Value = p.UnitRefund;
                UpdateTotals();
            }
        }

        private void OnConsignValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => UpdateTotals();
        private void OnReturnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => UpdateTotals();

        private void UpdateTotals()
        {
            // Empty inputs count as 0, and Math.Round uses banker's rounding to whole units, e.g.
            // 3 × 150.5 = 451.5 rounds to 452.
            decimal cTotal = Math.Round((NumConsignQty.Value ?? 0) * (NumConsignUnit.Value ?? 0));
            TxtConsignTotal.Text = AppConfig.FormatAmount(cTotal);

            decimal rTotal = Math.Round((NumReturnQty.Value ?? 0) * (NumReturnUnit.Value ?? 0));
            TxtReturnTotal.Text = AppConfig.FormatAmount(rTotal);
        }

        // ─── Actions ─────────────────────────────────────────────────────────

        private void OnApplyConsignClick(object? sender, RoutedEventArgs e)
        {
            BrdError.IsVisible = false;
            string label = TxtConsignLabel.Text?.Trim() ?? string.Empty;
            // The cast truncates any fractional quantity, e.g. 2.7 becomes 2.
            int qty = (int)(NumConsignQty.Value ?? 0);
            decimal unit = NumConsignUnit.Value ?? 0;

            if (string.IsNullOrWhiteSpace(label) || qty <= 0 || unit <= 0)
            {
                ShowError("Renseignez le libellé, la quantité et le montant unitaire de la consigne.");
                return;
            }

            // Uses the same rounding as UpdateTotals, so the cart amount matches the displayed
            // total.
            decimal total = Math.Round(qty * unit);
            SelectedConsignment = new PosConsignmentSelection(label, qty, unit, total);
            // The selection becomes the dialog result and also stays readable through
            // SelectedConsignment.
            Close(SelectedConsignment);
        }

        private async void OnRefundReturnClick(object? sender, RoutedEventArgs e)
        {
            if (_refundInProgress) return;
            BrdError.IsVisible = false;
            if (_activeSession == null) { ShowError("Aucune session de caisse ouverte pour rembourser une déconsignation."); return; }
            var currentUser = CurrentSession.CurrentUser;
            if (currentUser == null) { ShowError("Utilisateur non authentifié."); return; }

            string label = TxtReturnLabel.Text?.Trim() ?? string.Empty;
            int qty = (int)(NumReturnQty.Value ?? 0);
            decimal unit = NumReturnUnit.Value ?? 0;

            if (string.IsNullOrWhiteSpace(label) || qty <= 0 || unit <= 0)
            {
                ShowError("Renseignez l'emballage restitué, la quantité et la consigne unitaire.");
                return;
            }

            // Emballage avec consigne : opération sensible (Retours/remboursements) → autorisation admin requise
            var authorizingUser = currentUser.IsAdmin ? currentUser : null;
            // A "Vendeur" must get an administrator to sign in through the lock window, and
            // cancelling it aborts without recording anything. Admins authorize themselves, and
            // other roles continue with a null authorizer.
            if (currentUser.Role == "Vendeur")
            {
                decimal total = Math.Round(qty * unit);
                var adminLockWin = new PosLockSwitchWindow(true,
                    $"Autorisation administrateur pour rembourser {AppConfig.FormatAmount(total)} de déconsignation ({qty} × {label}).",
                    allowCancel: true);
                authorizingUser = await adminLockWin.ShowDialog<User?>(this);
                if (authorizingUser == null) return;
            }

            // Set only after the authorization dialog, so the guard covers just the service call.
            _refundInProgress = true;
            try
            {
                await PackagingDepositService.RecordReturnAndRefundAsync(
                    _activeSession.Id, currentUser.Id, label, qty, unit, _customer, authorizingUser?.Id);
                RefundRecorded = true;
                // Closes with a null result; callers tell a completed refund apart from a cancel
                // through RefundRecorded.
                Close(null);
            }
            catch (Exception ex)
            {
                // Re-enables the button so the user can correct the input and retry.
                _refundInProgress = false;
                ShowError(ex.Message);
            }
        }

        private void ShowError(string msg)
        {
            TxtError.Text = msg;
            BrdError.IsVisible = true;
        }

        /// <summary>
        /// Leaves SelectedConsignment null and RefundRecorded false.
        /// </summary>
        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close(null);
    }
}
