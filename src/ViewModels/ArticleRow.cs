/*
 * Presents either a parent article or one of its variants as a single grid row, where each display
 * property takes the variant's value when there is one and falls back to the product's. Parent
 * rows with variants summarise their non-archived variants for the badge, alert flag, stock status
 * and price range. Cost and margin columns are shown only when no user is logged in or the user
 * may view purchase costs. The static Matches and MatchesVariant methods filter rows by search
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Ligne de la liste Articles : soit un article parent, soit une de ses
/// variantes. Enveloppe un <see cref="Product"/> et, pour une ligne de
/// variante, la <see cref="ProductVariant"/> concernée. Les propriétés
/// exposées sont les mêmes dans les deux cas, pour que la grille n'ait
/// qu'un seul modèle de ligne à rendre.
/// </summary>
public sealed class ArticleRow
{
    public ArticleRow(Product product, ProductVariant variant = null, IReadOnlyList<ProductVariant> variants = null, bool isExpanded = false)
    {
        Product = product;
        Variant = variant;
        // Defaulting to an empty list lets Count and the LINQ aggregates below run without null
        // checks.
        Variants = variants ?? Array.Empty<ProductVariant>();
        IsExpanded = isExpanded;
    }

    public Product Product { get; }

    public ProductVariant Variant { get; }

    public IReadOnlyList<ProductVariant> Variants { get; }

    public bool IsExpanded { get; }

    public bool IsVariantRow => Variant != null;

    public bool IsArticleRow => Variant == null;

    /// <summary>
    /// The product flag alone is not enough: a parent whose variant list is empty, and any variant
    /// row, shows no chevron, badge or price range.
    /// </summary>
    public bool HasVariants => IsArticleRow && Product.HasVariants && Variants.Count > 0;

    public string Chevron
    {
        get
        {
            if (!HasVariants)
                return string.Empty;
            return IsExpanded ? "▾" : "▸";
        }
    }

    public string VariantBadge =>
        HasVariants ? $"{Variants.Count(v => !v.IsArchived)} variante(s)" : string.Empty;

    public double NameIndent => IsVariantRow ? 26 : 0;

    public string RowBackground => IsVariantRow ? "#F8FAFC" : "Transparent";

    public string ImagePath => Variant?.ImagePath ?? Product.ImagePath;

    public bool HasImage => ProductImageService.Exists(ImagePath);

    public bool HasNoImage => !HasImage;

    public string ProductIcon => Product.ProductIcon;

    public string Reference => Variant?.Reference ?? Product.Reference;

    public string CodeBarre
    {
        get
        {
            if (IsVariantRow)
                return Variant.CodeBarre;
            // A parent with variants shows no barcode because each variant carries its own.
            return HasVariants ? null : Product.CodeBarre;
        }
    }

    public string Name => IsVariantRow ? Variant.Libelle : Product.Name;

    public string Categorie => IsVariantRow ? string.Empty : Product.Categorie;

    public string Marque => IsVariantRow ? null : Product.Marque;

    public bool IsArchived => Variant?.IsArchived ?? Product.IsArchived;

    public string Emplacement => IsVariantRow ? null : Product.Emplacement;

    public string ItemTypeLabel => IsVariantRow ? string.Empty : Product.ItemTypeLabel;

    public bool TracksSerialNumbers => IsArticleRow && Product.TracksSerialNumbers;

    public decimal Quantity => Variant?.Quantity ?? Product.Quantity;

    public decimal StockMinimum => Variant?.EffectiveStockMinimum(Product) ?? Product.StockMinimum;

    public bool IsRupture => Variant?.IsRupture(Product) ?? Product.IsRupture;

    public bool IsStockBas => Variant?.IsStockBas(Product) ?? Product.IsStockBas;

    /// <summary>
    /// Archived variants never raise the parent's alert, which matches the badge count and price
    /// range.
    /// </summary>
    public bool HasVariantAlert =>
        HasVariants && Variants
            .Where(v => !v.IsArchived)
            .Any(v => v.IsRupture(Product) || v.IsStockBas(Product));

    public string QuantityDisplay => Product.IsStocked ? Qty.Format(Quantity) : "—";

    public string StatutStock
    {
        get
        {
            if (!Product.IsStocked)
                return Product.ItemTypeLabel;

            if (IsVariantRow)
            {
                if (Variant.IsRupture(Product))
                    return "Rupture";
                return Variant.IsStockBas(Product) ? "Stock faible" : "En stock";
            }

            // With no variant alert the product's own status stands. Otherwise a parent at
            // quantity 0 reads "Rupture", and at quantity 5 reads "Variante en alerte".
            if (!HasVariantAlert)
                return Product.StatutStock;
            return Product.Quantity <= 0m ? "Rupture" : "Variante en alerte";
        }
    }

    /// <summary>
    /// The colours are keyed on the exact labels returned by StatutStock, so changing a label there
    /// sends that status to the green default.
    /// </summary>
    public string StatutColor =>
        !Product.IsStocked
            ? "#64748B"
            : StatutStock switch
            {
                "Rupture" => "#E53935",
                "Stock faible" or "Variante en alerte" => "#FB8C00",
                _ => "#2E7D32"
            };

    /// <summary>
    /// With no current user, costs are visible.
    /// </summary>
    private static bool CanSeeCost =>
        CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanViewPurchasesCost;

    public decimal Cost => Variant?.PrixAchat ?? Product.PrixAchat;

    public string PrixAchatDisplay =>
        CanSeeCost ? AppConfig.FormatAmount(Math.Round(Cost, 2)) : "—";

    public decimal Price => Variant?.EffectivePrice(Product) ?? Product.Price;

    public bool PriceIsInherited => IsVariantRow && !Variant.Price.HasValue;

    public string PriceDisplay
    {
        get
        {
            if (!HasVariants)
                return PriceIsInherited ? $"{Price:N0} (hérité)" : $"{Price:N0} FCFA";

            // DefaultIfEmpty falls back to the product price when every variant is archived, so
            // Min and Max never see an empty sequence.
            var prices = Variants
                .Where(v => !v.IsArchived)
                .Select(v => v.EffectivePrice(Product))
                .DefaultIfEmpty(Product.Price)
                .ToList();
            var min = prices.Min();
            var max = prices.Max();
            // Prices 1500 and 2500 give a range with no currency suffix, while identical prices
            // give a single amount with "FCFA".
            return min == max ? $"{min:N0} FCFA" : $"{min:N0} – {max:N0}";
        }
    }

    public string MargeDisplay
    {
        get
        {
            if (!CanSeeCost)
                return "—";

            // Price is treated as tax-inclusive. For example, Price 1180 with TauxTva 18 gives
            // prixHt 1000, and a cost of 800 then shows "20.0%", using the current culture's
            // decimal separator.
            var prixHt = Product.TauxTva > 0m
                ? Math.Round(Price / (1m + Product.TauxTva / 100m), 2)
                : Price;
            if (prixHt <= 0m)
                return "0,0%";
            return $"{(prixHt - Cost) / prixHt * 100m:F1}%";
        }
    }

    /// <summary>
    /// Only the fields are lowercased, so callers must pass search already in lower case. A null
    /// product name, reference or barcode counts as empty, and a single matching variant makes the
    /// parent match.
    /// </summary>
    public static bool Matches(Product product, IEnumerable<ProductVariant> variants, string search)
    {
        return (product.Name ?? string.Empty).ToLowerInvariant().Contains(search)
            || (product.Reference ?? string.Empty).ToLowerInvariant().Contains(search)
            || (product.CodeBarre ?? string.Empty).ToLowerInvariant().Contains(search)
            || variants.Any(v => MatchesVariant(v, search));
    }

    /// <summary>
    /// Unlike CodeBarre, Reference and Libelle are lowercased directly, so both must be non-null
    /// for every variant searched.
    /// </summary>
    public static bool MatchesVariant(ProductVariant variant, string search)
    {
        return variant.Reference.ToLowerInvariant().Contains(search)
            || (variant.CodeBarre ?? string.Empty).ToLowerInvariant().Contains(search)
            || variant.Libelle.ToLowerInvariant().Contains(search);
    }
}
