/*
 * Merges journal entries pulled from the sync centre into the local database and returns how many
 * local changes were made. ApplyPulledRecordsAsync first loads users, accounts, journals, fiscal
 * years, third parties, the lock date and every existing entry, and builds lookup tables that map
 * source-document numbers or composite keys to local ids. A first pass either inserts each new
 * entry with its lines or, for an entry already present by number, only tries to attach its
 * missing source link. A second pass, run after the first save so inserted entries have ids, links
 * reversal entries to each other by number. ResolveSourceIdFromPayload, TryParseSourceRef and
 * TryId turn a payload's source type and key into a local id by picking one of those lookup
 * tables.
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

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Ingestion des écritures comptables reçues du Centre de synchronisation.
/// </summary>
internal static partial class CloudModuleSyncPayload
{
    // ==========================================================
    // CA10 : Ingestion dans la base locale
    // ==========================================================

    public static async Task<int> ApplyPulledRecordsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Users are read untracked because they only serve to resolve authors by name and to find
        // a fallback author.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var fallbackUserId = ResolveFallbackUserId(users);
        // Nothing is written when no fallback user can be found; every new entry needs a non-zero
        // author, so the whole batch is ignored and 0 is returned.
        if (fallbackUserId == 0)
            return 0;

        // Accounts, journals and fiscal years stay tracked and in memory, because the loop and the
        // resolve-or-create helpers add to these lists so a later record in the same batch reuses
        // what an earlier one created.
        var accounts = await db.Accounts.ToListAsync(ct);
        var journals = await db.Journals.ToListAsync(ct);
        var fiscalYears = await db.FiscalYears.ToListAsync(ct);
        var customers = await db.Customers.AsNoTracking().ToListAsync(ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToListAsync(ct);
        // Without a settings row this yields null and no entry is treated as locked.
        var closingDate = await db.AccountingSettings.AsNoTracking()
            .Select(s => s.DateVerrouillage)
            .FirstOrDefaultAsync(ct);

        // Index of local entries by trimmed number, ignoring case; when several share a number,
        // only the first is kept. These entries are tracked, so changes made to them below are
        // written by the later SaveChangesAsync calls.
        var existingEntries = (await db.JournalEntries.ToListAsync(ct))
            .Where(e => !string.IsNullOrWhiteSpace(e.Numero))
            .GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Sale numbers are trimmed and compared ignoring case, with the first sale kept on
        // duplicates; the same pattern is used for every number-keyed table below.
        var saleIdByNum = (await db.Sales
                .AsNoTracking()
                .Where(s => s.Numero != null && s.Numero != "")
                .Select(s => new { s.Id, s.Numero })
                .ToListAsync(ct))
            .GroupBy(s => s.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Reverse map from sale id to its number, used to rebuild the composite key of each
        // customer payment.
        Dictionary<int, string> saleNumById = saleIdByNum
            .ToDictionary(kv => kv.Value, kv => kv.Key);
        // A customer payment has no number of its own, so it is keyed by its sale number, UTC
        // date, mode, amount and reference; the first payment wins when two give the same key.
        var paymentIdByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in await db.Payments
            .AsNoTracking()
            .Where(p => p.SaleId != null)
            .Select(p => new { p.Id, p.SaleId, p.Date, p.Mode, p.Montant, p.Reference })
            .ToListAsync(ct))
        {
            // Payments whose sale has no usable number cannot get a key and are left out.
            if (p.SaleId is null || !saleNumById.TryGetValue(p.SaleId.Value, out var saleNum)) continue;
            paymentIdByKey.TryAdd(
                BuildCustomerPaymentKey(saleNum, ToUtc(p.Date), p.Mode, p.Montant, p.Reference),
                p.Id);
        }
        // Receptions are keyed by purchase order number, reception date and supplier invoice
        // number; receptions without an order number are skipped.
        var receptionIdByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in await db.PurchaseReceptions
            .AsNoTracking()
            .Include(r => r.PurchaseOrder)
            .ToListAsync(ct))
        {
            if (r.PurchaseOrder is null || string.IsNullOrWhiteSpace(r.PurchaseOrder.Numero)) continue;
            receptionIdByKey.TryAdd(
                BuildReceptionKey(r.PurchaseOrder.Numero, r.DateReception, r.NumeroFactureFournisseur),
                r.Id);
        }
        // Sessions are indexed by trimmed number, and each of their movements by
        // "sessionNumber|signature", so the same signature in two sessions gives two distinct
        // keys.
        var sessionIdByNum = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var cashMovementIdByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in await db.CashSessions
            .AsNoTracking()
            .Include(s => s.Movements)
            .ToListAsync(ct))
        {
            if (string.IsNullOrWhiteSpace(s.Numero)) continue;
            var key = s.Numero.Trim();
            sessionIdByNum.TryAdd(key, s.Id);
            foreach (var m in s.Movements)
            {
                cashMovementIdByKey.TryAdd(
                    $"{key}|{MovementSignature(m.Type, m.Montant, m.Motif, m.Libelle, ToUtc(m.Date))}",
                    m.Id);
            }
        }
        var creditNoteIdByNum = (await db.CreditNotes
                .AsNoTracking()
                .Where(c => c.Numero != null && c.Numero != "")
                .Select(c => new { c.Id, c.Numero })
                .ToListAsync(ct))
            .GroupBy(c => c.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Reverse map from credit note id to number, used to key refunds the same way payments are
        // keyed.
        Dictionary<int, string> creditNoteNumById = creditNoteIdByNum
            .ToDictionary(kv => kv.Value, kv => kv.Key);
        var refundIdByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rf in await db.Refunds
            .AsNoTracking()
            .Select(r => new { r.Id, r.CreditNoteId, r.Date, r.Mode, r.Montant, r.Reference })
            .ToListAsync(ct))
        {
            // Refunds whose credit note has no number in the table are left out.
            if (!creditNoteNumById.TryGetValue(rf.CreditNoteId, out var cnNum)) continue;
            refundIdByKey.TryAdd(
                BuildRefundKey(cnNum, ToUtc(rf.Date), rf.Mode, rf.Montant, rf.Reference),
                rf.Id);
        }
        var expenseIdByNum = (await db.Expenses
                .AsNoTracking()
                .Where(e => e.Numero != "")
                .Select(e => new { e.Id, e.Numero })
                .ToListAsync(ct))
            .GroupBy(e => e.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var miscOpIdByNum = (await db.MiscOperations
                .AsNoTracking()
                .Where(o => o.Numero != null && o.Numero != "")
                .Select(o => new { o.Id, o.Numero })
                .ToListAsync(ct))
            .GroupBy(o => o.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var supplierPaymentIdByNum = (await db.SupplierPayments
                .AsNoTracking()
                .Where(p => p.Numero != "")
                .Select(p => new { p.Id, p.Numero })
                .ToListAsync(ct))
            .GroupBy(p => p.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var supplierCreditNoteIdByNum = (await db.SupplierCreditNotes
                .AsNoTracking()
                .Where(c => c.Numero != "")
                .Select(c => new { c.Id, c.Numero })
                .ToListAsync(ct))
            .GroupBy(c => c.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var supplierRefundIdByNum = (await db.SupplierRefundsReceived
                .AsNoTracking()
                .Where(r => r.Numero != "")
                .Select(r => new { r.Id, r.Numero })
                .ToListAsync(ct))
            .GroupBy(r => r.Numero.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Every valid payload is kept, including those whose entry already exists, so the second
        // pass can also set reversal links on older entries.
        var payloads = new List<JournalEntryPayload>();
        var applied = 0;

        foreach (var record in records)
        {
            var payload = Deserialize<JournalEntryPayload>(record.PayloadJson);
            // Records with no number or no lines are ignored and are not counted.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Numero) || payload.Lines is null || payload.Lines.Count == 0)
                continue;

            payloads.Add(payload);
            var numero = payload.Numero.Trim();

            // A number already known locally, or inserted earlier in this batch, never creates a
            // second entry; at most its source link is filled in.
            if (existingEntries.TryGetValue(numero, out var existing))
            {
                // Protection T5 : une entry locale deja rattachee a sa source,
                // ou datee dans la periode verrouillee, n'est pas modifiee.
                if (existing.SourceId.HasValue)
                    continue;
                // The comparison is on dates only, so an entry dated on the lock day itself counts
                // as locked.
                if (closingDate.HasValue &&
                    existing.Date.Date <= closingDate.Value.Date)
                {
                    continue;
                }

                var sourceIdResolved = ResolveSourceIdFromPayload(
                    payload.SourceType,
                    payload.SourceKey,
                    payload.Piece,
                    saleIdByNum: saleIdByNum,
                    paymentIdByKey: paymentIdByKey,
                    receptionIdByKey: receptionIdByKey,
                    sessionIdByNum: sessionIdByNum,
                    cashMovementIdByKey: cashMovementIdByKey,
                    creditNoteIdByNum: creditNoteIdByNum,
                    refundIdByKey: refundIdByKey,
                    expenseIdByNum: expenseIdByNum,
                    miscOpIdByNum: miscOpIdByNum,
                    supplierPaymentIdByNum: supplierPaymentIdByNum,
                    supplierCreditNoteIdByNum: supplierCreditNoteIdByNum,
                    supplierRefundIdByNum: supplierRefundIdByNum);

                // The existing entry is counted only when a source id was actually found; its
                // other fields are left as they are.
                if (sourceIdResolved.HasValue)
                {
                    existing.SourceId = sourceIdResolved.Value;
                    applied++;
                }
                continue;
            }

            // Journal parent : on cree le Journal s'il n'existe pas encore.
            var journalCode = string.IsNullOrWhiteSpace(payload.JournalCode) ? "OD" : payload.JournalCode.Trim();
            // A journal created here is saved at once, outside the final batch save, and added to
            // the in-memory list so later records with the same code find it instead of adding it
            // again.
            if (!journals.Any(j => string.Equals(j.Code, journalCode, StringComparison.OrdinalIgnoreCase)))
            {
                var newJournal = new Journal { Code = journalCode, Libelle = journalCode };
                db.Journals.Add(newJournal);
                await db.SaveChangesAsync(ct);
                journals.Add(newJournal);
            }

            // The payload carries UTC times; the entry stores local time, and the fiscal year is
            // picked from that local date or from the payload's fiscal year key.
            var dateLocal = payload.DateUtc.ToLocalTime();
            var fiscalYear = await ResolveOrCreateFiscalYearAsync(
                db, fiscalYears, payload.FiscalYearKey, dateLocal, ct);

            // A blank source becomes "Manuelle"; the author is matched by name and otherwise falls
            // back to the user found above; CreatedByUserName falls back to the author name when
            // absent.
            var entry = new JournalEntry
            {
                Numero = numero,
                Date = dateLocal,
                JournalCode = journalCode,
                Piece = payload.Piece ?? string.Empty,
                Libelle = payload.Libelle ?? string.Empty,
                FiscalYearId = fiscalYear.Id,
                Source = string.IsNullOrWhiteSpace(payload.Source) ? "Manuelle" : payload.Source,
                SourceType = payload.SourceType,
                SourceId = ResolveSourceIdFromPayload(
                    payload.SourceType,
                    payload.SourceKey,
                    payload.Piece,
                    saleIdByNum: saleIdByNum,
                    paymentIdByKey: paymentIdByKey,
                    receptionIdByKey: receptionIdByKey,
                    sessionIdByNum: sessionIdByNum,
                    cashMovementIdByKey: cashMovementIdByKey,
                    creditNoteIdByNum: creditNoteIdByNum,
                    refundIdByKey: refundIdByKey,
                    expenseIdByNum: expenseIdByNum,
                    miscOpIdByNum: miscOpIdByNum,
                    supplierPaymentIdByNum: supplierPaymentIdByNum,
                    supplierCreditNoteIdByNum: supplierCreditNoteIdByNum,
                    supplierRefundIdByNum: supplierRefundIdByNum),
                EstContrePassee = payload.EstContrePassee,
                AReclasser = payload.AReclasser,
                CreeParUserId = ResolveUserId(users, null, payload.CreeParName).GetValueOrDefault(fallbackUserId),
                OriginDeviceCode = payload.OriginDeviceCode,
                OriginDeviceName = payload.OriginDeviceName,
                CreatedByUserName = payload.CreatedByUserName ?? payload.CreeParName,
                CreatedAtUtc = payload.CreatedAtUtc,
                DateCreation = payload.DateCreationUtc.ToLocalTime()
            };

            foreach (var ln in payload.Lines)
            {
                // Each line's account is found by number or created, with the label "Compte
                // <number>" when the payload gives none.
                var account = await ResolveOrCreateAccountAsync(
                    db, accounts, ln.AccountNumero,
                    ln.AccountLibelle ?? $"Compte {ln.AccountNumero}", ct);

                int? tiersId = null;
                // Only the types "Client" and "Fournisseur" get a local third-party id; any other
                // type keeps its type and name with a null id.
                if (string.Equals(ln.TiersType, "Client", StringComparison.OrdinalIgnoreCase))
                {
                    tiersId = ResolveCustomerByName(customers, ln.TiersNom)?.Id;
                }
                else if (string.Equals(ln.TiersType, "Fournisseur", StringComparison.OrdinalIgnoreCase))
                {
                    // Suppliers match on exact name ignoring case, and the first match wins.
                    tiersId = suppliers.FirstOrDefault(s =>
                        string.Equals(s.Name, ln.TiersNom, StringComparison.OrdinalIgnoreCase))?.Id;
                }

                entry.Lines.Add(new JournalLine
                {
                    AccountId = account.Id,
                    TiersType = ln.TiersType,
                    TiersId = tiersId,
                    TiersNom = ln.TiersNom,
                    Libelle = ln.Libelle ?? string.Empty,
                    Debit = ln.Debit,
                    Credit = ln.Credit
                });
            }

            // The entry is registered under its number right away so a duplicate number later in
            // the batch goes down the existing-entry path and the second pass can find it.
            db.JournalEntries.Add(entry);
            existingEntries[numero] = entry;
            applied++;
        }

        if (applied > 0)
        {
            // This single save writes all new entries, their lines and any source ids set on
            // existing entries, and gives the new entries their ids, which the second pass reads.
            await db.SaveChangesAsync(ct);
        }

        // 2e passe : reciprocite des contre-passations
        // Apres la 1re passe, toutes les ecritures du lot qui ont ete
        // inserees sont en base. On peut donc resoudre reciproquement
        // les liens de contre-passation (champs *Numero du payload -> FK INT
        // des entites locales) et corriger l'etat EstContrePassee.
        var counterEntryUpdates = 0;
        // Links are resolved only through the number index, so a referenced entry that is neither
        // local nor in this batch leaves the link empty. Unlike the first pass, an entry that
        // already has a source id is not skipped here.
        foreach (var p in payloads)
        {
            // Payloads are only added after their number passed the blank check, so Trim cannot
            // fail here.
            if (!existingEntries.TryGetValue(p.Numero.Trim(), out var entry))
                continue;
            // Protection T6 : on SKIP la 2e passe si l'entry est dans un
            // exercice verrouille, pour ne pas modifier les flags de
            // contre-passation d'une ecriture cloturee.
            if (closingDate.HasValue &&
                entry.Date.Date <= closingDate.Value.Date)
            {
                continue;
            }

            // Each entry is counted at most once in this pass, however many of its three fields
            // change.
            var changed = false;

            // Resolution entry.ContrePasseDeId (l'ecriture originale que celle-ci contre-passe)
            if (!entry.ContrePasseDeId.HasValue &&
                !string.IsNullOrWhiteSpace(p.ContrePasseDeNumero) &&
                existingEntries.TryGetValue(p.ContrePasseDeNumero.Trim(), out var originalEntry))
            {
                entry.ContrePasseDeId = originalEntry.Id;
                changed = true;
            }

            // Resolution entry.ContrePasseeParId (la contre-passation qui a extourne cette ecriture)
            // + correction de entry.EstContrePassee si le payload le declare d'un coup
            if (p.EstContrePassee && !entry.EstContrePassee)
            {
                entry.EstContrePassee = true;
                changed = true;
            }
            if (!entry.ContrePasseeParId.HasValue &&
                !string.IsNullOrWhiteSpace(p.ContrePasseeParNumero) &&
                existingEntries.TryGetValue(p.ContrePasseeParNumero.Trim(), out var counterOriginal))
            {
                entry.ContrePasseeParId = counterOriginal.Id;
                changed = true;
            }

            if (changed)
                counterEntryUpdates++;
        }

        // The return value counts changes rather than distinct entries: a new entry whose links
        // are also set here is counted twice.
        if (counterEntryUpdates > 0)
        {
            await db.SaveChangesAsync(ct);
            applied += counterEntryUpdates;
        }

        return applied;
    }

    /// <summary>
    /// Returns null when the source type is blank, unknown, or its key is not found in the matching
    /// table; a non-null result is always a local id taken from one of the tables.
    /// </summary>
    private static int? ResolveSourceIdFromPayload(
        string? sourceType,
        string? sourceKey,
        string? piece,
        IReadOnlyDictionary<string, int> saleIdByNum,
        IReadOnlyDictionary<string, int> paymentIdByKey,
        IReadOnlyDictionary<string, int> receptionIdByKey,
        IReadOnlyDictionary<string, int> sessionIdByNum,
        IReadOnlyDictionary<string, int> cashMovementIdByKey,
        IReadOnlyDictionary<string, int> creditNoteIdByNum,
        IReadOnlyDictionary<string, int> refundIdByKey,
        IReadOnlyDictionary<string, int> expenseIdByNum,
        IReadOnlyDictionary<string, int> miscOpIdByNum,
        IReadOnlyDictionary<string, int> supplierPaymentIdByNum,
        IReadOnlyDictionary<string, int> supplierCreditNoteIdByNum,
        IReadOnlyDictionary<string, int> supplierRefundIdByNum)
    {
        if (string.IsNullOrWhiteSpace(sourceType)) return null;
        if (!TryParseSourceRef(sourceType, sourceKey, piece, saleIdByNum, paymentIdByKey, receptionIdByKey,
            sessionIdByNum, cashMovementIdByKey, creditNoteIdByNum, refundIdByKey,
            expenseIdByNum, miscOpIdByNum, supplierPaymentIdByNum, supplierCreditNoteIdByNum, supplierRefundIdByNum,
            out var sourceId))
        {
            return null;
        }
        return sourceId;
    }

    /// <summary>
    /// Picks the lookup table by source type, compared ignoring case. Payment, CashMovement and
    /// Refund use only the composite source key, because their tables are keyed by built keys
    /// rather than by a piece number; the other types fall back to the piece when the key is null.
    /// Since ?? only reacts to null, an empty source key is not replaced by the piece and the
    /// lookup fails. Example: type "sale", key null, piece " FA-1 " looks up "FA-1" in the sale
    /// table. "Purchase" is resolved against receptions.
    /// </summary>
    private static bool TryParseSourceRef(
        string? sourceType, string? sourceKey, string? piece,
        IReadOnlyDictionary<string, int> saleIdByNum,
        IReadOnlyDictionary<string, int> paymentIdByKey,
        IReadOnlyDictionary<string, int> receptionIdByKey,
        IReadOnlyDictionary<string, int> sessionIdByNum,
        IReadOnlyDictionary<string, int> cashMovementIdByKey,
        IReadOnlyDictionary<string, int> creditNoteIdByNum,
        IReadOnlyDictionary<string, int> refundIdByKey,
        IReadOnlyDictionary<string, int> expenseIdByNum,
        IReadOnlyDictionary<string, int> miscOpIdByNum,
        IReadOnlyDictionary<string, int> supplierPaymentIdByNum,
        IReadOnlyDictionary<string, int> supplierCreditNoteIdByNum,
        IReadOnlyDictionary<string, int> supplierRefundIdByNum,
        out int sourceId)
    {
        // The out value is 0 whenever false is returned.
        sourceId = 0;
        if (string.Equals(sourceType, "Sale", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, saleIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "Purchase", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, receptionIdByKey, out sourceId);
        }
        if (string.Equals(sourceType, "Payment", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey, paymentIdByKey, out sourceId);
        }
        if (string.Equals(sourceType, "SupplierPayment", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, supplierPaymentIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "CashMovement", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey, cashMovementIdByKey, out sourceId);
        }
        if (string.Equals(sourceType, "CashSession", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, sessionIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "CreditNote", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, creditNoteIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "SupplierCreditNote", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, supplierCreditNoteIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "Refund", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey, refundIdByKey, out sourceId);
        }
        if (string.Equals(sourceType, "SupplierRefund", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, supplierRefundIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "CashExpense", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, expenseIdByNum, out sourceId);
        }
        if (string.Equals(sourceType, "MiscOp", StringComparison.OrdinalIgnoreCase))
        {
            return TryId(sourceKey ?? piece, miscOpIdByNum, out sourceId);
        }
        return false;
    }

    /// <summary>
    /// Blank keys fail without a lookup; other keys are trimmed first, matching how every table was
    /// built, and compared with the map's own comparer, which ignores case for all the tables built
    /// above.
    /// </summary>
    private static bool TryId(string? key, IReadOnlyDictionary<string, int> map, out int id)
    {
        id = 0;
        if (string.IsNullOrWhiteSpace(key)) return false;
        return map.TryGetValue(key.Trim(), out id);
    }
}
