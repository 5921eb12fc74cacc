/*
 * Computes sale totals, records a sale and its side effects in one database transaction, registers
 * later payments against an existing sale, and starts background archiving and printing.
 * CalculateTotals spreads a global discount over the lines and writes each SaleLineInput's net
 * TTC, HT and TVA. ExecuteSaleTransactionAsync takes those filled lines and rechecks them through
 * EnsureSellerDiscountAllowed and EnsureTotalsConsistent before any write. It then runs its
 * checks, inserts the sale, lines, stock movements and payments, posts accounting entries and an
 * outbox record, and commits. RegisterCustomerPaymentAsync repeats this check-then-write pattern
 * for a single payment.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Performance;
using Mon_Gestionnaire_Pro.Services.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mon_Gestionnaire_Pro.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services;

public static class SaleService
{
    /// <summary>
    /// Mutates every input line (PartRemiseGlobale, NetFinalTTC, NetFinalHT, NetFinalTVA) and
    /// returns the aggregated totals. All amounts are rounded to whole units because Math.Round is
    /// called without a digit count. Example at 18 % TVA: line A is 2 × 1500 = 3000 and line B is 1
    /// × 1000 = 1000, with a global 10 % discount. The subtotal is 4000 and the discount is 400. A
    /// gets round(400 × 3000 / 4000) = 300, and B, as the last line, gets the remainder 400 − 300 =
    /// 100. A nets 2700 TTC, round(2700 / 1.18) = 2288 HT and 412 TVA.
    /// </summary>
    public static SaleCalculationResult CalculateTotals(IReadOnlyList<SaleLineInput> lines, decimal globalDiscountValue, string globalDiscountType)
    {
        var result = new SaleCalculationResult();
        // With no lines, the result keeps its default values and no line is touched.
        if (lines.Count == 0) return result;

        // 1. Calculer le sous-total brut TTC des lignes après remises de ligne
        decimal lineSubTotal = 0;
        foreach (var line in lines)
        {
            // The line discount is clamped at zero before rounding, and the net is floored at
            // zero, so a discount larger than the line gives 0 rather than a negative amount.
            var sellingTotalTtc = Math.Round(line.Quantite * line.PrixUnitaireTTC, MidpointRounding.AwayFromZero);
            var lineDiscountTtc = Math.Round(Math.Max(0m, line.RemiseLigneTTC), MidpointRounding.AwayFromZero);
            var lineTotalAfterDiscount = Math.Max(0, sellingTotalTtc - lineDiscountTtc);
            lineSubTotal += lineTotalAfterDiscount;
        }

        // 2. Calculer la remise totale en valeur TTC
        decimal globalDiscountTtc = 0;
        // The global discount is only computed when both the entered value and the subtotal are
        // positive. Any other value type than "%" is treated as a fixed TTC amount.
        if (globalDiscountValue > 0 && lineSubTotal > 0)
        {
            // The fixed amount is capped at the subtotal, but the percentage branch has no cap. A
            // percentage above 100 yields a discount above the subtotal, and the per-line floors
            // at zero then absorb the excess.
            if (globalDiscountType == "%")
                globalDiscountTtc = Math.Round(lineSubTotal * (globalDiscountValue / 100m), MidpointRounding.AwayFromZero);
            else
                globalDiscountTtc = Math.Min(lineSubTotal, Math.Round(globalDiscountValue, MidpointRounding.AwayFromZero));
        }

        // 3. Répartir la remise globale proportionnellement sur le TTC des lignes
        decimal distributedDiscount = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // These three lines recompute the same per-line net as the first loop, so each share
            // below uses the exact base that made up lineSubTotal.
            var sellingTotalTtc = Math.Round(line.Quantite * line.PrixUnitaireTTC, MidpointRounding.AwayFromZero);
            var lineDiscountTtc = Math.Round(Math.Max(0m, line.RemiseLigneTTC), MidpointRounding.AwayFromZero);
            var lineTotalAfterDiscount = Math.Max(0, sellingTotalTtc - lineDiscountTtc);

            if (lineSubTotal > 0 && globalDiscountTtc > 0)
            {
                // The last line takes whatever is left after the rounded shares of the previous
                // lines, so the shares add up exactly to globalDiscountTtc. It is floored at zero
                // in case earlier rounding already overshot. A last line with a zero base can
                // still receive this remainder.
                if (i == lines.Count - 1)
                {
                    // Ajustement sur la dernière ligne pour que le total tombe juste
                    line.PartRemiseGlobale = Math.Max(0, globalDiscountTtc - distributedDiscount);
                }
                else
                {
                    // The share is proportional to the line's weight in the subtotal and is added
                    // to distributedDiscount, which the last line uses to close the gap.
                    line.PartRemiseGlobale = Math.Round(globalDiscountTtc * (lineTotalAfterDiscount / lineSubTotal), MidpointRounding.AwayFromZero);
                    distributedDiscount += line.PartRemiseGlobale;
                }
            }
            else
            {
                line.PartRemiseGlobale = 0;
            }

            // HT is taken back out of the net TTC. The rounded HT is subtracted from TTC to give
            // TVA, so HT + TVA always equals TTC on each line. With a zero or negative rate, HT
            // equals TTC and TVA is zero.
            line.NetFinalTTC = Math.Max(0, lineTotalAfterDiscount - line.PartRemiseGlobale);
            // Le HT déduit du TTC net après remise (par ligne, pour le suivi analytique).
            line.NetFinalHT = line.TauxTva > 0
                ? Math.Round(line.NetFinalTTC / (1m + (line.TauxTva / 100m)), MidpointRounding.AwayFromZero)
                : line.NetFinalTTC;
            line.NetFinalTVA = line.NetFinalTTC - line.NetFinalHT;
        }

        // 4. Calculer les totaux globaux
        result.TotalTTC = lines.Sum(l => l.NetFinalTTC);
        // Because each line satisfies HT + TVA = TTC, these three sums keep that same identity at
        // sale level, which EnsureTotalsConsistent later relies on.
        result.SousTotalHT = lines.Sum(l => l.NetFinalHT);
        result.TotalTVA = lines.Sum(l => l.NetFinalTVA);

        // This sums the raw RemiseLigneTTC as entered, without the rounding and zero clamp applied
        // in the loops, plus each line's global share.
        result.TotalRemise = lines.Sum(l => l.RemiseLigneTTC + l.PartRemiseGlobale);

        // Lines are grouped by TVA rate in ascending order. Rates whose summed TVA is zero or
        // negative are dropped, so an all-exempt sale gives an empty breakdown.
        var breakdown = lines.GroupBy(l => l.TauxTva)
            .OrderBy(g => g.Key)
            .Select(g => new ViewModels.TvaSummaryItem
            {
                Taux = g.Key,
                Montant = g.Sum(l => l.NetFinalTVA)
            })
            .Where(item => item.Montant > 0)
            .ToList();

        result.TvaBreakdown = breakdown;

        return result;
    }

    /// <summary>
    /// Returns what the customer still owes: open amounts on validated invoices plus opening
    /// receivables. It is used by the credit-limit check when a sale is recorded.
    /// </summary>
    public static decimal GetCustomerDueBalance(int customerId, AppDbContext db)
    {
        // Sales in status "Annulée" or "Brouillon" are excluded. Credit notes and their refunds
        // are loaded with each sale, and ResteAPayerNet is then summed in memory over the
        // materialized list.
        var unpaidSales = db.Sales.AsNoTracking()
            .Include(s => s.CreditNotes)
            .ThenInclude(cn => cn.Refunds)
            .Where(s => s.CustomerId == customerId && s.Statut != "Annulée" && s.Statut != "Brouillon")
            .ToList();

        var unpaidAmount = unpaidSales.Sum(s => s.ResteAPayerNet);

        // Les reprises externes (à-nouveaux simplifiés) s'ajoutent aux factures.
        var openingReceivable = OpeningBalanceService.GetReceivables(db, customerId, true)
            .Sum(r => r.Reste);

        // Only the invoice part is floored at zero. The opening receivables are added as returned,
        // so a negative invoice balance cannot cancel them out.
        return Math.Max(0, unpaidAmount) + openingReceivable;
    }

    /// <summary>
    /// Protège l'enregistrement d'une vente : la remise globale d'un vendeur ne peut pas
    /// dépasser le pourcentage maximal autorisé (somme des remises de ligne + remise globale).
    /// </summary>
    public static void EnsureSellerDiscountAllowed(IReadOnlyList<SaleLineInput> lines, decimal maxPercent)
    {
        // Sous-total brut TTC après remises de ligne (base de calcul du pourcentage).
        decimal sellingSubTotalTtc = 0m;
        // The limit is checked per line against that line's gross amount. Math.Ceiling rounds the
        // allowance up to a whole unit. Example at 10 %: a 3 × 1000 = 3000 line allows
        // ceiling(300) = 300, so a line discount of 301 is refused. Lines with a zero or negative
        // gross amount skip the check.
        foreach (var line in lines)
        {
            var sellingTotalTtc = line.Quantite * line.PrixUnitaireTTC;
            if (sellingTotalTtc > 0 && line.RemiseLigneTTC > Math.Ceiling(sellingTotalTtc * maxPercent / 100m))
                throw new UnauthorizedAccessException($"Remise refusée : la remise sur « {line.ProductName} » dépasse la limite autorisée de {maxPercent} % pour les vendeurs.");
            sellingSubTotalTtc += Math.Max(0, sellingTotalTtc - line.RemiseLigneTTC);
        }

        // The global discount is read from PartRemiseGlobale, so CalculateTotals must already have
        // run on these lines. It is compared with the subtotal after line discounts, not with the
        // gross total.
        var globalDiscountTtc = lines.Sum(l => l.PartRemiseGlobale);
        if (globalDiscountTtc > 0 && globalDiscountTtc > Math.Ceiling(sellingSubTotalTtc * maxPercent / 100m))
            throw new UnauthorizedAccessException($"Remise refusée : la remise globale dépasse la limite autorisée de {maxPercent} % pour les vendeurs.");
    }

    /// <summary>
    /// Invoice-level additions carried alongside the lines: delivery conditions, references, cash
    /// discount, transport, packaging, other taxes, advance and commercial rounding. They are
    /// copied onto the Sale and its snapshot, and EnsureTotalsConsistent reads some of them.
    /// Transport TVA defaults to 18 % both here and in ExecuteSaleTransactionAsync.
    /// </summary>
    public sealed class SaleInvoiceExtras
    {
        public string? ConditionsLivraison { get; init; }
        public string? ReferenceBonCommande { get; init; }
        public string? ReferenceBonLivraison { get; init; }
        public decimal TauxEscompte { get; init; }
        public decimal EscompteHT { get; init; }
        public decimal FraisTransportHT { get; init; }
        public decimal TauxTvaTransport { get; init; } = 18m;
        public decimal FraisTransportTVA { get; init; }
        public decimal FraisTransportTTC { get; init; }
        public decimal EmballagesHT { get; init; }
        public bool EmballagesConsignes { get; init; }
        public decimal TauxTvaEmballages { get; init; }
        public decimal EmballagesTVA { get; init; }
        public decimal AutresTaxes { get; init; }
        public decimal AcompteVerse { get; init; }
        public string? MentionExonerationTva { get; init; }
        public decimal ArrondiCommercial { get; init; }
    }

    /// <summary>
    /// Rejects, before any write, a set of amounts that does not add up. All comparisons allow
    /// 0.01. The checks run in this order: negatives, lines plus extra charges equal TTC, HT + TVA
    /// plus AutresTaxes equal TTC, and the amount paid does not exceed payments plus advance.
    /// </summary>
    public static void EnsureTotalsConsistent(
        IReadOnlyList<SaleLineInput> lines,
        IReadOnlyList<SalePaymentInput> payments,
        decimal totalTTC,
        decimal sousTotalHT,
        decimal totalTVA,
        decimal montantPaye,
        SaleInvoiceExtras? extras)
    {
        // Cohérence arithmétique des totaux transmis (tolérance d'un centime).
        var montantRemiseGlobaleEdite = extras?.AutresTaxes ?? 0m;
        // The extra charges on top of the lines are transport TTC, packaging HT and packaging TVA,
        // plus the amount held in montantRemiseGlobaleEdite (AutresTaxes). Example: lines netting
        // 4000 with 500 transport TTC require a totalTTC between 4499.99 and 4500.01.
        var chargesHorsLignes = (extras?.FraisTransportTTC ?? 0m) + (extras?.EmballagesHT ?? 0m) + (extras?.EmballagesTVA ?? 0m) + montantRemiseGlobaleEdite;
        if (lines.Any(l => l.NetFinalTTC < 0) || payments.Any(p => p.Montant < 0) || totalTTC < 0 || montantPaye < 0)
            throw new InvalidOperationException("Montants de la vente invalides : un montant négatif a été transmis.");
        if (Math.Abs(lines.Sum(l => l.NetFinalTTC) + chargesHorsLignes - totalTTC) > 0.01m)
            throw new InvalidOperationException("Montants de la vente incohérents : le total TTC ne correspond pas à la somme des lignes. Recalculez la vente.");
        // AutresTaxes is counted on the HT + TVA side as well, because it belongs to neither
        // figure but is part of TTC.
        if (Math.Abs(sousTotalHT + totalTVA + montantRemiseGlobaleEdite - totalTTC) > 0.01m)
            throw new InvalidOperationException("Montants de la vente incohérents : HT + TVA ne correspond pas au total TTC. Recalculez la vente.");
        // The advance deducted from the invoice counts as payment received, so montantPaye may
        // exceed the payment lines by up to AcompteVerse plus 0.01.
        if (montantPaye > payments.Sum(p => p.Montant) + (extras?.AcompteVerse ?? 0m) + 0.01m)
            throw new InvalidOperationException("Montants de la vente incohérents : le montant payé dépasse les règlements reçus.");
    }

    /// <summary>
    /// Exécute la vente transactionnellement et retourne l'objet Sale inséré.
    /// </summary>
    public static async Task<Sale> ExecuteSaleTransactionAsync(
        IReadOnlyList<SaleLineInput> lines,
        IReadOnlyList<SalePaymentInput> payments,
        Customer? customer,
        DateTime saleDate,
        decimal totalTTC,
        decimal sousTotalHT,
        decimal totalTVA,
        decimal totalRemise,
        decimal montantPaye,
        decimal montantRecu,
        decimal monnaieRendue,
        int? sellerUserId,
        int? cashSessionId,
        bool allowCreditLimitOverride = false,
        AppDbContext? existingDb = null,
        int? deliveryDocumentId = null,
        string? conditionsPaiement = null,
        DateTime? dateEcheance = null,
        SaleInvoiceExtras? extras = null,
        bool discountAuthorizedByAdmin = false)
    {
        // The measurement is disposed when the method exits, so it times the whole call, including
        // failures.
        using var syncPerf = SlowOperationLog.Measure("Validation d'une vente");
        // A private context is created, and disposed on exit, only when the caller does not supply
        // one. A caller-supplied context stays open and remains owned by the caller.
        await using var db = existingDb == null ? new AppDbContext() : null;
        var actualDb = existingDb ?? db!;

        // The transaction is only committed at the end of the method. Any exception thrown before
        // CommitAsync leaves it uncommitted when it is disposed.
        await using var tx = await actualDb.Database.BeginNestableTransactionAsync();

        // Verification de cloture AVANT toute ecriture.
        await AccountingService.EnsureOpenFiscalYearAsync(saleDate, actualDb);
        // Both period checks run before the first write, so a closed year or locked date stops the
        // sale before a number is allocated.
        AccountingService.AssertDateNotLocked(saleDate, actualDb);

        // Verification du statut du vendeur avant toute ecriture.
        if (sellerUserId.HasValue)
        {
            // Only the role and active flag are read. A seller id that matches no user passes both
            // checks below.
            var sellerUser = await actualDb.Users.AsNoTracking()
                .Where(u => u.Id == sellerUserId.Value)
                .Select(u => new { u.Role, u.Actif })
                .FirstOrDefaultAsync();

            if (sellerUser != null && !sellerUser.Actif)
                throw new UnauthorizedAccessException("Votre compte utilisateur est désactivé.");

            // Défense en profondeur : la limite de remise imposée aux vendeurs doit être
            // appliquée au niveau du service, pas seulement dans la logique de l’interface.
            if (sellerUser?.Role == "Vendeur" && !discountAuthorizedByAdmin)
                EnsureSellerDiscountAllowed(lines, AppConfig.MaxSellerDiscountPercentage);
        }

        // Le bon de livraison d’origine doit être rechargé depuis la même transaction : l’état
        // lu par l’interface peut déjà être obsolète quand deux postes facturent le même BL.
        SalesDocument? delivery = null;
        // The delivery note is reloaded with tracking inside this transaction. It can be invoiced
        // only if it exists, is not a draft, is a "Bon de livraison" in status "Livré", and no
        // non-draft document already uses it as its source.
        if (deliveryDocumentId.HasValue)
        {
            delivery = await actualDb.SalesDocuments
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.Id == deliveryDocumentId.Value);

            if (delivery == null
                || delivery.EstBrouillon
                || delivery.TypeDocument != "Bon de livraison"
                || delivery.Statut != "Livré"
                || await actualDb.SalesDocuments.AnyAsync(d =>
                    d.SourceDocumentId == delivery.Id && !d.EstBrouillon))
            {
                throw new InvalidOperationException("Ce bon de livraison ne peut plus être facturé.");
            }

            // Each delivered line's variant is resolved and written back onto the tracked delivery
            // line. The variant key is therefore settled before the comparison below, and is
            // persisted by the next SaveChangesAsync.
            foreach (var deliveryLine in delivery.Lines.Where(l => l.ProductId.HasValue))
            {
                var product = await actualDb.Products.FindAsync(deliveryLine.ProductId!.Value)
                    ?? throw new InvalidOperationException("Un article livré n'existe plus.");
                var variant = await VariantService.ResolveAsync(actualDb, product, deliveryLine.VariantId);
                deliveryLine.VariantId = variant.Id;
            }

            // The invoice must match the delivery exactly per (product, variant): same set of keys
            // and the same total quantity for each. Example: a delivery of 2 + 3 of the same
            // article is matched by a single invoice line of 5. Delivery lines without a product
            // are ignored.
            var deliveredByKey = delivery.Lines
                .Where(l => l.ProductId.HasValue)
                .GroupBy(l => (l.ProductId, l.VariantId))
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
            var invoicedByKey = lines.GroupBy(l => ((int?)l.ProductId, l.VariantId))
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
            if (deliveredByKey.Count != invoicedByKey.Count ||
                deliveredByKey.Any(g => !invoicedByKey.TryGetValue(g.Key, out var q) || q != g.Value))
            {
                throw new InvalidOperationException("La facture doit reprendre exactement les articles livrés.");
            }
        }

        // PRÉ-VÉRIFICATIONS STOCK
        var invoiceByArticle = new Dictionary<(int productId, int variantId), decimal>();
        foreach (var l in lines)
        {
            var prodInDb = await actualDb.Products.FindAsync(l.ProductId);
            if (prodInDb != null && !prodInDb.CanBeSold)
                throw new InvalidOperationException($"L'article « {l.ProductName} » n'est pas proposé à la vente (case « Peut être vendu » décochée).");
            // A product that cannot be found is reported as insufficient stock with 0 available.
            if (prodInDb == null)
                throw new InvalidOperationException($"Stock insuffisant pour « {l.ProductName} ». Disponible : 0.");
            if (l.Quantite <= 0)
                throw new InvalidOperationException($"La quantité de « {l.ProductName} » doit être supérieure à zéro.");

            // Le nombre de décimales de l'unité est appliqué à la création ET non seulement à l'édition.
            if (Qty.ExceedsDecimals(l.Quantite, prodInDb.TracksSerialNumbers ? 0 : prodInDb.DecimalesQuantite))
                throw new InvalidOperationException(Qty.DecimalsError(l.ProductName, prodInDb.UniteMesure, prodInDb.DecimalesQuantite));

            var variantInDb = await VariantService.ResolveAsync(actualDb, prodInDb, l.VariantId);
            if (prodInDb.HasVariants && variantInDb.IsArchived)
                throw new InvalidOperationException($"La variante « {variantInDb.FullName(prodInDb)} » est archivée : elle n'est plus proposée à la vente.");
            var available = VariantService.Available(prodInDb, variantInDb);
            var key = (prodInDb.Id, variantInDb.Id);
            invoiceByArticle[key] = (invoiceByArticle.GetValueOrDefault(key)) + l.Quantite;
            // Facturation d'un bon de livraison : le stock est déjà sorti à la livraison,
            // le contrôle ne s'applique qu'à une facture directe (delivery == null).
            if (delivery == null && prodInDb.IsStocked && available < invoiceByArticle[key])
                throw new InvalidOperationException($"Stock insuffisant pour « {l.ProductName} ». Disponible : {Qty.Format(available)}.");

            // Serials are only checked on direct invoices. For a delivery note, the stock left at
            // delivery time.
            if (prodInDb.TracksSerialNumbers && delivery == null)
            {
                var requiredCount = (int)l.Quantite;
                // SerialIds is rebuilt from the selected serials without duplicates, so choosing
                // the same serial twice lowers the count and fails the exact-count check.
                l.SerialIds = l.SerialNumbers.Select(s => s.Id).Distinct().ToList();
                if (l.SerialIds.Count != requiredCount)
                    throw new InvalidOperationException($"Sélectionnez exactement {requiredCount} numéro(s) de série distinct(s) pour « {l.ProductName} ».");

                // Only serials still "En stock" count. When the product has variants, the serials
                // must also belong to the resolved variant.
                var availableCount = await actualDb.SerialNumbers.CountAsync(s =>
                    l.SerialIds.Contains(s.Id)
                    && s.Statut == "En stock"
                    && (!prodInDb.HasVariants || s.VariantId == variantInDb.Id));
                if (availableCount != l.SerialIds.Count)
                    throw new InvalidOperationException($"Certains numéros de série sélectionnés pour « {l.ProductName} » ne sont plus disponibles en stock.");
            }
        }

        // Options and consumption needs are prepared per input line before any write. The write
        // loop reuses them from these dictionaries instead of validating again.
        var lineOptionsByLine = new Dictionary<SaleLineInput, List<SaleLineOption>>();
        var lineNeeds = new Dictionary<SaleLineInput, List<ConsumptionNeed>>();
        foreach (var l in lines)
        {
            var product = await actualDb.Products.FindAsync(l.ProductId);
            if (product == null) continue;
            lineOptionsByLine[l] = await OptionService.ValidateSaleOptionsAsync(actualDb, product, l.Options);
            lineNeeds[l] = await ConsumptionService.NeedsAsync(actualDb, product, lineOptionsByLine[l].Where(o => o.OptionChoiceId.HasValue)
                .Select(o => o.OptionChoiceId!.Value));
        }

        // The availability check is called only when at least one line has consumption needs. It
        // receives, for each such line, its name, its needs and its quantity.
        if (lineNeeds.Values.Any(n => n.Count > 0))
        {
            await ConsumptionService.CheckAvailabilityAsync(actualDb, lines
                .Where(l => lineNeeds.ContainsKey(l) && lineNeeds[l].Count > 0)
                .Select(l => (l.ProductName, lineNeeds[l], l.Quantite)));
        }

        // Contrôle de cohérence arithmétique des montants transmis avant toute écriture.
        EnsureTotalsConsistent(lines, payments, totalTTC, sousTotalHT, totalTVA, montantPaye, extras);

        // Un acompte ne vaut que s'il a bien été encaissé en caisse et est encore non utilisé.
        var advanceApplied = extras?.AcompteVerse ?? 0m;
        // An advance can only be deducted for an identified, non-cash customer, and only up to the
        // advance balance already collected and unused, plus 0.01.
        if (advanceApplied > 0)
        {
            if (customer == null || customer.IsClientComptant)
                throw new InvalidOperationException("Un acompte ne peut être déduit que sur la facture d'un client identifié.");

            var advanceBalance = await AccountingService.GetCustomerAdvanceBalanceAsync(actualDb, customer.Id);
            const decimal advanceTolerance = 0.01m;
            if (advanceApplied > advanceBalance + advanceTolerance)
                throw new InvalidOperationException(
                    $"Acompte non couvert : {customer.Nom} n'a que {AppConfig.FormatAmount(advanceBalance)} d'acompte encaissé et non utilisé. " +
                    "Encaissez d'abord l'acompte en caisse (motif « Acompte client »), puis déduisez-le de la facture.");
        }

        // Arrondi commercial à l'unité ; le total facturé ne peut pas être négatif.
        var effectiveArrondiCommercial = Math.Round(extras?.ArrondiCommercial ?? 0m);
        // The rounding adjusts the amount due, not the stored Total. Example: totalTTC 10000 with
        // −2 rounding and 5000 paid gives 9998 invoiced and 4998 remaining.
        var finalInvoiceTotal = Math.Max(0m, totalTTC + effectiveArrondiCommercial);
        var restantNet = Math.Max(0, finalInvoiceTotal - montantPaye);

        // Any unpaid remainder requires a real customer. The credit ceiling is read from the
        // database rather than from the passed object, and a ceiling of 0 disables the limit
        // check.
        if (restantNet > 0)
        {
            if (customer == null || customer.IsClientComptant)
                throw new InvalidOperationException("Un « Client comptant » doit régler l'intégralité de la vente.");

            var cust = await actualDb.Customers.FindAsync(customer.Id);
            var limite = cust?.PlafondCredit ?? 0;
            if (limite > 0 && !allowCreditLimitOverride)
            {
                // Example: a ceiling of 100000, a current balance of 80000 and 25000 left on this
                // sale project to 105000, which throws. The caller can bypass this with
                // allowCreditLimitOverride.
                var soldeActuel = GetCustomerDueBalance(customer.Id, actualDb);
                var projection = soldeActuel + restantNet;

                if (projection > limite)
                {
                    throw new CreditLimitExceededException(customer.Nom, projection, limite);
                }
            }

            // Bloqué crédit : refuser si le client a des échéances échues.
            if (AppConfig.BlockCreditWhenOverdue && !allowCreditLimitOverride)
            {
                // When the setting is enabled, any overdue amount beyond the tolerance days blocks
                // credit, unless the override flag is set.
                var (montantEnRetard, joursMax) = await CustomerDueDateService.GetCustomerOverdueAsync(actualDb, customer.Id, AppConfig.OverdueToleranceDays);
                if (montantEnRetard > 0)
                    throw new CustomerOverdueException(customer.Nom, montantEnRetard, joursMax);
            }
        }

        // The number is allocated inside the transaction for the sale's year, after every refusal
        // check above.
        var numeroVente = AppDbContext.AllocateNextInvoiceNumber(actualDb, saleDate.Year);

        // Origine réelle du document : poste et utilisateur capturés à chaque vente.
        var origin = DocumentNumberingService.CaptureOrigin(actualDb, sellerUserId);

        // Déterminer le statut final AVANT la signature fiscale
        var statut = montantPaye < finalInvoiceTotal ? "Partiellement payée" : "Payée";
        // A single payment gives its own mode and several give "Mixte". With no payments, a
        // positive total is "À crédit" and a zero total is "Espèces".
        var modePaiement = payments.Count == 1 ? payments[0].Mode : (payments.Count > 1 ? "Mixte" : (totalTTC > 0 ? "À crédit" : "Espèces"));

        // Capture de l'état au moment de l'émission pour préserver l'historique même si le client change.
        var snapshot = DocumentSnapshot.CaptureCurrent("Facture", customer);
        snapshot.ConditionsPaiement = conditionsPaiement;
        // The due-date calculation is told the invoice is paid in full whenever the status is not
        // "Partiellement payée".
        var echeance = CustomerDueDateService.ComputeDueDate(saleDate, dateEcheance, customer, paidInFull: !statut.Equals("Partiellement payée", StringComparison.OrdinalIgnoreCase));
        snapshot.DateEcheance = echeance;

        if (extras != null)
        {
            snapshot.ConditionsLivraison = extras.ConditionsLivraison;
            snapshot.ReferenceBonCommande = extras.ReferenceBonCommande;
            // An explicit delivery reference in the extras takes precedence over the delivery
            // note's number. Without extras, the delivery number alone is used.
            snapshot.ReferenceBonLivraison = extras.ReferenceBonLivraison ?? delivery?.Numero;
            snapshot.MentionExonerationTva = extras.MentionExonerationTva;
        }
        else if (delivery != null)
            snapshot.ReferenceBonLivraison = delivery.Numero;

        // Total stores totalTTC without the commercial rounding, which is kept separately in
        // ArrondiCommercial. A null customer is recorded under the name "Client comptant".
        var sale = new Sale
        {
            SaleUid = Guid.NewGuid().ToString("D"),
            Numero = numeroVente,
            DateVente = saleDate,
            DateEcheance = echeance,
            CustomerId = customer?.Id,
            NomClient = customer != null ? customer.Nom : "Client comptant",
            Total = totalTTC,
            TotalHT = sousTotalHT,
            TotalTVA = totalTVA,
            Remise = totalRemise,
            ArrondiCommercial = effectiveArrondiCommercial,
            MontantPaye = montantPaye,

            ConditionsLivraison = extras?.ConditionsLivraison,
            ReferenceBonCommande = extras?.ReferenceBonCommande,
            ReferenceBonLivraison = extras?.ReferenceBonLivraison ?? delivery?.Numero,
            TauxEscompte = extras?.TauxEscompte ?? 0m,
            EscompteHT = extras?.EscompteHT ?? 0m,
            FraisTransportHT = extras?.FraisTransportHT ?? 0m,
            TauxTvaTransport = extras?.TauxTvaTransport ?? 18m,
            FraisTransportTVA = extras?.FraisTransportTVA ?? 0m,
            FraisTransportTTC = extras?.FraisTransportTTC ?? 0m,
            EmballagesHT = extras?.EmballagesHT ?? 0m,
            EmballagesConsignes = extras?.EmballagesConsignes ?? false,
            TauxTvaEmballages = extras?.TauxTvaEmballages ?? 0m,
            EmballagesTVA = extras?.EmballagesTVA ?? 0m,
            AutresTaxes = extras?.AutresTaxes ?? 0m,
            AcompteVerse = extras?.AcompteVerse ?? 0m,
            MentionExonerationTva = extras?.MentionExonerationTva,

            Statut = statut,
            ModePaiement = modePaiement,
            MontantRecu = montantRecu,
            MonnaieRendue = monnaieRendue,
            VendeurId = sellerUserId,
            CashSessionId = cashSessionId,
            OriginDeviceCode = origin.DeviceCode,
            OriginDeviceId = origin.DeviceId,
            OriginDeviceName = origin.DeviceName,
            CreatedByUserId = origin.UserId,
            CreatedByUserName = origin.UserName,
            CreatedAtUtc = origin.CreatedAtUtc,
            DocumentSnapshotJson = snapshot.ToJson()
        };

        // Signature fiscale : la vente est marquée en attente, la certification intervient après le commit.
        Fiscal.FiscalCertificationService.MarkPending(sale);
        // The sale is marked for fiscal certification before being added, so the pending marker is
        // part of the same insert.
        actualDb.Sales.Add(sale);

        // This first save assigns sale.Id, which the sale lines, stock movements and payments
        // below reference.
        await actualDb.SaveChangesAsync();

        // Holds the delivery stock movements already attached during this call, so two invoice
        // lines for the same article take different movements.
        var linkedDeliveryMovements = new HashSet<int>();
        foreach (var l in lines)
        {
            var product = await actualDb.Products.FindAsync(l.ProductId);
            if (product == null) continue;

            var variant = await VariantService.ResolveAsync(actualDb, product, l.VariantId);
            var lineProductName = product.HasVariants
                ? VariantService.LineName(product, variant)
                : l.ProductName;
            var lineProductReference = product.HasVariants ? variant.Reference : l.Reference;
            // For products with variants, the purchase cost is taken from the variant and
            // overrides the cost on the input line.
            if (product.HasVariants)
                l.CoutAchatUnitaire = variant.PrixAchat;

            var lineOptions = lineOptionsByLine.TryGetValue(l, out var selectedOptions)
                ? selectedOptions
                : new List<SaleLineOption>();
            var lineNeedList = lineNeeds.TryGetValue(l, out var preparedNeeds)
                ? preparedNeeds
                : new List<ConsumptionNeed>();
            // For a product that is not stocked and is consumed through a "Composition", its own
            // cost is zeroed. Its cost then comes only from what ConsumptionService consumes.
            var linkedArticleCost = product.IsStocked
                || !lineNeedList.Any(n => n.Source == "Composition")
                ? l.CoutAchatUnitaire : 0m;
            var saleLines = new List<SaleLine>();

            // A serial-tracked line becomes one sale line per serial, each with quantity 1 and
            // per-unit amounts rounded to cents. Example: 1000 net over 3 units gives 333.33 each,
            // which adds up to 999.99.
            if (product.TracksSerialNumbers && l.SerialNumbers.Count > 0)
            {
                foreach (var serial in l.SerialNumbers)
                {
                    var serialSaleLine = new SaleLine
                    {
                        SaleId = sale.Id,
                        ProductId = l.ProductId,
                        SerialNumberId = serial.Id,
                        Quantite = 1,
                        PrixUnitaire = l.PrixUnitaireTTC,
                        CoutUnitaire = l.CoutAchatUnitaire,
                        CoutAchatUnitaire = l.CoutAchatUnitaire,
                        Remise = Math.Round((l.RemiseLigneTTC + l.PartRemiseGlobale) / l.Quantite, 2),
                        TauxTva = l.TauxTva,
                        TotalHT = Math.Round(l.NetFinalHT / l.Quantite, 2),
                        TotalTVA = Math.Round(l.NetFinalTVA / l.Quantite, 2),
                        TotalTTC = Math.Round(l.NetFinalTTC / l.Quantite, 2),
                        ProductName = lineProductName,
                        ProductReference = lineProductReference,
                        VariantId = variant.Id
                    };
                    actualDb.SaleLines.Add(serialSaleLine);
                    saleLines.Add(serialSaleLine);

                    // Each sold serial is switched to "Vendu" with the sale date in the same
                    // transaction.
                    var serialInDb = await actualDb.SerialNumbers.FindAsync(serial.Id);
                    if (serialInDb != null)
                    {
                        serialInDb.Statut = "Vendu";
                        serialInDb.DateVente = sale.DateVente;
                    }
                }
            }
            else
            {
                var saleLine = new SaleLine
                {
                    SaleId = sale.Id,
                    ProductId = l.ProductId,
                    Quantite = l.Quantite,
                    PrixUnitaire = l.PrixUnitaireTTC,
                    CoutUnitaire = l.CoutAchatUnitaire,
                    CoutAchatUnitaire = l.CoutAchatUnitaire,
                    Remise = l.RemiseLigneTTC + l.PartRemiseGlobale,
                    TauxTva = l.TauxTva,
                    // Snapshot HT déduit du TTC net après remise (pas de PU HT saisi historique).
                    TotalHT = l.NetFinalHT,
                    TotalTVA = l.NetFinalTVA,
                    TotalTTC = l.NetFinalTTC,
                    ProductName = lineProductName,
                    ProductReference = lineProductReference,
                    VariantId = variant.Id
                };
                actualDb.SaleLines.Add(saleLine);
                saleLines.Add(saleLine);
            }

            foreach (var saleLine in saleLines)
            {
                // New option entities are created for each sale line, so serial-split lines each
                // get their own copy of the options.
                foreach (var option in lineOptions)
                {
                    saleLine.Options.Add(new SaleLineOption
                    {
                        OptionChoiceId = option.OptionChoiceId,
                        GroupName = option.GroupName,
                        ChoiceName = option.ChoiceName,
                        Supplement = option.Supplement,
                        SortOrder = option.SortOrder
                    });
                }

                if (lineNeedList.Count == 0) continue;
                // Consumption runs per sale line for that line's quantity. The resulting cost
                // replaces both cost fields, on top of the article's own cost kept above.
                var consumptionCost = await ConsumptionService.ConsumeAsync(
                    actualDb, sale, saleLine, lineNeedList, saleLine.Quantite, sellerUserId);
                saleLine.CoutUnitaire = linkedArticleCost + consumptionCost;
                saleLine.CoutAchatUnitaire = linkedArticleCost + consumptionCost;
            }

            if (product.IsStocked)
            {
                // An invoiced delivery does not reduce stock again. The earliest movement from
                // that delivery for this article and variant is reused instead, skipping movements
                // already attached here and those whose lots already point to a sale line.
                if (delivery != null)
                {
                    // Le mouvement de stock du BL facturé est réimputé à la ligne de vente :
                    // on retient le premier mouvement du bon non encore rattaché pour cet article et cette variante.
                    var linkedMovement = await actualDb.StockMovements
                        .OrderBy(m => m.Id)
                        .FirstOrDefaultAsync(m =>
                            m.SourceId == delivery.Id
                            && m.SourceNumero == delivery.Numero
                            && !linkedDeliveryMovements.Contains(m.Id)
                            && m.ProductId == product.Id
                            && m.VariantId == variant.Id
                            && !actualDb.StockMovementLots.Any(a =>
                                a.StockMovementId == m.Id && a.SaleLineId != null));
                    if (linkedMovement != null)
                    {
                        linkedDeliveryMovements.Add(linkedMovement.Id);
                        // Lots are reassigned to the sale line only when the input line produced a
                        // single sale line. With a serial split, the movement is still marked as
                        // used, but its lots are left as they are.
                        if (saleLines.Count == 1)
                        {
                            var deliveryLots = await actualDb.StockMovementLots
                                .Where(a => a.StockMovementId == linkedMovement.Id)
                                .ToListAsync();
                            foreach (var deliveryLot in deliveryLots)
                                deliveryLot.SaleLine = saleLines[0];
                        }
                    }
                }
                else
                {
                    // On a direct invoice, the variant quantity is lowered and a negative "Vente"
                    // movement is recorded. That movement is tied to the sale line only when there
                    // is exactly one.
                    VariantService.AddQuantity(product, variant, -l.Quantite);
                    // Mouvement de stock enregistré via StockMovementService.
                    StockMovementService.Record(actualDb, product, -l.Quantite, "Vente", $"Vente facture {sale.Numero} ({sale.ClientAffiche})", "Sale", sale.Id, sale.Numero, userId: sellerUserId, date: sale.DateVente, unitCost: null, variant: variant,
                        saleLine: saleLines.Count == 1 ? saleLines[0] : null);
                }
            }
        }

        foreach (var payment in payments)
        {
            // Zero amounts are skipped, and negative amounts were already rejected by
            // EnsureTotalsConsistent.
            if (payment.Montant <= 0) continue;

            var resolvedCreditNoteId = payment.CreditNoteId;
            var referenceImmatriculation = string.IsNullOrWhiteSpace(payment.Reference) ? null : payment.Reference.Trim();

            // A credit-note payment is looked up by id when one is given, otherwise by its number
            // compared case-insensitively against the reference.
            if (string.Equals(payment.Mode, "Avoir client", StringComparison.OrdinalIgnoreCase))
            {
                CreditNote? creditNote = null;

                if (resolvedCreditNoteId.HasValue)
                {
                    creditNote = await actualDb.CreditNotes.FirstOrDefaultAsync(c => c.Id == resolvedCreditNoteId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(referenceImmatriculation))
                {
                    var refLower = referenceImmatriculation.ToLowerInvariant();
                    creditNote = await actualDb.CreditNotes
                        .FirstOrDefaultAsync(c => c.Numero.ToLower() == refLower);
                }

                if (creditNote == null)
                    throw new InvalidOperationException($"Avoir / bon d'achat introuvable ({referenceImmatriculation ?? "référence manquante"}).");

                // A credit note tied to a customer can only be used on a sale for that same
                // identified customer. A credit note with no customer can be used on any sale.
                if (creditNote.CustomerId.HasValue && (customer == null || customer.IsClientComptant || creditNote.CustomerId.Value != customer.Id))
                    throw new InvalidOperationException($"L'avoir / bon d'achat {creditNote.NumeroDisplay} appartient à un autre client et ne peut pas être imputé sur cette vente.");

                // The amount may exceed the available balance by at most 0.01. The used amount is
                // then increased, and the payment's reference is replaced by the credit note's
                // display number.
                if (payment.Montant > creditNote.SoldeDisponible + 0.01m)
                    throw new InvalidOperationException($"Le montant imputé ({AppConfig.FormatAmount(payment.Montant)}) dépasse le solde disponible de l'avoir {creditNote.NumeroDisplay} ({creditNote.FormattedSoldeDisponible}).");

                creditNote.MontantUtilise += payment.Montant;
                resolvedCreditNoteId = creditNote.Id;
                referenceImmatriculation = creditNote.NumeroDisplay;

                // The audit entry is written through the same context, so it goes in with this
                // transaction.
                AuditService.Log("Ventes", "CREDIT_NOTE_REDEEMED", $"Avoir {creditNote.NumeroDisplay} imputé à hauteur de {AppConfig.FormatAmount(payment.Montant)} sur la facture {sale.Numero}", "CreditNote", creditNote.Id.ToString(), context: actualDb);
            }

            var paymentRecord = new Payment
            {
                SaleId = sale.Id,
                Mode = payment.Mode,
                Montant = payment.Montant,
                Reference = referenceImmatriculation,
                Date = sale.DateVente,
                UserId = sellerUserId,
                CashSessionId = cashSessionId,
                TreasuryAccountId = payment.TreasuryAccountId,
                CreditNoteId = resolvedCreditNoteId,
                Notes = payment.Notes
            };
            actualDb.Payments.Add(paymentRecord);
        }

        // Ecritures EN DERNIER : si une verification echoue (exercice ferme, periode verrouillee, journaux obligatoires absents, etc.),
        // la transaction rollback et aucun paiement/stock n est reste ecrit.
        await actualDb.SaveChangesAsync();
        await AccountingService.PostSaleEntryAsync(sale, actualDb, sellerUserId, source: "Vente");

        // Payments are reloaded by sale id so that each one gets its own accounting entry after
        // the sale entry.
        var newPayments = await actualDb.Payments.Where(p => p.SaleId == sale.Id).ToListAsync();
        foreach (var p in newPayments)
            await AccountingService.PostPaymentEntryAsync(p, customer, sale.Numero, actualDb, sellerUserId, source: "Paiement");

        await actualDb.SaveChangesAsync();
        // The outbox payload is passed as a factory, and the record is written before the commit,
        // so it goes in with the sale.
        await CloudOutbox.RecordAsync(actualDb, "sale.completed",
            () => CloudPayloads.SaleCompletedAsync(actualDb, sale.Id),
            sale.DateVente);
        // After the commit, the sale and everything written above are stored together.
        await tx.CommitAsync();

        LoggerService.Log("VENTES", $"Vente validée {sale.Numero} ({AppConfig.FormatAmount(sale.Total)}) par utilisateur #{sellerUserId ?? 0}.");
        // Archiving, catalog sync and the fiscal kick run only when the context reports no open
        // transaction after the commit. When one is still open, these steps are not started here.
        if (actualDb.Database.CurrentTransaction == null)
        {
            QueueArchive(sale);
            CloudSync.RequestCatalogSync();
            if (sale.FiscalStatut != null) Fiscal.FiscalCertificationService.Kick();
        }
        return sale;
    }

    /// <summary>
    /// Archives the validated invoice on a background task without waiting. Failures are logged and
    /// never reach the caller.
    /// </summary>
    internal static void QueueArchive(Sale sale)
    {
        _ = Task.Run(async () =>
        {
            try { await DocumentArchiveService.ArchiveValidatedDocumentAsync(DocumentModel.FromSale(sale, "Facture")); }
            catch (Exception ex) { LoggerService.LogException(ex, "SaleService.ArchiveValidatedDocument"); }
        });
    }

    /// <summary>
    /// Prints the sale as a "Ticket de caisse" on a background task, preferring direct printing.
    /// Errors are only logged, so the caller gets no result or exception.
    /// </summary>
    public static void PrintReceiptDirectOrOpen(Sale sale)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await PrintService.PrintAsync(
                    DocumentModel.FromSale(sale, "Ticket de caisse"),
                    null,
                    null,
                    preferDirectPrint: true);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SaleService.PrintReceiptDirectOrOpen");
            }
        });
    }

    /// <summary>
    /// Same pattern as the receipt, with the "Bon de préparation" layout.
    /// </summary>
    public static void PrintPreparationTicketDirectOrOpen(Sale sale)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await PrintService.PrintAsync(
                    DocumentModel.FromSale(sale, "Bon de préparation"),
                    null,
                    null,
                    preferDirectPrint: true);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SaleService.PrintPreparationTicketDirectOrOpen");
            }
        });
    }

    /// <summary>
    /// Sends a file to the printer, and opens it with the default application when direct printing
    /// cannot be confirmed.
    /// </summary>
    private static void PrintFileDirectOrOpen(string tempReceiptPath)
    {
        bool printedDirectly = false;

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Verbe "print" : impression via l'application associée au fichier.
                var psi = new ProcessStartInfo
                {
                    FileName = tempReceiptPath,
                    Verb = "print",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };

                // On Windows, success only means the shell returned a process. Whether the job
                // actually printed is not checked.
                using var printProcess = Process.Start(psi);
                printedDirectly = printProcess != null;
            }
            else
            {
                // Linux/macOs via CUPS (lp est la commande standard sur Linux)
                var psi = new ProcessStartInfo
                {
                    FileName = "lp",
                    ArgumentList = { tempReceiptPath },
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var printProcess = Process.Start(psi);
                // If lp is still running after 3 seconds, reading ExitCode throws
                // InvalidOperationException. The catch below then falls back to opening the file.
                printProcess?.WaitForExit(3000); // Attendre max 3s la soumission à lp
                printedDirectly = printProcess?.ExitCode == 0;
            }
        }
        catch (Exception ex)
        {
            LoggerService.Log("IMPRESSION", "Impression directe non disponible : " + ex.Message + ". Ouverture du fichier PDF.");
            printedDirectly = false;
        }

        // Ouvrir le PDF en fenêtre si l'impression directe a échoué
        if (!printedDirectly)
        {
            try
            {
                // Any failure to open the file is logged and not rethrown, so this method never
                // throws.
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempReceiptPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SaleService");
            }
        }
    }

    /// <summary>
    /// Records one payment against an existing validated sale, updates its paid amount and status,
    /// posts the accounting entry and commits. Nothing is written if any check fails.
    /// </summary>
    public static async Task<Payment> RegisterCustomerPaymentAsync(
        AppDbContext db,
        int saleId,
        decimal montant,
        string mode,
        string? reference,
        DateTime date,
        int? userId,
        int? treasuryAccountId = null)
    {
        if (montant <= 0)
            throw new InvalidOperationException("Le montant du règlement doit être supérieur à zéro.");

        // The transaction is not in a using statement. It is disposed in the finally block, and
        // CommitAsync is only reached on success.
        var tx = await db.Database.BeginNestableTransactionAsync();

        try
        {
            // Here the locked-date check runs before the fiscal-year check, which is the reverse
            // of the order in ExecuteSaleTransactionAsync.
            AccountingService.AssertDateNotLocked(date, db);
            await AccountingService.EnsureOpenFiscalYearAsync(date, db);

            // The payment is attached to the active cash session when there is one. Otherwise
            // CashSessionId stays null.
            var openSession = await CashRegisterService.ResolveActiveSessionAsync(db);

            var sale = await db.Sales
                .Include(s => s.Payments)
                .Include(s => s.CreditNotes)
                .ThenInclude(cn => cn.Refunds)
                .FirstOrDefaultAsync(s => s.Id == saleId)
                ?? throw new InvalidOperationException("Vente introuvable.");

            if (sale.Statut == "Annulée")
                throw new InvalidOperationException($"La vente {sale.NumeroDisplay} est annulée et ne peut pas être encaissée.");
            if (sale.Statut == "Brouillon")
                throw new InvalidOperationException($"La vente {sale.NumeroDisplay} est encore en brouillon et doit être validée avant encaissement.");

            // Même calcul que les tickets client : le reste à payer effectif est recalculé ;
            // on refuse le surplus au lieu d'écrire un règlement qui dépasserait le dû.
            var (effectivePaid, _, remainingBefore) = CustomerPaymentService.ComputeEffectiveRemaining(sale);

            // A remaining amount of 0.009 or less counts as fully paid and blocks any new payment.
            if (remainingBefore <= 0.009m)
                throw new InvalidOperationException(
                    $"La facture {sale.NumeroDisplay} est déjà entièrement réglée (reste à payer : 0 {AppConfig.Currency}).");

            // Overpayment is allowed up to 0.01. Example: with 5000 remaining, 5000.01 passes and
            // 5000.02 is refused.
            if (montant > remainingBefore + 0.01m)
                throw new InvalidOperationException(
                    $"Le règlement ({montant:N0} {AppConfig.Currency}) dépasse le reste à payer ({remainingBefore:N0} {AppConfig.Currency}) de la vente {sale.NumeroDisplay}.");

            // Lookup client AVANT le commit du paiement : un Payment orphelin (sans écriture
            // comptable) ne doit jamais survivre à un commit partiel.
            var customer = sale.CustomerId.HasValue
                ? await db.Customers.FindAsync(sale.CustomerId.Value)
                : null;

            var payment = new Payment
            {
                SaleId = sale.Id,
                Mode = mode,
                Montant = montant,
                Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
                Date = date,
                UserId = userId,
                CashSessionId = openSession?.Id,
                TreasuryAccountId = treasuryAccountId
            };
            db.Payments.Add(payment);

            // MontantPaye is rebuilt from the recomputed effective paid amount plus this payment,
            // not from the previously stored value plus this payment.
            sale.MontantPaye = effectivePaid + montant;
            var newRemaining = Math.Max(0, remainingBefore - montant);
            sale.Statut = newRemaining <= 0.009m ? "Payée" : "Partiellement payée";

            // Le document source stocke une capture historique du numéro de facture.
            // Le synchroniser ici permet aux registres de ventes/cumuls de refléter l'état
            // réel sans dépendre uniquement de la jointure avec Sale.
            var salesDocument = await db.SalesDocuments
                .FirstOrDefaultAsync(d => d.Numero == sale.Numero && d.TypeDocument == "Facture de vente");
            // The matching "Facture de vente" document, found by number, mirrors the new status.
            // If none matches, nothing is changed.
            if (salesDocument != null)
            {
                salesDocument.Statut = sale.Statut;
                salesDocument.DerniereModification = DateTime.Now;
            }

            // The payment is saved first, so the expected-cash recalculation below counts it.
            await db.SaveChangesAsync();

            if (openSession != null)
            {
                openSession.EspecesAttendues = CashRegisterService.ComputeExpectedCash(openSession.Id, db);
                await db.SaveChangesAsync();
            }

            // A sale without a number is posted under the reference "FAC-INCONNU".
            await AccountingService.PostPaymentEntryAsync(payment, customer, sale.Numero ?? "FAC-INCONNU", db, userId, source: "Paiement");

            await db.SaveChangesAsync();
            // The outbox record is written before the commit, so it goes in with the payment.
            await CloudOutbox.RecordAsync(db, "customer_payment.received",
                () => CloudPayloads.CustomerPaymentAsync(db, [payment.Id]),
                date);
            await tx.CommitAsync();

            // Session listeners are notified only after the commit, and only when a cash session
            // was involved.
            if (openSession != null)
                CashRegisterService.NotifySessionChanged();

            return payment;
        }
        finally { await tx.DisposeAsync(); }
    }
}
