/*
 * Keeps a point-of-sale cart's totals, payment figures and saved drafts in step with what the
 * cashier does. RecalculateTotals reprices the cart, gets totals from SaleService, writes the
 * global-discount share back onto each line and then calls UpdatePaymentState. UpdatePaymentState
 * turns TotalTTC and the chosen payment mode into the amount due, the amount paid, the change and
 * the balance left. The payment and split-payment commands change the mode or its lines and then
 * call UpdatePaymentState again. HoldCartInternalAsync saves the cart as a draft sale inside one
 * transaction, and PrintCurrentReceiptAsync picks which ticket to print from the success screen,
 * the cart or the last completed sale.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// POS simple orienté achat client:
    /// - grille produits réutilisée,
    /// - panier léger éditable,
    /// - paiement comptant / mobile money / transfert,
    /// - validation directe avec ticket caisse.
    /// </summary>
    public partial class CashModePOSViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds every cart total from the lines and then refreshes payment state, the
        /// quick-cash buttons and the autosave. The _isRecalculating flag makes any call back into
        /// this method during a pass return at once, so only the outer pass updates the totals.
        /// </summary>
        public void RecalculateTotals()
        {
            if (_isRecalculating) return;
            _isRecalculating = true;
            try
            {
                // With an empty cart, pricing and SaleService are skipped and every total is
                // forced to zero. A pending consignment amount is not added in this branch.
                if (CartLines.Count == 0)
                {
                    SousTotalHT = 0;
                    TotalTVA = 0;
                    TotalRemise = 0;
                    TotalTTC = 0;
                    TvaSummaryItems.Clear();
                    OnPropertyChanged(nameof(FormattedTotalTTC));
                    OnPropertyChanged(nameof(FormattedSousTotalHT));
                    OnPropertyChanged(nameof(FormattedTotalTVA));
                    OnPropertyChanged(nameof(FormattedTotalRemise));
                    OnPropertyChanged(nameof(ShowTotalRemise));
                    OnPropertyChanged(nameof(ShowSousTotalHT));
                    OnPropertyChanged(nameof(ShowExemptVatRow));
                    OnPropertyChanged(nameof(TotalLabel));
                    OnPropertyChanged(nameof(CanHoldCart));
                    NotifyLoyaltyState();
                    GenerateQuickCashSuggestions();
                    UpdatePaymentState();
                    PersistCartAutosave();
                    return;
                }

                // Promotions + palier de prix actif, réappliqués à chaque passage.
                PricingAndPromotionService.ApplyPricingAndPromotionsToCart(CartLines, ActivePricingTier, _activePromotions, null);

                // Calcul centralisé via SaleService
                var lines = CartLines.Select(l => new SaleLineInput
                {
                    ProductId = l.ProductId,
                    VariantId = l.VariantId,
                    ProductName = l.ProductName,
                    Reference = l.Reference,
                    Quantite = l.Quantite,
                    PrixUnitaireTTC = l.PrixUnitaire,
                    CoutAchatUnitaire = l.CoutAchatUnitaire,
                    TauxTva = l.TauxTva,
                    RemiseLigneTTC = l.LineRemiseTTC,
                    TracksSerialNumbers = l.TracksSerialNumbers,
                    Options = l.Options,
                    SerialNumbers = l.SerialNumbers
                }).ToList();

                // The input lines are built from CartLines in the same order. The loop below reads
                // PartRemiseGlobale back from lines[i] after this call, so both lists must stay
                // aligned by index.
                var result = SaleService.CalculateTotals(lines, GlobalDiscountValue, GlobalDiscountType);

                // Mettre à jour les lignes avec partRemiseGlobale
                for (int i = 0; i < CartLines.Count; i++)
                {
                    // LineIndex is numbered from 1 in cart order, so it changes whenever a line is
                    // removed or moved.
                    CartLines[i].LineIndex = i + 1;
                    CartLines[i].PartRemiseGlobale = lines[i].PartRemiseGlobale;
                    // Passing notifyParent: false refreshes the line's own figures without asking
                    // the view model to recalculate again.
                    CartLines[i].NotifyCalculations(notifyParent: false);
                }

                // The pending consignment amount is added to the HT subtotal and to the TTC total
                // but not to the VAT. For example, a cart of 10,000 TTC with a consignment of 500
                // shows 10,500.
                SousTotalHT = result.SousTotalHT + PendingConsignmentAmount;
                TotalTVA = result.TotalTVA;
                TotalRemise = result.TotalRemise;
                TotalTTC = result.TotalTTC + PendingConsignmentAmount;

                // A new collection is assigned rather than cleared and refilled, so the bound VAT
                // summary changes in one notification.
                TvaSummaryItems = new ObservableCollection<TvaSummaryItem>(result.TvaBreakdown);

                NotifyLoyaltyState();
                OnPropertyChanged(nameof(FormattedTotalTTC));
                OnPropertyChanged(nameof(FormattedSousTotalHT));
                OnPropertyChanged(nameof(FormattedTotalTVA));
                OnPropertyChanged(nameof(FormattedTotalRemise));
                OnPropertyChanged(nameof(ShowTotalRemise));
                OnPropertyChanged(nameof(ShowSousTotalHT));
                OnPropertyChanged(nameof(ShowExemptVatRow));
                OnPropertyChanged(nameof(TotalLabel));
                OnPropertyChanged(nameof(CanHoldCart));

                // The voucher is taken out of PendingExchangeVoucher before it is applied, so it
                // is used only once even if applying it leads to another recalculation.
                if (PendingExchangeVoucher != null && CartLines.Count > 0)
                {
                    var voucher = PendingExchangeVoucher;
                    PendingExchangeVoucher = null;
                    ApplyVoucherToCart(voucher, null);
                }

                GenerateQuickCashSuggestions();
                UpdatePaymentState();
                PersistCartAutosave();
            }
            finally
            {
                _isRecalculating = false;
            }
        }

        /// <summary>
        /// Builds the quick-cash buttons: the exact amount due, then the next multiples of 1,000,
        /// 5,000 and 10,000 above it, skipping any that equal the amount or repeat an earlier one.
        /// For 12,300 this gives 12,300, 13,000, 15,000 and 20,000. For 9,500 it gives 9,500 and
        /// 10,000, because the 5k and 10k values repeat 10,000. Nothing is suggested when the
        /// amount due is zero or less.
        /// </summary>
        private void GenerateQuickCashSuggestions()
        {
            var suggestions = new List<decimal>();
            var toPay = EffectivePayableTTC;
            if (toPay > 0)
            {
                suggestions.Add(toPay);
                
                // Arrondi supérieur à 1000
                var ceil1k = Math.Ceiling(toPay / 1000m) * 1000m;
                if (ceil1k > toPay && !suggestions.Contains(ceil1k)) suggestions.Add(ceil1k);
                
                // Arrondi supérieur à 5000
                var ceil5k = Math.Ceiling(toPay / 5000m) * 5000m;
                if (ceil5k > toPay && !suggestions.Contains(ceil5k)) suggestions.Add(ceil5k);
                
                // Arrondi supérieur à 10000
                var ceil10k = Math.Ceiling(toPay / 10000m) * 10000m;
                if (ceil10k > toPay && !suggestions.Contains(ceil10k)) suggestions.Add(ceil10k);
            }
            
            QuickCashSuggestions = new ObservableCollection<decimal>(suggestions);
        }

        /// <summary>
        /// Changing the mode refreshes the mode flags, reloads the treasury accounts for that mode
        /// and recomputes rounding and change, because cash rounding applies only in cash mode.
        /// </summary>
        [RelayCommand]
        public void SetPaymentMode(string mode)
        {
            RegisterUserActivity();
            SelectedPaymentMode = mode;
            OnPropertyChanged(nameof(IsCashMode));
            OnPropertyChanged(nameof(IsMobileMoneyMode));
            OnPropertyChanged(nameof(IsBankTransferMode));
            OnPropertyChanged(nameof(IsChequeMode));
            OnPropertyChanged(nameof(IsAutreMode));
            RefreshTreasuryAccounts();
            UpdatePaymentState();
        }

        /// <summary>Recharge les comptes de trésorerie affectables au mode de paiement courant.</summary>
        private void RefreshTreasuryAccounts()
        {
            // Cash needs no treasury account, so the list is cleared and the selection is reset
            // before returning.
            TreasuryAccounts.Clear();
            if (IsCashMode)
            {
                SelectedTreasuryAccount = null;
                OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
                return;
            }

            // Liste tous les comptes de trésorerie affectables, chargée une fois puis filtrée
            // localement à chaque changement de mode.
            if (_allTreasuryAccounts == null)
            {
                try
                {
                    // Only active MobileMoney accounts and Banque accounts other than number 521
                    // are loaded. If the query fails, an empty list is cached and later calls
                    // reuse it instead of querying again while the field stays set.
                    using var db = new AppDbContext();
                    _allTreasuryAccounts = db.Accounts.AsNoTracking()
                        .Where(a => a.Actif && (a.Type == "MobileMoney" || (a.Type == "Banque" && a.Numero != "521")))
                        .OrderBy(a => a.Numero).ToList();
                }
                catch
                {
                    _allTreasuryAccounts = new List<Account>();
                }
            }

            // Every mode other than cash and mobile money, including cheque and other, is matched
            // against the Banque accounts.
            var targetType = IsMobileMoneyMode ? "MobileMoney" : "Banque";
            var filtered = _allTreasuryAccounts.Where(a => a.Type == targetType).ToList();
            foreach (var acc in filtered)
            {
                TreasuryAccounts.Add(acc);
            }

            // Opérateur connu : présélectionner le compte correspondant, sinon le premier
            // compte affectable (ou rien quand aucun compte n'est paramétré).
            var autoMatched = IsMobileMoneyMode
                ? AccountingService.MatchTreasuryAccountByOperator(filtered, SelectedMobileMoneyProvider)
                : null;
            // An account matched to the selected mobile money operator comes first, then the first
            // filtered account. The selection is null when no account of that type exists.
            SelectedTreasuryAccount = autoMatched ?? filtered.FirstOrDefault();
            OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
        }

        /// <summary>
        /// Only MontantRecu is set here. The change is recomputed only when UpdatePaymentState next
        /// runs.
        /// </summary>
        [RelayCommand]
        public void ApplyQuickCash(decimal amount)
        {
            RegisterUserActivity();
            MontantRecu = amount;
        }

        /// <summary>
        /// Turning on split payment seeds one line with the current mode, operator and full
        /// TotalTTC, but only if no lines exist yet. The line's LineChanged event is hooked so that
        /// edits to its amount update the balance.
        /// </summary>
        [RelayCommand]
        public void EnableSplitPayment()
        {
            RegisterUserActivity();
            IsSplitPayment = true;
            if (SplitPaymentLines.Count == 0)
            {
                var line = new PosPaymentLine
                {
                    Mode = SelectedPaymentMode,
                    MobileMoneyProvider = SelectedMobileMoneyProvider,
                    Montant = TotalTTC
                };
                line.LineChanged += UpdatePaymentState;
                SplitPaymentLines.Add(line);
            }
            UpdatePaymentState();
        }

        [RelayCommand]
        public void DisableSplitPayment()
        {
            RegisterUserActivity();
            // All split lines are dropped, and the single-mode calculation in UpdatePaymentState
            // applies again.
            IsSplitPayment = false;
            SplitPaymentLines.Clear();
            UpdatePaymentState();
        }

        [RelayCommand]
        public void AddSplitPaymentLine()
        {
            RegisterUserActivity();
            // A new line starts in cash with whatever TotalTTC is not yet covered, and never below
            // zero. With a total of 20,000 and 15,000 already allocated, the new line starts at
            // 5,000.
            var existingTotal = SplitPaymentLines.Sum(l => l.Montant);
            var remainder = Math.Max(0, TotalTTC - existingTotal);
            var line = new PosPaymentLine { Mode = "Espèces", Montant = remainder };
            line.LineChanged += UpdatePaymentState;
            SplitPaymentLines.Add(line);
            UpdatePaymentState();
        }

        [RelayCommand]
        public void RemoveSplitPaymentLine(PosPaymentLine line)
        {
            RegisterUserActivity();
            // A null line is ignored and does not trigger a payment refresh.
            if (line != null)
            {
                SplitPaymentLines.Remove(line);
                UpdatePaymentState();
            }
        }

        /// <summary>
        /// Derives NetAPayer, MontantPaye, MonnaieRendue and ResteAPayer from the totals and the
        /// payment mode, and then raises change notifications for every display and permission that
        /// depends on them.
        /// </summary>
        private void UpdatePaymentState()
        {
            // 0. Arrondi commercial du montant à encaisser en espèces (hors paiement fractionné).
            //    S'applique au seul montant « Net à encaisser », JAMAIS au total TTC comptable,
            //    JAMAIS aux modes électroniques (mobile money / virement / chèque).
            if (!IsSplitPayment && IsCashMode && ActiveCashRoundingStep > 0 && TotalTTC > 0)
            {
                // Compute returns the rounded amount to collect and the rounding difference. Only
                // NetAPayer takes the rounded figure; TotalTTC stays as calculated.
                var (rounded, rounding) = CashRoundingHelper.Compute(TotalTTC, ActiveCashRoundingStep, AppConfig.PosCashRoundingMode);
                ArrondiCommercial = rounding;
                NetAPayer = rounded;
            }
            else
            {
                ArrondiCommercial = 0;
                NetAPayer = TotalTTC;
            }

            // Total prévu du paiement courant (espèces arrondies incluses) : montant réellement attendu.
            var toPay = NetAPayer;

            // In split mode the balance is measured against TotalTTC, since no cash rounding
            // applies there. Change is MontantRecu minus the cash lines only. For example, cash
            // lines totalling 5,000 with 10,000 received give 5,000 of change.
            if (IsSplitPayment)
            {
                var splitSum = SplitPaymentLines.Sum(l => l.Montant);
                MontantPaye = splitSum;
                ResteAPayer = Math.Max(0, TotalTTC - splitSum);
                var cashSum = SplitPaymentLines.Where(l => l.IsCash).Sum(l => l.Montant);
                if (cashSum > 0 && MontantRecu > cashSum)
                    MonnaieRendue = MontantRecu - cashSum;
                else
                    MonnaieRendue = 0;
                ConvertChangeToCustomerCredit = false;
            }
            else if (IsCashMode)
            {
                // In cash mode, if NetAPayer is 12,300 and 15,000 is received, 12,300 is counted
                // as paid, 2,700 is given back as change and nothing remains due. If only 10,000
                // is received, 10,000 is counted as paid and 2,300 remains due.
                if (MontantRecu >= toPay)
                {
                    MontantPaye = toPay;
                    MonnaieRendue = MontantRecu - toPay;
                    ResteAPayer = 0;
                }
                else
                {
                    MontantPaye = MontantRecu;
                    MonnaieRendue = 0;
                    ResteAPayer = Math.Max(0, toPay - MontantRecu);
                }

                // Sans monnaie due, plus de conversion de la monnaie en avoir client.
                if (MonnaieRendue <= 0)
                    ConvertChangeToCustomerCredit = false;
            }
            else
            {
                // Electronic and other modes are treated as paying the full TotalTTC exactly, with
                // no change and no balance left.
                MontantPaye = TotalTTC;
                MonnaieRendue = 0;
                ResteAPayer = 0;
                ConvertChangeToCustomerCredit = false;
            }

            OnPropertyChanged(nameof(HasCommercialRounding));
            OnPropertyChanged(nameof(FormattedArrondiCommercial));
            OnPropertyChanged(nameof(FormattedNetAPayer));
            OnPropertyChanged(nameof(EffectivePayableTTC));
            OnPropertyChanged(nameof(CanConvertChangeToCredit));
            OnPropertyChanged(nameof(ConvertChangeButtonText));
            OnPropertyChanged(nameof(CanValidateSale));
            OnPropertyChanged(nameof(CanPrintReceipt));
            OnPropertyChanged(nameof(CanHoldCart));
            OnPropertyChanged(nameof(FormattedMonnaieRendue));
            OnPropertyChanged(nameof(SplitPaymentRemainingText));
            OnPropertyChanged(nameof(TouchNumpadCurrentValueDisplay));
            OnPropertyChanged(nameof(TouchNumpadTargetLabel));
        }

        /// <summary>
        /// Returns early while a validation or print is in progress or the success screen is shown,
        /// which blocks double submission. The flag is set and its dependent properties are raised
        /// before the await, so the buttons turn off at once; the finally block restores them even
        /// if validation throws.
        /// </summary>
        [RelayCommand]
        public async Task ValidateSaleAsync()
        {
            if (_isValidating || _isPrinting || IsSaleSuccessVisible)
                return;

            _isValidating = true;
            OnPropertyChanged(nameof(CanValidateSale));
            OnPropertyChanged(nameof(CanPrintReceipt));
            OnPropertyChanged(nameof(CanHoldCart));
            try
            {
                await ValidateSaleCoreAsync();
            }
            finally
            {
                _isValidating = false;
                OnPropertyChanged(nameof(CanValidateSale));
                OnPropertyChanged(nameof(CanPrintReceipt));
                OnPropertyChanged(nameof(CanHoldCart));
            }
        }

        /// <summary>
        /// Réduction globale saisie en montant fixe OU en % (ramenée au total
        /// courant) au-delà du plafond vendeur → remise exceptionnelle à faire autoriser
        /// par un responsable.
        /// Les remises manuelles saisies ligne par ligne (hors promotions) sont aussi cumulées.
        /// `effectivePercent` reçoit alors le pourcentage réel atteint (informatif).
        /// </summary>
        public bool ExceedsSellerDiscountLimit(out decimal effectivePercent)
        {
            // The cumulative discount is the manual line discounts (lines without an applied
            // promotion) plus the global-discount share, which is TotalRemise minus all line
            // discounts. That share counts as zero when loyalty points are being redeemed. The
            // result is compared with the limit percentage of the gross TTC.
            var brut = CartLines.Sum(l => l.LineBrutTTC);
            var manualRemise = CartLines.Where(l => !l.HasAppliedPromo).Sum(l => l.LineRemiseTTC);
            var lineRemise = CartLines.Sum(l => l.LineRemiseTTC);
            var globalLoyaltyRemise = UseLoyaltyRedeem ? 0m : Math.Max(0m, TotalRemise - lineRemise);
            var remiseCumulee = manualRemise + globalLoyaltyRemise;
            effectivePercent = brut > 0 ? (remiseCumulee / brut) * 100m : 0m;

            // A percentage global discount above the limit is refused on the entered rate alone,
            // whatever the cart amounts are.
            if (!UseLoyaltyRedeem && GlobalDiscountType == "%" && GlobalDiscountValue > AppConfig.MaxSellerDiscountPercentage)
            {
                effectivePercent = Math.Max(effectivePercent, GlobalDiscountValue);
                return true;
            }

            if (brut <= 0 || remiseCumulee <= 0) return false;
            // If the limit were 10 and the gross total 100,000, up to 10,000 of discount would be
            // allowed; a cumulative 12,000 would exceed it and return true.
            var autorise = Math.Round(brut * (AppConfig.MaxSellerDiscountPercentage / 100m));
            return remiseCumulee > autorise;
        }

        [RelayCommand]
        public void NewSale()
        {
            RegisterUserActivity();
            IsSaleSuccessVisible = false;
            SaleSuccessChangeCredited = false;
            ConvertChangeToCustomerCredit = false;
            PendingExchangeVoucher = null;
            PendingConsignment = null;
            ActiveForeignCurrencyNote = null;
            UseLoyaltyRedeem = false;
            LoyaltyPointsToRedeem = 0;
            ActivePricingTier = "Détail";
            _resumedDraftSaleId = null;
            CartLines.Clear();
            SelectedCartLine = null;
            MontantRecu = 0;
            MonnaieRendue = 0;
            TransactionReference = string.Empty;
            GlobalDiscountValue = 0;
            GlobalDiscountType = "%";
            IsSplitPayment = false;
            SplitPaymentLines.Clear();
            SelectedPaymentMode = "Espèces";
            OnPropertyChanged(nameof(IsCashMode));
            OnPropertyChanged(nameof(IsMobileMoneyMode));
            OnPropertyChanged(nameof(IsBankTransferMode));
            OnPropertyChanged(nameof(IsChequeMode));
            OnPropertyChanged(nameof(IsAutreMode));
            LoadDefaultCustomer();
            OnPropertyChanged(nameof(CustomerDisplayName));
            RecalculateTotals();
            RequestFocusSearchAction?.Invoke();
        }

        [RelayCommand]
        public async Task ReprintReceiptAsync()
        {
            if (_isValidating)
                return;

            // Whether this is a reprint of a completed sale is read before printing, using the
            // same conditions that make PrintCurrentReceiptAsync choose the last sale. Only such
            // reprints are recorded as a TICKET_REPRINT risk event, with the sale total.
            var isCompletedReprint = LastCompletedSale != null && (IsSaleSuccessVisible || CartLines.Count == 0);
            await PrintCurrentReceiptAsync();
            if (isCompletedReprint && LastCompletedSale != null)
            {
                await PosRiskService.RecordEventAsync(ActiveSession?.Id, CurrentSession.CurrentUser, "TICKET_REPRINT",
                    LastCompletedSale.Total, "Réimpression ticket " + LastCompletedSale.NumeroDisplay, null);
            }
        }

        private async Task PrintCurrentReceiptAsync()
        {
            if (_isPrinting)
                return;

            RegisterUserActivity();
            DocumentModel document;
            // The document is chosen by priority. The success screen prints the completed sale. A
            // non-empty cart prints a draft ticket built from the cart after a fresh
            // recalculation. Otherwise the last sale is printed again with the third argument set
            // to true. With nothing to print, the method returns before the printing flag is set.
            if (IsSaleSuccessVisible && LastCompletedSale != null)
            {
                document = DocumentModel.FromSale(LastCompletedSale, "Ticket de caisse", false, null);
            }
            else if (CartLines.Count > 0)
            {
                RecalculateTotals();
                document = PosReceiptService.FromCart(CartLines, SelectedCustomer, CurrentUserName);
            }
            else if (LastCompletedSale != null)
            {
                document = DocumentModel.FromSale(LastCompletedSale, "Ticket de caisse", true, null);
            }
            else
            {
                return;
            }

            // While _isPrinting is set, validating and printing are both blocked. The finally
            // block clears the flag even when printing throws.
            _isPrinting = true;
            OnPropertyChanged(nameof(CanValidateSale));
            OnPropertyChanged(nameof(CanPrintReceipt));
            try
            {
                // A non-null failure is a message. The text to the cashier depends on IsDraft: for
                // a draft ticket it says the cart was not validated, and for a completed sale it
                // warns against validating the sale again.
                var failure = await PosReceiptService.TryPrintAsync(document, PrintDocumentAsync);
                if (failure != null && ShowMessageAsync != null)
                {
                    await ShowMessageAsync.Invoke(
                        (document.IsDraft ? "Le panier n'a pas été validé. " : "La vente est enregistrée. Ne la validez pas à nouveau. ")
                        + "Impression non aboutie : " + failure
                        + "\nVous pouvez relancer l'impression avec « Imprimer ».");
                }
            }
            finally
            {
                _isPrinting = false;
                OnPropertyChanged(nameof(CanValidateSale));
                OnPropertyChanged(nameof(CanPrintReceipt));
            }
        }

        [RelayCommand]
        public async Task HoldCartAsync()
        {
            RegisterUserActivity();
            // An empty cart, a shown success screen or a validation in progress leaves the cart
            // untouched.
            if (CartLines.Count == 0 || IsSaleSuccessVisible || _isValidating)
                return;

            try
            {
                // The cart is cleared only after the draft has been saved. If saving throws, the
                // catch shows the error and the cart stays as it was.
                await HoldCartInternalAsync(null);
                CartLines.Clear();
                SelectedCartLine = null;
                MontantRecu = 0;
                RecalculateTotals();
                if (ShowMessageAsync != null)
                    await ShowMessageAsync.Invoke("Le panier a été mis en attente.");
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync.Invoke("Erreur lors de la mise en attente : " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current cart as a Brouillon sale with nothing paid and returns it, or returns
        /// null when a sale has just been completed or is being validated. A passed context is used
        /// as is and left open; when none is passed, a context is created here and disposed in the
        /// finally block.
        /// </summary>
        public async Task<Sale?> HoldCartInternalAsync(AppDbContext? existingDb = null)
        {
            if (IsSaleSuccessVisible || _isValidating)
                return null;

            var ownedDb = existingDb == null ? new AppDbContext() : null;
            try
            {
                var db = existingDb ?? ownedDb!;
                // Removing the earlier draft and adding the new one happen in one transaction, so
                // the earlier draft is not lost unless the new one is committed.
                await using var transaction = await db.Database.BeginNestableTransactionAsync();

                // Un brouillon repris est remplacé par le nouvel état du panier.
                if (_resumedDraftSaleId is int previousDraftId)
                {
                    // Only a sale still in Brouillon status is removed, together with its lines
                    // and their options. The resumed id is cleared either way, so the next hold
                    // creates a fresh draft.
                    var previousDraft = await db.Sales
                        .Include(s => s.Lines).ThenInclude(l => l.Options)
                        .FirstOrDefaultAsync(s => s.Id == previousDraftId && s.Statut == "Brouillon");
                    if (previousDraft != null)
                        db.Sales.Remove(previousDraft);
                    _resumedDraftSaleId = null;
                }

                var draft = new Sale
                {
                    DateVente = DateTime.Now,
                    CustomerId = SelectedCustomer?.Id,
                    NomClient = SelectedCustomer?.Nom ?? "Client comptant",
                    Total = TotalTTC,
                    TotalHT = SousTotalHT,
                    TotalTVA = TotalTVA,
                    Remise = TotalRemise,
                    MontantPaye = 0,
                    Statut = "Brouillon",
                    ModePaiement = SelectedPaymentMode,
                    VendeurId = CurrentSession.CurrentUser?.Id,
                    CashSessionId = ActiveSession?.Id
                };
                db.Sales.Add(draft);
                // The header is saved first so that draft.Id has a value for the SaleId of the
                // lines added below.
                await db.SaveChangesAsync();

                foreach (var item in CartLines)
                {
                    // A line with serial numbers is split into one line of quantity 1 per serial.
                    // Each line gets the rounded even share of the total line discount, and the
                    // last line takes the rest. For example, 1,000 over 3 serials gives 333, 333
                    // and 334.
                    if (item.TracksSerialNumbers && item.SerialNumbers.Count > 0)
                    {
                        // Une ligne par numéro de série, la remise étant répartie et le reliquat porté par la dernière.
                        var lineDiscount = item.LineRemiseTTC + item.PartRemiseGlobale;
                        var lineCount = item.SerialNumbers.Count;
                        var discountConsumed = 0m;
                        for (var idx = 0; idx < lineCount; idx++)
                        {
                            var sn = item.SerialNumbers[idx];
                            var itemRemise = idx == lineCount - 1
                                ? Math.Max(0m, lineDiscount - discountConsumed)
                                : Math.Round(lineDiscount / lineCount);
                            discountConsumed += itemRemise;
                            var unitTTC = Math.Max(0m, item.PrixUnitaire - itemRemise);
                            // HT is the rounded TTC divided by 1 plus the rate; at 18%, 11,800 TTC
                            // gives 10,000 HT and 1,800 VAT. With a zero rate, HT equals TTC.
                            var unitHT = item.TauxTva > 0 ? Math.Round(unitTTC / (1m + item.TauxTva / 100m)) : unitTTC;
                            var unitTVA = unitTTC - unitHT;

                            db.SaleLines.Add(new SaleLine
                            {
                                SaleId = draft.Id,
                                ProductId = item.ProductId,
                                VariantId = item.VariantId,
                                SerialNumberId = sn.Id,
                                Quantite = 1m,
                                PrixUnitaire = item.PrixUnitaire,
                                CoutUnitaire = item.CoutAchatUnitaire,
                                CoutAchatUnitaire = item.CoutAchatUnitaire,
                                Remise = itemRemise,
                                TauxTva = item.TauxTva,
                                TotalHT = unitHT,
                                TotalTVA = unitTVA,
                                TotalTTC = unitTTC,
                                ProductName = item.ProductName,
                                ProductReference = item.Reference,
                                Options = item.Options.Select((option, index) => new SaleLineOption
                                {
                                    OptionChoiceId = option.ChoiceId,
                                    GroupName = option.GroupName,
                                    ChoiceName = option.ChoiceName,
                                    Supplement = option.Supplement,
                                    SortOrder = index
                                }).ToList()
                            });
                        }
                    }
                    else
                    {
                        // A line without serials keeps its quantity and the net HT, VAT and TTC
                        // already worked out on the cart line. Its discount is the line discount
                        // plus its share of the global discount.
                        var lineModel = new SaleLine
                        {
                            SaleId = draft.Id,
                            ProductId = item.ProductId,
                            VariantId = item.VariantId,
                            Quantite = item.Quantite,
                            PrixUnitaire = item.PrixUnitaire,
                            CoutUnitaire = item.CoutAchatUnitaire,
                            CoutAchatUnitaire = item.CoutAchatUnitaire,
                            Remise = item.LineRemiseTTC + item.PartRemiseGlobale,
                            TauxTva = item.TauxTva,
                            TotalHT = item.NetFinalHT,
                            TotalTVA = item.NetFinalTVA,
                            TotalTTC = item.NetFinalTTC,
                            ProductName = item.ProductName,
                            ProductReference = item.Reference,
                            Options = item.Options.Select((option, index) => new SaleLineOption
                            {
                                OptionChoiceId = option.ChoiceId,
                                GroupName = option.GroupName,
                                ChoiceName = option.ChoiceName,
                                Supplement = option.Supplement,
                                SortOrder = index
                            }).ToList()
                        };
                        db.SaleLines.Add(lineModel);
                    }
                }

                // The autosave snapshot is cleared only after the commit, so a failed save keeps
                // the recoverable cart. The pending-draft count is then refreshed with the same
                // context, and listeners are told that sales data changed.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                PosCartRecoveryService.ClearSnapshot(null);
                await RefreshPendingDraftsCountAsync(db);
                SalesDataChanged?.Invoke();
                return draft;
            }
            finally
            {
                if (ownedDb != null)
                    await ownedDb.DisposeAsync();
            }
        }

        [RelayCommand]
        public async Task ViewPendingDraftsAsync()
        {
            // Resumes the draft chosen in the dialog, if any. The pending-draft count is refreshed
            // even when the dialog is closed without a choice.
            RegisterUserActivity();
            if (ShowPendingDraftsDialogAsync != null)
            {
                var selectedDraft = await ShowPendingDraftsDialogAsync.Invoke();
                if (selectedDraft != null)
                    await ResumeDraftSaleAsync(selectedDraft, null);
                await RefreshPendingDraftsCountAsync(null);
            }
        }
    }
}
