/*
 * Creates a catalogue product for a user with edit rights, together with its variants, options and
 * composition, any opening stock, and an audit entry. All of this is written inside one nestable
 * transaction. Products with variants take their own path and return early, without the
 * initial-stock step. Products without variants are saved first, and then any positive initial
 * stock is recorded as a stock movement. When go-live has been validated, that stock also gets a
 * journal entry. Once the commit succeeds, a cloud snapshot refresh is requested.
 */
using System;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

public static partial class ProductService
{
    /// <summary>Crée un article et, s’il démarre avec du stock, l’écriture de stock correspondante. Toutes les écritures — article, stock, journal et fil d’événements — s’enregistrent en <b>une transaction</b> : le grand livre ne peut pas rester incohérent en cas d’incident.</summary>
    public static async Task<Product> CreateAsync(AppDbContext db, User user, ProductInput input, DateTime? now = null)
    {
        // The permission check comes before any database work, so a read-only user changes
        // nothing.
        if (!CanEdit(user)) throw new UnauthorizedAccessException(ReadOnlyMessage);
        var timestamp = now ?? DateTime.Now;
        // The default category and the units are ensured before the transaction begins, and an
        // input with no category falls back to the default.
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        await CatalogService.EnsureUnitsAsync(db);
        input.CategoryId ??= defaultCategory.Id;
        await using var transaction = await db.Database.BeginNestableTransactionAsync();
        // Validation runs inside the transaction, and any problem aborts the creation before
        // anything is added.
        var problems = await ValidateAsync(db, input, null);
        if (problems.Count > 0) throw new ProductValidationException(problems);
        var category = await LoadCategoryAsync(db, input.CategoryId);
        var supplier = input.SupplierId is { } sid ? await db.Suppliers.FirstOrDefaultAsync(s => s.Id == sid) : null;
        var reference = Clean(input.Reference);
        // A reference supplied by the user is recorded as used. When the reference is blank, a new
        // one is allocated with a prefix taken from the category.
        if (reference != null) await RecordReferenceAsync(db, reference);
        else reference = await AllocateReferenceAsync(db, PrefixFor(category));
        var units = await db.ProductUnits.AsNoTracking().ToListAsync();
        // When no unit matches, "Unité" is used as the base unit. A blank purchase unit stays
        // null.
        var unit = CatalogService.CanonicalizeUnitName(units, input.UniteMesure, "Unité");
        var purchaseUnit = string.IsNullOrWhiteSpace(input.UniteAchat) ? null : CatalogService.CanonicalizeUnitName(units, input.UniteAchat!, string.Empty);
        var product = new Product
        {
            Reference = reference,
            DateCreation = timestamp,
            DateModification = timestamp,
            HasVariants = input.HasVariants,
        };
        Apply(product, input, category, supplier, allowCostChange: true, unit, purchaseUnit);
        // A product that tracks serial numbers always counts whole units, so it gets 0 decimals
        // whatever its unit allows.
        product.DecimalesQuantite = product.TracksSerialNumbers ? 0 : await CatalogService.UnitDecimalsAsync(db, product.UniteMesure);
        db.Products.Add(product);
        ProductImageService.StoreInDatabase(db, product.ImagePath);
        // The variant path commits without the SaveChangesAsync below and never applies
        // InitialStock.
        if (input.HasVariants)
        {
            await SaveVariantsAsync(db, user, product, input, null, timestamp);
            await SaveOptionsAndCompositionAsync(db, user, product, input);
            AuditService.Log("Stock", "PRODUCT_CREATED",
                $"Création de l'article à variantes « {product.Name} » ({product.Reference}), {input.Variants.Count} variante(s), catégorie « {product.Categorie} »",
                "Product", product.Id.ToString(), Snapshot(product), user, db);
            await transaction.CommitAsync();
            CloudSync.RequestSnapshotRefresh(["dashboard", "stock"], ["income_statement_monthly", "trial_balance_monthly"], true);
            return product;
        }
        // The product is saved before options, composition and the stock movement, which uses
        // product.Id.
        await db.SaveChangesAsync();
        await SaveOptionsAndCompositionAsync(db, user, product, input);
        StockMovement movement = null;
        JournalEntry entry = null;
        // When InitialStock is zero or negative, no movement and no journal entry are made.
        if (input.InitialStock > 0)
        {
            product.Quantity = input.InitialStock;
            // Before go-live, the movement has no source type, id or reference, and no journal
            // entry is posted. The audit text notes that the opening entry comes at go-live.
            var started = await GoLiveService.IsValidatedAsync(db);
            movement = StockMovementService.Record(db, product, input.InitialStock, "StockInitial",
                "Stock initial à la création", started ? "ProductInitialStock" : null, started ? product.Id : null,
                started ? product.Reference : null, user.Id, product.PrixAchat, timestamp,
                lots: product.TracksLots && input.InitialLot != null ? [input.InitialLot with { Quantity = input.InitialStock }] : null);
            if (started) entry = await AccountingService.PostInitialStockEntryAsync(product, input.InitialStock, product.PrixAchat, timestamp, db, user.Id);
            await db.SaveChangesAsync();
        }
        AuditService.Log("Stock", "PRODUCT_CREATED", $"Création de l'article « {product.Name} » ({product.Reference}), {ProductItemType.Label(product.ItemType).ToLowerInvariant()}, catégorie « {product.Categorie} »"
            + (movement != null ? $", stock initial {Qty.Format(input.InitialStock)} {product.UniteMesure} au coût de {AppConfig.FormatAmount(product.PrixAchat)}"
                + (entry != null ? $" (écriture {entry.Numero})" : " (écriture d'ouverture à la mise en service)") : string.Empty),
            "Product", product.Id.ToString(), Snapshot(product), user, db);
        await transaction.CommitAsync();
        // The refresh is requested only after the commit succeeds.
        CloudSync.RequestSnapshotRefresh(["dashboard", "stock"], ["income_statement_monthly", "trial_balance_monthly"], true);
        return product;
    }
}
