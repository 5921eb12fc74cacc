/*
 * Defines four purchase and expense reports on a shared base class. Each one declares an
 * identifier, a display name, its columns and an SQL query with bound period parameters, then
 * builds summary cards from the totals of the query's columns. The expense reports merge expense
 * records with validated miscellaneous 'Depense' operations through UNION ALL. They also rerun
 * their own query inside an outer SELECT to draw a donut chart, and check their HT total against
 * the expenses figure from BusinessMetricsService. The two purchase reports read reception records
 * and turn optional supplier, product or status filters into extra WHERE clauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Dépenses HT, TVA et TTC par catégorie (hors achats de marchandises).</summary>
public sealed class ExpensesByCategoryReport : PurchaseReportBase
{
    public override string Id => "A3";

    public override string Name => "Dépenses par catégorie";

    public override string Description => "Dépenses HT, TVA et TTC par catégorie (et par nature pour les opérations diverses), hors achats de marchandises.";

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Categorie", "Catégorie", 2.4),
        ReportColumn.Int("Nb", "Dépenses"),
        ReportColumn.Amount("HT", "Montant HT"),
        ReportColumn.Amount("TVA", "TVA"),
        ReportColumn.Amount("TTC", "Montant TTC"),
        ReportColumn.Pct("Part", "Part")
    };

    /// <summary>
    /// Both branches of the inner UNION ALL return the same four columns (label, HT, TVA, TTC), so
    /// they can be grouped together. A nature label and a category label that are equal fall into
    /// one group. Cancelled expenses and operations that are not validated are left out.
    /// SUM(SUM(x.HT)) OVER () is the grand total across all groups, so groups of 300 and 100 get a
    /// Part of 75 and 25. NULLIF turns a zero total into NULL instead of a division error.
    /// </summary>
    public override ReportQuery Query(ReportContext c)
        => new ReportQuery($@"
        SELECT x.Categorie AS Categorie, COUNT(*) AS Nb, SUM(x.HT) AS HT, SUM(x.TVA) AS TVA, SUM(x.TTC) AS TTC,
               SUM(x.HT) * 100.0 / NULLIF(SUM(SUM(x.HT)) OVER (), 0) AS Part
        FROM (
            SELECT COALESCE(ec.Libelle, 'Sans catégorie') AS Categorie, CAST(e.MontantHT AS REAL) AS HT,
                   CAST(e.MontantTVA AS REAL) AS TVA, CAST(e.MontantTTC AS REAL) AS TTC
            FROM Expenses e
            LEFT JOIN ExpenseCategories ec ON ec.Id = e.CategoryId
            WHERE e.Date >= @start AND e.Date <= @end AND e.Statut <> 'Annulee'
            UNION ALL
            SELECT COALESCE(n.Libelle, 'Sans nature'), CAST(o.MontantHT AS REAL), CAST(o.MontantTVA AS REAL), CAST(o.MontantTTC AS REAL)
            FROM MiscOperations o
            LEFT JOIN OperationNatures n ON n.Id = o.NatureId
            WHERE o.Type = 'Depense' AND o.Statut = 'Validee' AND o.Date >= @start AND o.Date <= @end
        ) x
        GROUP BY x.Categorie")
        .Set("@start", c.P.Start).Set("@end", c.P.End)
        .Order("HT", descending: true);

    /// <summary>
    /// The count card shows the summed Nb column, with the number of result rows (one per category)
    /// on its second line.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
        => Task.FromResult(Cards(
            ReportCard.Amount("Dépenses HT", totals.Get("HT"), "", "#0066FF"),
            ReportCard.Amount("TVA", totals.Get("TVA"), "", "#0F172A"),
            ReportCard.Amount("Dépenses TTC", totals.Get("TTC"), "", "#0F172A"),
            ReportCard.Count("Nombre de dépenses", totals.Get("Nb"), PdfExportService.Rep("{0:N0} catégorie(s)", totals.RowCount))));

    /// <summary>
    /// Wraps the report query as a subquery and sorts it by HT descending, so the first six rows
    /// are the largest categories. All rows after those six are added into one "Autres" slice, so
    /// nine categories give six slices plus one. A null label is shown as "—".
    /// </summary>
    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        var q = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db,
            "SELECT r.Categorie, r.HT FROM (" + q.Sql + ") r ORDER BY r.HT DESC", q.Parameters);
        var slices = rows.Take(6).Select(r => (r[0]?.ToString() ?? "—", ReportValue.ToDouble(r[1]))).ToList();
        double rest = rows.Skip(6).Sum(r => ReportValue.ToDouble(r[1]));
        if (rest > 0) slices.Add(("Autres", rest));
        return SalesByProductReport.DonutOf("Répartition des dépenses HT", slices);
    }

    /// <summary>
    /// Compares the table's HT total with the expenses HT that BusinessMetricsService returns for
    /// the same bounds. The messages say the two should match the "Dépenses" card and the
    /// dashboard.
    /// </summary>
    public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        decimal reference = await BusinessMetricsService.GetExpensesHTAsync(c.Db, c.P.Start, c.P.End);
        return ReportCheck.Compare(totals.Get("HT"), (double)reference, "Total identique à la carte « Dépenses » et au tableau de bord", "la carte « Dépenses »");
    }
}

/// <summary>Dépenses par nature avec comparaison à la période précédente.</summary>
public sealed class ExpensesByNatureReport : PurchaseReportBase
{
    /// <summary>
    /// This source has no date filter; the period bounds are applied outside it, so one scan serves
    /// both the current and the previous period. For an expense, the nature is the lowest-Id
    /// OperationNatures row whose LegacyCategoryId matches the expense's category, else the
    /// category label, else 'Sans nature', and the account comes from the category. A miscellaneous
    /// operation carries its own nature and account. Compte is "number — label", or "—" when the
    /// account or either of its parts is missing.
    /// </summary>
    private const string Source = @"
            SELECT COALESCE((SELECT n.Libelle FROM OperationNatures n WHERE n.LegacyCategoryId = e.CategoryId ORDER BY n.Id LIMIT 1), ec.Libelle, 'Sans nature') AS Nature,
                   COALESCE(a.Numero || ' — ' || a.Libelle, '—') AS Compte, e.Date AS D, CAST(e.MontantHT AS REAL) AS HT
            FROM Expenses e
            LEFT JOIN ExpenseCategories ec ON ec.Id = e.CategoryId
            LEFT JOIN Accounts a ON a.Id = ec.AccountId
            WHERE e.Statut <> 'Annulee'
            UNION ALL
            SELECT COALESCE(n.Libelle, 'Sans nature'), COALESCE(a.Numero || ' — ' || a.Libelle, '—'), o.Date, CAST(o.MontantHT AS REAL)
            FROM MiscOperations o
            LEFT JOIN OperationNatures n ON n.Id = o.NatureId
            LEFT JOIN Accounts a ON a.Id = o.AccountId
            WHERE o.Type = 'Depense' AND o.Statut = 'Validee'";

    public override string Id => "A5";

    public override string Name => "Dépenses par nature";

    public override string Description => "Dépenses HT par nature et par compte, comparées à la période précédente.";

    /// <summary>
    /// The Evolution column receives its own SQL expression over rows aliased r. It applies the
    /// same ratio as the query's Evolution column, but to the summed HT and Precedent values.
    /// </summary>
    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Nature", "Nature", 2.2),
        ReportColumn.Text("Compte", "Compte", 1.8),
        ReportColumn.Int("Nb", "Opérations"),
        ReportColumn.Amount("HT", "Période"),
        ReportColumn.Amount("Precedent", "Période précédente"),
        ReportColumn.Amount("Ecart", "Écart"),
        ReportColumn.Pct("Evolution", "Évolution", "(SUM(r.HT) - SUM(r.Precedent)) * 100.0 / NULLIF(SUM(r.Precedent), 0)")
    };

    /// <summary>
    /// Keeps rows dated in either window and splits them with CASE sums. Each nature and account
    /// pair gets its current count and HT, its previous HT, the difference and the percentage
    /// change. A pair seen only in the previous period still appears, with Nb and HT at 0.
    /// Evolution is NULL when the previous HT is 0. For example, 1200 now against 1000 before gives
    /// an Ecart of 200 and an Evolution of 20.
    /// </summary>
    public override ReportQuery Query(ReportContext c)
        => new ReportQuery($@"
        SELECT x.Nature AS Nature, x.Compte AS Compte,
               SUM(CASE WHEN x.D >= @start AND x.D <= @end THEN 1 ELSE 0 END) AS Nb,
               SUM(CASE WHEN x.D >= @start AND x.D <= @end THEN x.HT ELSE 0 END) AS HT,
               SUM(CASE WHEN x.D >= @pstart AND x.D <= @pend THEN x.HT ELSE 0 END) AS Precedent,
               SUM(CASE WHEN x.D >= @start AND x.D <= @end THEN x.HT ELSE 0 END) - SUM(CASE WHEN x.D >= @pstart AND x.D <= @pend THEN x.HT ELSE 0 END) AS Ecart,
               (SUM(CASE WHEN x.D >= @start AND x.D <= @end THEN x.HT ELSE 0 END) - SUM(CASE WHEN x.D >= @pstart AND x.D <= @pend THEN x.HT ELSE 0 END)) * 100.0
                   / NULLIF(SUM(CASE WHEN x.D >= @pstart AND x.D <= @pend THEN x.HT ELSE 0 END), 0) AS Evolution
        FROM ({Source}) x
        WHERE (x.D >= @start AND x.D <= @end) OR (x.D >= @pstart AND x.D <= @pend)
        GROUP BY x.Nature, x.Compte")
        .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@pstart", c.P.PrevStart).Set("@pend", c.P.PrevEnd)
        .Order("HT", descending: true);

    /// <summary>
    /// A positive Ecart means spending grew, so that card turns red; zero or a decrease shows
    /// green.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
        => Task.FromResult(Cards(
            ReportCard.Amount("Dépenses HT de la période", totals.Get("HT"), "", "#0066FF"),
            ReportCard.Amount("Période précédente", totals.Get("Precedent"), "", "#0F172A"),
            ReportCard.Amount("Écart", totals.Get("Ecart"), "", totals.Get("Ecart") > 0 ? "#DC2626" : "#16A34A"),
            ReportCard.Count("Opérations", totals.Get("Nb"), PdfExportService.Rep("{0:N0} nature(s)", totals.RowCount))));

    /// <summary>
    /// The query groups by nature and account, so the outer SELECT sums HT again per nature alone.
    /// Natures without positive HT are left out of the six named slices. Negative values count as 0
    /// in the "Autres" sum. When no slice remains, null is returned instead of an empty donut.
    /// </summary>
    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        var q = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db,
            "SELECT r.Nature, SUM(r.HT) FROM (" + q.Sql + ") r GROUP BY r.Nature ORDER BY 2 DESC", q.Parameters);
        var slices = rows.Where(r => ReportValue.ToDouble(r[1]) > 0).Take(6)
            .Select(r => (r[0]?.ToString() ?? "—", ReportValue.ToDouble(r[1]))).ToList();
        double rest = rows.Skip(6).Sum(r => Math.Max(0, ReportValue.ToDouble(r[1])));
        if (rest > 0) slices.Add(("Autres", rest));
        return slices.Count == 0 ? null : SalesByProductReport.DonutOf("Répartition des dépenses HT par nature", slices);
    }

    /// <summary>
    /// Runs the same check as the category report, against the same BusinessMetricsService figure.
    /// </summary>
    public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        decimal reference = await BusinessMetricsService.GetExpensesHTAsync(c.Db, c.P.Start, c.P.End);
        return ReportCheck.Compare(totals.Get("HT"), (double)reference, "Total identique à la carte « Dépenses » et au tableau de bord", "la carte « Dépenses »");
    }
}

/// <summary>Détail des achats : lignes de réception avec montants, échéances et statut de paiement.</summary>
public sealed class PurchasesDetailReport : PurchaseReportBase
{
    public override string Id => "A4";

    public override string Name => "Détail des achats";

    public override string Description => "Liste des achats fournisseurs avec montants, échéances et statut de paiement.";

    /// <summary>
    /// The payment-status filter offers every value in DebtStatus.All. Query compares the chosen
    /// value with the same COALESCE expression it displays, so the filter and the shown status
    /// always agree.
    /// </summary>
    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) => new[]
    {
        ReportFilters.Supplier("Fournisseur"),
        ReportFilters.Product("Tous les produits"),
        new ReportFilterDefinition
        {
            Key = "statut", Label = "Statut de paiement", AllLabel = "Tous les statuts",
            Options = (_, _) => Task.FromResult(DebtStatus.All.Select(s => new ReportFilterOption { Value = s, Label = s }).ToList())
        }
    };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Date("Date", "Date"),
        ReportColumn.Text("Commande", "N° commande", 1.2),
        ReportColumn.Text("Facture", "Facture fournisseur", 1.3),
        ReportColumn.Text("Fournisseur", "Fournisseur", 1.7),
        ReportColumn.Text("Produit", "Produit", 2.0),
        ReportColumn.Int("Quantite", "Quantité"),
        ReportColumn.Amount("Cout", "Coût unitaire HT", total: false),
        ReportColumn.Amount("HT", "Total HT"),
        ReportColumn.Amount("TVA", "TVA"),
        ReportColumn.Amount("TTC", "TTC"),
        ReportColumn.Date("Echeance", "Échéance"),
        ReportColumn.Text("Statut", "Paiement", 1.3)
    };

    /// <summary>
    /// Each filter adds an AND clause only when its value is present, though every parameter is
    /// bound either way. HT is received quantity times unit cost. TVA is HT times the rate over
    /// 100, rounded by ROUND to a whole number, and TTC is HT plus the rounded TVA. For example, 3
    /// units at 1000 with 18 % give 3000, 540 and 3540, while one unit at 333 gives a TVA of 59.94,
    /// rounded to 60. A reception with no supplier-debt row shows as 'Payée'.
    /// </summary>
    public override ReportQuery Query(ReportContext c)
    {
        string extra = "";
        if (c.P.GetInt("supplier") is not null) extra += " AND o.SupplierId = @supplier";
        if (c.P.GetInt("product") is not null) extra += " AND pl.ProductId = @product";
        if (c.P.Has("statut")) extra += " AND COALESCE(d.Statut, 'Payée') = @statut";

        return new ReportQuery($@"
            SELECT r.DateReception AS Date, o.Numero AS Commande, r.NumeroFactureFournisseur AS Facture, COALESCE(sup.Name, o.SupplierName, '—') AS Fournisseur,
                   COALESCE(p.Name, pl.ProductName, 'Produit') AS Produit, rl.Quantite AS Quantite, CAST(pl.CoutUnitaireHT AS REAL) AS Cout,
                   {"(rl.Quantite * CAST(pl.CoutUnitaireHT AS REAL))"} AS HT, ROUND({"(rl.Quantite * CAST(pl.CoutUnitaireHT AS REAL))"} * CAST(pl.TauxTVA AS REAL) / 100.0) AS TVA, {"(rl.Quantite * CAST(pl.CoutUnitaireHT AS REAL))"} + ROUND({"(rl.Quantite * CAST(pl.CoutUnitaireHT AS REAL))"} * CAST(pl.TauxTVA AS REAL) / 100.0) AS TTC,
                   r.DateEcheance AS Echeance, COALESCE(d.Statut, 'Payée') AS Statut
            {ReceptionLines}
            LEFT JOIN V_SupplierDebts d ON d.SourceType = 'Reception' AND d.SourceId = r.Id
            WHERE r.DateReception >= @start AND r.DateReception <= @end{extra}")
            .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@supplier", c.P.GetInt("supplier")).Set("@product", c.P.GetInt("product")).Set("@statut", c.P.Get("statut")).Order("Date", descending: true);
    }

    /// <summary>
    /// The first card counts result rows, which are reception lines; the second sums the Quantite
    /// column.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
        => Task.FromResult(Cards(
            ReportCard.Count("Lignes de réception", totals.RowCount, ""),
            ReportCard.Count("Quantité reçue", totals.Get("Quantite"), ""),
            ReportCard.Amount("Total HT", totals.Get("HT"), "", "#0D9488"),
            ReportCard.Amount("Total TTC", totals.Get("TTC"), "", "#0F172A")));
}

/// <summary>Rapprochement commande, réception et facture fournisseur : écarts de montant, factures manquantes et reliquats.</summary>
public sealed class PurchaseMatchingReport : PurchaseReportBase
{
    /// <summary>
    /// These labels are both the values that CaseSql produces and the options of the result filter,
    /// so one edit keeps the SQL output, the filter and the display aligned. With a tolerance of 1,
    /// an invoice of 1000.5 against 1000 received is Conforme, 1002 is FacturePlus and 998 is
    /// FactureMoins.
    /// </summary>
    public const string Conforme = "Conforme";
    public const string FactureNonSaisie = "Facture non saisie";
    public const string FacturePlus = "Facturé plus que reçu";
    public const string FactureMoins = "Facturé moins que reçu";

    public override string Id => "A6";

    public override string Name => "Rapprochement commande, réception, facture";

    public override string Description => "Compare la commande, la marchandise reçue et la facture du fournisseur : écarts de prix ou de quantité, factures manquantes, reliquats.";

    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) => new[]
    {
        ReportFilters.Supplier("Fournisseur"),
        new ReportFilterDefinition
        {
            Key = "statut", Label = "Résultat", AllLabel = "Tous les résultats",
            Options = (_, _) => Task.FromResult(new[] { Conforme, FactureNonSaisie, FacturePlus, FactureMoins }
                .Select(s => new ReportFilterOption { Value = s, Label = s }).ToList())
        }
    };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Date("Date", "Réception"),
        ReportColumn.Text("Commande", "N° commande", 1.2),
        ReportColumn.Text("Facture", "Facture fournisseur", 1.3),
        ReportColumn.Text("Fournisseur", "Fournisseur", 1.6),
        ReportColumn.Amount("Commande_TTC", "Commandé TTC", total: false),
        ReportColumn.Amount("Recu", "Reçu TTC"),
        ReportColumn.Amount("Facture_TTC", "Facturé TTC"),
        ReportColumn.Amount("Ecart", "Écart"),
        ReportColumn.Number("Reliquat", "Reste à livrer"),
        ReportColumn.Text("Statut", "Résultat", 1.4)
    };

    public override ReportQuery Query(ReportContext c)
    {
        string extra = string.Empty;
        if (c.P.GetInt("supplier") is not null) extra += " AND o.SupplierId = @supplier";
        if (c.P.Has("statut"))
            extra += $" AND ({CaseSql}) = @statut";
        return new ReportQuery($@"
            SELECT r.DateReception AS Date, o.Numero AS Commande, COALESCE(r.NumeroFactureFournisseur, '') AS Facture,
                   COALESCE(sup.Name, o.SupplierName, '—') AS Fournisseur,
                   CAST(o.TotalTTC AS REAL) AS Commande_TTC, CAST(r.TotalTTC AS REAL) AS Recu,
                   CAST(r.MontantFactureFournisseur AS REAL) AS Facture_TTC,
                   CASE WHEN r.MontantFactureFournisseur IS NULL THEN 0 ELSE CAST(r.MontantFactureFournisseur AS REAL) - CAST(r.TotalTTC AS REAL) END AS Ecart,
                   COALESCE((SELECT SUM(MAX(0, CAST(pl.QuantiteCommandee AS REAL) - CAST(pl.QuantiteRecue AS REAL))) FROM PurchaseLines pl WHERE pl.PurchaseOrderId = o.Id), 0) AS Reliquat,
                   {CaseSql} AS Statut
            FROM PurchaseReceptions r
            JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
            LEFT JOIN Suppliers sup ON sup.Id = o.SupplierId
            WHERE r.DateReception >= @start AND r.DateReception <= @end{extra}")
            .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@supplier", c.P.GetInt("supplier")).Set("@statut", c.P.Get("statut")).Order("Date", descending: true);
    }

    /// <summary>Résultat du rapprochement : facture absente, conforme à 1 près, ou facturée en plus ou en moins que le reçu.</summary>
    private const string CaseSql = @"CASE WHEN r.MontantFactureFournisseur IS NULL THEN '" + FactureNonSaisie + @"'
                 WHEN ABS(CAST(r.MontantFactureFournisseur AS REAL) - CAST(r.TotalTTC AS REAL)) <= 1 THEN '" + Conforme + @"'
                 WHEN CAST(r.MontantFactureFournisseur AS REAL) > CAST(r.TotalTTC AS REAL) THEN '" + FacturePlus + @"'
                 ELSE '" + FactureMoins + @"' END";

    /// <summary>
    /// The Écart card turns red once the absolute total gap exceeds 1, the same tolerance CaseSql
    /// applies to each reception.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
        => Task.FromResult(Cards(
            ReportCard.Count("Réceptions", totals.RowCount, ""),
            ReportCard.Amount("Reçu TTC", totals.Get("Recu"), "", "#0F172A"),
            ReportCard.Amount("Facturé TTC", totals.Get("Facture_TTC"), "", "#0D9488"),
            ReportCard.Amount("Écart total", totals.Get("Ecart"), "", Math.Abs(totals.Get("Ecart")) > 1 ? "#DC2626" : "#15803D")));
}
