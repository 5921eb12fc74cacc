using System.Text.Json;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Fonctions partagées de la gestion des produits : génération de référence, conditionnements,
/// liaison fournisseurs, historique d'achat, interrogation de la base.
/// </summary>
public static partial class ProductService
{
    /// <summary>
    /// Vérifie l'unicité d'un code-barres, insensiblement aux espaces parasites.
    /// Retourne un message d'erreur s'il est déjà utilisé (par un produit ou un conditionnement —
    /// un code-barres identifie une UNITÉ de vente, deux produits ne peuvent pas le partager),
    /// sinon null. <paramref name="exceptProductId"/> permet d'ignorer le produit en cours
    /// d'édition.
    /// </summary>
    public static async Task<string?> BarcodeOwnerNameAsync(
        AppDbContext db, string? code, int? exceptProductId = null)
    {
        // The stored code is matched exactly after trimming, so " 123 " and "123" collide; a null,
        // empty or all-space code is never a conflict.
        var value = code?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        // With no product being edited, 0 is used as the excluded id, which assumes no saved
        // product has id 0.
        var except = exceptProductId ?? 0;
        var productName = await db.Products.AsNoTracking()
            .Where(p => p.CodeBarre == value && p.Id != except)
            .Select(p => new { p.Name, p.Reference })
            .FirstOrDefaultAsync();
        if (productName != null)
            return $"« {productName.Name} » ({productName.Reference})";
        // A packaging of the edited product itself is skipped too, so a product may reuse its own
        // packaging's code.
        var variant = await db.ProductVariants.AsNoTracking()
            .Where(v => v.CodeBarre == value && v.ProductId != except)
            .Select(v => new { v.Product.Name, v.Libelle, v.Reference })
            .FirstOrDefaultAsync();
        // The returned text only names the holder; callers build the full error message.
        return variant == null ? null : $"« {ProductVariant.DisplayName(variant.Name, variant.Libelle)} » ({variant.Reference})";
    }
}
