/*
 * Lists lines of paid or partly paid sales in a period whose net pre-tax price is below the
 * purchase cost fixed at sale time, with the loss on each line. The loss test is exposed as the
 * public LossLine condition.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class SalesBelowCostReport : ControlReportBase
{
    /// <summary>
    /// Takes the first positive value among the line's unit cost and its purchase cost, else the
    /// product's purchase price or 0; a line with 0 and 1 200 gives 1 200.
    /// </summary>
    private const string UnitCost = "(CASE WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) WHEN CAST(l.CoutAchatUnitaire AS REAL) > 0 THEN CAST(l.CoutAchatUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END)";
    private const string ActiveSale = "s.Statut IN ('Payée', 'Partiellement payée')";

    /// <summary>Ligne de vente dont le prix HT net est inférieur au coût d'achat figé.</summary>
    public static readonly string LossLine = $"{UnitCost} > 0 AND {ReportSql.LineHT("l")} < l.Quantite * {UnitCost}";

    public override string Id => "C2";
    public override string Name => "Ventes sous le coût";
    public override string Description => "Lignes de vente dont le prix HT net est inférieur au coût d'achat figé à la vente.";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.DateTime("Date", "Date"),
        ReportColumn.Text("Facture", "Facture", 1.2),
        ReportColumn.Text("Vendeur", "Vendeur", 1.4),
        ReportColumn.Text("Produit", "Produit", 2.2),
        ReportColumn.Int("Quantite", "Qté"),
        ReportColumn.Amount("PrixHT", "Prix HT"),
        ReportColumn.Amount("Cout", "Coût"),
        ReportColumn.Amount("Perte", "Perte"),
        ReportColumn.Text("AutorisePar", "Autorisé par", 1.4),
    ];

    /// <summary>
    /// Perte is cost minus net price and is positive on every row because of LossLine, which also
    /// drops lines with no known cost: 3 units at a cost of 1 000 sold for 2 500 give 500.
    /// AutorisePar shows the seller's name only when the seller has the Administrateur role.
    /// </summary>
    public override ReportQuery Query(ReportContext c) => new ReportQuery(
        $"""
        SELECT s.DateVente AS Date, s.Numero AS Facture, COALESCE(u.Nom, '—') AS Vendeur, COALESCE(p.Name, l.ProductName, 'Produit') AS Produit,
               l.Quantite AS Quantite, {ReportSql.LineHT("l")} AS PrixHT, l.Quantite * {UnitCost} AS Cout,
               l.Quantite * {UnitCost} - {ReportSql.LineHT("l")} AS Perte,
               CASE WHEN u.Role = 'Administrateur' THEN u.Nom ELSE '—' END AS AutorisePar
        FROM SaleLines l
        JOIN Sales s ON s.Id = l.SaleId
        LEFT JOIN Products p ON p.Id = l.ProductId
        LEFT JOIN Users u ON u.Id = s.VendeurId
        WHERE {ActiveSale} AND s.DateVente >= @start AND s.DateVente <= @end AND {LossLine}
        """).Set("@start", c.P.Start).Set("@end", c.P.End).Order("Perte", descending: true);

    /// <summary>
    /// RowCount here counts loss lines, not sales.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) => Task.FromResult(Cards(
        ReportCard.Count("Lignes vendues sous le coût", totals.RowCount),
        ReportCard.Amount("Perte totale", totals.Get("Perte"), "", "#DC2626"),
        ReportCard.Amount("Prix HT de ces lignes", totals.Get("PrixHT")),
        ReportCard.Amount("Coût de ces lignes", totals.Get("Cout"))));

    public override Task<string?> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult<string?>("Aucune vente sous le coût sur cette période.");
}
