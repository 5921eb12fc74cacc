/*
 * Builds the full list of cloud module records for this device, each keyed by a business key such
 * as a number, a composite string or a UID instead of a database id. It first loads lookup
 * dictionaries, then walks the core record kinds in a fixed order, since later sections resolve
 * foreign ids through key maps filled by earlier ones. Key maps built here, such as reception,
 * fee, payment, refund and cash movement keys, feed supplier payment allocations and journal
 * source links, and several are handed on to the helper appenders called at the end. Besides the
 * records, it returns three de-duplicated key lists: draft misc operation keys, plus operation and
 * POS object keys filled by the appenders.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Returns the records plus three key lists. deviceTag is used in this method only to build
    /// draft misc operation keys. isPrincipal is not read here; it is only forwarded to the
    /// extra-module and POS appenders.
    /// </summary>
    public static async Task<(
        List<CloudCatalogModuleRecordPushDto> Modules,
        List<string> EntryNumbers,
        List<string> OperationKeys,
        List<string> PosObjectKeys)>
        CollectAsync(AppDbContext db, string deviceTag, bool isPrincipal, CancellationToken ct)
    {
        var modules = new List<CloudCatalogModuleRecordPushDto>();
        var entryNumbers = new List<string>();
        var operationKeys = new List<string>();
        var posObjectKeys = new List<string>();
        // Whole tables are loaded untracked into id-keyed dictionaries, so ids met later can be
        // turned into names and numbers without a query per row. Memory grows with table size.
        var usersById = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, ct);
        var accountsById = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, ct);
        var fiscalYearsById = await db.FiscalYears.AsNoTracking().ToDictionaryAsync(f => f.Id, ct);
        var customersById = await db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, ct);
        var supplierById = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, ct);
        var sessionsById = await db.CashSessions.AsNoTracking().ToDictionaryAsync(s => s.Id, ct);
        var salesById = await db.Sales.AsNoTracking().ToDictionaryAsync(s => s.Id, ct);
        // Only the id and number of each journal entry are projected, because the number is all
        // that EntryNumero needs to turn reversal and misc operation links into keys.
        var entriesById = await db.JournalEntries.AsNoTracking()
            .Select(e => new { e.Id, e.Numero })
            .ToDictionaryAsync(e => e.Id, e => e.Numero, ct);
        // Each resolver returns null when the id is null or absent from its map. The account,
        // session and entry resolvers also return null for a blank number, and otherwise trim it.
        // UserCode yields the user's Nom and UserName yields the Email.
        string? AccountNumero(int? id) => id.HasValue && accountsById.TryGetValue(id.Value, out var a) && !string.IsNullOrWhiteSpace(a.Numero) ? a.Numero.Trim() : null;
        string? UserCode(int? id) => id.HasValue && usersById.TryGetValue(id.Value, out var u) ? u.Nom : null;
        string? UserName(int? id) => id.HasValue && usersById.TryGetValue(id.Value, out var u) ? u.Email : null;
        string? SessionNumero(int? id) => id.HasValue && sessionsById.TryGetValue(id.Value, out var s) && !string.IsNullOrWhiteSpace(s.Numero) ? s.Numero.Trim() : null;
        string? EntryNumero(int? id) => id.HasValue && entriesById.TryGetValue(id.Value, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : null;

        // Accounts are ordered by raw Numero, but the record key is the trimmed Numero. An account
        // is skipped only when it is a system account, is active and has no external account
        // number. Inactive system accounts and system accounts with an external number are still
        // sent.
        foreach (var a in accountsById.Values.OrderBy(a => a.Numero))
        {
            if (a.EstSysteme && a.Actif && string.IsNullOrWhiteSpace(a.NumeroCompteExterne))
                continue;
            var payload = new AccountPayload(
                a.Numero, a.Libelle, a.Classe, a.SensNormal, a.Type,
                a.NumeroCompteExterne, a.Actif, a.EstSysteme);
            modules.Add(Make("Account", a.Numero.Trim(), payload, false));
        }

        // Fiscal years go out in start-date order, keyed by FiscalYearKey over the start and end
        // dates. Journal entries use the same function at 394 to point at their year.
        foreach (var fy in fiscalYearsById.Values.OrderBy(f => f.DateDebut))
        {
            var key = FiscalYearKey(fy.DateDebut, fy.DateFin);
            var payload = new FiscalYearPayload(
                fy.Libelle,
                ToUtc(fy.DateDebut),
                ToUtc(fy.DateFin),
                fy.Statut,
                fy.DateCloture.HasValue ? ToUtc(fy.DateCloture.Value) : null,
                fy.StockFinalCloture,
                fy.ResultatCloture,
                fy.MotifAjustementStock);
            modules.Add(Make("FiscalYear", key, payload, false));
        }

        // An operation nature is skipped when its account cannot be turned into a non-blank
        // number. The key lowercases only the label. Kind " Depense" with label "Loyer " gives
        // "Depense|loyer", so the label match ignores case but the kind match does not.
        foreach (var n in await db.OperationNatures.AsNoTracking().OrderBy(n => n.Id).ToListAsync(ct))
        {
            var accountNumber = AccountNumero(n.AccountId);
            if (string.IsNullOrWhiteSpace(accountNumber)) continue;
            var key = $"{n.Kind.Trim()}|{n.Libelle.Trim().ToLowerInvariant()}";
            var payload = new OperationNaturePayload(
                n.Libelle, n.Kind, accountNumber, n.TvaParDefaut, n.Actif, n.Ordre, n.CompteAVerifier);
            modules.Add(Make("OperationNature", key, payload, false));
        }

        // Sessions are loaded with their movements so that both the movement keys and the nested
        // movement list come from one pass.
        var sessions = await db.CashSessions.AsNoTracking()
            .Include(s => s.Movements)
            .OrderBy(s => s.Id)
            .ToListAsync(ct);
        // Maps a cash movement id to its session number, a pipe, and the movement signature.
        // JournalSourceKey reads it for the "CashMovement" source type.
        var cashMovementKeyById = new Dictionary<int, string>();
        foreach (var s in sessions)
        {
            // The skip runs before the movement keys are written. Movements of a session with no
            // number get no key, so a journal entry sourced from them ends up with a null source
            // key.
            if (string.IsNullOrWhiteSpace(s.Numero)) continue;
            foreach (var m in s.Movements)
                cashMovementKeyById[m.Id] = $"{s.Numero.Trim()}|{MovementSignature(m.Type, m.Montant, m.Motif, m.Libelle, ToUtc(m.Date))}";
            // Nested movements are ordered by date, then id, so the list is stable from run to
            // run. The customer name is filled only when the customer id resolves.
            var payload = new CashSessionPayload(
                s.Numero.Trim(),
                s.RegisterCode,
                s.RegisterName,
                UserCode(s.OuverteParUserId),
                UserName(s.OuverteParUserId),
                ToUtc(s.DateOuverture),
                s.FondCaisse,
                s.Statut,
                s.DateCloture.HasValue ? ToUtc(s.DateCloture.Value) : null,
                UserCode(s.ClotureParUserId),
                UserName(s.ClotureParUserId),
                s.EspecesAttendues,
                s.EspecesComptees,
                s.Ecart,
                s.DetailComptage,
                s.Notes,
                s.Movements.OrderBy(m => m.Date).ThenBy(m => m.Id).Select(m => new CashMovementPayload(
                    m.Type, m.Montant, m.Motif, m.CategorieDepense, m.Libelle, ToUtc(m.Date),
                    UserCode(m.UserId), UserName(m.UserId), UserCode(m.AutoriseParUserId),
                    m.CustomerId.HasValue && customersById.TryGetValue(m.CustomerId.Value, out var mc) ? mc.Nom : null,
                    m.SourceType, m.MontantTVA)).ToList(),
                s.DetailRapprochementNonEspeces);
            modules.Add(Make("CashSession", s.Numero.Trim(), payload, false));
        }

        // Reception and fee keys by server id. Supplier payment allocations and JournalSourceKey
        // use them below, and they are also passed to AppendExtraModuleRecordsAsync.
        var receptionKeysById = new Dictionary<int, string>();
        var serverFeeKeyById = new Dictionary<int, string>();
        // Split query runs one SQL query per included collection instead of one joined query,
        // which avoids row multiplication across lines, receptions, reception lines and fees.
        var purchaseOrders = await db.PurchaseOrders.AsNoTracking()
            .Include(o => o.Supplier)
            .Include(o => o.Lines).ThenInclude(l => l.Product)
            .Include(o => o.Receptions).ThenInclude(r => r.Lines)
                .ThenInclude(rl => rl.PurchaseLine).ThenInclude(pl => pl!.Product)
            .Include(o => o.Receptions).ThenInclude(r => r.Fees).ThenInclude(f => f.Supplier)
            .AsSplitQuery()
            .OrderBy(o => o.Id)
            .ToListAsync(ct);
        foreach (var o in purchaseOrders)
        {
            // Orders with no number are skipped whole. Their receptions and fees get no key, so
            // allocations and journal entries that point at them resolve to nothing.
            if (string.IsNullOrWhiteSpace(o.Numero)) continue;
            var receptionList = new List<PurchaseReceptionPayload>();
            foreach (var reception in o.Receptions.OrderBy(r => r.DateReception).ThenBy(r => r.Id))
            {
                // The reception key comes from the order number, reception date and supplier
                // invoice number. It is built once and reused as the map value, the nested payload
                // key and the base of each fee key.
                var receptionKey = BuildReceptionKey(o.Numero, reception.DateReception, reception.NumeroFactureFournisseur);
                receptionKeysById[reception.Id] = receptionKey;
                foreach (var fee in reception.Fees)
                    serverFeeKeyById[fee.Id] = BuildReceptionFeeKey(receptionKey, fee.Nature, fee.NumeroPiece, fee.MontantTTC);
                // For reception lines, the reference comes from the product, falling back to the
                // purchase line. The name comes from the line's ProductName, then the product
                // name, then "Article".
                receptionList.Add(new PurchaseReceptionPayload(
                    receptionKey,
                    ToUtc(reception.DateReception),
                    UserCode(reception.UserId),
                    reception.Notes,
                    reception.NumeroFactureFournisseur,
                    ToUtc(reception.DateEcheance),
                    reception.TotalHT,
                    reception.TotalTVA,
                    reception.TotalTTC,
                    reception.Lines.OrderBy(l => l.Id).Select(l => new PurchaseReceptionLinePayload(
                        l.PurchaseLine?.Product?.Reference ?? l.PurchaseLine?.Reference,
                        l.PurchaseLine?.ProductName ?? (l.PurchaseLine?.Product?.Name ?? "Article"),
                        l.Quantite,
                        l.FraisApprocheHT)).ToList(),
                    reception.Fees.OrderBy(f => f.Id).Select(f => new PurchaseReceptionFeePayload(
                        f.Nature,
                        f.Libelle,
                        f.Supplier?.Name,
                        f.NumeroPiece,
                        f.MontantHT,
                        f.MontantTVA,
                        f.MontantTTC,
                        f.DateEcheance.HasValue ? ToUtc(f.DateEcheance.Value) : null)).ToList(),
                    reception.MontantFactureFournisseur));
            }
            // Here a blank ProductName, not only a null one, falls through to the product name and
            // then to "Article". Supplier name and email prefer the linked supplier over the
            // copies stored on the order.
            var payload = new PurchaseOrderPayload(
                o.Numero.Trim(),
                o.Supplier?.Name ?? o.SupplierName,
                o.Supplier?.Email ?? o.SupplierEmail,
                ToUtc(o.DateCommande),
                o.DateLivraisonPrevue.HasValue ? ToUtc(o.DateLivraisonPrevue.Value) : null,
                o.Statut,
                o.Notes,
                o.TotalHT,
                o.TotalTVA,
                o.TotalTTC,
                UserCode(o.CreeParUserId),
                o.Lines.OrderBy(l => l.Id).Select(l => new PurchaseLinePayload(
                    l.Product?.Reference ?? l.Reference,
                    l.Product?.CodeBarre,
                    !string.IsNullOrWhiteSpace(l.ProductName) ? l.ProductName : (l.Product?.Name ?? "Article"),
                    l.QuantiteCommandee,
                    l.QuantiteRecue,
                    l.CoutUnitaireHT,
                    l.TauxTVA,
                    l.UniteAchat,
                    l.FacteurConversion)).ToList(),
                receptionList);
            modules.Add(Make("PurchaseOrder", o.Numero.Trim(), payload, false));
        }

        // The category is loaded with its account, because the payload carries both the category
        // label and the account number.
        var expenses = await db.Expenses.AsNoTracking()
            .Include(e => e.Category).ThenInclude(c => c!.Account)
            .Include(e => e.Supplier)
            .OrderBy(e => e.Id)
            .ToListAsync(ct);
        var expenseNumeroById = new Dictionary<int, string>();
        // The number map is filled only for numbered expenses, and allocations and journal links
        // resolve only through it.
        foreach (var e in expenses)
        {
            if (string.IsNullOrWhiteSpace(e.Numero)) continue;
            expenseNumeroById[e.Id] = e.Numero.Trim();
            // A missing category gives the label "Autre". A missing category or category account
            // gives account "658".
            var payload = new ExpensePayload(
                e.Numero.Trim(),
                ToUtc(e.Date),
                e.Category?.Libelle ?? "Autre",
                e.Category?.Account?.Numero ?? "658",
                e.Libelle,
                e.Supplier?.Name,
                e.NomBeneficiaire,
                e.NumeroPiece,
                e.MontantHT,
                e.TauxTVA,
                e.MontantTVA,
                e.MontantTTC,
                e.ModeReglement,
                e.Operateur,
                AccountNumero(e.TreasuryAccountId),
                e.Reference,
                e.DateEcheance.HasValue ? ToUtc(e.DateEcheance.Value) : null,
                e.Statut,
                SessionNumero(e.CashSessionId),
                UserCode(e.UserId),
                e.Notes);
            modules.Add(Make("Expense", e.Numero.Trim(), payload, false));
        }

        // Only id and number are needed here. Supplier payment allocations and journal links refer
        // to misc operations before the full misc operation records are emitted further down. The
        // filter drops null and empty numbers, and the numbers are trimmed.
        var miscOps = await db.MiscOperations.AsNoTracking()
            .Where(o => o.Numero != null && o.Numero != "")
            .Select(o => new { o.Id, o.Numero })
            .ToListAsync(ct);
        var miscOpNumeroById = miscOps.ToDictionary(o => o.Id, o => o.Numero!.Trim());

        var supplierPayments = await db.SupplierPayments.AsNoTracking()
            .Include(p => p.Supplier)
            .Include(p => p.Allocations)
            .OrderBy(p => p.Id)
            .ToListAsync(ct);
        var supplierPaymentNumById = new Dictionary<int, string>();
        // Payments with no number are skipped, and the number map covers only the payments that
        // are emitted.
        foreach (var p in supplierPayments)
        {
            if (string.IsNullOrWhiteSpace(p.Numero)) continue;
            supplierPaymentNumById[p.Id] = p.Numero.Trim();
            var allocs = new List<SupplierPaymentAllocationPayload>();
            foreach (var a in p.Allocations.OrderBy(a => a.Id))
            {
                // An allocation source type plus id becomes the source's business key. An unknown
                // type, or an id whose source was skipped earlier, yields null, and that
                // allocation is left out of the payload. The allocations sent can then add up to
                // less than the payment amount.
                string? srcNumero = a.SourceType switch
                {
                    "Reception" when receptionKeysById.TryGetValue(a.SourceId, out var n) => n,
                    "Expense" when expenseNumeroById.TryGetValue(a.SourceId, out var n2) => n2,
                    "MiscOperation" when miscOpNumeroById.TryGetValue(a.SourceId, out var n3) => n3,
                    "ReceptionFee" when serverFeeKeyById.TryGetValue(a.SourceId, out var n4) => n4,
                    _ => null
                };
                if (!string.IsNullOrWhiteSpace(srcNumero))
                    allocs.Add(new SupplierPaymentAllocationPayload(a.SourceType, srcNumero, a.Montant));
            }
            var payload = new SupplierPaymentPayload(
                p.Numero.Trim(),
                p.Supplier?.Name ?? (supplierById.TryGetValue(p.SupplierId, out var s) ? s.Name : "Fournisseur"),
                ToUtc(p.Date),
                p.Mode,
                p.Operateur,
                p.Montant,
                p.Reference,
                AccountNumero(p.TreasuryAccountId),
                SessionNumero(p.CashSessionId),
                UserCode(p.UserId),
                p.Notes,
                allocs);
            modules.Add(Make("SupplierPayment", p.Numero.Trim(), payload, false));
        }

        // Credit note numbers are loaded before customer payments, because a payment settled from
        // a credit note carries that note's number.
        var creditNoteNumById = await db.CreditNotes.AsNoTracking()
            .Where(c => c.Numero != null && c.Numero != "")
            .ToDictionaryAsync(c => c.Id, c => c.Numero!.Trim(), ct);

        // Only payments tied to a sale are taken, ordered by date then id.
        var customerPaymentsRaw = await db.Payments.AsNoTracking()
            .Include(p => p.TreasuryAccount)
            .Where(p => p.SaleId != null)
            .OrderBy(p => p.Date).ThenBy(p => p.Id)
            .ToListAsync(ct);
        var paymentKeyById = new Dictionary<int, string>();
        foreach (var p in customerPaymentsRaw)
        {
            // Payments whose sale is missing or has no number are skipped and get no key, so
            // journal entries sourced from them get a null source key.
            if (p.SaleId == null || !salesById.TryGetValue(p.SaleId.Value, out var sale) || string.IsNullOrWhiteSpace(sale.Numero))
                continue;
            // The UTC date is computed once, so the key and the payload carry the same timestamp.
            var dt = ToUtc(p.Date);
            // The key combines the sale number, UTC date, mode, amount and reference. The same map
            // value is what JournalSourceKey returns for the "Payment" source type.
            var key = BuildCustomerPaymentKey(sale.Numero, dt, p.Mode, p.Montant, p.Reference);
            paymentKeyById[p.Id] = key;
            var payload = new CustomerPaymentPayload(
                sale.Numero.Trim(),
                p.Mode,
                p.Montant,
                p.Reference,
                dt,
                UserCode(p.UserId),
                SessionNumero(p.CashSessionId),
                p.Notes,
                p.TreasuryAccount?.Numero,
                p.CreditNoteId != null && creditNoteNumById.TryGetValue(p.CreditNoteId.Value, out var cnNumPay) ? cnNumPay : null);
            modules.Add(Make("CustomerPayment", key, payload, false));
        }

        var creditNotes = await db.CreditNotes.AsNoTracking()
            .Include(cn => cn.Sale)
            .Include(cn => cn.Customer)
            .Include(cn => cn.Lines).ThenInclude(l => l!.Product)
            .Include(cn => cn.Refunds).ThenInclude(r => r!.TreasuryAccount)
            .AsSplitQuery()
            .OrderBy(cn => cn.Id)
            .ToListAsync(ct);
        // Refund keys by id, filled only for credit notes that pass the check below.
        var refundKeyById = new Dictionary<int, string>();
        foreach (var cn in creditNotes)
        {
            // A credit note needs its own number and a sale with a number. Otherwise it is skipped
            // along with its refunds, which then get no key.
            if (string.IsNullOrWhiteSpace(cn.Numero) || cn.Sale is null || string.IsNullOrWhiteSpace(cn.Sale.Numero))
                continue;
            // Refund keys are based on the credit note number, not on the UID chosen just below.
            foreach (var r in cn.Refunds)
                refundKeyById[r.Id] = BuildRefundKey(cn.Numero.Trim(), ToUtc(r.Date), r.Mode, r.Montant, r.Reference);
            // The record key prefers CreditNoteUid and falls back to the number. The same value is
            // passed as the payload UID and as the key at 355.
            var uid = string.IsNullOrWhiteSpace(cn.CreditNoteUid) ? cn.Numero.Trim() : cn.CreditNoteUid.Trim();
            // A default CreatedAtUtc counts as unset, and the credit note date is used in its
            // place. The customer name falls back to the name stored on the sale.
            var payload = new CreditNotePayload(
                uid,
                cn.Numero.Trim(),
                cn.OriginDeviceCode,
                cn.OriginDeviceName,
                cn.CreatedByUserName,
                cn.CreatedAtUtc == default ? ToUtc(cn.Date) : ToUtc(cn.CreatedAtUtc),
                cn.Sale.Numero.Trim(),
                cn.Customer?.Nom ?? cn.Sale.NomClient,
                ToUtc(cn.Date),
                cn.Motif,
                cn.Commentaire,
                cn.TotalHT,
                cn.TotalTVA,
                cn.TotalTTC,
                cn.EscompteHT,
                cn.FraisTransportHT,
                cn.FraisTransportTVA,
                cn.EmballagesHT,
                cn.EmballagesTVA,
                cn.AutresTaxes,
                cn.MontantImputeReste,
                cn.MontantRembourse,
                SessionNumero(cn.CashSessionId),
                UserCode(cn.UserId),
                cn.AutorisePar,
                cn.Lines.OrderBy(l => l.Id).Select(l => new CreditNoteLinePayload(
                    l.Product?.Reference,
                    l.Product?.CodeBarre,
                    l.Product?.Name ?? "Article",
                    l.Quantite,
                    l.TotalHT,
                    l.TotalTVA,
                    l.TotalTTC,
                    l.EtatRetour,
                    l.CoutUnitaire)).ToList(),
                cn.Refunds.OrderBy(r => r.Date).ThenBy(r => r.Id).Select(r => new RefundPayload(
                    r.Mode,
                    r.Montant,
                    r.Reference,
                    ToUtc(r.Date),
                    SessionNumero(r.CashSessionId),
                    UserCode(r.UserId),
                    r.TreasuryAccount?.Numero)).ToList(),
                cn.MontantUtilise);
            modules.Add(Make("CreditNote", uid, payload, false));
        }

        // Supplier credit note and refund-received numbers are used here only as journal source
        // keys. Only empty numbers are filtered out.
        var supplierCreditNoteNumById = await db.SupplierCreditNotes.AsNoTracking()
            .Where(c => c.Numero != "")
            .ToDictionaryAsync(c => c.Id, c => c.Numero.Trim(), ct);
        var supplierRefundNumById = await db.SupplierRefundsReceived.AsNoTracking()
            .Where(r => r.Numero != "")
            .ToDictionaryAsync(r => r.Id, r => r.Numero.Trim(), ct);

        // Turns a journal entry's source type and id into the business key of the record that
        // produced it. It returns null when either part is missing, the type is not listed, or the
        // id is absent from its map, which includes records skipped above. It must run after every
        // map is filled. For example, "Payment" with id 42 returns the key stored for payment 42
        // at 279.
        string? JournalSourceKey(string? sourceType, int? sourceId)
        {
            if (!sourceId.HasValue || string.IsNullOrWhiteSpace(sourceType)) return null;
            var id = sourceId.Value;
            return sourceType switch
            {
                "Sale" when salesById.TryGetValue(id, out var sale) && !string.IsNullOrWhiteSpace(sale.Numero) => sale.Numero.Trim(),
                "Payment" when paymentKeyById.TryGetValue(id, out var k1) => k1,
                "CreditNote" when creditNoteNumById.TryGetValue(id, out var k2) => k2,
                "Refund" when refundKeyById.TryGetValue(id, out var k3) => k3,
                "Expense" when expenseNumeroById.TryGetValue(id, out var k4) => k4,
                "MiscOperation" when miscOpNumeroById.TryGetValue(id, out var k5) => k5,
                "SupplierPayment" when supplierPaymentNumById.TryGetValue(id, out var k6) => k6,
                "Reception" when receptionKeysById.TryGetValue(id, out var k7) => k7,
                "SupplierCreditNote" when supplierCreditNoteNumById.TryGetValue(id, out var k8) => k8,
                "SupplierRefundReceived" when supplierRefundNumById.TryGetValue(id, out var k9) => k9,
                "CashMovement" when cashMovementKeyById.TryGetValue(id, out var k10) => k10,
                _ => null
            };
        }

        var journals = await db.JournalEntries.AsNoTracking()
            .Include(e => e.Lines).ThenInclude(l => l.Account)
            .AsSplitQuery()
            .OrderBy(e => e.Id)
            .ToListAsync(ct);
        foreach (var e in journals)
        {
            if (string.IsNullOrWhiteSpace(e.Numero)) continue;
            // A fiscal year that cannot be found falls back to the calendar year of the entry
            // date. For year Y this gives Y0101-Y1231.
            var fyKey = fiscalYearsById.TryGetValue(e.FiscalYearId, out var fy)
                ? FiscalYearKey(fy.DateDebut, fy.DateFin)
                : $"{e.Date.Year}0101-{e.Date.Year}1231";
            // Reversal links are sent as entry numbers through EntryNumero. The creation timestamp
            // uses DateCreation when CreatedAtUtc is default. A line with no account gets an empty
            // account number and label.
            var payload = new JournalEntryPayload(
                e.Numero.Trim(),
                ToUtc(e.Date),
                e.JournalCode,
                e.Piece,
                e.Libelle,
                fyKey,
                e.Source,
                e.SourceType,
                EntryNumero(e.ContrePasseDeId),
                e.EstContrePassee,
                EntryNumero(e.ContrePasseeParId),
                e.AReclasser,
                UserCode(e.CreeParUserId),
                e.OriginDeviceCode,
                e.OriginDeviceName,
                e.CreatedByUserName,
                e.CreatedAtUtc == default ? ToUtc(e.DateCreation) : ToUtc(e.CreatedAtUtc),
                ToUtc(e.DateCreation),
                e.Lines.OrderBy(l => l.Id).Select(l => new JournalLinePayload(
                    l.Account?.Numero ?? "",
                    l.Account?.Libelle ?? "",
                    l.TiersType,
                    l.TiersNom,
                    l.Libelle,
                    l.Debit,
                    l.Credit)).ToList(),
                JournalSourceKey(e.SourceType, e.SourceId));
            modules.Add(Make("JournalEntry", e.Numero.Trim(), payload, false));
        }

        // Reloaded with the full graph. Unlike the number map at 217, this load also includes
        // operations that have no number.
        var miscs = await db.MiscOperations.AsNoTracking()
            .Include(o => o.Nature)
            .Include(o => o.Lines).ThenInclude(l => l.Account)
            .AsSplitQuery()
            .OrderBy(o => o.Id)
            .ToListAsync(ct);
        foreach (var o in miscs)
        {
            // An operation counts as a draft when it is flagged as one or has no number. Its key
            // is then built from creation date, type, label and the device tag, and it is added to
            // the returned entry keys.
            var isDraft = o.IsDraft || string.IsNullOrWhiteSpace(o.Numero);
            var key = isDraft
                ? BuildMiscDraftKey(o.DateCreation, o.Type, o.Libelle, deviceTag)
                : o.Numero.Trim();
            if (isDraft)
                entryNumbers.Add(key);
            // Numero is passed as stored, untrimmed and possibly null for drafts. Line accounts
            // that cannot be resolved become an empty string.
            var payload = new MiscOperationPayload(
                o.Numero,
                o.Type,
                o.Statut,
                ToUtc(o.Date),
                o.Libelle,
                o.Description,
                o.ReferencePiece,
                o.Nature?.Kind,
                o.Nature?.Libelle,
                AccountNumero(o.AccountId),
                o.MontantTTC,
                o.TauxTVA,
                o.Exonere,
                o.TvaApplicable,
                o.MontantHT,
                o.MontantTVA,
                o.ModePaiement,
                AccountNumero(o.TreasuryAccountId),
                AccountNumero(o.DestinationAccountId),
                o.ReferencePaiement,
                o.TiersType,
                o.TiersNom,
                EntryNumero(o.JournalEntryId),
                EntryNumero(o.SecondJournalEntryId),
                EntryNumero(o.ReversalEntryId),
                EntryNumero(o.SecondReversalEntryId),
                o.MotifAnnulation,
                o.DateAnnulation.HasValue ? ToUtc(o.DateAnnulation.Value) : null,
                UserCode(o.AnnuleParUserId),
                SessionNumero(o.CashSessionId),
                o.GenereeParRecurrence,
                UserCode(o.CreeParUserId),
                ToUtc(o.DateCreation),
                o.DateModification.HasValue ? ToUtc(o.DateModification.Value) : null,
                UserCode(o.ValideParUserId),
                o.DateValidation.HasValue ? ToUtc(o.DateValidation.Value) : null,
                o.Lines.OrderBy(l => l.Ordre).ThenBy(l => l.Id).Select(l => new MiscOperationLinePayload(
                    AccountNumero(l.AccountId) ?? "",
                    l.Libelle,
                    l.Debit,
                    l.Credit,
                    l.TiersNom,
                    l.Ordre)).ToList(),
                o.DateEcheance.HasValue ? ToUtc(o.DateEcheance.Value) : null);
            modules.Add(Make("MiscOperation", key, payload, false));
        }

        // The appenders add further record kinds into the same list, reusing the lookup and key
        // maps built above. In this method, operationKeys and posObjectKeys are filled only by the
        // first two calls.
        await AppendExtraModuleRecordsAsync(db, modules, operationKeys, usersById, accountsById, supplierById, salesById, receptionKeysById, serverFeeKeyById, expenseNumeroById, miscOpNumeroById, isPrincipal, ct);
        await AppendPosModuleRecordsAsync(db, modules, posObjectKeys, usersById, customersById, sessionsById, salesById, isPrincipal, ct);
        await AppendReminderRecordsAsync(db, modules, ct);
        await AppendSalesObjectiveRecordsAsync(db, modules, ct);
        await AppendInstallmentPlanRecordsAsync(db, modules, ct);
        await AddLocalRecordsAsync(db, modules, ct);
        await AppendWarehouseRecordsAsync(db, modules, ct);
        await AppendMediaRecordsAsync(db, modules, ct);

        // The three key lists are de-duplicated ignoring case. The module list is returned as
        // collected.
        return (
            modules,
            entryNumbers.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            operationKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            posObjectKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }
}
