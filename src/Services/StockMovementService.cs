using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Journal des mouvements de stock et calcul de la fiche de stock. Un produit dont la quantité
/// change reçoit un mouvement : c'est de là que part la fiche de stock.
/// </summary>
public static class StockMovementService
{
    /// <summary>Fiche de stock d'un produit, sur une période facultative (incluse).</summary>
    public static async Task<StockCard> GetStockCardAsync(
        AppDbContext db, int productId, DateTime? from = null, DateTime? to = null)
    {
        var product = await db.Products.AsNoTracking()
                              .FirstOrDefaultAsync(p => p.Id == productId)
                      ?? throw new InvalidOperationException("Produit introuvable.");

        // Bounds are truncated to whole days, so any time of day passed in is ignored.
        var start = from?.Date;
        // Inclusive upper bound: the last tick of the "to" day, so a 31 March date keeps movements
        // stamped 31 March 23:59:59.
        var end = to?.Date.AddDays(1).AddTicks(-1);

        // Stock d'ouverture : somme des variations antérieures à la période. Purement informatif ;
        // aucun mouvement artificiel n'est créé pour représenter ce stock.
        decimal initial = start == null
            ? 0m
            : await db.StockMovements
                      .Where(m => m.ProductId == productId && m.DateMouvement < start.Value)
                      .SumAsync(m => (decimal?)m.Variation) ?? 0m;

        var query = db.StockMovements.AsNoTracking()
                      .Include(m => m.User)
                      .Include(m => m.Variant)
                      .Where(m => m.ProductId == productId);
        if (start != null) query = query.Where(m => m.DateMouvement >= start.Value);
        if (end != null) query = query.Where(m => m.DateMouvement <= end.Value);

        // Ordering by Id after the date keeps movements sharing a timestamp in insertion order, so
        // the running balance is reproducible.
        var movements = await query.OrderBy(m => m.DateMouvement).ThenBy(m => m.Id).ToListAsync();

        var card = new StockCard { Product = product, From = start, To = to?.Date, StockInitial = initial };
        decimal running = initial;
        foreach (var movement in movements)
        {
            // Reattaches the already loaded product to each untracked movement instead of adding
            // an Include on Product.
            movement.Product = product;
            // Running balance starts from the opening stock: with an opening of 10 and variations
            // +5 then -3, the rows show 15 then 12.
            running += movement.Variation;
            card.Rows.Add(new StockCardRow { Movement = movement, StockProgressif = running });
        }
        card.StockFinal = running;
        card.TotalEntrees = movements.Where(m => m.Variation > 0).Sum(m => m.Variation);
        // Outgoing movements carry negative variations, so the sum is negated to report exits as a
        // positive total.
        card.TotalSorties = -movements.Where(m => m.Variation < 0).Sum(m => m.Variation);
        // Écart entre le journal et la valeur réelle du produit. Sur une période elle n'a pas de
        // sens, d'où la mise à zéro.
        card.EcartAvecStockActuel = end == null ? product.Quantity - running : 0m;
        return card;
    }

