/*
 * Builds and runs the cash-register screen state. The constructor stores the target session and
 * register, sets the rounding step, restores any interrupted cart, optionally starts a one-minute
 * session refresh, and then loads products and session state in the background. The computed
 * properties turn payment mode, totals, numpad target, pricing tier and the logged-in user into
 * display values. The cart is saved after changes through PersistCartAutosave. A held draft is
 * rebuilt from the database, and a completed return reloads stock and session data.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Mode caisse : ouverture, état affiché (totaux formatés, modes de paiement, pavé tactile,
/// grille tarifaire, caissier) et suivi de la session de caisse.
/// </summary>
public partial class CashModePOSViewModel
{
    /// <summary>
    /// Stays null when the view model was built without session tracking, and is set back to null
    /// by StopSessionTracking.
    /// </summary>
    private DispatcherTimer? _sessionTrackingTimer;

    /// <param name="trackSession">Rafraîchit périodiquement l'état de la session (bandeaux, nombre de ventes).</param>
    /// <param name="targetSessionId">Session de caisse visée (poste en cours), sinon la session active.</param>
    /// <param name="targetRegisterCode">Code du poste de caisse visé.</param>
    public CashModePOSViewModel(bool trackSession = false, int? targetSessionId = null, string? targetRegisterCode = null)
    {
        _targetSessionId = targetSessionId;
        _targetRegisterCode = targetRegisterCode;
        // The step is read once here, so a later change to the configured rounding step only
        // applies to a newly built view model.
        ActiveCashRoundingStep = CashRoundingHelper.NormalizeStep(AppConfig.PosCashRoundingStep);
        // HasCartItems is computed rather than stored, so bindings only refresh when this handler
        // raises the change for it on each add, remove or clear.
        CartLines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasCartItems));
        LoadDefaultCustomer();
        // Le panier interrompu éventuel est relu avant tout recalcul, qui réécrirait la sauvegarde.
        CheckPendingCartRecovery();

        if (trackSession)
        {
            _sessionTrackingTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            // The async lambda becomes an async void handler, and an exception escaping it would
            // reach the UI dispatcher. Catching it here logs the error, and the timer keeps
            // ticking.
            _sessionTrackingTimer.Tick += async (_, _) =>
            {
                try { await RefreshSessionStateAsync(); }
                catch (Exception ex) { LoggerService.LogException(ex, "CashModePOSViewModel.SessionTracking"); }
            };
            _sessionTrackingTimer.Start();
        }

        // The constructor returns before categories and session state are loaded. InitializeAsync
        // catches and logs its own exceptions, so the discarded task never faults unobserved.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Products load before the session refresh, so one failing call skips the other. A
            // failed product load leaves session state unrefreshed.
            await LoadCategoriesAndProductsAsync();
            await RefreshSessionStateAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CashModePOSViewModel.InitializeAsync");
        }
    }

    /// <summary>Arrête le suivi périodique de la session (fermeture de la fenêtre).</summary>
    public void StopSessionTracking()
    {
        // Safe to call more than once; once the timer is cleared, nothing in this class restarts
        // it.
        _sessionTrackingTimer?.Stop();
        _sessionTrackingTimer = null;
    }

    // === État observable ===
    [ObservableProperty] private bool _useLoyaltyRedeem;
    [ObservableProperty] private decimal _loyaltyPointsToRedeem;
    [ObservableProperty] private decimal _netAPayer;
    [ObservableProperty] private decimal _arrondiCommercial;
    [ObservableProperty] private bool _isDrawerOverLimit;
    [ObservableProperty] private string _drawerLimitBannerText = string.Empty;
    [ObservableProperty] private bool _hasRecoveredCart;
    [ObservableProperty] private string _recoveredCartSummary = string.Empty;
    [ObservableProperty] private bool _saleSuccessChangeCredited;
    [ObservableProperty] private bool _isAddingToCart;
    [ObservableProperty] private bool _isCustomerDisplayOpen;

    /// <summary>
    /// The discount type is either "%" or the configured currency symbol. The numpad display checks
    /// for "%" to choose between a percentage and an amount.
    /// </summary>
    public ObservableCollection<string> DiscountTypes { get; } = new() { "%", AppConfig.Currency };
    public ObservableCollection<Account> TreasuryAccounts { get; } = new();
    /// <summary>
    /// Cash payments never offer an account choice, and the selector stays hidden until at least
    /// one treasury account is loaded.
    /// </summary>
    public bool ShowTreasuryAccountSelector => !IsCashMode && TreasuryAccounts.Count > 0;

    // === Modes de paiement ===
    public bool IsCashMode => SelectedPaymentMode == "Espèces" || SelectedPaymentMode == "Comptant";
    public bool IsMobileMoneyMode => SelectedPaymentMode == "Mobile Money";
    public bool IsBankTransferMode => SelectedPaymentMode == "Virement bancaire";
    public bool IsChequeMode => SelectedPaymentMode == "Chèque";
    public bool IsAutreMode => SelectedPaymentMode == "Autre";

    // === Actions possibles ===
    public bool CanValidateSale => CartLines.Count > 0 && !_isValidating && !_isPrinting && !IsSaleSuccessVisible
        && (!AppConfig.RequireOpenSessionToSell || IsCashSessionOpen);
    /// <summary>
    /// An empty cart can still print when a last completed sale exists, which allows reprinting
    /// that receipt.
    /// </summary>
    public bool CanPrintReceipt => !_isValidating && !_isPrinting && (CartLines.Count > 0 || LastCompletedSale != null);
    public bool CanHoldCart => CartLines.Count > 0 && !IsSaleSuccessVisible && !_isValidating;

    // === Affichage client ===
    public bool HasCartItems => CartLines.Count > 0;
    /// <summary>
    /// The culture is fixed to French, so weekday and month names stay French whatever the system
    /// culture.
    /// </summary>
    public string CurrentDateDisplay => DateTime.Now.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    // === Client et caissier ===
    public string CustomerDisplayName => SelectedCustomer?.Nom ?? "Client comptant";
    /// <summary>
    /// These fallbacks apply when no user is logged in. The company name, "Administrateur" and "CA"
    /// are then shown in place of a cashier.
    /// </summary>
    public string CurrentUserName => CurrentSession.CurrentUser?.DisplayName ?? AppConfig.CompanyName;
    public string CurrentUserRole => CurrentSession.CurrentUser?.Role ?? "Administrateur";
    public string CurrentUserAvatarInitial => CurrentSession.CurrentUser?.AvatarInitial ?? "CA";
    public string CurrentUserAvatarBg => CurrentSession.CurrentUser?.AvatarBg ?? "#0A1224";

    // === Session ===
    public bool IsSessionStale => ActiveSession?.IsOpenedBeforeToday == true;
    public string StaleSessionBannerText => ActiveSession?.StaleSessionWarning ?? string.Empty;

    // === Totaux affichés ===
    public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);
    public string FormattedSousTotalHT => AppConfig.FormatAmount(SousTotalHT);
    public string FormattedTotalTVA => AppConfig.FormatAmount(TotalTVA);
    public string FormattedTotalRemise => AppConfig.FormatAmount(TotalRemise);
    public string FormattedNetAPayer => AppConfig.FormatAmount(NetAPayer);
    public string FormattedArrondiCommercial => CashRoundingHelper.FormatAdjustment(ArrondiCommercial);
    public string FormattedMonnaieRendue => AppConfig.FormatAmount(MonnaieRendue);
    public string FormattedSaleSuccessMonnaieRendue => AppConfig.FormatAmount(SaleSuccessMonnaieRendue);
    public bool ShowTotalRemise => TotalRemise > 0;
    /// <summary>Le sous-total HT n'a de sens que si le panier porte de la TVA.</summary>
    public bool ShowSousTotalHT => TotalTVA > 0;
    /// <summary>Panier non vide entièrement exonéré de TVA.</summary>
    public bool ShowExemptVatRow => CartLines.Count > 0 && TotalTVA == 0;
    /// <summary>
    /// The label follows the same rule as the HT row: "Total TTC" only when the cart carries VAT.
    /// </summary>
    public string TotalLabel => TotalTVA > 0 ? "Total TTC" : "Total";
    public bool HasCommercialRounding => ArrondiCommercial != 0;
    /// <summary>
    /// A normalized step of zero or less means cash totals are not rounded.
    /// </summary>
    public string RoundingPillText => ActiveCashRoundingStep > 0
        ? $"Arrondi {AppConfig.FormatAmount(ActiveCashRoundingStep)}"
        : "Sans arrondi";
    /// <summary>
    /// Any remaining amount of zero or less, including overpayment, reads as a complete payment.
    /// </summary>
    public string SplitPaymentRemainingText => ResteAPayer > 0
        ? $"Reste à répartir : {AppConfig.FormatAmount(ResteAPayer)}"
        : "Règlement complet";

    // === Monnaie convertie en crédit client ===
    public bool CanConvertChangeToCredit => IsCashMode && !IsSplitPayment && MonnaieRendue > 0 && IsCashSessionOpen;
    public string ConvertChangeButtonText => ConvertChangeToCustomerCredit
        ? $"✓ Monnaie créditée au client ({AppConfig.FormatAmount(MonnaieRendue)})"
        : "Créditer la monnaie au client";

    // === Bon d'échange en attente ===
    public bool HasPendingExchangeVoucher => PendingExchangeVoucher != null;
    public string PendingExchangeVoucherText => PendingExchangeVoucher == null
        ? string.Empty
        : $"Bon {PendingExchangeVoucher.NumeroDisplay} en attente : {AppConfig.FormatAmount(PendingExchangeVoucher.SoldeDisponible)} déduits du panier";

    // === Pavé numérique tactile ===
    public bool IsPosTouchModeEnabled => AppConfig.PosTouchModeEnabled;
    /// <summary>
    /// The numpad target is "Cash", "Qty" or "Discount". Any other value falls through to the
    /// received amount in the label and the current-value display.
    /// </summary>
    public bool IsTouchTargetCash => TouchNumpadTarget == "Cash";
    public bool IsTouchTargetQty => TouchNumpadTarget == "Qty";
    public bool IsTouchTargetDiscount => TouchNumpadTarget == "Discount";
    public string TouchNumpadTargetLabel => TouchNumpadTarget switch
    {
        "Qty" => "Quantité",
        "Discount" => "Remise globale",
        _ => "Montant reçu"
    };
    /// <summary>
    /// The quantity shown comes from the selected line, or the last line if none is selected, and
    /// shows "—" on an empty cart. G29 drops trailing zeros, so a discount of 10.50 shows as "10.5
    /// %".
    /// </summary>
    public string TouchNumpadCurrentValueDisplay => TouchNumpadTarget switch
    {
        "Qty" => (SelectedCartLine ?? CartLines.LastOrDefault())?.QuantiteDisplay ?? "—",
        "Discount" => GlobalDiscountType == "%" ? $"{GlobalDiscountValue:G29} %" : AppConfig.FormatAmount(GlobalDiscountValue),
        _ => AppConfig.FormatAmount(MontantRecu)
    };

    // === Grille tarifaire active ===
    public string ActivePricingTierLabel => "Tarif " + PricingTiers.Normalize(ActivePricingTier).ToLowerInvariant();
    /// <summary>
    /// Only "Gros" and "Demi-gros" have fixed colours. Every other tier takes the theme resource,
    /// or the given hex colour when the theme lacks it.
    /// </summary>
    public IBrush ActivePricingTierColor => PricingTiers.Normalize(ActivePricingTier) switch
    {
        "Gros" => Brush.Parse("#7C3AED"),
        "Demi-gros" => Brush.Parse("#D97706"),
        _ => ThemeBrushResolver.Resolve("PosTierPillFg", "#64748B")
    };
    public IBrush ActivePricingTierBackgroundColor => PricingTiers.Normalize(ActivePricingTier) switch
    {
        "Gros" => Brush.Parse("#EDE9FE"),
        "Demi-gros" => Brush.Parse("#FEF3C7"),
        _ => ThemeBrushResolver.Resolve("PosTierPillBg", "#F1F5F9")
    };

    /// <summary>Toute modification d'une ligne (quantité, prix, remise) relance le calcul du panier.</summary>
    private void AttachCartLineHandlers(SaleCartLineItem line)
    {
        // Each line must be attached only once, because a second subscription would run
        // RecalculateTotals twice for every change.
        line.LineChanged += RecalculateTotals;
    }

    /// <summary>
    /// Sauvegarde locale du panier en cours (voir <see cref="PosCartRecoveryService"/>) ; un panier
    /// vide efface la sauvegarde. Rien n'est écrit tant qu'un panier interrompu attend une décision,
    /// ni pendant l'écran de vente réussie (panier déjà facturé).
    /// </summary>
    private void PersistCartAutosave()
    {
        if (HasRecoveredCart || IsSaleSuccessVisible)
            return;

        // Customers with an Id of zero or less are saved without an id. Serial numbers and option
        // choices are stored only as ids, so recovery has to reload them.
        PosCartRecoveryService.SaveSnapshot(new PosCartRecoverySnapshot
        {
            CashSessionId = ActiveSession?.Id,
            UserId = CurrentSession.CurrentUser?.Id,
            CustomerId = SelectedCustomer is { Id: > 0 } customer ? customer.Id : null,
            CustomerName = SelectedCustomer?.Nom ?? "Client comptant",
            GlobalDiscountValue = GlobalDiscountValue,
            GlobalDiscountType = GlobalDiscountType,
            SelectedPaymentMode = SelectedPaymentMode,
            SelectedMobileMoneyProvider = SelectedMobileMoneyProvider,
            EstimatedTotalTTC = TotalTTC,
            Lines = CartLines.Select(l => new PosCartRecoveryLine
            {
                ProductId = l.ProductId,
                ProductName = l.ProductName,
                VariantId = l.VariantId,
                Reference = l.Reference,
                Quantite = l.Quantite,
                PrixUnitaire = l.PrixUnitaire,
                CoutAchatUnitaire = l.CoutAchatUnitaire,
                TauxTva = l.TauxTva,
                RemiseType = l.RemiseType,
                RemiseValue = l.RemiseValue,
                TracksSerialNumbers = l.TracksSerialNumbers,
                SerialNumberIds = l.SerialNumbers.Select(s => s.Id).ToList(),
                OptionChoiceIds = l.Options.Select(o => o.ChoiceId).ToList()
            }).ToList()
        });
    }

    /// <summary>Reprend une vente mise en attente : relit le brouillon complet puis reconstruit le panier.</summary>
    public async Task ResumeDraftSaleAsync(Sale draft, AppDbContext? existingDb = null)
    {
        // Activity is recorded even when the draft is null.
        RegisterUserActivity();
        if (draft == null) return;

        // A context is created only when the caller passes none. Only that owned context is
        // disposed, and a caller's context stays open.
        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        // The status filter makes a draft that was finalized or deleted in the meantime come back
        // as null. Lines and Customer are loaded because the cart rebuild needs them.
        var fullDraft = await db.Sales.AsNoTracking()
            .Include(s => s.Lines)
            .Include(s => s.Customer)
            .FirstOrDefaultAsync(s => s.Id == draft.Id && s.Statut == "Brouillon");
        if (fullDraft == null)
        {
            // With no message dialog attached, the missing draft is ignored without notice.
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Ce panier en attente n'existe plus.");
            return;
        }

        // The same context goes on to the rebuild, so a caller-supplied context serves both steps.
        await RehydrateCartFromDraftAsync(fullDraft, db);
    }

    // === Retour article / avoir depuis la caisse ===
    public Func<Task<CreditNote?>>? ShowReturnCreditNoteDialogAsync { get; set; }

    /// <summary>
    /// The toolkit generates OpenReturnCreditNoteCommand from this method, dropping the Async
    /// suffix.
    /// </summary>
    [RelayCommand]
    public async Task OpenReturnCreditNoteAsync()
    {
        RegisterUserActivity();
        // With no dialog attached, the method returns without moving focus back to search.
        if (ShowReturnCreditNoteDialogAsync == null)
            return;

        var creditNote = await ShowReturnCreditNoteDialogAsync();
        // A cancelled dialog returns null and skips the product and session reload.
        if (creditNote != null)
        {
            // Le retour remet du stock et peut rembourser en caisse.
            await LoadCategoriesAndProductsAsync();
            await RefreshSessionStateAsync();
            SalesDataChanged?.Invoke();
        }
        // Focus goes back to the search box whether or not a credit note was created.
        RequestFocusSearchAction?.Invoke();
    }
}
