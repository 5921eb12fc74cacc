using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Réapprovisionnement par <b>coût moyen pondéré</b> (PUMP) : chaque entrée recalcule le coût
/// moyen de la ligne stockée à partir du stock disponible et du prix d'achat saisi.
/// </summary>
public static class StockService
{
    /// <summary>
    /// Anomalie détectée sur un prix d'achat de réapprovisionnement, ou <c>null</c> s'il est
    /// cohérent. Deux cas : un prix trop éloigné du coût moyen actuel, ou, sans coût moyen
    /// connu, un prix au-dessus du prix de vente.
    /// Un administrateur peut passer outre : c'est un garde-fou de saisie, pas une
    /// restriction de la formule du PUMP.
    /// </summary>
    public static string? EntryPriceAnomaly(Product product, ProductVariant? variant, decimal prixAchatUnitaire)
    {
        decimal prixActuel = (variant != null && product.HasVariants) ? variant.PrixAchat : product.PrixAchat;
        // A current cost of zero has no meaningful gap, so the check falls back to the sale price;
        // the branch also avoids dividing by zero.
        if (prixActuel > 0)
        {
            // Gap as a percentage of the current cost: buying at 130 against a cost of 100 gives
            // +30 %.
            decimal ecart = (prixAchatUnitaire - prixActuel) / prixActuel * 100m;
            return Math.Abs(ecart) > AppConfig.MaxEntryPriceGapPercent
                ? $"Le prix d'achat saisi ({AppConfig.FormatAmount(prixAchatUnitaire)}) s'écarte de {(ecart > 0 ? "+" : "−")}{Math.Abs(ecart):0} % " +
                  $"du coût moyen actuel ({AppConfig.FormatAmount(prixActuel)}), au-delà de l'écart admis ({AppConfig.MaxEntryPriceGapPercent:0.##} %)."
                : null;
        }
        // The sale price check runs only when no average cost is known; a zero sale price disables
        // it.
        decimal prixVente = (variant != null && product.HasVariants) ? variant.EffectivePrice(product) : product.Price;
        return prixVente > 0 && prixAchatUnitaire > prixVente
            ? $"Le prix d'achat saisi ({AppConfig.FormatAmount(prixAchatUnitaire)}) dépasse le prix de vente ({AppConfig.FormatAmount(prixVente)})."
            : null;
    }

