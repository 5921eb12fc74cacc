/*
 * Computes the shared business indicators (sales, expenses, stock value and alerts, customer
 * receivables, customer statistics, account balances and percentage variations), mostly through
 * raw SQL passed to ReportEngine helpers or to SqlQueryRaw on the EF Core context. Each method
 * runs its own query and reads a single aggregate row or a list of rows. Amounts are cast to REAL
 * inside SQL so that SUM adds numbers. Some queries sum whole cents and divide by 100 afterwards.
 * Several receivables queries repeat the same per-sale remaining-amount subquery, so they compute
 * "Reste" identically. The methods keep no state and can be called in any order.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Chiffres d'activité partagés par le tableau de bord et les états de synthèse, afin que les deux
/// vues parlent du même monde et ne divergent jamais.
///
/// Un indicateur de stock est un <b>état à une date</b> : il se prend ici sans fenêtre.
/// </summary>
public static class BusinessMetricsService
{
    /// <summary>CA brut et net, TVA, coût, avoirs et remises d'une période (champs nuls à zéro).</summary>
    public static async Task<SalesKpi> GetSalesKpiAsync(AppDbContext db, DateTime start, DateTime end, int? vendorId = null, bool withCost = true)
    {
        // The tenth column exists whether or not cost is requested: it becomes a literal 0 without
        // cost, so the r[9] read below stays valid in both cases.
        var costSql = withCost ? ", SUM(f.Cout)" : ", 0";
        var sql = "SELECT SUM(f.NbVentes), SUM(f.HTBrut), SUM(f.HT), SUM(f.TVA), SUM(f.TTC), SUM(f.Remises), SUM(f.AvoirsHT), SUM(f.AvoirsTTC), SUM(f.NbAvoirs)" + costSql + "\n" +
                  $"                     FROM ({ReportSql.SalesFacts(withCost, vendorId.HasValue)}) f";
        // @vendor is passed even when vendorId is null, and SalesFacts is told whether a vendor
        // filter is wanted through vendorId.HasValue.
        var v = ReportEngine.Params(("@start", start), ("@end", end), ("@vendor", vendorId));
        // An aggregate SELECT without GROUP BY returns exactly one row, even when no fact matches,
        // so First() does not throw on an empty period; the SUMs are then NULL and are read as
        // zero.
        var r = (await ReportEngine.RowsAsync(db, sql, v)).First();
        return new SalesKpi
        {
            NbVentes = (int)ReportValue.ToDouble(r[0]),
            CaHTBrut = ReportValue.ToDecimal(r[1]),
            CaHT = ReportValue.ToDecimal(r[2]),
            Tva = ReportValue.ToDecimal(r[3]),
            CaTTC = ReportValue.ToDecimal(r[4]),
            Remises = ReportValue.ToDecimal(r[5]),
            AvoirsHT = ReportValue.ToDecimal(r[6]),
            AvoirsTTC = ReportValue.ToDecimal(r[7]),
            NbAvoirs = (int)ReportValue.ToDouble(r[8]),
            Cout = Math.Max(0, ReportValue.ToDecimal(r[9]))
        };
    }

    /// <summary>
    /// Dépenses HT d'une période : la table des dépenses (hors annulées) et les dépenses de caisses
    /// validées.
    /// </summary>
    public static async Task<decimal> GetExpensesHTAsync(AppDbContext db, DateTime start, DateTime end)
    {
        // La table des dépenses ET les dépenses de caisses validées.
        var n = await ReportEngine.NumberAsync(db,
            "SELECT (SELECT COALESCE(SUM(CAST(e.MontantHT AS REAL)), 0) FROM Expenses e WHERE e.Date >= @start AND e.Date <= @end AND e.Statut <> 'Annulee')" +
            " + (SELECT COALESCE(SUM(CAST(o.MontantHT AS REAL)), 0) FROM MiscOperations o WHERE o.Type = 'Depense' AND o.Statut = 'Validee' AND o.Date >= @start AND o.Date <= @end)",
            ReportEngine.Params(("@start", start), ("@end", end)));
        // Each sub-select is wrapped in COALESCE(..., 0), so a period with no rows in either table
        // gives 0 rather than NULL.
        return ReportValue.ToDecimal(n);
    }

    /// <summary>
    /// Counts rows instead of summing amounts, so a caller can tell a period with no expense at all
    /// from one whose expenses add up to zero; the filters match GetExpensesHTAsync.
    /// </summary>
    public static async Task<bool> HasExpensesAsync(AppDbContext db, DateTime start, DateTime end)
    {
        var n = await ReportEngine.NumberAsync(db,
            "SELECT (SELECT COUNT(*) FROM Expenses e WHERE e.Date >= @start AND e.Date <= @end AND e.Statut <> 'Annulee')" +
            " + (SELECT COUNT(*) FROM MiscOperations o WHERE o.Type = 'Depense' AND o.Statut = 'Validee' AND o.Date >= @start AND o.Date <= @end)",
            ReportEngine.Params(("@start", start), ("@end", end)));
        // True as soon as either table has one matching row.
        return n > 0;
    }

    /// <summary>Valeur actuelle du stock au coût d'achat et au prix de vente HT.</summary>
    public static async Task<(decimal Cout, decimal Vente)> GetStockValueAsync(AppDbContext db)
    {
        // Serial-tracked items count their serial numbers with status 'En stock' instead of using
        // Quantity. The sale value strips VAT from the stored price and rounds to 2 decimals:
        // Price 120 at TauxTva 20 gives 120 / 1.2 = 100.00 per unit. Products with HasVariants = 1
        // are valued only through their variant rows, so no item is counted twice. A variant with
        // no price falls back to the product price, and the VAT rate and serial tracking always
        // come from the product.
        var r = (await ReportEngine.RowsAsync(db, @"
            SELECT COALESCE(SUM(x.Cout), 0), COALESCE(SUM(x.Vente), 0) FROM (
                SELECT (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END) * CAST(p.PrixAchat AS REAL) AS Cout, (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END) * (CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(p.Price AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(p.Price AS REAL) END) AS Vente
                FROM Products p WHERE p.IsArchived = 0 AND p.HasVariants = 0
                UNION ALL
                -- Étape 24B : un article à variantes se valorise variante par variante (PUMP et prix de chacune)
                SELECT (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END) * CAST(pv.PrixAchat AS REAL), (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END) * (CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(COALESCE(pv.Price, p.Price) AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(COALESCE(pv.Price, p.Price) AS REAL) END)
                FROM ProductVariants pv JOIN Products p ON p.Id = pv.ProductId WHERE p.IsArchived = 0 AND p.HasVariants = 1) x")).First();
        // r[0] is the purchase cost value and r[1] the VAT-free sale value.
        return (ReportValue.ToDecimal(r[0]), ReportValue.ToDecimal(r[1]));
    }

    /// <summary>Articles gérés en stock <b>sous leur minimum</b>, et parmi eux ceux en rupture.</summary>
    public static async Task<(int Alertes, int Ruptures)> GetStockAlertsAsync(AppDbContext db)
    {
        // Only items of type 'Stocke' count. A variant's minimum falls back to the product's, and
        // only variants that are not archived and have a non-empty Libelle count. The two counts
        // never overlap: stock 3 with minimum 5 counts as an alert, while stock 0 or below counts
        // only as a rupture and is excluded from the alerts.
        var r = (await ReportEngine.RowsAsync(db, @"
            SELECT COALESCE(SUM(CASE WHEN q.Stock > 0 AND q.Stock <= q.Minimum THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN q.Stock <= 0 THEN 1 ELSE 0 END), 0)
            FROM (SELECT (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END) AS Stock, p.StockMinimum AS Minimum FROM Products p WHERE p.IsArchived = 0 AND p.ItemType = 'Stocke' AND p.HasVariants = 0
                  UNION ALL
                  -- Étape 24B : les alertes d'un article à variantes se comptent par variante active
                  SELECT (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END), COALESCE(pv.StockMinimum, p.StockMinimum) FROM ProductVariants pv JOIN Products p ON p.Id = pv.ProductId
                  WHERE p.IsArchived = 0 AND p.ItemType = 'Stocke' AND p.HasVariants = 1 AND pv.IsArchived = 0 AND pv.Libelle <> '') q")).First();
        return ((int)ReportValue.ToDouble(r[0]), (int)ReportValue.ToDouble(r[1]));
    }

    /// <summary>Encours clients à une date et nombre de clients concernés (solde au jour).</summary>
    public static async Task<(decimal Encours, int Clients)> GetReceivablesAsync(AppDbContext db, DateTime asOf, DateTime? now = null)
    {
        // Reste per sale is the net TTC minus the net paid, each floored at 0. Net TTC is Total
        // plus ArrondiCommercial minus credit notes up to @asOf. Net paid is payments (MontantPaye
        // when @asOfNow = 1) minus refunds up to @asOf. For example, Total 120, credit note 20,
        // paid 50 and refund 10 give 100 - 40 = 60. Opening-balance items count only once a
        // validated GoLive has occurred on or before @asOf. Clients are counted by CustomerId,
        // else by NomClient, else by '' and only where Reste > 0.
        var r = (await ReportEngine.RowsAsync(db, @"
            SELECT COALESCE(SUM(c.Reste), 0),
                   COUNT(DISTINCT CASE WHEN c.Reste > 0 THEN COALESCE(CAST(c.CustomerId AS TEXT), c.NomClient, '') END)
            FROM (
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))
        UNION ALL
        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente,
               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero,
               COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance,
               MAX(0, CAST(ob.MontantTTC AS REAL)
                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm
                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste
        FROM OpeningBalanceItems ob
        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)) c",
            ReportSql.AsOfParams(asOf, now ?? DateTime.Now))).First();
        // When now is null, DateTime.Now is passed to AsOfParams together with asOf.
        return (ReportValue.ToDecimal(r[0]), (int)ReportValue.ToDouble(r[1]));
    }

    /// <summary>
    /// Reste à encaisser sur les ventes à ce jour, calculé d'après les paiements, avoirs et
    /// remboursements enregistrés.
    /// </summary>
    public static async Task<decimal> GetSalesOutstandingAsync(AppDbContext db)
    {
        // Each sale's Reste is rounded to whole cents before summing. A Reste of 10.004 becomes
        // 1000 cents, so floating-point noise does not accumulate across many sales. When @asOfNow
        // is 1, sales whose total exceeds MontantPaye by no more than 0.005 and that have no
        // credit note are skipped.
        var n = await ReportEngine.NumberAsync(db, @"SELECT COALESCE(SUM(CAST(ROUND(r.Reste * 100) AS INTEGER)), 0) FROM (
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))) r",
            ReportSql.AsOfParams(DateTime.Now, DateTime.Now));
        // Converts the integer cent total back to a decimal amount.
        return (decimal)n / 100;
    }

    /// <summary>Synthèse d'achats et solde actuel par client à partir des factures valides.</summary>
    public static async Task<List<(int CustomerId, decimal Achats, decimal Du, DateTime? Dernier)>> GetCustomerStatsAsync(AppDbContext db)
    {
        // Sales without a customer, and drafts and cancelled sales, are excluded. The status
        // values go in as {0} and {1} placeholders, which SqlQueryRaw sends as parameters. Credit
        // notes and refunds are pre-aggregated per sale in the LEFT JOINs, without date limits,
        // and missing ones count as 0. Both amounts are summed in cents per sale. Du uses
        // MontantPaye minus refunds as the paid part, floored at 0 at each step.
        return (await db.Database.SqlQueryRaw<CustomerStatRow>(@"
            SELECT s.CustomerId AS CustomerId,
                   SUM(CAST(ROUND(MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE(c.Avoirs, 0)) * 100) AS INTEGER)) AS Achats,
                   SUM(CAST(ROUND(MAX(0, MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE(c.Avoirs, 0)) - MAX(0, CAST(s.MontantPaye AS REAL) - COALESCE(r.Rembourse, 0))) * 100) AS INTEGER)) AS Du,
                   MAX(s.DateVente) AS Dernier
            FROM Sales s
            LEFT JOIN (SELECT SaleId, SUM(CAST(TotalTTC AS REAL)) AS Avoirs FROM CreditNotes GROUP BY SaleId) c ON c.SaleId = s.Id
            LEFT JOIN (SELECT cn.SaleId AS SaleId, SUM(CAST(rf.Montant AS REAL)) AS Rembourse FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId GROUP BY cn.SaleId) r ON r.SaleId = s.Id
            WHERE s.CustomerId IS NOT NULL AND s.Statut <> {0} AND s.Statut <> {1}
            GROUP BY s.CustomerId", "Annulée", "Brouillon").ToListAsync())
            .Select(r => (r.CustomerId, (decimal)r.Achats / 100, (decimal)r.Du / 100,
                DateTime.TryParse(r.Dernier, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null)).ToList();
    }

    /// <summary>Nombre et montants des ventes enregistrées (hors brouillons et annulées).</summary>
    public static async Task<(int Nombre, decimal Ttc, decimal Paye)> GetValidatedSalesTotalsAsync(AppDbContext db)
    {
        // Only sales with status 'Payée' or 'Partiellement payée' count here. Total is summed
        // without ArrondiCommercial, and each sale is rounded to cents first; the aggregate always
        // yields one row, which SingleAsync expects.
        var row = await db.Database.SqlQueryRaw<SalesTotalsRow>(
            "SELECT COUNT(*) AS Nombre, COALESCE(SUM(CAST(ROUND(CAST(Total AS REAL) * 100) AS INTEGER)), 0) AS Ttc, COALESCE(SUM(CAST(ROUND(CAST(MontantPaye AS REAL) * 100) AS INTEGER)), 0) AS Paye FROM Sales WHERE Statut IN ({0}, {1})",
            "Payée", "Partiellement payée").SingleAsync();
        // The cent totals are divided by 100m to give decimal amounts.
        return (row.Nombre, row.Ttc / 100m, row.Paye / 100m);
    }

    /// <summary>Solde (débit moins crédit) des comptes portant ce préfixe, mouvements jusqu'à la date incluse.</summary>
    public static async Task<decimal> GetAccountBalanceAsync(AppDbContext db, string numero, DateTime asOf)
    {
        // The balance is computed as all lines of the matching accounts minus the lines of entries
        // dated after asOf. The "%" suffix makes the account number a prefix match, so "411" also
        // covers "4111". asOf is pushed to the last tick of its day, so an asOf at 14:00 becomes
        // 23:59:59.9999999 and entries later that same day are still included.
        var n = await ReportEngine.NumberAsync(db, @"
            SELECT COALESCE((SELECT SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL))
                             FROM Accounts a JOIN JournalLines jl ON jl.AccountId = a.Id
                             WHERE a.Numero LIKE @numero), 0)
                 - COALESCE((SELECT SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL))
                             FROM JournalEntries je CROSS JOIN JournalLines jl ON jl.EntryId = je.Id JOIN Accounts a ON a.Id = jl.AccountId
                             WHERE je.Date > @asOf AND a.Numero LIKE @numero), 0)",
            ReportEngine.Params(("@numero", numero + "%"), ("@asOf", asOf.Date.AddDays(1).AddTicks(-1))));
        // A positive result means a debit balance.
        return ReportValue.ToDecimal(n);
    }

    /// <summary>
    /// Accounting counts as active as soon as any fiscal year row exists.
    /// </summary>
    public static async Task<bool> IsAccountingActiveAsync(AppDbContext db)
    {
        var n = await ReportEngine.NumberAsync(db, "SELECT COUNT(*) FROM FiscalYears");
        return n > 0;
    }

    /// <summary>Variation affichée sur les indicateurs ; jamais de division par zéro.</summary>
    public static (bool Has, string Text, bool Up) Variation(decimal current, decimal previous, bool previousHasData)
    {
        // Both no prior data and a zero previous value produce no display text, which avoids
        // dividing by zero; Up defaults to true.
        if (!previousHasData || previous == 0)
        {
            return (false, string.Empty, true);
        }

        // Dividing by Math.Abs(previous) keeps the sign meaningful when previous is negative.
        // Current 150 and previous 120 give 25.0, and a move from -100 to -50 gives +50.0.
        var pct = Math.Round((current - previous) / Math.Abs(previous) * 100, 1);
        // Only strictly positive changes get a "+"; negative values already carry their own minus,
        // and 0.0 gets no sign.
        var sign = pct > 0 ? "+" : string.Empty;
        // The "0.0" format uses ReportValue.Culture for the decimal separator. A change of exactly
        // 0.0 counts as up.
        return (true, sign + pct.ToString("0.0", ReportValue.Culture) + " %", pct >= 0);
    }

    /// <summary>
    /// Row shape for the customer statistics query; property names must match the SQL column
    /// aliases for SqlQueryRaw to map them.
    /// </summary>
    private sealed class CustomerStatRow
    {
        public int CustomerId { get; set; }
        /// <summary>
        /// Achats and Du are whole cents, since the query sums cents as INTEGER.
        /// </summary>
        public long Achats { get; set; }
        public long Du { get; set; }
        /// <summary>
        /// MAX(s.DateVente) is read as text and parsed with the invariant culture; an unparseable
        /// value becomes null.
        /// </summary>
        public string? Dernier { get; set; }
    }

    /// <summary>
    /// Single-row shape for the validated sales totals; Ttc and Paye are in cents.
    /// </summary>
    private sealed class SalesTotalsRow
    {
        public int Nombre { get; set; }
        public long Ttc { get; set; }
        public long Paye { get; set; }
    }
}
