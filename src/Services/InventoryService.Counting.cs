using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Scanning;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Inventaire physique : ouverture d'un périmètre, saisie des quantités comptées
/// (à la main, au scanner, par lot ou par numéro de série), puis validation (mot de confirmation,
/// commentaire obligatoire sur les écarts importants, sauvegarde préalable, ajustements tracés,
/// annulation complète si un stock deviendrait négatif).
/// </summary>
public static class InventoryService
{
    /// <summary>Mot que l'administrateur doit saisir pour valider (confirmation délibérée).</summary>
    public const string ValidationWord = "VALIDER";

    /// <summary>
    /// Périmètre d'un inventaire (<see cref="InventoryCountType"/>) : produits stockés actifs,
    /// dont la catégorie (ou une sous-catégorie, « Cat &gt; … ») ou l'emplacement correspond.
    /// </summary>
    private static IQueryable<Product> Scope(AppDbContext db, string type, string? perimetre)
    {
        // Base filter for every inventory scope: non-archived products whose ItemType is "Stocke".
        // The raw SQL snapshot in OpenAsync repeats these conditions by hand, so a change here
        // must be mirrored there, or the count shown before opening will not match the lines
        // created.
        var query = db.Products.Where(p => !p.IsArchived
            && p.ItemType == "Stocke");
        // The trailing " > " limits sub-category matching to real children. For perimetre
        // "Boissons", "Boissons > Jus" matches but "Boissons fraîches" does not. A null perimetre
        // gives " > ", which only matters for the category branch.
        var subPrefix = (perimetre ?? string.Empty) + " > ";
        // Any type other than the two filtered ones, "Complet" included, falls through to the
        // unfiltered base query.
        return type switch
        {
            "Par catégorie" => query.Where(p =>
                p.Categorie == perimetre || p.Categorie.StartsWith(subPrefix)),
            "Par emplacement" => query.Where(p => p.Emplacement == perimetre),
            _ => query
        };
    }

    /// <summary>Catégories utilisées par les produits actifs (choix du périmètre).</summary>
    public static Task<List<string>> GetCategoriesAsync(AppDbContext db)
    {
        // No database query is awaited here: the list comes synchronously from
        // Common.ReferenceCache and is wrapped in an already completed task.
        return Task.FromResult(Common.ReferenceCache.Categories(db).ToList());
    }

    /// <summary>Emplacements utilisés par les produits actifs (choix du périmètre).</summary>
    public static async Task<List<string>> GetEmplacementsAsync(AppDbContext db)
    {
        // Filters only on archive state and a non-empty location, then de-duplicates and sorts the
        // names in the query itself.
        return await db.Products
            .Where(p => !p.IsArchived && p.Emplacement != null && p.Emplacement != "")
            .Select(p => p.Emplacement!)
            .Distinct()
            .OrderBy(e => e)
            .ToListAsync();
    }

    /// <summary>Nombre de produits du périmètre d'un inventaire (<see cref="InventoryCountType"/>).</summary>
    public static Task<int> CountScopeAsync(AppDbContext db, string type, string? perimetre)
    {
        // Counts products, not future lines. A product with three active variants counts once here
        // but gets three snapshot lines when the inventory is opened.
        return Scope(db, type, perimetre).CountAsync();
    }

    /// <summary>
    /// Ouvre un inventaire : fige le stock théorique et le coût de chaque produit (ou variante) du périmètre.
    /// Refusé s'il n'y a pas de produit, ou s'il chevauche un inventaire déjà ouvert.
    /// </summary>
    public static async Task<InventoryCount> OpenAsync(
        InventoryOpenRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);
        // Opening needs both an active account and the inventory-management permission; either one
        // missing stops the call before any database work.
        if (!currentUser.Actif || !currentUser.CanManageInventories)
        {
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à ouvrir un inventaire.");
        }
        // The type must be one of the names in InventoryCountType.All, because Scope and the SQL
        // snapshot branch on these exact strings.
        if (!InventoryCountType.All.Contains(request.Type))
        {
            throw new InvalidOperationException("Type d'inventaire inconnu.");
        }
        // A full inventory always stores a null perimeter, whatever the request holds; other types
        // keep the trimmed value, so "  Réserve " becomes "Réserve".
        var perimetre = request.Type == "Complet" ? null : request.Perimetre?.Trim();
        // A perimeter made only of spaces is empty after trimming and is refused like a missing
        // one.
        if (request.Type != "Complet" && string.IsNullOrEmpty(perimetre))
        {
            throw new InvalidOperationException(request.Type == "Par catégorie"
                ? "Choisissez la catégorie à inventorier."
                : "Choisissez l'emplacement à inventorier.");
        }

        // A new context is created, and disposed at the end, only when the caller passes none. A
        // caller-supplied context is used as is and stays owned by the caller.
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        // The overlap check, the count header and the snapshot insert all run inside this
        // transaction and are committed together at the end. An exception before the commit leaves
        // none of them committed.
        await using var tx = await db.Database.BeginNestableTransactionAsync();

        var scope = Scope(db, request.Type, perimetre);
        // An empty scope is refused before anything is written, so no numbered inventory is
        // created for zero products.
        if (!await scope.AnyAsync())
        {
            throw new InvalidOperationException(
                "Aucun produit actif dans ce périmètre : l'inventaire n'a pas été ouvert.");
        }

        // Scope is composed into this query as a sub-query. It looks for any line of a count still
        // "EnCours" whose product falls in the new scope. For example, a full inventory in
        // progress blocks opening "Par emplacement / Réserve", because every product of that
        // location already has a line in the running count.
        var running = await db.InventoryCountLines
            .Where(l => l.Count.Statut == "EnCours"
                        && scope.Any(p => p.Id == l.ProductId))
            .Select(l => l.Count.Numero)
            .FirstOrDefaultAsync();
        if (running != null)
        {
            throw new InvalidOperationException(
                $"L'inventaire {running} est en cours sur une partie de ces produits : validez-le ou annulez-le avant d'en ouvrir un autre.");
        }

        // Local time. Its year also drives the yearly inventory numbering below.
        var now = DateTime.Now;
        // The number comes from GetNextInventoryCountNumber for the opening year. Notes that are
        // blank or only spaces are stored as null, and others are stored trimmed.
        var count = new InventoryCount
        {
            Numero = AppDbContext.GetNextInventoryCountNumber(db, now.Year),
            DateOuverture = now,
            Type = request.Type,
            Perimetre = perimetre,
            ComptageAveugle = request.ComptageAveugle,
            Statut = "EnCours",
            UserId = currentUser.Id,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()
        };
        db.InventoryCounts.Add(count);
        // The header must be saved first because the snapshot INSERT needs the database-generated
        // count.Id.
        await db.SaveChangesAsync();

