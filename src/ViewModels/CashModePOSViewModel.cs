/*
 * Drives the cash-mode point-of-sale screen: it handles loyalty lookup and redemption, promotion
 * reloads, packaging deposits, foreign-currency payment, receipts for the last sale, cashier lock
 * and switch, cart recovery, exchange vouchers and a touch keypad. Dialogs are reached through
 * nullable delegate properties, and a command returns without doing anything when its delegate is
 * null. Loyalty redemption is applied by writing into the shared global discount. Vouchers are
 * applied by writing into the shared split payment lines. After such changes the code calls
 * UpdatePaymentState or RecalculateTotals so that the derived totals and computed properties
 * refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CashModePOSViewModel : ViewModelBase
{
    /// <summary>
    /// The rounded NetAPayer is used only for a single (non-split) cash payment with commercial
    /// rounding active; every other case pays TotalTTC. The EXACT keypad key and the
    /// foreign-currency dialog both take this value.
    /// </summary>
    public decimal EffectivePayableTTC => !IsSplitPayment && IsCashMode && HasCommercialRounding ? NetAPayer : TotalTTC;
    public IReadOnlyList<string> PricingTierOptions => PricingTiers.All;
    /// <summary>
    /// When no user is logged in, management is allowed; otherwise it needs an admin.
    /// </summary>
    public bool CanManagePricingPromotions => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.IsAdmin;     
    /// <summary>
    /// A pending consignment with a zero total counts as no consignment.
    /// </summary>
    public bool HasPendingConsignment => PendingConsignment is not null && PendingConsignment.TotalAmount > 0;
    public decimal PendingConsignmentAmount => PendingConsignment?.TotalAmount ?? 0m;
    public string PendingConsignmentText => PendingConsignment is null
        ? string.Empty
        : $"Consigne (4194) : {PendingConsignment.Quantity} × {PendingConsignment.ItemLabel} (+{AppConfig.FormatAmount(PendingConsignment.TotalAmount)})";
    public bool HasForeignCurrencyNote => !string.IsNullOrWhiteSpace(ActiveForeignCurrencyNote);

    public decimal LastSaleLoyaltyPointsEarned { get; private set; }
    public decimal LastSaleLoyaltyPointsBalance { get; private set; }
    /// <summary>
    /// An identified customer (not the walk-in "Client comptant") qualifies when loyalty is
    /// enabled, or when they already hold points. This lets an existing balance still show when
    /// loyalty is switched off.
    /// </summary>
    public bool HasLoyaltyCustomer => SelectedCustomer != null && !SelectedCustomer.IsClientComptant && (AppConfig.LoyaltyEnabled || SelectedCustomer.LoyaltyPoints > 0);
    public string LoyaltyCustomerSummary => SelectedCustomer == null || SelectedCustomer.IsClientComptant
        ? string.Empty
        : $"Fidélité {SelectedCustomer.Nom} : {SelectedCustomer.LoyaltyPoints:N0} pts ({AppConfig.FormatAmount(SelectedCustomer.LoyaltyBalanceFcfa)})";
    /// <summary>
    /// Redemption needs the configured minimum number of points and at least one cart line.
    /// </summary>
    public bool CanRedeemLoyaltyPoints => HasLoyaltyCustomer && SelectedCustomer!.LoyaltyPoints >= AppConfig.LoyaltyMinRedeemPoints && CartLines.Count > 0;
    /// <summary>
    /// Once applied, the text shows the value of the points actually reserved. ToggleLoyaltyRedeem
    /// may cap that below the customer's full balance.
    /// </summary>
    public string LoyaltyRedeemButtonText => UseLoyaltyRedeem
        ? $"✓ Cagnotte appliquée (-{AppConfig.FormatAmount(LoyaltyService.ComputeFcfaValue(LoyaltyPointsToRedeem))})"
        : SelectedCustomer is null
            ? "Utiliser la cagnotte"
            : $"Utiliser {SelectedCustomer.LoyaltyPoints:N0} pts (-{AppConfig.FormatAmount(SelectedCustomer.LoyaltyBalanceFcfa)})";

    /// <summary>
    /// The loyalty properties are expression-bodied and raise no notifications of their own, so any
    /// change to the customer or redemption state must call this.
    /// </summary>
    private void NotifyLoyaltyState()
    {
        OnPropertyChanged(nameof(HasLoyaltyCustomer));
        OnPropertyChanged(nameof(LoyaltyCustomerSummary));
        OnPropertyChanged(nameof(CanRedeemLoyaltyPoints));
        OnPropertyChanged(nameof(LoyaltyRedeemButtonText));
    }

    /// <summary>
    /// Loads the promotions valid at the current local time. An existing context can be passed
    /// through for reuse. On failure the error is logged and the list becomes empty, so pricing
    /// continues with no promotions rather than with the old list.
    /// </summary>
    public async Task ReloadActivePromotionsAsync(AppDbContext? existingDb = null)
    {
        try
        {
            _activePromotions = await PricingAndPromotionService.GetActivePromotionsAsync(DateTime.Now, existingDb);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CashModePOSViewModel.ReloadActivePromotionsAsync");
            _activePromotions = new List<PosPromotion>();
        }
    }

    [RelayCommand]
    public async Task OpenPricingPromotionsAsync()
    {
        RegisterUserActivity();
        if (ShowPricingPromotionsDialogAsync == null)
        {
            return;
        }

        // Nothing is reloaded unless the dialog reports a save. Then promotions, the catalogue and
        // the totals are refreshed in that order.
        var saved = await ShowPricingPromotionsDialogAsync();
        if (!saved)
        {
            return;
        }

        await ReloadActivePromotionsAsync();
        await LoadCategoriesAndProductsAsync();
        RecalculateTotals();
    }

    [RelayCommand]
    public async Task LookupLoyaltyByPhoneAsync()
    {
        RegisterUserActivity();
        if (PromptLoyaltyPhoneAsync == null)
        {
            return;
        }

        var phone = await PromptLoyaltyPhoneAsync("Saisissez le numéro de téléphone du client (fidélité sans carte) :");
        if (string.IsNullOrWhiteSpace(phone))
        {
            return;
        }

        try
        {
            // The customer may be found or newly created from the phone number. Their own price
            // tier replaces the active tier only when one is set.
            var customer = await LoyaltyService.FindOrCreateByPhoneAsync(phone);
            SelectedCustomer = customer;
            if (!string.IsNullOrWhiteSpace(customer.TarifGrille))
            {
                ActivePricingTier = PricingTiers.Normalize(customer.TarifGrille);
            }

            // An active redemption lives in the global discount, so the discount is reset before
            // the flags are cleared. Otherwise the previous customer's points discount would carry
            // over to the new customer.
            if (UseLoyaltyRedeem)
            {
                GlobalDiscountValue = 0;
                GlobalDiscountType = "%";
            }

            UseLoyaltyRedeem = false;
            LoyaltyPointsToRedeem = 0;
            OnPropertyChanged(nameof(CustomerDisplayName));
            NotifyLoyaltyState();
            UpdatePaymentState();
        }
        catch (Exception ex)
        {
            // Lookup errors are only shown to the user, not logged.
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    }

    [RelayCommand]
    public void ToggleLoyaltyRedeem()
    {
        RegisterUserActivity();
        if (!CanRedeemLoyaltyPoints || SelectedCustomer == null)
        {
            return;
        }

        // Turning redemption off also resets the global discount to 0 %.
        if (UseLoyaltyRedeem)
        {
            UseLoyaltyRedeem = false;
            LoyaltyPointsToRedeem = 0;
            GlobalDiscountValue = 0;
            GlobalDiscountType = "%";
        }
        else
        {
            var pointsAvailable = SelectedCustomer.LoyaltyPoints;
            var fcfaMax = LoyaltyService.ComputeFcfaValue(pointsAvailable);
            // The redemption is capped by the cart total built from the line TTC totals.
            var totalHt = CartLines.Sum(l => l.LineTotalTTC);
            // When the balance is worth more than the cart, points are cut to what the cart can
            // absorb. For example, a cart of 2,347 with a point value of 5 gives floor(469.4) =
            // 469 points. The positive point-value check prevents a division by zero.
            if (fcfaMax > totalHt && AppConfig.LoyaltyPointValueFcfa > 0)
            {
                pointsAvailable = Math.Floor(totalHt / AppConfig.LoyaltyPointValueFcfa);
                fcfaMax = LoyaltyService.ComputeFcfaValue(pointsAvailable);
            }

            // Capping can drop the points below the minimum, or the value to zero; in that case
            // nothing is applied.
            if (pointsAvailable < AppConfig.LoyaltyMinRedeemPoints || fcfaMax <= 0)
            {
                return;
            }

            UseLoyaltyRedeem = true;
            LoyaltyPointsToRedeem = pointsAvailable;
            // The discount type is switched to a fixed currency amount before the value is
            // written, so fcfaMax is read as an amount and not as a percentage.
            GlobalDiscountType = AppConfig.Currency;
            GlobalDiscountValue = fcfaMax;
        }

        NotifyLoyaltyState();
    }

    [RelayCommand]
    public async Task OpenPackagingDepositAsync()
    {
        RegisterUserActivity();
        if (ShowPackagingDepositDialogAsync is null)
        {
            return;
        }

        // The selection and the refund are handled independently. A null selection keeps any
        // consignment that is already pending. A refund changes the cash in the till, so the
        // session state is reloaded.
        var (selection, refunded) = await ShowPackagingDepositDialogAsync(ActiveSession, SelectedCustomer);
        if (selection is not null)
        {
            PendingConsignment = selection;
        }

        if (refunded)
        {
            await RefreshSessionStateAsync();
            if (ShowMessageAsync is not null)
            {
                await ShowMessageAsync("Déconsignation enregistrée et remboursée en caisse (écriture 4194 → 571).");
            }
        }
    }

    [RelayCommand]
    public void ClearPendingConsignment() => PendingConsignment = null;

    [RelayCommand]
    public async Task OpenMultiCurrencyAsync()
    {
        RegisterUserActivity();
        if (ShowMultiCurrencyDialogAsync == null)
        {
            return;
        }

        // A converted payment forces a single cash payment. Split lines are cleared and the mode
        // flags are raised explicitly. The amount received becomes the FCFA equivalent, and the
        // currency note is kept for the sale.
        var result = await ShowMultiCurrencyDialogAsync(EffectivePayableTTC);
        if (result is null)
        {
            return;
        }

        IsSplitPayment = false;
        SplitPaymentLines.Clear();
        SelectedPaymentMode = "Espèces";
        OnPropertyChanged(nameof(IsCashMode));
        OnPropertyChanged(nameof(IsMobileMoneyMode));
        OnPropertyChanged(nameof(IsBankTransferMode));
        OnPropertyChanged(nameof(IsChequeMode));
        OnPropertyChanged(nameof(IsAutreMode));
        MontantRecu = result.EquivalentFcfa;
        ActiveForeignCurrencyNote = result.PaymentNote;
        UpdatePaymentState();
    }

    [RelayCommand]
    public async Task SendLastSaleWhatsAppAsync()
    {
        RegisterUserActivity();
        if (LastCompletedSale == null || ShowWhatsAppReceiptDialogAsync == null)
        {
            return;
        }

        // Loyalty figures are passed only when the last sale earned points; otherwise they are
        // null.
        await ShowWhatsAppReceiptDialogAsync(
            LastCompletedSale,
            SelectedCustomer?.Telephone,
            LastSaleLoyaltyPointsEarned > 0 ? LastSaleLoyaltyPointsEarned : null,
            LastSaleLoyaltyPointsEarned > 0 ? LastSaleLoyaltyPointsBalance : null);
    }

    [RelayCommand]
    public async Task PrintGiftReceiptAsync()
    {
        RegisterUserActivity();
        if (LastCompletedSale == null)
        {
            return;
        }

        try
        {
            // The reports folder is created if it is missing. A "/" in the sale number is replaced
            // by "_" so that it is not read as a path separator: "T/0042" becomes
            // TicketCadeau_T_0042.pdf. Generation or opening errors are logged and then shown.
            var reportsFolder = Path.Combine(AppConfig.DataDirectory, "reports");
            Directory.CreateDirectory(reportsFolder);
            var pdfPath = Path.Combine(reportsFolder, $"TicketCadeau_{LastCompletedSale.NumeroDisplay.Replace('/', '_')}.pdf");
            PdfExportService.GenerateGiftReceipt80mmPdf(LastCompletedSale, pdfPath);
            FileService.OpenFile(pdfPath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CashModePOSViewModel.PrintGiftReceiptAsync");
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync("Impossible de générer le ticket cadeau : " + ex.Message);
            }
        }
    }

    /// <summary>Met à jour les propriétés calculées du snapshot terminal après changement de caissière (<see cref="PosTerminalStatus"/>).</summary>
    private void NotifyCurrentUserChanged()
    {
        OnPropertyChanged(nameof(CurrentUserName));
        OnPropertyChanged(nameof(CurrentUserRole));
        OnPropertyChanged(nameof(CurrentUserAvatarInitial));
        OnPropertyChanged(nameof(CurrentUserAvatarBg));
        OnPropertyChanged(nameof(CanValidateSale));
    }

    [RelayCommand]
    public Task LockPosAsync() => LockOrSwitchCashierAsync(allowCancel: false);

    [RelayCommand]
    public Task SwitchCashierAsync() => LockOrSwitchCashierAsync(allowCancel: true);

    /// <summary>Verrouille ou change de caissière via PIN, puis rafraichit la session de caisse.</summary>
    /// <param name="allowCancel">True pour changement de caissière (Escape possible), false pour verrouillage total.</param>
    public async Task LockOrSwitchCashierAsync(bool allowCancel)
    {
        RegisterUserActivity();
        if (ShowPosLockSwitchDialogAsync == null)
        {
            return;
        }

        // A null cashier means the dialog was dismissed. An empty PIN is replaced by the label
        // "Accès rapide" when switching. After the switch, the user-bound properties and the
        // session are refreshed, and focus returns to product search.
        var (cashier, pin) = await ShowPosLockSwitchDialogAsync(allowCancel);
        if (cashier == null)
        {
            return;
        }

        try
        {
            PosQuickAuthService.SwitchActiveCashier(cashier, string.IsNullOrWhiteSpace(pin) ? "Accès rapide" : pin);
            NotifyCurrentUserChanged();
            await RefreshSessionStateAsync();
            RequestFocusSearchAction?.Invoke();
        }
        catch (Exception ex)
        {
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    }

    [RelayCommand]
    public async Task CloseStaleSessionAsync()
    {
        RegisterUserActivity();
        // The session is reloaded only when the close dialog returns a result.
        if (ActiveSession == null || ShowCloseSessionDialogAsync == null)
        {
            return;
        }

        if (await ShowCloseSessionDialogAsync(ActiveSession) != null)
        {
            await RefreshSessionStateAsync();
        }
    }

    /// <summary>Recherche un panier non finalisé sauvegardé localement (voir <see cref="PosCartRecoveryService"/>) lorsque le panier courant est vide.</summary>
    public void CheckPendingCartRecovery(string? recoveryFilePath = null)
    {
        // Recovery is offered only on an empty cart, so a cart in progress is never replaced. A
        // snapshot with no lines is treated as absent, and the recovery state is cleared.
        if (CartLines.Count > 0)
        {
            return;
        }

        var snapshot = PosCartRecoveryService.LoadSnapshot(recoveryFilePath);
        if (snapshot != null && snapshot.Lines.Count > 0)
        {
            _pendingRecoverySnapshot = snapshot;
            RecoveredCartSummary = snapshot.BuildSummaryText();
            HasRecoveredCart = true;
            return;
        }

        _pendingRecoverySnapshot = null;
        RecoveredCartSummary = string.Empty;
        HasRecoveredCart = false;
    }

    [RelayCommand]
    public void DismissRecoveredCart()
    {
        // The saved snapshot is deleted as well, so it is not offered again on the next check.
        _pendingRecoverySnapshot = null;
        HasRecoveredCart = false;
        RecoveredCartSummary = string.Empty;
        PosCartRecoveryService.ClearSnapshot();
    }

    [RelayCommand]
    public async Task OpenCashDropAsync()
    {
        RegisterUserActivity();
        // A cash drop needs an open session. Without one the user is told, whereas a missing
        // dialog returns silently.
        if (ActiveSession == null)
        {
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync("Aucune session de caisse ouverte pour effectuer un dégagement vers le coffre.");
            }
            return;
        }

        if (ShowCashDropDialogAsync == null)
        {
            return;
        }

        if (await ShowCashDropDialogAsync(ActiveSession) != null)
        {
            await RefreshSessionStateAsync();
        }
    }

    [RelayCommand]
    public async Task OpenPriceCheckAsync()
    {
        RegisterUserActivity();
        if (ShowPriceCheckDialogAsync != null)
        {
            await ShowPriceCheckDialogAsync();
            // Remet le focus sur la recherche produit pour continuer les scans/ajouts panier sans clic manuel.
            RequestFocusSearchAction?.Invoke();
        }
    }

    [RelayCommand]
    public async Task PickVoucherAsync()
    {
        RegisterUserActivity();
        if (ShowVoucherPickerDialogAsync == null)
        {
            return;
        }
        // Only an identified customer's id filters the picker; a walk-in customer or no customer
        // passes null.
        var voucher = await ShowVoucherPickerDialogAsync(SelectedCustomer is { IsClientComptant: false } customer ? customer.Id : null);
        if (voucher != null)
        {
            ApplyVoucherToCart(voucher, voucher.Customer);
        }
    }

    [RelayCommand]
    public async Task OpenQuickExchangeAsync()
    {
        RegisterUserActivity();
        if (ShowQuickExchangeDialogAsync == null)
        {
            return;
        }
        var (voucher, originCustomer) = await ShowQuickExchangeDialogAsync();
        if (voucher != null)
        {
            // An exchange changes stock and session figures. The catalogue, the session and the
            // sales listeners are therefore refreshed before the voucher is applied.
            await LoadCategoriesAndProductsAsync();
            await RefreshSessionStateAsync();
            SalesDataChanged?.Invoke();
            ApplyVoucherToCart(voucher, originCustomer);
        }
    }

    [RelayCommand]
    public void ClearPendingExchangeVoucher()
    {
        PendingExchangeVoucher = null;
    }

    /// <summary>
    /// Applique un bon d'échange en règlement automatique (paiement partiel ou total) ou le mémorise
    /// en attendant les premiers articles si le panier est encore vide.
    /// </summary>
    public void ApplyVoucherToCart(CreditNote voucher, Customer? originCustomer = null)
    {
        if (voucher == null || !voucher.HasAvailableBalance)
        {
            return;
        }

        // Le client d'origine est repris s'il n'y a pas encore de client identifié.
        if (originCustomer is { IsClientComptant: false })
        {
            // An identified customer already chosen is kept; only an empty or walk-in selection is
            // replaced.
            if (SelectedCustomer == null || SelectedCustomer.IsClientComptant)
            {
                SelectedCustomer = originCustomer;
                OnPropertyChanged(nameof(CustomerDisplayName));
            }
        }

        // With an empty cart there is nothing to pay yet. The voucher waits as pending, and focus
        // goes to search for the first item.
        if (CartLines.Count == 0)
        {
            PendingExchangeVoucher = voucher;
            RequestFocusSearchAction?.Invoke();
            return;
        }

        PendingExchangeVoucher = null;
        IsSplitPayment = true;

        // Matching is by voucher id, or by display number ignoring case. Re-applying the same
        // voucher therefore updates its line instead of adding a second one.
        var existing = SplitPaymentLines.FirstOrDefault(l => l.IsCreditNote
            && (l.CreditNoteId == voucher.Id
                || string.Equals(l.Reference, voucher.NumeroDisplay, StringComparison.OrdinalIgnoreCase)));
        // The voucher's own line is excluded, so re-applying recomputes its share from the other
        // payments only.
        var otherPayments = SplitPaymentLines.Where(l => !ReferenceEquals(l, existing))
            .Sum(l => l.Montant);
        // Example: TotalTTC 10,000 and other payments 3,000 give otherDue 7,000. A balance of
        // 12,000 then yields 7,000, and a balance of 4,000 yields 4,000.
        var otherDue = Math.Max(0, TotalTTC - otherPayments);

        // Le montant restant dû hors autres règlements est imputé sur l'avoir, plafonné à son solde.
        var voucherAmount = Math.Min(voucher.SoldeDisponible, otherDue);

        if (existing != null)
        {
            existing.Montant = voucherAmount;
            existing.Reference = voucher.NumeroDisplay;
            existing.CreditNoteId = voucher.Id;
        }
        else
        {
            var line = new PosPaymentLine
            {
                Mode = "Avoir client",
                CreditNoteId = voucher.Id,
                Reference = voucher.NumeroDisplay,
                Montant = voucherAmount
            };
            line.LineChanged += UpdatePaymentState;
            // The voucher line goes first, and its LineChanged event is wired so that later edits
            // recompute the payment state.
            SplitPaymentLines.Insert(0, line);
        }

        // Any shortfall goes to cash. In the example with a 4,000 balance, 10,000 − (3,000 +
        // 4,000) leaves 3,000, which is added to the first cash line or to a new one.
        var remainder = Math.Max(0, TotalTTC - SplitPaymentLines.Sum(l => l.Montant));
        if (remainder > 0)
        {
            var cashLine = SplitPaymentLines.FirstOrDefault(l => l.IsCash);
            if (cashLine != null)
            {
                cashLine.Montant += remainder;
            }
            else
            {
                var newCash = new PosPaymentLine { Mode = "Espèces", Montant = remainder };
                newCash.LineChanged += UpdatePaymentState;
                SplitPaymentLines.Add(newCash);
            }

            // The amount received is set to the sum of the cash lines, but only when a remainder
            // was added.
            MontantRecu = SplitPaymentLines.Where(l => l.IsCash).Sum(l => l.Montant);
        }

        UpdatePaymentState();
    }

    // The line whose quantity the keypad is typing: on another line, or after « C », the first
    // digit replaces the quantity (3 on a line of 1 gives 3, not 13).
    private SaleCartLineItem? _touchQtyTypedLine;

    [RelayCommand]
    public void TouchNumpadInput(string key)
    {
        RegisterUserActivity();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // In cash mode the keys work like a calculator on the amount received. BS drops the last
        // digit (1,234 becomes 123). A "+" key adds its invariant-culture amount, such as "+5000".
        // Digits are appended (12 then 5 gives 125). Digits, "00" and "000" are refused when the
        // result would exceed 100,000,000.
        if (TouchNumpadTarget == "Cash")
        {
            if (key == "EXACT")
            {
                MontantRecu = EffectivePayableTTC;
            }
            else if (key == "C")
            {
                MontantRecu = 0;
            }
            else if (key == "BS")
            {
                MontantRecu = Math.Floor(MontantRecu / 10m);
            }
            else if (key.StartsWith("+", StringComparison.Ordinal) && decimal.TryParse(key[1..], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var add))
            {
                MontantRecu += add;
            }
            else if ((key == "00" || key == "000") && MontantRecu * (key == "00" ? 100m : 1000m) <= 100000000)
            {
                MontantRecu *= key == "00" ? 100m : 1000m;
            }
            else if (key.Length == 1 && char.IsDigit(key[0]))
            {
                var newAmount = MontantRecu * 10m + (key[0] - '0');
                if (newAmount <= 100000000)
                {
                    MontantRecu = newAmount;
                }
            }
            // The keypad display is computed, so it is raised after every key.
            OnPropertyChanged(nameof(TouchNumpadCurrentValueDisplay));
            return;
        }

        if (TouchNumpadTarget == "Qty")
        {
            // The key edits the selected line, or else the last line. Lines that track serial
            // numbers are skipped.
            var line = SelectedCartLine ?? CartLines.LastOrDefault();
            if (line == null || line.TracksSerialNumbers)
            {
                return;
            }

            SelectedCartLine = line;

            // C resets the quantity to 1 and forgets the typed line, so the next digit replaces
            // the quantity.
            if (key == "C")
            {
                line.Quantite = 1;
                _touchQtyTypedLine = null;
            }
            else if (key == "BS")
            {
                // BS drops the last digit but never goes below 1: 23 becomes 2, and 5 becomes 1.
                var reduced = Math.Floor(line.Quantite / 10m);
                line.Quantite = reduced >= 1 ? reduced : 1;
            }
            else if (key == "+1")
            {
                line.IncrementQtyCommand.Execute(null);
            }
            else if (key.Length == 1 && char.IsDigit(key[0]))
            {
                var digit = key[0] - '0';
                // Digits append only on the line already being typed. For a stocked product the
                // result is capped at the available stock, with a minimum of 1: typing 12 with 8
                // in stock gives 8. A first digit of 0 is refused, because quantities must stay
                // between 1 and 99,999.
                var candidateQty = (line == _touchQtyTypedLine ? line.Quantite * 10m : 0m) + digit;
                if (line.Product != null
                    && line.Product.IsStocked
                    && candidateQty > line.AvailableStock)
                {
                    candidateQty = Math.Max(1, line.AvailableStock);
                }

                if (candidateQty >= 1 && candidateQty <= 99999)
                {
                    line.Quantite = candidateQty;
                    _touchQtyTypedLine = line;
                }
            }

            // A quantity change affects the totals, so they are recalculated before the display is
            // refreshed.
            RecalculateTotals();
            OnPropertyChanged(nameof(TouchNumpadCurrentValueDisplay));
            return;
        }

        // In discount mode a percentage cannot pass 100. Typing 5, 0 and 0 gives 5, then 50, then
        // 100. "00" on 5 % would give 500, so the key is ignored. Amount discounts have no cap
        // here.
        if (TouchNumpadTarget == "Discount")
        {
            if (key == "C")
            {
                GlobalDiscountValue = 0m;
            }
            else if (key == "BS")
            {
                GlobalDiscountValue = Math.Floor(GlobalDiscountValue / 10m);
            }
            else if ((key == "00" || key == "000") && GlobalDiscountValue * (key == "00" ? 100m : 1000m) is var shifted
                     && (GlobalDiscountType != "%" || shifted <= 100))
            {
                GlobalDiscountValue = shifted;
            }
            else if (key.Length == 1 && char.IsDigit(key[0]))
            {
                var digitGlobal = GlobalDiscountValue * 10m + (key[0] - '0');
                if (GlobalDiscountType == "%")
                {
                    digitGlobal = Math.Min(100m, digitGlobal);
                }

                GlobalDiscountValue = digitGlobal;
            }

            OnPropertyChanged(nameof(TouchNumpadCurrentValueDisplay));
        }
    }

    [RelayCommand]
    public void CycleCashRoundingStep()
    {
        RegisterUserActivity();
        var steps = CashRoundingHelper.SupportedSteps;
        var index = Array.IndexOf(steps, ActiveCashRoundingStep);
        // Advances to the next supported step and wraps after the last one. An unlisted current
        // step gives an IndexOf of −1, so selection starts at the first step.
        ActiveCashRoundingStep = steps[(index + 1) % steps.Length];
    }

    [RelayCommand]
    public async Task ToggleConvertChangeToCreditAsync()
    {
        RegisterUserActivity();
        if (!CanConvertChangeToCredit)
        {
            return;
        }

        // Only switching the option on needs an identified customer. When none is selected, a
        // picker is offered, and a walk-in customer is refused; switching off needs no customer.
        if (!ConvertChangeToCustomerCredit
            && (SelectedCustomer == null || SelectedCustomer.IsClientComptant))
        {
            if (ShowQuickCustomerPickerDialogAsync == null)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Sélectionnez d'abord un client identifié (F2) pour créditer sa monnaie sur son compte.");
                }

                return;
            }

            var picked = await ShowQuickCustomerPickerDialogAsync();
            if (picked == null || picked.IsClientComptant)
            {
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Un crédit client nécessite de sélectionner un client identifié (pas « Client comptant »).");
                }

                return;
            }

            SelectedCustomer = picked;
            OnPropertyChanged(nameof(CustomerDisplayName));
        }

        ConvertChangeToCustomerCredit = !ConvertChangeToCustomerCredit;
    }
}
