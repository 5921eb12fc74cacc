/*
 * Builds the data for a module push to the cloud hub by loading the local tables it needs and
 * replacing internal integer ids with business values such as document numbers, emails and account
 * numbers. BuildAsync first runs one read-only query per table in sequence and keeps the results
 * in dictionaries keyed by primary id. Local functions then use those dictionaries to turn an id
 * into a number, name or email, to build cash-movement, refund and journal-line payloads, and to
 * map a (source type, source id) pair to a key made of business values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Construit les enregistrements modules (ventes, clients, paramètres, etc.) à pousser vers le
/// Hub cloud. Toutes les références internes sont converties en valeurs métier stables.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Each query is awaited before the next one starts, because a single DbContext does not
    /// support concurrent operations. Every query takes the cancellation token, so cancelling stops
    /// the load at the current query.
    /// </summary>
    public static async Task<List<CloudCatalogModuleRecordPushDto>> BuildAsync(
        AppDbContext db, global::System.Threading.CancellationToken ct)
    {
        var records = new List<CloudCatalogModuleRecordPushDto>();

        // ── Utilisateurs / Comptes ──
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        // ToDictionary throws ArgumentException on a duplicate key, so these dictionaries rely on
        // Id being unique within each table.
        var usersById = users.ToDictionary(u => u.Id);
        var accounts = await db.Accounts.AsNoTracking().ToListAsync(ct);
        var accountsById = accounts.ToDictionary(a => a.Id);
        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var sessionsById = sessions.ToDictionary(s => s.Id);
        var entries = await db.JournalEntries.AsNoTracking().ToListAsync(ct);
        // Only the entry number is kept, because EntryNumTextOf needs nothing else from a journal
        // entry.
        var entriesById = entries.ToDictionary(e => e.Id, e => e.Numero);
        var customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        var customersById = customers.ToDictionary(c => c.Id);
        // Include loads each sale's Lines with the sale, so the cached sales carry their lines.
        var sales = await db.Sales.AsNoTracking().Include(s => s.Lines).ToListAsync(ct);
        var salesById = sales.ToDictionary(s => s.Id);
        // A payment maps to the trimmed number of its sale, so payments on the same sale share one
        // key. Payments whose sale has a blank number are left out of the dictionary.
        var paymentKeyById = await (
            from p in db.Payments.AsNoTracking()
            join s in db.Sales.AsNoTracking() on p.SaleId equals s.Id
            where !string.IsNullOrWhiteSpace(s.Numero)
            select new { p.Id, SaleNumero = s.Numero })
            .ToDictionaryAsync(x => x.Id, x => x.SaleNumero.Trim(), ct);
        // The key pads the purchase order id to eight digits and upper-cases the trimmed reception
        // number. For example, order 42 with number " br-7 " gives "00000042:BR-7", and a null
        // number gives "00000042:".
        var receptionKeysById = await db.PurchaseReceptions.AsNoTracking()
            .Select(r => new { r.Id, r.BonCommandeId, r.Numero })
            .ToDictionaryAsync(
                r => r.Id,
                r => $"{r.BonCommandeId:D8}:{(r.Numero ?? string.Empty).Trim().ToUpperInvariant()}",
                ct);
        // ToDictionaryAsync applies its value selector in memory to the projected rows, which is
        // why the selector can use usersById and customersById. The fields are joined with U+001F,
        // and any null or unresolved field becomes an empty string. G29 with the invariant culture
        // drops trailing zeros, so 12.50 becomes "12.5". Emails are lower-cased and customer names
        // upper-cased, so the key does not depend on local formatting or case.
        var cashMovementKeyById = await db.CashMovements.AsNoTracking()
            .Select(m => new
            {
                m.Id, m.Type, m.Montant, m.Motif, m.CategorieDepense, m.Libelle,
                m.Date, m.UserId, m.AutoriseParUserId, m.CustomerId, m.SourceType
            })
            .ToDictionaryAsync(m => m.Id, m => string.Join("\u001F",
                (m.Type ?? string.Empty).Trim(),
                m.Montant.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                (m.Motif ?? string.Empty).Trim(),
                (m.CategorieDepense ?? string.Empty).Trim(),
                (m.Libelle ?? string.Empty).Trim(),
                ToUtc(m.Date).ToString("o"),
                usersById.TryGetValue(m.UserId, out var user) ? user.Email?.Trim().ToLowerInvariant() ?? string.Empty : string.Empty,
                m.AutoriseParUserId is int auth && usersById.TryGetValue(auth, out var authoriser)
                    ? authoriser.Email?.Trim().ToLowerInvariant() ?? string.Empty
                    : string.Empty,
                m.CustomerId is int customerId && customersById.TryGetValue(customerId, out var customer)
                    ? customer.Nom.Trim().ToUpperInvariant()
                    : string.Empty,
                m.SourceType ?? string.Empty), ct);
        // A credit note is keyed by the trimmed number of the sale it refers to, and notes on
        // sales with a blank number are left out.
        var creditNoteNumById = await (
            from n in db.CreditNotes.AsNoTracking()
            join s in db.Sales.AsNoTracking() on n.SaleId equals s.Id
            where !string.IsNullOrWhiteSpace(s.Numero)
            select new { n.Id, SaleNumero = s.Numero })
            .ToDictionaryAsync(x => x.Id, x => x.SaleNumero.Trim(), ct);
        // The key follows the same U+001F format as cash movements: mode, amount, reference,
        // round-trip date, upper-cased session number, lower-cased user email and trimmed treasury
        // account number.
        var refundKeyById = await db.Refunds.AsNoTracking()
            .Include(r => r.TreasuryAccount)
            .Select(r => new
            {
                r.Id, r.Mode, r.Montant, r.Reference, r.Date,
                r.CashSessionId, r.UserId, SourceAccountNumber = r.TreasuryAccount.Numero
            })
            .ToDictionaryAsync(r => r.Id, r => string.Join("\u001F",
                (r.Mode ?? string.Empty).Trim(),
                r.Montant.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
                (r.Reference ?? string.Empty).Trim(),
                ToUtc(r.Date).ToString("o"),
                r.CashSessionId is int session && sessionsById.TryGetValue(session, out var cashSession)
                    ? cashSession.Numero?.Trim().ToUpperInvariant() ?? string.Empty
                    : string.Empty,
                usersById.TryGetValue(r.UserId, out var user) ? user.Email?.Trim().ToLowerInvariant() ?? string.Empty : string.Empty,
                (r.SourceAccountNumber ?? string.Empty).Trim()), ct);
        // Cancelled expenses and expenses with a blank number are left out, so SourceIdentity
        // returns null for them.
        var expenseNumeroById = await db.Expenses.AsNoTracking()
            .Where(e => !string.IsNullOrWhiteSpace(e.Numero) && !e.IsCancelled)
            .ToDictionaryAsync(e => e.Id, e => e.Numero!.Trim(), ct);
        // Draft and cancelled operations are left out as well, and the three supplier dictionaries
        // below filter the same way.
        var miscOpNumeroById = await (
            from o in db.MiscOperations.AsNoTracking()
            where !string.IsNullOrWhiteSpace(o.NumeroOp) && !o.IsDraft && !o.IsCancelled
            select new { o.Id, NumeroOp = o.NumeroOp })
            .ToDictionaryAsync(x => x.Id, x => x.NumeroOp.Trim(), ct);
        var supplierPaymentNumById = await db.SupplierPayments.AsNoTracking()
            .Where(p => !string.IsNullOrWhiteSpace(p.Numero) && !p.IsDraft && !p.IsCancelled)
            .ToDictionaryAsync(p => p.Id, p => p.Numero!.Trim(), ct);
        var supplierCreditNoteNumById = await db.SupplierCreditNotes.AsNoTracking()
            .Where(n => !string.IsNullOrWhiteSpace(n.Numero) && !n.IsDraft && !n.IsCancelled)
            .ToDictionaryAsync(n => n.Id, n => n.Numero!.Trim(), ct);
        var supplierRefundNumById = await db.SupplierRefunds.AsNoTracking()
            .Where(r => !string.IsNullOrWhiteSpace(r.Numero) && !r.IsDraft && !r.IsCancelled)
            .ToDictionaryAsync(r => r.Id, r => r.Numero!.Trim(), ct);

        // Each lookup helper returns null when the id is null or does not match a loaded row.
        string? UserDisplayOf(int? id) =>
            id is int uid && usersById.TryGetValue(uid, out var u) ? u.DisplayName : null;
        string? UserEmailOf(int? id) =>
            id is int uid && usersById.TryGetValue(uid, out var u) ? u.Email : null;
        string? AccountNumeroOf(int? id) =>
            id is int aid && accountsById.TryGetValue(aid, out var a) ? a.Numero : null;
        string? SessionNumeroOf(int? id) =>
            id is int sid && sessionsById.TryGetValue(sid, out var s) ? s.Numero : null;
        string? EntryNumTextOf(int? id) => id is int eid && entriesById.TryGetValue(eid, out var t) ? t : null;

        // Unlike the cash-movement key, this payload keeps the raw values untrimmed and carries
        // MontantTVA. It gives the authoriser by display name only.
        CashMovementPayload CashMove(CashMovement m) => new(
            m.Type, m.Montant, m.Motif, m.CategorieDepense, m.Libelle,
            ToUtc(m.Date), UserDisplayOf(m.UserId), UserEmailOf(m.UserId),
            UserDisplayOf(m.AutoriseParUserId),
            m.CustomerId is int ci && customersById.TryGetValue(ci, out var c) ? c.Nom : null,
            m.SourceType, m.MontantTVA);

        // The account number comes from the TreasuryAccount navigation on the Refund passed in, so
        // it is null unless that entity was loaded.
        RefundPayload RefundMove(Refund r) => new(
            r.Mode, r.Montant, r.Reference, ToUtc(r.Date),
            SessionNumeroOf(r.CashSessionId), UserDisplayOf(r.UserId),
            r.TreasuryAccount?.Numero);

        // The source type is matched with exact, case-sensitive strings, and an unknown type gives
        // null. For example, ("Sale", 5) where sale 5 has Numero " V-001 " returns "V-001". A sale
        // with a blank number returns null.
        string? SourceIdentity(string? sourceType, int? sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceType) || sourceId is null) return null;
            var id = sourceId.Value;
            return sourceType switch
            {
                "Sale" => salesById.TryGetValue(id, out var sale)
                          && !string.IsNullOrWhiteSpace(sale.Numero)
                    ? sale.Numero.Trim()
                    : null,
                "Payment" => paymentKeyById.TryGetValue(id, out var paymentSaleNumero) ? paymentSaleNumero : null,
                "PurchaseReception" => receptionKeysById.TryGetValue(id, out var reception) ? reception : null,
                "CashMovement" => cashMovementKeyById.TryGetValue(id, out var cash) ? cash : null,
                "CashSession" => SessionNumeroOf(id),
                "CreditNote" => creditNoteNumById.TryGetValue(id, out var creditSaleNumero) ? creditSaleNumero : null,
                "Refund" => refundKeyById.TryGetValue(id, out var refund) ? refund : null,
                "Expense" => expenseNumeroById.TryGetValue(id, out var expense) ? expense : null,
                "MiscOperation" => miscOpNumeroById.TryGetValue(id, out var misc) ? misc : null,
                "SupplierPayment" => supplierPaymentNumById.TryGetValue(id, out var supplier) ? supplier : null,
                "SupplierCreditNote" => supplierCreditNoteNumById.TryGetValue(id, out var note) ? note : null,
                "SupplierRefund" => supplierRefundNumById.TryGetValue(id, out var supplierRefund) ? supplierRefund : null,
                _ => null,
            };
        }

        // The account number falls back in three steps: the loaded Account navigation, then a
        // lookup of AccountId, then the literal "471".
        JournalLinePayload JournalLine(JournalLine l) => new(
            l.Account?.Numero ?? AccountNumeroOf(l.AccountId) ?? "471",
            l.Account?.Libelle,
            l.TiersType, l.TiersNom, l.Libelle, l.Debit, l.Credit);

        // Uses the same three-step account fallback as JournalLine and keeps the line's Ordre
        // value.
        MiscOperationLinePayload MiscLine(MiscOperationLine l) => new(
            l.Account?.Numero ?? AccountNumeroOf(l.AccountId) ?? "471",
            l.Libelle, l.Debit, l.Credit, l.TiersNom, l.Ordre);

        return records;
    }
}
