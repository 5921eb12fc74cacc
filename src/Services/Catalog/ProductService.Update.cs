/*
 * Updates an existing product inside a nestable transaction. It checks edit rights, then validates
 * the input against the stored product and its locks, and applies the changes. If lot tracking is
 * newly turned on while stock is held, it creates opening lots. It then saves variants, options
 * and composition, audits only the fields that changed, and asks for a cloud refresh once the
 * transaction is committed. Validation problems are thrown as ProductValidationException, keyed by
 * field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

public static partial class ProductService
{
    public static async Task<Product> UpdateAsync(
        AppDbContext db, User user, int productId, ProductInput input)
    {
        if (!CanEdit(user))
        {
            throw new UnauthorizedAccessException(ReadOnlyMessage);
        }
        await CatalogService.EnsureUnitsAsync(db);
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId)
            ?? throw new ProductValidationException(new Dictionary<string, string>
            {
                ["Name"] = "Cet article n'existe plus.",
            });
        var locks = await GetLocksAsync(db, productId);
        // The category comes from the input first, then from the product's current category, and
        // only then from the default category. For example, a null input with a stored category 5
        // keeps 5.
        int? categoryId = input.CategoryId
            ?? product.CategoryId
            ?? (await CatalogService.EnsureDefaultCategoryAsync(db)).Id;
        input.CategoryId = categoryId;
        // Initial stock is zeroed before validation and Apply, so an update never carries an
        // initial-stock value through them.
        input.InitialStock = 0m;
        var errors = await ValidateAsync(db, input, product, locks);
        if (errors.Count > 0)
        {
            throw new ProductValidationException(errors);
        }

        // The snapshot and the two flags are captured before Apply mutates the product. They are
        // compared later to find changed fields, an archive toggle and a newly enabled lot
        // tracking.
        var before = Snapshot(product);
        var wasArchived = product.IsArchived;
        var tracksLots = product.TracksLots;
        var category = await LoadCategoryAsync(db, input.CategoryId);
        Supplier? supplier = null;
        if (input.SupplierId is { } supplierId)
        {
            supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == supplierId);
        }
        var units = await db.ProductUnits.AsNoTracking().ToListAsync();
        var sellUnit = CatalogService.CanonicalizeUnitName(
            units, input.UniteMesure, "Unité");
        // A blank purchase unit stays null instead of being canonicalized with an empty fallback.
        var purchaseUnit = string.IsNullOrWhiteSpace(input.UniteAchat)
            ? null
            : CatalogService.CanonicalizeUnitName(
                units, input.UniteAchat, string.Empty);
        product.Reference = input.Reference.Trim();
        await RecordReferenceAsync(db, product.Reference);
        // The flag passed to Apply is true only when the product has no stock movements.
        Apply(product, input, category, supplier,
            !locks.HasMovements, sellUnit, purchaseUnit);
        // Serial-tracked products always get zero quantity decimals; other products take the
        // decimals of their selling unit.
        product.DecimalesQuantite = product.TracksSerialNumbers
            ? 0
            : await CatalogService.UnitDecimalsAsync(db, product.UniteMesure);
        product.DateModification = DateTime.Now;
        ProductImageService.StoreInDatabase(db, product.ImagePath);
        // Stock d'ouverture éventuel pour les articles suivis par lots.
        if (!tracksLots && product.TracksLots && product.Quantity > 0)
        {
            // Each variant holding stock is mapped to the lot picks supplied for its id, or to an
            // empty list when none were given.
            var forSuggestion = new Dictionary<ProductVariant, List<LotPick>>();
            if (product.HasVariants)
            {
                var variants = await db.ProductVariants
                    .Where(v => v.ProductId == product.Id && v.Quantity > 0)
                    .ToListAsync();
                foreach (var v in variants)
                {
                    forSuggestion[v] = input.OpeningLots != null
                        && input.OpeningLots.TryGetValue(v.Id, out var lp)
                        ? lp : new List<LotPick>();
                }
            }
            else
            {
                // A product without variants resolves a single variant, whose lot picks are looked
                // up under key 0.
                var zero = await VariantService.ResolveAsync(db, product);
                forSuggestion[zero] = input.OpeningLots != null
                    && input.OpeningLots.TryGetValue(0, out var lp) ? lp : new List<LotPick>();
            }
            try
            {
                LotService.CreateOpeningLots(db, user, product, forSuggestion);
            }
            catch (InvalidOperationException invalid)
            {
                throw new ProductValidationException(new Dictionary<string, string>
                {
                    ["TracksLots"] = invalid.Message,
                });
            }
        }
        if (input.HasVariants)
        {
            await SaveVariantsAsync(db, user, product, input, locks, DateTime.Now);
        }
        // Pending changes are saved before options and composition are written and before the
        // after-snapshot is taken.
        await db.SaveChangesAsync();
        await SaveOptionsAndCompositionAsync(db, user, product, input);
        var after = Snapshot(product);
        // Keys whose values differ are collected, and Equals also handles nulls. For example, a
        // value going from 10 to 12 lists that key, while an unchanged null does not.
        var changed = before.Where(kv => !Equals(kv.Value, after[kv.Key]))
            .Select(kv => kv.Key).ToList();
        if (changed.Count > 0)
        {
            AuditService.Log("Stock", "PRODUCT_UPDATED",
                $"Modification de l'article « {product.Name} » ({product.Reference}) : " +
                $"{string.Join(", ", changed)}", "Product", product.Id.ToString(),
                new
                {
                    Before = changed.ToDictionary(c => c, c => before[c]),
                    After = changed.ToDictionary(c => c, c => after[c])
                }, user, db);
        }
        if (wasArchived != product.IsArchived)
        {
            LogArchive(db, user, product);
        }
        await tx.CommitAsync();
        // The refresh is requested only after the commit succeeds.
        CloudSync.RequestSnapshotRefresh(new[] { "dashboard", "stock" });
        return product;
    }
}
