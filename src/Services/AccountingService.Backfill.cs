/*
 * Posts journal entries for business documents dated on or after a start day that have not yet
 * been posted: sales, customer payments, purchase receptions, cash movements, customer credit
 * notes and refunds, expenses, and supplier payments, credit notes and refunds. Each kind goes
 * through the same steps: collect what the journal already holds for that SourceType, load the
 * candidate documents in date order, post each through its Post*Async helper, then save at once.
 * All sections share one AppDbContext and one running count. A failure on one document is logged
 * and that document is skipped, while a failure outside the per-document handling ends the run and
 * is rethrown.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Service de comptabilité : génération automatique des écritures à partir des documents métier.
/// </summary>
public static partial class AccountingService
{
    /// <summary>
    /// Rétro-comptabilise l'existant (ventes, paiements, réceptions, mouvements de caisse, avoirs, remboursements,
    /// dépenses et opérations fournisseur) à partir d'une date donnée.
    /// Les documents déjà présents dans le journal général ne sont pas dupliqués.
    /// </summary>
    public static async Task<int> BackfillFromDateAsync(DateTime startDate, int userId, AppDbContext? existingDb = null)
    {
        // The context is disposed at the end only when this method created it; a caller-supplied
        // context stays open, and its tracked state carries the changes made here.
        bool ownsConnection = false;
        AppDbContext db = existingDb ?? new AppDbContext();
        if (existingDb == null)
        {
            ownsConnection = true;
        }

        // A failure in the outer try is held here and rethrown only after the finally block has
        // disposed an owned context.
        Exception? originalException = null;
        // Counts documents whose helper returned an entry that was then saved, not individual
        // journal lines; documents skipped for a missing Supplier, Sale or PurchaseOrder add
        // nothing.
        int generatedCount = 0;
        try
        {
            // Dropping the time part lets a document dated anywhere on the start day pass the >=
            // filters below.
            var startDateOnly = startDate.Date;

            // Déjà comptabilisés
            var postedSaleIds = await db.JournalEntries
                .Where(e => e.SourceType == "Sale")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Second duplicate guard: entries with SourceType "Sale", no SourceId and a non-empty
            // Piece are matched to sales by number. Pieces are trimmed and compared
            // case-insensitively, so an entry with Piece " fac-001 " blocks a sale numbered
            // "FAC-001".
            var postedSalePieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "Sale" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The id exclusion runs in the database, while the piece check needs trimmed,
            // case-insensitive matching and runs in memory below. Cancelled and draft sales are
            // never posted.
            var sales = await db.Sales
                .Include(sale => sale.Customer)
                .Where(sale => sale.DateVente >= startDateOnly
                               && sale.Statut != "Annulée"
                               && sale.Statut != "Brouillon"
                               && !postedSaleIds.Contains(sale.Id))
                .OrderBy(sale => sale.DateVente)
                .ToListAsync();

            // A sale with a blank Numero cannot be matched by piece, so only the SourceId check
            // can exclude it.
            var toCatchUpSales = sales
                .Where(sale => string.IsNullOrWhiteSpace(sale.Numero) || !postedSalePieces.Contains(sale.Numero.Trim()))
                .ToList();

            // Each document is posted and saved on its own, so a failure on one leaves the entries
            // already saved for earlier documents in place.
            foreach (Sale sale in toCatchUpSales)
            {
                try
                {
                    // The same "Reprise" label is passed to every posting helper in this method. A
                    // null result means the helper produced nothing, and then nothing is saved or
                    // counted.
                    JournalEntry? entry = await PostSaleEntryAsync(sale, db, userId, "Reprise");
                    if (entry != null)
                    {
                        await db.SaveChangesAsync();
                        generatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop moves on to the next sale.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation vente {sale.Numero}: {ex.Message}");
                    // Every JournalEntry still in Added state is detached so the next
                    // SaveChangesAsync does not try to insert the failed entry again. ToList takes
                    // a snapshot first because states change during the loop. Only JournalEntry
                    // entities are detached here.
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // Payments are deduplicated by SourceId alone; no piece lookup is made for them.
            var postedPaymentIds = await db.JournalEntries
                .Where(e => e.SourceType == "Payment")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Sale and its Customer are loaded eagerly because the default reference and third
            // party below come from them. Payments with a zero or negative Montant are left out.
            var payments = await db.Payments
                .Include(payment => payment.Sale)
                .ThenInclude(sale => sale!.Customer)
                .Where(payment => payment.Date >= startDateOnly
                                   && payment.Montant > 0
                                   && !postedPaymentIds.Contains(payment.Id))
                .OrderBy(payment => payment.Date)
                .ToListAsync();

            foreach (var payment in payments)
            {
                try
                {
                    // A payment with no linked sale uses a placeholder reference built from its
                    // year, "FAC-" + four-digit year + "-0000", and a null customer.
                    var saleRef = payment.Sale?.Numero ?? $"FAC-{payment.Date:yyyy}-0000";
                    var customer = payment.Sale?.Customer;

                    // Paiement saisi depuis un compte d'ouverture : rattache au bon tiers
                    if (payment.OpeningBalanceItemId != null)
                    {
                        // When the payment is tied to an opening-balance item, that item supplies
                        // the reference and the third party instead of the sale. If the item is
                        // not found, the sale-derived values are kept.
                        OpeningBalanceItem? opening = await db.OpeningBalanceItems
                            .AsNoTracking()
                            .FirstOrDefaultAsync(i => i.Id == payment.OpeningBalanceItemId.Value);

                        if (opening != null)
                        {
                            saleRef = $"Ouverture {opening.ReferenceDisplay}";
                            // The customer is looked up by the item's TiersId and may come back
                            // null if no customer has that id; the null is passed on to the
                            // helper.
                            customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == opening.TiersId);
                        }
                    }

                    // customer may be null here, as may the sale behind the payment.
                    var entry = await PostPaymentEntryAsync(payment, customer, saleRef, db, userId, "Reprise");
                    if (entry != null)
                    {
                        await db.SaveChangesAsync();
                        generatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation paiement #{payment.Id}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // Receptions are deduplicated by SourceId only.
            var postedReceptionIds = await db.JournalEntries
                .Where(e => e.SourceType == "PurchaseReception")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Lines and their PurchaseLine are loaded because the totals may have to be rebuilt
            // from them. The order's Supplier is loaded for the posting helper.
            var receptions = await db.PurchaseReceptions
                .Include(purchaseReception => purchaseReception.PurchaseOrder)
                .ThenInclude(o => o!.Supplier)
                .Include(purchaseReception => purchaseReception.Lines)
                .ThenInclude(l => l.PurchaseLine)
                .Where(purchaseReception => purchaseReception.DateReception >= startDateOnly
                                             && !postedReceptionIds.Contains(purchaseReception.Id))
                .OrderBy(purchaseReception => purchaseReception.DateReception)
                .ToListAsync();

            foreach (var reception in receptions)
            {
                try
                {
                    // A reception without a purchase order is skipped. The continue sits inside
                    // the try, so the skipped reception is neither counted nor logged.
                    if (reception.PurchaseOrder == null) continue;

                    // Totals come from the reception itself or, failing that, from its lines.
                    decimal totalHT, totalTVA, totalTTC;

                    // A positive stored TotalTTC is taken as the reception's totals, and HT, TVA
                    // and TTC are all used as stored. A zero or negative TotalTTC makes the code
                    // recompute all three.
                    if (reception.TotalTTC > 0)
                    {
                        (totalHT, totalTVA, totalTTC) = (reception.TotalHT, reception.TotalTVA, reception.TotalTTC);
                    }
                    else
                    {
                        // Each line with a PurchaseLine gives (quantity, unit cost excluding tax,
                        // VAT rate); lines without one are left out. Item1, Item2 and Item3 are
                        // read as HT, TVA and TTC, in that order.
                        var totals = SupplierDebtService.ComputeReceptionTotals(
                            reception.Lines.Where(l => l.PurchaseLine != null).Select(l => (l.Quantite, l.PurchaseLine!.CoutUnitaireHT, l.PurchaseLine.TauxTVA)));
                        (totalHT, totalTVA, totalTTC) = (totals.Item1, totals.Item2, totals.Item3);
                    }

                    // The order is passed separately, already checked non-null above.
                    JournalEntry? entry = await PostPurchaseReceptionEntryAsync(reception, reception.PurchaseOrder, totalHT, totalTVA, totalTTC, db, userId, "Reprise");
                    if (entry != null)
                    {
                        await db.SaveChangesAsync();
                        generatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation réception #{reception.Id}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // Cash movements are deduplicated by SourceId only.
            var postedCashMovementIds = await db.JournalEntries
                .Where(e => e.SourceType == "CashMovement")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Only movements whose own SourceType is null are taken; movements that carry a
            // SourceType are not posted by this section. Session is loaded for the reference.
            var cashMovements = await db.CashMovements
                .Include(cashMovement => cashMovement.Session)
                .Where(cashMovement => cashMovement.Date >= startDateOnly
                                       && cashMovement.SourceType == null
                                       && !postedCashMovementIds.Contains(cashMovement.Id))
                .OrderBy(cashMovement => cashMovement.Date)
                .ToListAsync();

            foreach (var cashMovement in cashMovements)
            {
                try
                {
                    // A movement with no session gets a reference made of "CS-" and its date as
                    // yyyyMMdd.
                    string sessionRef = cashMovement.Session?.Numero ?? $"CS-{cashMovement.Date:yyyyMMdd}";

                    // sessionRef is passed to the helper together with the movement.
                    JournalEntry? entry = await PostCashMovementEntryAsync(cashMovement, sessionRef, db, userId, "Reprise");
                    if (entry != null)
                    {
                        await db.SaveChangesAsync();
                        generatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation mouvement caisse #{cashMovement.Id}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === AVOIRS (CreditNote) ===
            var postedCreditNoteIds = await db.JournalEntries
                .Where(e => e.SourceType == "CreditNote")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Piece-based guard for credit notes, built as for sales: trimmed, case-insensitive,
            // and drawn only from entries without a SourceId.
            var postedCreditNotePieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "CreditNote" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Unlike sales, credit notes are not filtered by status; every one dated from the
            // start day that is not yet posted by id is a candidate.
            var creditNotes = await db.CreditNotes
                .Include(c => c.Sale)
                .Include(c => c.Customer)
                .Where(c => c.Date >= startDateOnly
                            && !postedCreditNoteIds.Contains(c.Id))
                .OrderBy(c => c.Date)
                .ToListAsync();

            // Blank numbers skip the piece check, as for sales.
            var toCatchUpAvoirs = creditNotes
                .Where(c => string.IsNullOrWhiteSpace(c.Numero) || !postedCreditNotePieces.Contains(c.Numero.Trim()))
                .ToList();

            foreach (var creditNote in toCatchUpAvoirs)
            {
                try
                {
                    // A credit note without a linked sale is skipped silently, with no log and no
                    // count.
                    if (creditNote.Sale != null)
                    {
                        // The credit note's Customer is passed as loaded and may be null.
                        JournalEntry? entry = await PostCreditNoteEntriesAsync(
                            creditNote, creditNote.Sale, creditNote.Customer, db, userId, "Reprise");
                        if (entry != null)
                        {
                            await db.SaveChangesAsync();
                            generatedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation avoir {creditNote.Numero}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === REMBOURSEMENTS (Refund) ===
            var postedRefundIds = await db.JournalEntries
                .Where(e => e.SourceType == "Refund")
                .Select(e => e.SourceId)
                .ToListAsync();

            // The credit note is included twice so that both its Sale and its Customer are loaded
            // in one query. Refunds with a zero or negative Montant are left out, and no piece
            // check is made for refunds.
            var refunds = await db.Refunds
                .Include(r => r.CreditNote)
                .ThenInclude(c => c!.Sale)
                .Include(r => r.CreditNote)
                .ThenInclude(c => c!.Customer)
                .Where(r => r.Date >= startDateOnly
                             && r.Montant > 0
                             && !postedRefundIds.Contains(r.Id))
                .OrderBy(r => r.Date)
                .ToListAsync();

            foreach (var refund in refunds)
            {
                try
                {
                    // The property pattern requires both a credit note and its sale; otherwise the
                    // refund is skipped without a log.
                    if (refund.CreditNote is { Sale: not null })
                    {
                        // The helper receives the refund, its credit note, that note's sale and
                        // that note's Customer, which may be null.
                        JournalEntry? entry = await PostRefundEntryAsync(
                            refund, refund.CreditNote, refund.CreditNote.Sale, refund.CreditNote.Customer,
                            db, userId, "Reprise");
                        if (entry != null)
                        {
                            await db.SaveChangesAsync();
                            generatedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation remboursement #{refund.Id}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === DÉPENSES (Expense) ===
            var postedExpenseIds = await db.JournalEntries
                .Where(e => e.SourceType == "Expense")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Piece-based guard for expenses, built as for sales.
            var postedExpensePieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "Expense" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Expenses are excluded only when Statut equals exactly "Annulee", written without an
            // accent, whereas sales compare against "Annulée".
            var expenses = await db.Expenses
                .Where(expense => expense.Date >= startDateOnly
                                  && expense.Statut != "Annulee"
                                  && !postedExpenseIds.Contains(expense.Id))
                .OrderBy(expense => expense.Date)
                .ToListAsync();

            // Blank numbers skip the piece check, as for sales.
            var toCatchUpExpenses = expenses
                .Where(expense => string.IsNullOrWhiteSpace(expense.Numero) || !postedExpensePieces.Contains(expense.Numero.Trim()))
                .ToList();

            foreach (var expense in toCatchUpExpenses)
            {
                try
                {
                    // No related entity is loaded for expenses; the helper gets only the expense
                    // itself.
                    var entry = await PostExpenseEntryAsync(expense, db, userId, "Reprise");
                    if (entry != null)
                    {
                        await db.SaveChangesAsync();
                        generatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation dépense {expense.Numero}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === RÈGLEMENTS FOURNISSEUR (SupplierPayment) ===
            var postedSupplierPaymentIds = await db.JournalEntries
                .Where(e => e.SourceType == "SupplierPayment")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Piece-based guard for supplier payments, built as for sales.
            var postedSupplierPaymentPieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "SupplierPayment" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Payments whose Mode is "CreditFournisseur" are never posted here.
            var supplierPayments = await db.SupplierPayments
                .Include(supplierPayment => supplierPayment.Supplier)
                .Where(supplierPayment => supplierPayment.Date >= startDateOnly
                                          && supplierPayment.Mode != "CreditFournisseur"
                                          && !postedSupplierPaymentIds.Contains(supplierPayment.Id))
                .OrderBy(supplierPayment => supplierPayment.Date)
                .ToListAsync();

            // Blank numbers skip the piece check, as for sales.
            var toCatchUpSupplierPayments = supplierPayments
                .Where(supplierPayment => string.IsNullOrWhiteSpace(supplierPayment.Numero) || !postedSupplierPaymentPieces.Contains(supplierPayment.Numero.Trim()))
                .ToList();

            foreach (var supplierPayment in toCatchUpSupplierPayments)
            {
                try
                {
                    // A payment with no loaded Supplier is skipped without a log.
                    if (supplierPayment.Supplier != null)
                    {
                        // The Supplier is passed as a separate argument, already checked non-null.
                        JournalEntry? entry = await PostSupplierPaymentEntryAsync(supplierPayment, supplierPayment.Supplier, db, userId, "Reprise");
                        if (entry != null)
                        {
                            await db.SaveChangesAsync();
                            generatedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation règlement fournisseur {supplierPayment.Numero}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === AVOIRS FOURNISSEUR (SupplierCreditNote) ===
            var postedSupplierCreditNoteIds = await db.JournalEntries
                .Where(e => e.SourceType == "SupplierCreditNote")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Piece-based guard for supplier credit notes, built as for sales.
            var postedSupplierCreditNotePieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "SupplierCreditNote" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Like customer credit notes, supplier credit notes are not filtered by status.
            var supplierCreditNotes = await db.SupplierCreditNotes
                .Include(c => c.Supplier)
                .Where(c => c.Date >= startDateOnly
                            && !postedSupplierCreditNoteIds.Contains(c.Id))
                .OrderBy(c => c.Date)
                .ToListAsync();

            // Blank numbers skip the piece check, as for sales.
            var toCatchUpSupplierCreditNotes = supplierCreditNotes
                .Where(c => string.IsNullOrWhiteSpace(c.Numero) || !postedSupplierCreditNotePieces.Contains(c.Numero.Trim()))
                .ToList();

            foreach (var creditNote in toCatchUpSupplierCreditNotes)
            {
                try
                {
                    // A credit note with no loaded Supplier is skipped without a log.
                    if (creditNote.Supplier != null)
                    {
                        // The Supplier is passed as a separate argument, already checked non-null.
                        JournalEntry? entry = await PostSupplierCreditNoteEntryAsync(creditNote, creditNote.Supplier, db, userId, "Reprise");
                        if (entry != null)
                        {
                            await db.SaveChangesAsync();
                            generatedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation avoir fournisseur {creditNote.Numero}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // === REMBOURSEMENTS REÇUS (SupplierRefundReceived) ===
            var postedSupplierRefundIds = await db.JournalEntries
                .Where(e => e.SourceType == "SupplierRefund")
                .Select(e => e.SourceId)
                .ToListAsync();

            // Piece-based guard for received refunds, matched under SourceType "SupplierRefund",
            // the same value used for the id guard above.
            var postedSupplierRefundPieces = (await db.JournalEntries
                .AsNoTracking()
                .Where(e => e.SourceType == "SupplierRefund" && e.SourceId == null && e.Piece != "")
                .Select(e => e.Piece)
                .ToListAsync())
                .Select(p => p.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Received refunds are not filtered on amount, unlike customer payments and refunds.
            var supplierRefundsReceived = await db.SupplierRefundsReceived
                .Include(supplierRefundReceived => supplierRefundReceived.Supplier)
                .Where(supplierRefundReceived => supplierRefundReceived.Date >= startDateOnly
                                                 && !postedSupplierRefundIds.Contains(supplierRefundReceived.Id))
                .OrderBy(supplierRefundReceived => supplierRefundReceived.Date)
                .ToListAsync();

            // Blank numbers skip the piece check, as for sales.
            var toCatchUpSupplierRefunds = supplierRefundsReceived
                .Where(supplierRefundReceived => string.IsNullOrWhiteSpace(supplierRefundReceived.Numero)
                    || !postedSupplierRefundPieces.Contains(supplierRefundReceived.Numero.Trim()))
                .ToList();

            foreach (var supplierRefundReceived in toCatchUpSupplierRefunds)
            {
                try
                {
                    // A refund with no loaded Supplier is skipped without a log.
                    if (supplierRefundReceived.Supplier != null)
                    {
                        // The Supplier is passed as a separate argument, already checked non-null.
                        JournalEntry? entry = await PostSupplierRefundEntryAsync(supplierRefundReceived, supplierRefundReceived.Supplier, db, userId, "Reprise");
                        if (entry != null)
                        {
                            await db.SaveChangesAsync();
                            generatedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged, and the cleanup below works as in the sales section.
                    LoggerService.Log("COMPTA_CATCHUP", $"Erreur comptabilisation remboursement fournisseur {supplierRefundReceived.Numero}: {ex.Message}");
                    foreach (var entry in db.ChangeTracker.Entries<JournalEntry>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }
            }

            // One summary line for the whole run, giving the start day as dd/MM/yyyy, the number
            // of documents posted and the user id.
            LoggerService.Log("COMPTA", $"Reprise de l'existant effectuée à partir du {startDateOnly:dd/MM/yyyy} : {generatedCount} écritures générées par #{userId}.");

            // The finally block still runs after this return, so an owned context is disposed
            // before the caller gets the count.
            return generatedCount;
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-document handlers, such as a failing lookup
            // query. Entries already saved for earlier documents stay in the database.
            originalException = ex;
        }
        finally
        {
            if (ownsConnection)
            {
                // Disposal happens before any rethrow, so an owned context is released on both the
                // success and the failure path.
                await db.DisposeAsync();
            }
        }

        if (originalException != null)
        {
            // Capture(...).Throw() rethrows the held exception with its original stack trace, not
            // one starting here.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(originalException).Throw();
        }

        // The successful path returns inside the try and the failing path throws above; this final
        // return gives the method a value on every path.
        return generatedCount;
    }

}
