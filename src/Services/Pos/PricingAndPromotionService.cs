/*
 * Prices point-of-sale cart lines and stores the promotions they use. ResolveUnitPrice picks a
 * unit price from the base price and the half-wholesale or wholesale tiers, and
 * EvaluateBestPromotionForLine picks the single largest promotion discount for a line.
 * ApplyPricingAndPromotionsToCart runs both on each line and writes the price, discount and label
 * back onto it. The persistence methods use the caller's AppDbContext when one is given; otherwise
 * they create their own and dispose it. Saving and deleting request a catalog sync only after the
 * database commit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Résout le prix applicable (catalogue + grille variantes + paliers demi-gros/gros + promos puissantes).
/// </summary>
public static class PricingAndPromotionService
{
    /// <summary>
    /// Prix unitaire TTC avant quantité des promos « montant fixe » : grille variante, puis palier demi-gros ou gros.
    /// </summary>
    public static (decimal UnitTtc, string? TierLabel) ResolveUnitPrice(
        Product product,
        ProductVariant? variant,
        decimal quantity,
        string? activeTier,
        decimal optionsSupplement = 0)
    {
        decimal baseUnit = VariantService.Price(product, variant);
        string tier = PricingTiers.Normalize(activeTier);
        decimal unit = baseUnit;
        string? label = null;

        // A tier counts only when its price is set and above zero, so a null or zero price
        // disables it.
        bool hasDemi = product.PrixDemiGros.HasValue && product.PrixDemiGros.Value > 0;
        bool hasGros = product.PrixGros.HasValue && product.PrixGros.Value > 0;

        // A manually chosen tier applies only when it is cheaper than the current unit price, so
        // it can never raise the price.
        if (tier == "Gros" && hasGros && product.PrixGros!.Value < unit)
        {
            unit = product.PrixGros.Value;
            label = "Tarif Gros";
        }
        else if (tier == "Demi-gros" && hasDemi && product.PrixDemiGros!.Value < unit)
        {
            unit = product.PrixDemiGros.Value;
            label = "Tarif Demi-gros";
        }

        // Palier automatique par seuil de quantité
        if (hasGros && product.SeuilGros > 0 && quantity >= product.SeuilGros
            && product.PrixGros!.Value < unit)
        {
            // A quantity threshold overrides the manual tier only when it is cheaper still. For
            // example, with base 1000, demi-gros 900 from 5 and gros 800 from 10, quantity 12
            // gives 800, while quantity 6 fails the gros threshold and falls through to 900.
            unit = product.PrixGros.Value;
            label = "Tarif Gros (≥ " + Common.Qty.Format(product.SeuilGros) + ")";
        }
        else if (hasDemi && product.SeuilDemiGros > 0 && quantity >= product.SeuilDemiGros
                 && product.PrixDemiGros!.Value < unit)
        {
            unit = product.PrixDemiGros.Value;
            label = "Demi-gros (≥ " + Common.Qty.Format(product.SeuilDemiGros) + ")";
        }

        // Option supplements are added after the tier is chosen, so tier comparisons ignore them;
        // the label stays null when no tier applied.
        return (unit + optionsSupplement, label);
    }

    /// <summary>
    /// Meilleure promo sur la ligne : Pourcentage, Montant/article, lot acheté/offert, prix dégressif.
    /// </summary>
    public static PromotionLineResult EvaluateBestPromotionForLine(
        Product? product,
        decimal quantity,
        decimal unitPriceTTC,
        IEnumerable<PosPromotion> activePromotions,
        DateTime now)
    {
        // A missing product or a non-positive quantity or price yields no discount and no
        // promotion.
        if (product == null || quantity <= 0 || unitPriceTTC <= 0)
            return new PromotionLineResult(0, null, null);

        decimal bestDiscount = 0;
        PosPromotion? bestPromo = null;
        string? bestLabel = null;
        decimal lineTotal = quantity * unitPriceTTC;

        foreach (var promo in activePromotions)
        {
            // Activity is checked again here, so a list that was not pre-filtered still works.
            if (!promo.IsActiveAt(now))
                continue;
            // A promotion with neither a product nor a category applies to every product; the
            // category match ignores case and surrounding spaces.
            if (promo.ProductId.HasValue && promo.ProductId.Value != product.Id)
                continue;
            if (!string.IsNullOrWhiteSpace(promo.Categorie)
                && !string.Equals(promo.Categorie.Trim(), product.Categorie?.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;

            decimal candidateTtc = 0;
            string? candidateLabel = null;

            switch (promo.Type)
            {
                case "Pourcentage":
                    // A MinQuantity below 1 is treated as 1.
                    if (promo.DiscountPercent > 0 && quantity >= Math.Max(1, promo.MinQuantity))
                    {
                        // The percentage is capped at 100 and the result is rounded to a whole
                        // unit; for example, 2 × 1250 = 2500 at 15 % gives 375.
                        decimal pct = Math.Min(100, promo.DiscountPercent) / 100m;
                        candidateTtc = Math.Round(lineTotal * pct);
                        candidateLabel = $"{promo.Name} (-{promo.DiscountPercent:G29} %)";
                    }
                    break;

                case "MontantFixe":
                    if (promo.DiscountAmount > 0 && quantity >= Math.Max(1, promo.MinQuantity))
                    {
                        // The per-article amount is multiplied by the quantity and capped at the
                        // line total.
                        candidateTtc = Math.Min(lineTotal, Math.Round(promo.DiscountAmount * quantity));
                        candidateLabel = $"{promo.Name} (-{Common.AppConfig.FormatAmount(candidateTtc)})";
                    }
                    break;

                case "XachetesYofferts":
                    if (promo.BuyQuantity > 0 && promo.FreeQuantity > 0)
                    {
                        // For example, buy 2 get 1 makes groups of 3, so quantity 7 gives 2 full
                        // groups and 2 free units; fractional quantities are floored. MinQuantity
                        // is not checked for this type.
                        int group = promo.BuyQuantity + promo.FreeQuantity;
                        int fullGroups = (int)Math.Floor(quantity / group);
                        if (fullGroups <= 0)
                            break;
                        int freeUnits = fullGroups * promo.FreeQuantity;
                        candidateTtc = Math.Min(lineTotal, Math.Round(freeUnits * unitPriceTTC));
                        candidateLabel = $"{promo.Name} ({freeUnits} offert(s))";
                    }
                    break;

                case "PrixDegressif":
                    if (promo.PromoUnitPrice > 0 && promo.PromoUnitPrice < unitPriceTTC
                        && quantity >= Math.Max(1, promo.MinQuantity))
                    {
                        // This type applies only when the promotion price is below the line's
                        // current unit price; the discount is the difference times the quantity.
                        candidateTtc = Math.Round((unitPriceTTC - promo.PromoUnitPrice) * quantity);
                        candidateLabel = $"{promo.Name} ({Common.AppConfig.FormatAmount(promo.PromoUnitPrice)}/u)";
                    }
                    break;
            }

            // A strictly larger discount wins. On a tie, a higher Priorite replaces the current
            // best; otherwise the earlier promotion keeps it. A zero candidate is never selected.
            if (candidateTtc > bestDiscount
                || (candidateTtc > 0 && candidateTtc == bestDiscount && bestPromo != null && promo.Priorite > bestPromo.Priorite))
            {
                bestDiscount = candidateTtc;
                bestPromo = promo;
                bestLabel = candidateLabel;
            }
        }

        return new PromotionLineResult(bestDiscount, bestLabel, bestPromo);
    }

    public static void ApplyPricingAndPromotionsToCart(
        IEnumerable<SaleCartLineItem> lines,
        string? activeTier,
        IReadOnlyList<PosPromotion> activePromotions,
        DateTime? evaluationTime = null)
    {
        // All lines are evaluated at one shared instant, so their promotion windows agree.
        var now = evaluationTime ?? DateTime.Now;
        foreach (var line in lines)
        {
            if (line.Product == null) continue;
            // No variant is passed here. Lines whose product has variants keep their existing
            // PrixUnitaire, and the promotion is evaluated on the line's price after any update.
            var (unitPrice, tierLabel) = ResolveUnitPrice(
                line.Product, null, line.Quantite, activeTier, line.OptionsSupplement);
            if (!line.Product.HasVariants && line.PrixUnitaire != unitPrice)
                line.PrixUnitaire = unitPrice;
            var promo = EvaluateBestPromotionForLine(
                line.Product, line.Quantite, line.PrixUnitaire, activePromotions, now);
            if (promo.DiscountTTC > 0)
            {
                // The promotion is stored as a currency-amount discount, marked by using the
                // configured currency as RemiseType.
                line.RemiseType = Common.AppConfig.Currency;
                line.RemiseValue = promo.DiscountTTC;
                line.AppliedPromoLabel = promo.Label;
            }
            else
            {
                // Only an amount discount on a line that already carried a promotion is cleared,
                // so other manual discounts stay; the label falls back to the tier label.
                if (line.HasAppliedPromo && line.RemiseType == Common.AppConfig.Currency)
                    line.RemiseValue = 0;
                line.AppliedPromoLabel = tierLabel;
            }
        }
    }

    // ── Persistance promotions ────────────────

    public static async Task<List<PosPromotion>> GetActivePromotionsAsync(
        DateTime? now = null, AppDbContext? existingDb = null)
    {
        var at = now ?? DateTime.Now;
        // The context is created only when the caller supplies none, and the finally block
        // disposes only that owned context.
        AppDbContext? owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var ctx = existingDb ?? owned!;
            // Actif is filtered in the database and IsActiveAt in memory afterwards; the
            // priority-then-name order carries through to the result.
            var list = await ctx.PosPromotions.AsNoTracking()
                .Where(p => p.Actif)
                .OrderByDescending(p => p.Priorite)
                .ThenBy(p => p.Name)
                .ToListAsync();
            return list.Where(p => p.IsActiveAt(at)).ToList();
        }
        finally
        {
            if (owned != null)
                await owned.DisposeAsync();
        }
    }

    public static async Task<List<PosPromotion>> GetAllPromotionsAsync(AppDbContext? existingDb = null)
    {
        AppDbContext? owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            // Active promotions come first, then higher priority, then the newest Id.
            return await (existingDb ?? owned!).PosPromotions.AsNoTracking()
                .OrderByDescending(p => p.Actif)
                .ThenByDescending(p => p.Priorite)
                .ThenByDescending(p => p.Id)
                .ToListAsync();
        }
        finally
        {
            if (owned != null)
                await owned.DisposeAsync();
        }
    }

    public static async Task<PosPromotion> SavePromotionAsync(
        PosPromotion promo, AppDbContext? existingDb = null)
    {
        // The name is checked before any context is opened.
        if (string.IsNullOrWhiteSpace(promo.Name))
            throw new ArgumentException("Le nom de la promotion est obligatoire.");

        AppDbContext? owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var ctx = existingDb ?? owned!;
            promo.Name = promo.Name.Trim();
            // A blank category is stored as null, so evaluation treats the promotion as having no
            // category filter.
            promo.Categorie = string.IsNullOrWhiteSpace(promo.Categorie) ? null : promo.Categorie.Trim();

            // An Id of 0 means a new row, which gets CreatedAt. Otherwise Update attaches the
            // detached object and marks all of its properties modified.
            if (promo.Id == 0)
            {
                promo.CreatedAt = DateTime.Now;
                ctx.PosPromotions.Add(promo);
            }
            else
                ctx.PosPromotions.Update(promo);

            await ctx.SaveChangesAsync();
            // The sync is requested only after SaveChangesAsync returns; a failed save throws
            // before this line.
            CloudSync.RequestCatalogSync(false);
            return promo;
        }
        finally
        {
            if (owned != null)
                await owned.DisposeAsync();
        }
    }

    public static async Task DeletePromotionAsync(int promotionId, AppDbContext? existingDb = null)
    {
        AppDbContext? owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var ctx = existingDb ?? owned!;
            // An unknown id is a silent no-op, with no save and no sync.
            var promo = await ctx.PosPromotions.FindAsync(promotionId);
            if (promo != null)
            {
                ctx.PosPromotions.Remove(promo);
                await ctx.SaveChangesAsync();
                CloudSync.RequestCatalogSync(false);
            }
        }
        finally
        {
            if (owned != null)
                await owned.DisposeAsync();
        }
    }
}
