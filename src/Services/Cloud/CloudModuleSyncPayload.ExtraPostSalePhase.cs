/*
 * Applies the pulled cloud records of the post-sale phase to the local database. The phase method
 * filters the records by ModuleType, hands each group to its apply method in a fixed order, and
 * adds the returned counts into purchase, accounting, misc and stock totals for
 * CloudModuleApplyStats. Each apply method shown here loads the existing local rows and matches
 * incoming payloads by a natural key. It then updates or inserts, and calls SaveChangesAsync once,
 * only when at least one record was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Sérialisation des modules pour le cloud multi-magasins.</summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Groups run one after another on the same context, so products, suppliers or warehouses
    /// created by an earlier group can be found by later ones.
    /// </summary>
    private static async Task<CloudModuleApplyStats> ApplyExtraPostSalePhaseAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> allRecords,
        CancellationToken ct)
    {
        var purchases = 0;
        int accounting = 0;
        int misc = 0;
        int stock = 0;

        // The count returned for sale extras is not added to any total.
        var saleExtras = allRecords.Where(r => r.ModuleType == "SaleExtras" && !r.IsDeleted).ToList();
        if (saleExtras.Count > 0)
            await ApplySaleExtrasAsync(db, saleExtras, ct);
        var supplierReturns = allRecords.Where(r => r.ModuleType == "SupplierReturn" && !r.IsDeleted).ToList();
        if (supplierReturns.Count > 0)
            purchases += await ApplySupplierReturnsAsync(db, supplierReturns, ct);

        var supplierCreditNotes = allRecords
            .Where(r => r.ModuleType == "SupplierCreditNote" && !r.IsDeleted)
            .ToList();
        if (supplierCreditNotes.Count > 0)
            purchases += await ImportSupplierCreditNotesAsync(db, supplierCreditNotes, ct);

        var supplierRefunds = allRecords
            .Where(r => r.ModuleType == "SupplierRefund" && !r.IsDeleted)
            .ToList();
        if (supplierRefunds.Count > 0)
            purchases += await ApplyPulledSupplierRefundsAsync(db, supplierRefunds, ct);

        var scrapRecords = allRecords.Where(r => r.ModuleType == "ScrapRecord" && !r.IsDeleted).ToList();
        if (scrapRecords.Count > 0)
            stock += await ApplyScrapRecordsAsync(db, scrapRecords, ct);

        // Unlike the other groups, deleted RecurringOperation records are kept, so
        // ApplyRecurringAsync also receives deletions.
        var recurring = allRecords.Where(r => r.ModuleType == "RecurringOperation").ToList();
        if (recurring.Count > 0)
            misc += await ApplyRecurringAsync(db, recurring, ct);

        var inventoryCounts = allRecords.Where(r => r.ModuleType == "InventoryCount" && !r.IsDeleted).ToList();
        if (inventoryCounts.Count > 0)
            stock += await ApplyInventoryCountsAsync(db, inventoryCounts, ct);

        // Warehouse and StockTransfer records go through one call as a single list that keeps
        // their pulled order; the "is ... or ..." pattern binds before &&, so deleted records of
        // both types are excluded.
        var warehouses = allRecords.Where(r => r.ModuleType is "Warehouse" or "StockTransfer" && !r.IsDeleted).ToList();
        if (warehouses.Count > 0)
            stock += await ApplyWarehouseRecordsAsync(db, warehouses, ct);

        var stockMovements = allRecords.Where(r => r.ModuleType == "StockMovement" && !r.IsDeleted).ToList();
        if (stockMovements.Count > 0)
            stock += await ApplyStockMovementsAsync(db, stockMovements, ct);

        var accSettings = allRecords.Where(r => r.ModuleType == "AccountingSetting" && !r.IsDeleted).ToList();
        if (accSettings.Count > 0)
            accounting += await ApplyAsync(accSettings, db, ct);

        var periodClosures = allRecords.Where(r => r.ModuleType == "PeriodClosure" && !r.IsDeleted).ToList();
        if (periodClosures.Count > 0)
            accounting += await ApplyPeriodClosuresAsync(db, periodClosures, ct);

        var docSettings = allRecords.Where(r => r.ModuleType == "DocumentSetting" && !r.IsDeleted).ToList();
        // The && short-circuits, so the synchronous ApplyDocumentSettings runs only when document
        // settings were pulled; otherwise the flag stays false.
        bool docSettingsApplied = docSettings.Count > 0 && ApplyDocumentSettings(db, docSettings);

        // Slots this phase does not fill are passed as 0 or false.
        return new CloudModuleApplyStats(
            purchases,
            0,
            accounting,
            misc,
            0,
            stock,
            docSettingsApplied,
            0,
            false);
    }

    private static async Task<int> ApplySaleExtrasAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Every numbered sale is loaded, and the lookup is keyed by trimmed number, ignoring case;
        // if " V1" and "v1" both exist, the first sale returned wins.
        var sales = await db.Sales.Where(s => s.Numero != null && s.Numero != "").ToListAsync(ct);
        var saleByNum = sales.GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var applied = 0;
        foreach (var r in records)
        {
            var d = Deserialize<SaleExtrasPayload>(r.PayloadJson);
            if (d == null || string.IsNullOrWhiteSpace(d.SaleNumero)) continue;
            // Payloads whose sale is not found locally are skipped, because sale extras only
            // update existing sales and never create one.
            if (!saleByNum.TryGetValue(d.SaleNumero.Trim(), out var sale)) continue;
            // All thirteen fields are compared so that an unchanged sale is neither modified nor
            // counted in applied.
            if (sale.TauxEscompte != d.TauxEscompte || sale.EscompteHT != d.EscompteHT
                || sale.FraisTransportHT != d.FraisTransportHT || sale.TauxTvaTransport != d.TauxTvaTransport
                || sale.FraisTransportTVA != d.FraisTransportTVA || sale.FraisTransportTTC != d.FraisTransportTTC
                || sale.EmballagesHT != d.EmballagesHT || sale.EmballagesConsignes != d.EmballagesConsignes
                || sale.TauxTvaEmballages != d.TauxTvaEmballages || sale.EmballagesTVA != d.EmballagesTVA
                || sale.AutresTaxes != d.AutresTaxes || sale.AcompteVerse != d.AcompteVerse
                || sale.ArrondiCommercial != d.ArrondiCommercial)
            {
                sale.TauxEscompte = d.TauxEscompte; sale.EscompteHT = d.EscompteHT;
                sale.FraisTransportHT = d.FraisTransportHT; sale.TauxTvaTransport = d.TauxTvaTransport;
                sale.FraisTransportTVA = d.FraisTransportTVA; sale.FraisTransportTTC = d.FraisTransportTTC;
                sale.EmballagesHT = d.EmballagesHT; sale.EmballagesConsignes = d.EmballagesConsignes;
                sale.TauxTvaEmballages = d.TauxTvaEmballages; sale.EmballagesTVA = d.EmballagesTVA;
                sale.AutresTaxes = d.AutresTaxes; sale.AcompteVerse = d.AcompteVerse;
                sale.ArrondiCommercial = d.ArrondiCommercial; applied++;
            }
        }
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    private static async Task<int> ApplySupplierReturnsAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Suppliers and products are loaded as tracked lists and passed to the resolve-or-create
        // helpers, while users are read without tracking for user lookups only.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var products = await db.Products.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        var receptions = await db.PurchaseReceptions.AsNoTracking().Include(r => r.PurchaseOrder).ToListAsync(ct);
        // Maps a reception key built from order number, reception date and supplier invoice number
        // to the reception id. Receptions without an order number are skipped, and TryAdd keeps
        // the first reception when two share a key.
        var receptionByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rec in receptions)
        {
            if (rec.PurchaseOrder == null || string.IsNullOrWhiteSpace(rec.PurchaseOrder.Numero)) continue;
            receptionByKey.TryAdd(BuildReceptionKey(rec.PurchaseOrder.Numero, rec.DateReception, rec.NumeroFactureFournisseur), rec.Id);
        }
        var existing = await db.SupplierReturns.Include(r => r.Lines).ToListAsync(ct);
        var byNum = existing.Where(r => !string.IsNullOrWhiteSpace(r.Numero))
            .GroupBy(r => r.Numero!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<SupplierReturnPayload>(r.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.Numero)) continue;
            var num = dto.Numero.Trim();
            // For a return that already exists, only Statut and Notes are synced; supplier, date,
            // reception and lines are left as they are.
            if (byNum.TryGetValue(num, out var entity))
            {
                if (entity.Statut != dto.Statut || entity.Notes != dto.Notes)
                {
                    entity.Statut = dto.Statut; entity.Notes = dto.Notes; applied++;
                }
                continue;
            }
            var supplier = await ResolveOrCreateSupplierAsync(db, suppliers, dto.SupplierName, null, ct);
            // Yields null when the payload has no reception key or no local reception matches it,
            // so the return is created unlinked.
            int? receptionId = !string.IsNullOrWhiteSpace(dto.ReceptionKey) && receptionByKey.TryGetValue(dto.ReceptionKey, out var rid) ? rid : null;
            entity = new SupplierReturn
            {
                Numero = num, SupplierId = supplier.Id, Date = dto.DateUtc.ToLocalTime(),
                Motif = dto.Motif, Commentaire = dto.Commentaire, ReceptionId = receptionId,
                Statut = dto.Statut, UserId = ResolveUserId(users, null, dto.UserName), Notes = dto.Notes
            };
            // Each line's product is resolved by reference, barcode or name, with the estimated
            // unit cost and TVA rate supplied for the case where the product has to be created.
            foreach (var ln in dto.Lines)
            {
                var product = await ResolveOrCreateProductAsync(db, products, defaultCategory,
                    ln.ProductReference, ln.ProductBarcode, ln.ProductName,
                    ln.CoutUnitaireHTEstime, ln.TauxTVA, ct);
                entity.Lines.Add(new SupplierReturnLine
                {
                    ProductId = product.Id, Quantite = ln.Quantite, Source = ln.Source,
                    CoutUnitaireHTEstime = ln.CoutUnitaireHTEstime, TauxTVA = ln.TauxTVA
                });
            }
            db.SupplierReturns.Add(entity);
            // Registering the new return under its number makes a second payload with the same
            // number in this batch follow the update path instead of inserting a duplicate.
            byNum[num] = entity;
            applied++;
        }
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    private static async Task<int> ApplyScrapRecordsAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var products = await db.Products.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);

        // The duplicate key of existing scrap records uses the date converted to UTC so it
        // compares with the payload's DateUtc; the product part falls back from reference to name
        // to the numeric id.
        var existing = await db.ScrapRecords.AsNoTracking().Include(s => s.Product).ToListAsync(ct);
        var existingKeys = existing.Select(s =>
        {
            var d = ToUtc(s.Date);
            var prodRef = s.Product?.Reference ?? s.Product?.Name ?? s.ProductId.ToString(CultureInfo.InvariantCulture);
            return BuildScrapKey(d, prodRef, s.Quantite, s.Motif);
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<ScrapRecordPayload>(r.PayloadJson);
            if (dto == null) continue;
            // The payload carries no cost or TVA rate, so fixed values 0 and 18 are passed in case
            // the product has to be created. The product is resolved before the duplicate check,
            // so this call runs for duplicate records too.
            var product = await ResolveOrCreateProductAsync(db, products, defaultCategory,
                dto.ProductReference, dto.ProductBarcode, dto.ProductName, 0m, 18m, ct);
            // Mirrors the reference-then-name order used for existing records, so a local record
            // and its pulled copy produce the same key.
            var prodRef = product.Reference ?? product.Name;
            var key = BuildScrapKey(dto.DateUtc, prodRef, dto.Quantite, dto.Motif);
            // A record matching an existing date, product, quantity and reason, compared ignoring
            // case, is treated as already imported.
            if (existingKeys.Contains(key)) continue;
            db.ScrapRecords.Add(new ScrapRecord
            {
                Date = dto.DateUtc.ToLocalTime(),
                ProductId = product.Id,
                Quantite = dto.Quantite,
                Motif = dto.Motif,
                UserId = ResolveUserId(users, null, dto.UserName)
            });
            // Adding the key keeps a repeated scrap record later in this batch from being inserted
            // twice.
            existingKeys.Add(key);
            applied++;
        }
        // New scrap records are saved in one call, and the count of inserted records is returned
        // for the stock total.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }
}