        // Snapshot : la variante par défaut des produits simples, chaque variante active des autres.
        var categorie = request.Type == "Par catégorie" ? perimetre : null;
        // The category and location parameters are null when they do not apply, which turns their
        // SQL conditions below into no-ops.
        var emplacement = request.Type == "Par emplacement" ? perimetre : null;
        // The LIKE pattern "Cat > %" is the SQL counterpart of the StartsWith(subPrefix) test in
        // Scope, so both select the same sub-categories.
        var categoriePrefix = categorie == null ? null : categorie + " > %";
        // One set-based insert builds every line. The interpolated values are sent as parameters.
        // A product without variants joins only its default variant, and the LEFT JOIN still gives
        // it a line with a null VariantId if it has none. A product with variants gets one line
        // per non-archived variant, and none if it has no such variant. Stock and purchase cost
        // are read from the variant or from the product. QuantiteComptee is left out of the column
        // list. The returned row count feeds the log message.
        var added = await db.Database.ExecuteSqlInterpolatedAsync($@"
            INSERT INTO InventoryCountLines (CountId, ProductId, VariantId, StockTheoriqueInstantane, Ecart, CoutUnitaire, ARecompter)
            SELECT {count.Id}, p.Id, v.Id,
                   CASE WHEN p.HasVariants = 1 THEN v.Quantity ELSE p.Quantity END, 0,
                   CASE WHEN p.HasVariants = 1 THEN v.PrixAchat ELSE p.PrixAchat END, 0
            FROM Products p
            LEFT JOIN ProductVariants v ON v.ProductId = p.Id AND ((p.HasVariants = 0 AND v.IsDefault = 1) OR (p.HasVariants = 1 AND v.IsArchived = 0))
            WHERE p.IsArchived = 0 AND p.ItemType = 'Stocke'
              AND (p.HasVariants = 0 OR v.Id IS NOT NULL)
              AND ({categorie} IS NULL OR p.Categorie = {categorie} OR p.Categorie LIKE {categoriePrefix})
              AND ({emplacement} IS NULL OR p.Emplacement = {emplacement})");
        await tx.CommitAsync();
        LoggerService.Log("INVENTAIRE",
            $"Ouverture de l'inventaire {count.Numero} ({count.PerimetreDisplay}, {added} produit(s), comptage à l'aveugle : {count.AveugleDisplay}) par {currentUser.Nom} (#{currentUser.Id}).");
        return count;
    }

