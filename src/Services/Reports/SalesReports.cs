/*
 * Defines three sales reports (by period, by product or category, by customer) on a shared base
 * that supplies filter SQL, parameter binding, dashboard KPI lookups and a check of the net
 * revenue total. Each report wraps a ReportSql fact subquery under the alias f, groups it by a
 * key, and exposes columns whose keys must match the aliases in that SELECT. Chart methods rerun
 * Query(c) as a subquery r, so charts and tables read the same rows. ShowCosts adds margin columns
 * in both Columns and Query, so the two must change together. VendorId restricts the fact
 * subqueries to one seller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

// ============================================================================
// Éditions de vente. Le chiffre d'affaires, les retours et les avoirs passent
// par ReportSql.SalesFacts et ReportSql.SalesLineFacts : la feuille de contrôle
// rapproche chaque édition du tableau de bord.
// ============================================================================

/// <summary>Filtres communs aux éditions de vente : client et vendeur.</summary>
public abstract class SalesReportBase : ReportDefinition
{
    public override string Family => "Ventes";

    /// <summary>
    /// Filtres appliqués dans les fiches enrichies F (Sales/LineSales).
    /// V3 exige un alias s (Sales). Le filtre vendeur est omis pour un
    /// rapport restreint à son propre compte.
    /// </summary>
    protected static string SaleFilters(ReportContext c)
    {
        // Each fragment starts with " AND ", so it can only be appended after an existing
        // condition in the fact subquery; an empty result adds nothing.
        var f = string.Empty;
        if (c.P.GetInt("client") != null) f += " AND s.CustomerId = @client";
        // With a VendorId, the fact subquery already restricts through @vendor, so any seller
        // value in the parameters is ignored.
        if (c.VendorId == null && c.P.GetInt("seller") != null) f += " AND s.VendeurId = @seller";
        return f;
    }

    /// <summary>
    /// All five parameters are bound on every query, with null for an absent client or seller. A
    /// filter narrows results only where the SQL text contains it, so V1, which never calls
    /// SaleFilters, is not narrowed by client or seller.
    /// </summary>
    protected static ReportQuery Build(string sql, ReportContext c) => new ReportQuery(sql)
        .Set("@start", c.P.Start)
        .Set("@end", c.P.End)
        .Set("@vendor", c.VendorId)
        .Set("@client", c.P.GetInt("client"))
        .Set("@seller", c.P.GetInt("seller"));

    /// <summary>Calcul direct du tableau de bord sur une période donnée.</summary>
    protected static Task<SalesKpi> KpiAsync(ReportContext c, bool previous = false) =>
        BusinessMetricsService.GetSalesKpiAsync(c.Db,
            previous ? c.P.PrevStart : c.P.Start,
            previous ? c.P.PrevEnd : c.P.End,
            c.VendorId, c.ShowCosts);

    /// <summary>Taux de marge recalculé sur les totaux, pas sur la moyenne des lignes.</summary>
    protected static string MargeTotalSql => "SUM(r.Marge) * 100.0 / NULLIF(SUM(r.CaHT), 0)";
    /// <summary>
    /// The average basket total is recomputed from the summed columns: rows (CaHT 100, 2 sales) and
    /// (50, 3) give 150 / 5 = 30, not the mean of 50 and 16.67. NULLIF turns a zero count into NULL
    /// instead of a division error.
    /// </summary>
    protected static string PanierTotalSql => "SUM(r.CaHT) / NULLIF(SUM(r.NbVentes), 0)";

    /// <summary>
    /// Shared by V1 and V2; V3 does not set Roles here.
    /// </summary>
    protected static readonly string[] SalesRoles = { "Administrateur", "Comptable", "Vendeur" };

    /// <summary>
    /// Contrôle commun : le total du CA HT net doit être strictement égal au
    /// tableau de bord, qui calcule par fonctions SQL indépendantes.
    /// </summary>
    protected static async Task<ReportCheck> CheckCaAsync(ReportContext c, ReportTotals totals)
    {
        // The KPI is always the unfiltered dashboard figure for the current period. Callers
        // therefore skip this check when a filter narrows the report's rows.
        var kpi = await KpiAsync(c);
        return ReportCheck.Compare(totals.Get("CaHT"), (double)kpi.CaHT, "Total identique au tableau de bord",
            "le CA HT net du tableau de bord");
    }
}

/// <summary>Ventes par période : le CA HT net décomposé jour par jour, semaine ou mois.</summary>
public sealed class SalesByPeriodReport : SalesReportBase
{
    public override string Id => "V1";
    public override string Name => "Ventes par période";
    public override string Description =>
        "CA HT net, TVA, remises, avoirs, panier moyen et marge par jour, semaine ou mois.";
    public override string[] Roles => SalesRoles;
    public override bool IsChronological => true;

    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) =>
        new[] { ReportFilters.Grouping() };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c)
    {
        // Column keys mirror the SELECT aliases in Query. Panier totals through PanierTotalSql
        // rather than by adding up the per-period averages.
        var cols = new List<ReportColumn>
        {
            ReportColumn.Period("Periode", "Période", ReportFilters.ResolveGrouping(c)),
            ReportColumn.Int("NbVentes", "Ventes", true),
            ReportColumn.Amount("CaHT", "CA HT net", total: true),
            ReportColumn.Amount("Tva", "TVA", total: true),
            ReportColumn.Amount("CaTTC", "CA TTC", total: true),
            ReportColumn.Amount("Remises", "Remises", total: true),
            ReportColumn.Amount("Avoirs", "Avoirs (HT)", total: true),
            ReportColumn.Amount("Panier", "Panier moyen", total: true, totalSql: PanierTotalSql),
        };
        // These two columns exist only when Query emits the matching Marge and TauxMarge aliases,
        // which it also does only under ShowCosts.
        if (c.ShowCosts)
        {
            cols.Add(ReportColumn.Amount("Marge", "Marge brute", total: true));
            cols.Add(ReportColumn.Pct("TauxMarge", "Taux de marge", MargeTotalSql));
        }
        return cols;
    }

    public override ReportQuery Query(ReportContext c)
    {
        var grouping = ReportFilters.ResolveGrouping(c);
        // The same key expression is used in both SELECT and GROUP BY, so every day in f.Jour
        // collapses into one row per day, week or month.
        var key = ReportGrouping.Key(grouping, "f.Jour");
        // The fragment starts with a comma so it follows Panier directly; the empty string keeps
        // the SELECT valid without costs.
        var marge = c.ShowCosts
            ? ", SUM(f.HT) - SUM(f.Cout) AS Marge, (SUM(f.HT) - SUM(f.Cout)) * 100.0 / NULLIF(SUM(f.HT), 0) AS TauxMarge" : "";
        // SalesFacts is called without extra filters, so this report always covers all customers
        // and sellers within the period and vendor scope. A period whose sale count sums to zero
        // gets a NULL basket.
        var sql = $@"
            SELECT {key} AS Periode, SUM(f.NbVentes) AS NbVentes, SUM(f.HT) AS CaHT, SUM(f.TVA) AS Tva, SUM(f.TTC) AS CaTTC,
                   SUM(f.Remises) AS Remises, SUM(f.AvoirsHT) AS Avoirs, SUM(f.HT) / NULLIF(SUM(f.NbVentes), 0) AS Panier{marge}
            FROM ({ReportSql.SalesFacts(c.ShowCosts, c.VendorId != null)}) f
            GROUP BY {key}";
        return Build(sql, c).Order("Periode", descending: false);
    }

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        // The cards read the dashboard KPI, not the table totals, so they show the dashboard
        // figures even if the rows differ.
        var kpi = await KpiAsync(c);
        var caSub = PdfExportService.Rep("TTC : {0}", ReportValue.FormatAmount((double)kpi.CaTTC));
        var countSub = "";
        var margeSub = PdfExportService.Rep("Taux de marge : {0:0.0} %", kpi.TauxMarge);
        // In comparison mode, the CA subtitle swaps its TTC text for the variation, or for a
        // no-data notice when Variation reports none. The count subtitle stays empty without a
        // variation, and the margin variation is appended in parentheses to the rate text.
        if (c.P.Compare)
        {
            var prev = await KpiAsync(c, previous: true);
            var ca = BusinessMetricsService.Variation(kpi.CaHT, prev.CaHT, prev.HasData);
            var count = BusinessMetricsService.Variation(kpi.NbVentes, prev.NbVentes, prev.HasData);
            var marge = BusinessMetricsService.Variation(kpi.Marge, prev.Marge, prev.HasData);
            caSub = ca.Has ? PdfExportService.Rep("{0} par rapport à la période précédente", ca.Text) : "Période précédente sans donnée";
            if (count.Has) countSub = PdfExportService.Rep("{0} par rapport à la période précédente", count.Text);
            if (marge.Has) margeSub += " (" + marge.Text + ")";
        }
        var cards = new List<ReportCard>
        {
            ReportCard.Amount("CA HT net", (double)kpi.CaHT, caSub, "#15803D"),
            ReportCard.Count("Nombre de ventes", kpi.NbVentes, countSub),
            ReportCard.Amount("Panier moyen HT", (double)kpi.PanierMoyen, "", "#0F172A")
        };
        // The margin card is added last and only with ShowCosts, so the card count is three or
        // four.
        if (c.ShowCosts) cards.Add(ReportCard.Amount("Marge brute", (double)kpi.Marge, margeSub, "#7C3AED"));
        return cards;
    }

    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        // The full report SQL and its parameters are reused as a subquery, keeping only the period
        // and CaHT, re-sorted by period.
        var data = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db,
            $"SELECT r.Periode, r.CaHT FROM ({data.Sql}) r ORDER BY r.Periode", data.Parameters);
        var grouping = ReportFilters.ResolveGrouping(c);
        // More than 31 periods switches to a line chart: daily grouping over 31 days gives 31
        // bars, and over 32 days gives a line.
        return new ReportChart
        {
            Kind = rows.Count > 31 ? ReportChartKind.Line : ReportChartKind.Bar,
            Title = "CA HT net par période",
            Labels = rows.Select(r => ReportValue.FormatPeriod(r[0]?.ToString(), grouping)).ToArray(),
            Series = { new ReportChartSeries
                { Name = "CA HT net", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#0066FF" } }
        };
    }

    public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) =>
        CheckCaAsync(c, totals);
}

/// <summary>Ventes par produit, variante, catégorie ou marque.</summary>
public sealed class SalesByProductReport : SalesReportBase
{
    /// <summary>
    /// These are the accepted values of the "by" filter; By falls back to ByProduct for anything
    /// else.
    /// </summary>
    public const string ByProduct = "produit";
    public const string ByVariant = "variante";
    public const string ByCategory = "categorie";
    public const string ByBrand = "marque";

    public override string Id => "V2";
    public override string Name => "Ventes par produit ou par catégorie";
    public override string Description =>
        "Quantités vendues et retournées, CA HT net, marge et part du CA par produit, catégorie ou marque.";
    public override string[] Roles => SalesRoles;

    public override IReadOnlyList<ReportFilterDefinition> Filters(User user)
    {
        var filters = new List<ReportFilterDefinition>
        {
            ReportFilterDefinition.Fixed("by", "Regrouper par", ByProduct,
                (ByProduct, "Produit"), (ByVariant, "Variante"), (ByCategory, "Catégorie"), (ByBrand, "Marque")),
            ReportFilters.Category("cat"),
            ReportFilters.Customer()
        };
        // Users whose role is "Vendeur" are not offered the seller filter.
        if (user.Role != "Vendeur") filters.Add(ReportFilters.Seller());
        return filters;
    }

    /// <summary>
    /// Null or any unknown value, including a different letter case, resolves to ByProduct.
    /// </summary>
    private static string By(ReportContext c) =>
        c.P.Get("by") is ByProduct or ByVariant or ByCategory or ByBrand ? c.P.Get("by")! : ByProduct;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c)
    {
        var label = By(c) switch
        {
            ByCategory => "Catégorie",
            ByBrand => "Marque",
            ByVariant => "Produit — variante",
            _ => "Produit"
        };
        var cols = new List<ReportColumn>
        {
            ReportColumn.Text("Libelle", label, weight: 2.4),
            ReportColumn.Int("QteVendue", "Qté vendue", total: true),
            ReportColumn.Int("QteRetournee", "Qté retournée", total: true),
            ReportColumn.Int("QteNette", "Qté nette", total: true),
            ReportColumn.Amount("CaHT", "CA HT net", total: true)
        };
        if (c.ShowCosts)
        {
            cols.Add(ReportColumn.Amount("Cout", "Coût net", total: true));
            cols.Add(ReportColumn.Amount("Marge", "Marge", total: true));
            cols.Add(ReportColumn.Pct("TauxMarge", "Taux de marge", MargeTotalSql));
        }
        // The share column is added after the optional cost columns and has no total or totalSql.
        cols.Add(ReportColumn.Pct("Part", "Part du CA"));
        return cols;
    }

    public override ReportQuery Query(ReportContext c)
    {
        // key is the displayed label and group is the GROUP BY. Category and brand group on their
        // label, with blank or whitespace-only values merged into one bucket. Product groups on
        // f.ProductId, so two products with the same label stay on separate rows. Variant groups
        // on product and variant and shows the variant label when it is non-empty. A line with no
        // matching product concatenates to NULL and is labelled 'Non classé'.
        var (key, group) = By(c) switch
        {
            ByCategory => ("COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé')",
                "COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé')"),
            ByBrand => ("COALESCE(NULLIF(TRIM(p.Marque), ''), 'Sans marque')",
                "COALESCE(NULLIF(TRIM(p.Marque), ''), 'Sans marque')"),
            ByVariant => ("COALESCE(CASE WHEN pv.Libelle IS NOT NULL AND pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle || ' (' || pv.Reference || ')' ELSE p.Name || ' (' || p.Reference || ')' END, 'Non classé')",
                "f.ProductId, f.VariantId"),
            _ => ("COALESCE(p.Name || ' (' || p.Reference || ')', 'Non classé')", "f.ProductId")
        };
        var marge = c.ShowCosts ? ", SUM(f.Cout) AS Cout, SUM(f.HT) - SUM(f.Cout) AS Marge, (SUM(f.HT) - SUM(f.Cout)) * 100.0 / NULLIF(SUM(f.HT), 0) AS TauxMarge" : "";
        // Filtre catégorie : inclut la descendance si la catégorie a des sous-catégories.
        var catFilter = c.P.Has("cat")
            ? "WHERE (COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') = @cat OR substr(COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé'), 1, length(@cat) + 3) = @cat || ' > ')" : "";
        // The category filter compares a prefix of length(@cat) + 3 with @cat || ' > '. With @cat
        // 'Boissons', 11 characters are compared with 'Boissons > ', so 'Boissons > Jus' matches
        // and 'BoissonsX' does not. Part divides each group by the window sum of all groups after
        // filtering: groups of 300 and 100 give 75 and 25.
        var sql = $@"
            SELECT {key} AS Libelle, SUM(f.QteVendue) AS QteVendue, SUM(f.QteRetournee) AS QteRetournee,
                   SUM(f.QteVendue) - SUM(f.QteRetournee) AS QteNette, SUM(f.HT) AS CaHT{marge},
                   SUM(f.HT) * 100.0 / NULLIF(SUM(SUM(f.HT)) OVER (), 0) AS Part
            FROM ({ReportSql.SalesLineFacts(c.ShowCosts, c.VendorId != null, SaleFilters(c))}) f
            LEFT JOIN Products p ON p.Id = f.ProductId
            LEFT JOIN ProductVariants pv ON pv.Id = f.VariantId
            {catFilter}
            GROUP BY {group}";
        // @cat is bound only here, because only this query can reference it.
        return Build(sql, c).Set("@cat", c.P.Get("cat")).Order("CaHT", descending: true);
    }

    /// <summary>
    /// Unlike V1, these cards read the report's own totals, so they follow the category, client and
    /// seller filters. RowCount is the number of groups.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        var cards = new List<ReportCard>
        {
            ReportCard.Amount("CA HT net", totals.Get("CaHT"), "", "#15803D"),
            ReportCard.Count("Quantité nette vendue", totals.Get("QteNette"),
                PdfExportService.Rep("dont {0:N0} retournée(s)", totals.Get("QteRetournee")))
        };
        var unite = By(c) switch { ByCategory => "Catégories", ByBrand => "Marques", ByVariant => "Variantes", _ => "Produits" };
        cards.Add(ReportCard.Count(unite, totals.RowCount, ""));
        if (c.ShowCosts) cards.Add(ReportCard.Amount("Marge", totals.Get("Marge"),
            PdfExportService.Rep("Taux de marge : {0:0.0} %", totals.Get("TauxMarge")), "#7C3AED"));
        return Task.FromResult<IReadOnlyList<ReportCard>>(cards);
    }

    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        // Category grouping gets a donut of the full breakdown; every other grouping gets the ten
        // largest rows as bars.
        if (By(c) == ByCategory)
        {
            var slices = await CategoryBreakdownAsync(c, Query(c));
            return DonutOf("Répartition du CA HT net par catégorie", slices);
        }
        // The LIMIT applies after sorting by CaHT, so ties at the tenth place are cut arbitrarily.
        var data = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db,
            $"SELECT r.Libelle, r.CaHT FROM ({data.Sql}) r ORDER BY r.CaHT DESC LIMIT 10", data.Parameters);
        return new ReportChart
        {
            Kind = ReportChartKind.Bar,
            Title = "Top 10 par CA HT net",
            Labels = rows.Select(r => Shorten(r[0]?.ToString())).ToArray(),
            Series = { new ReportChartSeries
                { Name = "CA HT net", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#0066FF" } }
        };
    }

    /// <summary>
    /// Null or empty gives "—". Longer text keeps max − 1 characters plus an ellipsis, so a
    /// 30-character label with max 22 becomes 21 characters followed by "…".
    /// </summary>
    internal static string Shorten(string? text, int max = 22) => string.IsNullOrEmpty(text) ? "—" :
        text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>
    /// Répartition par catégorie du chiffre d'affaires HT net : les plus fortes
    /// catégories, les autres regroupées, avec une ligne distincte pour ce qui
    /// n'est rattaché à aucune catégorie. Aucune vente n'est retirée.
    /// </summary>
    internal static async Task<List<(string Name, double Value)>> CategoryBreakdownAsync(
        ReportContext c, ReportQuery byCategoryQuery)
    {
        // Every category row is read, largest CaHT first, and a null label joins the 'Non classé'
        // bucket.
        var all = (await ReportEngine.RowsAsync(c.Db,
                $"SELECT r.Libelle, r.CaHT FROM ({byCategoryQuery.Sql}) r ORDER BY r.CaHT DESC",
                byCategoryQuery.Parameters))
            .Select(r => (Name: r[0]?.ToString() ?? "Non classé", Value: ReportValue.ToDouble(r[1]))).ToList();
        // Unassigned revenue is kept apart so it never takes one of the five named slices. Six
        // named categories plus unassigned sales give five slices, then 'Autres', then 'Non
        // classé'. A bucket whose absolute sum is under 0.005 is dropped.
        var unassigned = all.Where(x => x.Name == "Non classé").Sum(x => x.Value);
        var named = all.Where(x => x.Name != "Non classé").ToList();
        var slices = named.Take(5).ToList();
        var otherNamed = named.Skip(5).Sum(x => x.Value);
        if (System.Math.Abs(otherNamed) >= 0.005) slices.Add(("Autres", otherNamed));
        if (System.Math.Abs(unassigned) >= 0.005) slices.Add(("Non classé", unassigned));
        return slices;
    }

    /// <summary>
    /// The centre shows the signed sum of all slices, while negative wedges are drawn as zero.
    /// Slices of 100 and −20 draw 100 and 0 but show 80.
    /// </summary>
    internal static ReportChart DonutOf(string title, List<(string Name, double Value)> slices)
    {
        var total = slices.Sum(s => s.Value);
        return new ReportChart
        {
            Kind = ReportChartKind.Donut,
            Title = title,
            Labels = slices.Select(s => s.Name).ToArray(),
            Series = { new ReportChartSeries
                { Name = title, Values = slices.Select(s => System.Math.Max(0, s.Value)).ToArray() } },
            CenterText = ReportValue.FormatNumber(total),
            CenterSubtitle = Mon_Gestionnaire_Pro.Common.AppConfig.Currency
        };
    }

    /// <summary>
    /// The dashboard total is unfiltered, so the check runs only when NoFilter holds for cat,
    /// client and seller; otherwise no check is returned.
    /// </summary>
    public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) =>
        NoFilter(c, "cat", "client", "seller")
            ? CheckCaAsync(c, totals)
            : Task.FromResult<ReportCheck?>(null);
}

/// <summary>Ventes par client, avec panier moyen, dernière vente et solde à encaisser.</summary>
public sealed class SalesByCustomerReport : SalesReportBase
{
    // Le comptoir n'a pas d'Id propre : il est regroupé sous 0.
    private const string ClientKey =
        "(CASE WHEN c.Id IS NULL OR LOWER(c.Nom) = 'client comptant' THEN 0 ELSE c.Id END)";

    // Restes à encaisser par pièce client (ventes et soldes d'ouverture) à la date @asOf.
    private const string TradeRowsSql = @"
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

    public override string Id => "V3";
    public override string Name => "Ventes par client";
    public override string Description =>
        "Nombre de ventes, CA, panier moyen, marge, dernière vente et solde dû par client.";

    /// <summary>
    /// Only the customer filter is offered here.
    /// </summary>
    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) => new[] { ReportFilters.Customer() };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c)
    {
        var cols = new List<ReportColumn>
        {
            ReportColumn.Text("Client", "Client", weight: 2.2),
            ReportColumn.Int("NbVentes", "Ventes", total: true),
            ReportColumn.Amount("CaHT", "CA HT net", total: true),
            ReportColumn.Amount("CaTTC", "CA TTC", total: true),
            ReportColumn.Amount("Panier", "Panier moyen", total: true, totalSql: PanierTotalSql)
        };
        // The margin column is optional, but the last-sale date and balance always stay at the
        // end.
        if (c.ShowCosts) cols.Add(ReportColumn.Amount("Marge", "Marge", total: true));
        cols.Add(ReportColumn.Date("DerniereVente", "Dernière vente"));
        cols.Add(ReportColumn.Amount("SoldeDu", "Solde dû", total: true));
        return cols;
    }

    public override ReportQuery Query(ReportContext c)
    {
        // Unlike V1 and V2, this fragment ends with a comma because it sits before DerniereVente.
        var marge = c.ShowCosts ? "SUM(f.HT) - SUM(f.Cout) AS Marge, " : "";
        // The main GROUP BY and the balance subquery d use the same ClientKey, so cash-counter
        // sales and their balances merge into one row. d has one row per key, so MAX(d.Solde) just
        // picks it up again across fact rows, and COALESCE gives 0 to customers owing nothing.
        // Only fact rows with NbVentes = 1 set DerniereVente. A customer with a balance but no
        // sales in the period gets no row, because d is only left-joined.
        var sql = $@"
            SELECT CASE WHEN {ClientKey} = 0 THEN 'Client comptant' ELSE c.Nom END AS Client,
                   SUM(f.NbVentes) AS NbVentes, SUM(f.HT) AS CaHT, SUM(f.TTC) AS CaTTC, SUM(f.HT) / NULLIF(SUM(f.NbVentes), 0) AS Panier,
                   {marge}MAX(CASE WHEN f.NbVentes = 1 THEN f.Jour END) AS DerniereVente,
                   COALESCE(MAX(d.Solde), 0) AS SoldeDu
            FROM ({ReportSql.SalesFacts(withCost: c.ShowCosts, vendor: c.VendorId != null, extraWhere: SaleFilters(c))}) f
            LEFT JOIN Customers c ON c.Id = f.CustomerId
            LEFT JOIN (
                SELECT {ClientKey} AS K, SUM(rc.Reste) AS Solde
                FROM ({TradeRowsSql}) rc
                LEFT JOIN Customers c ON c.Id = rc.CustomerId
                GROUP BY {ClientKey}
            ) d ON d.K = {ClientKey}
            GROUP BY {ClientKey}";
        var query = Build(sql, c).Order("CaHT", descending: true);
        // The balance is computed as of c.Now, not the period end. Per sale, the remainder is the
        // gross total net of credit notes minus payments net of refunds, floored at zero: a total
        // of 120, a credit note of 20, 50 paid and 10 refunded give 100 − 40 = 60. When @asOfNow
        // is 1, MontantPaye replaces the summed payments. Opening balances count only after a
        // validated go-live date on or before @asOf.
        foreach (var (k, v) in ReportSql.AsOfParams(c.Now, c.Now)) query.Set(k, v);
        return query;
    }

    /// <summary>
    /// The two card sets differ only by the margin card.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult<IReadOnlyList<ReportCard>>(c.ShowCosts
            ? Cards(
                ReportCard.Amount("CA HT net", totals.Get("CaHT"), "", "#15803D"),
                ReportCard.Count("Clients", totals.RowCount, ""),
                ReportCard.Amount("Marge", totals.Get("Marge"), "", "#7C3AED"),
                ReportCard.Amount("Solde dû par ces clients", totals.Get("SoldeDu"), "", "#D97706"))
            : Cards(
                ReportCard.Amount("CA HT net", totals.Get("CaHT"), "", "#15803D"),
                ReportCard.Count("Clients", totals.RowCount, ""),
                ReportCard.Amount("Solde dû par ces clients", totals.Get("SoldeDu"), "", "#D97706")));

    /// <summary>
    /// A customer filter narrows the rows below the dashboard total, so no check is returned then.
    /// </summary>
    public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) =>
        NoFilter(c, "client")
            ? CheckCaAsync(c, totals)
            : Task.FromResult<ReportCheck?>(null);
}
