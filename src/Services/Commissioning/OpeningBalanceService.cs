using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Consultation et imputation des encaissements portant sur les créances d'ouverture
/// (soldes clients repris lors de la mise en service, <see cref="OpeningBalanceItem"/>, type
/// &laquo;&nbsp;Client&nbsp;&raquo;). Cette couche est bâtie exclusivement sur les règlements existants :
/// un encaissement issu d'une créance d'ouverture porte la colonne
/// <see cref="Payment.OpeningBalanceItemId"/> et s'appuie sur les caisses, les comptes de
/// trésorerie et la comptabilité comme une vente ordinaire.
/// </summary>
/// <remarks>
/// <para>
/// Une créance d'ouverture se traite comme une vente : son solde restant
/// est <c>MontantTTC - somme des paiements liés</c>. Les états SQL (<see cref="ReceivablesSql"/>)
/// bornent ce reste à zéro et requièrent une mise en service validée à la date du calcul.
/// </para>
/// <para>
/// Aucun montant négatif, aucune suppression de règlement : tout règlement est journalisé
/// (<see cref="LoggerService"/>) et rattaché à la session de caisse active s'il y en a une.
/// </para>
/// </remarks>
public static class OpeningBalanceService
{
    /// <summary>SQL des créances d'ouverture clients validées, à condition qu'une mise en service
    /// validée soit datée d'au plus <c>@asOf</c>, avec le reste dû (montant moins les paiements
    /// imputés jusqu'à <c>@asOf</c>) borné à zéro. Paramètre : <c>@asOf</c>.</summary>
    public const string ReceivablesSql = @"
        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente,
               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero,
               MAX(0, CAST(ob.MontantTTC AS REAL)
                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm
                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste
        FROM OpeningBalanceItems ob
        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)";

    /// <summary>
    /// Créances d'ouverture clients validées, paiements imputés compris. Filtres : un client
    /// (<c>customerId</c>) et/ou les seules créances non soldées (<c>openOnly</c>).
    /// </summary>
    public static async Task<List<OpeningReceivable>> GetReceivablesAsync(AppDbContext db,
        int? customerId = null, bool openOnly = true)
    {
        // Ordered by document date, then Id, so the order is stable when several debts share a
        // date.
        var items = await db.OpeningBalanceItems.AsNoTracking()
            .Where(i => i.Type == "Client"
                        && i.Statut == "Valide"
                        && (customerId == null || i.TiersId == customerId))
            .OrderBy(i => i.DatePiece).ThenBy(i => i.Id)
            .ToListAsync();
        // With no debts, the payment query is skipped and an empty list is returned.
        if (items.Count == 0)
            return [];

        // paiements de ces créances, lus en une requête (pas de N+1) puis cumulés par créance
        var ids = items.Select(i => i.Id).ToList();
        // Payments for all listed debts are read in one query and summed per debt in memory. A
        // debt with no payment is missing from the dictionary and counts as 0.
        var paid = (await db.Payments.AsNoTracking()
                .Where(p => p.OpeningBalanceItemId != null && ids.Contains(p.OpeningBalanceItemId.Value))
                .Select(p => new { p.OpeningBalanceItemId, p.Montant })
                .ToListAsync())
            .GroupBy(p => p.OpeningBalanceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));

