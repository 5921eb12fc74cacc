/*
 * Records customer receipts against sale invoices and opening-balance receivables inside one
 * database transaction, and exposes the balance projection used to check each invoice.
 * RegisterAsync first checks the user and the allocations. For each invoice allocation it loads
 * the sale, caps the amount with ComputeEffectiveRemaining, adds a Payment, and updates the sale's
 * MontantPaye and Statut together with its matching sales document. Opening-balance allocations
 * are passed to OpeningBalanceService instead. After saving, it recomputes the active cash
 * session's expected cash, posts one accounting entry per payment and queues a cloud outbox
 * record, then commits and notifies the cash register.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Règlement centralisé d'une créance client (facture de vente impayée).
/// Centralise les deux chemins UI (fiche client + encaissement global)
/// pour éviter la duplication et garantir la cohérence financière :
/// écriture comptable, validation du montant, matérialisation persistée
/// du Statut ET de MontantPaye.
/// </summary>
public static class CustomerPaymentService
{
    /// <summary>
    /// Projection du solde effectivement dû d'une facture de vente,
    /// corrigée contre la source de vérité absolue (Σ Montant) pour
    /// refléter tout enregistrement Payment unitaire qui n'aurait pas
    /// encore cascadé sur MontantPaye.
    /// </summary>
    public static (decimal MontantPaye, decimal TotalRefunds, decimal EffectiveRemaining) ComputeEffectiveRemaining(Sale sale)
    {
        // A null Payments collection counts as zero paid.
        decimal actualPaid = sale.Payments?.Sum(p => p.Montant) ?? 0;
        // Takes the larger of the stored MontantPaye and the summed payments, so a payment that is
        // not yet reflected in MontantPaye still counts, and a stored value higher than the loaded
        // payments is kept.
        decimal montantPaye = Math.Max(sale.MontantPaye, actualPaid);
        // Paid amount net of refunds, floored at zero. For example, 500 paid with 100 refunded
        // gives 400.
        decimal totalRefunds = Math.Max(0, montantPaye - sale.TotalRemboursementsTTC);
        // Continuing the example, a net invoice of 1000 leaves 600. An overpaid invoice yields 0
        // rather than a negative balance.
        decimal remaining = Math.Max(0, sale.NetFactureTTC - totalRefunds);
        return (montantPaye, totalRefunds, remaining);
    }
    /// <summary>
    /// Enregistre un encaissement réparti sur une ou plusieurs factures
    /// (paiement partiel ou total).
    /// </summary>
    /// <param name="existingDb">Si non null, cet appel participe à la
    /// transaction du contexte appelant au lieu d'en ouvrir une nouvelle.</param>
    public static async Task<List<PaymentAllocatedSaleItem>> RegisterAsync(Customer customer, IReadOnlyList<CustomerPaymentAllocation> allocations, string mode, string reference, string notes, DateTime date, User user, AppDbContext? existingDb = null, int? treasuryAccountId = null)
    {
        // The null test comes first so the property checks never run on a null user.
        if (user == null || !user.Actif || !user.CanEncaisserReglements)
            throw new UnauthorizedAccessException("Vous n'avez pas le droit d'encaisser un règlement client (administrateur, comptable, ou vendeur si l'option est activée dans les paramètres).");
        // Zero or negative allocations are silently dropped. The call fails only if nothing
        // positive remains.
        var validAllocations = allocations.Where(a => a.Montant > 0).ToList();
        if (validAllocations.Count == 0)
            throw new InvalidOperationException("Aucun montant positif à encaisser.");

        // Only invoice allocations are grouped by SaleId. Opening allocations are checked
        // separately below, since their SaleId is not used.
        var duplicate = validAllocations.Where(a => a.OpeningItemId == null).GroupBy(a => a.SaleId).FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
            throw new InvalidOperationException("Une même facture ne peut pas être réglée deux fois dans le même encaissement.");
        var duplicateOpening = validAllocations.Where(a => a.OpeningItemId != null).GroupBy(a => a.OpeningItemId!.Value).FirstOrDefault(g => g.Count() > 1);
        if (duplicateOpening != null)
            throw new InvalidOperationException("Une même créance d'ouverture ne peut pas être réglée deux fois dans le même encaissement.");

        // The context is disposed in the finally block only when it was created here; a caller's
        // context is left open.
        AppDbContext db = existingDb ?? new AppDbContext();
        var ownsContext = existingDb == null;

        try
        {
            // Every write below becomes permanent only through CommitAsync at the end. An
            // exception thrown before that point skips the commit.
            await using var transaction = await db.Database.BeginNestableTransactionAsync();

            // Un règlement est rattaché à la session de caisse active.
            AccountingService.AssertDateNotLocked(date, db);
            // The date checks run before any entity is added, so a locked date or closed fiscal
            // year writes nothing.
            await AccountingService.EnsureOpenFiscalYearAsync(date, db);
            // The session may be null. Payments then get no CashSessionId, and the expected-cash
            // refresh and the notification are skipped.
            var session = await CashRegisterService.ResolveActiveSessionAsync(db, null);
            List<PaymentAllocatedSaleItem> allocatedSales = new();
            // (Payment, SaleNumero) : on porte le numéro de la facture associée
            // pour l'écriture comptable avec la référence métier correcte.
            var createdPayments = new List<(Payment Payment, string SaleNumero)>();

            foreach (var item in validAllocations)
            {
                // For opening receivables, the result row uses SaleId 0 and derives ResteApres
                // from the caller-supplied ResteAPayer, not from database values.
                if (item.OpeningItemId is int openingId)
                {
                    var paymentOpening = await Mon_Gestionnaire_Pro.Services.Commissioning.OpeningBalanceService.RegisterCustomerPaymentAsync(
                        db, user, openingId, item.Montant, mode, reference, date, notes, treasuryAccountId);
                    allocatedSales.Add(new PaymentAllocatedSaleItem
                    {
                        SaleId = 0,
                        SaleNumero = item.Numero,
                        DateVente = item.DateVente,
                        MontantTotal = item.TotalTTC,
                        MontantAffecte = item.Montant,
                        ResteApres = Math.Max(0, item.ResteAPayer - item.Montant)
                    });
                    continue;
                }

                // Payments must be loaded here, because ComputeEffectiveRemaining sums them.
                var sale = await db.Sales
                    .Include(s => s.Payments)
                    .Include(s => s.CreditNotes).ThenInclude(cn => cn.Refunds)
                    .FirstOrDefaultAsync(s => s.Id == item.SaleId);
                if (sale == null)
                    throw new InvalidOperationException($"La facture #{item.SaleId} est introuvable.");
                // The ownership check is skipped when the sale has no customer, or when the given
                // customer is null or not yet saved (Id ≤ 0).
                if (sale.CustomerId.HasValue && customer != null && customer.Id > 0 && sale.CustomerId.Value != customer.Id)
                    throw new InvalidOperationException($"La facture {sale.NumeroDisplay} n'appartient pas au client sélectionné.");
                if (sale.Statut == "Annulée")
                    throw new InvalidOperationException($"La facture {sale.NumeroDisplay} est annulée et ne peut pas être encaissée.");
                if (sale.Statut == "Brouillon")
                    throw new InvalidOperationException($"La facture {sale.NumeroDisplay} est encore en brouillon et doit être validée avant encaissement.");

                var projection = CustomerPaymentService.ComputeEffectiveRemaining(sale);
                var montantPaye = projection.MontantPaye;
                var reste = projection.EffectiveRemaining;
                // Any remainder of a thousandth or less counts as fully settled.
                if (reste <= 0.0009m)
                    throw new InvalidOperationException($"La facture {sale.NumeroDisplay} est déjà entièrement réglée (reste à payer : 0 {AppConfig.Currency}).");
                // Allows one hundredth of overshoot for rounding. With 600 remaining, 600.01 is
                // accepted and 600.02 is rejected.
                if (item.Montant > reste + 0.01m)
                    throw new InvalidOperationException($"Le montant affecté ({item.Montant:N0} {AppConfig.Currency}) dépasse le reste à payer ({reste:N0} {AppConfig.Currency}) de la facture {sale.NumeroDisplay}.");

                var payment = new Payment
                {
                    SaleId = sale.Id,
                    Mode = mode, Montant = item.Montant,
                    Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
                    Date = date, UserId = user?.Id, CashSessionId = session?.Id,
                    TreasuryAccountId = treasuryAccountId,
                    Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
                };
                db.Payments.Add(payment);
                createdPayments!.Add((payment, sale.Numero));
                // The new total builds on the projected amount, not the stored field. A stored 400
                // with 450 in payments plus 100 now gives 550.
                sale.MontantPaye = montantPaye + item.Montant;
                var resteApres = Math.Max(0, reste - item.Montant);
                // Uses the same tolerance as the fully-settled check above, so a remainder of
                // 0.0009 or less becomes "Payée".
                sale.Statut = resteApres <= 0.0009m ? "Payée" : "Partiellement payée";
                if (!string.IsNullOrWhiteSpace(sale.Numero))
                {
                    // The invoice's sales document is matched by number and type. If there is
                    // none, only the sale's status changes.
                    var document = await db.SalesDocuments
                        .FirstOrDefaultAsync(d => d.Numero == sale.Numero && d.TypeDocument == "Facture de vente");
                    if (document != null)
                    {
                        document.Statut = sale.Statut;
                        document.DerniereModification = DateTime.Now;
                    }
                }
                allocatedSales.Add(new PaymentAllocatedSaleItem
                {
                    SaleId = sale.Id,
                    SaleNumero = sale.NumeroDisplay,
                    DateVente = sale.DateVente,
                    MontantTotal = sale.Total,
                    MontantAffecte = item.Montant,
                    ResteApres = resteApres
                });
            }

            // This save gives the new payments their database Ids, which the accounting entries
            // and outbox payload below depend on.
            await db.SaveChangesAsync();
            if (session != null && createdPayments.Count > 0)
            {
                // Recomputed only after the save, so it runs once the new payments have been
                // written through this context.
                session.EspecesAttendues = CashRegisterService.ComputeExpectedCash(session.Id, db);
                await db.SaveChangesAsync();
            }

            // Écriture comptable de chaque règlement créé.
            foreach (var item in createdPayments!)
                await AccountingService.PostPaymentEntryAsync(item.Payment, customer, item.SaleNumero ?? "FAC-INCONNU", db, user?.Id);

            // Persists the accounting entries before the outbox record and the commit.
            await db.SaveChangesAsync();

            // Sync cloud : les règlements créés sont mis en file d'envoi
            // dans la même transaction.
            if (createdPayments.Count > 0)
            {
                // The payload is built lazily from these Ids inside the same transaction.
                var paymentIds = createdPayments.Select(p => p.Payment.Id).ToList();
                await CloudOutbox.RecordAsync(db, "customer_payment.received",
                    () => CloudPayloads.CustomerPaymentAsync(db, paymentIds),
                    aggregateDate: date);
            }
            // The notification comes after the commit, so listeners are told only about committed
            // payments.
            await transaction.CommitAsync();

            // Signale le changement de la session de caisse après le commit.
            if (session != null && allocatedSales.Count > 0)
                CashRegisterService.NotifySessionChanged();

            // Holds one row per positive allocation, in input order, covering both invoices and
            // opening receivables.
            return allocatedSales;
        }
        finally
        {
            // Runs even on failure, but only for a context this method created.
            if (ownsContext) await db.DisposeAsync();
        }
    }
}
