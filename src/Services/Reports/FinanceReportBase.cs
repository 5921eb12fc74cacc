/*
 * Provides the Finance report family, with a helper that reconciles a report total against an
 * accounting account balance, and the aged customer receivables report built on it. The report's
 * SQL computes a remaining amount per sale and per opening-balance item at the report date. It
 * drops those at zero, buckets the rest by days since the sale, and sums them per client. Summary
 * cards are then built from the computed totals. When no client filter is applied, the grand total
 * is checked against the customer account balance through CheckAccountAsync.
 */
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Socle des états de comptabilité.</summary>
public abstract class FinanceReportBase : ReportDefinition
{
    /// <summary>
    /// Every report deriving from this base falls in the "Finance" family.
    /// </summary>
    public override string Family => "Finance";

    /// <summary>
    /// Rapproche le total d'un état avec le solde du compte de synthèse correspondant, à la date de
    /// l'état. Sans comptabilité active, aucun rapprochement n'est fait.
    /// </summary>
    protected static async Task<ReportCheck?> CheckAccountAsync(ReportContext c, double total, bool creditBalance,
        Func<AccountingSetting, string> account, string label)
    {
        // Without any fiscal year there is no ledger to compare with, so the check is skipped by
        // returning null.
        if (!await BusinessMetricsService.IsAccountingActiveAsync(c.Db))
        {
            return null;
        }

        // The account number comes from the accounting settings through the caller's selector, so
        // each report chooses which account to reconcile against.
        var s = await AccountingService.GetSettingsAsync(c.Db);
        var numero = account(s);
        // GetAccountBalanceAsync treats the number as a prefix and includes every entry up to the
        // end of the report date's day.
        var balance = (double)await BusinessMetricsService.GetAccountBalanceAsync(c.Db, numero, AsOf(c));
        // The balance is debit minus credit, so accounts that normally carry a credit balance are
        // negated before the comparison to give a positive figure.
        return ReportCheck.Compare(total, creditBalance ? -balance : balance,
            PdfExportService.Rep("Total identique au solde du compte {0} ({1})", numero, label),
            PdfExportService.Rep("le solde du compte {0}", numero));
    }
}

/// <summary>
/// Balance âgée des créances clients : restes dus par ancienneté à une date.
/// Une vente sans date d'échéance est réputée échoir 30 jours après la vente.
/// </summary>
public sealed class AgedReceivablesReport : FinanceReportBase
{
    /// <summary>Clé de regroupement du client : client absent et ligne 'Client comptant' se
    /// regroupent sur 0.</summary>
    private const string ClientKey = "(CASE WHEN c.Id IS NULL OR LOWER(c.Nom) = 'client comptant' THEN 0 ELSE c.Id END)";

    /// <summary>Restes dus par vente et par solde d'ouverture client à la date @asOf.</summary>
    private const string SaleRestes = @"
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
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)";

    public override string Id => "F1";
    public override string Name => "Créances clients (balance âgée)";
    public override string Description => "Restes à payer des clients par ancienneté : 0 à 30, 31 à 60, 61 à 90 et plus de 90 jours, et la part dont l'échéance est dépassée.";
    /// <summary>
    /// The report is computed at a single date rather than over a period.
    /// </summary>
    public override bool IsAsOfDate => true;

    /// <summary>
    /// The only filter is the customer, read back in Query and CheckAsync as the "client"
    /// parameter.
    /// </summary>
    public override IReadOnlyList<ReportFilterDefinition> Filters(User? user) => new[] { ReportFilters.Customer() };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Client", "Client", 2.4),
        ReportColumn.Amount("T30", "0 à 30 jours", true),
        ReportColumn.Amount("T60", "31 à 60 jours", true),
        ReportColumn.Amount("T90", "61 à 90 jours", true),
        ReportColumn.Amount("TPlus", "Plus de 90 jours", true),
        ReportColumn.Amount("Echu", "Dont échu", true),
        ReportColumn.Amount("Total", "Total dû", true)
    };

    public override ReportQuery Query(ReportContext c)
    {
        // Age is counted in days from the sale date, while "Echu" compares the due date with
        // @ageDate. A sale 45 days old therefore lands in T60, and if it had no due date (30 days
        // after the sale by default) it is also overdue. Rows with Reste of 0 are dropped before
        // grouping. The customer condition is added only when a "client" value is present,
        // although @client is set either way. Missing customers and any customer named "client
        // comptant" in any case share key 0 and form one row.
        var q = new ReportQuery($@"
            SELECT CASE WHEN {ClientKey} = 0 THEN 'Client comptant' ELSE c.Nom END AS Client,
                   SUM(CASE WHEN x.Age <= 30 THEN x.Reste ELSE 0 END) AS T30,
                   SUM(CASE WHEN x.Age BETWEEN 31 AND 60 THEN x.Reste ELSE 0 END) AS T60,
                   SUM(CASE WHEN x.Age BETWEEN 61 AND 90 THEN x.Reste ELSE 0 END) AS T90,
                   SUM(CASE WHEN x.Age > 90 THEN x.Reste ELSE 0 END) AS TPlus,
                   SUM(CASE WHEN date(x.DateEcheance) < date(@ageDate) THEN x.Reste ELSE 0 END) AS Echu,
                   SUM(x.Reste) AS Total
            FROM (
                SELECT rc.CustomerId, rc.Reste, rc.DateEcheance, CAST(julianday(date(@ageDate)) - julianday(date(rc.DateVente)) AS INTEGER) AS Age
                FROM ({SaleRestes}) rc
                WHERE rc.Reste > 0{(c.P.GetInt("client").HasValue ? " AND rc.CustomerId = @client" : string.Empty)}
            ) x
            LEFT JOIN Customers c ON c.Id = x.CustomerId
            GROUP BY {ClientKey}").Set("@ageDate", AsOf(c).ToString("yyyy-MM-dd")).Set("@client", c.P.GetInt("client")).Order("Total", true);
        // SaleRestes reads @asOf and @asOfNow, which are set only here, from the report date and
        // the context's current time.
        foreach (var (name, value) in ReportSql.AsOfParams(AsOf(c), c.Now))
        {
            q.Set(name, value);
        }

        return q;
    }

    /// <summary>
    /// The card for 31 to 90 days merges the T60 and T90 columns. RowCount is the number of grouped
    /// client rows, so all cash customers count as one.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) => Task.FromResult(Cards(
        ReportCard.Amount("Créances clients", totals.Get("Total"), PdfExportService.Rep("{0:N0} client(s) concerné(s)", totals.RowCount), "#D97706"),
        ReportCard.Amount("0 à 30 jours", totals.Get("T30")),
        ReportCard.Amount("31 à 90 jours", totals.Get("T60") + totals.Get("T90")),
        ReportCard.Amount("Plus de 90 jours", totals.Get("TPlus"), color: "#DC2626"),
        ReportCard.Amount("Dont échu", totals.Get("Echu"), color: "#B91C1C")));

    /// <summary>
    /// Shown when no client has any remaining amount at the report date.
    /// </summary>
    public override Task<string> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult("Aucune créance client à cette date.");

    /// <summary>Non calculé pour un client précis (le compte client est global).</summary>
    public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        // The customer account is global, so a total restricted to one client could not match it.
        // Its balance is compared as a debit balance (creditBalance false).
        return NoFilter(c, "client") ? FinanceReportBase.CheckAccountAsync(c, totals.Get("Total"), false, s => s.CompteClient, "Clients") : Task.FromResult<ReportCheck?>(null);
    }
}
