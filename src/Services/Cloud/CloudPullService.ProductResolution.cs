/*
 * Matches products arriving from a cloud pull against the local product list. When no match
 * exists, it creates an archived, non-stocked product so the synced sale still has a product to
 * point to. It also offers helpers that convert dates to UTC and split lists into fixed-size
 * batches. ResolveOrCreateProductForSyncedSale calls ResolveProduct first. Any product it creates
 * goes both into the EF context and into the caller's list, so later lookups in the same pass find
 * it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Chargement du catalogue depuis le cloud.
/// </summary>
public static partial class CloudPullService
{
    /// <summary>
    /// Résout un produit local à partir des identifiants poussés (référence, code-barre, nom).
    /// </summary>
    private static Product? ResolveProduct(List<Product> products, string? reference, string? barcode, string? name)
    {
        // The lookup tries reference, then barcode, then name, and returns the first match.
        // Comparisons are trimmed and ignore case, so " ab-1 " matches a stored "AB-1".
        if (!string.IsNullOrWhiteSpace(reference))
        {
            var match = products.FirstOrDefault(p => string.Equals(p.Reference?.Trim(), reference.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        if (!string.IsNullOrWhiteSpace(barcode))
        {
            var match = products.FirstOrDefault(p => string.Equals(p.CodeBarre?.Trim(), barcode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            var match = products.FirstOrDefault(p => string.Equals(p.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        // Reached when every identifier is blank or none of them matches.
        return null;
    }

    private static Product ResolveOrCreateProductForSyncedSale(
        AppDbContext db,
        List<Product> products,
        ProductCategory defaultCategory,
        string? reference,
        string? barcode,
        string? name,
        decimal unitPrice,
        decimal tvaRate)
    {
        var existing = ResolveProduct(products, reference, barcode, name);
        if (existing != null) return existing;

        // Produit non-référencé chez ce vendeur, vendu depuis une autre machine :
        // créé en archive pour ne jamais polluer le catalogue actif (aucune donnée de stock).
        var finalReference = !string.IsNullOrWhiteSpace(reference)
            ? reference.Trim()
            : "SYNC-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

        // A negative price becomes 0, and VAT is clamped to 0–100, so 120 becomes 100. A missing
        // name falls back to the reference.
        var created = new Product
        {
            Reference = finalReference,
            CodeBarre = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? finalReference : name.Trim(),
            Categorie = defaultCategory.FullName,
            CategoryId = defaultCategory.Id,
            ItemType = "NonStocke",
            Price = Math.Max(0m, unitPrice),
            TauxTva = Math.Clamp(tvaRate, 0m, 100m),
            IsArchived = true,
            DateCreation = DateTime.Now
        };
        db.Products.Add(created);
        // Adding the product to the list lets a second sale line for the same item reuse it
        // instead of creating a duplicate. The insert stays pending until the context is saved.
        products.Add(created);
        return created;
    }

    /// <summary>DateTime local EF Core → UTC absolu.</summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
    };

    /// <summary>
    /// For 10 items and a size of 4, this gives batches of 4, 4 and 2. An empty source gives no
    /// batches.
    /// </summary>
    private static List<List<T>> Chunk<T>(List<T> source, int size)
    {
        var chunks = new List<List<T>>();
        for (int i = 0; i < source.Count; i += size)
            chunks.Add(source.GetRange(i, Math.Min(size, source.Count - i)));
        return chunks;
    }
}
