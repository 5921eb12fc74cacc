/*
 * Counts the option choices sold on paid or partly paid sales in the period, grouped by option
 * group and choice name. For each choice it gives the supplement revenue with and without VAT, and
 * its share of all choices sold. The SQL is wrapped by SalesReportBase.Build and narrowed by the
 * vendor and shared sale filters. The chart reruns the same query as a subquery to pick the ten
 * most sold choices.
 */
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class TopOptionsReport : SalesReportBase
{
    public override string Id => "V7";

    public override string Name => "Options les plus vendues";

    public override string Description =>
        "Choix d'options vendus (sauces, cuissons, suppléments, services…) : nombre et chiffre d'affaires des suppléments.";

    public override string[] Roles => SalesReportBase.SalesRoles;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Groupe", "Groupe", 1.3),
        ReportColumn.Text("Choix", "Choix", 1.6),
        ReportColumn.Int("Nombre", "Nombre vendu", total: true),
        ReportColumn.Amount("SupplementTTC", "Suppléments TTC"),
        ReportColumn.Amount("SupplementHT", "Suppléments HT"),
        ReportColumn.Pct("Part", "Part des choix")
    };

    /// <summary>
    /// Counts are weighted by line quantity, so an option on a line of 3 counts 3. The pre-tax
    /// amount divides each line's supplement by 1 + rate/100: a 2.20 supplement at 10 % gives 2.00.
    /// Part divides each row's count by the window total over all rows, so 30 of 120 gives 25 %.
    /// The vendor clause is added only when VendorId has a value.
    /// </summary>
    public override ReportQuery Query(ReportContext c) => SalesReportBase.Build($@"
        SELECT o.GroupName AS Groupe, o.ChoiceName AS Choix, SUM(l.Quantite) AS Nombre,
               SUM(l.Quantite * CAST(o.Supplement AS REAL)) AS SupplementTTC,
               SUM(l.Quantite * CAST(o.Supplement AS REAL) / (1 + CAST(l.TauxTva AS REAL) / 100.0)) AS SupplementHT,
               SUM(l.Quantite) * 100.0 / NULLIF(SUM(SUM(l.Quantite)) OVER (), 0) AS Part
        FROM SaleLineOptions o
        JOIN SaleLines l ON l.Id = o.SaleLineId
        JOIN Sales s ON s.Id = l.SaleId
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente >= @start AND s.DateVente <= @end{(c.VendorId.HasValue ? " AND s.VendeurId = @vendor" : string.Empty)}{SalesReportBase.SaleFilters(c)}
        GROUP BY o.GroupName, o.ChoiceName", c).Order("Nombre");

    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult(Cards(
            ReportCard.Count("Options vendues", totals.Get("Nombre")),
            ReportCard.Amount("CA des suppléments TTC", totals.Get("SupplementTTC"), color: "#15803D"),
            ReportCard.Count("Choix différents", totals.RowCount)));

    /// <summary>
    /// Orders the rows by count, highest first, and keeps ten. Labels are shortened to 22
    /// characters by SalesByProductReport.Shorten.
    /// </summary>
    public override async Task<ReportChart> ChartAsync(ReportContext c)
    {
        var q = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db,
            "SELECT r.Choix, r.Nombre FROM (" + q.Sql + ") r ORDER BY r.Nombre DESC LIMIT 10", q.Parameters);
        return new ReportChart
        {
            Kind = ReportChartKind.Bar,
            Title = "Top 10 des options vendues",
            Labels = rows.Select(r => SalesByProductReport.Shorten(r[0]?.ToString(), 22)).ToArray(),
            Series = { new ReportChartSeries { Name = "Nombre vendu", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#B45309" } }
        };
    }
}
