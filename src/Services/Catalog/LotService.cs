using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Service des lots et numéros de série (Itération 3c).
///
/// Quatre responsabilités :
/// 1) la clé de recherche des numéros de lot / de série — un numéro saisi à la main (« a5 ») et
///    un numéro relu sur une étiquette virtuelle d'impression (« A5 ») désignent le même lot ;
/// 2) la répartition FEFO (Premier périmé, premier sorti) d'une sortie sur les lots d'un article,
///    qui produit des <see cref="StockMovementLot"/> au même endroit pour la vente, l'ajustement,
///    la perte et la conversion d'unité ;
/// 3) l'activation du suivi par lots d'un article qui avait déjà du stock à porter ;
/// 4) le retour à l'identique des lots ayant quitté le stock sur une vente remboursée ou reportée
///    en avoir.
/// </summary>
public static class LotService
{
    /// <summary>
    /// Dérogation en cours à la politique des lots périmés : motif et administrateur, propres au
    /// flux d'exécution courant.
    /// </summary>
    private static readonly AsyncLocal<(string Reason, User User)?> Current = new();

    /// <summary>
    /// Autorise la sortie de lots périmés le temps du bloc <c>using</c>, avec un motif repris dans
    /// l'audit. La dérogation précédente est rétablie à la fin du bloc.
    /// </summary>
    public static IDisposable AllowExpired(string reason, User user)
    {
        // The previous override is captured before it is replaced, so nested AllowExpired blocks
        // restore the outer reason and user when they end rather than clearing them. Being
        // AsyncLocal, the value reaches awaited continuations in this flow but never leaks to
        // other requests.
        var scope = new OverrideScope(Current.Value);
        Current.Value = (reason, user);
        return scope;
    }

    private sealed class OverrideScope : IDisposable
    {
        private readonly (string Reason, User User)? _previous;

        public OverrideScope((string Reason, User User)? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            Current.Value = _previous;
        }
    }

    /// <summary>
    /// Clé de recherche d'un lot ou d'un numéro de série : la casse et les espaces ne distinguent
    /// pas (« a5 » = « A5 »). Deux numéros de lot d'un même article ne se distinguent donc que
    /// par leur clé — comme deux codes-barres.
    /// </summary>
    public static string Key(string? numero) => ProductCategory.Normalize(numero);

    /// <summary>
    /// Fenêtre d'alerte d'un article (jours) : son propre délai, ou, à défaut, celui du réglage
    /// — la même règle que pour les articles périssables (Itération 2i).
    /// </summary>
    public static int AlertDays(Product product)
        => product.ExpiryAlertDays ?? AppConfig.ExpiryAlertDays;

    /// <summary>
    /// Ordre FEFO d'écoulement : les lots avec une date de péremption d'abord, la plus ancienne
    /// d'abord ; les lots sans date ensuite, les plus anciens en stock d'abord (sur les dates de
    /// réception, avec l'identifiant pour départager de façon stable).
    /// </summary>
    static IOrderedEnumerable<ProductLot> Fefo(IEnumerable<ProductLot> lots)
        => lots
            .OrderBy(l => l.IsDateUnknown || l.DateExpiration == null ? 1 : 0)
            .ThenBy(l => l.DateExpiration ?? DateTime.MaxValue)
            .ThenBy(l => l.DateReception)
            .ThenBy(l => l.Id);

    /// <summary>
    /// Lots d'une variante : ceux déjà connus du contexte (en base ou saisis dans la transaction
    /// en cours, par exemple la sortie pour conversion qui précède l'entrée d'unité), dédoublonnés
    /// — une même sortie peut être répartie sur plusieurs clés de mapping (vente en 2+ lignes).
    /// </summary>
    static List<ProductLot> LotsOf(AppDbContext db, ProductVariant variant)
    {
        // A variant with Id 0 is not saved yet and has no rows to load. Otherwise its lots are
        // loaded into the tracker so the query below sees saved lots and lots added in this
        // transaction together.
        if (variant.Id > 0)
            db.ProductLots.Where(l => l.VariantId == variant.Id).Load();

        // Unsaved lots are matched by reference to the variant object, saved ones by VariantId.
        // Entries marked Deleted are left out so a removed lot is never allocated.
        return db.ChangeTracker.Entries<ProductLot>()
            .Where(e => e.State != EntityState.Deleted
                        && (ReferenceEquals(e.Entity.Variant, variant)
                            || (variant.Id > 0 && e.Entity.VariantId == variant.Id)))
            .Select(e => e.Entity)
            .ToList();
    }