    /// <summary>Abandonne un inventaire en cours : aucun stock n'est modifié.</summary>
    public static async Task CancelAsync(
        int countId, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanManageInventories)
        {
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à annuler un inventaire.");
        }
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        // GetOpenCountAsync throws for an unknown id or any status other than "EnCours", so
        // cancelling twice, or cancelling a validated count, fails.
        var count = await GetOpenCountAsync(db, countId);
        // Only the status changes. The lines, counted quantities and serial rows stay in the
        // database, and no stock is touched.
        count.Statut = "Annule";
        await db.SaveChangesAsync();
        LoggerService.Log("INVENTAIRE",
            $"Inventaire {count.Numero} annulé par {currentUser.Nom} (#{currentUser.Id}) : aucune modification du stock.");
    }

    /// <summary>Inventaire encore en cours (modifiable), ou erreur explicite.</summary>
    private static async Task<InventoryCount> GetOpenCountAsync(AppDbContext db, int countId)
    {
        // Shared guard for every method that modifies a count. It loads the header and rejects
        // anything not "EnCours", naming the current status in the message.
        var count = await db.InventoryCounts.FirstOrDefaultAsync(c => c.Id == countId)
                    ?? throw new InvalidOperationException("Inventaire introuvable.");
        if (count.Statut != "EnCours")
        {
            throw new InvalidOperationException(
                $"L'inventaire {count.Numero} est {count.StatutDisplay.ToLowerInvariant()} : il n'est plus modifiable.");
        }
        return count;
    }

    /// <summary>
    /// Compte posé sur une ligne d'inventaire : écart calculé contre le stock courant, stock et coût
    /// figés à l'instant du comptage (ceux de la <paramref name="variant"/> comptée si elle est
    /// donnée), marque « à recompter » levée.
    /// </summary>
    private static void ApplyCount(
        InventoryCountLine line, Product product, ProductVariant? variant, decimal quantity, DateTime now)
    {
        // The gap is measured against the stock at the moment of counting, not the stock frozen at
        // opening. Counted 8 with 10 available gives Ecart -2, and sales recorded between opening
        // and counting do not show up as a gap.
        var available = variant != null ? VariantService.Available(product, variant) : product.Quantity;
        line.QuantiteComptee = quantity;
        // The opening snapshot is overwritten, so StockTheoriqueInstantane always describes the
        // stock the count was compared with.
        line.StockTheoriqueInstantane = available;
        line.Ecart = quantity - available;
        // The cost is frozen at the same moment. Summaries and the justification threshold
        // multiply Ecart by this value.
        line.CoutUnitaire = variant != null ? VariantService.Cost(product, variant) : product.PrixAchat;
        line.DateComptage = now;
        // Any new count clears the recount flag that MarkRecountAsync set.
        line.ARecompter = false;
    }

    /// <summary>Ligne du périmètre pour un produit (et sa variante si <paramref name="variantId"/> est donné).</summary>
    private static Task<InventoryCountLine?> FindLineAsync(
        AppDbContext db, int countId, int productId, int? variantId)
    {
        // Product and Variant are included because callers read their tracking flags, units and
        // names. With variantId null, any line of the product matches, so for a product with
        // variants the caller passes the variant id to pick a line.
        return db.InventoryCountLines
            .Include(l => l.Product).Include(l => l.Variant)
            .FirstOrDefaultAsync(l => l.CountId == countId && l.ProductId == productId
                                      && (variantId == null || l.VariantId == variantId));
    }

    /// <summary>
    /// Display name of a line, built by VariantService from the product and the counted variant.
    /// </summary>
    private static string LineName(InventoryCountLine line)
        => VariantService.LineName(line.Product, line.Variant);

    /// <summary>
    /// Only the inventory-management permission is checked for counting. Unlike OpenAsync, the
    /// Actif flag is not checked.
    /// </summary>
    private static void RequireCounting(User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanManageInventories)
        {
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à compter un inventaire.");
        }
    }

    /// <summary>
    /// Quantité comptée sur un produit ou une variante (<paramref name="variantId"/>). Refusé sur un
    /// produit suivi par numéro de série : le comptage s'y fait en lisant chaque numéro.
    /// </summary>
    public static async Task<InventoryCountLine> SetQuantityAsync(
        int countId, int productId, decimal quantity, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        RequireCounting(currentUser);
        // Negative quantities are refused before any context is opened.
        if (quantity < 0m)
        {
            throw new InvalidOperationException("La quantité comptée ne peut pas être négative.");
        }
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        // Called only for its guard; the returned count is not needed.
        await GetOpenCountAsync(db, countId);
        var line = await FindLineAsync(db, countId, productId, variantId)
                   ?? throw new InvalidOperationException("Ce produit ne fait pas partie du périmètre de l'inventaire.");
        // A product tracked by serial number gets its quantity only from scanned numbers
        // (ScanAsync, ConfirmSerialCountAsync), never from a typed value.
        if (line.Product.TracksSerialNumbers)
        {
            throw new InvalidOperationException("« " + LineName(line) + " » est suivi par numéro de série : lisez chaque numéro, la quantité comptée est le nombre de numéros trouvés.");
        }
        // The quantity may not use more decimals than the product's DecimalesQuantite allows; the
        // error names the product and its unit.
        if (Qty.ExceedsDecimals(quantity, line.Product.DecimalesQuantite))
        {
            throw new InvalidOperationException(Qty.DecimalsError(LineName(line), line.Product.UniteMesure, line.Product.DecimalesQuantite));
        }
        // A typed quantity replaces the previous count rather than adding to it, unlike a scan,
        // which adds 1.
        ApplyCount(line, line.Product, line.Variant, quantity, DateTime.Now);
        await db.SaveChangesAsync();
        return line;
    }

    /// <summary>
    /// Comptages par lot d'une ligne. Au premier appel pour un produit suivi par lots, une ligne est
    /// préparée pour chaque lot disponible, avec sa quantité théorique. Tri par péremption puis numéro.
    /// </summary>
    public static async Task<List<InventoryCountLot>> GetLotCountsAsync(
        AppDbContext db, int countId, int productId, int? variantId = null)
    {
        // Besides returning rows, this method enforces the open-count and in-scope rules for
        // SetLotCountsAsync, which calls it first.
        await GetOpenCountAsync(db, countId);
        var line = await FindLineAsync(db, countId, productId, variantId)
                   ?? throw new InvalidOperationException("Ce produit ne fait pas partie du périmètre de l'inventaire.");
        var rows = await db.InventoryCountLots.Include(r => r.Lot)
            .Where(r => r.CountLineId == line.Id)
            .ToListAsync();
        // Lot rows are prepared only once, on the first call for a line with no rows. A product
        // not tracked by lots returns an empty list. Lots received after that first call are not
        // added later.
        if (rows.Count == 0 && line.Product.TracksLots)
        {
            // Lots disponibles de la variante comptée (repli : celle par défaut).
            var variant = line.Variant ?? await VariantService.ResolveAsync(db, line.Product);
            // Each available lot becomes a row with its current quantity as the expected stock.
            // Its counted quantity is not set yet.
            var lots = await LotService.AvailableLotsAsync(db, variant.Id);
            foreach (var lot in lots)
            {
                var row = new InventoryCountLot
                {
                    CountLineId = line.Id,
                    LotId = lot.Id,
                    Numero = lot.Numero,
                    DateExpiration = lot.DateExpiration,
                    StockTheorique = lot.Quantity
                };
                db.InventoryCountLots.Add(row);
                rows.Add(row);
            }
            // Saving gives the new rows their ids, which the screen sends back as RowId in
            // SetLotCountsAsync.
            await db.SaveChangesAsync();
        }
        // Lots with no expiry date sort last through DateTime.MaxValue. Lots with the same date
        // sort by number, so a lot expiring in March comes before one expiring in June.
        return rows.OrderBy(r => r.DateExpiration ?? DateTime.MaxValue).ThenBy(r => r.Numero).ToList();
    }

    /// <summary>Un lot compté : <c>RowId</c> pour un comptage déjà saisi, <c>LotId</c> pour du stock théorique.</summary>
    public sealed record LotCountInput(int? RowId, int? LotId, string Numero, DateTime? DateExpiration, decimal Quantity);

    /// <summary>Pose les quantités comptées par lot ; la somme devient la quantité comptée de la ligne.</summary>
    public static async Task<InventoryCountLine> SetLotCountsAsync(
        int countId, int productId,
        IReadOnlyList<LotCountInput> counts, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        RequireCounting(currentUser);
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        // This call checks the count is open, checks the line is in scope and prepares the lot
        // rows before any input is read.
        var rows = await GetLotCountsAsync(db, countId, productId, variantId);
        var line = await FindLineAsync(db, countId, productId, variantId)!;
        // The lot-tracking check runs after the preparation above. For a product without lots,
        // that preparation returned an empty list and wrote nothing.
        if (!line.Product.TracksLots)
        {
            throw new InvalidOperationException("« " + LineName(line) + " » n'est pas suivi par lots.");
        }
        // A throw part-way through the inputs skips the SaveChanges at the end, so this call saves
        // nothing. With a caller-supplied context, the changes made so far stay tracked in it.
        foreach (var c in counts)
        {
            if (c.Quantity < 0m)
            {
                throw new InvalidOperationException("Une quantité comptée ne peut pas être négative.");
            }
            if (Qty.ExceedsDecimals(c.Quantity, line.Product.DecimalesQuantite))
            {
                throw new InvalidOperationException(Qty.DecimalsError(LineName(line), line.Product.UniteMesure, line.Product.DecimalesQuantite));
            }
            // An input whose RowId is not among this line's rows is handled like a lot found
            // during counting.
            var row = c.RowId is { } rowId ? rows.FirstOrDefault(r => r.Id == rowId) : null;
            if (row == null)
            {
                // The number is cleaned with ProductCategory.CleanName. An input left blank after
                // cleaning is skipped without error.
                var numero = ProductCategory.CleanName(c.Numero);
                if (numero.Length == 0)
                {
                    continue;
                }
                // Numbers are compared through LotService.Key, against both the prepared rows and
                // the rows added earlier in this same loop, so one lot cannot be entered twice.
                if (rows.Any(r => LotService.Key(r.Numero) == LotService.Key(numero)))
                {
                    throw new InvalidOperationException("Le lot " + numero + " figure déjà dans le comptage.");
                }
                // A lot that was not expected needs an expiry date, because validation creates it
                // as a new lot at that date.
                if (c.DateExpiration is not { } date)
                {
                    throw new InvalidOperationException("Indiquez la date de péremption du lot " + numero + " trouvé au comptage.");
                }
                // Such a row has no LotId and an expected stock of 0. At validation, its whole
                // counted quantity therefore enters stock as a new lot.
                row = new InventoryCountLot
                {
                    CountLineId = line.Id,
                    Numero = numero,
                    DateExpiration = date.Date,
                    StockTheorique = 0m
                };
                db.InventoryCountLots.Add(row);
                rows.Add(row);
            }
            // Rows missing from the input keep whatever quantity they already had.
            row.QuantiteComptee = c.Quantity;
        }
        // The line total is the sum of every row, with uncounted rows as 0. For example, lot A
        // counted 4, lot B not counted and a new lot C counted 2 give 6, which ApplyCount then
        // compares with the variant's current stock.
        ApplyCount(line, line.Product, line.Variant, rows.Sum(r => r.QuantiteComptee ?? 0m), DateTime.Now);
        await db.SaveChangesAsync();
        return line;
    }

    /// <summary>
    /// Validation du comptage d'un produit suivi par numéro de série : la quantité comptée est le
    /// nombre de numéros lus au scan. Refusé pour un produit qui n'est pas suivi ainsi.
    /// </summary>
    public static async Task<InventoryCountLine> ConfirmSerialCountAsync(
        int countId, int productId, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        RequireCounting(currentUser);
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        await GetOpenCountAsync(db, countId);
        var line = await FindLineAsync(db, countId, productId, variantId)
                   ?? throw new InvalidOperationException("Ce produit ne fait pas partie du périmètre de l'inventaire.");
        if (!line.Product.TracksSerialNumbers)
        {
            throw new InvalidOperationException("« " + LineName(line) + " » n'est pas suivi par numéro de série : saisissez sa quantité.");
        }
        // Counts only the scanned numbers marked found. The variant filter applies only to a
        // product with variants, so a simple product counts all its found numbers.
        var found = await db.InventoryCountSerials.CountAsync(x => x.CountId == countId
            && x.ProductId == productId && x.Trouve
            && (!line.Product.HasVariants || x.VariantId == line.VariantId));
        // The number of found serials becomes the counted quantity, with the same gap, cost and
        // date rules as a typed count.
        ApplyCount(line, line.Product, line.Variant, found, DateTime.Now);
        await db.SaveChangesAsync();
        return line;
    }

    /// <summary>
    /// Lecture scanner en cours d'inventaire. Un numéro de série en stock du périmètre est marqué
    /// « trouvé » (hors périmètre, hors stock ou déjà lu : signalé et ignoré). Sinon, le code-barres
    /// d'une variante, puis le code-barres ou la référence d'un produit : la quantité comptée
    /// augmente de 1. Un code inconnu est signalé et ignoré.
    /// </summary>
    public static async Task<InventoryScanResult> ScanAsync(
        int countId, string code, User currentUser, AppDbContext? existingDb = null)
    {
        RequireCounting(currentUser);
        // A null code is treated as empty.
        var value = code?.Trim() ?? string.Empty;
        // An empty code returns a result with Ok left unset and never opens a context.
        if (value.Length == 0)
        {
            return new InventoryScanResult { Message = "Lisez ou saisissez un code-barres ou un numéro de série." };
        }
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        await GetOpenCountAsync(db, countId);
        // The code is first passed through ScanCodeService.ToKnownCodeAsync, and all matching
        // below uses the value it returns.
        value = await ScanCodeService.ToKnownCodeAsync(db, value);
        var now = DateTime.Now;
        // Every comparison below lower-cases both sides, so codes and serial numbers match
        // regardless of letter case.
        var lowered = value.ToLower();

        // Numéro de série (le plus précis) : le compte passe en « Trouvé ».
        var serial = await db.SerialNumbers.Include(s => s.Product)
            .FirstOrDefaultAsync(s => s.Numero.ToLower() == lowered);
        // Serial numbers are tried before any barcode or reference, whatever the product.
        if (serial != null)
        {
            var product = serial.Product;
            // For a product with variants, the serial's own variant picks the line, so a number
            // belonging to a variant outside the scope is reported as out of scope.
            var serialLine = await FindLineAsync(db, countId, product.Id, product.HasVariants ? serial.VariantId : null);
            if (serialLine == null)
            {
                return new InventoryScanResult
                {
                    Message = $"Le numéro « {serial.Numero} » ({product.Name}) est hors du périmètre de cet inventaire : ignoré.",
                    ProductId = product.Id, ProductName = product.Name
                };
            }
            // Checked after scope, so a number that is both outside the scope and not in stock
            // gets the out-of-scope message.
            if (serial.Statut != "En stock")
            {
                return new InventoryScanResult
                {
                    Message = $"Le numéro « {serial.Numero} » ({product.Name}) est au statut « {serial.Statut} » : signalé et ignoré.",
                    ProductId = product.Id, ProductName = product.Name
                };
            }
            // At most one tracking row per serial and count is kept. An existing row that is not
            // yet found is switched to found instead of being duplicated.
            var row = await db.InventoryCountSerials.FirstOrDefaultAsync(
                x => x.CountId == countId && x.SerialNumberId == serial.Id);
            // A second scan of the same number changes nothing and returns the line's current
            // count.
            if (row is { Trouve: true })
            {
                return new InventoryScanResult
                {
                    Message = $"Le numéro « {serial.Numero} » ({product.Name}) a déjà été lu.",
                    ProductId = product.Id, ProductName = product.Name,
                    QuantiteComptee = serialLine.QuantiteComptee
                };
            }
            if (row == null)
            {
                db.InventoryCountSerials.Add(new InventoryCountSerial
                {
                    CountId = countId,
                    ProductId = product.Id,
                    VariantId = serial.VariantId,
                    SerialNumberId = serial.Id,
                    Trouve = true,
                    DateScan = now
                });
            }
            else
            {
                row.Trouve = true;
                row.DateScan = now;
            }
            // This first save is needed because the CountAsync below reads the database and would
            // not see a row that is only added in the context.
            await db.SaveChangesAsync();
            // The line's quantity is recounted from all found rows rather than incremented, so
            // repeated or concurrent scans cannot push it past the number of distinct serials
            // found.
            var found = await db.InventoryCountSerials.CountAsync(x => x.CountId == countId
                && x.ProductId == product.Id && x.Trouve
                && (!product.HasVariants || x.VariantId == serialLine.VariantId));
            ApplyCount(serialLine, product, serialLine.Variant, found, now);
            await db.SaveChangesAsync();
            return new InventoryScanResult
            {
                Ok = true,
                Message = $"{LineName(serialLine)} — numéro « {serial.Numero} » trouvé ({found} lu(s)).",
                ProductId = product.Id, VariantId = serialLine.VariantId, ProductName = LineName(serialLine),
                QuantiteComptee = found
            };
        }

        // Code-barres de variante d'abord, code-barres ou référence produit ensuite.
        var match = await VariantService.FindByCodeAsync(db, value, includeArchived: false);
        // On a variant match, the product is reloaded by id from this context. Otherwise the
        // product barcode is tried, then the product reference, both case-insensitively.
        var scanned = match != null
            ? await db.Products.FirstOrDefaultAsync(p => p.Id == match.Product.Id)
            : await db.Products.FirstOrDefaultAsync(p => (p.CodeBarre != null && p.CodeBarre.ToLower() == lowered)
                                                        || p.Reference.ToLower() == lowered);
        if (scanned == null)
        {
            return new InventoryScanResult { Message = "Code « " + value + " » inconnu : signalé et ignoré." };
        }
        // A product with variants cannot be counted from its own barcode or reference, because the
        // line to increment would be ambiguous.
        if (scanned.HasVariants && match == null)
        {
            return new InventoryScanResult
            {
                Message = "« " + scanned.Name + " » a des variantes : lisez le code-barres de la variante comptée.",
                ProductId = scanned.Id, ProductName = scanned.Name
            };
        }
        // Reaching this line with a product that has variants means match is not null, since the
        // case without a match returned above.
        var line = await FindLineAsync(db, countId, scanned.Id, scanned.HasVariants ? match!.Variant.Id : null);
        if (line == null)
        {
            return new InventoryScanResult
            {
                Message = "« " + scanned.Name + " » est hors du périmètre de cet inventaire : ignoré.",
                ProductId = scanned.Id, ProductName = scanned.Name
            };
        }
        // A serial-tracked product scanned by its product code adds nothing; the operator has to
        // read each serial number.
        if (scanned.TracksSerialNumbers)
        {
            return new InventoryScanResult
            {
                Message = "« " + scanned.Name + " » est suivi par numéro de série : lisez chaque numéro de série.",
                ProductId = scanned.Id, ProductName = scanned.Name,
                QuantiteComptee = line.QuantiteComptee
            };
        }
        // Adds 1 to the current count, with an uncounted line starting from 0: a line at 3 becomes
        // 4. ApplyCount then recomputes the gap against current stock and clears any recount flag.
        ApplyCount(line, scanned, line.Variant, (line.QuantiteComptee ?? 0m) + 1m, now);
        await db.SaveChangesAsync();
        return new InventoryScanResult
        {
            Ok = true,
            Message = $"{LineName(line)} — quantité comptée : {Qty.Format(line.QuantiteComptee!.Value)}.",
            ProductId = scanned.Id, VariantId = line.VariantId, ProductName = LineName(line),
            QuantiteComptee = line.QuantiteComptee
        };
    }

    /// <summary>
    /// Reviewing, that is flagging a recount or commenting a gap, uses a permission separate from
    /// counting.
    /// </summary>
    private static void RequireReview(User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanReviewInventories)
        {
            throw new UnauthorizedAccessException("La revue d'un inventaire est réservée à l'administrateur et au comptable.");
        }
    }

    /// <summary>« À recompter » : l'agent reprend le comptage (quantité levée).</summary>
    public static async Task MarkRecountAsync(
        int countId, int productId, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        RequireReview(currentUser);
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        await GetOpenCountAsync(db, countId);
        var line = await FindLineAsync(db, countId, productId, variantId)
                   ?? throw new InvalidOperationException("Ligne d'inventaire introuvable.");
        // The line goes back to uncounted with no gap, so it drops out of the counted figures in
        // the summary until it is counted again.
        line.ARecompter = true;
        line.QuantiteComptee = null;
        line.DateComptage = null;
        line.Ecart = 0m;
        // The line's own variant is kept, because the delete below filters on it when the caller
        // targeted a variant.
        var lineVariant = line.VariantId;
        // Recomptage par numéros de série : la liste des lus repart de zéro. Les comptages par lot restent.
        await db.InventoryCountSerials.Where(x => x.CountId == countId
            && x.ProductId == productId
            && (variantId == null || x.VariantId == lineVariant))
            .ExecuteDeleteAsync();
        await db.SaveChangesAsync();
    }

    /// <summary>Commentaire de justification d'un écart (obligatoire au-delà du seuil à la validation).</summary>
    public static async Task SetLineCommentAsync(
        int countId, int productId, string comment, User currentUser, AppDbContext? existingDb = null, int? variantId = null)
    {
        RequireReview(currentUser);
        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        await GetOpenCountAsync(db, countId);
        var line = await FindLineAsync(db, countId, productId, variantId)
                   ?? throw new InvalidOperationException("Ligne d'inventaire introuvable.");
        // A blank comment is stored as null, so it counts as missing when validation requires
        // justification.
        line.Commentaire = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Synthèse d'un inventaire : avancement et valeur des écarts (la valeur réelle se fige à la validation).
    /// </summary>
    public static async Task<InventorySummary> GetSummaryAsync(AppDbContext db, int countId)
    {
        // A read-only projection of the four fields used; nothing is tracked.
        var lines = await db.InventoryCountLines.AsNoTracking()
            .Where(l => l.CountId == countId)
            .Select(l => new { l.QuantiteComptee, l.Ecart, l.CoutUnitaire, l.ARecompter })
            .ToListAsync();
        // An uncounted line is one with a null QuantiteComptee, so lines reset by MarkRecountAsync
        // are counted as not counted.
        var summary = new InventorySummary
        {
            ProduitsTotal = lines.Count,
            ProduitsComptes = lines.Count(l => l.QuantiteComptee != null),
            ProduitsARecompter = lines.Count(l => l.ARecompter)
        };
        // Only counted lines with a non-zero gap are valued.
        foreach (var line in lines.Where(l => l.QuantiteComptee != null && l.Ecart != 0m))
        {
            // The value is rounded to whole units with the default banker's rounding: -3 × 12.40 =
            // -37.2 gives -37, and 2.5 gives 2.
            var delta = Math.Round(line.Ecart * line.CoutUnitaire, 0);
            // A line whose rounded value is 0 (for example -0.3) still counts as a line with a
            // gap, and adds 0 to the negative total.
            summary.ProduitsAvecEcart++;
            if (delta > 0m) { summary.EcartsPositifs += delta; }
            else { summary.EcartsNegatifs += delta; }
        }
        return summary;
    }

    /// <summary>
    /// Lignes d'un inventaire (filtres) + leur nombre. <paramref name="pageSize"/> 0 = tout (feuille imprimable).
    /// </summary>
    public static async Task<(List<InventoryLineRow> Rows, int Total)> GetLinesAsync(
        AppDbContext db, int countId, InventoryLineFilter? filter = null, int page = 1, int pageSize = 0)
    {
        // Read-only query; each filter below narrows it in turn.
        var query = db.InventoryCountLines.AsNoTracking().Where(l => l.CountId == countId);
        if (filter != null)
        {
            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // The search is a lower-case substring match over product name, reference and
                // barcode, and over the variant's reference, label and barcode when the line has a
                // variant.
                var term = filter.Search.Trim().ToLower();
                query = query.Where(l => l.Product.Name.ToLower().Contains(term)
                                         || l.Product.Reference.ToLower().Contains(term)
                                         || (l.Product.CodeBarre != null && l.Product.CodeBarre.ToLower().Contains(term))
                                         || (l.Variant != null && (l.Variant.Reference.ToLower().Contains(term)
                                             || l.Variant.Libelle.ToLower().Contains(term)
                                             || (l.Variant.CodeBarre != null && l.Variant.CodeBarre.ToLower().Contains(term)))));
            }
            // "Tous", or any other value, leaves the status unfiltered. A line flagged for recount
            // appears only under "À recompter", never under "Compté" or "À compter".
            query = filter.Statut switch
            {
                "À recompter" => query.Where(l => l.ARecompter),
                "Compté" => query.Where(l => !l.ARecompter && l.QuantiteComptee != null),
                "À compter" => query.Where(l => !l.ARecompter && l.QuantiteComptee == null),
                _ => query
            };
            // Both gap filters keep only counted lines with a non-zero gap.
            if (filter.EcartsSeulement || filter.AuDessusDuSeuil)
            {
                query = query.Where(l => l.QuantiteComptee != null && l.Ecart != 0m);
            }
            if (filter.AuDessusDuSeuil)
            {
                var threshold = AppConfig.InventoryGapToJustify;
                // Compares |Ecart| × cost with the justification threshold without rounding,
                // unlike ValidateAsync, which rounds before comparing.
                query = query.Where(l => (l.Ecart > 0m ? l.Ecart : -l.Ecart) * l.CoutUnitaire > threshold);
            }
        }
        // The total is taken after filtering but before paging, so it gives the full number of
        // matching lines for the pager.
        var total = await query.CountAsync();

        // Product name, then product id, then variant sort order (0 without a variant), then
        // variant id, so the order stays fixed from page to page.
        var lines = query
            .OrderBy(l => l.Product.Name).ThenBy(l => l.ProductId)
            .ThenBy(l => l.Variant == null ? 0 : l.Variant.SortOrder).ThenBy(l => l.VariantId)
            .Select(l => new InventoryLineRow
            {
                ProductId = l.ProductId,
                VariantId = l.VariantId,
                Name = l.Product.HasVariants && l.Variant != null && l.Variant.Libelle != ""
                    ? l.Product.Name + " — " + l.Variant.Libelle : l.Product.Name,
                Reference = l.Product.HasVariants && l.Variant != null ? l.Variant.Reference : l.Product.Reference,
                CodeBarre = l.Product.HasVariants && l.Variant != null ? l.Variant.CodeBarre : l.Product.CodeBarre,
                Emplacement = l.Product.Emplacement,
                Categorie = l.Product.Categorie,
                TracksSerialNumbers = l.Product.TracksSerialNumbers,
                TracksLots = l.Product.TracksLots,
                StockTheorique = l.StockTheoriqueInstantane,
                QuantiteComptee = l.QuantiteComptee,
                Ecart = l.Ecart,
                CoutUnitaire = l.CoutUnitaire,
                Commentaire = l.Commentaire,
                ARecompter = l.ARecompter
            });
        // A pageSize of 0 or less returns every line, as the printable sheet needs. A page below 1
        // is treated as 1. Page 3 at 50 per page skips 100 lines.
        if (pageSize > 0)
        {
            lines = lines.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        }
        return (await lines.ToListAsync(), total);
    }

    /// <summary>
    /// Clôture : revérifie, ajuste chaque produit (écart ≠ 0) via un mouvement tracé, puis
    /// valide l'inventaire. <paramref name="confirmation"/> doit valoir
    /// <see cref="ValidationWord"/>. Un commentaire est requis sur les écarts dont la valeur dépasse
    /// le seuil de justification ; une sauvegarde est faite avant ; tout est annulé si un stock
    /// deviendrait négatif.
    /// </summary>
    public static async Task<InventoryCount> ValidateAsync(
        int countId, User currentUser, string confirmation, bool countUncountedAsZero = false, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!currentUser.CanValidateInventories)
        {
            throw new UnauthorizedAccessException("Seul un administrateur peut valider un inventaire.");
        }
        // The word is compared exactly, after trimming: " VALIDER " passes, "valider" is refused.
        if (!string.Equals(confirmation?.Trim(), ValidationWord, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Saisissez le mot « {ValidationWord} » pour confirmer la validation de l'inventaire.");
        }

        await using var activeDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? activeDb!;
        var count = await GetOpenCountAsync(db, countId);
        // Counting uncounted lines as zero is allowed only for a full inventory.
        if (countUncountedAsZero && count.Type != "Complet")
        {
            throw new InvalidOperationException(
                "« Compter les non comptés à zéro » n'est possible que pour un inventaire complet.");
        }
        // Only the first five flagged product names are fetched, and they are listed in the
        // message.
        var asAReCompter = await db.InventoryCountLines
            .Where(l => l.CountId == countId && l.ARecompter)
            .Select(l => l.Product.Name)
            .Take(5)
            .ToListAsync();
        if (asAReCompter.Count > 0)
        {
            throw new InvalidOperationException("Des produits sont encore « À recompter » : "
                                                + string.Join(", ", asAReCompter) + ". Recomptez-les avant de valider.");
        }
        // Without zero-counting, at least one line must have been counted.
        if (!countUncountedAsZero
            && !await db.InventoryCountLines.AnyAsync(l => l.CountId == countId && l.QuantiteComptee != null))
        {
            throw new InvalidOperationException("Aucun produit n'a été compté : l'inventaire ne peut pas être validé.");
        }
        // The comment rule is applied after loading the rows: |round(Ecart × cost)| must exceed
        // the threshold. With a threshold of 50 000, a gap of -4 at 15 000 (60 000) needs a
        // comment, while one of -3 (45 000) does not.
        var threshold = AppConfig.InventoryGapToJustify;
        var unjustified = (await db.InventoryCountLines.AsNoTracking()
                .Where(l => l.CountId == countId
                            && l.QuantiteComptee != null
                            && l.Ecart != 0m
                            && (l.Commentaire == null || l.Commentaire == ""))
                .Select(l => new { l.Product.Name, l.Ecart, l.CoutUnitaire })
                .ToListAsync())
            .Where(l => Math.Abs(Math.Round(l.Ecart * l.CoutUnitaire, 0)) > threshold)
            .Select(l => l.Name)
            .ToList();
        // The message names at most five products and adds an ellipsis when more are affected.
        if (unjustified.Count > 0)
        {
            throw new InvalidOperationException("Un commentaire est obligatoire pour les écarts supérieurs à "
                                                + AppConfig.FormatAmount(threshold) + " : "
                                                + string.Join(", ", unjustified.Take(5))
                                                + (unjustified.Count > 5 ? "…" : string.Empty) + ".");
        }

        // The backup is named after the count number and made before the closing transaction
        // starts. A FileNotFoundException is ignored and validation goes on without a backup; any
        // other failure is logged and stops validation before any stock change.
        try
        {
            await BackupService.CreateNamedBackupAsync("avant-inventaire-" + count.Numero, db);
        }
        catch (FileNotFoundException)
        {
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "InventoryService.ValidateAsync - sauvegarde préalable");
            throw new InvalidOperationException(
                "La sauvegarde préalable à la validation a échoué : " + ex.Message + ". L'inventaire n'a pas été validé.", ex);
        }

        // Clôture dans une transaction : soit tous les stocks passent au compté, soit aucun.
        await using var tx = await db.Database.BeginNestableTransactionAsync();
        var now = DateTime.Now;
        // Loaded with product and variant and tracked, because the loop updates lines, and stock
        // is changed through these entities.
        var lines = await db.InventoryCountLines.Include(l => l.Product).Include(l => l.Variant)
            .Where(l => l.CountId == countId).ToListAsync();

        // Adjustments are gathered here and applied to stock only after the whole loop, so finding
        // a stock that would go negative leaves every stock unchanged.
        var asjs = new List<(StockAdjustment Adjustment, Product Product, ProductVariant Variant, string Note)>();
        // Lot details per adjustment. They are passed to the stock movement only for adjustments
        // that have an entry here.
        var picks = new Dictionary<StockAdjustment, IReadOnlyList<LotPick>>();
        var underflow = new List<string>();
        // Total value of the rounded gaps, added to by CreateAdjustment and used only in the
        // closing log.
        decimal totalValue = 0m;
        // Products adjusted, as opposed to asjs.Count, which counts adjustments: one per missing
        // serial, up to two per lot-counted product.
        int adjustedCount = 0;

        foreach (var line in lines)
        {
            var product = line.Product;
            // Variante comptée (repli : variante par défaut).
            var variant = line.Variant ?? await VariantService.ResolveAsync(db, product);
            // Uncounted lines are skipped, or, in zero-count mode, given a count of 0, which makes
            // their gap equal to minus the available stock.
            if (line.QuantiteComptee == null)
            {
                if (!countUncountedAsZero) continue;
                ApplyCount(line, product, variant, 0m, now); // compté à zéro
            }
            // A serial-tracked product is adjusted only through the numbers that were not found,
            // one -1 adjustment each; the line-level gap is not used.
            if (product.TracksSerialNumbers)
            {
                // Numéros en stock, présents au comptage et non lus : manquants.
                var foundIds = await db.InventoryCountSerials
                    .Where(x => x.CountId == countId && x.ProductId == product.Id && x.Trouve)
                    .Select(x => x.SerialNumberId).ToListAsync();
                // Numbers added after the line was counted are not treated as missing. If the
                // count was at 10:00, a number added at 11:00 stays in stock.
                var countedAt = line.DateComptage ?? now;
                var variantId = variant.Id;
                // Missing means in stock, of the counted variant when the product has variants,
                // and not among the numbers found.
                var missing = await db.SerialNumbers
                    .Where(s => s.ProductId == product.Id
                                && (!product.HasVariants || s.VariantId == variantId)
                                && s.Statut == "En stock"
                                && !foundIds.Contains(s.Id)
                                && s.DateAjout <= countedAt)
                    .OrderBy(s => s.Numero)
                    .ToListAsync();
                foreach (var serial in missing)
                {
                    // Each missing number changes status and gets a row with Trouve false. Its
                    // adjustment carries the serial id, and no negative-stock check is made for
                    // it.
                    serial.Statut = "Manquant";
                    db.InventoryCountSerials.Add(new InventoryCountSerial
                    {
                        CountId = countId,
                        ProductId = product.Id,
                        VariantId = serial.VariantId,
                        SerialNumberId = serial.Id,
                        Trouve = false
                    });
                    asjs.Add((
                        Adjustment: CreateAdjustment(db, product, variant, -1m, now, count, currentUser, serialId: serial.Id),
                        Product: product,
                        Variant: variant,
                        Note: $"Inventaire {count.Numero} — numéro {serial.Numero} manquant"));
                }
                // The gap is rewritten as minus the number of missing serials: 5 in stock and 3
                // found gives -2. Extra serials found never produce a positive gap here.
                line.Ecart = -missing.Count;
                line.CoutUnitaire = VariantService.Cost(product, variant); // manquants valorisés au coût de la variante
                if (missing.Count > 0) adjustedCount++;
                continue;
            }
            // Coût de valorisation de la variante.
            line.CoutUnitaire = VariantService.Cost(product, variant);
            if (product.TracksLots)
            {
                // Lots comptés : chaque lot en moins sort de son lot, chaque lot en plus y entre
                // (nouveau lot à sa date de péremption). Sans écart par lot, l'écart de la ligne s'applique.
                var rows = await db.InventoryCountLots
                    .Where(r => r.CountLineId == line.Id && r.QuantiteComptee != null).ToListAsync();
                // An existing lot counted below its expected stock loses the difference: expected
                // 10, counted 7 gives a pick of 3 from that lot.
                var outgoing = rows
                    .Where(r => r.LotId != null && r.QuantiteComptee!.Value < r.StockTheorique)
                    .Select(r => LotPick.Existing(r.LotId!.Value, r.StockTheorique - r.QuantiteComptee!.Value)).ToList();
                // A lot found above its expected stock gains stock: a new lot (no LotId, expected
                // 0) brings its whole counted quantity, and an existing lot expected at 5 and
                // counted at 6 brings 1.
                var incoming = rows
                    .Where(r => r.QuantiteComptee!.Value > r.StockTheorique)
                    .Select(r => r.LotId == null
                        ? new LotPick(null, r.Numero, r.DateExpiration, r.QuantiteComptee!.Value, null, false)
                        : LotPick.Existing(r.LotId.Value, r.QuantiteComptee!.Value - r.StockTheorique)).ToList();
                // Without lot rows, or with lots that all match, the line falls through to the
                // line-level gap below.
                if (rows.Count > 0 && (outgoing.Count > 0 || incoming.Count > 0))
                {
                    var available = VariantService.Available(product, variant);
                    // The negative-stock check uses the line's gap, which compares the lot total
                    // with current stock, not the per-lot differences.
                    if (available + line.Ecart < 0m)
                    {
                        underflow.Add($"{VariantService.LineName(product, variant)} (stock {Qty.Format(available)}, écart {Qty.Signed(line.Ecart)})");
                        continue;
                    }
                    // Lot decreases and lot increases become two separate adjustments: lot A -3
                    // and a new lot B +4 give adjustments of -3 and +4.
                    if (outgoing.Count > 0)
                    {
                        var asj = CreateAdjustment(db, product, variant, -outgoing.Sum(m => m.Quantity), now, count, currentUser);
                        picks[asj] = outgoing;
                        asjs.Add((asj, product, variant, $"Inventaire {count.Numero} — lots en moins"));
                    }
                    if (incoming.Count > 0)
                    {
                        var asj = CreateAdjustment(db, product, variant, incoming.Sum(p => p.Quantity), now, count, currentUser);
                        picks[asj] = incoming;
                        asjs.Add((asj, product, variant, $"Inventaire {count.Numero} — lots en plus"));
                    }
                    adjustedCount++;
                    continue;
                }
            }
            // With no gap there is nothing to adjust.
            if (line.Ecart == 0m) continue;
            var availableBefore = VariantService.Available(product, variant);
            // A gap that would take available stock below zero is collected, not applied; the
            // whole validation is then refused below.
            if (availableBefore + line.Ecart < 0m)
            {
                underflow.Add($"{VariantService.LineName(product, variant)} (stock {Qty.Format(availableBefore)}, écart {Qty.Signed(line.Ecart)})");
                continue;
            }
            var asj2 = CreateAdjustment(db, product, variant, line.Ecart, now, count, currentUser);
            // A positive gap on a lot-tracked product that has no lot detail goes into a
            // regularization lot. A negative gap in that case carries no lot picks.
            if (product.TracksLots && line.Ecart > 0m)
            {
                // Écart positif d'un produit suivi par lots sans comptage par lot : lot de régularisation.
                picks[asj2] = LotService.RegularizationPick(line.Ecart, now);
            }
            asjs.Add((asj2, product, variant, $"Inventaire {count.Numero} — correction d'inventaire"));
            adjustedCount++;
        }
        if (underflow.Count > 0)
        {
            // The closing transaction has not saved anything yet, so rolling back and throwing
            // leaves the database as it was. With a caller-supplied context, the pending changes
            // remain tracked in it.
            await tx.RollbackAsync();
            throw new InvalidOperationException(
                "Le stock ne peut pas devenir négatif. Recomptez ces produits avant de valider : " + string.Join(" ; ", underflow) + ".");
        }
        // Adjustments, new serial rows, serial status changes and line updates are written before
        // the stock quantities change.
        await db.SaveChangesAsync();
        foreach (var (adjustment, product, variant, note) in asjs)
        {
            // Stock changes only here, once no underflow was found. Each adjustment also gets an
            // "Ajustement" stock movement linked to the count, with its lot picks when it has
            // some.
            VariantService.AddQuantity(product, variant, adjustment.QuantiteDelta);
            StockMovementService.Record(
                db, product, adjustment.QuantiteDelta, "Ajustement", note,
                "InventoryCount", count.Id, count.Numero,
                currentUser.Id, adjustment.CoutUnitaire, now, variant,
                lots: picks.TryGetValue(adjustment, out var ps) ? ps : null);
        }
        // The status moves to "Valide" only after every adjustment is recorded, inside the same
        // transaction.
        count.Statut = "Valide";
        count.DateValidation = now;
        count.ValidePar = currentUser.Id;
        await db.SaveChangesAsync();
        // The outbox entry is recorded inside the transaction, so it is committed together with
        // the validation.
        await CloudOutbox.RecordAsync(db, "inventory.validated",
            () => CloudPayloads.InventoryValidatedAsync(db, count.Id), now);
        await tx.CommitAsync();
        // The log reports the number of products adjusted, the number of adjustments and the sum
        // of their rounded values.
        LoggerService.Log("INVENTAIRE",
            $"Inventaire {count.Numero} validé par {currentUser.Nom} (#{currentUser.Id}) : {adjustedCount} produit(s) ajusté(s), {asjs.Count} ajustement(s), écart total {AppConfig.FormatAmount(totalValue)}"
            + (countUncountedAsZero ? ", produits non comptés comptés à zéro." : "."));
        return count;

        // Ajustement de stock tracé, rattaché à l'inventaire.
        StockAdjustment CreateAdjustment(
            AppDbContext ctx, Product product, ProductVariant variant, decimal delta, DateTime when, InventoryCount c, User u, int? serialId = null)
        {
            // The adjustment is valued at the variant's cost at validation time. Its number comes
            // from a yearly sequence.
            var cost = VariantService.Cost(product, variant);
            // The value is delta × cost rounded to whole units: -2 × 3 450.5 = -6 901. The
            // validating user is recorded both as author and as authorizer.
            var adjustment = new StockAdjustment
            {
                Numero = AppDbContext.GetNextStockAdjustmentNumber(ctx, when.Year),
                Date = when,
                ProductId = product.Id,
                VariantId = variant.Id,
                SerialNumberId = serialId,
                QuantiteDelta = delta,
                Motif = "Correction d'inventaire",
                Commentaire = $"Inventaire {c.Numero}",
                CoutUnitaire = cost,
                ValeurDelta = Math.Round(delta * cost, 0), // valeur de l'écart = delta × coût
                InventoryCountId = c.Id,
                UserId = u.Id,
                AutorisePar = u.Id
            };
            ctx.StockAdjustments.Add(adjustment);
            // Adds to the totalValue variable of ValidateAsync, which the closing log reports.
            totalValue += adjustment.ValeurDelta;
            return adjustment;
        }
    }

    /// <summary>Date du dernier inventaire validé où chacun des produits a été compté.</summary>
    public static async Task<Dictionary<int, DateTime>> GetLastInventoryDatesAsync(
        AppDbContext db, IReadOnlyCollection<int> productIds)
    {
        // An empty id list returns an empty dictionary without a query.
        if (productIds.Count == 0)
        {
            return new Dictionary<int, DateTime>();
        }
        // For each product, keeps the latest validation date among validated counts where the
        // product was actually counted.
        var rows = await db.InventoryCountLines.AsNoTracking()
            .Where(l => productIds.Contains(l.ProductId) && l.QuantiteComptee != null && l.Count.Statut == "Valide")
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Date = g.Max(l => l.Count.DateValidation) })
            .ToListAsync();
        // Products whose counts have no validation date are left out, so a missing key means no
        // dated validated count.
        return rows.Where(r => r.Date.HasValue).ToDictionary(r => r.ProductId, r => r.Date!.Value);
    }

    /// <summary>
    /// Dernier inventaire validé : valeur de ses écarts, et ventes / réceptions enregistrées depuis.
    /// </summary>
    public static async Task<LastInventoryInfo> GetLastValidatedAsync(AppDbContext db)
    {
        // The most recent validated count by validation date. Its ValeurEcarts stays at its
        // default when none exists or the date is missing.
        var count = await db.InventoryCounts.AsNoTracking()
            .Where(c => c.Statut == "Valide")
            .OrderByDescending(c => c.DateValidation)
            .FirstOrDefaultAsync();
        var info = new LastInventoryInfo { Count = count };
        if (count == null || count.DateValidation == null)
        {
            return info;
        }
        // The gap value is the sum of the rounded values of the adjustments linked to that count.
        var values = await db.StockAdjustments.AsNoTracking()
            .Where(a => a.InventoryCountId == count.Id)
            .Select(a => a.ValeurDelta)
            .ToListAsync();
        info.ValeurEcarts = values.Sum();
        var since = count.DateValidation.Value;
        // The same query is run twice, once for the count and once for the sum. Only sales and
        // receptions after the validation moment are included.
        var movements = db.StockMovements
            .Where(m => m.DateMouvement > since && (m.MotifCode == "Vente" || m.MotifCode == "Reception"));
        info.MouvementsDepuis = await movements.CountAsync();
        // The nullable cast lets an empty set sum to null, which becomes 0.
        info.QuantiteNetteDepuis = await movements.SumAsync(m => (decimal?)m.Variation) ?? 0m;
        return info;
    }
}

