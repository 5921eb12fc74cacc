/*
 * Imports pulled customer-payment records into the local database. Existing payments and the
 * pulled rows share one comparison key, so that records already stored, or repeated in the same
 * batch, are skipped. Rows whose sale number matches no local sale are dropped. Each accepted row
 * adds a Payment linked by number to its sale, account, credit note and cash session. Running
 * totals per sale then raise the paid amount and the status of every sale that received a payment.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

// Payload JSON des modules métier pour la synchro cloud : dépenses et paiements clients.
internal static partial class CloudModuleSyncPayload
{
    // ---------- Paiements clients (encaissements / règlements factures) ----------

    internal static async Task<int> SaveCustomerPaymentsAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Sales are loaded with tracking because their paid amount and status are changed and
        // saved at the end. When two sales share a number after trimming, only the first one gets
        // payments.
        var allSales = await db.Sales.Where(s => s.Numero != null && s.Numero != "").ToListAsync(ct);
        var sales = allSales
            .GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        var accountsByNumber = accounts
            .Where(a => !string.IsNullOrWhiteSpace(a.Numero))
            .GroupBy(a => a.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var creditNotes = await db.CreditNotes.AsNoTracking().ToListAsync(ct);
        var creditNotesByNumber = creditNotes
            .Where(c => !string.IsNullOrWhiteSpace(c.Numero))
            .GroupBy(c => c.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var payments = await db.Payments.Where(p => p.SaleId != null).ToListAsync(ct);

        // Maps each sale id back to its trimmed number, so stored payments can be keyed the same
        // way as pulled rows.
        var saleNumeroById = allSales.ToDictionary(s => s.Id, s => s.Numero.Trim());
        var paidBySale = payments
            .Where(p => p.SaleId.HasValue)
            .GroupBy(p => p.SaleId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));

        // Holds the keys of stored payments. A key is built from sale number, UTC date, mode,
        // amount and reference.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var payment in payments)
        {
            if (payment.SaleId.HasValue && saleNumeroById.TryGetValue(payment.SaleId.Value, out var saleNumero))
                existing.Add(BuildCustomerPaymentKey(saleNumero, ToUtc(payment.Date), payment.Mode, payment.Montant, payment.Reference));
        }

        var touchedSales = new Dictionary<int, Sale>();
        var applied = 0;
        foreach (var row in records)
        {
            var payload = Deserialize<CustomerPaymentPayload>(row.PayloadJson);
            if (payload is null || string.IsNullOrWhiteSpace(payload.SaleNumero)) continue;
            if (!sales.TryGetValue(payload.SaleNumero.Trim(), out var sale)) continue;

            // The mode falls back to "Espèces" here exactly as it does when the payment is stored.
            // Without this, a pulled row with an empty mode would not match its stored copy on the
            // next pull and would be inserted again.
            var key = BuildCustomerPaymentKey(sale.Numero.Trim(), payload.DateUtc,
                string.IsNullOrWhiteSpace(payload.Mode) ? "Espèces" : payload.Mode.Trim(), payload.Montant, payload.Reference);
            if (existing.Contains(key)) continue;

            int? accountId = !string.IsNullOrWhiteSpace(payload.TreasuryAccountNumero)
                && accountsByNumber.TryGetValue(payload.TreasuryAccountNumero.Trim(), out var aid) ? aid : null;
            int? creditNoteId = !string.IsNullOrWhiteSpace(payload.CreditNoteNumero)
                && creditNotesByNumber.TryGetValue(payload.CreditNoteNumero.Trim(), out var cid) ? cid : null;

            db.Payments.Add(new Payment
            {
                SaleId = sale.Id,
                Mode = string.IsNullOrWhiteSpace(payload.Mode) ? "Espèces" : payload.Mode.Trim(),
                Montant = payload.Montant,
                Reference = payload.Reference,
                Date = payload.DateUtc.ToLocalTime(),
                UserId = ResolveUserId(users, null, payload.UserName),
                CashSessionId = ResolveSessionId(sessions, payload.CashSessionNumero),
                TreasuryAccountId = accountId,
                CreditNoteId = creditNoteId,
                Notes = payload.Notes
            });
            // Adding the key here stops a duplicate row later in the same batch from being
            // inserted twice.
            existing.Add(key);
            paidBySale[sale.Id] = paidBySale.GetValueOrDefault(sale.Id) + payload.Montant;
            touchedSales[sale.Id] = sale;
            applied++;
        }

        foreach (var (saleId, sale) in touchedSales)
        {
            // Cancelled sales still receive the payment row, but their amount and status stay as
            // they are.
            if (string.Equals(sale.Statut, "Annulée", StringComparison.Ordinal)) continue;
            // The paid amount is never lowered. Example: total 100, stored payments 40, pulled
            // 59.995, so paid is 99.995, which is at least 99.99, and the status becomes "Payée".
            var paid = Math.Max(sale.MontantPaye, paidBySale.GetValueOrDefault(saleId));
            if (paid > sale.MontantPaye) sale.MontantPaye = paid;
            if (sale.Total > 0m && sale.MontantPaye >= sale.Total - 0.01m)
                sale.Statut = "Payée";
            else if (sale.MontantPaye > 0m)
                sale.Statut = "Partiellement payée";
        }

        // Changes are saved only when at least one payment was inserted. Sales are touched only in
        // that case too.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }
}
