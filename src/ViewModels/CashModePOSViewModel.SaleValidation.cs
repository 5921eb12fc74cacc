/*
 * Validates a point-of-sale sale, records it, then runs the follow-up steps after the invoice
 * exists. Up to the transaction call, a failed check shows a message through the optional
 * ShowMessageAsync callback, or ends on a refused admin or confirmation dialog, and returns before
 * anything is written. The flow is: cart, session and payment-input checks, then the seller
 * discount cap and a below-cost price guard, then conversion of cart and payment lines into input
 * objects and a duplicate payment-reference check. SaleService.ExecuteSaleTransactionAsync then
 * runs in a retry loop that can add expired-lot or credit-limit overrides. Follow-up steps (draft
 * cleanup, preparation ticket, change-to-credit, deposits, loyalty) mostly log their own failures,
 * after which the view model's per-sale state is reset and the receipt printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Views;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CashModePOSViewModel : ViewModelBase
    {
        /// <summary>
        /// The checks run in a fixed order and each one ends the method on failure, so the first
        /// failing rule is the one the cashier sees. Every UI callback (ShowMessageAsync,
        /// ConfirmAsync, ShowAdminAuthorizationDialogAsync, PromptReasonAsync) is null-checked, and
        /// what a null callback means differs from check to check.
        /// </summary>
        private async Task ValidateSaleCoreAsync()
        {
            RegisterUserActivity();
            // An empty cart is refused before any payment rule is looked at.
            if (CartLines.Count == 0)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Le panier est vide.");
                return;
            }

            // The open-session rule applies only when the configuration requires it. Otherwise a
            // sale can be recorded with IsCashSessionOpen false.
            if (AppConfig.RequireOpenSessionToSell && !IsCashSessionOpen)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("La caisse est fermée. Veuillez ouvrir une session de caisse avant d'enregistrer une vente.");
                return;
            }

            // With no customer selected, the sale follows the walk-in « Client comptant » rules,
            // which are stricter about payment coverage.
            bool isCompteComptant = SelectedCustomer == null || SelectedCustomer.IsClientComptant;

            // Split payment takes priority over the single-mode checks, even when cash mode is
            // also active.
            if (IsSplitPayment)
            {
                if (SplitPaymentLines.Count == 0)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Veuillez ajouter au moins une ligne de paiement.");
                    return;
                }
                // Only a walk-in customer must be fully covered by the summed payments. For a
                // named customer, MontantPaye below TotalTTC passes this check.
                if (isCompteComptant && MontantPaye < TotalTTC)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Pour un « Client comptant », l'ensemble des paiements doit couvrir l'intégralité du total TTC.");
                    return;
                }
                // Only the first line that needs a reference and lacks one is reported, so several
                // missing references come up one at a time.
                var missingRef = SplitPaymentLines.FirstOrDefault(l => l.RequiresRef && string.IsNullOrWhiteSpace(l.Reference));
                if (missingRef != null)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync($"La référence est obligatoire pour le mode {missingRef.Mode}.");
                    return;
                }
                // Example: a 5000 cash line plus a 3000 non-cash line gives cashPlanned 5000. With
                // MontantRecu at 4000, a walk-in sale stops here, while a named customer's sale
                // goes on.
                decimal cashPlanned = SplitPaymentLines.Where(l => l.IsCash).Sum(l => l.Montant);
                // Le contrôle des espèces reçues ne s'applique qu'au « Client comptant ».
                if (cashPlanned > 0 && isCompteComptant && MontantRecu < cashPlanned)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Le montant reçu en espèces est inférieur au montant prévu en espèces.");
                    return;
                }
            }
            else if (IsCashMode)
            {
                // Pour un « Client comptant », le montant reçu espèces doit couvrir le
                // net RÉELLEMENT à payer (remise incluse) — jamais d'acceptation silencieusement négative.
                decimal netÀPayer = EffectivePayableTTC;
                // The check uses EffectivePayableTTC, the net after discount, not TotalTTC.
                if (isCompteComptant && MontantRecu < netÀPayer)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Pour un « Client comptant », le montant reçu en espèces doit couvrir l'intégralité du net à payer.");
                    return;
                }
                // A named customer may hand over less than the net, but not nothing when something
                // is due. With a net of 10000, 2000 received passes and 0 received is refused.
                if (netÀPayer > 0 && MontantRecu <= 0)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Veuillez saisir le montant reçu en espèces.");
                    return;
                }
            }
            else
            {
                // Any single non-cash mode needs a transaction reference.
                if (string.IsNullOrWhiteSpace(TransactionReference))
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync($"La référence de transaction ({SelectedPaymentMode}) est obligatoire.");
                    return;
                }
            }

            // VAL-01 : plafond de remise vendeur avec déblocage admin.
            var currentUser = CurrentSession.CurrentUser;
            // The role is compared as the exact string "Vendeur". With no current user, isSeller
            // is false, so the discount cap is skipped and the below-cost guard takes the
            // non-seller confirmation path.
            bool isSeller = currentUser?.Role == "Vendeur";
            bool authorizedByAdmin = false;
            // The dialog returns the authorizing admin user, or null on cancel. Without a dialog
            // callback the sale is dropped with no message.
            if (isSeller && ExceedsSellerDiscountLimit(out decimal discountPercent))
            {
                if (ShowAdminAuthorizationDialogAsync == null) return;
                var adminUser = await ShowAdminAuthorizationDialogAsync(
                    $"Remise de {discountPercent:N1}% ({AppConfig.FormatAmount(TotalRemise)}) supérieure au plafond vendeur de {AppConfig.MaxSellerDiscountPercentage:G29}%");
                if (adminUser == null) return;
                authorizedByAdmin = true;
            }
            else if (isSeller && (UseLoyaltyRedeem || CartLines.Any(l => l.HasAppliedPromo)))
            {
                // Loyalty redemption or a promo line sets the same flag for a seller without any
                // dialog. This is reached only when the cap check above did not fire.
                authorizedByAdmin = true;
            }

            // Garde prix HT < coût d'achat, avant tout effet.
            foreach (var item in CartLines)
            {
                // The TTC unit price is turned back into HT and rounded to a whole number.
                // Example: 1180 at 18% gives 1180 / 1.18 = 1000, which is then compared with
                // CoutAchatUnitaire. A rate of 0 uses the price as is. Each below-cost line is
                // handled separately, so a seller may face several admin dialogs.
                decimal priceHT = item.TauxTva > 0 ? Math.Round(item.PrixUnitaire / (1 + (item.TauxTva / 100m))) : item.PrixUnitaire;
                if (priceHT < item.CoutAchatUnitaire)
                {
                    if (isSeller)
                    {
                        if (ShowAdminAuthorizationDialogAsync == null) return;
                        var adminUser = await ShowAdminAuthorizationDialogAsync(
                            $"Prix de vente HT ({AppConfig.FormatAmount(priceHT)}) inférieur au coût d'achat pour « {item.ProductName} »");
                        if (adminUser == null) return;
                    }
                    else
                    {
                        // For non-sellers a null ConfirmAsync lets the sale go on without any
                        // prompt.
                        if (ConfirmAsync != null && !await ConfirmAsync($"Avertissement : Le prix HT de « {item.ProductName} » est inférieur à son coût d'achat. Continuer ?")) return;
                    }
                }
            }

            // Everything from building the inputs through the follow-up steps sits in this try.
            // Any exception not handled inside ends in the generic error message at the bottom.
            try
            {
                // The cart is copied into SaleLineInput objects, including each line's global
                // discount share and net TTC/HT/TVA figures, so the service receives amounts
                // already worked out here.
                var cartLinesData = CartLines.Select(l => new SaleLineInput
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
                    SerialNumbers = l.SerialNumbers,
                    PartRemiseGlobale = l.PartRemiseGlobale,
                    NetFinalTTC = l.NetFinalTTC,
                    NetFinalHT = l.NetFinalHT,
                    NetFinalTVA = l.NetFinalTVA
                }).ToList();

                List<SalePaymentInput> splitPays;
                if (IsSplitPayment)
                {
                    // Each split line keeps its effective mode, its credit-note id, and a trimmed
                    // reference, or null when the reference is blank.
                    splitPays = SplitPaymentLines.Select(l => new SalePaymentInput
                    {
                        Mode = l.EffectiveMode,
                        Montant = l.Montant,
                        Reference = !string.IsNullOrWhiteSpace(l.Reference) ? l.Reference.Trim() : null,
                        CreditNoteId = l.CreditNoteId
                    }).ToList();
                }
                else
                {
                    // Mobile money adds the chosen provider in parentheses after the mode text.
                    // The treasury account is only set outside cash mode, and the foreign-currency
                    // note only in cash mode.
                    string paymentMode = IsMobileMoneyMode ? $"{SelectedPaymentMode} ({SelectedMobileMoneyProvider})" : SelectedPaymentMode;
                    splitPays = new List<SalePaymentInput>
                    {
                        new SalePaymentInput
                        {
                            Mode = paymentMode,
                            Montant = MontantPaye,
                            Reference = !string.IsNullOrWhiteSpace(TransactionReference) ? TransactionReference.Trim() : null,
                            TreasuryAccountId = IsCashMode ? null : SelectedTreasuryAccount?.Id,
                            Notes = IsCashMode && HasForeignCurrencyNote ? ActiveForeignCurrencyNote : null
                        }
                    };
                }

                // Keys are "mode|normalized reference" compared ordinally, to catch the same
                // reference entered twice within this one payment.
                var duplicateCheckSeen = new HashSet<string>(StringComparer.Ordinal);

                // Contrôle de doublon de référence avant enregistrement (avertissement,
                // dérogation admin tracée pour un vendeur, simple confirmation pour un admin).
                foreach (var p in splitPays)
                {
                    // Blank references, cash payments and credit-note payments are not checked for
                    // duplicates. The mode names are compared ignoring case.
                    if (string.IsNullOrWhiteSpace(p.Reference) || string.Equals(p.Mode, "Espèces", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Mode, "Avoir client", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string normRef = CashRegisterService.NormalizePaymentReference(p.Reference);
                    // The in-payment duplicate check needs at least 3 normalized characters. The
                    // database lookup below runs whatever the length.
                    if (normRef.Length >= 3 && !duplicateCheckSeen.Add($"{p.Mode}|{normRef}"))
                    {
                        if (ShowMessageAsync != null) await ShowMessageAsync($"La référence « {p.Reference} » est saisie deux fois dans le même règlement ({p.Mode}).");
                        return;
                    }
                    // The resumed draft is excluded so that its own stored payments are not
                    // reported as duplicates.
                    var dup = await CashRegisterService.FindDuplicatePaymentReferenceAsync(p.Mode, p.Reference,
                        excludeSaleId: _resumedDraftSaleId);
                    if (dup == null) continue;
                    string dupMsg = $"Référence « {p.Reference} » ({p.Mode}) déjà utilisée le {dup.SaleDate:dd/MM/yyyy à HH:mm} sur la vente {dup.SaleNumero} ({AppConfig.FormatAmount(dup.Amount)}).";
                    // A risk event and an audit entry are written before any decision, so even
                    // attempts that are later abandoned leave a trace.
                    await PosRiskService.RecordEventAsync(ActiveSession?.Id, currentUser, "DUPLICATE_REF_ATTEMPT", p.Montant, dupMsg);
                    AuditService.Log("Caisse", "DUPLICATE_PAYMENT_REF", dupMsg, "Sale", dup.SaleId.ToString(), null, currentUser);

                    // A seller needs an admin, and the override is recorded under the admin's
                    // identity. For a non-seller a null ConfirmAsync refuses the payment, unlike
                    // the below-cost guard, where a null callback lets the sale go on.
                    if (isSeller)
                    {
                        if (ShowAdminAuthorizationDialogAsync == null)
                        {
                            if (ShowMessageAsync != null) await ShowMessageAsync($"Paiement refusé — doublon détecté.\n\n{dupMsg}\n\nVérifiez la réception réelle du paiement ou demandez une autorisation administrateur.");
                            return;
                        }
                        var adminDup = await ShowAdminAuthorizationDialogAsync($"Doublon de référence détecté : {dupMsg}");
                        if (adminDup == null) return;
                        await PosRiskService.RecordEventAsync(ActiveSession?.Id, adminDup, "SENSITIVE_OVERRIDE", p.Montant, $"Dérogation doublon réf. : {p.Reference}");
                    }
                    else
                    {
                        if (ConfirmAsync == null || !await ConfirmAsync($"Alerte doublon de référence Mobile Money / règlement !\n\n{dupMsg}\n\nConfirmez-vous malgré tout l'encaissement ?")) return;
                        await PosRiskService.RecordEventAsync(ActiveSession?.Id, currentUser, "SENSITIVE_OVERRIDE", p.Montant, $"Confirmation admin doublon réf. : {p.Reference}");
                    }
                }

                // Monnaie rendue convertie en crédit client (client identifié, espèces seules).
                bool changeToCredit = ConvertChangeToCustomerCredit && IsCashMode && !IsSplitPayment
                    && MonnaieRendue > 0 && ActiveSession != null && SelectedCustomer != null && !SelectedCustomer.IsClientComptant;
                // When change is turned into credit, it is taken out of the change reported to the
                // sale. Example: MonnaieRendue 1500 gives changeAmount 1500 and rawMonnaieRendue
                // 0.
                decimal changeAmount = changeToCredit ? MonnaieRendue : 0m;
                decimal rawMonnaieRendue = changeToCredit ? 0m : MonnaieRendue;

                // Extras are only sent when there is a rounding adjustment or a pending packaging
                // deposit. Packaging VAT is always sent as 0.
                SaleService.SaleInvoiceExtras? invoiceExtras = (ArrondiCommercial != 0 || HasPendingConsignment)
                    ? new SaleService.SaleInvoiceExtras
                    {
                        ArrondiCommercial = ArrondiCommercial,
                        EmballagesConsignes = HasPendingConsignment,
                        EmballagesHT = PendingConsignmentAmount,
                        TauxTvaEmballages = 0,
                        EmballagesTVA = 0
                    }
                    : null;

                // Both override flags start off and are only turned on by the catch blocks below.
                // Once set, they stay set for every later attempt in the loop.
                bool forceCreditLimit = false;
                string? forceReason = null; // dérogation « lot périmé »

                Sale? sale;
                // The loop ends only by break after a successful transaction or by return. A
                // handled exception either sets an override and tries again, or ends the method.
                while (true)
                {
                    try
                    {
                        // A null resource in using is allowed. The expired-lot allowance is scoped
                        // to this one call and released right after it.
                        using (forceReason != null ? LotService.AllowExpired(forceReason, CurrentSession.CurrentUser) : null)
                        {
                        // Outside cash mode, the received amount sent is MontantPaye. The sale
                        // date is the local DateTime.Now.
                        sale = await SaleService.ExecuteSaleTransactionAsync(
                            cartLinesData,
                            splitPays,
                            SelectedCustomer,
                            DateTime.Now,
                            TotalTTC,
                            SousTotalHT,
                            TotalTVA,
                            TotalRemise,
                            MontantPaye,
                            IsCashMode ? MontantRecu : MontantPaye,
                            rawMonnaieRendue,
                            currentUser?.Id,
                            ActiveSession?.Id,
                            allowCreditLimitOverride: forceCreditLimit,
                            extras: invoiceExtras,
                            discountAuthorizedByAdmin: authorizedByAdmin);
                        }
                        break;
                    }
                    catch (ExpiredLotException expiredEx)
                    {
                        // Lot périmé : confirmation d'un simple avertissement, sinon dérogation
                        // administrateur avec motif obligatoire.
                        var expiredUser = CurrentSession.CurrentUser;
                        // For a warning, a plain confirmation is enough. A fixed reason is then
                        // recorded and the transaction retried.
                        if (expiredEx.IsWarning)
                        {
                            if (ConfirmAsync == null || !await ConfirmAsync(expiredEx.Message)) return;
                            forceReason = "Vente confirmée par le vendeur malgré l'avertissement « lot périmé »";
                            continue;
                        }
                        // A blocking expired-lot error can only be overridden by an admin with a
                        // reason prompt available. Anyone else gets a refusal.
                        if (expiredUser?.IsAdmin != true || PromptReasonAsync == null)
                        {
                            if (ShowMessageAsync != null) await ShowMessageAsync($"Vente refusée : {expiredEx.Message}");
                            return;
                        }
                        var reason = await PromptReasonAsync(expiredEx.Message +
                            "\n\nEn tant qu'administrateur, vous pouvez passer outre : indiquez le motif (obligatoire, inscrit au journal d'audit).");
                        if (string.IsNullOrWhiteSpace(reason)) return;
                        // The reason carries the admin's name and the trimmed text. The catch then
                        // falls through to the next loop pass.
                        forceReason = $"Dérogation de l'administrateur {expiredUser.Nom} : {reason.Trim()}";
                    }
                    catch (CreditLimitExceededException creditEx)
                    {
                        // Plafond de crédit client dépassé.
                        //  - vendeur  → vente refusée ;
                        //  - admin    → avertissement + confirmation de la vente à crédit.
                        if (currentUser?.IsAdmin == true && ConfirmAsync != null)
                        {
                            // Only an admin with ConfirmAsync available can allow the overrun. A
                            // refusal here drops the sale.
                            if (!await ConfirmAsync($"Avertissement : {creditEx.Message}\n\nEn tant qu'administrateur, souhaitez-vous autoriser cette vente à crédit ?")) return;
                            // The new balance is logged with N0 formatting and a fixed FCFA label.
                            LoggerService.Log("Audit", $"Dépassement de plafond de crédit autorisé par l'administrateur {currentUser.Nom} pour le client {SelectedCustomer?.Nom} (Nouveau solde : {creditEx.NouveauSolde:N0} FCFA)");
                            forceCreditLimit = true;
                            continue;
                        }
                        if (ShowMessageAsync != null) await ShowMessageAsync($"Vente refusée : {creditEx.Message}");
                        return;
                    }
                }

                // The id is cleared first so it is never used again by the duplicate-reference
                // exclusion.
                if (_resumedDraftSaleId is int completedDraftId)
                {
                    _resumedDraftSaleId = null;
                    // Suppression du brouillon repris, désormais facturé.
                    try
                    {
                        await using var cDb = new AppDbContext();
                        // Lines and their options are loaded with the draft, and it is only
                        // removed if it still has the "Brouillon" status. A failure is logged and
                        // not shown, because the sale is already recorded.
                        var draftRow = await cDb.Sales.Include(s => s.Lines).ThenInclude(l => l.Options)
                            .FirstOrDefaultAsync(s => s.Id == completedDraftId && s.Statut == "Brouillon");
                        if (draftRow != null)
                        {
                            cDb.Sales.Remove(draftRow);
                            await cDb.SaveChangesAsync();
                            SalesDataChanged?.Invoke();
                        }
                    }
                    catch (Exception cex) { LoggerService.LogException(cex, "CashModePOS.CleanupResumedDraft"); }
                }

                if (AppConfig.PrintPreparationTicket)
                {
                    // The preparation ticket prints on a thread-pool task that is not awaited, so
                    // the receipt and the UI do not wait for it. The idle timer is armed only
                    // after a successful print.
                    _ = Task.Run(() =>
                    {
                        bool printed = PrinterService.PrintPreparationTicket(sale);
                        if (printed && PreparationIdleService.ShortIdleSeconds > 0)
                        {
                            PreparationIdleService.Shared.Arm(TimeSpan.FromSeconds(PreparationIdleService.ShortIdleSeconds));
                        }
                    });
                }

                // The change is recorded as an "Entree" cash movement of type "Acompte client",
                // linked to the customer and to the invoice number.
                if (changeToCredit && changeAmount > 0 && currentUser != null && ActiveSession != null && SelectedCustomer != null)
                {
                    try
                    {
                        await CashRegisterService.AddMovementAsync(
                            ActiveSession.Id,
                            currentUser.Id,
                            "Entree",
                            changeAmount,
                            "Acompte client",
                            $"Monnaie convertie en crédit client (Facture {sale.NumeroDisplay})",
                            null,
                            customerId: SelectedCustomer.Id);
                    }
                    catch (Exception ex)
                    {
                        LoggerService.LogException(ex, "CashModePOS.ConvertChangeToCredit");
                        if (ShowMessageAsync != null)
                        {
                            await ShowMessageAsync($"Vente {sale.NumeroDisplay} enregistrée, mais la mise en crédit de {AppConfig.FormatAmount(changeAmount)} a échoué : {ex.Message}");
                        }
                        // If this fails, the success screen shows the amount as change to hand
                        // back instead of credited. SaleSuccessMonnaieRendue then takes
                        // MonnaieRendue, which is the same amount.
                        changeToCredit = false;
                    }
                }

                // Consignes d'emballages : non bloquant, comme le reste du post-traitement.
                if (HasPendingConsignment && PendingConsignment != null)
                {
                    try
                    {
                        // The deposit is tied to the new sale id. Failures are logged only.
                        await Mon_Gestionnaire_Pro.Services.Pos.PackagingDepositService.RecordConsignmentAsync(
                            sale.Id, ActiveSession?.Id, SelectedCustomer, PendingConsignment.ItemLabel,
                            PendingConsignment.Quantity, PendingConsignment.UnitDeposit);
                    }
                    catch (Exception cex) { LoggerService.LogException(cex, "CashModePOS.RecordConsignment"); }
                }

                // TICK-C : gains fidélité de cette vente (best-effort, post-facturation).
                LastSaleLoyaltyPointsEarned = 0;
                // The balance starts at the customer's current points. Only named customers with a
                // positive Id redeem or earn points.
                LastSaleLoyaltyPointsBalance = SelectedCustomer?.LoyaltyPoints ?? 0;
                if (SelectedCustomer != null && !SelectedCustomer.IsClientComptant && SelectedCustomer.Id > 0)
                {
                    try
                    {
                        if (UseLoyaltyRedeem && LoyaltyPointsToRedeem > 0)
                        {
                            await Mon_Gestionnaire_Pro.Services.Pos.LoyaltyService.RedeemPointsForSaleAsync(
                                SelectedCustomer.Id, sale.Id, LoyaltyPointsToRedeem);
                            // The local balance is lowered to match the redemption and clamped at
                            // zero.
                            SelectedCustomer.LoyaltyPoints = Math.Max(0, SelectedCustomer.LoyaltyPoints - LoyaltyPointsToRedeem);
                        }
                        if (AppConfig.LoyaltyEnabled)
                        {
                            // Points are earned on the sale's NetAPayer, and the returned count is
                            // added to the local balance.
                            LastSaleLoyaltyPointsEarned = await Mon_Gestionnaire_Pro.Services.Pos.LoyaltyService.AwardPointsForSaleAsync(
                                SelectedCustomer.Id, sale.Id, sale.NetAPayer);
                            SelectedCustomer.LoyaltyPoints += LastSaleLoyaltyPointsEarned;
                        }
                        LastSaleLoyaltyPointsBalance = SelectedCustomer.LoyaltyPoints;
                    }
                    catch (Exception fex) { LoggerService.LogException(fex, "CashModePOS.Loyalty"); }
                }

                // The success overlay data is set, then the per-sale options are reset so the next
                // sale starts clean.
                LastCompletedSale = sale;
                SaleSuccessInvoiceNumber = sale.NumeroDisplay;
                SaleSuccessChangeCredited = changeToCredit;
                SaleSuccessMonnaieRendue = changeToCredit ? changeAmount : MonnaieRendue;
                OnPropertyChanged(nameof(FormattedSaleSuccessMonnaieRendue));
                ConvertChangeToCustomerCredit = false;
                PendingConsignment = null;
                ActiveForeignCurrencyNote = null;
                UseLoyaltyRedeem = false;
                LoyaltyPointsToRedeem = 0;
                NotifyLoyaltyState();
                IsSaleSuccessVisible = true;
                // The cart recovery snapshot is cleared only after the sale is recorded.
                PosCartRecoveryService.ClearSnapshot();

                // A failing subscriber is only logged, so it cannot reach the outer catch and
                // report an already recorded sale as failed.
                try { SaleCompleted?.Invoke(sale); } catch (Exception ex) { LoggerService.LogException(ex, "CashModePOS.SaleCompleted"); }

                await PrintCurrentReceiptAsync();

                try
                {
                    // Refresh failures are logged only. The sale and receipt are already done.
                    await RefreshSessionStateAsync();
                    await FilterProductsAsync();
                }
                catch (Exception ex) { LoggerService.LogException(ex, "CashModePOS.RefreshAfterSale"); }
            }
            catch (Exception ex)
            {
                // Messages starting with "Période verrouillée" are shown unchanged. Any other
                // message gets the generic recording-error prefix.
                if (ShowMessageAsync != null)
                {
                    string msg = ex.Message.StartsWith("Période verrouillée")
                        ? ex.Message
                        : $"Erreur lors de l'enregistrement de la vente : {ex.Message}";
                    await ShowMessageAsync(msg);
                }
            }
        }
    }
}
