/*
 * Imports pulled supplier-payment records into the local database and skips any record whose
 * trimmed number already exists. It first loads suppliers, accounts, cash sessions, users,
 * receptions with their orders and fees, expenses and miscellaneous operations, then builds
 * case-insensitive lookups so that each allocation key in a payload can be mapped back to a local
 * row id. Suppliers and treasury accounts are resolved or created through the shared helpers. New
 * payments and their allocations are added and saved in one call at the end, and the method
 * returns how many payments were added.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    public static async Task<int> ApplyModulesAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Suppliers and accounts are loaded with tracking and passed to the resolve-or-create
        // helpers; the other sets use AsNoTracking and serve only as id lookups.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var accounts = await db.Accounts.ToListAsync(ct);
        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var receptions = await db.PurchaseReceptions
            .AsNoTracking()
            .Include(r => r.PurchaseOrder)
            .Include(r => r.Fees)
            .ToListAsync(ct);
        var expenses = await db.Expenses.AsNoTracking().ToListAsync(ct);

        // Both maps ignore case, and TryAdd keeps the first reception or fee for a repeated key
        // instead of throwing.
        var receptionByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var feeByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in receptions)
        {
            // A reception without an order number cannot form a key, so neither it nor its fees
            // can be matched by any allocation.
            if (r.PurchaseOrder == null || string.IsNullOrWhiteSpace(r.PurchaseOrder.Numero)) continue;
            var key = BuildReceptionKey(r.PurchaseOrder.Numero, r.DateReception, r.NumeroFactureFournisseur);
            receptionByKey.TryAdd(key, r.Id);
            foreach (var fee in r.Fees)
                feeByKey.TryAdd(BuildReceptionFeeKey(key, fee.Nature, fee.NumeroPiece, fee.MontantTTC), fee.Id);
        }

        // Numbers are trimmed before grouping, so "E1 " and "e1" fall into one group, which maps
        // to the first expense's id.
        var expenseByNumero = expenses.Where(e => !string.IsNullOrWhiteSpace(e.Numero)).GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        var existingMisc = await db.MiscOperations.AsNoTracking()
            .Where(o => o.Numero != null && o.Numero != "")
            .Select(o => new { o.Id, o.Numero })
            .ToListAsync(ct);
        var miscByNumero = existingMisc.GroupBy(o => o.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        var existingPayments = await db.SupplierPayments.Include(p => p.Allocations).ToListAsync(ct);
        // This index is the duplicate guard for incoming records.
        var paymentsByNumero = existingPayments.Where(p => !string.IsNullOrWhiteSpace(p.Numero))
            .GroupBy(p => p.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        int changed = 0;

        foreach (var record in records)
        {
            var payload = Deserialize<SupplierPaymentPayload>(record.PayloadJson);
            if (payload == null || string.IsNullOrWhiteSpace(payload.Numero)) continue;
            var numero = payload.Numero.Trim();
            if (paymentsByNumero.ContainsKey(numero)) continue;

            Supplier supplier = await ResolveOrCreateSupplierAsync(db, suppliers, payload.SupplierName, null, ct);
            // A blank treasury number leaves the payment without an account instead of creating
            // one.
            int? accountId = string.IsNullOrWhiteSpace(payload.TreasuryAccountNumero)
                ? null
                : (await ResolveOrCreateAccountAsync(db, accounts, payload.TreasuryAccountNumero, "Trésorerie", ct)).Id;

            var p = new SupplierPayment
            {
                Numero = numero,
                SupplierId = supplier.Id,
                Date = payload.DateUtc.ToLocalTime(),
                Mode = payload.Mode,
                Operateur = payload.Operateur,
                Montant = payload.Montant,
                Reference = payload.Reference,
                TreasuryAccountId = accountId,
                CashSessionId = ResolveSessionId(sessions, payload.CashSessionNumero),
                UserId = ResolveUserId(users, null, payload.UserName),
                Notes = payload.Notes
            };

            if (payload.Allocations != null)
            {
                foreach (var a in payload.Allocations)
                {
                    // An unknown source type or an unmatched key leaves sourceId at 0. That
                    // allocation is dropped, but the payment itself is still imported.
                    var sourceId = 0;
                    if (a.SourceType == "Reception" && receptionByKey.TryGetValue(a.SourceKey, out var rid)) sourceId = rid;
                    else if (a.SourceType == "Expense" && expenseByNumero.TryGetValue(a.SourceKey, out var eid)) sourceId = eid;
                    else if (a.SourceType == "MiscOperation" && miscByNumero.TryGetValue(a.SourceKey, out var oid)) sourceId = oid;
                    else if (a.SourceType == "ReceptionFee" && feeByKey.TryGetValue(a.SourceKey, out var fid)) sourceId = fid;
                    if (sourceId <= 0) continue;
                    p.Allocations.Add(new SupplierPaymentAllocation
                    {
                        SourceType = a.SourceType,
                        SourceId = sourceId,
                        Montant = a.Montant
                    });
                }
            }

            db.SupplierPayments.Add(p);
            paymentsByNumero[numero] = p;
            changed++;
        }

        // A single save writes every new payment with its allocations; when nothing was added, no
        // save is issued.
        if (changed > 0)
            await db.SaveChangesAsync(ct);

        return changed;
    }
}
