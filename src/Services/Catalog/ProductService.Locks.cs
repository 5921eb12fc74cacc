using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

public static partial class ProductService
{
    /// <summary>
    /// Suggère un prochain code produit dans un espace nommé, sans sauvegarder.
    /// Le suffixe suit le dernier numéro de cet espace et saute les codes déjà pris.
    /// </summary>
    public static async Task<string> PeekNextReferenceAsync(AppDbContext db, string? prefix)
    {
        string scope = ResolveScopedPrefix(prefix);
        int last = await LastNumberAsync(db, scope);
        while (true)
        {
            // The suffix is padded to at least four digits, so last = 41 gives "PRE-0042"; past
            // 9999 it simply grows to five digits. The loop ends only when a free code is found.
            string suggestion = $"{scope}-{(++last):D4}";
            if (!await ReferenceExistsAsync(db, suggestion)) return suggestion;
        }
    }

    /// <summary>
    /// Nom du produit ou de la variante qui porte déjà cette référence, hors le
    /// produit indiqué ; null quand la référence est libre.
    /// </summary>
    private static async Task<string?> ReferenceOwnerAsync(
        AppDbContext db, string reference, int? exceptProductId = null)
    {
        // Matching is case-insensitive and ignores surrounding spaces, since both sides are
        // compared in lower case.
        string lowered = reference.Trim().ToLower();
        // A null exception becomes 0, which excludes no product as long as no id is 0.
        int except = exceptProductId.GetValueOrDefault();
        string? product = await db.Products.AsNoTracking()
            .Where(p => p.Reference.ToLower() == lowered && p.Id != except)
            .Select(p => (string?)p.Name)
            .FirstOrDefaultAsync();
        if (product != null) return product;

        // Variant codes share the same namespace as product codes, so a code held by a variant
        // counts as taken too; variants of the excepted product are skipped.
        var variant = await db.ProductVariants.AsNoTracking()
            .Where(v => v.Reference.ToLower() == lowered && v.ProductId != except)
            .Select(v => new { v.Product.Name, v.Libelle })
            .FirstOrDefaultAsync();
        return variant != null ? ProductVariant.DisplayName(variant.Name, variant.Libelle) : null;
    }

    /// <summary>Verrous qui empêchent la suppression d'un produit.</summary>
    public static async Task<ProductLocks> GetLocksAsync(AppDbContext db, int productId)
    {
        bool hasMovements = await db.StockMovements.AnyAsync(m => m.ProductId == productId)
                            || await db.SaleLines.AnyAsync(l => l.ProductId == productId)
                            || await db.PurchaseLines.AnyAsync(l => l.ProductId == productId)
                            || await db.SerialNumbers.AnyAsync(s => s.ProductId == productId);
        // Received purchase lines are checked separately because a purchase line alone already
        // sets HasMovements.
        bool hasReceptions = await db.PurchaseLines.AnyAsync(l => l.ProductId == productId && l.QuantiteRecue > 0);
        return new ProductLocks
        {
            HasMovements = hasMovements,
            HasReceptions = hasReceptions
        };
    }
}
