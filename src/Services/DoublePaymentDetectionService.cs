/*
 * Finds customer and supplier overpayments and rebuilds the stored used or imputed amounts on
 * customer vouchers and supplier credit notes, reporting credits consumed beyond their value.
 * Customer overpayments come from one raw SQLite query, and supplier overpayments from debts whose
 * remaining balance is negative. The two recompute methods change entities only when a value
 * differs, and they persist only when save is true. BuildReportAsync runs both recomputes first,
 * then both overpayment queries, and gathers everything into one report. The Tolerance constant of
 * 1 is the shared threshold below which differences are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;
public static class DoublePaymentDetectionService
{
    /// <summary>
    /// Excess is max(0, paid minus refunds) minus max(0, total plus commercial rounding minus
    /// credit notes). For example, paid 120 with refunds of 10 gives 110, and total 100 with credit
    /// notes of 5 gives 95, so the excess of 15 is above the tolerance and is reported. Cancelled
    /// and draft sales are skipped, as are sales with nothing paid.
    /// </summary>
    public static async Task<List<CustomerOverpayment>> GetCustomerOverpaymentsAsync(
        AppDbContext db, int? customerId = null)
    {
        // SQL direct : aucun chargement des ventes/paiements en mémoire.
        const string sql = @"
        SELECT x.SaleId AS SaleId, x.Numero AS Numero, x.CustomerId AS CustomerId, x.Client AS Client, x.Excedent AS Excedent FROM (
            SELECT s.Id AS SaleId, COALESCE(s.Numero, '') AS Numero, s.CustomerId AS CustomerId,
                   COALESCE(c.Nom, s.NomClient, 'Client comptant') AS Client,
                   MAX(0, CAST(s.MontantPaye AS REAL) - COALESCE(r.Rembourse, 0))
                 - MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) - COALESCE(a.Avoirs, 0)) AS Excedent
            FROM Sales s
            LEFT JOIN Customers c ON c.Id = s.CustomerId
            LEFT JOIN (SELECT SaleId, SUM(CAST(TotalTTC AS REAL)) AS Avoirs FROM CreditNotes GROUP BY SaleId) a ON a.SaleId = s.Id
            LEFT JOIN (SELECT cn.SaleId AS SaleId, SUM(CAST(rf.Montant AS REAL)) AS Rembourse FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId GROUP BY cn.SaleId) r ON r.SaleId = s.Id
            WHERE s.Statut <> 'Annulée' AND s.Statut <> 'Brouillon' AND CAST(s.MontantPaye AS REAL) > 0
        ) x
        WHERE x.Excedent > @tol";

        // SQLite renvoie le montant en Real : on filtre par client côté C#.
        var rows = await db.Database
            .SqlQueryRaw<CustomerOverpaymentRow>(sql, new SqliteParameter("@tol", (double)Tolerance))
            .ToListAsync();

        // The customer filter runs in memory after every row is fetched, so rows with a null
        // CustomerId appear only when no filter is given. Excess is rounded to two decimals and
        // the largest comes first.
        return rows
            .Where(r => !customerId.HasValue || r.CustomerId == customerId)
            .Select(r => new CustomerOverpayment(
                r.SaleId, r.Numero, r.CustomerId, r.Client, Math.Round((decimal)r.Excedent, 2)))
            .OrderByDescending(r => r.Excedent)
            .ToList();
    }

    /// <summary>
    /// Property names must match the SQL column aliases for SqlQueryRaw to map the rows.
    /// </summary>
    private sealed class CustomerOverpaymentRow
    {
        public int SaleId { get; set; }
        public string Numero { get; set; } = string.Empty;
        public int? CustomerId { get; set; }
        public string Client { get; set; } = string.Empty;
        /// <summary>
        /// This is a double because the query yields a REAL, and it is converted to decimal only
        /// after being read.
        /// </summary>
        public double Excedent { get; set; }
    }

    /// <summary>
    /// Returns 0 when the customer has no sale above the tolerance.
    /// </summary>
    public static async Task<decimal> GetCustomerCreditAsync(AppDbContext db, int customerId)
        => (await GetCustomerOverpaymentsAsync(db, customerId)).Sum(o => o.Excedent);

    // === Fournisseurs ===

    public static async Task<List<SupplierOverpayment>> GetSupplierOverpaymentsAsync(
        AppDbContext db, int? supplierId = null)
    {
        // Only debts with a balance strictly below -1 count, which means the supplier was paid
        // more than the debt.
        var rows = await db.SupplierDebts.AsNoTracking()
            .Where(d => d.Reste < -1 && (supplierId == null || d.SupplierId == supplierId))
            .ToListAsync();
        // Reported excess is the negated balance, so a Reste of -25 becomes 25.
        return rows
            .Select(d => new SupplierOverpayment(
                d.SupplierId, d.SupplierName, d.Piece, -d.Reste))
            .OrderByDescending(r => r.Excedent)
            .ToList();
    }

    /// <summary>
    /// Sums every overpaid debt of one supplier and returns 0 when there is none.
    /// </summary>
    public static async Task<decimal> GetSupplierOverpaidAsync(AppDbContext db, int supplierId)
        => (await GetSupplierOverpaymentsAsync(db, supplierId)).Sum(o => o.Excedent);

    /// <summary>
    /// Trop-perçus fournisseurs agrégés par fournisseur.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> GetSupplierOverpaidTotalsAsync(AppDbContext db)
        => (await GetSupplierOverpaymentsAsync(db))
            .Where(o => o.SupplierId.HasValue)
            .GroupBy(o => o.SupplierId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Excedent));

    /// <summary>Régénère les bons d'achat de TOUS les clients.</summary>
    public static async Task<List<CreditOverconsumption>> RecomputeCustomerVouchersAsync(
        AppDbContext db, CancellationToken ct = default, bool save = true)
    {
        // Uniquement les paiements qui ciblent un avoir.
        var stats = await db.Payments.AsNoTracking()
            .Where(p => p.CreditNoteId != null)
            .Select(p => new { CreditNoteId = p.CreditNoteId, p.Montant })
            .ToListAsync(ct);
        // Sums all payments aimed at each credit note. A note with no payments but a stored used
        // amount is loaded too and reset to zero.
        var latest = stats.GroupBy(p => p.CreditNoteId!.Value)
                          .ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));

        // The list collects vouchers whose recomputed used amount exceeds their real available
        // value by more than the tolerance.
        var result = new List<CreditOverconsumption>();
        // No voucher payments and no stored used amount means nothing to recompute and an empty report.
        if (latest.Count == 0 && !await db.CreditNotes.AnyAsync(c => c.MontantUtilise != 0m, ct)) return result;

        // Uniquement les NC concernées : on ne matérialise pas une table
        // entière de bons d'achat pour n'en récupérer que quelques-uns.
        var ids = latest.Keys.ToList();
        // Notes that have voucher payments are loaded along with notes whose stored used amount is
        // non-zero, so stale values can be reset. Customer and Sale are included to feed the
        // display fields.
        var ncQuery = db.CreditNotes
            .Include(c => c.Customer)
            .Include(c => c.Sale)
            .Where(c => ids.Contains(c.Id) || c.MontantUtilise != 0m);
        // Without save, the notes are untracked, so the changes below only feed the report.
        var ncs = await (save ? ncQuery : ncQuery.AsNoTracking()).ToListAsync(ct);
        var touch = false;
        foreach (var nc in ncs)
        {
            var utilise = latest.GetValueOrDefault(nc.Id);
            if (nc.MontantUtilise != utilise) { nc.MontantUtilise = utilise; touch = true; }
            // Available value is the total minus the imputed remainder minus refunds. With a total
            // of 100, an imputed remainder of 20 and refunds of 30, the available value is 50.
            // Used vouchers of 55 exceed it by 5, which is reported.
            var reel = nc.TotalTTC - nc.MontantImputeReste - nc.MontantRembourse;
            if (utilise - reel > Tolerance)
                result.Add(new CreditOverconsumption(
                    "Bon d'achat client", nc.NumeroDisplay, nc.ClientAffiche,
                    Math.Round(utilise - reel, 2)));
        }
        // The database is written only when some used amount actually changed.
        if (touch && save) await db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>
    /// Régénère les crédits fournisseurs de TOUS les fournisseurs.
    /// Le report FIFO est reconstitué complètement, car l'ordre des
    /// règlements et des virements conditionne la part imputée qui réduit
    /// la dette fournisseur.
    /// </summary>
    public static async Task<List<CreditOverconsumption>> RecomputeSupplierCreditsAsync(
        AppDbContext db, CancellationToken ct = default, bool save = true)
    {
        var result = new List<CreditOverconsumption>();

        var creditsQuery = db.SupplierCreditNotes
            .Include(n => n.Allocations)
            .Include(n => n.Supplier);
        var credits = await (save ? creditsQuery : creditsQuery.AsNoTracking()).ToListAsync(ct);
        // When there are no supplier credit notes, the method returns an empty report and stores
        // nothing.
        if (credits.Count == 0) return result;

        var supplierIds = credits.Select(n => n.SupplierId).Distinct().ToList();
        // Uniquement les fournisseurs concernés (idem clients, voir ci-dessus).
        var payments = await db.SupplierPayments
            .AsNoTracking()
            .Where(p => p.Mode == "CreditFournisseur" && supplierIds.Contains(p.SupplierId))
            .Select(p => new { p.SupplierId, p.Date, p.Id, p.Montant })
            .ToListAsync(ct);
        var refunds = await db.SupplierRefundsReceived
            .AsNoTracking()
            .Where(r => supplierIds.Contains(r.SupplierId))
            .Select(r => new { r.SupplierId, r.Date, r.Id, r.Montant })
            .ToListAsync(ct);

        var touch = false;
        foreach (var group in credits.GroupBy(n => n.SupplierId))
        {
            // FIFO order sorts each supplier's credit notes oldest first, with Id breaking ties.
            var list = group.OrderBy(n => n.Date).ThenBy(n => n.Id).ToList();
            // Remaining credit starts as the total minus the existing allocations, never below 0.
            // Imputed starts as the allocation sum.
            var reste = list.ToDictionary(n => n.Id, n => Math.Max(0m, n.TotalTTC - n.Allocations.Sum(a => a.Montant)));
            var imputes = list.ToDictionary(n => n.Id, n => n.Allocations.Sum(a => a.Montant));
            // Events are sorted by date, with payments before refunds on the same date and then by
            // Id. This order decides which note absorbs each amount.
            var evenements = payments
                .Where(c => c.SupplierId == group.Key)
                .Select(c => (c.Date, c.Id, c.Montant, paiement: true))
                .Concat(refunds.Where(r => r.SupplierId == group.Key)
                    .Select(r => (r.Date, r.Id, r.Montant, paiement: false)))
                .OrderBy(e => e.Date).ThenBy(e => e.paiement ? 0 : 1).ThenBy(e => e.Id);

            decimal surImpute = 0m;
            foreach (var ev in evenements)
            {
                // Each event consumes the remaining credit note by note. Payments raise the
                // imputed amount, while refunds only lower the remaining amount. For example, with
                // notes A at 50 and B at 30, a payment of 70 leaves A at 0 with 50 imputed and B
                // at 10 with 20 imputed. A later refund of 20 then empties B and leaves 10 over.
                var restant = ev.Montant;
                foreach (var nc in list)
                {
                    if (restant <= 0m) break;
                    var imp = Math.Min(restant, reste[nc.Id]);
                    if (imp <= 0m) continue;
                    reste[nc.Id] -= imp;
                    if (ev.paiement) imputes[nc.Id] += imp;
                    restant -= imp;
                }
                // Any part of an event that no note could absorb counts as over-imputation.
                surImpute += restant;
            }
            foreach (var nc in list)
            {
                // A note is marked changed only when a recomputed value differs from the stored
                // one.
                if (nc.CreditNonImpute != reste[nc.Id] || nc.MontantImpute != imputes[nc.Id])
                {
                    nc.CreditNonImpute = reste[nc.Id];
                    nc.MontantImpute = imputes[nc.Id];
                    touch = true;
                }
            }
            if (surImpute > Tolerance)
            {
                // The report uses the supplier name of the first note, with a fixed label when the
                // supplier is not loaded.
                var fournisseur = list[0].Supplier?.Name ?? "Fournisseur";
                result.Add(new CreditOverconsumption(
                    "Crédit fournisseur",
                    string.Join(", ", list.Select(n => n.Numero)),
                    fournisseur,
                    Math.Round(surImpute, 2)));
            }
        }
        if (touch && save) await db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>
    /// This threshold applies to customer excess and to voucher and supplier-credit
    /// overconsumption. The supplier debt filter uses its own literal -1.
    /// </summary>
    public const decimal Tolerance = 1m;

    /// <summary>
    /// Both recomputes run before the queries and may save when save is true. Avoirs lists customer
    /// voucher issues first, then supplier credit issues.
    /// </summary>
    public static async Task<DoublePaymentReport> BuildReportAsync(
        AppDbContext db, CancellationToken ct = default, bool save = true)
    {
        var avoirs = await RecomputeCustomerVouchersAsync(db, ct, save);
        avoirs.AddRange(await RecomputeSupplierCreditsAsync(db, ct, save));

        return new DoublePaymentReport
        {
            Clients = await GetCustomerOverpaymentsAsync(db),
            Fournisseurs = await GetSupplierOverpaymentsAsync(db),
            Avoirs = avoirs
        };
    }
}