        var list = items.Select(i => new OpeningReceivable
        {
            ItemId = i.Id,
            CustomerId = i.TiersId,
            Reference = i.ReferenceDisplay,
            DatePiece = i.DatePiece,
            Montant = i.MontantTTC,
            Paye = paid.TryGetValue(i.Id, out var p) ? p : 0m
        });
        // The Reste > 0 filter is applied after the sums are built. With openOnly true, a debt
        // paid exactly in full drops out of the list.
        return (openOnly ? list.Where(r => r.Reste > 0m) : list).ToList();
    }

    /// <summary>Encours des créances d'ouverture clients non soldées, par client.</summary>
    public static async Task<Dictionary<int, decimal>> GetReceivableTotalsAsync(AppDbContext db) =>
        (await GetReceivablesAsync(db)).GroupBy(r => r.CustomerId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Reste));

    /// <summary>Encours restant d'un client au titre des créances d'ouverture validées.</summary>
    public static async Task<decimal> GetCustomerOutstandingAsync(AppDbContext db, int customerId) =>
        (await GetReceivablesAsync(db, customerId)).Sum(r => r.Reste);

    /// <summary>
    /// Synchrone : créances d'ouverture clients validées (paiements imputés
    /// compris), pour les vues qui ne sont pas asynchrones. <paramref name="customerId"/> /
    /// <paramref name="openOnly"/> : mêmes filtres que la variante asynchrone.
    /// </summary>
    public static List<OpeningReceivable> GetReceivables(AppDbContext db, int? customerId = null,
        bool openOnly = true)
    {
        // Synchronous copy of GetReceivablesAsync. The filters, order and calculation must stay
        // the same as the asynchronous version so both kinds of view show the same figures.
        var items = db.OpeningBalanceItems.AsNoTracking()
            .Where(i => i.Type == "Client"
                        && i.Statut == "Valide"
                        && (customerId == null || i.TiersId == customerId))
            .OrderBy(i => i.DatePiece).ThenBy(i => i.Id).ToList();
        if (items.Count == 0) return [];
        var ids = items.Select(i => i.Id).ToList();
        // Same single payment query as the asynchronous variant, grouped by debt in memory.
        var paid = db.Payments.AsNoTracking()
            .Where(p => p.OpeningBalanceItemId != null && ids.Contains(p.OpeningBalanceItemId.Value))
            .Select(p => new { p.OpeningBalanceItemId, p.Montant })
            .ToList().GroupBy(p => p.OpeningBalanceItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));
        var list = items.Select(i => new OpeningReceivable
        {
            ItemId = i.Id, CustomerId = i.TiersId, Reference = i.ReferenceDisplay,
            DatePiece = i.DatePiece, Montant = i.MontantTTC,
            Paye = paid.TryGetValue(i.Id, out var p) ? p : 0m
        });
        return (openOnly ? list.Where(r => r.Reste > 0m) : list).ToList();
    }

    /// <summary>
    /// Imputation d'un encaissement sur une créance d'ouverture. Intégré au flux
    /// transactionnel des règlements : droit d'encaissement requis, montant entier positif
    /// ≤ reste dû, rattachement automatique à la session de caisse active, compte de
    /// trésorerie facultatif. Ni montant négatif, ni suppression, ni perte d'historique.
    /// Journalisé.
    /// </summary>
    public static async Task<Payment> RegisterCustomerPaymentAsync(AppDbContext db, User user,
        int itemId, decimal montant, string mode, string? reference, DateTime date,
        string? notes = null, int? treasuryAccountId = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The payment right is checked before any database access.
        if (!user.CanEncaisserReglements)
            throw new UnauthorizedAccessException(
                "Accès refusé : votre profil ne vous autorise pas à encaisser des règlements.");
        // Rejects zero, negatives and any fraction, so 1500.5 fails while 1500 passes. This is
        // what keeps amounts in whole currency units.
        if (montant <= 0 || montant != decimal.Round(montant))
            throw new InvalidOperationException(
                $"Le montant encaissé doit être un nombre entier positif de {AppConfig.Currency}.");

        // Join the caller's transaction when one is open, and commit or roll back only a
        // transaction opened here. The payment, the cash-session figure, the ledger entry and the
        // outbox record then succeed or fail together.
        await using var ownTransaction = db.Database.CurrentTransaction == null
            ? await db.Database.BeginTransactionAsync() : null;
        try
        {
            var item = await db.OpeningBalanceItems.FirstOrDefaultAsync(i => i.Id == itemId
                    && i.Type == "Client")
                ?? throw new InvalidOperationException("Cette créance d'ouverture est introuvable.");
            // A debt that exists but has not been validated cannot take a payment.
            if (item.Statut != "Valide")
                throw new InvalidOperationException(
                    "Cette créance d'ouverture n'est pas encore validée : la mise en service n'est pas terminée.");

            // The customer is loaded because the accounting entry and the log both use it.
            var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == item.TiersId)
                ?? throw new InvalidOperationException(
                    "Le client de cette créance d'ouverture est introuvable.");

            // The sum is recomputed inside the transaction, so it includes payments already made
            // in the same transaction. No date filter applies, unlike ReceivablesSql, which counts
            // only payments up to @asOf.
            var paid = await db.Payments.Where(p => p.OpeningBalanceItemId == item.Id)
                .Select(p => p.Montant).ToListAsync();
            // Example: MontantTTC 50000 with payments 20000 and 10000 gives reste 20000. A payment
            // of 20001 is refused, and 20000 settles the debt.
            var reste = item.MontantTTC - paid.Sum();
            if (montant > reste)
                throw new InvalidOperationException(
                    $"Le montant ({AppConfig.FormatAmount(montant)}) dépasse le reste dû de {item.ReferenceDisplay} ({AppConfig.FormatAmount(Math.Max(0m, reste))}).");

            // une créance d'ouverture est comparable à une vente : elle s'inscrit dans
            // l'exercice ouvert de la date de règlement.
            await AccountingService.EnsureOpenFiscalYearAsync(date, db);
            // caisse physique : session active résolue automatiquement. Compte de trésorerie :
            // moyen de paiement indépendant, pas de session requise. Caisse et compte ne se
            // substituent pas ; les deux peuvent coexister.
            var openSession = await CashRegisterService.ResolveActiveSessionAsync(db);

            // SaleId stays null. OpeningBalanceItemId alone links this payment to the opening
            // debt.
            var payment = new Payment
            {
                SaleId = null,
                OpeningBalanceItemId = item.Id,
                Mode = mode,
                Montant = montant,
                Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
                Date = date,
                UserId = user.Id,
                CashSessionId = openSession?.Id,
                TreasuryAccountId = treasuryAccountId,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            };
            db.Payments.Add(payment);
            // The first save gives the payment its Id. Both the expected-cash computation and the
            // cloud payload built from [payment.Id] depend on that Id.
            await db.SaveChangesAsync();

            if (openSession != null)
            {
                // The expected cash is recomputed after the payment is saved, so the session total
                // includes this payment.
                openSession.EspecesAttendues = CashRegisterService.ComputeExpectedCash(openSession.Id, db);
                await db.SaveChangesAsync();
            }

            // The ledger entry is posted only after the payment exists and is attached to the
            // customer. Its label carries the opening reference so it can be traced.
            await AccountingService.PostPaymentEntryAsync(payment, customer,
                $"Ouverture {item.ReferenceDisplay}", db, user.Id, "Paiement");
            await db.SaveChangesAsync();
            // The outbox record is written in the same transaction, so a rollback also discards
            // the sync event.
            await Cloud.CloudOutbox.RecordAsync(db, "customer_payment.received",
                () => Cloud.CloudPayloads.CustomerPaymentAsync(db, [payment.Id]), date);

            if (ownTransaction != null)
            {
                await ownTransaction.CommitAsync();
                // Listeners are notified only after this method's own commit. When the caller owns
                // the transaction, no notification is sent here.
                if (openSession != null)
                    CashRegisterService.NotifySessionChanged();
            }
            // Logging runs after the commit, so a failed payment is never logged as received.
            LoggerService.Log("REGLEMENTS",
                $"Encaissement de {AppConfig.FormatAmount(montant)} ({mode}) sur la créance d'ouverture {item.ReferenceDisplay} du client #{customer.Id} ({customer.Nom}) par {user.Nom}");
            return payment;
        }
        catch
        {
            // Rolls back only a transaction this method opened. A caller's transaction is left for
            // the caller to handle, and the exception is rethrown either way.
            if (ownTransaction != null)
                await ownTransaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>Total des créances d'ouverture clients validées (montants TTC, paiements non déduits).</summary>
    public static async Task<decimal> TotalOpeningReceivablesAsync(AppDbContext db) =>
        (await db.OpeningBalanceItems.AsNoTracking()
            .Where(i => i.Type == "Client" && i.Statut == "Valide")
            .Select(i => i.MontantTTC)
            .ToListAsync()).Sum();

    /// <summary>Encours d'ouverture côté fournisseur (dettes reprises validées) : total en lecture seule.</summary>
    public static async Task<decimal> TotalOpeningPayablesAsync(AppDbContext db) =>
        (await db.OpeningBalanceItems.AsNoTracking()
            .Where(i => i.Type == "Fournisseur" && i.Statut == "Valide")
            .Select(i => i.MontantTTC)
            .ToListAsync()).Sum();
}
