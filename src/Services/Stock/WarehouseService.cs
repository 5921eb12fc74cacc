/*
 * Manages physical warehouses and computes how much stock each one holds. The principal warehouse
 * is implicit: each secondary warehouse holds the sum of its stock movements, and the principal
 * holds the product's or variant's total quantity minus those sums. PrincipalAsync creates the
 * principal row on demand, and most methods call it first so they know which Id to exclude.
 * Per-warehouse figures flow from StockByWarehouseAsync into AvailableAsync, which DeactivateAsync
 * and TransferAsync use for their checks; lot and serial availability come from LotsAvailableAsync
 * and SerialsAvailableAsync. TransferAsync validates every line, then writes a transfer record and
 * paired outgoing and incoming movements inside one database transaction.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Stock;

/// <summary>
/// Dépôts physiques. Le stock porte une colonne WarehouseId ; ce service est
/// le point unique qui la remplit et qui tient ces règles :
/// <list type="bullet">
///   <item>le <b>dépôt principal</b> est référencé par <c>null</c> (les données
///   existantes restent valides sans migration) ;</item>
///   <item>le stock du principal est implicite : <c>Product.Quantity</c> moins
///   la somme des dépôts secondaires ;</item>
///   <item>un transfert ne modifie pas le stock global : sortie d'un dépôt,
///   entrée dans l'autre.</item>
/// </list>
/// </summary>
public static class WarehouseService
{
    /// <summary>
    /// Returns the first warehouse flagged EstPrincipal, or creates and saves one. Once that row is
    /// saved, later calls return it instead of adding another, and its Id is what the other methods
    /// compare movements against.
    /// </summary>
    public static async Task<Warehouse> PrincipalAsync(AppDbContext db)
    {
        var principal = await db.Warehouses.FirstOrDefaultAsync(w => w.EstPrincipal);
        if (principal != null) return principal;

        principal = new Warehouse { WarehouseUid = "principal", Code = "PRINC",
                                    Nom = "Dépôt principal", EstPrincipal = true };
        // The row is saved at once so that its Id is assigned before callers use it in queries.
        db.Warehouses.Add(principal);
        await db.SaveChangesAsync();
        return principal;
    }

    /// <summary>
    /// Ensures the principal row exists before listing. Descending on a boolean puts the principal
    /// first, and the rest follow by name. With includeInactive false, only Actif warehouses are
    /// returned.
    /// </summary>
    public static async Task<List<Warehouse>> ListAsync(AppDbContext db, bool includeInactive = false)
    {
        await PrincipalAsync(db);
        return await db.Warehouses.AsNoTracking()
            .Where(w => includeInactive || w.Actif)
            .OrderByDescending(w => w.EstPrincipal).ThenBy(w => w.Nom)
            .ToListAsync();
    }

    /// <summary>
    /// Only an active user whose Role is exactly the string "Administrateur" passes. Anyone else
    /// gets an UnauthorizedAccessException before any data is read.
    /// </summary>
    private static void RequireAdmin(User user)
    {
        if (!user.Actif || user.Role != "Administrateur")
            throw new UnauthorizedAccessException("Seul un administrateur peut gérer les dépôts.");
    }

    public static async Task<Warehouse> CreateAsync(AppDbContext db, string nom, string? adresse, User user)
    {
        RequireAdmin(user);
        // A null name becomes empty, so the emptiness check below rejects null, blank and
        // whitespace-only names alike.
        nom = (nom ?? "").Trim();
        if (nom.Length == 0) throw new ArgumentException("Donnez un nom au dépôt.");

        // Both sides are lowercased, so "Nord" and "NORD" count as the same name.
        if (await db.Warehouses.AnyAsync(w => w.Nom.ToLower() == nom.ToLower()))
            throw new ArgumentException("Un dépôt « " + nom + " » existe déjà.");

        // The code is the first five letters or digits of the uppercased name, so "Nord-Est 3"
        // gives "NORDE". A name made only of punctuation yields an empty code, which falls back to
        // "DEP".
        string code = new(nom.ToUpperInvariant().Where(char.IsLetterOrDigit).Take(5).ToArray());
        var warehouse = new Warehouse
        {
            Nom = nom, Code = code.Length == 0 ? "DEP" : code,
            Adresse = string.IsNullOrWhiteSpace(adresse) ? null : adresse.Trim()
        };
        // Makes sure the principal row exists before the first secondary warehouse is added.
        await PrincipalAsync(db);
        db.Warehouses.Add(warehouse);
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync();
        return warehouse;
    }

    /// <summary>
    /// Renames a warehouse and replaces its address; a blank address is stored as null. FirstAsync
    /// throws InvalidOperationException when no warehouse has this id.
    /// </summary>
    public static async Task RenameAsync(AppDbContext db, int id, string nom, string? adresse, User user)
    {
        RequireAdmin(user);
        nom = (nom ?? "").Trim();
        if (nom.Length == 0) throw new ArgumentException("Donnez un nom au dépôt.");
        var w = await db.Warehouses.FirstAsync(x => x.Id == id);
        w.Nom = nom;
        w.Adresse = string.IsNullOrWhiteSpace(adresse) ? null : adresse.Trim();
        w.DerniereModification = DateTime.Now;
        await db.SaveChangesAsync();
        CloudSync.RequestCatalogSync();
    }

    /// <summary>
    /// Admin-only deactivation. Both the principal and any warehouse still holding stock are
    /// refused.
    /// </summary>
    public static async Task DeactivateAsync(AppDbContext db, int id, User user)
    {
        RequireAdmin(user);
        var w = await db.Warehouses.FirstAsync(x => x.Id == id);
        if (w.EstPrincipal) throw new InvalidOperationException("Le dépôt principal ne peut pas être désactivé.");

        // Un dépôt qui contient encore du stock ne se désactive pas en silence :
        // il doit être vidé (transféré) d'abord.
        var inStock = (await StockByWarehouseAsync(db))
            .Where(s => s.WarehouseId == id && s.Quantite != 0).ToList();
        // The check uses the full per-warehouse breakdown across all products. Any nonzero
        // quantity blocks deactivation, including a negative balance left by movements.
        if (inStock.Count > 0)
            throw new InvalidOperationException(
                $"Ce dépôt contient encore du stock ({inStock.Count} article(s)) : transférez-le d'abord.");

        w.Actif = false;
        w.DerniereModification = DateTime.Now;
        await db.SaveChangesAsync();
        // If this station's default warehouse is the one being deactivated, the default is reset
        // to null, which means the principal.
        if (WarehouseContext.StationWarehouseId == id) WarehouseContext.SaveStation(null);
        CloudSync.RequestCatalogSync();
    }

    // -----------------------------------------------------------------
    // Stock par dépôt
    // -----------------------------------------------------------------

    /// <summary>
    /// Quantités par dépôt, détaillées par variante pour les articles à
    /// variantes. Les dépôts secondaires sont la somme de leurs mouvements.
    ///
    /// <para>Le dépôt principal est implicite : sa quantité = quantité de
    /// l'article (ou de la variante) − Σ dépôts secondaires. Rien n'est écrit
    /// pour lui, donc toute la base antérieure se réconcilie toute seule.</para>
    /// </summary>
    public static async Task<List<WarehouseStock>> StockByWarehouseAsync(AppDbContext db, int? productId = null)
    {
        // The principal Id is needed because movements tagged with it, like those with a null
        // WarehouseId, belong to the principal and must be left out of the secondary sums.
        var principal = await PrincipalAsync(db);

        var qMovements = db.StockMovements.AsNoTracking()
            .Where(m => m.WarehouseId != null && m.WarehouseId != principal.Id);
        if (productId != null) qMovements = qMovements.Where(m => m.ProductId == productId.Value);
        // The grouping runs in the database, giving one summed Variation per product, variant and
        // secondary warehouse.
        var movements = await qMovements
            .GroupBy(m => new { m.ProductId, m.VariantId, m.WarehouseId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, WarehouseId = g.Key.WarehouseId!.Value,
                               Qty = g.Sum(m => m.Variation) })
            .ToListAsync();

        var qProducts = db.Products.AsNoTracking();
        if (productId != null) qProducts = qProducts.Where(p => p.Id == productId);
        // The ItemType filter runs in memory after loading, because ProductItemType.IsStocked is a
        // C# method.
        var products = (await qProducts.Select(p => new { p.Id, p.Quantity, p.HasVariants, p.ItemType })
                                       .ToListAsync())
                       .Where(p => ProductItemType.IsStocked(p.ItemType)).ToList();

        // Identifiants des articles à variantes (bornent la requête des variantes).
        var variantIds = products.Where(p => p.HasVariants).Select(p => p.Id).ToList();

        // Variants are queried only when at least one product has variants. Otherwise an empty
        // list avoids a needless query.
        var variants = variantIds.Count == 0
            ? new List<(int Id, int ProductId, decimal Quantity)>()
            : (await db.ProductVariants.AsNoTracking()
                .Where(v => variantIds.Contains(v.ProductId))
                .Select(v => new { v.Id, v.ProductId, v.Quantity })
                .ToListAsync())
              .Select(v => (v.Id, v.ProductId, v.Quantity)).ToList();

        var result = new List<WarehouseStock>();
        foreach (var p in products)
        {
            if (p.HasVariants)
            {
                // Example: a variant with Quantity 10 and movement sums of +4 in warehouse 2 and
                // +1 in warehouse 3 yields rows (2, 4), (3, 1) and (principal, 5). Movements with
                // no VariantId are not matched here. A variant product with no variant rows yields
                // no rows at all.
                foreach (var v in variants.Where(v => v.ProductId == p.Id))
                {
                    // Détail variante : secondaires d'abord, le reste au principal.
                    var others = movements
                        .Where(o => o.ProductId == p.Id && o.VariantId == v.Id).ToList();
                    result.AddRange(others.Select(o => new WarehouseStock(p.Id, v.Id, o.WarehouseId, o.Qty)));
                    // The principal row is always added for each variant, even when it is zero. It
                    // goes negative if the secondary sums exceed the variant quantity.
                    result.Add(new WarehouseStock(p.Id, v.Id, principal.Id,
                              v.Quantity - others.Sum(o => o.Qty)));
                }
            }
            else
            {
                // For a product without variants, movements are regrouped by warehouse alone, so
                // rows that carry different VariantId values are merged.
                var others = movements.Where(o => o.ProductId == p.Id)
                    .GroupBy(o => o.WarehouseId)
                    .Select(g => (WarehouseId: g.Key, Qty: g.Sum(o => o.Qty))).ToList();
                result.AddRange(others.Select(o => new WarehouseStock(p.Id, null, o.WarehouseId, o.Qty)));
                result.Add(new WarehouseStock(p.Id, null, principal.Id,
                          p.Quantity - others.Sum(o => o.Qty)));
            }
        }
        // Secondary rows appear only where movements exist. Each stocked product without variants
        // also gets exactly one principal row.
        return result;
    }

    /// <summary>
    /// Lots disponibles dans un dépôt, triés par péremption (FIFO). Principal =
    /// quantité du lot moins les secondaires ; secondaire = ses propres mouvements.
    /// </summary>
    public static async Task<List<WarehouseLot>> LotsAvailableAsync(
        AppDbContext db, int productId, int? variantId, int warehouseId)
    {
        var principal = await PrincipalAsync(db);
        // A null variantId does not filter, so all lots of the product are included.
        var lots = await db.ProductLots.AsNoTracking()
            .Where(l => l.ProductId == productId
                     && (variantId == null || l.VariantId == variantId))
            .ToListAsync();
        if (lots.Count == 0) return new List<WarehouseLot>();

        var ids = lots.Select(l => l.Id).ToList();
        // Sums the lot quantities of movements in secondary warehouses by joining movement-lot
        // rows to their movements. This is the same rule StockByWarehouseAsync applies to whole
        // quantities.
        var others = await db.StockMovementLots.AsNoTracking()
            .Join(db.StockMovements.AsNoTracking(), a => a.StockMovementId, m => m.Id,
                  (a, m) => new { a, m })
            .Where(x => ids.Contains(x.a.LotId)
                     && x.m.WarehouseId != null && x.m.WarehouseId != principal.Id)
            .GroupBy(x => new { x.a.LotId, Warehouse = x.m.WarehouseId!.Value })
            .Select(g => new { g.Key.LotId, g.Key.Warehouse, Qty = g.Sum(x => x.a.Quantity) })
            .ToListAsync();

        return lots.Select(l =>
        {
            // Example: a lot of 20 with 5 in warehouse 2 and 3 in warehouse 3 gives 12 for the
            // principal and 5 for warehouse 2. A warehouseId matching no warehouse gives 0 for
            // every lot.
            decimal avail = warehouseId == principal.Id
                ? l.Quantity - others.Where(o => o.LotId == l.Id).Sum(o => o.Qty)
                : others.Where(o => o.LotId == l.Id && o.Warehouse == warehouseId).Sum(o => o.Qty);
            // Lots with zero or negative availability are dropped. Dated lots come first by
            // earliest expiry, then undated ones, with LotId breaking ties.
            return new WarehouseLot(l.Id, l.Numero, l.DateExpiration, avail);
        }).Where(l => l.Disponible > 0)
          .OrderBy(l => l.DateExpiration == null ? 1 : 0).ThenBy(l => l.DateExpiration).ThenBy(l => l.LotId)
          .ToList();
    }

    /// <summary>
    /// Disponibilité de lots dans un dépôt, en tenant compte des mouvements
    /// enregistrés ET de ceux encore en attente dans le tracker. Renvoie
    /// <c>null</c> tant qu'aucun dépôt secondaire actif n'existe. Principal =
    /// quantité du lot moins tous les secondaires ; secondaire = ses mouvements.
    /// </summary>
    public static Dictionary<int, decimal>? LocalLotAvailability(
        AppDbContext db, IReadOnlyList<ProductLot> lots, int? warehouseId)
    {
        // This method is synchronous. It returns null, not an empty dictionary, when there are no
        // lots or no active secondary warehouse, meaning no per-warehouse split applies.
        if (lots.Count == 0
            || !db.Warehouses.AsNoTracking().Any(w => !w.EstPrincipal && w.Actif))
            return null;

        // This method does not create the principal, so principalId can be null. In that case
        // every non-null WarehouseId counts as secondary.
        int? principalId = db.Warehouses.AsNoTracking()
            .Where(w => w.EstPrincipal).Select(w => (int?)w.Id).FirstOrDefault();
        // Both null and the principal's own Id map to a target of null, which selects the
        // principal formula below.
        var target = (warehouseId.HasValue && warehouseId != principalId)
            ? warehouseId : null; // secondaire, ou principal (null = défaut)

        // Only lots with a positive Id are looked up in saved data. Unsaved lots can be matched
        // only through pending tracker entries.
        var ids = lots.Where(l => l.Id > 0).Select(l => l.Id).ToList();
        var saved = ids.Count == 0 ? new List<(int LotId, int Warehouse, decimal Qty)>()
            : db.StockMovementLots.AsNoTracking()
                .Join(db.StockMovements.AsNoTracking(), a => a.StockMovementId, m => m.Id,
                      (a, m) => new { a, m })
                .Where(x => ids.Contains(x.a.LotId)
                         && x.m.WarehouseId != null && x.m.WarehouseId != principalId)
                .GroupBy(x => new { x.a.LotId, Warehouse = x.m.WarehouseId!.Value })
                .Select(g => new { g.Key.LotId, g.Key.Warehouse, Qty = g.Sum(x => x.a.Quantity) })
                .ToList()
                .Select(x => (x.LotId, x.Warehouse, x.Qty)).ToList();
        // Collects movement-lot rows that are Added but not yet saved, as long as both navigations
        // are set and the movement targets a secondary warehouse. They are matched by object
        // reference because unsaved lots have no usable Id.
        var pending = db.ChangeTracker.Entries<StockMovementLot>()
            .Where(e => e.State == EntityState.Added
                     && e.Entity.Lot != null && e.Entity.StockMovement != null
                     && e.Entity.StockMovement.WarehouseId != null
                     && e.Entity.StockMovement.WarehouseId != principalId)
            .Select(e => (Lot: e.Entity.Lot!, Warehouse: e.Entity.StockMovement!.WarehouseId!.Value,
                          e.Entity.Quantity))
            .ToList();

        var result = new Dictionary<int, decimal>();
        foreach (var lot in lots)
        {
            // This local function sums saved and pending quantities for this lot in every
            // warehouse that passes the predicate.
            decimal OthersFor(Func<int, bool> w)
                => saved.Where(x => x.LotId == lot.Id && lot.Id > 0 && w(x.Warehouse)).Sum(x => x.Qty)
                 + pending.Where(x => ReferenceEquals(x.Lot, lot) && w(x.Warehouse)).Sum(x => x.Quantity);

            // Example: a lot of 30 with 8 saved and 2 pending in secondary warehouses gives the
            // principal 20; targeting one secondary that holds 8 gives 8. Unlike
            // LotsAvailableAsync, zero and negative values are kept.
            decimal avail = target.HasValue
                ? OthersFor(w => w == target)
                : lot.Quantity - OthersFor(_ => true);
            result[lot.Id] = avail;
        }
        return result;
    }

    /// <summary>
    /// Numéros de série encore EN STOCK dans un dépôt donné — la source que le
    /// scan POS doit interroger pour un produit multi-dépôts : sans ce filtre,
    /// scanner dans un dépôt validerait une pièce d'un autre dépôt.
    /// Référence du dépôt principal = NULL (comme partout dans WarehouseId).
    /// </summary>
    public static async Task<List<SerialNumber>> SerialsAvailableAsync(
        AppDbContext db, int productId, int? variantId, int warehouseId)
    {
        var principal = await PrincipalAsync(db);
        // A null key stands for the principal. Serials whose WarehouseId is null or equals the
        // principal Id both count as being there.
        int? key = warehouseId == principal.Id ? null : warehouseId;
        // Status must be exactly "En stock". A null variantId matches serials of every variant of
        // the product.
        return await db.SerialNumbers.AsNoTracking()
            .Where(s => s.ProductId == productId
                     && (variantId == null || s.VariantId == variantId)
                     && s.Statut == "En stock"
                     && (key == null ? s.WarehouseId == null || s.WarehouseId == principal.Id
                                     : s.WarehouseId == key))
            .OrderBy(s => s.Numero).ToListAsync();
    }

    /// <summary>
    /// Quantité d'une ligne dans UN dépôt : dépôt principal = agrégat produit
    /// moins les secondaires ; secondaire = ses propres mouvements.
    /// </summary>
    public static async Task<decimal> AvailableAsync(AppDbContext db, int productId,
                                                     int? variantId, int warehouseId)
    {
        // Loads the whole breakdown for this one product. The product itself is needed to know
        // whether the variant filter applies, and FirstAsync throws if the product does not exist.
        var stock = await StockByWarehouseAsync(db, productId);
        var product = await db.Products.AsNoTracking().FirstAsync(p => p.Id == productId);
        // For a product without variants, variantId is ignored. For a variant product, a null
        // variantId matches no row and gives 0, as does a product that is not stocked.
        return stock.Where(s =>
            s.WarehouseId == warehouseId
            && (!product.HasVariants || s.VariantId == variantId)).Sum(s => s.Quantite);
    }

    // -----------------------------------------------------------------
    // Transfert
    // -----------------------------------------------------------------

    /// <summary>
    /// Transfert atomique : une sortie du dépôt d'origine et une entrée dans le
    /// dépôt d'arrivée, donc le stock global de l'article reste inchangé.
    /// </summary>
    public static async Task<StockTransfer> TransferAsync(
        AppDbContext db, int fromId, int toId, IReadOnlyList<TransferLine> lines, string? notes, User user)
    {
        // Transfers require CanAdjustStock, not the administrator role used for managing
        // warehouses.
        if (!user.Actif || !user.CanAdjustStock)
            throw new UnauthorizedAccessException("Vous n'avez pas la permission de transférer du stock.");
        if (fromId == toId) throw new ArgumentException("Choisissez deux dépôts différents.");

        // Lines with a zero or negative quantity are dropped silently. NbArticles below counts
        // only the lines that remain.
        var items = lines.Where(l => l.Quantite > 0).ToList();
        if (items.Count == 0) throw new ArgumentException("Ajoutez au moins un article avec une quantité.");

        // Both ends must exist and be active, so a deactivated warehouse can neither send nor
        // receive.
        var from = await db.Warehouses.FirstOrDefaultAsync(w => w.Id == fromId && w.Actif)
                   ?? throw new InvalidOperationException("Dépôt d'origine introuvable ou désactivé.");
        var to = await db.Warehouses.FirstOrDefaultAsync(w => w.Id == toId && w.Actif)
                 ?? throw new InvalidOperationException("Dépôt d'arrivée introuvable ou désactivé.");

        // Validation + résolution TOUTES AVANT l'écriture : un transfert ne se
        // fait pas à moitié.
        var checkedLines = new List<(Product Product, ProductVariant? Variant, decimal Qty,
                                     List<LotPick>? Picks, List<SerialNumber>? Serials)>();
        foreach (var line in items)
        {
            // Products and variants are loaded tracked because they are later passed to
            // StockMovementService.Record.
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId)
                          ?? throw new InvalidOperationException("Article introuvable.");
            if (!product.IsStocked)
                throw new InvalidOperationException("« " + product.Name + " » n'est pas un article stocké.");

            ProductVariant? variant = null;
            if (product.HasVariants)
            {
                variant = await db.ProductVariants.FirstOrDefaultAsync(
                    v => v.Id == line.VariantId && v.ProductId == product.Id)
                    ?? throw new InvalidOperationException("Choisissez la variante de « " + product.Name + " ».");
            }

            string name = variant?.FullName(product) ?? product.Name;
            // A product/variant pair may appear only once. Each line's availability is checked
            // against saved data, so two lines for the same item could each pass on their own.
            if (items.Count(i => i.ProductId == line.ProductId && i.VariantId == line.VariantId) > 1)
                throw new InvalidOperationException($"« {name} » figure deux fois dans le transfert : " +
                    "regroupez les quantités sur une ligne.");

            // Le dépôt d'ORIGINE doit couvrir la sortie — pas Product.Quantity.
            decimal avail = await AvailableAsync(db, product.Id, variant?.Id, from.Id);
            if (line.Quantite > avail)
                throw new InvalidOperationException(
                    $"« {name} » : {Qty.Format(avail)} disponible(s) dans {from.Nom}, " +
                    $"{Qty.Format(line.Quantite)} demandé(s).");

            List<LotPick>? picks = null;
            if (product.TracksLots)
            {
                var avail2 = await LotsAvailableAsync(db, product.Id,
                    product.HasVariants ? variant?.Id : null, from.Id);
                if (line.Lots is { Count: > 0 })
                {
                    // A manual lot split must add up exactly to the line quantity. Zero-quantity
                    // picks are skipped only after this sum check.
                    if (line.Lots.Sum(l => l.Quantity) != line.Quantite)
                        throw new InvalidOperationException($"« {name} » : la répartition par lot " +
                            $"({Qty.Format(line.Lots.Sum(l => l.Quantity))}) ne correspond pas à la quantité " +
                            $"({Qty.Format(line.Quantite)}).");
                    picks = new List<LotPick>();
                    foreach (var pick in line.Lots.Where(l => l.Quantity > 0))
                    {
                        // The lot must be in the origin's available list, which holds only lots
                        // with positive availability there.
                        var lot = avail2.FirstOrDefault(l => l.LotId == pick.LotId)
                            ?? throw new InvalidOperationException($"« {name} » : le lot choisi n'est pas " +
                                $"disponible dans {from.Nom}.");
                        if (pick.Quantity > lot.Disponible)
                            throw new InvalidOperationException($"« {name} » : le lot {lot.Numero} n'a que " +
                                $"{Qty.Format(lot.Disponible)} unité(s) dans {from.Nom}.");
                        picks.Add(LotPick.Existing(lot.LotId, pick.Quantity));
                    }
                }
                else
                {
                    // Auto FIFO (péremption asc.) : la quantité peut être
                    // éclatée sur plusieurs lots.
                    picks = new List<LotPick>();
                    // FIFO example: for 7 units with available lots of 3 (earliest expiry) and 10,
                    // the picks are 3 and 4.
                    var remaining = line.Quantite;
                    foreach (var lot in avail2)
                    {
                        if (remaining == 0) break;
                        var take = Math.Min(remaining, lot.Disponible);
                        picks.Add(LotPick.Existing(lot.LotId, take));
                        remaining -= take;
                    }
                    // This can fail even after the aggregate check passed, because lot totals are
                    // computed separately from the product or variant quantity.
                    if (remaining > 0)
                        throw new InvalidOperationException($"« {name} » : les lots de {from.Nom} ne couvrent pas " +
                            $"{Qty.Format(line.Quantite)} unité(s).");
                }
            }

            List<SerialNumber>? serials = null;
            if (product.TracksSerialNumbers)
            {
                // Numbers are trimmed, blanks removed and case-insensitive duplicates collapsed
                // before counting. The count must then equal the quantity, which a fractional
                // quantity can never do.
                var numbers = (line.Serials ?? Array.Empty<string>())
                    .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (numbers.Count != line.Quantite)
                    throw new InvalidOperationException($"« {name} » : indiquez exactement " +
                        $"{Qty.Format(line.Quantite)} numéro(s) de série ({numbers.Count} saisi(s)).");
                // SerialsAvailableAsync = Statut "En stock" ET WarehouseId D'ORIGINE.
                var avail2 = await SerialsAvailableAsync(db, product.Id,
                    product.HasVariants ? variant?.Id : null, from.Id);
                serials = new List<SerialNumber>();
                foreach (var n in numbers)
                {
                    // Each number must be in stock in the origin warehouse, compared without
                    // regard to case.
                    var serial = avail2.FirstOrDefault(s => string.Equals(s.Numero, n, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException($"« {name} » : le numéro {n} n'est pas en stock " +
                            $"dans {from.Nom}.");
                    serials.Add(serial);
                }
            }

            // Only resolved data is stored here; nothing has been written yet.
            checkedLines.Add((product, variant, line.Quantite, picks, serials));
        }

        // The transaction starts only after every line is validated. If the method exits before
        // CommitAsync, disposal rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Numbering restarts each calendar year of the local date.
        var transfer = new StockTransfer
        {
            Numero = await NextNumberAsync(db, DateTime.Today.Year),
            FromWarehouseId = from.Id, ToWarehouseId = to.Id,
            UserId = user.Id, UserName = user.DisplayName,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            NbArticles = items.Count, QuantiteTotale = items.Sum(i => i.Quantite)
        };
        var serialsAll = checkedLines.Where(l => l.Serials != null)
            .SelectMany(l => l.Serials!).Select(s => s.Numero).ToList();
        // All serial numbers across the lines are stored on the transfer, one per line.
        if (serialsAll.Count > 0) transfer.NumerosSerie = string.Join("\n", serialsAll);
        db.StockTransfers.Add(transfer);
        // Saved before the movements so that transfer.Id is assigned for their sourceId.
        await db.SaveChangesAsync();

        foreach (var (product, variant, qty, picks, serials) in checkedLines)
        {
            string tag = $"Transfert {transfer.Numero} : {from.Nom} → {to.Nom}";
            // Records the outgoing movement as a negative quantity against the origin and the
            // incoming one against the destination. Both use the same lot picks, so lots move
            // between warehouses and the global total is unchanged.
            StockMovementService.Record(db, product, -qty, "Transfert", tag,
                sourceType: "Transfert", sourceId: transfer.Id, sourceNumero: transfer.Numero,
                userId: user.Id, variant: variant, lots: picks,
                warehouseId: WarehouseIdOrNull(from), explicitWarehouse: true);
            StockMovementService.Record(db, product, qty, "Transfert", tag,
                sourceType: "Transfert", sourceId: transfer.Id, sourceNumero: transfer.Numero,
                userId: user.Id, variant: variant, lots: picks,
                warehouseId: WarehouseIdOrNull(to), explicitWarehouse: true);

            // Les sérialisés suivent : WarehouseId mis à jour, le "En stock" reste.
            if (serials != null)
            {
                // The serials were read untracked, so they are reloaded tracked. Only WarehouseId
                // changes, and it becomes null when the destination is the principal.
                var ids = serials.Select(s => s.Id).ToList();
                var tracked = await db.SerialNumbers
                    .Where(s => ids.Contains(s.Id)).ToListAsync();
                foreach (var s in tracked) s.WarehouseId = WarehouseIdOrNull(to);
            }
        }
        // One save writes the movements and serial updates before the commit. Logging and cloud
        // sync happen only after a successful commit.
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        Services.LoggerService.Log("STOCK", $"Transfert {transfer.Numero} de {from.Nom} " +
            $"vers {to.Nom} : {items.Count} article(s) par {user.DisplayName}.");
        CloudSync.RequestCatalogSync();
        return transfer;
    }

    /// <summary>
    /// Takes the highest numeric suffix among this year's numbers; non-numeric suffixes count as 0.
    /// A highest suffix of 0007 gives 0008, and above 9999 the format simply uses more digits.
    /// </summary>
    private static async Task<string> NextNumberAsync(AppDbContext db, int year)
    {
        string prefix = $"TR-{year}-";
        int max = (await db.StockTransfers.AsNoTracking()
                     .Where(t => t.Numero.StartsWith(prefix))
                     .Select(t => t.Numero).ToListAsync())
                  .Select(n => int.TryParse(n.Substring(prefix.Length), out int v) ? v : 0)
                  .DefaultIfEmpty(0).Max();
        return prefix + (max + 1).ToString("0000");
    }

    /// <summary>
    /// Returns the most recent transfers first, by Id, up to take, with both warehouses loaded.
    /// </summary>
    public static Task<List<StockTransfer>> HistoryAsync(AppDbContext db, int take = 100)
        => db.StockTransfers.AsNoTracking()
             .Include(t => t.FromWarehouse).Include(t => t.ToWarehouse)
             .OrderByDescending(t => t.Id).Take(take).ToListAsync();

    /// <summary>Le dépôt principal est référencé par null.</summary>
    internal static int? WarehouseIdOrNull(Warehouse w) => w.EstPrincipal ? null : w.Id;
}
