/*
 * Lists each received purchase line for a chosen product or category over the period, with its
 * supplier, order number, quantity and unit cost before tax. The base query joins the reception
 * lines from the base class and adds a WHERE built from the filters that are set. The cards, the
 * per-supplier block and the chart each wrap this query as a subquery with the same parameters, so
 * all four views cover exactly the same receptions.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Évolution du coût d'achat d'un produit : min, max, dernier coût et coût par fournisseur.</summary>
public sealed class PurchaseCostHistoryReport : PurchaseReportBase
{
    public override string Id => "A2";

    public override string Name => "Historique des coûts d'achat";

    public override string Description =>
        "Évolution du coût d'achat d'un produit : minimum, maximum, dernier coût et coût par fournisseur.";

    public override bool IsDirectExport => false;

    public override IReadOnlyList<ReportFilterDefinition> Filters(User? user) => new ReportFilterDefinition[]
    {
        ReportFilters.Product("Choisir un produit"),
        ReportFilters.Category("cat")
    };

    /// <summary>
    /// Returns a prompt only when neither a product id nor a category is given. Null means the
    /// parameters are sufficient.
    /// </summary>
    public override string? MissingParameter(ReportContext c) =>
        !c.P.GetInt("product").HasValue && !c.P.Has("cat") ? "Choisissez un produit ou une catégorie, puis cliquez sur « Actualiser »." : null;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Date("Date", "Date"),
        ReportColumn.Text("Fournisseur", "Fournisseur", 1.8),
        ReportColumn.Text("Commande", "N° commande", 1.2),
        ReportColumn.Text("Produit", "Produit", 2.0),
        ReportColumn.Int("Quantite", "Quantité", total: true),
        ReportColumn.Amount("Cout", "Coût unitaire HT", total: false)
    };

    private static string Where(ReportContext c) =>
        " WHERE r.DateReception >= @start AND r.DateReception <= @end"
        + (c.P.GetInt("product").HasValue ? " AND pl.ProductId = @product" : string.Empty)
        + (c.P.Has("cat") ? " AND (COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') = @cat OR substr(COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé'), 1, length(@cat) + 3) = @cat || ' > ')" : string.Empty);

    public override ReportQuery Query(ReportContext c) => new ReportQuery(@"
        SELECT r.DateReception AS Date, COALESCE(sup.Name, o.SupplierName, '—') AS Fournisseur, o.Numero AS Commande,
               COALESCE(p.Name, pl.ProductName, 'Produit') AS Produit, rl.Quantite AS Quantite, CAST(pl.CoutUnitaireHT AS REAL) AS Cout
        " + ReceptionLines + Where(c))
        .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@product", c.P.GetInt("product")).Set("@cat", c.P.Get("cat"))
        .Order("Date");

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        // With no rows, no cards are built. This also keeps latest[0] below from being read on an
        // empty result.
        if (totals.RowCount == 0)
        {
            return Array.Empty<ReportCard>();
        }
        var q = Query(c);
        // The weighted average is SUM(cost×quantity)/SUM(quantity). For example, 10 units at 2.00
        // and 30 at 3.00 give (20+90)/40 = 2.75. NULLIF turns a zero total quantity into NULL
        // instead of a division by zero.
        var stats = (await ReportEngine.RowsAsync(c.Db,
            "SELECT MIN(r.Cout), MAX(r.Cout), SUM(r.Cout * r.Quantite) / NULLIF(SUM(r.Quantite), 0) FROM (" + q.Sql + ") r", q.Parameters)).First();
        // Fetches the two most recent costs. The first is shown as the last cost, and the second
        // is the baseline for the percentage change.
        var latest = await ReportEngine.RowsAsync(c.Db,
            "SELECT r.Cout FROM (" + q.Sql + ") r ORDER BY r.Date DESC LIMIT 2", q.Parameters);
        double dernier = ReportValue.ToDouble(latest[0][0]);
        string note = string.Empty;
        // The change is computed only when a previous cost exists and is positive, which avoids
        // dividing by zero. A previous cost of 4.00 and a latest of 4.50 give +12.5 %. A '+' is
        // prefixed only for increases, because negative values already carry their minus sign.
        if (latest.Count > 1 && ReportValue.ToDouble(latest[1][0]) > 0)
        {
            var pct = (dernier - ReportValue.ToDouble(latest[1][0])) / ReportValue.ToDouble(latest[1][0]) * 100;
            note = PdfExportService.Rep("{0}{1:0.0} % par rapport à l'achat précédent", pct > 0 ? "+" : string.Empty, pct);
        }
        var cards = new List<ReportCard>
        {
            ReportCard.Amount("Dernier coût", dernier, note, "#0D9488"),
            ReportCard.Amount("Coût minimum", ReportValue.ToDouble(stats[0]), color: "#0F172A"),
            ReportCard.Amount("Coût maximum", ReportValue.ToDouble(stats[1]), color: "#0F172A"),
            ReportCard.Amount("Coût moyen pondéré", ReportValue.ToDouble(stats[2]), color: "#0F172A")
        };
        // The current weighted average cost card is added only when a single product is filtered.
        // It reads that product's stored PrixAchat.
        if (c.P.GetInt("product") is int productId)
        {
            var pump = await ReportEngine.NumberAsync(c.Db,
                "SELECT CAST(PrixAchat AS REAL) FROM Products WHERE Id = @id", ReportEngine.Params(("@id", productId)));
            cards.Add(ReportCard.Amount("PUMP actuel", pump, color: "#0066FF"));
        }
        return cards;
    }

    /// <summary>Dernier coût de chaque fournisseur du périmètre, du moins cher au plus cher.</summary>
    public override async Task<IReadOnlyList<ReportBlock>> BlocksAsync(ReportContext c)
    {
        var q = Query(c);
        // ROW_NUMBER restarts for each supplier and orders by date descending, so Rang = 1 keeps
        // each supplier's most recent reception line. The results are then sorted by cost,
        // cheapest first.
        var last = await ReportEngine.RowsAsync(c.Db, @"
            SELECT x.Fournisseur, x.Date, x.Cout FROM (
                SELECT r.Fournisseur, r.Date, r.Cout, ROW_NUMBER() OVER (PARTITION BY r.Fournisseur ORDER BY r.Date DESC) AS Rang
                FROM (" + q.Sql + @") r
            ) x WHERE x.Rang = 1 ORDER BY x.Cout", q.Parameters);
        return new[]
        {
            new ReportBlock
            {
                Title = "Dernier coût par fournisseur",
                Headers = new[] { "Fournisseur", "Dernier achat", "Coût unitaire HT" },
                NumericColumns = new[] { 2 },
                Rows = last.Select(r => new[]
                {
                    r[0]?.ToString() ?? "—",
                    ReportValue.ToDate(r[1]) is { } d ? AppConfig.FormatDate(d) : "—",
                    ReportValue.FormatNumber(ReportValue.ToDouble(r[2]))
                }).ToList()
            }
        };
    }

    /// <summary>Évolution du coût unitaire HT à chaque réception.</summary>
    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        var q = Query(c);
        // The inner query keeps the 60 most recent receptions, and the outer query re-sorts them
        // by ascending date so the line runs from oldest to newest.
        var rows = await ReportEngine.RowsAsync(c.Db, @"
            SELECT x.Date, x.Cout FROM (SELECT r.Date, r.Cout FROM (" + q.Sql + ") r ORDER BY r.Date DESC LIMIT 60) x ORDER BY x.Date", q.Parameters);
        return new ReportChart
        {
            Kind = ReportChartKind.Line,
            Title = "Coût unitaire HT dans le temps",
            Labels = rows.Select(r => ReportValue.ToDate(r[0]) is { } d ? AppConfig.FormatDate(d) : "—").ToArray(),
            Series = { new ReportChartSeries { Name = "Coût unitaire HT", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#0D9488" } }
        };
    }

    public override Task<string?> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult<string?>("Aucune réception de ce produit sur cette période.");
}
