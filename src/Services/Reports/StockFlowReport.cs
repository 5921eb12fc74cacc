/*
 * Builds a per-product stock flow report for a period from StockMovements. The Flows subquery
 * splits each product's movements into opening stock, inflows, outflows, other adjustments and
 * closing stock. Query joins those rows to Products, can filter by category, and values closing
 * stock at the current purchase price. CardsAsync turns the column totals into summary cards.
 * CheckAsync compares each product's recomputed closing stock with its current stock, but only
 * when the period reaches today and no category filter is set.
 */
using Avalonia.Media;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// S5 — Stock de début + entrées − sorties ± ajustements sur la période.
/// Le contrôle croise l'état des flux avec le stock actuel des produits.
/// </summary>
public sealed class StockFlowReport : StockReportBase
{
    private const string Flows = @"
        SELECT m.ProductId AS ProductId,
               SUM(CASE WHEN m.DateMouvement < @start THEN m.Variation ELSE 0 END) AS StockDebut,
               SUM(CASE WHEN m.DateMouvement >= @start AND m.MotifCode IN ('Reception', 'RetourClient') THEN m.Variation ELSE 0 END) AS Entrees,
               -SUM(CASE WHEN m.DateMouvement >= @start AND m.MotifCode IN ('Vente', 'RetourFournisseur') THEN m.Variation ELSE 0 END) AS Sorties,
               SUM(CASE WHEN m.DateMouvement >= @start AND m.MotifCode NOT IN ('Reception', 'RetourClient', 'Vente', 'RetourFournisseur') THEN m.Variation ELSE 0 END) AS Ajustements,
               SUM(m.Variation) AS StockFin
        FROM StockMovements m
        WHERE m.DateMouvement <= @end
        GROUP BY m.ProductId";

    public override string Id => "S5";

    public override string Name => "Entrées et sorties de stock";

    public override string Description =>
        "Stock de début, entrées, sorties, ajustements et stock de fin par produit sur la période.";

    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) =>
    [
        ReportFilters.Category("cat"),
    ];

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Text("Produit", "Produit", 2.2),
        ReportColumn.Text("Reference", "Référence", 1.2),
        ReportColumn.Int("StockDebut", "Stock de début", true),
        ReportColumn.Int("Entrees", "Entrées", true),
        ReportColumn.Int("Sorties", "Sorties", true),
        ReportColumn.Int("Ajustements", "Ajustements", true),
        ReportColumn.Int("StockFin", "Stock de fin", true),
        ReportColumn.Amount("Valeur", "Valeur au PUMP actuel", true, null),
    ];

    /// <summary>
    /// "WHERE 1 = 1" lets the optional category clause be appended with AND. Blank or
    /// whitespace-only categories are compared as 'Non classé', so selecting that value matches
    /// them.
    /// </summary>
    public override ReportQuery Query(ReportContext c) => new ReportQuery(
        $@"
        SELECT p.Name AS Produit, p.Reference AS Reference, f.StockDebut, f.Entrees, f.Sorties, f.Ajustements, f.StockFin,
               f.StockFin * CAST(p.PrixAchat AS REAL) AS Valeur
        FROM ({Flows}) f
        JOIN Products p ON p.Id = f.ProductId
        WHERE 1 = 1" + (c.P.Has("cat") ? " AND COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') = @cat" : string.Empty))
        .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@cat", c.P.Get("cat")).Order("Produit", false);

    /// <summary>
    /// The cards read the report's column totals, so they add up the same rows the table shows.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult<IReadOnlyList<ReportCard>>(Cards(
            ReportCard.Count("Entrées", totals.Get("Entrees"), "Réceptions et retours clients revendables"),
            ReportCard.Count("Sorties", totals.Get("Sorties"), "Ventes et retours fournisseurs"),
            ReportCard.Count("Ajustements", totals.Get("Ajustements"), ""),
            ReportCard.Amount("Valeur du stock de fin", totals.Get("Valeur"), "Au PUMP actuel", "#0066FF")));

    /// <summary>Nombre de produits dont le stock de fin recalculé diffère du stock actuel (contrôle global).</summary>
    internal static Task<double> MismatchCountAsync(ReportContext c) => ReportEngine.NumberAsync(
        c.Db, @"
        SELECT COUNT(*) FROM Products p
        LEFT JOIN (SELECT m.ProductId AS ProductId, SUM(m.Variation) AS StockFin FROM StockMovements m WHERE m.DateMouvement <= @end GROUP BY m.ProductId) f
               ON f.ProductId = p.Id
        WHERE COALESCE(f.StockFin, 0) <> (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END)",
        ReportEngine.Params(("@end", c.P.End)));

    public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        // A period that ends before today would leave out later movements, and the mismatch count
        // covers every product regardless of category, so in either case the comparison would be
        // misleading and no check is returned.
        if (c.P.End.Date < c.Now.Date || !ReportDefinition.NoFilter(c, "cat"))
            return null;
        var mismatched = await MismatchCountAsync(c);
        // Any nonzero count is reported as a failure, and the message points the user to the stock
        // control action.
        return mismatched == 0
            ? new ReportCheck { Ok = true, Message = "Stock de fin identique au stock actuel pour chaque produit" }
            : new ReportCheck
            {
                Ok = false,
                Message = PdfExportService.Rep(
                    "{0:N0} produit(s) dont le stock de fin diffère du stock actuel : lancez « Contrôler le stock » (page Stock, onglet Mouvements)", mismatched),
            };
    }
}