    /// <summary>
    /// Répartit un mouvement de stock sur les lots d'un article (no-op s'il ne suit pas de lots).
    /// <paramref name="variation"/> et <paramref name="picks"/> sont signés comme le mouvement lui-même.
    /// Les <see cref="StockMovementLot"/> sont ajoutés au contexte — l'appelant sauvegarde.
    /// </summary>
    public static void Allocate(AppDbContext db, Product product, ProductVariant variant,
        StockMovement movement, decimal variation, IReadOnlyList<LotPick>? picks, SaleLine? saleLine)
    {
        if (!product.TracksLots || variation == 0) return;

        var name = VariantService.LineName(product, product.HasVariants ? variant : null);
        var lots = LotsOf(db, variant);
        var allocations = new List<(ProductLot Lot, decimal Qty)>();   // signés

        if (variation > 0)
        {
            // ENTRÉE : les lots (saisis ou choisis) accueillent les unités entrées
            if (picks == null || picks.Count == 0)
                throw new LotRequiredException(
                    $"« {name} » est suivi par lots : indiquez le numéro de lot et la date de " +
                    "péremption de l'entrée.");
            // The picks must add up exactly to the quantity entered. For example, picks of 3 and 2
            // are needed for an entry of 5. Zero picks count toward the sum but are skipped below.
            if (picks.Sum(p => p.Quantity) != variation)
                throw new InvalidOperationException(
                    $"La répartition par lot de « {name} » ({Qty.Format(picks.Sum(p => p.Quantity))}) " +
                    $"ne correspond pas à la quantité entrée ({Qty.Format(variation)}).");

            foreach (var pick in picks.Where(p => p.Quantity != 0))
            {
                if (pick.Quantity < 0)
                    throw new InvalidOperationException("Une quantité de lot ne peut pas être négative sur une entrée.");
                var lot = FindOrCreate(db, product, variant, lots, pick, movement.DateMouvement, name);
                lot.Quantity += pick.Quantity;
                allocations.Add((lot, pick.Quantity));
            }
        }
        else
        {
            // SORTIE : les lots choisis par l'utilisateur sont repris à l'identique ; à défaut,
            // la sortie est répartie en FEFO.
            var needed = -variation;
            if (picks != null && picks.Count > 0)
            {
                // The sum includes every pick, but only positive picks are applied below.
                if (picks.Sum(p => p.Quantity) != needed)
                    throw new InvalidOperationException(
                        $"La répartition par lot de « {name} » ({Qty.Format(picks.Sum(p => p.Quantity))}) " +
                        $"ne correspond pas à la quantité sortie ({Qty.Format(needed)}).");
                foreach (var pick in picks.Where(p => p.Quantity > 0))
                {
                    // A lot id takes precedence. Otherwise the typed number is matched through its
                    // normalized key, so « a5 » finds lot A5.
                    var lot = pick.LotId is int lotId
                        ? lots.FirstOrDefault(l => l.Id == lotId)
                        : lots.FirstOrDefault(l => l.NumeroKey == Key(pick.Numero ?? string.Empty));
                    if (lot == null)
                        throw new InvalidOperationException(
                            $"Le lot choisi pour « {name} » n'existe plus.");
                    if (lot.Quantity < pick.Quantity)
                        throw new InvalidOperationException(
                            $"Le lot {lot.Numero} de « {name} » ne contient que " +
                            $"{Qty.Format(lot.Quantity)} unité(s) ({Qty.Format(pick.Quantity)} demandée(s)).");
                    lot.Quantity -= pick.Quantity;
                    allocations.Add((lot, pick.Quantity));
                }
            }
            else
            {
                // Vente et consommation : les lots périmés suivent le réglage du catalogue
                // (voir ApplyExpiredPolicy).
                var today = movement.DateMouvement.Date;
                // Only sales and consumption go through the expired-lot policy. Other exits
                // without picks, such as adjustments and losses, can draw on expired lots with no
                // check.
                var consumption = movement.MotifCode is "Vente" or "Consommation";
                var pool = Fefo(lots.Where(l => l.Quantity > 0)).ToList();
                if (consumption)
                    pool = ApplyExpiredPolicy(db, product, name, pool, needed, today, movement);

                // D'abord la part de chaque lot disponible au dépôt du mouvement, puis le reste
                // des lots (Itération 5).
                var local = WarehouseService.LocalLotAvailability(db, pool, movement.WarehouseId);
                // A null result means the stock is not split by warehouse and only the general
                // pass below runs. Otherwise the first pass draws each lot only up to its share in
                // the movement's warehouse, and the second pass covers the rest from any lot. For
                // example, with 10 needed, lot A holding 6 (2 local) and lot B holding 5 (0
                // local): the first pass takes A 2, then the second takes A 4 and B 4.
                if (local != null)
                {
                    foreach (var lot in pool)
                    {
                        if (needed == 0) break;
                        var take = Math.Min(Math.Min(lot.Quantity, local.GetValueOrDefault(lot.Id)), needed);
                        if (take <= 0) continue;
                        lot.Quantity -= take;
                        needed -= take;
                        allocations.Add((lot, take));
                    }
                }
                foreach (var lot in pool)
                {
                    if (needed == 0) break;
                    var take = Math.Min(lot.Quantity, needed);
                    if (take <= 0) continue;
                    lot.Quantity -= take;
                    needed -= take;
                    allocations.Add((lot, take));
                }
                // One lot can be drawn in both passes (A above, 2 then 4). Merging gives one
                // StockMovementLot per lot, here A 6.
                allocations = allocations.GroupBy(a => a.Lot).Select(g => (g.Key, g.Sum(a => a.Qty))).ToList();   // regroupe les lots ouverts plusieurs fois
                if (needed > 0)
                    throw new InvalidOperationException(
                        $"Les lots de « {name} » ne couvrent pas la sortie : {Qty.Format(needed)} " +
                        "unité(s) sans lot. Régularisez ses lots (Stock > Péremptions) ou faites un inventaire.");
            }
            // Allocations are kept positive until here. Exit allocations are stored negative,
            // matching the sign of the movement.
            allocations = allocations.Select(a => (a.Lot, -a.Qty)).ToList();
        }

        foreach (var (lot, qty) in allocations)
            db.StockMovementLots.Add(new StockMovementLot
            {
                StockMovement = movement,
                Lot = lot,
                Quantity = qty,
                SaleLine = saleLine
            });
    }

