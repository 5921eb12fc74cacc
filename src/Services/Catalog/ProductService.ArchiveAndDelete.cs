using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Cycle de vie des articles : validation, création/modification (journal
/// d'audit détaillé Avant/Après) et archivage.
///
/// Règle métier : un article qui a déjà servi (vente, achat, mouvement,
/// inventaire, retour) ne peut pas être supprimé pour ne pas casser
/// l'historique et les rapports — il peut être seulement archivé.
/// L'archivage masque l'article des listes de saisie mais le conserve
/// pour les rapports passés.
/// </summary>
public static partial class ProductService
{
    /// <summary>Enregistre les groupes d'options liés et la composition après
    /// l'article lui-même (les groupes privés se créent ici, en cascade).</summary>
    private static async Task SaveOptionsAndCompositionAsync(AppDbContext db, User user, Product product, ProductInput input)
    {
        // A null list means "leave unchanged", while an empty list is still passed on.
        var touched = false;
        if (input.OptionGroupIds is not null)
            touched |= await OptionService.SaveProductGroupsAsync(db, user, product, input.OptionGroupIds);
        if (input.Components is not null)
            touched |= await OptionService.SaveComponentsAsync(db, user, product, input.Components);
        // A single save covers both steps, and it is skipped when neither reported a change.
        if (touched) await db.SaveChangesAsync();
    }

    #region Variantes

    public static async Task<string> UniqueVariantReferenceAsync(AppDbContext db, string proposal, int? productId = null)
    {
        var candidate = proposal;
        // Variants added in this context are not visible to database queries until saved, so two
        // new variants could otherwise receive the same reference. The set ignores case to match
        // the case-insensitive comparison in the query below.
        var local = db.ChangeTracker.Entries<ProductVariant>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity.Reference)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The loop only ends when the candidate is free in the database, among variants added but
        // not yet saved in this context, and, when productId is given, among that product's own
        // variants. Each retry restarts from the proposal, so "ABC" becomes "ABC-2", then "ABC-3",
        // never "ABC-2-3".
        for (var suffix = 2;
             await ReferenceOwnerAsync(db, candidate) is not null || local.Contains(candidate)
             || (productId is { } except && await db.ProductVariants.AnyAsync(v => v.ProductId == except && v.Reference.ToLower() == candidate.ToLower()));
             suffix++)
            candidate = $"{proposal}-{suffix}";
        return candidate;
    }

    /// <summary>
    /// A null variant price means the variant inherits the article price, and the text shows the
    /// inherited amount.
    /// </summary>
    private static string FormatPrice(decimal? price, Product product) => price is null
        ? $"hérité ({AppConfig.FormatAmount(product.Price)})"
        : AppConfig.FormatAmount(price.Value);
    #endregion

    private static void LogArchive(AppDbContext db, User user, Product product)
    {
        var action = product.IsArchived ? "PRODUCT_ARCHIVED" : "PRODUCT_RESTORED";
        var subject = product.IsArchived ? "Archivage" : "Réactivation";
        AuditService.Log("Stock", action, $"{subject} de l'article « {product.Name} » ({product.Reference})",
            "Product", product.Id.ToString(), null, user, db);
    }

    /// <summary>Archive ou restaure un article (réversible, sans perte d'historique).</summary>
    public static async Task<int> SetArchivedAsync(AppDbContext db, User user, int productId, bool archived)
    {
        if (!CanEdit(user)) throw new UnauthorizedAccessException(ReadOnlyMessage);
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId)
            ?? throw new InvalidOperationException("Cet article n'existe plus.");
        // Repeating the current state does nothing: no save, no audit entry, no refresh request.
        if (product.IsArchived == archived) return 0;
        product.IsArchived = archived;
        product.DateModification = DateTime.Now;
        await db.SaveChangesAsync();
        // The audit entry is written only after the save succeeds, so a failed save leaves no
        // trace claiming the change happened.
        LogArchive(db, user, product);
        // Both the dashboard and stock views show archived state, so both are asked to refresh.
        CloudSync.RequestSnapshotRefresh(["dashboard", "stock"]);
        return 1;
    }

    /// <summary>Supprime définitivement un article jamais utilisé. Un article
    /// référencé par d'autres documents est refusé : la suppression casserait
    /// l'historique et les rapports — on lui préfère l'archivage, qui le
    /// masque du catalogue courant tout en conservant chaque ligne passée.</summary>
    public static async Task DeleteAsync(AppDbContext db, User user, int productId)
    {
        if (!CanEdit(user)) throw new UnauthorizedAccessException(ReadOnlyMessage);
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId)
            ?? throw new InvalidOperationException("Cet article n'existe plus.");
        // The history check runs first, so an article that has already been used gets the
        // archiving advice rather than the ingredient message.
        if (await IsUsedAsync(db, productId))
            throw new InvalidOperationException(
                $"« {product.Name} » a déjà servi (ventes, achats ou stock) : il ne peut pas être supprimé. "
                + "Archivez-le : il disparaîtra des écrans de saisie et restera dans l'historique et les rapports.");
        // Ingrédient d'une composition ou d'une option : le supprimer
        // casserait ces listes de consommation — il doit d'abord en être retiré.
        var usedBy = await db.ProductComponents
            .Where(c => c.ComponentProductId == productId)
            .Select(c => c.Product.Name).Distinct().Take(5).ToListAsync();
        var usedByOption = await db.OptionChoices
            .Where(c => c.LinkedProductId == productId)
            .Select(c => c.Name).Distinct().Take(5).ToListAsync();
        if (usedBy.Count > 0 || usedByOption.Count > 0)
            throw new InvalidOperationException(
                $"« {product.Name} » est un ingrédient"
                + (usedBy.Count > 0 ? $" de la composition de {string.Join(", ", usedBy)}" : string.Empty)
                + (usedByOption.Count > 0 ? $"{(usedBy.Count > 0 ? " et" : string.Empty)} consommé par les options {string.Join(", ", usedByOption)}" : string.Empty)
                + " : retirez-le d'abord de ces compositions et options.");
        db.Products.Remove(product);
        await db.SaveChangesAsync();
        // The snapshot is taken from the entity still in memory after removal, so the audit keeps
        // every field of the deleted article.
        AuditService.Log("Stock", "PRODUCT_DELETED",
            $"Suppression de l'article « {product.Name} » ({product.Reference}), jamais utilisé",
            "Product", productId.ToString(), Snapshot(product), user, db);
        CloudSync.RequestSnapshotRefresh(["dashboard", "stock"]);
    }

    /// <summary>Représentation auditable d'un article.</summary>
    private static Dictionary<string, object?> Snapshot(Product p) => new()
    {
        ["Nom"] = p.Name,
        ["Référence"] = p.Reference,
        ["Code-barres"] = p.CodeBarre,
        ["Catégorie"] = p.Categorie,
        ["Type"] = p.ItemType,
        ["Vendable"] = p.CanBeSold,
        ["Achetable"] = p.CanBePurchased,
        ["Prix TTC"] = p.Price,
        ["Coût"] = p.PrixAchat,
        ["Prix minimum"] = p.PrixVenteMin,
        ["TVA"] = p.TauxTva,
        ["Unité"] = p.UniteMesure,
        ["Unité d'achat"] = p.UniteAchat,
        ["Conversion"] = p.FacteurConversion,
        ["Seuil d'alerte"] = p.StockMinimum,
        ["Numéros de série"] = p.TracksSerialNumbers,
        ["Suivi par lots"] = p.TracksLots,
        ["Alerte péremption (jours)"] = p.ExpiryAlertDays,
        ["Marque"] = p.Marque,
        ["Emplacement"] = p.Emplacement,
        ["Garantie"] = p.DureeGarantieMois,
        ["Fournisseur"] = p.SupplierName,
        ["Photo"] = p.ImagePath,
        ["Description"] = p.Description,
        ["Archivé"] = p.IsArchived,
    };
}