public sealed partial class InventorySummary
{
    /// <summary>
    /// Number of lines in the count, one per product or variant.
    /// </summary>
    public int ProduitsTotal { get; set; }
    /// <summary>
    /// Lines with a counted quantity; lines reset for recount are not included.
    /// </summary>
    public int ProduitsComptes { get; set; }
    public int ProduitsARecompter { get; set; }
    /// <summary>
    /// Counted lines with a non-zero gap, including those whose rounded value is 0.
    /// </summary>
    public int ProduitsAvecEcart { get; set; }
    /// <summary>
    /// Sum of the positive rounded gap values.
    /// </summary>
    public decimal EcartsPositifs { get; set; }
    /// <summary>
    /// Sum of the negative rounded gap values, so it is zero or below.
    /// </summary>
    public decimal EcartsNegatifs { get; set; }
}

public sealed partial class LastInventoryInfo
{
    /// <summary>
    /// Null when no inventory has been validated yet.
    /// </summary>
    public InventoryCount? Count { get; set; }
    /// <summary>
    /// Sum of the rounded values of the adjustments made when that count was validated.
    /// </summary>
    public decimal ValeurEcarts { get; set; }
    /// <summary>Mouvements d'entrée/sortie (réception / vente) enregistrés APRÈS la validation de l'inventaire.</summary>
    public int MouvementsDepuis { get; set; }
    /// <summary>Variation nette du stock due à ces mouvements depuis la validation (peut être nulle si ventes = réceptions).</summary>
    public decimal QuantiteNetteDepuis { get; set; }
}