    /// <summary>
    /// Contrôle du stock : compare chaque produit stocké à la somme de ses mouvements de stock.
    /// Requêtes regroupées, indépendamment du nombre de produits.
    /// </summary>
    public static async Task<StockCheckResult> CheckStockAsync(AppDbContext db)
    {
        var products = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Name, p.Reference, p.Quantity, p.TracksSerialNumbers, p.HasVariants })
            .ToListAsync();

        // Stock attendu :
        // - sur un produit à simple stock, c'est la somme `Variation` de ses mouvements ;
        // - sur un produit à variantes, chaque variante gère son propre stock : on somme les
        //   mouvements de chaque variante, ils ne comptent pas dans le stock du produit parent.
        // - à numéros de série, c'est le nombre de numéros « En stock ».
        var movementTotals = await db.StockMovements
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Total = g.Sum(m => m.Variation) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Total);
        var serialTotals = await db.SerialNumbers.Where(s => s.Statut == "En stock")
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ProductId, x => x.Count);

        var result = new StockCheckResult { ProductsChecked = products.Count };
        foreach (var product in products)
        {
            // Variant parents are still counted in ProductsChecked even though their own quantity
            // is never compared.
            if (product.HasVariants) continue;        // traité variante par variante, plus bas
            // For a serial-tracked product the movement journal is not consulted at all; only the
            // "En stock" count matters. A product with no movements or no serials is expected to
            // hold zero.
            decimal actual = product.TracksSerialNumbers
                ? serialTotals.TryGetValue(product.Id, out var n) ? n : 0
                : movementTotals.TryGetValue(product.Id, out var sum) ? sum : 0m;
            // Exact decimal comparison: any fractional difference, however small, is reported as a
            // discrepancy.
            if (actual != product.Quantity)
                result.Discrepancies.Add(new StockDiscrepancy
                {
                    ProductId = product.Id,
                    Name = product.Name,
                    Reference = product.Reference,
                    TracksSerialNumbers = product.TracksSerialNumbers,
                    StockActuel = product.Quantity,
                    StockAttendu = actual,
                });
        }

        // Produits à variantes : stock par variante contre la somme des mouvements posés au niveau
        // de la variante, ou le nombre de ses numéros de série « En stock ».
        var variantProducts = products.Where(p => p.HasVariants)
            .ToDictionary(p => p.Id, p => (p.Name, p.TracksSerialNumbers));
        if (variantProducts.Count > 0)
        {
            var productIds = variantProducts.Keys.ToList();
            var variants = await db.ProductVariants.AsNoTracking()
                .Where(v => productIds.Contains(v.ProductId))
                .Select(v => new { v.Id, v.ProductId, v.Libelle, v.Reference, v.Quantity })
                .ToListAsync();

            // Movements without a VariantId on a variant product are excluded here and never
            // checked against any variant.
            var variantMovementTotals = await db.StockMovements
                .Where(m => productIds.Contains(m.ProductId) && m.VariantId != null)
                .GroupBy(m => m.VariantId!.Value)
                .Select(g => new { Id = g.Key, Total = g.Sum(m => m.Variation) })
                .ToDictionaryAsync(x => x.Id, x => x.Total);
            var variantSerialTotals = await db.SerialNumbers
                .Where(s => productIds.Contains(s.ProductId) && s.VariantId != null && s.Statut == "En stock")
                .GroupBy(s => s.VariantId!.Value)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Id, x => x.Count);

            foreach (var variant in variants)
            {
                // Indexer is safe because variants were loaded only for ids present in
                // variantProducts.
                var parent = variantProducts[variant.ProductId];
                decimal actual = parent.TracksSerialNumbers
                    ? variantSerialTotals.TryGetValue(variant.Id, out var n) ? n : 0
                    : variantMovementTotals.TryGetValue(variant.Id, out var sum) ? sum : 0m;
                if (actual != variant.Quantity)
                    result.Discrepancies.Add(new StockDiscrepancy
                    {
                        ProductId = variant.ProductId,
                        VariantId = variant.Id,
                        Name = ProductVariant.DisplayName(parent.Name, variant.Libelle),
                        Reference = variant.Reference,
                        TracksSerialNumbers = parent.TracksSerialNumbers,
                        StockActuel = variant.Quantity,
                        StockAttendu = actual,
                    });
            }
        }

        // Sorted by display name so products and their variants appear in one alphabetical list.
        result.Discrepancies = result.Discrepancies.OrderBy(d => d.Name).ToList();
        return result;
    }

    /// <summary>
    /// Contrôle du stock. Seul un utilisateur autorisé à contrôler le stock peut le lancer.
    /// </summary>
    /// <param name="currentUser">Utilisateur chargé pour le contrôle. Non <see langword="null"/>.</param>
    /// <returns>La liste des écarts trouvés, triée par libellé. Jamais <see langword="null"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="currentUser"/> est <see langword="null"/>.</exception>
    /// <exception cref="UnauthorizedAccessException">L'utilisateur n'est pas administrateur.</exception>
    public static async Task<StockCheckResult> RunStockControlAsync(User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanControlStock)
            throw new UnauthorizedAccessException("Seul un administrateur peut contrôler le stock.");

        // The context is created and disposed here only when the caller did not supply one; a
        // supplied context is left open.
        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var result = await CheckStockAsync(existingDb ?? ownedDb!);
            LoggerService.Log("STOCK",
                $"Contrôle du stock par {currentUser.Nom} (#{currentUser.Id}) : {result.ProductsChecked} produit(s) contrôlé(s), {result.Discrepancies.Count} écart(s).");
            return result;
        }
        finally
        {
            if (ownedDb is not null) await ownedDb.DisposeAsync();
        }
    }

    /// <summary>
    /// Corrige l'écart entre la quantité stockée d'un produit (ou d'une variante) et la somme de ses
    /// mouvements par un ajustement de reprise de données. Pour un article à numéros de série, le
    /// stock est aligné sur les numéros « En stock ». On refuse sans administrateur.
    /// </summary>
    /// <param name="productId">Identifiant du produit concerné.</param>
    /// <param name="currentUser">Utilisateur effectuant l'opération. Non <see langword="null"/>.</param>
    /// <param name="variantId">Identifiant de la variante, si le produit en a.</param>
    /// <returns>L'ajustement créé, ou <see langword="null"/> s'il n'y a rien à corriger.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="currentUser"/> est <see langword="null"/>.</exception>
    /// <exception cref="UnauthorizedAccessException">L'utilisateur n'est pas administrateur.</exception>
    /// <exception cref="InvalidOperationException">Produit introuvable.</exception>
    public static async Task<StockAdjustment?> FixDiscrepancyAsync(
        int productId, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanControlStock)
            throw new UnauthorizedAccessException("Seul un administrateur peut corriger un écart de stock.");

        var ownedDb = existingDb == null ? new AppDbContext() : null;

        try
        {
            var db = existingDb ?? ownedDb!;
            // Nestable transaction so the call can join a transaction already opened on a caller's
            // context.
            await using var transaction = await db.Database.BeginNestableTransactionAsync();

            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId)
                          ?? throw new InvalidOperationException("Produit introuvable.");

            // L'écart peut viser une variante précise, d'où le choix de la quantité à aligner :
            // celle de la variante si elle est désignée, celle du produit sinon. L'historique
            // récupéré porte alors le même VariantId, dont on tient compte dans la somme.
            ProductVariant? variant = null;
            decimal variation;
            string comment;
            if (product.HasVariants && variantId != null)
            {
                variant = await VariantService.ResolveAsync(db, product, variantId);
                if (product.TracksSerialNumbers)
                {
                    var serialCount = await db.SerialNumbers.CountAsync(
                        s => s.VariantId == variant.Id && s.Statut == "En stock");
                    // Serial-tracked case: the stored quantity moves to the serial count, and the
                    // adjustment is the difference, e.g. 3 in stock against a quantity of 5 gives
                    // -2.
                    variation = serialCount - variant.Quantity;
                    comment = $"Stock de la variante « {variant.Libelle} » aligné sur ses numéros de série « En stock » " +
                              $"({Qty.Format(variant.Quantity)} → {serialCount})";
                    // Only the serial-tracked branches change the stored quantity; the
                    // movement-based branches leave it as is and add the missing movement instead.
                    VariantService.AddQuantity(product, variant, variation);
                }
                else
                {
                    var sum = await db.StockMovements.Where(m => m.VariantId == variant.Id).SumAsync(m => (decimal?)m.Variation) ?? 0m;
                    // Opposite sign convention to the serial branch: the journal is brought up to
                    // the stored quantity, e.g. quantity 8 with movements summing to 5 gives +3.
                    variation = variant.Quantity - sum;
                    comment = $"Mouvements manquants de la variante « {variant.Libelle} » repris dans le journal " +
                              $"(somme des mouvements {Qty.Format(sum)}, stock {Qty.Format(variant.Quantity)})";
                }
            }
            else if (product.TracksSerialNumbers)
            {
                var serialCount = await db.SerialNumbers.CountAsync(
                    s => s.ProductId == productId && s.Statut == "En stock");
                variation = serialCount - product.Quantity;
                comment = $"Stock aligné sur les numéros de série « En stock » ({Qty.Format(product.Quantity)} → {serialCount})";
                // The product quantity is set before Record, which reads it for StockApres.
                product.Quantity = serialCount;
            }
            else
            {
                var sum = await db.StockMovements.Where(m => m.ProductId == productId).SumAsync(m => (decimal?)m.Variation) ?? 0m;
                variation = product.Quantity - sum;
                comment = $"Mouvements manquants repris dans le journal (somme des mouvements {Qty.Format(sum)}, stock {Qty.Format(product.Quantity)})";
            }

            // Nothing to correct: rolling back drops the quantity change already made in memory
            // from the transaction, and null is returned.
            if (variation == 0m)
            {
                await transaction.RollbackAsync();
                return null;
            }

            var now = DateTime.Now;
            var adjustment = new StockAdjustment
            {
                Numero = AppDbContext.GetNextStockAdjustmentNumber(db, now.Year),
                Date = now,
                ProductId = product.Id,
                QuantiteDelta = variation,
                VariantId = variant?.Id,
                Motif = "Reprise de données",
                Commentaire = comment,
                CoutUnitaire = variant != null ? variant.PrixAchat : product.PrixAchat,
                ValeurDelta = Math.Round(variation * (variant != null ? variant.PrixAchat : product.PrixAchat), 0),
                UserId = currentUser.Id,
                AutorisePar = currentUser.Id,
            };
            db.StockAdjustments.Add(adjustment);
            // First save gives the adjustment its Id, which the movement below references as its
            // source.
            await db.SaveChangesAsync();

            Record(db, product,
                variation, "Ajustement",
                $"Reprise de données {adjustment.Numero} — " + comment,
                sourceType: "StockAdjustment", sourceId: adjustment.Id, sourceNumero: adjustment.Numero,
                userId: currentUser.Id, date: now, variant: variant,
                lots: product.TracksLots && variation > 0 ? LotService.RegularizationPick(variation, now) : null);

            // Second save persists the movement and lot allocations; the commit makes both saves
            // atomic with the adjustment.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            LoggerService.Log("STOCK",
                $"Ajustement de reprise {adjustment.Numero} sur « {product.Name} » ({adjustment.QuantiteDisplay}) par {currentUser.Nom} (#{currentUser.Id}), autorisation d'administrateur implicite. {comment}.");

            return adjustment;
        }
        finally
        {
            if (ownedDb is not null) await ownedDb.DisposeAsync();
        }
    }

    /// <summary>
    /// Enregistre un mouvement de stock (à appeler <em>après</em> avoir modifié
    /// <see cref="Product.Quantity"/>, sans SaveChanges : il est persisté avec l'opération en cours).
    /// </summary>
    public static StockMovement Record(AppDbContext db, Product product, decimal variation,
        string motifCode, string label, string? sourceType = null, int? sourceId = null,
        string? sourceNumero = null, int? userId = null, decimal? unitCost = null,
        DateTime? date = null, ProductVariant? variant = null, SaleLine? saleLine = null,
        IReadOnlyList<LotPick>? lots = null, int? warehouseId = null, bool explicitWarehouse = false)
    {
        // Unknown motif codes fall back on the sign of the variation.
        var libelleMouvement = motifCode switch
        {
            "Reception" or "StockInitial" => "Entrée / Réappro",
            "Vente" => "Sortie / Vente",
            "RetourClient" => "Retour client",
            "RetourFournisseur" => variation < 0 ? "Retour fournisseur" : "Annulation retour fournisseur",
            "Ajustement" => "Ajustement inventaire",
            _ => variation < 0 ? "Sortie / Vente" : "Entrée / Réappro",
        };

        // Serial-tracked products only accept whole quantities, whatever the product's decimal
        // setting.
        var trackedDecimals = product.TracksSerialNumbers ? 0 : product.DecimalesQuantite;
        // Rejected before normalizing, so an over-precise quantity raises an error instead of
        // being silently rounded.
        if (Qty.ExceedsDecimals(variation, trackedDecimals))
            throw new InvalidOperationException(Qty.DecimalsError(product.Name, product.UniteMesure, trackedDecimals));
        variation = Qty.Normalize(variation);

        var movement = new StockMovement
        {
            ProductId = product.Id,
            DateMouvement = date ?? DateTime.Now,
            TypeMouvement = libelleMouvement,
            Quantite = libelleMouvement == "Ajustement inventaire" ? variation : Math.Abs(variation),
            Variation = variation,
            PrixAchatUnitaire = unitCost
                ?? ((variant != null && product.HasVariants) ? variant.PrixAchat : product.PrixAchat),
            StockApres = (variant != null && product.HasVariants) ? variant.Quantity : product.Quantity,
            // PMP après mouvement, sur la variante si elle est utilisée.
            PumpApres = (variant != null && product.HasVariants) ? variant.PrixAchat : product.PrixAchat,
            Motif = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            MotifCode = motifCode,
            SourceType = sourceType,
            SourceId = sourceId,
            SourceNumero = sourceNumero,
            UserId = userId,
            WarehouseId = explicitWarehouse ? warehouseId : WarehouseContext.Current,
        };
        // Variante déjà enregistrée : on pose sa clé ; sinon on passe par l'objet de navigation.
        if (variant != null)
        {
            // An unsaved variant has no Id yet; linking through the navigation lets EF Core fill
            // the key on save.
            if (variant.Id > 0) movement.VariantId = variant.Id;
            else movement.Variant = variant;
        }

        db.StockMovements.Add(movement);

        // A zero variation creates the movement but allocates no lots.
        if (product.TracksLots && variation != 0)
            LotService.Allocate(db, product, variant ?? VariantService.Resolve(db, product, null), movement,
                                variation, lots, saleLine);
        return movement;
    }
}
