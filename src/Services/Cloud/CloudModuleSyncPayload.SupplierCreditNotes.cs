/*
 * Imports supplier credit notes pulled from cloud records into the local database. Suppliers,
 * users, supplier returns, receptions with their fees, expenses, miscellaneous operations and
 * existing credit notes are loaded once. Case-insensitive lookups are then built from trimmed
 * numbers or composite keys. Each usable payload becomes a new credit note linked to its return,
 * to matching return lines and to resolved allocation sources. New notes are saved with a single
 * SaveChangesAsync call, and the method returns how many were added.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private static async Task<int> ImportSupplierCreditNotesAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Suppliers stay tracked and the same list is handed to ResolveOrCreateSupplierAsync for
        // every record. Users are read-only and only feed ResolveUserId.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);

        // Lines and their products are loaded so that credit lines can later be matched to return
        // lines by product reference or name.
        var returns = await db.SupplierReturns
            .Include(r => r.Lines).ThenInclude(l => l.Product)
            .ToListAsync(ct);
        // Grouping before ToDictionary keeps the first return for each trimmed number, ignoring
        // case. For example, "R-1" and " r-1 " collapse to one entry instead of making
        // ToDictionary throw.
        var returnsByNumero = returns
            .Where(r => !string.IsNullOrWhiteSpace(r.Numero))
            .GroupBy(r => r.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var receptions = await db.PurchaseReceptions.AsNoTracking()
            .Include(r => r.PurchaseOrder)
            .Include(r => r.Fees)
            .ToListAsync(ct);
        // Both maps keep the first id seen for a key because TryAdd ignores later duplicates.
        var receptionIdsByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var receptionFeeIdsByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var reception in receptions)
        {
            // Without an order number no reception key can be built. Allocations that point at
            // such a reception, or at its fees, never resolve.
            if (reception.PurchaseOrder == null || string.IsNullOrWhiteSpace(reception.PurchaseOrder.Numero))
                continue;

            var receptionKey = BuildReceptionKey(
                reception.PurchaseOrder.Numero,
                reception.DateReception,
                reception.NumeroFactureFournisseur);
            receptionIdsByKey.TryAdd(receptionKey, reception.Id);

            foreach (var fee in reception.Fees)
            {
                // A fee key extends its reception key with the fee's nature, piece number and TTC
                // amount, so two fees on one reception differ only through those values.
                receptionFeeIdsByKey.TryAdd(
                    BuildReceptionFeeKey(receptionKey, fee.Nature, fee.NumeroPiece, fee.MontantTTC),
                    fee.Id);
            }
        }

        var expenses = await db.Expenses.AsNoTracking()
            .Where(e => e.Numero != string.Empty)
            .Select(e => new { e.Id, e.Numero })
            .ToListAsync(ct);
        var expenseIdsByNumero = expenses
            .GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        var miscOperations = await db.MiscOperations.AsNoTracking()
            .Where(o => o.Numero != null && o.Numero != string.Empty)
            .Select(o => new { o.Id, o.Numero })
            .ToListAsync(ct);
        var miscOperationIdsByNumero = miscOperations
            .GroupBy(o => o.Numero!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        var creditNotes = await db.SupplierCreditNotes
            .Include(c => c.Allocations)
            .ToListAsync(ct);
        // This map marks numbers already present so that they are not imported twice.
        var creditNotesByNumero = creditNotes
            .Where(c => !string.IsNullOrWhiteSpace(c.Numero))
            .GroupBy(c => c.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var imported = 0;

        foreach (var pulled in records)
        {
            var creditPayload = Deserialize<SupplierCreditNotePayload>(pulled.PayloadJson);
            if (creditPayload == null ||
                string.IsNullOrWhiteSpace(creditPayload.Numero) ||
                string.IsNullOrWhiteSpace(creditPayload.ReturnNumero))
            {
                continue;
            }

            var normalizedNumero = creditPayload.Numero.Trim();
            // A record is skipped when its credit number already exists locally or when its return
            // number matches no local return. A credit note cannot be created without its return.
            if (creditNotesByNumero.ContainsKey(normalizedNumero) ||
                !returnsByNumero.TryGetValue(creditPayload.ReturnNumero.Trim(), out var returnPayload))
            {
                continue;
            }

            var supplierCreditPayload = await ResolveOrCreateSupplierAsync(
                db,
                suppliers,
                creditPayload.SupplierName,
                null,
                ct);

            var credit = new SupplierCreditNote
            {
                Numero = normalizedNumero,
                NumeroFournisseur = creditPayload.NumeroFournisseur ?? string.Empty,
                SupplierId = supplierCreditPayload.Id,
                ReturnId = returnPayload.Id,
                Date = creditPayload.DateUtc.ToLocalTime(),
                TotalHT = creditPayload.TotalHT,
                TotalTVA = creditPayload.TotalTVA,
                TotalTTC = creditPayload.TotalTTC,
                MontantImpute = creditPayload.MontantImpute,
                CreditNonImpute = creditPayload.CreditNonImpute,
                UserId = ResolveUserId(users, null, creditPayload.UserName),
                Notes = creditPayload.Notes
            };

            foreach (var line in creditPayload.Lines)
            {
                // A return line is found by product reference first, then by product name, and
                // finally by the return's first line. A credit line is dropped only when the
                // return has no lines at all.
                var returnLine = (!string.IsNullOrWhiteSpace(line.ProductReference)
                        ? returnPayload.Lines.FirstOrDefault(rl =>
                            string.Equals(rl.Product?.Reference, line.ProductReference, StringComparison.OrdinalIgnoreCase))
                        : null)
                    ?? returnPayload.Lines.FirstOrDefault(rl =>
                        string.Equals(rl.Product?.Name, line.ProductName, StringComparison.OrdinalIgnoreCase))
                    ?? returnPayload.Lines.FirstOrDefault();

                if (returnLine == null) continue;

                credit.Lines.Add(new SupplierCreditNoteLine
                {
                    ReturnLineId = returnLine.Id,
                    MontantHT = line.MontantHT,
                    MontantTVA = line.MontantTVA,
                    MontantTTC = line.MontantTTC
                });
            }

            foreach (var allocation in creditPayload.Allocations)
            {
                // A zero id means no match. An unknown SourceType, which is compared
                // case-sensitively, or a key that is not found discards the allocation.
                var sourceId = 0;
                if (allocation.SourceType == "Reception" && receptionIdsByKey.TryGetValue(allocation.SourceKey, out var receptionId))
                {
                    sourceId = receptionId;
                }
                else if (allocation.SourceType == "Expense" && expenseIdsByNumero.TryGetValue(allocation.SourceKey, out var expenseId))
                {
                    sourceId = expenseId;
                }
                else if (allocation.SourceType == "MiscOperation" && miscOperationIdsByNumero.TryGetValue(allocation.SourceKey, out var operationId))
                {
                    sourceId = operationId;
                }
                else if (allocation.SourceType == "ReceptionFee" && receptionFeeIdsByKey.TryGetValue(allocation.SourceKey, out var feeId))
                {
                    sourceId = feeId;
                }

                if (sourceId <= 0) continue;

                credit.Allocations.Add(new SupplierCreditAllocation
                {
                    SourceType = allocation.SourceType,
                    SourceId = sourceId,
                    Montant = allocation.Montant
                });
            }

            db.SupplierCreditNotes.Add(credit);
            // Registering the new note here makes a later record with the same number in this
            // batch get skipped.
            creditNotesByNumero[normalizedNumero] = credit;
            imported++;
        }

        // Saving happens only when at least one note was added. With zero imports nothing is
        // written.
        if (imported > 0)
        {
            await db.SaveChangesAsync(ct);
        }

        return imported;
    }
}
