/*
 * Builds the cloud sync records for sale installment plans and media attachments, and applies
 * pulled installment plans to the local database. It also holds key builders for scrap, recurring
 * and stock movement records. The append methods read local rows and add push records through
 * Make. ApplyInstallmentPlansAsync deserializes pulled payloads and replaces each sale's local
 * installments when the incoming plan is newer. Both installment paths read the shared
 * ClearedInstallmentPlans map under a lock.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Quantity uses invariant culture with at most three decimals, so 2.5000 becomes "2.5" and
    /// 1.23456 becomes "1.235" on every machine.
    /// </summary>
    private static string BuildScrapKey(DateTime dateUtc, string productRef, decimal qty, string motif)
        => $"{dateUtc:yyyyMMddHHmmss}|{productRef.Trim()}|{qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}|{motif.Trim()}";

    /// <summary>
    /// The start date keeps only its day, so two records differing only by time of day share a key.
    /// </summary>
    private static string BuildRecurringKey(string type, string libelle, string freq, int day, DateTime dateDebut)
        => $"{type.Trim()}|{libelle.Trim()}|{freq.Trim()}|{day}|{dateDebut:yyyyMMdd}";

    /// <summary>
    /// A null source number becomes an empty segment, so the key keeps the same number of fields.
    /// </summary>
    private static string BuildStockMovementKey(DateTime dateUtc, string productRef, string type, decimal variation, string? sourceNumero, decimal stockApres)
        => $"{dateUtc:yyyyMMddHHmmss}|{productRef.Trim()}|{type.Trim()}|{variation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}|{(sourceNumero ?? string.Empty).Trim()}|{stockApres.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";

    // ===== SaleInstallment (échéancier) =====

    private static async Task AppendInstallmentPlanRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        // Sale is included so each installment can be grouped by its sale's SaleUid.
        var all = await db.SaleInstallments.AsNoTracking().Include(i => i.Sale).ToListAsync(ct);
        // Records which SaleUids already got a plan, so cleared entries are not pushed again for
        // them.
        var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Installments with no sale or a blank SaleUid are skipped because no record key could be
        // built.
        foreach (var g in all.Where(i => i.Sale is not null && !string.IsNullOrWhiteSpace(i.Sale.SaleUid)).GroupBy(i => i.Sale!.SaleUid))
        {
            var items = g.OrderBy(i => i.Rang)
                .Select(i => new InstallmentItemPayload(i.Rang, ToUtc(i.DateEcheance), i.Montant))
                .ToList();
            // The plan's timestamp and author come from its most recently modified installment.
            var newest = g.OrderByDescending(i => i.DerniereModification).First();
            records.Add(Make("SaleInstallmentPlan", g.Key, new SaleInstallmentPlanPayload(
                g.Key, ToUtc(newest.DerniereModification), newest.ModifiePar, items), isDeleted: false));
            sent.Add(g.Key);
        }

        // Plans explicitement effacés (nouvelle version remplacée, etc.) :
        // enregistrés vides pour propager l'effacement aux postes receveurs.
        lock (ClearedInstallmentPlans)
        {
            // A cleared plan with no local rows is pushed as an empty item list stamped with its
            // clear time, so receivers empty their copy.
            foreach (var (saleUid, clearedAt) in ClearedInstallmentPlans.Where(c => !sent.Contains(c.Key)))
            {
                records.Add(Make("SaleInstallmentPlan", saleUid, new SaleInstallmentPlanPayload(
                    saleUid, ToUtc(clearedAt), null, []), isDeleted: false));
            }
        }
    }

    private static async Task<int> ApplyInstallmentPlansAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var applied = 0;
        foreach (var r in records)
        {
            var dto = Deserialize<SaleInstallmentPlanPayload>(r.PayloadJson);
            if (dto is null || string.IsNullOrWhiteSpace(dto.SaleUid)) continue;

            var sale = await db.Sales.FirstOrDefaultAsync(s => s.SaleUid == dto.SaleUid, ct);
            if (sale is null) continue;
            // Converted to local time to compare with the locally stored DerniereModification.
            var modified = dto.ModifiedUtc.ToLocalTime();

            var local = await db.SaleInstallments.Where(i => i.SaleId == sale.Id).ToListAsync(ct);
            // Last writer wins: if any local installment is as new as or newer than the incoming
            // plan, it is kept.
            if (local.Count > 0 && local.Max(i => i.DerniereModification) >= modified) continue;
            lock (ClearedInstallmentPlans)
            {
                if (ClearedInstallmentPlans.TryGetValue(dto.SaleUid, out var clearedAt) && clearedAt >= modified)
                {
                    continue; // nous avons effacé ce plan plus récemment
                }
            }

            // Items with a zero or negative amount are dropped, and the rest are ordered by date
            // before ranks are renumbered from 1.
            var items = (dto.Items ?? []).Where(i => i.Montant > 0).OrderBy(i => i.DateUtc).ToList();
            // Nothing exists locally or remotely, so there is nothing to replace.
            if (local.Count == 0 && items.Count == 0) continue;

            // The whole local plan is replaced rather than merged item by item.
            db.SaleInstallments.RemoveRange(local);
            var rang = 1;
            foreach (var item in items)
            {
                db.SaleInstallments.Add(new SaleInstallment
                {
                    SaleId = sale.Id,
                    Rang = rang++,
                    DateEcheance = item.DateUtc.ToLocalTime().Date,
                    Montant = item.Montant,
                    DerniereModification = modified,
                    ModifiePar = dto.ModifiePar,
                });
            }

            if (items.Count > 0)
            {
                // The sale's due date becomes the earliest incoming due date.
                sale.DateEcheance = items[0].DateUtc.ToLocalTime().Date;
            }
            else if (local.Count > 0)
            {
                // When the plan is emptied, the sale keeps the latest due date of the removed
                // installments.
                sale.DateEcheance = local.Max(l => l.DateEcheance);
            }
            applied++;
        }

        if (applied > 0)
        {
            // A single save commits all replaced plans.
            await db.SaveChangesAsync(ct);
        }
        return applied;
    }

    // ===== MediaRef (pièces jointes) =====

    private static async Task AppendMediaRecordsAsync(AppDbContext db, List<CloudCatalogModuleRecordPushDto> records, CancellationToken ct)
    {
        var medias = await CloudMediaSync.LocalMediaAsync(db, ct);
        foreach (var m in medias)
        {
            // Un média n'est exposé qu'une fois les octets confirmés côté cloud.
            if (!CloudMediaSync.IsUploaded(m.Kind, m.Sha256)) continue;
            // Size is the byte length of the local data.
            records.Add(Make("MediaRef", m.RecordKey, new MediaRefPayload(
                Kind: m.Kind,
                Sha256: m.Sha256,
                Extension: m.Extension,
                Size: m.Data.LongLength,
                LastModifiedUtc: ToUtc(m.LastModified),
                ProductReference: m.ProductReference,
                ProductBarcode: m.ProductBarcode,
                ProductName: m.ProductName,
                VariantLabel: m.VariantLabel,
                OperationNumero: m.OperationNumero,
                FileName: m.FileName,
                ContentType: m.ContentType), isDeleted: false));
        }
    }
}
