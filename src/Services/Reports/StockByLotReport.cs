/*
 * Lists every lot with a positive quantity for lot-tracked articles, as of today rather than over
 * a period. Each row shows the expiry date, days remaining, a status and the value at the current
 * purchase price. An inner query computes the days remaining, the alert threshold and the value
 * for each lot, and the outer query derives the status from them. The cards total the value and
 * the units, and count the lots.
 */
namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class StockByLotReport : StockReportBase
{
    public override string Id => "S8";

    public override string Name => "Stock par lot";

    public override string Description =>
        "Lots en stock des articles suivis par lots : péremption, jours restants, statut et valeur au coût (PUMP).";

    public override bool UsesPeriod => false;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Article", "Article / variante", 2.2),
        ReportColumn.Text("Lot", "N° de lot", 1.1),
        ReportColumn.Text("Peremption", "Péremption", 0.9),
        ReportColumn.Int("Jours", "Jours restants"),
        ReportColumn.Text("Statut", "Statut"),
        ReportColumn.Int("Quantite", "Quantité", total: true),
        ReportColumn.Amount("Valeur", "Valeur (PUMP)")
    };

    /// <summary>
    /// The status is chosen in this order: no expiry date gives 'À régulariser', negative days give
    /// 'Périmé', days up to the threshold give 'Bientôt périmé', and anything else gives 'Valide'.
    /// With a threshold of 30, expiry in 12 days gives 'Bientôt périmé' and expiry yesterday (−1)
    /// gives 'Périmé'. Days are counted against SQLite's local current date. The value uses the
    /// variant's price when the product has variants, otherwise the product's price.
    /// </summary>
    public override ReportQuery Query(ReportContext c) => new ReportQuery(@"
        SELECT q.Article, q.Lot, q.Peremption, q.Jours,
               CASE WHEN q.Jours IS NULL THEN 'À régulariser' WHEN q.Jours < 0 THEN 'Périmé'
                    WHEN q.Jours <= q.Alerte THEN 'Bientôt périmé' ELSE 'Valide' END AS Statut,
               q.Quantite, q.Valeur
        FROM (
            SELECT COALESCE(CASE WHEN pv.Libelle IS NOT NULL AND pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle || ' (' || pv.Reference || ')' ELSE p.Name || ' (' || p.Reference || ')' END, 'Non classé') AS Article, l.Numero AS Lot,
                   CASE WHEN l.DateExpiration IS NULL THEN 'Inconnue' ELSE strftime('%d/%m/%Y', l.DateExpiration) END AS Peremption,
                   CASE WHEN l.DateExpiration IS NULL THEN NULL ELSE CAST(julianday(date(l.DateExpiration)) - julianday(date('now', 'localtime')) AS INTEGER) END AS Jours,
                   COALESCE(p.ExpiryAlertDays, @alert) AS Alerte,
                   l.Quantity AS Quantite,
                   l.Quantity * CAST(CASE WHEN p.HasVariants = 1 THEN pv.PrixAchat ELSE p.PrixAchat END AS REAL) AS Valeur
            FROM ProductLots l
            JOIN Products p ON p.Id = l.ProductId
            LEFT JOIN ProductVariants pv ON pv.Id = l.VariantId
            WHERE l.Quantity > 0
        ) q")
        .Set("@alert", Mon_Gestionnaire_Pro.Common.AppConfig.ExpiryAlertDays)
        .Order("Jours", false);

    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult(Cards(
            ReportCard.Amount("Valeur des lots en stock", totals.Get("Valeur"), color: "#0066FF"),
            ReportCard.Count("Unités en lots", totals.Get("Quantite")),
            ReportCard.Count("Lots", totals.RowCount)));
}
