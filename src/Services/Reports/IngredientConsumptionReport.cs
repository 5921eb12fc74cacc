/*
 * Totals the ingredients consumed by sales in the period, using the stock consumption records
 * linked to each sale. Rows are split by product or variant and by whether the consumption came
 * from an option or a composition. Quantities are net of returned amounts and costed at the unit
 * cost stored on each record. The cards show the total cost, the row count and the units moved.
 */
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class IngredientConsumptionReport : StockReportBase
{
    public override string Id => "S6";

    public override string Name => "Consommation des ingrédients";

    public override string Description =>
        "Ingrédients consommés par les ventes (compositions et options liées) : quantités et coût au PUMP.";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Ingredient", "Ingrédient", 2.0),
        ReportColumn.Text("Source", "Origine", 1.0),
        ReportColumn.Number("Quantite", "Quantité consommée"),
        ReportColumn.Text("Unite", "Unité", 0.7),
        ReportColumn.Int("Unites", "Unités sorties du stock", total: true),
        ReportColumn.Amount("Cout", "Coût consommé")
    };

    public override ReportQuery Query(ReportContext c) => new ReportQuery(@"
        SELECT COALESCE(CASE WHEN pv.Libelle IS NOT NULL AND pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle || ' (' || pv.Reference || ')' ELSE p.Name || ' (' || p.Reference || ')' END, 'Non classé') AS Ingredient,
               CASE WHEN sc.Source = 'Option' THEN 'Options' ELSE 'Compositions' END AS Source,
               SUM(CAST(sc.QuantityExact AS REAL) - CAST(sc.QuantityReturned AS REAL)) AS Quantite,
               MAX(p.UniteMesure) AS Unite,
               SUM(sc.UnitsMoved) AS Unites,
               SUM((CAST(sc.QuantityExact AS REAL) - CAST(sc.QuantityReturned AS REAL)) * CAST(sc.UnitCost AS REAL)) AS Cout
        FROM StockConsumptions sc
        JOIN Sales s ON s.Id = sc.SaleId
        JOIN Products p ON p.Id = sc.ProductId
        LEFT JOIN ProductVariants pv ON pv.Id = sc.VariantId
        WHERE s.DateVente >= @start AND s.DateVente <= @end
        GROUP BY sc.ProductId, sc.VariantId, sc.Source")
        .Set("@start", c.P.Start).Set("@end", c.P.End).Order("Cout");

    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult(Cards(
            ReportCard.Amount("Coût des ingrédients consommés", totals.Get("Cout"), color: "#B45309"),
            ReportCard.Count("Ingrédients", totals.RowCount),
            ReportCard.Count("Unités sorties du stock", totals.Get("Unites"))));
}
