/*
 * Builds and applies the point-of-sale part of cloud module sync. On push, it reads settings,
 * quick-auth data, risk events, tiered product pricing, promotions, loyalty profiles, loyalty
 * transactions and packaging deposits, and appends each as a keyed record. Local ids are turned
 * into portable references through the lookup dictionaries the caller passes in. On pull, it
 * splits incoming records by module type and hands each group to its own apply method in a fixed
 * order, adding up the counts those methods return.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Users, customers, sessions and sales come from the caller already loaded, so references
    /// resolve against them without more queries. Every promotion key built here is also added to
    /// currentPosPromotionKeys.
    /// </summary>
    private static async Task AppendPosModuleRecordsAsync(AppDbContext db,
        List<CloudCatalogModuleRecordPushDto> records,
        List<string> currentPosPromotionKeys,
        Dictionary<int, User> usersById,
        Dictionary<int, Customer> customersById,
        Dictionary<int, CashSession> sessionsById,
        Dictionary<int, Sale> salesById,
        bool isPrincipal,
        CancellationToken ct)
    {
        var settings = await db.Settings.AsNoTracking().ToListAsync(ct);
        // Keys are grouped without regard to case, so "Foo" and "foo" collapse into one entry. The
        // value of the last row in the order the query returned wins.
        var settingsDict = settings
            .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);

        bool hasPosSettings = PosSettingKeys.Any(k => settingsDict.ContainsKey(k));
        // A principal always pushes the single "DEFAULT" settings record, even when no POS key is
        // stored. Other installations push it only if at least one PosSettingKeys entry exists.
        if (isPrincipal || hasPosSettings)
        {
            var posSettingPayload = ReadPosSettingsPayload(settingsDict);
            records.Add(Make("PosSetting", "DEFAULT", posSettingPayload));
        }

        foreach (var u in usersById.Values.OrderBy(x => x.Id))
        {
            if (string.IsNullOrWhiteSpace(u.Email)) continue;
            // The trimmed, lower-cased email is both the record key and the input for the
            // quick-auth timestamp setting key. This keeps the two consistent across machines.
            var email = u.Email.Trim().ToLowerInvariant();
            var tsKey = PosQuickAuthService.QuickAuthTimestampKey(email);
            var ts = TryParseUtcSetting(settingsDict, tsKey);
            // Users with neither quick-auth credentials nor a stored timestamp produce no record.
            if (!u.HasAnyPosQuickAuth && !ts.HasValue) continue;

            var payload = new UserPosQuickAuthPayload(email, u.PosPinHash, u.PosBadgeTokenHash, u.PosBadgeLabel,
                u.PosPatternHash, ts);
            records.Add(Make("UserPosQuickAuth", email, payload));
        }

        // Only the newest 1000 events are loaded. With 1500 stored, the 500 oldest are never
        // pushed.
        var riskEvents = await db.PosRiskEvents.AsNoTracking().OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
            .Take(1000).ToListAsync(ct);
        // The list is sorted back to oldest first so records are appended in chronological order.
        foreach (var e in riskEvents.OrderBy(e => e.CreatedAt).ThenBy(e => e.Id))
        {
            var utcCreated = ToUtc(e.CreatedAt);
            var sess = MapCashSessionReference(e.CashSessionId, sessionsById);
            // The key is built from content (time, type, user, session, amount) rather than the
            // local Id, so the same event keys the same way on every machine.
            var key = BuildPosRiskEventKey(utcCreated, e.EventType, e.UserName, sess, e.Amount);
            var payload = new PosRiskEventPayload(sess, e.UserName, MapUserReference(e.UserId, usersById),
                e.EventType, e.Amount, e.Details, utcCreated);
            records.Add(Make("PosRiskEvent", key, payload));
        }

        var products = await db.Products.AsNoTracking().OrderBy(p => p.Id).ToListAsync(ct);
        var productsById = products.ToDictionary(p => p.Id);
        foreach (var p in products)
        {
            // Products with no half-wholesale or wholesale price and no positive threshold carry
            // no tier data and are skipped.
            if (!p.PrixDemiGros.HasValue && !p.PrixGros.HasValue && p.SeuilDemiGros <= 0m && p.SeuilGros <= 0m) continue;
            // The key falls back from Reference to CodeBarre to Name, each trimmed. The first
            // non-blank one is used.
            var key = !string.IsNullOrWhiteSpace(p.Reference) ? p.Reference.Trim()
                : !string.IsNullOrWhiteSpace(p.CodeBarre) ? p.CodeBarre.Trim()
                : p.Name.Trim();
            // If every identifier is blank, the product cannot be matched remotely and is skipped.
            if (string.IsNullOrWhiteSpace(key)) continue;
            var payload = new ProductPricingTierPayload(p.Reference, p.CodeBarre, p.Name,
                p.PrixDemiGros, p.PrixGros, p.SeuilDemiGros, p.SeuilGros);
            records.Add(Make("ProductPricingTier", key, payload));
        }

        var promotions = await db.PosPromotions.AsNoTracking().OrderBy(p => p.Id).ToListAsync(ct);
        foreach (var promo in promotions)
        {
            if (string.IsNullOrWhiteSpace(promo.Name)) continue;
            // If the promotion has no ProductId, or the id is not among the loaded products,
            // product stays null. The key then uses Categorie in place of the product reference.
            var product = promo.ProductId.HasValue && productsById.TryGetValue(promo.ProductId.Value, out var linkedProduct)
                ? linkedProduct
                : null;
            var createdUtc = ToUtc(promo.CreatedAt);
            var key = BuildPosPromotionKey(promo.Name, promo.Type, product?.Reference ?? promo.Categorie, createdUtc);
            currentPosPromotionKeys.Add(key);
            var payload = new PosPromotionPayload(
                promo.Name,
                promo.Type,
                product?.Reference,
                product?.CodeBarre,
                product?.Name,
                promo.Categorie,
                promo.DiscountPercent,
                promo.DiscountAmount,
                promo.BuyQuantity,
                promo.FreeQuantity,
                promo.MinQuantity,
                promo.PromoUnitPrice,
                promo.DateDebut.HasValue ? ToUtc(promo.DateDebut!.Value) : null,
                promo.DateFin.HasValue ? ToUtc(promo.DateFin!.Value) : null,
                promo.Actif,
                promo.Priorite,
                createdUtc);
            records.Add(Make("PosPromotion", key, payload));
        }

        foreach (var c in customersById.Values.OrderBy(x => x.Id))
        {
            if (c.IsClientComptant || string.IsNullOrWhiteSpace(c.Nom)) continue;
            var tier = PricingTiers.Normalize(c.TarifGrille);
            // Customers on the default "Détail" tier with no points balance and no points ever
            // earned have nothing to sync. Walk-in and unnamed customers are already excluded
            // above.
            if (tier == "Détail" && c.LoyaltyPoints <= 0 && c.LoyaltyTotalEarned <= 0) continue;
            // Built from name and phone. Loyalty transactions and deposits use the same function,
            // so their keys point at the same customer.
            var key = BuildCustomerSyncKey(c.Nom, c.Telephone);
            var payload = new CustomerLoyaltyProfilePayload(c.Nom.Trim(), string.IsNullOrWhiteSpace(c.Telephone) ? null : c.Telephone.Trim(),
                tier, c.LoyaltyPoints, c.LoyaltyTotalEarned);
            records.Add(Make("CustomerLoyaltyProfile", key, payload));
        }

        // Only the newest 2000 transactions are loaded, then replayed oldest first.
        var loyalTx = await db.LoyaltyTransactions.AsNoTracking().OrderByDescending(t => t.CreatedAt).ThenByDescending(t => t.Id)
            .Take(2000).ToListAsync(ct);
        foreach (var t in loyalTx.OrderBy(t => t.CreatedAt).ThenBy(t => t.Id))
        {
            // Transactions for customers missing from the dictionary, or for walk-in customers,
            // are dropped.
            if (!customersById.TryGetValue(t.CustomerId, out var c) || c.IsClientComptant) continue;
            var utc = ToUtc(t.CreatedAt);
            var saleRef = MapSaleReference(t.SaleId, salesById);
            var custKey = BuildCustomerSyncKey(c.Nom, c.Telephone);
            var key = BuildLoyaltyTxKey(utc, custKey, t.Type, t.PointsDelta, saleRef);
            var payload = new LoyaltyTransactionPayload(
                c.Nom.Trim(),
                string.IsNullOrWhiteSpace(c.Telephone) ? null : c.Telephone.Trim(),
                saleRef,
                t.Type,
                t.PointsDelta,
                t.FcfaValue,
                t.Note,
                utc);
            records.Add(Make("LoyaltyTransaction", key, payload));
        }

        // As with loyalty transactions, the newest 2000 deposits are taken and then appended
        // oldest first.
        var deposits = await db.PackagingDeposits.AsNoTracking().OrderByDescending(d => d.CreatedAt).ThenByDescending(d => d.Id)
            .Take(2000).ToListAsync(ct);
        foreach (var d in deposits.OrderBy(d => d.CreatedAt).ThenBy(d => d.Id))
        {
            var utcDep = ToUtc(d.CreatedAt);
            var cust = d.CustomerId.HasValue && customersById.TryGetValue(d.CustomerId.Value, out var cd) ? cd : null;
            var saleRef = MapSaleReference(d.SaleId, salesById);
            var sessRef = MapCashSessionReference(d.CashSessionId, sessionsById);
            // Without a resolved customer, the free-text CustomerName is lower-cased as the key
            // part. A null name becomes "comptant".
            var custKey = cust != null ? BuildCustomerSyncKey(cust.Nom, cust.Telephone)
                : (d.CustomerName ?? "comptant").Trim().ToLowerInvariant();
            var key = BuildPackagingDepositKey(utcDep, d.Type, custKey, d.ItemLabel, d.Quantity, d.UnitDeposit, saleRef);
            var payload = new PackagingDepositPayload(
                cust?.Nom ?? d.CustomerName,
                cust?.Telephone,
                saleRef,
                sessRef,
                d.ItemLabel,
                d.Quantity,
                d.UnitDeposit,
                d.TotalAmount,
                d.Type,
                utcDep);
            records.Add(Make("PackagingDeposit", key, payload));
        }
    }

    /// <summary>
    /// Each module type is applied in sequence. The settings result is kept as a flag and not added
    /// to the upserted count.
    /// </summary>
    private static async Task<CloudModuleApplyStats> ApplyPosPostSalePhaseAsync(AppDbContext db,
        List<CloudPulledModuleRecordDto> allRecords,
        CancellationToken ct)
    {
        int posUpserted = 0;
        bool posSettingsChanged = false;

        var posSettingRecs = allRecords.Where(r => r.ModuleType == "PosSetting" && !r.IsDeleted).ToList();
        // posSettingsChanged becomes true only when ApplyPosSettingsAsync reports a change.
        if (posSettingRecs.Count > 0 && await ApplyPosSettingsAsync(db, posSettingRecs, ct))
            posSettingsChanged = true;

        var posQauthRecs = allRecords.Where(r => r.ModuleType == "UserPosQuickAuth" && !r.IsDeleted).ToList();
        if (posQauthRecs.Count > 0)
            posUpserted += await ApplyUserPosQuickAuthAsync(db, posQauthRecs, ct);

        var posRiskRecs = allRecords.Where(r => r.ModuleType == "PosRiskEvent" && !r.IsDeleted).ToList();
        if (posRiskRecs.Count > 0)
            posUpserted += await ApplyPosRiskEventsAsync(db, posRiskRecs, ct);

        var posPricingRecs = allRecords.Where(r => r.ModuleType == "ProductPricingTier" && !r.IsDeleted).ToList();
        if (posPricingRecs.Count > 0)
            posUpserted += await ApplyProductPricingTiersAsync(db, posPricingRecs, ct);

        // Unlike the other types, promotion records are not filtered on IsDeleted, so
        // ApplyPosPromotionsAsync also receives deleted records.
        var posPromotionRecs = allRecords.Where(r => r.ModuleType == "PosPromotion").ToList();
        if (posPromotionRecs.Count > 0)
            posUpserted += await ApplyPosPromotionsAsync(db, posPromotionRecs, ct);

        var loyaltyProfileRecs = allRecords.Where(r => r.ModuleType == "CustomerLoyaltyProfile" && !r.IsDeleted).ToList();
        if (loyaltyProfileRecs.Count > 0)
            posUpserted += await ApplyCustomerLoyaltyProfilesAsync(db, loyaltyProfileRecs, ct);

        var loyaltyTxRecs = allRecords.Where(r => r.ModuleType == "LoyaltyTransaction" && !r.IsDeleted).ToList();
        if (loyaltyTxRecs.Count > 0)
            posUpserted += await ApplyLoyaltyTransactionsAsync(db, loyaltyTxRecs, ct);

        var pkgDepRecs = allRecords.Where(r => r.ModuleType == "PackagingDeposit" && !r.IsDeleted).ToList();
        if (pkgDepRecs.Count > 0)
            posUpserted += await ApplyPackagingDepositsAsync(db, pkgDepRecs, ct);

        // Only the POS fields are filled in. Every other counter is zero and
        // DocumentSettingsChanged is false.
        return new CloudModuleApplyStats(0, 0, 0, 0, 0, 0, DocumentSettingsChanged: false, posUpserted, posSettingsChanged);
    }
}
