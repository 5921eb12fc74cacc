/*
 * Applies pulled cloud records for point-of-sale promotions, customer loyalty profiles and loyalty
 * transactions to the local database. Each method loads the local rows it needs once and builds
 * lookup keys from natural fields, with timestamps compared in UTC. It then walks the records and
 * inserts, updates or skips each one, and calls SaveChangesAsync only when something changed.
 * Promotions also keep their set of synced keys in CloudInstallation. After new loyalty
 * transactions are saved, the balances of the affected customers are recomputed from every stored
 * transaction. Each method returns how many records changed local data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Returns the number of promotions removed, updated or added. The synced-key list is persisted
    /// on its own, so a delete that only clears a synced key still updates the installation while
    /// returning zero.
    /// </summary>
    private static async Task<int> ApplyPosPromotionsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // The products are loaded untracked and serve two purposes: mapping existing promotions
        // back to a product reference, and matching payload products.
        var products = await db.Products.AsNoTracking().ToListAsync(ct);
        var productsById = products.ToDictionary(p => p.Id);
        var existing = await db.PosPromotions.ToListAsync(ct);
        var byKey = new Dictionary<string, PosPromotion>(StringComparer.OrdinalIgnoreCase);
        foreach (var promo in existing)
        {
            // A promotion linked to a known product is keyed by that product's Reference, and
            // otherwise by Categorie. This matches the payload side, which uses ProductReference
            // ?? Categorie.
            var productRef = promo.ProductId is int pid && productsById.TryGetValue(pid, out var p)
                ? p.Reference
                : promo.Categorie;
            // TryAdd keeps the first promotion when two share a key, so the later duplicate can
            // never be found by key.
            byKey.TryAdd(
                BuildPosPromotionKey(promo.Name, promo.Type, productRef, ToUtc(promo.CreatedAt)),
                promo);
        }

        var syncedKeys = new HashSet<string>(
            CloudInstallation.Current.SyncedPosPromotionKeys ?? [],
            StringComparer.OrdinalIgnoreCase);
        var keysChanged = false;
        var applied = 0;

        foreach (var record in records)
        {
            if (record.IsDeleted)
            {
                // A delete record's trimmed RecordKey is used directly as the natural key. It is
                // removed from the synced set even when no local row exists.
                var key = record.RecordKey.Trim();
                if (byKey.TryGetValue(key, out var local))
                {
                    db.PosPromotions.Remove(local);
                    byKey.Remove(key);
                    applied++;
                }

                if (syncedKeys.Remove(key))
                    keysChanged = true;
                continue;
            }

            var payload = Deserialize<PosPromotionPayload>(record.PayloadJson);
            // A payload that fails to deserialize or has no name is skipped and not counted.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Name))
                continue;

            // Matching is attempted only when some product identifier is present. Otherwise the
            // promotion stays unlinked with a null ProductId.
            var product = string.IsNullOrWhiteSpace(payload.ProductReference)
                          && string.IsNullOrWhiteSpace(payload.ProductBarcode)
                          && string.IsNullOrWhiteSpace(payload.ProductName)
                ? null
                : MatchExistingProduct(
                    products,
                    payload.ProductReference,
                    payload.ProductBarcode,
                    payload.ProductName);
            var naturalKey = BuildPosPromotionKey(
                payload.Name,
                payload.Type,
                payload.ProductReference ?? payload.Categorie,
                payload.CreatedAtUtc);

            // A key match marks the key as synced even when the fields below turn out to be
            // identical.
            if (byKey.TryGetValue(naturalKey, out var localPromo))
            {
                if (syncedKeys.Add(naturalKey))
                    keysChanged = true;

                // The payload carries UTC dates, while rows store local time. Converting first
                // lets the same instant compare equal.
                DateTime? desiredStart = payload.DateDebutUtc?.ToLocalTime();
                DateTime? desiredEnd = payload.DateFinUtc?.ToLocalTime();
                var unchanged = localPromo.ProductId == product?.Id
                    && localPromo.Categorie == payload.Categorie
                    && localPromo.DiscountPercent == payload.DiscountPercent
                    && localPromo.DiscountAmount == payload.DiscountAmount
                    && localPromo.BuyQuantity == payload.BuyQuantity
                    && localPromo.FreeQuantity == payload.FreeQuantity
                    && localPromo.MinQuantity == payload.MinQuantity
                    && localPromo.PromoUnitPrice == payload.PromoUnitPrice
                    && localPromo.DateDebut == desiredStart
                    && localPromo.DateFin == desiredEnd
                    && localPromo.Actif == payload.Actif
                    && localPromo.Priorite == payload.Priorite;
                // An identical promotion is not counted and is not written.
                if (unchanged)
                    continue;

                // Name, Type and CreatedAt are left untouched because they form the key that
                // matched.
                localPromo.ProductId = product?.Id;
                localPromo.Categorie = payload.Categorie;
                localPromo.DiscountPercent = payload.DiscountPercent;
                localPromo.DiscountAmount = payload.DiscountAmount;
                localPromo.BuyQuantity = payload.BuyQuantity;
                localPromo.FreeQuantity = payload.FreeQuantity;
                localPromo.MinQuantity = payload.MinQuantity;
                localPromo.PromoUnitPrice = payload.PromoUnitPrice;
                localPromo.DateDebut = desiredStart;
                localPromo.DateFin = desiredEnd;
                localPromo.Actif = payload.Actif;
                localPromo.Priorite = payload.Priorite;
                applied++;
                continue;
            }

            var promo = new PosPromotion
            {
                Name = payload.Name.Trim(),
                Type = payload.Type.Trim(),
                ProductId = product?.Id,
                Categorie = payload.Categorie,
                DiscountPercent = payload.DiscountPercent,
                DiscountAmount = payload.DiscountAmount,
                BuyQuantity = payload.BuyQuantity,
                FreeQuantity = payload.FreeQuantity,
                MinQuantity = payload.MinQuantity,
                PromoUnitPrice = payload.PromoUnitPrice,
                DateDebut = payload.DateDebutUtc?.ToLocalTime(),
                DateFin = payload.DateFinUtc?.ToLocalTime(),
                Actif = payload.Actif,
                Priorite = payload.Priorite,
                CreatedAt = payload.CreatedAtUtc.ToLocalTime(),
            };
            db.PosPromotions.Add(promo);
            // Registering the new row under its key makes a later record in the same batch with
            // that key update this row instead of adding a second one.
            byKey[naturalKey] = promo;
            if (syncedKeys.Add(naturalKey))
                keysChanged = true;
            applied++;
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);

        if (keysChanged)
        {
            // This runs after the save, so synced keys are recorded only once their rows are
            // saved.
            CloudInstallation.Update(i =>
            {
                i.SyncedPosPromotionKeys = syncedKeys.ToList();
            });
        }

        return applied;
    }

    private static async Task<int> ApplyCustomerLoyaltyProfilesAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Customers are loaded tracked, so field edits below are written by SaveChangesAsync.
        var customers = await db.Customers.ToListAsync(ct);
        // These are the ids of customers that have at least one local loyalty transaction.
        var customersLinkedToTx = (await db.LoyaltyTransactions.AsNoTracking()
                .Select(t => t.CustomerId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet();
        var applied = 0;

        foreach (var record in records)
        {
            var dto = Deserialize<CustomerLoyaltyProfilePayload>(record.PayloadJson);
            if (dto is null || string.IsNullOrWhiteSpace(dto.CustomerName))
                continue;

            var customer = ResolveCustomerByNameAndPhone(customers, dto.CustomerName, dto.CustomerPhone);
            // A record whose customer cannot be resolved by name and phone, or that resolves to
            // the cash customer, is ignored.
            if (customer is null || customer.IsClientComptant)
                continue;

            var tierChanged = false;
            // The cloud tier is normalized before the ordinal comparison, so a value that only
            // differs before normalization is not treated as a change.
            var normalizedTarif = PricingTiers.Normalize(dto.TarifGrille);
            if (!string.Equals(customer.TarifGrille, normalizedTarif, StringComparison.Ordinal))
            {
                customer.TarifGrille = normalizedTarif;
                tierChanged = true;
            }

            var hasHistory = customersLinkedToTx.Contains(customer.Id);
            var totalEarnedChanged = false;
            var pointsChanged = false;
            // Point figures from the profile are applied only to customers without local
            // transaction history. For customers with history, the balances are rebuilt from
            // transactions instead.
            if (!hasHistory)
            {
                // The total earned only ever rises. For example, a local 120 against a cloud 100
                // stays 120.
                if (dto.LoyaltyTotalEarned > customer.LoyaltyTotalEarned)
                {
                    customer.LoyaltyTotalEarned = dto.LoyaltyTotalEarned;
                    totalEarnedChanged = true;
                }

                // A negative cloud balance such as -5 is ignored.
                if (customer.LoyaltyPoints != dto.LoyaltyPoints && dto.LoyaltyPoints >= 0)
                {
                    customer.LoyaltyPoints = dto.LoyaltyPoints;
                    pointsChanged = true;
                }
            }

            // Each record counts once, however many of its fields changed.
            if (tierChanged || totalEarnedChanged || pointsChanged)
                applied++;
        }

        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }

    private static async Task<int> ApplyLoyaltyTransactionsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var customers = await db.Customers.ToListAsync(ct);
        // Only sales with a non-empty number can be linked to a transaction.
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.Numero != null && s.Numero != "")
            .ToListAsync(ct);
        // Numbers are trimmed and compared case-insensitively. When two sales share a number, the
        // first sale's Id wins.
        var salesByNum = sales
            .GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // This reverse map rebuilds the sale number for stored transactions, so their keys match
        // incoming ones.
        var saleNumById = sales.ToDictionary(s => s.Id, s => s.Numero.Trim());
        var custById = customers.ToDictionary(c => c.Id);

        var existingTx = await db.LoyaltyTransactions.AsNoTracking().ToListAsync(ct);
        var knownTxKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in existingTx)
        {
            // Stored transactions whose customer is not loaded contribute no key.
            if (!custById.TryGetValue(t.CustomerId, out var cust))
                continue;
            var saleNum = t.SaleId is int sid && saleNumById.TryGetValue(sid, out var num)
                ? num
                : null;
            knownTxKeys.Add(BuildLoyaltyTxKey(
                ToUtc(t.CreatedAt),
                BuildCustomerSyncKey(cust.Nom, cust.Telephone),
                t.Type,
                t.PointsDelta,
                saleNum));
        }

        var affectedCustomerIds = new HashSet<int>();
        var applied = 0;
        foreach (var record in records)
        {
            var dto = Deserialize<LoyaltyTransactionPayload>(record.PayloadJson);
            if (dto is null || string.IsNullOrWhiteSpace(dto.CustomerName))
                continue;

            var customer = ResolveCustomerByNameAndPhone(customers, dto.CustomerName, dto.CustomerPhone);
            if (customer is null || customer.IsClientComptant)
                continue;

            // The key uses the local customer's name and phone rather than the payload's, so it
            // matches keys rebuilt from stored rows.
            var customerKey = BuildCustomerSyncKey(customer.Nom, customer.Telephone);
            int? linkedSaleId = !string.IsNullOrWhiteSpace(dto.SaleNumero)
                                && salesByNum.TryGetValue(dto.SaleNumero.Trim(), out var saleId)
                ? saleId
                : null;
            var naturalKey = BuildLoyaltyTxKey(
                dto.CreatedAtUtc,
                customerKey,
                dto.Type,
                dto.PointsDelta,
                linkedSaleId is null ? null : dto.SaleNumero);
            // Known keys are skipped. Since each import adds its key below, a transaction repeated
            // within the batch is imported only once.
            if (knownTxKeys.Contains(naturalKey))
                continue;

            // A sale number with no local match still imports the transaction, just without a
            // SaleId; its key leaves the number out, matching the key rebuilt from the stored row.
            db.LoyaltyTransactions.Add(new LoyaltyTransaction
            {
                CustomerId = customer.Id,
                SaleId = linkedSaleId,
                Type = dto.Type,
                PointsDelta = dto.PointsDelta,
                FcfaValue = dto.FcfaValue,
                Note = dto.Note,
                CreatedAt = dto.CreatedAtUtc.ToLocalTime(),
            });
            knownTxKeys.Add(naturalKey);
            affectedCustomerIds.Add(customer.Id);
            applied++;
        }

        if (applied > 0)
        {
            // The first save makes the new rows visible to the per-customer queries below.
            await db.SaveChangesAsync(ct);

            foreach (var custId in affectedCustomerIds)
            {
                if (!custById.TryGetValue(custId, out var cust))
                    continue;

                var all = await db.LoyaltyTransactions.AsNoTracking()
                    .Where(t => t.CustomerId == custId)
                    .ToListAsync(ct);
                // Balances are rebuilt from all stored rows. For example, deltas +50, +30 and -100
                // sum to -20, so points become 0 and total earned becomes 80.
                cust.LoyaltyPoints = Math.Max(0, all.Sum(t => t.PointsDelta));
                cust.LoyaltyTotalEarned = Math.Max(0,
                    all.Where(t => t.PointsDelta > 0).Sum(t => t.PointsDelta));
            }

            // A second save writes the recomputed balances on the tracked customers.
            await db.SaveChangesAsync(ct);
        }

        return applied;
    }
}
