using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    // ------------------------------------------------------------------
    // Pull (Admin → App) — Remboursement fournisseur reçu
    // ------------------------------------------------------------------
    // Un remboursement saisi sur un autre poste est ajouté localement
    // s'il n'existe pas déjà un remboursement de même Numero.
    // Fournisseur et compte de trésorerie sont résolus (ou créés)
    // localement, l'utilisateur est résolu par son nom.

    public static async Task<int> ApplyPulledSupplierRefundsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Suppliers and accounts are loaded once, before the loop, and handed to the
        // resolve-or-create helpers.
        var suppliers = await db.Suppliers.ToListAsync(ct);
        var accounts = await db.Accounts.ToListAsync(ct);
        // Users are only read to resolve names, so they are loaded without change tracking.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // Index par numéro des notes de crédit pour résoudre CreditNoteNumero.
        var creditNotes = await db.SupplierCreditNotes
            .AsNoTracking()
            .Where(c => c.Numero != null)
            .Select(c => new { c.Id, c.Numero })
            .ToListAsync(ct);
        // Credit note numbers are trimmed and matched ignoring case. If two notes share a number
        // after trimming, the first Id returned by the query wins. Notes with a null Numero are
        // filtered out by the query above, so the empty key only appears for blank numbers.
        var creditNotesByNumero = creditNotes
            .GroupBy(c => (c.Numero ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // On ne re-crée pas un remboursement déjà connu localement,
        // on se base sur le Numero unique.
        var existingNumeros = (await db.SupplierRefundsReceived
            .AsNoTracking()
            .Select(r => r.Numero)
            .ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = 0;
        foreach (var record in records)
        {
            var payload = Deserialize<SupplierRefundPayload>(record.PayloadJson);
            if (payload is null || string.IsNullOrWhiteSpace(payload.Numero)) continue;
            var numero = payload.Numero.Trim();
            // The lookup ignores case, like the index it comes from. The number is added to the
            // set after each insert, so a repeated Numero later in the same batch is skipped too,
            // not only numbers already in the database.
            if (existingNumeros.Contains(numero)) continue;

            // The same in-memory supplier list is passed on every iteration instead of querying
            // per record. No supplier Id is passed, so resolution relies only on the name carried
            // in the payload.
            var supplier = await ResolveOrCreateSupplierAsync(db, suppliers, payload.SupplierName, null, ct);
            // An unknown or blank credit note number gives a null CreditNoteId. The refund is
            // still imported, just without the link to a note.
            var creditNoteId = string.IsNullOrWhiteSpace(payload.CreditNoteNumero)
                ? (int?)null
                : (creditNotesByNumero.TryGetValue(payload.CreditNoteNumero.Trim(), out var cnId) ? cnId : null);

            int? treasuryId = null;
            // A treasury account is looked up or created only when the payload names one.
            // Otherwise TreasuryAccountId stays null.
            if (!string.IsNullOrWhiteSpace(payload.TreasuryAccountNumero))
            {
                var account = await ResolveOrCreateAccountAsync(db, accounts, payload.TreasuryAccountNumero, "Trésorerie", ct);
                treasuryId = account.Id;
            }

            db.SupplierRefundsReceived.Add(new SupplierRefundReceived
            {
                Numero = numero,
                SupplierId = supplier.Id,
                CreditNoteId = creditNoteId,
                Date = payload.DateUtc.ToLocalTime(),
                Mode = payload.Mode,
                Operateur = payload.Operateur,
                Montant = payload.Montant,
                Reference = payload.Reference,
                TreasuryAccountId = treasuryId,
                UserId = ResolveUserId(users, null, payload.UserName)
            });
            // This keeps the duplicate check inside one batch. Without it, two pulled records with
            // the same Numero would both be added before the single save.
            existingNumeros.Add(numero);
            added++;
        }

        // All new refunds go in one save at the end. When nothing was added, SaveChangesAsync is
        // not called at all.
        if (added > 0) await db.SaveChangesAsync(ct);
        // The count covers refunds added in this call only. Skipped records, meaning invalid
        // payloads or known numbers, are not counted.
        return added;
    }
}
