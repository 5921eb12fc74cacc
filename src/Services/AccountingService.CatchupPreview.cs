/*
 * Counts, for each kind of business document dated on or after a start day, the records that no
 * journal entry refers to yet, and writes nothing. It first loads the source type, source id and
 * piece of every journal entry that has a source type. It splits these into sets of ids and piece
 * labels for each type. It then runs one light query per document table and counts, in memory, the
 * rows found in neither set. The counts fill a CatchupPreviewResult.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>
    /// Compte les pieces comptables non encore postees dans le journal depuis une date donnee.
    /// Prend en compte: ventes validees, paiements clients > 0, receptions fournisseur, mouvements de caisse,
    /// reglements fournisseurs, avoirs et remboursements fournisseurs, depenses, avoirs, remboursements.
    /// Idempotent: ne touche pas aux pieces deja presentes dans JournalEntries.
    /// </summary>
    public static async Task<CatchupPreviewResult> PreviewCatchupAsync(DateTime startDate, AppDbContext? existingDb = null)
    {
        // ownDb records whether the context was created here, so that the finally block disposes
        // only that context and never one the caller still owns.
        bool ownDb = false;
        var db = existingDb;
        if (db is null) { db = new AppDbContext(); ownDb = true; }
        // The try/finally disposes a locally created context even when a query throws; exceptions
        // are not caught and reach the caller.
        try
        {
            // Charger en memoire les IDs deja postes (chaine interpolee ci-dessous:
            // pas de traduction SQL possible).
            var postedEntries = await db.JournalEntries.AsNoTracking()
                .Where(e => e.SourceType != null)
                .Select(e => new { e.SourceType, e.SourceId, e.Piece })
                .ToListAsync();
            // A document counts as posted if any journal entry with its source type carries its
            // id. Entries with a null SourceId stay out of the id sets and can match only through
            // their piece label.
            var postedSaleIds = postedEntries.Where(e => e.SourceType == "Sale" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            // Piece labels give a second match for entries posted without a SourceId. For example,
            // a sale with Numero 17 counts as posted if any Sale entry has Piece "VT-17", whatever
            // its SourceId.
            var postedSalePieces = postedEntries.Where(e => e.SourceType == "Sale" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();
            var postedPaymentIds = postedEntries.Where(e => e.SourceType == "Payment" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedReceptionIds = postedEntries.Where(e => e.SourceType == "PurchaseReception" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedCashMovementIds = postedEntries.Where(e => e.SourceType == "CashMovement" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedCreditNoteIds = postedEntries.Where(e => e.SourceType == "CreditNote" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedCreditNotePieces = postedEntries.Where(e => e.SourceType == "CreditNote" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();
            var postedRefundIds = postedEntries.Where(e => e.SourceType == "Refund" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedSupplierPaymentIds = postedEntries.Where(e => e.SourceType == "SupplierPayment" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedSupplierPaymentPieces = postedEntries.Where(e => e.SourceType == "SupplierPayment" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();
            var postedExpenseIds = postedEntries.Where(e => e.SourceType == "Expense" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedExpensePieces = postedEntries.Where(e => e.SourceType == "Expense" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();
            var postedSupplierCreditNoteIds = postedEntries.Where(e => e.SourceType == "SupplierCreditNote" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedSupplierCreditNotePieces = postedEntries.Where(e => e.SourceType == "SupplierCreditNote" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();
            var postedSupplierRefundIds = postedEntries.Where(e => e.SourceType == "SupplierRefund" && e.SourceId != null)
                .Select(e => e.SourceId!.Value).ToHashSet();
            var postedSupplierRefundPieces = postedEntries.Where(e => e.SourceType == "SupplierRefund" && e.Piece != null)
                .Select(e => e.Piece!).ToHashSet();

            // Ventes validees — un seul roundtrip (id + Numero)
            var salesLight = await db.Sales.AsNoTracking()
                .Where(s => s.DateVente >= startDate.Date && s.Statut != "Annulée" && s.Statut != "Brouillon")
                .Select(s => new { s.Id, s.Numero })
                .ToListAsync();
            // A sale is pending only when both checks fail, and it counts once however many
            // journal lines reference it. The query excludes cancelled and draft sales.
            // startDate.Date drops the time part, so the whole start day is included.
            var ventes = salesLight.Count(s => !postedSaleIds.Contains(s.Id) && !postedSalePieces.Contains("VT-" + s.Numero));
            // Paiements — on charge juste les Id (payload minimal) puis filtrage local
            var paymentIds = await db.Payments.AsNoTracking()
                .Where(p => p.Date >= startDate.Date && p.Montant > 0)
                .Select(p => p.Id)
                .ToListAsync();
            // Payments match by id only, with no piece-label fallback; the query keeps only
            // positive amounts, so zero and negative payments are never counted.
            var paiements = paymentIds.Count(p => !postedPaymentIds.Contains(p));
            // Receptions fournisseur
            var receptionIds = await db.PurchaseReceptions.AsNoTracking()
                .Where(r => r.DateReception >= startDate.Date)
                .Select(r => r.Id)
                .ToListAsync();
            // Receptions have no status filter and match by id only, so every reception from the
            // start day on without a PurchaseReception entry counts.
            var receptions = receptionIds.Count(r => !postedReceptionIds.Contains(r));
            // Mouvements caisse
            var cashIds = await db.CashMovements.AsNoTracking()
                .Where(m => m.Date >= startDate.Date && m.SourceType == null)
                .Select(m => m.Id)
                .ToListAsync();
            // Only cash movements with a null SourceType are queried, so a movement that carries
            // its own source type is never counted here, posted or not.
            var mouvementsCaisse = cashIds.Count(c => !postedCashMovementIds.Contains(c));
            // Reglements fournisseur — meme mode exclu que SaveSupplierPaymentJournalSafeAsync (ne pas compter CreditFournisseur qui n'est plus poste)
            var suppPayLight = await db.SupplierPayments.AsNoTracking()
                .Where(p => p.Date >= startDate.Date && p.Mode != "CreditFournisseur")
                .Select(p => new { p.Id, p.Numero })
                .ToListAsync();
            // The query filters out supplier payments in mode CreditFournisseur, so they never
            // appear in the count even when no journal entry refers to them. Other supplier
            // payments match by id or by piece "RFO-" plus Numero.
            var reglementsFournisseurs = suppPayLight.Count(p => !postedSupplierPaymentIds.Contains(p.Id) && !postedSupplierPaymentPieces.Contains("RFO-" + p.Numero));

            // Avoirs fournisseurs
            var avoirsLight = await db.SupplierCreditNotes.AsNoTracking()
                .Where(c => c.Date >= startDate.Date)
                .Select(c => new { c.Id, c.Numero })
                .ToListAsync();
            // Supplier credit notes and, below, supplier refunds have no status filter. They match
            // by id or by piece "ASF-" or "RMF-" plus Numero.
            var avoirsFournisseurs = avoirsLight.Count(c => !postedSupplierCreditNoteIds.Contains(c.Id) && !postedSupplierCreditNotePieces.Contains("ASF-" + c.Numero));
            // Remboursements fournisseurs
            var supRefLight = await db.SupplierRefundsReceived.AsNoTracking()
                .Where(r => r.Date >= startDate.Date)
                .Select(r => new { r.Id, r.Numero })
                .ToListAsync();
            var remboursementsFournisseurs = supRefLight.Count(r => !postedSupplierRefundIds.Contains(r.Id) && !postedSupplierRefundPieces.Contains("RMF-" + r.Numero));
            // Depenses diverses
            var expIds = await db.Expenses.AsNoTracking()
                .Where(x => x.Date >= startDate.Date && x.Statut != "Annulee")
                .Select(x => new { x.Id, x.Numero })
                .ToListAsync();
            // Expenses whose Statut is exactly "Annulee" are left out; all other expenses match by
            // id or by piece "DEP-" plus Numero.
            var depenses = expIds.Count(x => !postedExpenseIds.Contains(x.Id) && !postedExpensePieces.Contains("DEP-" + x.Numero));
            // Avoirs clients / Remboursements
            var creditNoteIds = await db.CreditNotes.AsNoTracking()
                .Where(c => c.Date >= startDate.Date)
                .Select(c => new { c.Id, c.Numero })
                .ToListAsync();
            // Customer credit notes match by id or by piece "AVC-" plus Numero, with no status
            // filter.
            var avoirsClients = creditNoteIds.Count(c => !postedCreditNoteIds.Contains(c.Id) && !postedCreditNotePieces.Contains("AVC-" + c.Numero));
            // Refunds, like payments, are limited to a positive Montant and match by id only.
            var refundIds = await db.Refunds.AsNoTracking()
                .Where(r => r.Date >= startDate.Date && r.Montant > 0)
                .Select(r => r.Id)
                .ToListAsync();
            var remboursements = refundIds.Count(r => !postedRefundIds.Contains(r));

            // Each field counts source documents, not journal lines. Zero means nothing of that
            // kind is pending from the start day on, and the sum of the fields is the number of
            // documents a catch-up run would have to post.
            return new CatchupPreviewResult
            {
                VentesCount = ventes,
                PaiementsCount = paiements,
                ReceptionsCount = receptions,
                MouvementsCaisseCount = mouvementsCaisse,
                AvoirsCount = avoirsClients,
                RemboursementsCount = remboursements,
                ReglementsFournisseursCount = reglementsFournisseurs,
                DepensesCount = depenses,
                AvoirsFournisseursCount = avoirsFournisseurs,
                RemboursementsFournisseursCount = remboursementsFournisseurs
            };
        }
        finally
        {
            // Runs only for a context created in this method; a context supplied by the caller
            // stays open for the caller's further use.
            if (ownDb && db is not null) await db.DisposeAsync();
        }
    }
}