    static ProductLot FindOrCreate(AppDbContext db, Product product, ProductVariant variant,
        List<ProductLot> lots, LotPick pick, DateTime date, string name)
    {
        if (pick.LotId is int lotId)
            return lots.FirstOrDefault(l => l.Id == lotId)
                   ?? throw new InvalidOperationException($"Le lot choisi pour « {name} » n'existe plus.");

        var numero = ProductCategory.CleanName(pick.Numero);
        if (numero.Length == 0)
            throw new LotRequiredException($"Indiquez le numéro de lot de « {name} ».");
        if (numero.Length > 40)
            throw new InvalidOperationException("Un numéro de lot ne dépasse pas 40 caractères.");

        var key = Key(numero);
        var existing = lots.FirstOrDefault(l => l.NumeroKey == key);
        if (existing != null)
        {
            // Only the date part is compared. A re-entry of a known lot with a different expiry is
            // refused rather than silently merged.
            if (pick.DateExpiration is DateTime d && existing.DateExpiration is DateTime known
                && known.Date != d.Date)
                throw new InvalidOperationException(
                    $"Le lot {existing.Numero} de « {name} » existe déjà avec la date de péremption du " +
                    $"{known:dd/MM/yyyy} (saisie : {d:dd/MM/yyyy}).");
            // A lot first recorded without a date takes its expiry from the first later entry that
            // gives one.
            if (existing.IsDateUnknown && pick.DateExpiration is DateTime anchored)
            {
                existing.DateExpiration = anchored.Date;
                existing.IsDateUnknown = false;
            }
            return existing;
        }

        // A new lot needs either an expiry date or an explicit "date unknown". Leaving both out is
        // refused.
        if (pick.DateExpiration == null && !pick.DateUnknown)
            throw new LotRequiredException(
                $"Indiquez la date de péremption du lot {numero} de « {name} ».");

        var lot = new ProductLot
        {
            Product = product,
            ProductId = product.Id,
            Variant = variant,
            VariantId = variant.Id,
            Numero = numero,
            NumeroKey = key,
            DateExpiration = pick.DateUnknown ? null : pick.DateExpiration?.Date,
            DateFabrication = pick.DateFabrication?.Date,
            IsDateUnknown = pick.DateUnknown || pick.DateExpiration == null,
            DateReception = date,
            DateCreation = DateTime.Now
        };
        db.ProductLots.Add(lot);
        // The new lot is added to the caller's list, so a later pick in the same call with the
        // same key finds it instead of creating a duplicate.
        lots.Add(lot);
        return lot;
    }

