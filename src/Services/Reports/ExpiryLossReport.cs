/*
 * Reports expired stock written off over the period, one row per product or variant. It reads
 * stock adjustments whose reason text matches the expiry-loss motif exactly. Removals are stored
 * as negative deltas, so the query negates their sums to show positive losses. The summary cards
 * then read the column totals and the row count.
 */
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class ExpiryLossReport : StockReportBase
{
    public override string Id => "S7";

    public override string Name => "Pertes pour péremption";

    public override string Description =>
        "Produits périmés retirés du stock sur la période : quantités et valeur au coût (PUMP).";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Article", "Article / variante", 2.2),
        ReportColumn.Text("Categorie", "Catégorie", 1.2),
        ReportColumn.Int("Retraits", "Retraits", total: true),
        ReportColumn.Int("Quantite", "Quantité perdue", total: true),
        ReportColumn.Amount("Valeur", "Valeur perdue (PUMP)")
    };

    public override ReportQuery Query(ReportContext c) => new ReportQuery(@"
        SELECT COALESCE(CASE WHEN pv.Libelle IS NOT NULL AND pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle || ' (' || pv.Reference || ')' ELSE p.Name || ' (' || p.Reference || ')' END, 'Non classé') AS Article, COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') AS Categorie, COUNT(*) AS Retraits,
               -SUM(a.QuantiteDelta) AS Quantite, -SUM(CAST(a.ValeurDelta AS REAL)) AS Valeur
        FROM StockAdjustments a
        JOIN Products p ON p.Id = a.ProductId
        LEFT JOIN ProductVariants pv ON pv.Id = a.VariantId
        WHERE a.Motif = 'Perte — produit périmé' AND a.Date >= @start AND a.Date <= @end
        GROUP BY a.ProductId, a.VariantId")
        .Set("@start", c.P.Start).Set("@end", c.P.End).Order("Valeur");

    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult(Cards(
            ReportCard.Amount("Valeur perdue (PUMP)", totals.Get("Valeur"), color: "#B91C1C"),
            ReportCard.Count("Unités périmées retirées", totals.Get("Quantite")),
            ReportCard.Count("Articles concernés", totals.RowCount)));
}
