/*
 * Reviews the gaps found for closed cash sessions and validated inventory counts within a period.
 * The main table lists closed cash sessions; CardsAsync and BlocksAsync run separate queries on
 * inventory count lines through the shared Inventories fragment, and ChartAsync regroups the
 * session query by cashier.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class GapsReport : ControlReportBase
{
    /// <summary>
    /// Validated counts whose validation date falls in the period; lines with no counted quantity
    /// are left out of all inventory figures.
    /// </summary>
    private const string Inventories = """

        FROM InventoryCounts ic
        JOIN InventoryCountLines il ON il.CountId = ic.Id
        WHERE ic.Statut = 'Valide' AND ic.DateValidation >= @start AND ic.DateValidation <= @end AND il.QuantiteComptee IS NOT NULL
        """;

    public override string Id => "C1";
    public override string Name => "Écarts de caisse et d'inventaire";
    public override string Description => "Écarts des sessions de caisse clôturées et des inventaires validés sur la période.";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.DateTime("Date", "Clôture"),
        ReportColumn.Text("Numero", "Session", 1.2),
        ReportColumn.Text("Caissier", "Caissier", 1.6),
        ReportColumn.Amount("Ventes", "Ventes"),
        ReportColumn.Amount("Attendues", "Espèces attendues"),
        ReportColumn.Amount("Comptees", "Espèces comptées"),
        ReportColumn.Amount("Ecart", "Écart"),
    ];

    /// <summary>
    /// The cashier is the user who closed the session, else the one who opened it, else "—". Ventes
    /// sums only paid or partly paid sales attached to the session and is 0 when there are none.
    /// </summary>
    public override ReportQuery Query(ReportContext c) => new ReportQuery(
        """
        SELECT cs.DateCloture AS Date, cs.Numero AS Numero, COALESCE(uc.Nom, uo.Nom, '—') AS Caissier,
               COALESCE((SELECT SUM(CAST(s.Total AS REAL)) FROM Sales s WHERE s.CashSessionId = cs.Id AND s.Statut IN ('Payée', 'Partiellement payée')), 0) AS Ventes,
               CAST(cs.EspecesAttendues AS REAL) AS Attendues, CAST(cs.EspecesComptees AS REAL) AS Comptees, CAST(cs.Ecart AS REAL) AS Ecart
        FROM CashSessions cs
        LEFT JOIN Users uc ON uc.Id = cs.ClotureParUserId
        LEFT JOIN Users uo ON uo.Id = cs.OuverteParUserId
        WHERE cs.Statut = 'Cloturee' AND cs.DateCloture >= @start AND cs.DateCloture <= @end
        """).Set("@start", c.P.Start).Set("@end", c.P.End).Order("Date", descending: true);

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        var p = ReportEngine.Params(("@start", c.P.Start), ("@end", c.P.End));
        // Without GROUP BY this aggregate query returns one row even when no inventory matches, so
        // First() finds it: the count of distinct counts, the value of surpluses (positive gap
        // times unit cost) and the value of shortfalls (negative).
        var inv = (await ReportEngine.RowsAsync(c.Db, "SELECT COUNT(DISTINCT ic.Id), COALESCE(SUM(CASE WHEN il.Ecart > 0 THEN il.Ecart * CAST(il.CoutUnitaire AS REAL) ELSE 0 END), 0), COALESCE(SUM(CASE WHEN il.Ecart < 0 THEN il.Ecart * CAST(il.CoutUnitaire AS REAL) ELSE 0 END), 0) " + Inventories, p)).First();
        // The cash gap card turns red when the cumulative gap is negative. The inventory card adds
        // the two signed values, so 5 000 of surpluses and -8 000 of shortfalls give a net of -3
        // 000, with both parts shown beneath.
        return Cards(
            ReportCard.Count("Sessions clôturées", totals.RowCount),
            ReportCard.Amount("Écart de caisse cumulé", totals.Get("Ecart"), "", totals.Get("Ecart") < 0 ? "#DC2626" : "#15803D"),
            ReportCard.Count("Inventaires validés", ReportValue.ToDouble(inv[0])),
            ReportCard.Amount("Écarts d'inventaire (net)", ReportValue.ToDouble(inv[1]) + ReportValue.ToDouble(inv[2]), "+" + ReportValue.FormatNumber(ReportValue.ToDouble(inv[1])) + " / " + ReportValue.FormatNumber(ReportValue.ToDouble(inv[2]))));
    }

    public override async Task<IReadOnlyList<ReportBlock>> BlocksAsync(ReportContext c)
    {
        // One row per validated count, newest first, with its surplus and shortfall values
        // computed the same way as in CardsAsync.
        var rows = await ReportEngine.RowsAsync(c.Db,
            """

            SELECT ic.DateValidation, ic.Numero,
                   SUM(CASE WHEN il.Ecart > 0 THEN il.Ecart * CAST(il.CoutUnitaire AS REAL) ELSE 0 END),
                   SUM(CASE WHEN il.Ecart < 0 THEN il.Ecart * CAST(il.CoutUnitaire AS REAL) ELSE 0 END)
            """ + Inventories + " GROUP BY ic.Id ORDER BY ic.DateValidation DESC",
            ReportEngine.Params(("@start", c.P.Start), ("@end", c.P.End)));
        return [new ReportBlock
        {
            Title = "Inventaires validés",
            Headers = ["Date de validation", "Numéro", "Écarts positifs", "Écarts négatifs"],
            NumericColumns = [2, 3],
            EmptyText = "Aucun inventaire validé sur cette période.",
            Rows = rows.Select(r => new[]
            {
                ReportValue.ToDate(r[0]) is { } dv ? AppConfig.FormatDate(dv) : "—",
                r[1]?.ToString() ?? "—",
                ReportValue.FormatNumber(ReportValue.ToDouble(r[2])),
                ReportValue.FormatNumber(ReportValue.ToDouble(r[3])),
            }).ToList(),
        }];
    }

    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        var q = Query(c);
        // Sums the session gaps per cashier; ascending order puts the largest shortfalls first,
        // and labels are cut to 22 characters.
        var rows = await ReportEngine.RowsAsync(c.Db, $"SELECT r.Caissier, SUM(r.Ecart) FROM ({q.Sql}) r GROUP BY r.Caissier ORDER BY 2", q.Parameters);
        return new ReportChart
        {
            Kind = ReportChartKind.Bar,
            Title = "Écarts de caisse cumulés par caissier",
            Labels = rows.Select(r => SalesByProductReport.Shorten(r[0]?.ToString(), 22)).ToArray(),
            Series = { new ReportChartSeries { Name = "Écart cumulé", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#EF4444" } },
        };
    }

    public override Task<string?> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult<string?>("Aucune session de caisse clôturée sur cette période.");
}
