/*
 * Imports product rows in two passes: one creates new products and the other updates existing
 * ones, with suppliers, categories, units and variant attributes resolved first so every product
 * can point at them. A single BatchWriter carries the database context, cancellation token, clock,
 * options, batch and user through every step, and records each created or updated entity. New
 * products are saved per chunk before their Ids feed initial stock movements and the audit trail.
 * Updates load the targeted products by Id, reapply the plan and, when stock or purchase price
 * moves, replace the old movements with one initial stock while keeping their signatures for undo.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportService
{
    // --- Exécution ------------------------------------------------------------------------

    private static async Task ApplyProductsAsync(BatchWriter w, List<ImportRow> allRows)
    {
        var db = w.Db;
        // Holds every row with a product plan, both new products (ExistingId null) and updates;
        // the two chunk loops below split them on ExistingId.
        var creates = allRows.Where(r => r.Plan is ProductPlan).ToList();

        // Fournisseurs : recyclés par clé normalisée, créés sinon. Lus en projection pour ne
        // pas matérialiser les intitulés.
        var suppliers = new Dictionary<string, (int Id, string Name)>(StringComparer.Ordinal);
        // TryAdd keeps the first supplier met for a normalized key, so when several stored names
        // share a key, later ones are ignored.
        foreach (var c in await db.Suppliers.AsNoTracking().Select(s => new { s.Id, s.Name }).ToListAsync(w.Token))
            suppliers.TryAdd(SupplierNameNormalization.Normalize(c.Name), (c.Id, c.Name));
        // Blank names are dropped and the rest trimmed; names with the same normalized key
        // collapse to one entry spelled like its first occurrence, and keys already known are
        // skipped.
        var pending = creates.Select(r => ((ProductPlan)r.Plan!).Supplier).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim())
            .GroupBy(SupplierNameNormalization.Normalize).Where(g => !suppliers.ContainsKey(g.Key)).Select(g => g.First()).ToList();
        if (pending.Count > 0)
        {
            var created = pending.Select(n => new Supplier { Name = n }).ToList();
            db.Suppliers.AddRange(created);
            // Saving before the loop below gives the new suppliers the Ids that the map and the
            // Created record need.
            await w.SaveAsync();
            // Entries for created suppliers are keyed by their NameKey, overwriting any entry with
            // the same key.
            foreach (var s in created) { suppliers[s.NameKey] = (s.Id, s.Name); w.Created("Supplier", s.Id); }
            // Les fiches fournisseurs doivent exister avant tout produit qui les attend.
            await w.FlushAsync(0);
        }

        // The returned map is keyed by normalized category path and read by AddCategories; units
        // are only ensured, and their result is not kept.
        var categoryIds = await EnsureCategoriesAsync(w, creates.Select(r => ((ProductPlan)r.Plan!).Categorie!));
        await EnsureUnitsAsync(w, creates.Select(r => ((ProductPlan)r.Plan!).Unite!));
        // Catégorie du produit : l'identifiant du chemin retrouvé ou créé ci-dessus ; un produit
        // sans catégorie reste dans « Général ».
        void AddCategories(BatchWriter writer, Product product, ProductPlan plan)
        {
            if (categoryIds.TryGetValue(ProductCategory.Normalize(product.Categorie), out var categoryId))
                product.CategoryId = categoryId;
        }
        // Only plans with variants are passed; the returned pairs are handed to AddVariants for
        // each such product.
        var attrPairs = await EnsureAttributesAsync(w, creates.Select(r => (ProductPlan)r.Plan!).Where(p => p.HasVariants).ToList());

        // A stock date equal to today keeps the current time; any other day is used at midnight,
        // e.g. the 3rd at 00:00 rather than the import's time.
        var stockDate = w.Options.StockDate.Date == w.Now.Date ? w.Now : w.Options.StockDate.Date;

        // New products only, processed ChunkSize rows at a time so each chunk is saved and flushed
        // on its own.
        foreach (var chunk in creates.Where(r => ((ProductPlan)r.Plan!).ExistingId == null).Chunk(ChunkSize))
        {
            var products = new List<Product>(chunk.Length);
            var variants = new Dictionary<Product, ProductPlan>();
            var withVariants = new List<(Product Product, List<(ProductVariant Variant, decimal Qty)> Made)>();
            foreach (var row in chunk)
            {
                var plan = (ProductPlan)row.Plan!;
                var product = new Product { Reference = plan.Reference, DateCreation = w.Now, DateModification = w.Now };
                // An absent, blank-after-lookup or unknown supplier name gives a null Id and an
                // empty name.
                var supplier = plan.Supplier is { } supplierName && suppliers.TryGetValue(SupplierNameNormalization.Normalize(supplierName), out var known)
                    ? (known.Id, known.Name) : ((int?)null, "");
                ImportApply.Product(plan, product, supplier.Item1, supplier.Item2);
                // Un produit sans stock ou suivi par numéro de série ne suit pas de lot.
                product.TracksLots = plan.TracksLots && product.IsStocked && !product.TracksSerialNumbers;
                AddCategories(w, product, plan);
                // AddVariants returns each variant built with its quantity, kept until after the
                // save when stock can be written.
                if (plan.HasVariants) withVariants.Add((product, AddVariants(w, product, plan, attrPairs)));
                products.Add(product);
                // Maps each product back to its plan so lot, expiry and per-variant data stay
                // reachable after the save.
                variants[product] = plan;
            }
            db.Products.AddRange(products);
            // This save gives the products the Ids used by Created, InitialStock and the audit
            // entry below.
            await w.SaveAsync();
            // Stock initial : un seul coup si le produit n'a pas de variantes.
            foreach (var product in products)
            {
                w.Created("Product", product.Id);
                // Products with variants get stock per variant instead, serial-tracked products
                // get none here, and a zero quantity writes nothing.
                if (!product.HasVariants && !product.TracksSerialNumbers && product.Quantity > 0)
                    w.InitialStock(product, product.Quantity, InitialStockLabel, product.PrixAchat, stockDate, null,
                        LotsFor(product, variants[product].Lot, variants[product].Peremption, product.Quantity));
            }
            // Variantes : leur stock, variante par variante, puis la trace d'audit.
            foreach (var (product, made) in withVariants)
            {
                var planVariants = variants[product].Variants;
                foreach (var (variant, qty) in made.Where(t => t.Qty > 0))
                {
                    // Variants are matched to their plan by Reference; with no match, lot and
                    // expiry are passed as null.
                    var variantPlan = planVariants.FirstOrDefault(v => v.Reference == variant.Reference);
                    w.InitialStock(product, qty, InitialStockLabel, variant.PrixAchat, stockDate, variant,
                        LotsFor(product, variantPlan?.Lot, variantPlan?.Peremption, qty));
                }
                // The message gives the full variant count but lists only the first 20 as
                // reference=label=quantity.
                AuditService.Log("Stock", "VARIANT_CREATED", $"Import {w.Batch.Numero} : article « {product.Name} » ({product.Reference}) créé avec {made.Count} variante(s) : "
                    + string.Join(", ", made.Take(20).Select(t => $"{t.Variant.Reference}={t.Variant.Libelle}={t.Qty}")),
                    "Product", product.Id.ToString(), null, w.User, db);
            }
            await w.FlushAsync(chunk.Length);
        }

        // --- Mise à jour ------------------------------------------------------------------
        foreach (var chunk in creates.Where(r => ((ProductPlan)r.Plan!).ExistingId != null).Chunk(ChunkSize))
        {
            // Updates: the products are loaded tracked, so the changes made by ImportApply.Product
            // are picked up by the entity entry.
            var productIds = chunk.Select(r => ((ProductPlan)r.Plan!).ExistingId!.Value).ToList();
            var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, w.Token);
            // Movements are loaded only for products whose plan carries a stock quantity; for the
            // others the lookup returns no moves.
            var stockIds = chunk.Select(r => (ProductPlan)r.Plan!).Where(p => p.StockQuantity.HasValue).Select(p => p.ExistingId!.Value).ToList();
            var ledger = (await db.StockMovements.Where(m => stockIds.Contains(m.ProductId)).ToListAsync(w.Token))
                .ToLookup(m => m.ProductId);
            foreach (var row in chunk)
            {
                var plan = (ProductPlan)row.Plan!;
                // A planned product that no longer exists aborts the import instead of being
                // recreated.
                if (!products.TryGetValue(plan.ExistingId!.Value, out var product))
                    throw new ImportException($"Le produit « {plan.Reference} » a été supprimé pendant l'import. Relancez le contrôle.");
                // Snapshot taken before the plan is applied, to tell whether quantity or purchase
                // price actually changed.
                decimal beforeQty = product.Quantity, beforePa = product.PrixAchat;
                var supplier = plan.Supplier is { } supplierName && suppliers.TryGetValue(SupplierNameNormalization.Normalize(supplierName), out var known)
                    ? (known.Id, known.Name) : ((int?)null, "");
                ImportApply.Product(plan, product, supplier.Item1, supplier.Item2);
                AddCategories(w, product, plan);
                product.DateModification = w.Now;

                Dictionary<string, object?>? stockDetails = null;
                // With no stock quantity in the plan, or no change, the movement history is left
                // untouched.
                if (plan.StockQuantity.HasValue && (product.Quantity != beforeQty || product.PrixAchat != beforePa))
                {
                    // Le stock a changé : les anciens mouvements sont remplacés par un stock initial,
                    // et leur signature d'origine est conservée pour que « Annuler la mise à jour »
                    // les rétablisse à l'identique.
                    var moves = ledger[product.Id].ToList();
                    // A sale or reception in the history aborts the whole import instead of
                    // erasing it.
                    if (moves.Any(m => m.MotifCode == StockMovementMotif.Vente || m.MotifCode == StockMovementMotif.Reception))
                        throw new ImportException($"Le produit « {plan.Reference} » a reçu un mouvement de stock pendant l'import. Relancez le contrôle.");
                    // Signatures are taken before RemoveRange so the removed movements can be
                    // rebuilt.
                    stockDetails = new() { [MovementsKey] = moves.Select(MovementSignature).ToList() };
                    db.StockMovements.RemoveRange(moves);
                    if (!product.TracksSerialNumbers && product.Quantity > 0)
                        w.InitialStock(product, product.Quantity, InitialStockLabel, product.PrixAchat, stockDate, null, null);
                }
                // stockDetails stays null unless movements were replaced.
                w.Updated("Product", product.Id, db.Entry(product), stockDetails);
            }
            await w.FlushAsync(chunk.Length);
        }
    }

    /// <summary>
    /// Les valeurs enregistrées d'un mouvement (ses propriétés simples, clé comprise), pour le
    /// recréer à l'identique à l'annulation de la mise à jour.
    /// </summary>
    private static Dictionary<string, object?> MovementSignature(StockMovement movement) =>
        typeof(StockMovement).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite
                        && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))
                        && !Attribute.IsDefined(p, typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute)))
            .ToDictionary(p => p.Name, p => p.GetValue(movement));
}