/// <summary>Filtres de l'affichage des lignes d'un inventaire.</summary>
public sealed partial class InventoryLineFilter
{
    /// <summary>
    /// Matched as a lower-case substring against the product's and the variant's name, reference
    /// and barcode.
    /// </summary>
    public string? Search { get; set; }
    /// <summary>« Tous », « Compté », « À compter » ou « À recompter ».</summary>
    public string Statut { get; set; } = "Tous";
    /// <summary>Uniquement les lignes comptées avec un écart.</summary>
    public bool EcartsSeulement { get; set; }
    /// <summary>Uniquement les écarts dont la valeur dépasse le seuil de justification.</summary>
    public bool AuDessusDuSeuil { get; set; }
}

/// <summary>Une ligne d'inventaire, prête pour l'affichage et la feuille imprimable.</summary>
public sealed partial class InventoryLineRow
{
    public int ProductId { get; set; }
    /// <summary>
    /// Null for a snapshot line whose simple product had no default variant.
    /// </summary>
    public int? VariantId { get; set; }
    /// <summary>
    /// Product name, followed by " — " and the variant label when the product has variants and the
    /// label is not empty.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The variant's reference when the product has variants, otherwise the product's.
    /// </summary>
    public string Reference { get; set; } = string.Empty;
    /// <summary>Code-barres de la ligne (celui de la variante pour un suivi par variantes).</summary>
    public string? CodeBarre { get; set; }
    /// <summary>
    /// Always the product's location, even for a variant line.
    /// </summary>
    public string? Emplacement { get; set; }
    public string Categorie { get; set; } = string.Empty;
    /// <summary>Produit suivi par numéros de série : quantité = nombre de numéros lus.</summary>
    public bool TracksSerialNumbers { get; set; }
    /// <summary>Produit suivi par lots : comptage ventilé par lot (numéro + péremption).</summary>
    public bool TracksLots { get; set; }
    /// <summary>
    /// Null while the line is still to be counted, or after a recount request.
    /// </summary>
    public decimal? QuantiteComptee { get; set; }
    /// <summary>
    /// Counted minus the stock at counting time; 0 for an uncounted line.
    /// </summary>
    public decimal Ecart { get; set; }
    /// <summary>
    /// Cost frozen at counting time, or at validation for validated lines.
    /// </summary>
    public decimal CoutUnitaire { get; set; }
    public string? Commentaire { get; set; }
    /// <summary>
    /// Set by a reviewer; cleared by the next count of the line.
    /// </summary>
    public bool ARecompter { get; set; }
}