    /// <summary>
    /// Lots périmés d'une sortie (Itération 4a) : quand le stock frais couvre la sortie, ils sont
    /// écartés. Sinon le réglage du catalogue <see cref="AppConfig.ExpiredLotPolicy"/> décide :
    /// « Autoriser » les inclut aussitôt ; « Avertir » lève une <see cref="ExpiredLotException"/>
    /// à confirmer ; tout autre réglage lève une <see cref="ExpiredLotException"/> bloquante.
    /// Une dérogation en cours (voir <see cref="AllowExpired"/>) les inclut, avec une trace d'audit.
    /// </summary>
    static List<ProductLot> ApplyExpiredPolicy(AppDbContext db, Product product,
        string name, List<ProductLot> candidates, decimal needed, DateTime today,
        StockMovement movement)
    {
        var fresh = candidates.Where(l => !l.IsExpired(today)).ToList();
        var expired = candidates.Where(l => l.IsExpired(today)).ToList();
        if (expired.Count == 0) return candidates;

        var policy = AppConfig.ExpiredLotPolicy;
        // When fresh stock covers the need, expired lots are dropped under every policy, including
        // « Autoriser ». With 5 needed and 7 fresh units, nothing expired is sold.
        if (fresh.Sum(l => l.Quantity) >= needed)
            return fresh;                      // stock frais suffisant : les lots périmés sont écartés
        var expiredNames = expired.Select(l => $"{l.Numero} (périmé le {l.DateExpiration:dd/MM/yyyy})").ToList();
        // « Autoriser » adds expired lots with no audit entry. Fresh lots stay first, so they are
        // used before expired ones.
        if (policy == "Autoriser")
            return fresh.Concat(expired).ToList();

        // Un administrateur peut passer outre le blocage ou la confirmation, avec un motif qui
        // entre dans l'audit.
        if (Current.Value is (var reason, var user))
        {
            AuditService.Log(
                "Stock", "LOT_EXPIRED_OVERRIDE",
                $"Vente d'un lot périmé de « {name} » " +
                $"({string.Join(", ", expiredNames)}) — {movement.Motif} — motif : {reason}",
                nameof(Product), product.Id.ToString(),
                new { Lots = expiredNames, Policy = policy, Reason = reason },
                user, db);
            return fresh.Concat(expired).ToList();
        }

        var message =
            $"Le stock disponible de « {name} » est périmé : lot(s) {string.Join(", ", expiredNames)}.";
        // The second argument is true only for « Avertir », the case the caller can confirm. Any
        // other policy value blocks.
        throw policy == "Avertir"
            ? new ExpiredLotException(
                message + " Confirmer la vente de produits périmés ?", true)
            : new ExpiredLotException(
                message + " La vente de produits périmés est bloquée (réglage du catalogue). " +
                "Retirez ces lots du stock (Stock > Péremptions), ou un administrateur peut " +
                "passer outre avec un motif.", false);
    }

    /// <summary>
    /// Lots à rendre pour un retour de vente : ceux qu'elle a consommés sur la ligne, dans les
    /// mêmes pièces. Null si la ligne ne portait pas de lots.
    /// </summary>
    public static async Task<List<LotPick>?> ReturnPicksAsync(
        AppDbContext db, int saleLineId, int variantId, decimal quantity)
    {
        var consumed = await db.StockMovementLots
            .Where(a => a.SaleLineId == saleLineId && a.Lot.VariantId == variantId)
            .Select(a => new { a.LotId, a.Quantity, Expiry = a.Lot!.DateExpiration })
            .ToListAsync();
        if (consumed.Count == 0) return null;

        // Allocations are netted per lot, since an exit is negative and an earlier return on the
        // same line is positive. Lots with nothing left to give back are dropped. The latest
        // expiry is returned first, and undated lots count as the latest.
        var ordered = consumed
            .GroupBy(a => a.LotId)
            .Select(g => new
            {
                LotId = g.Key,
                Qty = -g.Sum(a => a.Quantity),                  // les sorties sont négatives
                g.First().Expiry
            })
            .Where(b => b.Qty > 0)
            .OrderByDescending(b => b.Expiry ?? DateTime.MaxValue)
            .ToList();

        var picks = new List<LotPick>();
        var remaining = quantity;
        foreach (var b in ordered)
        {
            if (remaining == 0) break;
            var take = Math.Min(b.Qty, remaining);
            picks.Add(LotPick.Existing(b.LotId, take));
            remaining -= take;
        }
        // Quantité supérieure à l'original (retour exceptionnel) : surplus sur le dernier lot rendu.
        if (remaining > 0 && ordered.Count > 0)
            picks.Add(LotPick.Existing(ordered[^1].LotId, remaining));
        return picks.Count == 0 ? null : picks;
    }