    /// <summary>
    /// Records a restock at the entered unit cost and folds it into the weighted average cost of
    /// the targeted line. Without existingDb, a context is created here and disposed at the end;
    /// with it, the caller keeps ownership.
    /// </summary>
    public static void EnregistrerEntreeStock(
        int productId,
        decimal quantiteEntree,
        decimal prixAchatUnitaire,
        string? motif = null,
        AppDbContext? existingDb = null,
        int? userId = null,
        int? variantId = null,
        IReadOnlyList<LotPick>? lots = null,
        IReadOnlyList<string>? serialNumbers = null,
        int? autoriseParUserId = null)
    {
        if (quantiteEntree <= 0)
            throw new ArgumentException("La quantité entrée doit être supérieure à zéro.");
        if (prixAchatUnitaire < 0)
            throw new ArgumentException("Le prix d'achat ne peut pas être négatif.");

        // Coût nul refusé : une entrée gratuite ferait baisser le coût moyen de tout le stock.
        if (prixAchatUnitaire == 0)
            throw new ArgumentException(
                "Le prix d'achat doit être supérieur à zéro : une entrée sans coût ferait baisser " +
                "le coût moyen de tout le stock. Pour un article retrouvé ou offert, utilisez " +
                "« Ajuster le stock ».");

        using (AppDbContext? db = existingDb == null ? new AppDbContext() : null)
        {
            var context = existingDb ?? db!;

            // L'utilisateur transmis prime ; à défaut, celui de la session en cours.
            int? resolvedUserId = userId ?? CurrentSession.CurrentUser?.Id;
            var user = resolvedUserId.HasValue ? context.Users.Find(resolvedUserId.Value) : null;
            if (user == null || !user.Actif || !user.CanEnterStock)
                throw new UnauthorizedAccessException(
                    "Votre profil ne vous autorise pas à enregistrer une entrée de stock.");

            Product? product = context.Products.Find(productId);
            if (product == null)
                throw new InvalidOperationException("Produit introuvable.");

            // Un article non stocké n'a pas de stock à entrer.
            if (!product.IsStocked)
                throw new InvalidOperationException(
                    $"« {product.Name} » n'est pas un article stocké : il n'a ni stock ni mouvement.");

            // Ligne ciblée : la variante ou le produit nu.
            ProductVariant variant = VariantService.Resolve(context, product, variantId);
            string articleName = VariantService.LineName(product, variant);

            // Plus petite unité du produit : une entrée plus fine est refusée, pas arrondie.
            if (Qty.ExceedsDecimals(quantiteEntree, product.QuantityDecimals))
                throw new InvalidOperationException(
                    Qty.DecimalsError(articleName, product.UniteMesure, product.QuantityDecimals));

            // Numéros de série : un par unité pour un produit suivi, aucun sinon.
            var cleanedSerials = (serialNumbers ?? Array.Empty<string>())
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (product.TracksSerialNumbers)
            {
                // Since the count must equal the quantity, a fractional quantity can never pass
                // for a serial-tracked product.
                if (cleanedSerials.Count != quantiteEntree)
                    throw new InvalidOperationException(
                        $"« {articleName} » est suivi par numéro de série : " +
                        $"{Qty.Format(quantiteEntree)} numéro(s) attendu(s), {cleanedSerials.Count} saisi(s).");
                // The duplicate check within the entry ignores case, like the check against stored
                // serials below.
                var doublon = cleanedSerials.GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(g => g.Count() > 1);
                if (doublon != null)
                    throw new InvalidOperationException(
                        $"Le numéro de série « {doublon.Key} » est saisi plusieurs fois.");
                // Unicité 1 n° = 1 enregistrement ; sur SQLite la comparaison reste sensible à
                // la casse, le contrôle compare donc en minuscules.
                var lowered = cleanedSerials.Select(s => s.ToLower()).ToList();
                // The lowercased comparison is translated into the query, so matching runs on the
                // database side regardless of the column's collation.
                var deja = context.SerialNumbers.Where(s => lowered.Contains(s.Numero.ToLower()))
                    .Select(s => s.Numero).ToList();
                if (deja.Count > 0)
                    throw new InvalidOperationException(
                        $"Numéro(s) de série déjà enregistré(s) : {string.Join(", ", deja)}.");
            }
            else if (cleanedSerials.Count > 0)
            {
                throw new InvalidOperationException(
                    $"« {articleName} » n'est pas suivi par numéro de série.");
            }

            User? autorisateur = null;
            string? anomalie = EntryPriceAnomaly(product, variant, prixAchatUnitaire);
            // Administrators entering stock themselves skip the authorization step; only non-admin
            // users need a designated approver.
            if (anomalie != null && !user.IsAdmin)
            {
                // Coût hors bornes : seul un administrateur actif, désigné, peut valider.
                autorisateur = autoriseParUserId.HasValue ? context.Users.Find(autoriseParUserId.Value) : null;
                if (autorisateur == null || !autorisateur.IsAdmin || !autorisateur.Actif)
                {
                    // Only a named but ineligible approver is logged; a missing approver just
                    // raises the exception so the caller can ask for one.
                    if (autorisateur != null)
                        LoggerService.Log("STOCK", $"Autorisation refusée pour une entrée de « {product.Name} » demandée par {user.Nom} (#{user.Id}) : {autorisateur.Nom} n'est pas un administrateur actif.");
                    throw new StockAdjustmentAuthorizationRequiredException(anomalie);
                }
                LoggerService.Log("STOCK", $"Autorisation accordée par {autorisateur.Nom} (#{autorisateur.Id}) pour une entrée de « {product.Name} » demandée par {user.Nom} (#{user.Id}). {anomalie}");
            }

            // Le PUMP est calculé sur la ligne ciblée (variante ou produit nu).
            decimal stockActuel = VariantService.Available(product, variant);
            decimal costPriceActuel = VariantService.Cost(product, variant);

            decimal nouveauCostPrice;
            // With no stock on hand, or negative stock, the old cost carries no weight, so the
            // entry price becomes the cost outright.
            if (stockActuel <= 0)
                nouveauCostPrice = prixAchatUnitaire;
            else
            {
                decimal valeurDejaEnStock = stockActuel * costPriceActuel;
                decimal leCout = quantiteEntree * prixAchatUnitaire;
                decimal stockTotal = stockActuel + quantiteEntree;
                // Weighted average: 10 units at 4.00 plus 5 bought at 7.00 gives (40 + 35) / 15 =
                // 5.00.
                nouveauCostPrice = (valeurDejaEnStock + leCout) / stockTotal;
            }

            // A single timestamp is shared by the period check, the serial records and the
            // movement, so they all match.
            var now = DateTime.Now;
            // La date de l'entrée doit appartenir à une période ouverte.
            AccountingService.AssertDateNotLocked(now, context);
            // Numéros de série, quantité, coût et mouvement de stock dans une même transaction.
            using var tx = context.Database.BeginNestableTransactionAsync().GetAwaiter().GetResult();
            foreach (var s in cleanedSerials)
                context.SerialNumbers.Add(new SerialNumber
                {
                    ProductId = product.Id,
                    VariantId = variant.Id,
                    Numero = s,
                    Statut = "En stock",
                    DateAjout = now,
                    CoutUnitaireHT = prixAchatUnitaire
                });
            // Quantity is added after the cost was computed from the stock before the entry;
            // reversing the order would count the new units twice.
            VariantService.AddQuantity(product, variant, quantiteEntree);
            // Montée de coût sur la ligne stockée : la variante, pas le produit parent.
            VariantService.SetCost(product, variant, nouveauCostPrice);

            // Serials are appended to the label so the movement history shows which units arrived.
            var label = string.IsNullOrWhiteSpace(motif) ? "Réapprovisionnement" : motif.Trim();
            if (cleanedSerials.Count > 0)
                label += " (n° " + string.Join(", ", cleanedSerials) + ")";

            var movement = StockMovementService.Record(
                context, product, quantiteEntree, "Autre", label,
                userId: user.Id,
                unitCost: prixAchatUnitaire, date: now,
                variant: variant,
                lots: lots);

            // Nothing is persisted until this save; if any step above throws, the transaction is
            // disposed without a commit.
            context.SaveChanges();
            tx.Commit();

            LoggerService.Log("STOCK",
                $"Entrée manuelle : +{Qty.Format(quantiteEntree)} × « {articleName} » à {AppConfig.FormatAmount(prixAchatUnitaire)}, " +
                $"PUMP {AppConfig.FormatAmount(costPriceActuel)} → {AppConfig.FormatAmount(nouveauCostPrice)}, par {user.Nom} (#{user.Id})" +
                (autorisateur != null ? $", autorisée par {autorisateur.Nom} (#{autorisateur.Id})." : "."));

            // The cloud sync and snapshot refresh come after the commit, so they only run for an
            // entry that was saved.
            CloudOutbox.RecordStandaloneSync(context, "stock.adjusted",
                _ => CloudPayloads.StockMovementAdjusted($"ENT-{movement.Id}", movement.DateMouvement,
                    product, variant, quantiteEntree, "Entrée stock", label, prixAchatUnitaire,
                    user.Id, user.Nom), movement.DateMouvement);
            CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "stock" },
                new[] { "income_statement_monthly", "trial_balance_monthly" });
        }
    }
}
