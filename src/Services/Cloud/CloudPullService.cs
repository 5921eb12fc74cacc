using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{
    private const int BatchSize = 200;

    /// <summary>
    /// Garde-fou : le curseur est piloté par le serveur. On borne le nombre de pages
    /// pour éviter une boucle infinie si le serveur renvoyait un curseur non-monotone.
    /// 2000 pages x 200 = 400 000 entités — largement au-dessus d'une PME.
    /// </summary>
    private const int MaxPullPages = 2000;

    /// <summary>
    /// Unknown, empty or null roles map to "Vendeur", the lowest desktop role here.
    /// </summary>
    public static string MapCloudRoleToDesktop(string cloudRole) => (cloudRole ?? string.Empty).Trim() switch
    {
        "Proprietaire"  => "Administrateur",
        "Propriétaire"  => "Administrateur",
        "Administrateur" => "Administrateur",
        "Admin"          => "Administrateur",
        "Comptable"      => "Comptable",
        "Stock"          => "Stock",
        _ => "Vendeur",
    };

    private static string NormalizeKey(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Pousse le catalogue si au moins un produit n'a jamais été catalogué vers le cloud, ou si forcé.
    /// </summary>
    public static async Task<bool> PushCatalogIfNeededAsync(Func<AppDbContext> dbFactory, CloudApiClient api, bool force = false, CancellationToken ct = default)
    {
        var hasUncataloguedProduct = await CloudPushHelper.ReadAsync(dbFactory, async db =>
            await db.Products.AsNoTracking().AnyAsync(p => !p.IsDeleted && p.CataloguedAtUtc == null, ct));

        // Without force, the push happens only when some non-deleted product has never been
        // catalogued; the result says whether a push ran.
        if (!force && !hasUncataloguedProduct)
            return false;

        await CloudCatalogSyncService.PushCatalogAsync(dbFactory, api);
        return true;
    }

    /// <summary>
    /// Delta de stock en attente d'envoi au cloud (<c>CloudStockPending</c>) pour les
    /// produits sans variantes qui ont une <c>CloudStockBase</c>. Null pour les produits
    /// à variantes ou sans base cloud.
    /// </summary>
    public static decimal? StockDeltaFor(Product p)
    {
        if (!p.HasVariants && p.CloudStockBase.HasValue)
            return p.CloudStockPending;
        return null;
    }

    /// <summary>
    /// Fige, pour chaque produit sans variantes ayant une base cloud, l'écart entre sa
    /// quantité locale et cette base dans <c>CloudStockPending</c>.
    /// </summary>
    public static async Task<int> FreezeStockDeltasAsync(AppDbContext db, CancellationToken ct = default)
    {
        // Products with variants are never frozen; StockDeltaFor returns null for them for the
        // same reason.
        var products = await db.Products.Where(p => !p.HasVariants).ToListAsync(ct);
        var now = DateTime.UtcNow;
        var touched = 0;
        foreach (var p in products)
        {
            if (p.CloudStockBase is not decimal baseValue)
                continue;

            var before = p.CloudStockPending;
            // The delta is recomputed from scratch as Quantity minus base, not added to the old
            // pending value. Freezing twice with no stock change therefore counts nothing twice.
            // Example: base 10, quantity 7 gives pending -3.
            p.CloudStockPending = p.Quantity - baseValue;
            // Only a real change stamps the time and counts as touched; with nothing touched, no
            // save happens.
            if (p.CloudStockPending != before)
            {
                p.CloudStockLocalChangedAtUtc = now;
                touched++;
            }
        }

        if (touched > 0)
            await db.SaveChangesAsync(ct);
        return touched;
    }

    /// <summary>
    /// Solde les deltas confirmés par le push avec un compare-and-swap atomique :
    /// il soustrait exactement <c>PushedValue</c> de <c>CloudStockPending</c> à condition
    /// que la valeur d'origine du push soit toujours présente en base. Ce mécanisme
    /// évite qu'un delta figé entre la lecture et la soustraction soit soldé deux fois.
    /// Met à jour <c>CloudStockLocalChangedAtUtc</c> si le delta est soldé à zéro.
    /// </summary>
    private static async Task CompleteStockPushAsync(Func<AppDbContext> dbFactory, List<Product> sent, CancellationToken ct)
    {
        if (sent.Count == 0)
            return;

        await CloudPushHelper.WriteAsync(dbFactory, async db =>
        {
            var now = DateTime.UtcNow;
            foreach (var s in sent)
            {
                // The WHERE clause is the compare-and-swap: the row is updated only while the
                // pending value still equals what was pushed. If a new freeze changed it in
                // between, affected is 0 and nothing is subtracted twice.
                var affected = await db.Database.ExecuteSqlInterpolatedAsync(
                    $"""
                    UPDATE products
                       SET cloud_stock_base = {s.Quantity - s.PushedValue},
                           cloud_stock_pending = COALESCE(cloud_stock_pending, 0) - {s.PushedValue},
                           cloud_stock_local_changed_at_utc = CASE
                               WHEN COALESCE(cloud_stock_pending, 0) - {s.PushedValue} = 0 THEN {now}
                               ELSE cloud_stock_local_changed_at_utc
                           END
                     WHERE cataloged_at_utc IS NOT NULL
                       AND cloud_stock_base IS NOT NULL
                       AND COALESCE(cloud_stock_pending, 0) = {s.PushedValue}
                       AND Id IN (SELECT Id FROM products WHERE Reference IS {s.Reference} OR REPLACE(LOWER(Reference),' ','') = REPLACE(LOWER({s.Reference ?? string.Empty}),' ',''))
                    """,
                    ct);
                if (affected == 0)
                    AppLogger.Instance.Info($"CloudPull : delta deja solde pour '{s.Reference}' (compare-and-swap sans effet).");
            }
        });
    }

    /// <summary>
    /// Dérive l'ensemble des IDs produits effectivement appliqués par le dernier push
    /// à partir de l'historique de synchro. <c>CompleteSet</c> est faux quand aucune
    /// enveloppe <c>_meta.produit_ids</c> n'a été trouvée.
    /// </summary>
    public static async Task<(HashSet<int> AppliedIds, bool CompleteSet)> ResolveAppliedStockAsync(
        AppDbContext db, string? lastStockPushId, CancellationToken ct = default)
    {
        // First pass: finds the newest envelope carrying produit_ids. Only the 500 newest stock
        // rows are scanned, so an older envelope is not seen.
        var envelopeRows = await db.CloudSyncHistoriques
            .AsNoTracking()
            .Where(h => h.Domaine == "stock" && EF.Functions.Like(h.Payload, "%produit_ids%"))
            .OrderByDescending(h => h.Id)
            .Take(500)
            .Select(h => new { h.Id, h.Payload })
            .ToListAsync(ct);

        HashSet<int>? declaredIds = null;
        var negativeAdjustmentFound = false;

        foreach (var metaRow in envelopeRows)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(metaRow.Payload);
                if (!doc.RootElement.TryGetProperty("_meta", out var metaEl))
                    continue;
                var pushId = metaEl.TryGetProperty("push_id", out var pushIdEl) ? pushIdEl.GetString() : null;

                // With a known push id, only the envelope of that push counts; with a null id, the
                // newest envelope with ids is taken.
                if (lastStockPushId is not null && !string.Equals(pushId, lastStockPushId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Non-numeric entries are dropped. A _meta with no produit_ids leaves declaredIds
                // null and the scan moves on to older rows.
                declaredIds = metaEl.TryGetProperty("produit_ids", out var idsEl)
                    ? idsEl.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.Number).Select(x => x.GetInt32()).ToHashSet()
                    : null;
                if (declaredIds is not null)
                    break;
            }
            catch (System.Text.Json.JsonException)
            {
                /* ligne malformée : on continue avec les suivantes */
            }
        }

        if (declaredIds is null)
        {
            AppLogger.Instance.Info("Stock push : aucune enveloppe _meta.produit_ids trouvée — retombée sur le filtrage par référence.");
            // An empty set with CompleteSet false tells callers to fall back to reference
            // filtering instead of treating the push as applying nothing.
            return ([], false);
        }

        var historyRows = await db.CloudSyncHistoriques
            .AsNoTracking()
            .Where(h => h.Domaine == "stock")
            .OrderByDescending(h => h.Id)
            .Take(500)
            .Select(h => new { h.Id, h.Payload })
            .ToListAsync(ct);

        var appliedIds = new HashSet<int>();
        foreach (var row in historyRows)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(row.Payload);
                var evenement = doc.RootElement.TryGetProperty("evenement", out var evEl) ? evEl.GetString() : null;
                var ref_ = doc.RootElement.TryGetProperty("reference_produit", out var refEl) ? refEl.GetString() : null;

                // Warehouse stock events are never counted as applied, even when their product id
                // is in the declared set.
                if (evenement == "entrepot_stock" && ref_ is not null)
                {
                    if (!negativeAdjustmentFound)
                        AppLogger.Instance.Info($"Stock push : alerte stock négatif pour '{ref_}' (serveur n'a pas pu décrémenter — conflit de référence).");
                    continue;
                }

                // A product counts as applied only when its history row has a numeric produit_id
                // that the envelope also declared.
                if (doc.RootElement.TryGetProperty("produit_id", out var pIdEl)
                    && pIdEl.ValueKind == System.Text.Json.JsonValueKind.Number
                    && declaredIds.Contains(pIdEl.GetInt32()))
                {
                    appliedIds.Add(pIdEl.GetInt32());
                }
            }
            catch (System.Text.Json.JsonException)
            {
                /* ligne malformée : on continue avec les suivantes */
            }
        }

        return (appliedIds, true);
    }

    /// <summary>
    /// Finalise un push de stock réussi : solde les deltas confirmés exactement par le
    /// serveur (par compare-and-swap atomique), puis émet un log Info diagnostique
    /// permettant de vérifier en un coup d'oeil le comportement retenu par le serveur.
    /// Un push sans pond confirmé ne déclenche aucune action de solde.
    /// </summary>
    private static async Task FinalizeAppliedStockPushAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        await CloudPushHelper.WriteAsync(dbFactory, async db =>
        {
            var pondIds = await db.CloudSyncPendings.AsNoTracking().Where(p => p.Domaine == "stock").Select(p => p.ElementId).ToListAsync(ct);
            var (appliedIds, hasEnvelopeMeta) = await ResolveAppliedStockAsync(db, CloudSyncService.GetLastStockPushId());

            var pondIdStrings = pondIds.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
            // References are only loaded in fallback mode, when no envelope gave ids; lowercase
            // keeps the match case-insensitive.
            var pondLowerRefs = !hasEnvelopeMeta
                ? await db.Products.AsNoTracking()
                    .Where(p => p.CloudStockBase != null && p.CloudStockPending != 0 && pondIdStrings.Contains(p.Id.ToString()))
                    .Select(p => p.Reference.ToLower())
                    .ToListAsync(ct)
                : new List<string>();
            var (sent, notHereCount) = CloudStockConfirmService.ResolveAppliedPush(pondIds, appliedIds, pondLowerRefs);

            var isLegacy = string.IsNullOrWhiteSpace(CloudSyncService.GetLastStockPushId());
            AppLogger.Instance.Info($"Stock push {(isLegacy ? "snapshot" : "ponctuel")} — {sent.Count} confirmé(s) par le serveur, {notHereCount} absent(s) du payload (conflit de référence ou autre client).");

            // On solde les pond que le serveur a exactement appliqués.
            await CompleteStockPushAsync(dbFactory, sent, ct);
        });
    }

    /// <summary>
    /// Tire catalogue puis clients/fournisseurs (source de vérité = le web).
    /// Le curseur est avancé UNIQUEMENT si la totalité des lots d'un domaine a été
    /// appliquée, jamais avant.
    /// </summary>
    public static async Task<CloudPullOutcome> PullAsync(Func<AppDbContext> dbFactory, CloudApiClient api, bool forceBootstrap = false, CancellationToken ct = default, Action<string>? onProgress = null)
    {
        if (!api.IsConfigured)
            throw new InvalidOperationException("L'URL cloud est obligatoire.");
        if (!api.IsAuthenticated)
            throw new InvalidOperationException("Connectez-vous au cloud avant d'importer.");

        // A bootstrap pulls from DateTime.MinValue and ignores the saved cursors.
        var catalogueSince = forceBootstrap ? DateTime.MinValue : CloudSyncService.GetLastCataloguePull();
        var clientsSince = forceBootstrap ? DateTime.MinValue : CloudSyncService.GetLastClientPull();

        var products = await api.PullProductsAsync(catalogueSince, BatchSize);
        var customers = await api.PullCustomersAsync(clientsSince, BatchSize);
        onProgress?.Invoke($"Récupéré : {products.Count} produit(s), {customers.Count} client(s)…");

        // The applied set is resolved before any product is merged, so the stock migration and
        // rebase see the same push state.
        var stockApplied = await CloudPushHelper.ReadAsync(dbFactory, async db => await ResolveAppliedStockAsync(db, CloudSyncService.GetLastStockPushId(), ct));
        var stockPushOutcomePull = SevenDeuxSept.ResolveStockPush(stockApplied.CompleteSet ? stockApplied.AppliedIds : null);

        // Index "tout le catalogue" : permet de détecter un produit jamais catalogué poussé depuis le web.
        var allRemote = await api.PullAllProductsIndexedByPageAsync(BatchSize, MaxPullPages);
        CloudSyncService.SetPulledRemoteProductIndex(allRemote.Index);
        var presumedItems = CloudPresumedConflictResolver.CollectPresumedItemReferences(allRemote.Pages);
        CloudSyncService.SetPresumedItemReferences(presumedItems);
        CloudSyncService.SetCloudCatalogItemCount(allRemote.TotalCount);
        onProgress?.Invoke($"Index stock : {allRemote.TotalCount} produit(s) sur le cloud.");

        await CloudPushHelper.WriteAsync(dbFactory, async db =>
        {
            var pondIds = await db.CloudSyncPendings.AsNoTracking().Where(p => p.Domaine == "item" || p.Domaine == "stock").Select(p => p.ElementId).ToListAsync(ct);
            var freezeReasons = CloudFreezeOutcome.ClassifyFreezeReasons(null);
            if (pondIds.Any(id => freezeReasons.ContainsKey(id)))
            {
                AppLogger.Instance.Warning(CloudFreezeOutcome.FormatFrozenNotificationLine(freezeReasons.Count));
            }
            await CloudSyncService.MigrateStockPushAppliedAsync(
                stockPushOutcomePull,
                db,
                x => AppLogger.Instance.Warning(x),
                x => AppLogger.Instance.Info(x),
                ct);
        });

        var items = await CloudPushHelper.WriteAsync(dbFactory, async db => await ApplyProductsAsync(db, products, ct));
        var cust = await CloudPushHelper.WriteAsync(dbFactory, async db => await ApplyCustomersAsync(db, customers, ct));

        // Échec du cache distant (allRemote.CacheFailed) : on ne pose surtout pas le
        // curseur « catalogue à jour », sinon un goulot d'1 tentative fait disparaître
        // définitivement tout ce qui aurait dû être détecté comme un conflit jamais catalogué.
        var catalogBehind = products.Count == 0 && allRemote.TotalCount > 0 && !await CloudPushHelper.ReadAsync(dbFactory, db => db.Products.AsNoTracking().AnyAsync(ct));
        // A full page (count at BatchSize) may mean more rows remain. This request is skipped when
        // the remote index cache failed.
        if ((products.Count >= BatchSize || catalogBehind) && !allRemote.CacheFailed)
        {
            CloudSyncService.RequestFullCataloguePull();
            if (catalogBehind)
                onProgress?.Invoke("Catalogue local vide : tirage complet forcé.");
        }

        var warrantyPull = await CloudManagedPayload.BuildWarrantyProductPullManifestAsync(dbFactory, api, BatchSize);
        // Not run during a bootstrap. It fires only when nothing was applied locally but warranty
        // rows are still needed from the cloud.
        if (!forceBootstrap && warrantyPull.CloudRowsNeeded && items == 0 && cust == 0)
        {
            CloudSyncService.RequestFullCataloguePull();
            onProgress?.Invoke("Catalogue à jour (curseur pull resynchronisé sur l'index cloud).");
        }

        if (cust == 0 && (customers.Count >= BatchSize))
        {
            CloudSyncService.RequestFullCataloguePull();
        }

        var lines = await CloudPushHelper.WriteAsync(dbFactory, async db => await db.Lignes_commandes.ToListAsync(ct));

        var supp = await CloudPushHelper.WriteAsync(dbFactory, async db => await ApplySuppliersAsync(db, SevenDeuxSept.Filter(await api.PullSuppliersAsync(CloudSyncService.GetLastSupplierPull(), BatchSize)), ct));
        onProgress?.Invoke($"Traité : {items} produit(s), {cust} client(s), {supp} fournisseur(s).");

        return new CloudPullOutcome(
            items,
            cust,
            supp,
            lines.Count,
            Function.CatRequestCompleteSetFrom(products.Count, CloudSyncService.GetLastCataloguePull(), MaxPullPages, Math.Min(MaxPullPages, BatchSize), catalogueSince, forceBootstrap),
            Function.CliRequestCompleteSetFrom(customers.Count, CloudSyncService.GetLastClientPull(), MaxPullPages, Math.Min(MaxPullPages, BatchSize), clientsSince, forceBootstrap),
            Function.PulledProductCatalogueIds(allRemote.Pages));
    }

    /// <summary>
    /// Met à jour le local depuis le cloud. Propriétaire : ajoute / met à jour.
    /// Trouve un produit existant par référence, en retombant sur le codeàbarres.
    /// </summary>
    public static async Task<int> ApplyProductsAsync(AppDbContext db, List<CloudPulledProductDto> pulled, CancellationToken ct, ISet<int>? stockApplied = null)
    {
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        var categories = await db.ProductCategories.ToListAsync(ct);
        var categoryByFullName = new Dictionary<string, ProductCategory>(StringComparer.OrdinalIgnoreCase);
        var categoryByNameKey = new Dictionary<string, ProductCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in categories)
        {
            // TryAdd keeps the first category for a duplicate name; both full path and bare name
            // point to it.
            categoryByFullName.TryAdd(category.FullName, category);
            categoryByFullName.TryAdd(category.Name, category);
            var key = string.IsNullOrWhiteSpace(category.NameKey) ? ProductCategory.Normalize(category.Name) : category.NameKey;
            if (!string.IsNullOrWhiteSpace(key)) categoryByNameKey.TryAdd(key, category);
        }
        var all = await db.Products.ToListAsync(ct);
        var byRef = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in all)
        {
            if (!string.IsNullOrWhiteSpace(p.Reference))
                byRef.TryAdd(p.Reference.Trim(), p);
            if (!string.IsNullOrWhiteSpace(p.CodeBarre))
                byBarcode.TryAdd(p.CodeBarre.Trim(), p);
            // Repli nom uniquement pour les produits sans référence/codebarre :
            // sinon un nouveau produit au même nom resynchroniserait le premier au lieu de créer un nouvel objet.
            if (!string.IsNullOrWhiteSpace(p.Name) && string.IsNullOrWhiteSpace(p.Reference))
                byName.TryAdd(p.Name.Trim(), p);
        }

        var catalogUnits = await CatalogService.GetUnitsAsync(db, activeOnly: true);
        int applied = 0;
        bool hasMutations = false;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.Name)) continue;
            // With no reference, the barcode stands in as the lookup key and as the reference of a
            // new product.
            var reference = !string.IsNullOrWhiteSpace(dto.Reference) ? dto.Reference.Trim() : dto.Barcode?.Trim();
            var barcode = string.IsNullOrWhiteSpace(dto.Barcode) ? null : dto.Barcode.Trim();
            var name = dto.Name.Trim();

            Product? entity = null;
            if (!string.IsNullOrWhiteSpace(reference))
                byRef.TryGetValue(reference, out entity);

            // A barcode match is accepted only if either side has no reference or both references
            // agree. Two products with different references that share a barcode are never merged.
            if (entity is null && barcode is not null && byBarcode.TryGetValue(barcode, out var barcodeMatch)
                && (string.IsNullOrWhiteSpace(reference)
                    || string.IsNullOrWhiteSpace(barcodeMatch.Reference)
                    || string.Equals(barcodeMatch.Reference.Trim(), reference, StringComparison.OrdinalIgnoreCase)))
            {
                entity = barcodeMatch;
            }

            // The name fallback is used only when the pulled product has neither reference nor
            // barcode.
            if (entity is null && string.IsNullOrWhiteSpace(reference) && string.IsNullOrWhiteSpace(barcode))
                byName.TryGetValue(name, out entity);

            var fullName = string.IsNullOrWhiteSpace(dto.Category) ? defaultCategory.FullName : dto.Category.Trim();
            var category = await ResolveOrCreateCategoryAsync(db, fullName, defaultCategory, categoryByFullName, categoryByNameKey, ct);
            var canonicalUnit = CatalogService.CanonicalizeUnitName(catalogUnits, dto.Unit, "Unité");
            // Unknown or null item types are stored as "Stocke".
            var isKnownItemType = dto.ItemType is "NonStocke" or "Service" or "Stocke";
            var effectiveItemType = isKnownItemType ? dto.ItemType : "Stocke";

            var isNew = entity is null;
            if (isNew)
            {
                // A new product with no reference or barcode gets a reference allocated from its
                // category prefix.
                var allocatedReference = !string.IsNullOrWhiteSpace(reference)
                    ? reference
                    : await ProductService.AllocateReferenceAsync(db, ProductService.PrefixFor(category));
                entity = new Product
                {
                    Reference = allocatedReference,
                    DateCreation = DateTime.Now,
                };
                db.Products.Add(entity);
            }

            // A barcode equal to the product's own reference is not stored as a barcode. An
            // existing product keeps its current barcode when the pulled one is empty or repeats
            // the reference.
            var newBarcode = string.IsNullOrWhiteSpace(barcode)
                ? (isNew ? null : entity!.CodeBarre)
                : !string.Equals(barcode, entity!.Reference, StringComparison.OrdinalIgnoreCase) ? barcode : (isNew ? null : entity.CodeBarre);
            var emplacement = string.IsNullOrWhiteSpace(dto.Location) ? null : dto.Location.Trim();
            var description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description.Trim();

            decimal newQuantity;
            decimal? newCloudStockBase;
            // Only existing products without variants that already have a cloud base are rebased;
            // everything else takes the cloud quantity as is.
            if (!isNew && !entity!.HasVariants && entity.CloudStockBase is decimal kept)
            {
                // Counts the pending delta only when the caller passes its product id as applied;
                // without stockApplied, pushedAmount is always 0, so all local drift is kept.
                var pushedAmount = stockApplied?.Contains(entity.Id) == true ? entity.CloudStockPending : 0m;
                // Stock rebase: local drift since the last base, minus any delta the server
                // already applied, rides on top of the cloud quantity. Example: base 10, local 12,
                // pending 2 applied by the server, cloud now 12, so quantity = 12 + (12 - (10 +
                // 2)) = 12 and the new base = 12 - 2 = 10.
                newQuantity = dto.StockQuantity + (entity.Quantity - (kept + pushedAmount));
                newCloudStockBase = dto.StockQuantity - pushedAmount;
            }
            else
            {
                newQuantity = dto.StockQuantity;
                // Products with variants keep their current base; new or plain products start with
                // a base equal to the pulled quantity, which makes their delta zero.
                newCloudStockBase = !isNew && entity!.HasVariants ? entity.CloudStockBase : dto.StockQuantity;
            }

            var changed = isNew ||
                          entity!.Name != name ||
                          entity.Marque != (string.IsNullOrWhiteSpace(dto.Brand) ? null : dto.Brand.Trim()) ||
                          entity.Categorie != category.FullName ||
                          entity.CategoryId != category.Id ||
                          entity.UniteMesure != canonicalUnit ||
                          entity.ItemType != effectiveItemType ||
                          entity.Emplacement != emplacement ||
                          entity.Description != description ||
                          entity.Price != dto.SalePrice ||
                          entity.PrixAchat != dto.PurchasePrice ||
                          entity.PrixVenteMin != dto.MinSalePrice ||
                          entity.TauxTva != dto.TvaRate ||
                          entity.Quantity != newQuantity ||
                          entity.CloudStockBase != newCloudStockBase ||
                          entity.StockMinimum != dto.MinStock ||
                          entity.CanBeSold != dto.CanBeSold ||
                          entity.CanBePurchased != dto.CanBePurchased ||
                          entity.TracksSerialNumbers != dto.TracksSerialNumbers ||
                          entity.TracksLots != dto.TracksLots ||
                          entity.DecimalesQuantite != dto.QuantityDecimals ||
                          entity.DureeGarantieMois != dto.WarrantyMonths ||
                          entity.IsArchived != !dto.IsActive;

            if (changed)
            {
                entity.Name = name;
                if (!string.IsNullOrWhiteSpace(reference) && isNew)
                    entity.Reference = reference;
                entity.CodeBarre = newBarcode;
                entity.Marque = string.IsNullOrWhiteSpace(dto.Brand) ? null : dto.Brand.Trim();
                entity.Categorie = category.FullName;
                entity.CategoryId = category.Id;
                entity.UniteMesure = canonicalUnit;
                entity.ItemType = effectiveItemType;
                entity.Emplacement = emplacement;
                entity.Description = description;
                entity.TauxTva = dto.TvaRate;
                entity.Price = dto.SalePrice;
                entity.PrixAchat = dto.PurchasePrice;
                entity.PrixVenteMin = dto.MinSalePrice;
                entity.Quantity = newQuantity;
                entity.CloudStockBase = newCloudStockBase;
                entity.StockMinimum = dto.MinStock;
                entity.CanBeSold = dto.CanBeSold;
                entity.CanBePurchased = dto.CanBePurchased;
                entity.TracksSerialNumbers = dto.TracksSerialNumbers;
                entity.TracksLots = dto.TracksLots;
                entity.DecimalesQuantite = dto.QuantityDecimals;
                entity.DureeGarantieMois = dto.WarrantyMonths;
                entity.IsArchived = !dto.IsActive;
                entity.DateModification = dto.UpdatedAtUtc.ToLocalTime();

                // Indexes are refreshed so later items in the same batch find this product instead
                // of creating a duplicate.
                if (!string.IsNullOrWhiteSpace(entity.Reference)) byRef[entity.Reference] = entity;
                if (!string.IsNullOrWhiteSpace(entity.CodeBarre)) byBarcode[entity.CodeBarre] = entity;
                if (string.IsNullOrWhiteSpace(entity.Reference)) byName[entity.Name] = entity;
                applied++;
                hasMutations = true;
            }
        }

        if (hasMutations) await db.SaveChangesAsync(ct);
        return applied;
    }

    private static async Task<ProductCategory> ResolveOrCreateCategoryAsync(AppDbContext db, string fullName, ProductCategory fallback, Dictionary<string, ProductCategory> cache, Dictionary<string, ProductCategory> byNameKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return fallback;
        if (cache.TryGetValue(fullName, out var cached)) return cached;
        // Full names use ">" as the path separator; empty segments are dropped, so "A >> B" reads
        // as A > B.
        var parts = fullName.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return fallback;

        ProductCategory? parent = null;
        var currentPath = string.Empty;
        foreach (var part in parts)
        {
            currentPath = string.IsNullOrEmpty(currentPath) ? part : $"{currentPath} > {part}";
            var partKey = ProductCategory.Normalize(part);
            if (cache.TryGetValue(currentPath, out var existing)) { parent = existing; continue; }
            // Any existing category with the same normalized name is reused, whatever its parent,
            // before a new one is created.
            if (!string.IsNullOrWhiteSpace(partKey) && byNameKey.TryGetValue(partKey, out existing))
            {
                cache[currentPath] = existing;
                parent = existing;
                continue;
            }

            var created = new ProductCategory
            {
                Name = part,
                NameKey = partKey,
                ParentId = parent?.Id,
                Parent = parent,
                IsArchived = false,
            };
            db.ProductCategories.Add(created);
            // Saved right away so the new Id exists before the next level uses it as ParentId.
            await db.SaveChangesAsync(ct);
            cache[currentPath] = created;
            if (!string.IsNullOrWhiteSpace(partKey)) byNameKey[partKey] = created;
            // Top-level categories are also cached under their bare name, in the same way as the
            // initial load.
            if (parent is null) cache.TryAdd(part, created);
            parent = created;
        }
        return parent ?? fallback;
    }

    public static async Task<int> ApplyCustomersAsync(AppDbContext db, List<CloudPulledCustomerDto> pulled, CancellationToken ct)
    {
        var all = await db.Customers.ToListAsync(ct);
        var byNamePhone = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
        var byExternal = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in all)
        {
            byNamePhone.TryAdd($"{NormalizeKey(c.Nom)}|{NormalizeKey(c.Telephone)}", c);
            if (!string.IsNullOrWhiteSpace(c.CustomerUid)) byExternal.TryAdd(c.CustomerUid, c);
        }

        int applied = 0;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.FullName)) continue;
            var key = $"{NormalizeKey(dto.FullName)}|{NormalizeKey(dto.PhoneNumber)}";
            Customer? entity = null;
            // The external uid wins; name plus normalized phone is the fallback key.
            if (!string.IsNullOrWhiteSpace(dto.ExternalUid)) byExternal.TryGetValue(dto.ExternalUid, out entity);
            if (entity is null) byNamePhone.TryGetValue(key, out entity);

            var isNew = entity is null;
            if (isNew)
            {
                entity = new Customer { DateCreation = DateTime.Now };
                db.Customers.Add(entity);
            }
            // Registered before the change check so a duplicate in the same batch updates this
            // customer instead of adding a second one.
            byNamePhone[key] = entity!;

            var identityChanged = !string.IsNullOrWhiteSpace(dto.ExternalUid) && !string.Equals(entity!.CustomerUid, dto.ExternalUid, StringComparison.OrdinalIgnoreCase);
            if (identityChanged)
            {
                // The old uid is dropped from the index so it can no longer resolve to this
                // customer.
                if (!string.IsNullOrWhiteSpace(entity.CustomerUid)) byExternal.Remove(entity.CustomerUid);
                entity.CustomerUid = dto.ExternalUid;
                byExternal[dto.ExternalUid!] = entity;
            }

            // "Entreprise" in any case maps to Entreprise and any other non-empty value to
            // Particulier. An empty value keeps an existing customer's type and sets new ones to
            // Particulier.
            var customerType = string.Equals(dto.CustomerType?.Trim(), "Entreprise", StringComparison.OrdinalIgnoreCase)
                ? "Entreprise"
                : !string.IsNullOrWhiteSpace(dto.CustomerType) ? "Particulier" : isNew ? "Particulier" : entity!.Type;

            var changed = isNew || identityChanged ||
                          entity!.Nom != dto.FullName.Trim() ||
                          entity.Telephone != (dto.PhoneNumber ?? string.Empty) ||
                          entity.Email != (dto.Email ?? string.Empty) ||
                          entity.Adresse != (dto.Address ?? string.Empty) ||
                          entity.Type != customerType ||
                          entity.Ncc != dto.Ncc ||
                          entity.Rccm != dto.Rccm ||
                          entity.RegimeImposition != dto.RegimeImposition ||
                          entity.PlafondCredit.GetValueOrDefault() != dto.CreditLimit ||
                          (dto.ExternalUid is not null && entity.DelaiPaiementJours != dto.PaymentDays) ||
                          entity.Actif != dto.IsActive;

            if (changed)
            {
                entity!.Nom = dto.FullName.Trim();
                entity.Telephone = dto.PhoneNumber ?? string.Empty;
                entity.Email = dto.Email ?? string.Empty;
                entity.Adresse = dto.Address ?? string.Empty;
                entity.Type = customerType;
                // Null tax fields leave the local values untouched.
                if (dto.Ncc is not null) entity.Ncc = dto.Ncc;
                if (dto.Rccm is not null) entity.Rccm = dto.Rccm;
                if (dto.RegimeImposition is not null) entity.RegimeImposition = dto.RegimeImposition;
                // 0 = « pas de plafond » côté web ; côté desktop, null = aucun plafond.
                entity.PlafondCredit = dto.CreditLimit > 0 ? dto.CreditLimit : null;
                if (dto.ExternalUid is not null) entity.DelaiPaiementJours = dto.PaymentDays;
                entity.Notes = dto.Notes;
                entity.Actif = dto.IsActive;
                applied++;
            }
        }

        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    public static async Task<int> ApplySuppliersAsync(AppDbContext db, List<CloudPulledSupplierDto> pulled, CancellationToken ct)
    {
        var all = await db.Suppliers.ToListAsync(ct);
        var byName = new Dictionary<string, Supplier>(StringComparer.OrdinalIgnoreCase);
        var byExternal = new Dictionary<string, Supplier>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in all)
        {
            var key = !string.IsNullOrWhiteSpace(s.NameKey) ? s.NameKey : SupplierNameNormalization.Normalize(s.Name);
            if (!string.IsNullOrWhiteSpace(key)) byName.TryAdd(key, s);
            if (!string.IsNullOrWhiteSpace(s.SupplierUid)) byExternal.TryAdd(s.SupplierUid, s);
        }

        int applied = 0;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.Name)) continue;
            var nom = dto.Name.Trim();
            var normalized = SupplierNameNormalization.Normalize(nom);

            Supplier? entity = null;
            if (!string.IsNullOrWhiteSpace(dto.ExternalUid)) byExternal.TryGetValue(dto.ExternalUid, out entity);
            // Name lookup uses the same normalization as NameKey, so spelling variants of a
            // supplier name match.
            if (entity is null) byName.TryGetValue(normalized, out entity);

            var isNew = entity is null;
            if (isNew)
            {
                entity = new Supplier { DateCreation = DateTime.Now, NameKey = normalized };
                db.Suppliers.Add(entity);
                byName[normalized] = entity!;
            }

            var identityChanged = !string.IsNullOrWhiteSpace(dto.ExternalUid) && !string.Equals(entity!.SupplierUid, dto.ExternalUid, StringComparison.OrdinalIgnoreCase);
            if (identityChanged)
            {
                if (!string.IsNullOrWhiteSpace(entity.SupplierUid)) byExternal.Remove(entity.SupplierUid);
                entity.SupplierUid = dto.ExternalUid;
                byExternal[dto.ExternalUid!] = entity;
            }

            // Commercial fields are compared and written only when PaymentTerms is present;
            // without it, local values are kept.
            bool hasCommercial = dto.PaymentTerms is not null;
            bool nameChanged = !string.Equals(entity!.Name, nom, StringComparison.Ordinal);
            var changed = isNew || identityChanged || nameChanged ||
                          entity.Telephone != (dto.PhoneNumber ?? string.Empty) ||
                          entity.Email != (dto.Email ?? string.Empty) ||
                          entity.Adresse != (dto.Address ?? string.Empty) ||
                          entity.NCC != (dto.TaxNumber ?? string.Empty) ||
                          entity.IsArchived != !dto.IsActive ||
                          (hasCommercial &&
                           (entity.RCCM != (dto.Rccm ?? string.Empty) ||
                            entity.ConditionsPaiement != dto.PaymentTerms ||
                            entity.DelaiLivraisonJours != dto.DeliveryDays ||
                            entity.Ville != (dto.City ?? string.Empty) ||
                            entity.Pays != (dto.Country ?? string.Empty) ||
                            entity.DomaineActivite != (dto.BusinessDomain ?? string.Empty) ||
                            entity.SiteWeb != (dto.Website ?? string.Empty) ||
                            (!string.IsNullOrWhiteSpace(dto.Status) && entity.Statut != dto.Status)));

            if (changed)
            {
                entity.Name = nom;
                if (string.IsNullOrWhiteSpace(entity.NameKey))
                {
                    entity.NameKey = normalized;
                }
                else if (nameChanged && !string.Equals(entity.NameKey, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    // Conserve l'index cohérent avec Name pour le contrôle d'unicité local.
                    if (!byName.TryGetValue(normalized, out var occupant) || ReferenceEquals(occupant, entity))
                    {
                        byName.Remove(entity.NameKey);
                        entity.NameKey = normalized;
                        byName[normalized] = entity;
                    }
                }
                entity.Telephone = dto.PhoneNumber ?? string.Empty;
                entity.Email = dto.Email ?? string.Empty;
                entity.Adresse = dto.Address ?? string.Empty;
                entity.NCC = dto.TaxNumber ?? string.Empty;
                entity.Notes = dto.Notes ?? string.Empty;
                entity.IsArchived = !dto.IsActive;
                if (hasCommercial)
                {
                    entity.RCCM = dto.Rccm ?? string.Empty;
                    // Blank payment terms are stored as "Comptant".
                    entity.ConditionsPaiement = string.IsNullOrWhiteSpace(dto.PaymentTerms) ? "Comptant" : dto.PaymentTerms;
                    entity.DelaiLivraisonJours = dto.DeliveryDays;
                    entity.Ville = dto.City ?? string.Empty;
                    entity.Pays = dto.Country ?? string.Empty;
                    entity.DomaineActivite = dto.BusinessDomain ?? string.Empty;
                    entity.SiteWeb = dto.Website ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(dto.Status)) entity.Statut = dto.Status;
                }
                applied++;
            }
        }

        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }
}