    /// <summary>
    /// Lots à défaire pour l'annulation d'un mouvement de stock (Itération 5) : ceux qu'il a
    /// octroyés ou consommés, chacun pour sa quantité. Null si le mouvement ne portait pas de lots.
    /// </summary>
    public static async Task<List<LotPick>?> ReversePicksAsync(AppDbContext db, int movementId)
    {
        var allocations = await db.StockMovementLots
            .Where(a => a.StockMovementId == movementId)
            .Select(a => new { a.LotId, a.Quantity })
            .ToListAsync();
        // The quantities are unsigned. The direction of the reversal is up to the caller.
        return allocations.Count == 0
            ? null
            : allocations.Select(a => LotPick.Existing(a.LotId, Math.Abs(a.Quantity))).ToList();
    }

    /// <summary>Lot de régularisation, sans date de péremption, pour un article suivi par lots.</summary>
    public static IReadOnlyList<LotPick> RegularizationPick(decimal quantity, DateTime date)
        => [new LotPick(null, $"REGUL-{date:yyyyMMdd}", null, quantity, null, DateUnknown: true)];

    /// <summary>Lots d'une variante en stock, dans l'ordre d'écoulement FEFO (sélection de sortie).</summary>
    public static async Task<List<ProductLot>> AvailableLotsAsync(AppDbContext db, int variantId)
        => Fefo(await db.ProductLots.AsNoTracking()
                .Where(l => l.VariantId == variantId && l.Quantity > 0)
                .ToListAsync())
            .ToList();

    /// <summary>
    /// Portage du stock existant à l'activation du suivi par lots : par variante, la répartition
    /// saisie doit égaler le stock actuel ; chaque lot est créé (ou complété) avec sa date de
    /// péremption, ou sans date, à dater plus tard.
    /// </summary>
    public static void CreateOpeningLots(AppDbContext db, User user, Product product,
        IReadOnlyDictionary<ProductVariant, List<LotPick>> split)
    {
        foreach (var (variant, picks) in split)
        {
            var stock = VariantService.Available(product, variant);
            var name = VariantService.LineName(product, product.HasVariants ? variant : null);
            // The split must equal the variant's current stock exactly, or the lots would disagree
            // with the recorded stock.
            if (picks.Sum(p => p.Quantity) != stock)
                throw new InvalidOperationException(
                    $"La répartition en lots de « {name} » ({Qty.Format(picks.Sum(p => p.Quantity))}) " +
                    $"doit égaler son stock actuel ({Qty.Format(stock)}).");
            // Duplicates are detected on the normalized key, so « a5 » and « A5 » in one split are
            // refused.
            if (picks.GroupBy(p => Key(p.Numero ?? string.Empty)).Any(g => g.Count() > 1))
                throw new InvalidOperationException($"Un numéro de lot figure deux fois pour « {name} ».");

            var lots = LotsOf(db, variant);
            foreach (var pick in picks.Where(p => p.Quantity > 0))
                FindOrCreate(db, product, variant, lots, pick, DateTime.Now, name).Quantity += pick.Quantity;
        }

        // A single audit entry covers all the variants, and it is written only once every split
        // has passed its checks.
        AuditService.Log(
            "Stock", "LOT_TRACKING_ENABLED",
            $"Suivi par lots activé sur « {product.Name} » : stock existant réparti en " +
            $"{split.Values.Sum(p => p.Count)} lot(s)",
            nameof(Product), product.Id.ToString(),
            split.ToDictionary(s => s.Key.Reference, s => s.Value.Select(p =>
                new { p.Numero, p.DateExpiration, p.DateUnknown, p.Quantity })),
            user, db);
    }
}
