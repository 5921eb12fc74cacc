/*
 * Replaces a product's variant set with the rows of a grid snapshot, working through one EF Core
 * context. The attribute links are synced first, then each grid row either creates a variant or
 * updates the stored one with its Id, and stored variants whose Id is absent from the snapshot are
 * removed. One save gives the new variants their ids; only after it are their creation audits,
 * initial stock movements and, once go-live is validated, accounting entries written, followed by
 * a second save. The single moment argument stamps every date written here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.Services.Catalog
{
    public static partial class ProductService
    {
        // ---------------- VARIANTS (grid editor, REPLACE semantics) ----------------

        /// <summary>
        /// Synchronises the variants of a product with a grid snapshot: creates, updates
        /// (identified by Id) and deletes the variants missing from the snapshot, then records
        /// the initial stock of the newly created ones.
        /// </summary>
        public static async Task SaveVariantsAsync(AppDbContext db, User? user, Product product, ProductInput input,
            ProductLocks? locks, DateTime moment)
        {
            // Captured before the flag is overwritten; the reference fallback below lets the
            // default variant inherit the product reference only on the first switch from a plain
            // product.
            bool wasPlain = !product.HasVariants;
            product.HasVariants = true; // a product with a snapshot is a variant model by definition
            // A new product has Id 0 until saved, and the links and variants below copy
            // product.Id, so the key must be generated first.
            if (product.Id == 0) await db.SaveChangesAsync(); // an id for the attribute links

            // Attribute definition : replace (positions are the model order)
            var oldLinks = await db.ProductAttributeLinks.Where(l => l.ProductId == product.Id).ToListAsync();
            // Links whose attribute left the list are dropped; the others stay and are only
            // renumbered. Example: old [A,B,C], input [C,A] gives B removed, C at position 1, A at
            // position 2.
            db.ProductAttributeLinks.RemoveRange(oldLinks.Where(
                l => !input.AttributeIds.Contains(l.AttributeId)));
            for (int i = 0; i < input.AttributeIds.Count; i++)
            {
                // Searching oldLinks, which still holds removed links, is harmless because a
                // removed attribute is never in the input list.
                var link = oldLinks.FirstOrDefault(l => l.AttributeId == input.AttributeIds[i]);
                if (link == null)
                    db.ProductAttributeLinks.Add(new ProductAttributeLink
                    {
                        ProductId = product.Id,
                        AttributeId = input.AttributeIds[i],
                        Position = i + 1
                    });
                else
                    link.Position = i + 1;
            }
            // The human label of each referenced value (FK-safe) : "Taille : M, Palette : Midnight"
            var valueIds = input.Variants.SelectMany(v => v.ValueIds).Distinct().ToList();
            // Only values referenced by some row are loaded, untracked since they are only read;
            // an unknown id is simply absent, which the reference proposal filters out with
            // ContainsKey.
            var values = await db.ProductAttributeValues.AsNoTracking()
                .Where(v => valueIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id);

            var rows = await db.ProductVariants.Include(v => v.Values)
                .Where(v => v.ProductId == product.Id).ToListAsync();
            // Read once here; it decides below whether movements carry a source and whether an
            // accounting entry is posted.
            bool stockValidated = await GoLiveService.IsValidatedAsync(db);
            // Variants already in use; only looked up once the product has stock movements.
            HashSet<int> used = locks is { HasMovements: true }
                ? await UsedVariantIdsAsync(db, product.Id) : new HashSet<int>();

            // Upsert, in the grid order.
            var created = new List<(ProductVariant Row, decimal InitialStock)>();
            // Shared by new and existing rows, so SortOrder becomes the 1-based grid position of
            // every kept row.
            int order = 0;
            foreach (var row in input.Variants)
            {
                // A row with an Id must match one of this product's loaded variants, since First
                // throws when none matches.
                var existing = row.Id == null ? null : rows.First(v => v.Id == row.Id.Value);
                string label = VariantService.Label(row.ValueIds, input.AttributeIds, values);
                string? reference = Clean(row.Reference);
                // Reference order: the cleaned grid value, else the former product reference for
                // the default variant, else a proposal from the product reference and the names of
                // known values, made unique by UniqueVariantReferenceAsync.
                if (reference == null && (existing?.IsDefault ?? false) && wasPlain)
                    reference = product.Reference; // the corridor keeps its former reference
                reference ??= await UniqueVariantReferenceAsync(db,
                    VariantService.ProposeReference(product.Reference,
                        row.ValueIds.Where(values.ContainsKey).Select(id => values[id].Name)),
                    product.Id);
                // Prices live in whole currency units (not divisible) : rounded like product
                // prices, a cost included
                decimal cost = Math.Round(row.PrixAchat, 0, MidpointRounding.AwayFromZero);
                if (existing == null)
                {
                    // The price is rounded like the cost (1249.5 becomes 1250) and a null price
                    // stays null; IsArchived is the inverse of the grid's active flag.
                    var variant = new ProductVariant
                    {
                        ProductId = product.Id,
                        Reference = reference,
                        CodeBarre = Clean(row.CodeBarre),
                        Libelle = label,
                        PrixAchat = cost,
                        Price = row.Price is { } price
                            ? Math.Round(price, 0, MidpointRounding.AwayFromZero) : null,
                        StockMinimum = row.StockMinimum,
                        ImagePath = Clean(row.ImagePath),
                        IsArchived = !row.IsActive,
                        SortOrder = ++order,
                        DateCreation = moment,
                        DateModification = moment
                    };
                    foreach (var id in row.ValueIds)
                        variant.Values.Add(new ProductVariantValue { AttributeValueId = id });
                    db.ProductVariants.Add(variant);
                    ProductImageService.StoreInDatabase(db, variant.ImagePath); // variants too
                    // Queued with its initial stock because the movement, audit and accounting
                    // entry need the Id generated by the save after the loop.
                    created.Add((variant, row.InitialStock));
                    continue;
                }

                // Anonymous types compare member by member, so the Equals check below is true only
                // when none of these seven fields changed; ImagePath, SortOrder and value links
                // are outside the snapshot, so changing only them logs nothing.
                var before = new { existing.Reference, existing.CodeBarre, existing.Libelle,
                    existing.Price, existing.PrixAchat, existing.StockMinimum, existing.IsArchived };
                existing.Reference = reference;
                existing.CodeBarre = Clean(row.CodeBarre);
                existing.Libelle = label;
                existing.Price = row.Price is { } price2
                    ? Math.Round(price2, 0, MidpointRounding.AwayFromZero) : null;
                existing.StockMinimum = row.StockMinimum;
                existing.ImagePath = Clean(row.ImagePath);
                ProductImageService.StoreInDatabase(db, existing.ImagePath);
                existing.IsArchived = !row.IsActive;
                existing.SortOrder = ++order;
                // The average cost only follows the grid at zero stock (the same rule as a
                // product/lot cost). Once stocked, it follows the stock corrections, so the
                // asset balance keeps agreeing with the stock valuation : a stocked variant
                // keeps its cost here, as a simple (zero) correction does.
                if (!used.Contains(existing.Id) && existing.Quantity == 0)
                    existing.PrixAchat = cost;
                // ToList copies the matches first so the collection is not changed while it is
                // enumerated.
                foreach (var value in existing.Values.Where(v => !row.ValueIds.Contains(v.AttributeValueId)).ToList())
                    existing.Values.Remove(value);
                // Only ids not yet linked are added, so an unchanged value set leaves the
                // collection as it was.
                foreach (var id in row.ValueIds.Where(id => !existing.Values.Any(v => v.AttributeValueId == id)))
                    existing.Values.Add(new ProductVariantValue { VariantId = existing.Id, AttributeValueId = id });
                existing.DateModification = moment;
                var afterUpsert = new { existing.Reference, existing.CodeBarre, existing.Libelle,
                    existing.Price, existing.PrixAchat, existing.StockMinimum, existing.IsArchived };
                if (!Equals(before, afterUpsert))
                {
                    // The action is chosen by precedence: an archive flag change wins, then a
                    // price or cost change, else a plain update; the message adds old and new
                    // prices only for a price or cost change.
                    bool priceChanged = before.Price != afterUpsert.Price || before.PrixAchat != afterUpsert.PrixAchat;
                    AuditService.Log("Stock",
                        before.IsArchived != afterUpsert.IsArchived ? (afterUpsert.IsArchived ? "VARIANT_ARCHIVED" : "VARIANT_RESTORED") :
                        priceChanged ? "VARIANT_PRICE_CHANGED" : "VARIANT_UPDATED",
                        $"Variante « {existing.FullName(product)} » ({existing.Reference}) modifiée" +
                        (priceChanged ? $" : prix {FormatPrice(before.Price, product)} → {FormatPrice(afterUpsert.Price, product)}, coût {AppConfig.FormatAmount(before.PrixAchat)} → {AppConfig.FormatAmount(afterUpsert.PrixAchat)}" : string.Empty),
                        "ProductVariant", existing.Id.ToString(), new { Avant = before, Apres = afterUpsert }, user, db);
                }
            }

            // Rows without an Id are new variants, so only stored variants named by an Id in the
            // snapshot survive.
            var kept = input.Variants.Where(v => v.Id.HasValue).Select(v => v.Id!.Value).ToHashSet();
            foreach (var dropped in rows.Where(v => !kept.Contains(v.Id)).ToList())
            {
                db.ProductVariants.Remove(dropped); // never allocated : Restrict keeps it safe
                AuditService.Log("Stock", "VARIANT_DELETED",
                    $"Suppression de la variante « {dropped.FullName(product)} » ({dropped.Reference}), jamais utilisée",
                    "ProductVariant", dropped.Id.ToString(), null, user, db);
            }

            // Applies the upserts and deletions, and assigns the ids that the queued variants need
            // below.
            await db.SaveChangesAsync();

            foreach (var (row, initialStock) in created)
            {
                AuditService.Log("Stock", "VARIANT_CREATED",
                    $"Création de la variante « {row.FullName(product)} » ({row.Reference}), prix {FormatPrice(row.Price, product)}, coût {AppConfig.FormatAmount(row.PrixAchat)}" +
                    (initialStock > 0 ? $", stock initial {Qty.Format(initialStock)} {product.UniteMesure}" : string.Empty),
                    "ProductVariant", row.Id.ToString(), null, user, db);
                // A zero or negative initial stock is only audited, with no quantity, movement or
                // entry.
                if (initialStock <= 0) continue;
                VariantService.AddQuantity(product, row, initialStock);
                // Source fields are filled only after go-live validation. For a lot-tracked
                // product, each new variant gets its own copy of InitialLot, with LotId cleared
                // and Quantity set to that variant's stock.
                StockMovementService.Record(db, product, initialStock, "StockInitial",
                    "Stock initial à la création",
                    sourceType: stockValidated ? "ProductInitialStock" : null,
                    sourceId: stockValidated ? row.Id : null,
                    sourceNumero: stockValidated ? row.Reference : null,
                    userId: user.Id, unitCost: row.PrixAchat, date: moment, variant: row,
                    lots: product.TracksLots && input.InitialLot != null
                        ? new[] { input.InitialLot with { LotId = null, Quantity = initialStock } }
                        : null);
                // Posted at the rounded variant cost, only once stock is validated, matching the
                // sourced movement above.
                if (stockValidated)
                    await AccountingService.PostInitialStockEntryAsync(product, initialStock,
                        row.PrixAchat, moment, db, user.Id, "VariantInitialStock", row.Id,
                        VariantService.LineName(product, row), row.Reference);
            }
            // Persists the quantities and movements added in the loop above.
            await db.SaveChangesAsync();
        }
    }
}
