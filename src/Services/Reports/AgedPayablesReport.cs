/*
 * Builds the aged supplier payables balance at an as-of date: one SQL query unions open supplier
 * debts with supplier credit notes, groups them per supplier, spreads the remaining amounts into
 * delay buckets and nets the credits into a balance. The engine runs Query, then passes the column
 * totals to CardsAsync and CheckAsync, which compares the net balance with the supplier ledger
 * account.
 */
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class AgedPayablesReport : FinanceReportBase
{
    public override string Id => "F2";
    public override string Name => "Dettes fournisseurs (balance âgée)";
    public override string Description => "Restes dus aux fournisseurs : à échoir, en retard par tranche, crédits fournisseurs et solde net.";
    public override bool IsAsOfDate => true;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Text("Fournisseur", "Fournisseur", 2.2),
        ReportColumn.Amount("AEchoir", "À échoir", true),
        ReportColumn.Amount("R30", "Retard 1 à 30 j", true),
        ReportColumn.Amount("R60", "Retard 31 à 60 j", true),
        ReportColumn.Amount("R90", "Retard 61 à 90 j", true),
        ReportColumn.Amount("RPlus", "Plus de 90 j", true),
        ReportColumn.Amount("Credit", "Crédit fournisseur", true),
        ReportColumn.Amount("Solde", "Solde net", true),
    ];

    public override ReportQuery Query(ReportContext c)
    {
        var q = new ReportQuery(
            $"""
            SELECT COALESCE(sup.Name, NULLIF(MAX(x.Nom), ''), '—') AS Fournisseur,
                   SUM(CASE WHEN x.Retard <= 0 THEN x.Reste ELSE 0 END) AS AEchoir,
                   SUM(CASE WHEN x.Retard BETWEEN 1 AND 30 THEN x.Reste ELSE 0 END) AS R30,
                   SUM(CASE WHEN x.Retard BETWEEN 31 AND 60 THEN x.Reste ELSE 0 END) AS R60,
                   SUM(CASE WHEN x.Retard BETWEEN 61 AND 90 THEN x.Reste ELSE 0 END) AS R90,
                   SUM(CASE WHEN x.Retard > 90 THEN x.Reste ELSE 0 END) AS RPlus,
                   SUM(x.Credit) AS Credit, SUM(x.Reste) - SUM(x.Credit) AS Solde
            FROM (
                SELECT d.SupplierId AS SupplierId, d.SupplierName AS Nom, (d.MontantTTC - d.DejaRegle - d.AvoirsImputes) AS Reste,
                       CAST(julianday(date(@ageDate)) - julianday(date(d.DateEcheance)) AS INTEGER) AS Retard, 0 AS Credit
                FROM ({AppDbContext.SupplierDebtsSource("@asOf")}) d
                WHERE (d.MontantTTC - d.DejaRegle - d.AvoirsImputes) > 0
                UNION ALL
                SELECT n.SupplierId, NULL, 0, 0,
                       CASE WHEN @asOfNow = 1 THEN CAST(n.CreditNonImpute AS REAL)
                            ELSE CAST(n.TotalTTC AS REAL)
                                 - COALESCE((SELECT SUM(CAST(ca.Montant AS REAL)) FROM SupplierCreditAllocations ca WHERE ca.CreditNoteId = n.Id), 0)
                                 - COALESCE((SELECT SUM(CAST(rr.Montant AS REAL)) FROM SupplierRefundsReceived rr WHERE rr.CreditNoteId = n.Id AND rr.Date <= @asOf), 0) END
                FROM SupplierCreditNotes n
                WHERE n.Date <= @asOf
            ) x
            LEFT JOIN Suppliers sup ON sup.Id = x.SupplierId
            GROUP BY COALESCE(x.SupplierId, 0), CASE WHEN x.SupplierId IS NULL THEN x.Nom END
            HAVING ABS(SUM(x.Reste)) + ABS(SUM(x.Credit)) > 0
            """).Set("@ageDate", ReportDefinition.AsOf(c).ToString("yyyy-MM-dd")).Order("Solde", descending: true);
        // @asOf and @asOfNow appear in the SQL but are not set above; each pair from
        // ReportSql.AsOfParams for the as-of date and c.Now is added here.
        foreach (var (key, value) in ReportSql.AsOfParams(ReportDefinition.AsOf(c), c.Now))
            q.Set(key, value);
        return q;
    }

    /// <summary>
    /// Each result row is one supplier group, so RowCount serves as the supplier count, and the
    /// overdue card adds the four delay buckets.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) => Task.FromResult(Cards(
        ReportCard.Amount("Dettes fournisseurs (solde net)", totals.Get("Solde"),
            PdfExportService.Rep("{0:N0} fournisseur(s)", totals.RowCount), "#D97706"),
        ReportCard.Amount("À échoir", totals.Get("AEchoir"), "", "#0F172A"),
        ReportCard.Amount("En retard", totals.Get("R30") + totals.Get("R60") + totals.Get("R90") + totals.Get("RPlus"), "", "#DC2626"),
        ReportCard.Amount("Crédits fournisseurs", totals.Get("Credit"), "", "#0F172A")));

    public override Task<string?> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult<string?>("Aucune dette fournisseur à cette date.");

    public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) =>
        CheckAccountAsync(c, totals.Get("Solde"), creditBalance: true, s => s.CompteFournisseur, "Fournisseurs");
}
