/*
 * Defines four stock reports: valued stock, dormant stock with coverage, warranties near expiry,
 * and the timeline of one serial number. Each report declares its filters and columns and builds a
 * parameterised SQL query from the `ReportContext` filter values (`c.P`). It can then add summary
 * cards, an extra block, a consistency check or an empty-result message, using the column totals
 * or further queries on `c.Db`. None of them uses a period. The serial-number report depends on an
 * order of calls: `ResolveAsync` looks up the typed number and writes its id into the filter map
 * under `serialId`, and `Query` reads that key, so the lookup has to run first; `PrepareAsync` and
 * `CardsAsync` both run it.
 */
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>État des stocks : quantités, valeurs au coût (PUMP) et de vente.</summary>
public sealed class StockValueReport : StockReportBase
{
    /// <summary>
    /// Values accepted by the `by` filter; `ByVariants` compares the raw filter value with
    /// `ByVariant`, so any other value, or none, gives the per-product grouping.
    /// </summary>
    public const string ByProduct = "produit";
    public const string ByVariant = "variante";

    public override string Id => "S1";
    public override string Name => "Stock valorisé";
    public override string Description => "État des stocks : quantités, valeur au coût (PUMP), valeur de vente et marge potentielle.";
    public override bool UsesPeriod => false;

    public override IReadOnlyList<ReportFilterDefinition> Filters(Models.User user) =>
    [
        ReportFilterDefinition.Fixed("by", "Regrouper par", ByProduct, (ByProduct, "Article"), (ByVariant, "Variante")),
        ReportFilters.Category("cat"),
        ReportFilters.Location(),
        ReportFilters.Supplier("Fournisseur principal")
    ];

    /// <summary>
    /// Column keys must match the aliases selected by both variants of the final SQL in `Query`.
    /// The columns marked `total: true` are the ones `CardsAsync` and `CheckAsync` later read
    /// through `totals.Get`.
    /// </summary>
    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Text("Produit", ByVariants(c) ? "Produit — variante" : "Produit", 2.2),
        ReportColumn.Text("Reference", "Référence", 1.2),
        ReportColumn.Text("Categorie", "Catégorie", 1.2),
        ReportColumn.Text("Emplacement", "Emplacement", 1.1),
        ReportColumn.Int("Stock", "Stock", total: true),
        ReportColumn.Amount("Pump", "PUMP", total: false),
        ReportColumn.Amount("ValeurCout", "Valeur au coût", total: true),
        ReportColumn.Amount("PrixHT", "Prix de vente HT", total: false),
        ReportColumn.Amount("ValeurVente", "Valeur de vente HT", total: true),
        ReportColumn.Amount("MargePotentielle", "Marge potentielle", total: true)
    ];

    public override ReportQuery Query(ReportContext c)
    {
        // The filter fragment is inserted into both branches of the union, so products without
        // variants and variant rows are filtered the same way.
        var filter = string.Empty;
        // An empty or blank category is treated as 'Non classé'. The second test also matches
        // subcategories: with @cat = "Audio" (length 5), the first 8 characters of "Audio >
        // Casques" are "Audio > ", which equals @cat || ' > '.
        if (c.P.Has("cat"))
            filter += " AND (COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') = @cat OR substr(COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé'), 1, length(@cat) + 3) = @cat || ' > ')";
        if (c.P.Has("location"))
            filter += " AND TRIM(COALESCE(p.Emplacement, '')) = @location";
        // The supplier condition is added only when the value parses as an integer, the same
        // conversion later used to bind @supplier.
        if (c.P.GetInt("supplier") != null)
            filter += " AND p.SupplierId = @supplier";

        // Deux branches uniformes : un article sans variante (HasVariants = 0) donne une ligne, un article à
        // variantes (HasVariants = 1) donne une ligne par variante.
        const string family = "COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé')";
        // Serial-tracked products count their 'En stock' serial rows instead of using the Quantity
        // column; the variant branch repeats this per variant through sn.VariantId.
        var stockInSql = "(CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END)";
        // Inner union with one row per sellable item. ProductId, Article and ArticleRef always
        // carry the parent product, so the per-product mode can group variants back together.
        // PrixHT treats Price as tax-inclusive: Price 120 with TauxTva 20 gives ROUND(120 / 1.2,
        // 2) = 100. A rate of zero or below uses the price unchanged. Variants take their own
        // PrixAchat and fall back to the product price when pv.Price is NULL, but always use the
        // product's VAT rate.
        var html = $"""
SELECT p.Id AS ProductId, p.Name AS Article, p.Reference AS ArticleRef, p.Name AS Produit, p.Reference AS Reference,
       {family} AS Categorie, p.Emplacement AS Emplacement,
       {stockInSql} AS Stock, CAST(p.PrixAchat AS REAL) AS Pump, (CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(p.Price AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(p.Price AS REAL) END) AS PrixHT
FROM Products p
WHERE p.IsArchived = 0 AND p.HasVariants = 0{filter}
UNION ALL
SELECT p.Id, p.Name, p.Reference,
       CASE WHEN pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle ELSE p.Name END, pv.Reference,
       {family}, p.Emplacement,
       {"(CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END)"}, CAST(pv.PrixAchat AS REAL), (CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(COALESCE(pv.Price, p.Price) AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(COALESCE(pv.Price, p.Price) AS REAL) END)
FROM ProductVariants pv JOIN Products p ON p.Id = pv.ProductId
WHERE p.IsArchived = 0 AND p.HasVariants = 1{filter}
""";
        // Par variante : une ligne par rang. Par article : agrégation par produit, les colonnes de taux
        // (PUMP, prix HT) étant recalculées en moyenne pondérée par les unités.
        var sql = ByVariants(c)
            ? $"""
SELECT q.Produit, q.Reference, q.Categorie, q.Emplacement, q.Stock, q.Pump, q.Stock * q.Pump AS ValeurCout,
       q.PrixHT, q.Stock * q.PrixHT AS ValeurVente, q.Stock * (q.PrixHT - q.Pump) AS MargePotentielle
FROM ({html}) q
WHERE q.Stock <> 0
"""
            : $"""
SELECT g.Produit, g.Reference, g.Categorie, g.Emplacement, g.Stock, g.Pump, g.ValeurCout, g.PrixHT, g.ValeurVente, g.MargePotentielle
FROM (
    SELECT MAX(r.Article) AS Produit, MAX(r.ArticleRef) AS Reference, MAX(r.Categorie) AS Categorie, MAX(r.Emplacement) AS Emplacement,
           SUM(r.Stock) AS Stock,
           CASE WHEN COUNT(*) = 1 THEN MAX(r.Pump) ELSE SUM(r.Stock * r.Pump) / NULLIF(SUM(r.Stock), 0) END AS Pump,
           SUM(r.Stock * r.Pump) AS ValeurCout,
           CASE WHEN COUNT(*) = 1 THEN MAX(r.PrixHT) ELSE SUM(r.Stock * r.PrixHT) / NULLIF(SUM(r.Stock), 0) END AS PrixHT,
           SUM(r.Stock * r.PrixHT) AS ValeurVente,
           SUM(r.Stock * (r.PrixHT - r.Pump)) AS MargePotentielle
    FROM ({html}) r
    GROUP BY r.ProductId
) g
WHERE g.Stock <> 0
""";
        // All three parameters are bound even when their condition was not added to the SQL.
        return new ReportQuery(sql)
            .Set("@cat", c.P.Get("cat")).Set("@location", c.P.Get("location")).Set("@supplier", c.P.GetInt("supplier"))
            .Order("ValeurCout", true);
    }

    /// <summary>
    /// Card amounts reuse the column totals, so they always agree with the table footer. The count
    /// subtitle switches wording because a row is either a product or a variant, depending on `by`.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult<IReadOnlyList<ReportCard>>(ReportDefinition.Cards(
            ReportCard.Amount("Valeur du stock au coût", totals.Get("ValeurCout"), "", "#0066FF"),
            ReportCard.Amount("Valeur de vente HT", totals.Get("ValeurVente"), "", "#15803D"),
            ReportCard.Amount("Marge potentielle", totals.Get("MargePotentielle"), "", "#7C3AED"),
            ReportCard.Count("Unités en stock", totals.Get("Stock"), ByVariants(c) ? PdfExportService.Rep("{0:N0} ligne(s) article ou variante", totals.RowCount) : PdfExportService.Rep("{0:N0} produit(s)", totals.RowCount))));

    /// <summary>
    /// This query ignores the category, location and supplier filters.
    /// </summary>
    public override async Task<IReadOnlyList<ReportBlock>> BlocksAsync(ReportContext c)
    {
        // Unités hors stock vendable (défectueuses, au rebut, manquantes, retournées), chiffrées au coût.
        var others = await ReportEngine.RowsAsync(c.Db, """
            SELECT sn.Statut, COUNT(*), SUM(COALESCE(CAST(sn.CoutUnitaireHT AS REAL),
                       CASE WHEN p.HasVariants = 1 THEN CAST(pv.PrixAchat AS REAL) END, CAST(p.PrixAchat AS REAL), 0))
            FROM SerialNumbers sn JOIN Products p ON p.Id = sn.ProductId LEFT JOIN ProductVariants pv ON pv.Id = sn.VariantId
            WHERE sn.Statut NOT IN ('En stock', 'Vendu')
            GROUP BY sn.Statut
            UNION ALL
            SELECT 'Défectueux (sans numéro de série)', d.Unites, d.Valeur
            FROM (SELECT SUM(x.Unites) AS Unites, SUM(x.Valeur) AS Valeur FROM (
                      SELECT p.StockDefectueux AS Unites, p.StockDefectueux * CAST(p.PrixAchat AS REAL) AS Valeur
                      FROM Products p WHERE p.StockDefectueux > 0 AND p.TracksSerialNumbers = 0 AND p.HasVariants = 0
                      UNION ALL
                      SELECT pv.StockDefectueux, pv.StockDefectueux * CAST(pv.PrixAchat AS REAL)
                      FROM ProductVariants pv JOIN Products p ON p.Id = pv.ProductId
                      WHERE pv.StockDefectueux > 0 AND p.TracksSerialNumbers = 0 AND p.HasVariants = 1) x) d
            WHERE d.Unites > 0
            """);
        return
        [
            new ReportBlock
            {
                // Rows keep the query's column order: status, unit count, value. A NULL status is
                // shown as a dash.
                Title = "Hors stock vendable (non compté ci-dessus)",
                Headers = ["État", "Unités", "Valeur estimée au coût"],
                NumericColumns = [1, 2],
                Rows = others.Select(r => new[]
                {
                    r[0]?.ToString() ?? "—",
                    ReportValue.ToDouble(r[1]).ToString("N0", ReportValue.Culture),
                    ReportValue.FormatNumber(ReportValue.ToDouble(r[2]))
                }).ToList(),
                EmptyText = "Aucune unité défectueuse, au rebut, manquante ou retournée au fournisseur."
            }
        ];
    }

    public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        // The comparison is only meaningful on the unfiltered stock, so any category, location or
        // supplier filter skips it by returning null. The `by` grouping does not matter, because
        // ValeurCout sums Stock × Pump per row in both modes.
        if (!ReportDefinition.NoFilter(c, "cat", "location", "supplier")) return null;
        // Only the first element of the returned pair (value at cost) is compared; it is cast to
        // double to match the report total.
        var (valueAtCost, _) = await BusinessMetricsService.GetStockValueAsync(c.Db);
        return ReportCheck.Compare(totals.Get("ValeurCout"), (double)valueAtCost,
            "Total identique au tableau de bord", "la valeur du stock du tableau de bord");
    }

    /// <summary>Vrai quand le stock est détaillé variante par variante (pour choisir le libellé des colonnes).</summary>
    private static bool ByVariants(ReportContext c) => c.P.Get("by") == ByVariant;
}

/// <summary>Produits sans vente récente (stock dormant) et couverture en jours.</summary>
public sealed class DormantStockReport : StockReportBase
{
    public override string Id => "S2";
    public override string Name => "Stock dormant et couverture";
    public override string Description => "Produits sans vente récente, jours de couverture et valeur immobilisée.";
    public override bool UsesPeriod => false;

    public override IReadOnlyList<ReportFilterDefinition> Filters(Models.User user) =>
    [
        ReportFilterDefinition.Fixed("days", "Sans vente depuis", "90", ("30", "30 jours"), ("60", "60 jours"), ("90", "90 jours"), ("180", "180 jours"))
    ];

    /// <summary>
    /// Only the four offered durations are accepted; anything else, including a missing or
    /// non-numeric value, falls back to 90 days.
    /// </summary>
    private static int Days(ReportContext c) => c.P.GetInt("days") is 30 or 60 or 90 or 180 ? c.P.GetInt("days")!.Value : 90;

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Text("Produit", "Produit", 2.2),
        ReportColumn.Text("Reference", "Référence", 1.2),
        ReportColumn.Int("Stock", "Stock", total: true),
        ReportColumn.Date("DerniereVente", "Dernière vente"),
        ReportColumn.Number("VentesJour", "Ventes / jour (90 j)"),
        ReportColumn.Number("Couverture", "Couverture (jours)"),
        ReportColumn.Amount("Valeur", "Valeur immobilisée", total: true),
        ReportColumn.Text("Indicateur", "Indicateur", 1.2)
    ];

    public override ReportQuery Query(ReportContext c)
    {
        // Les ventes sont agrégées par produit en une seule passe sur les lignes de vente.
        return new ReportQuery("""
        SELECT q.Produit, q.Reference, q.Stock, q.DerniereVente, q.Qte90 / 90.0 AS VentesJour,
               CASE WHEN q.Qte90 > 0 THEN q.Stock * 90.0 / q.Qte90 END AS Couverture,
               q.Stock * q.Pump AS Valeur,
               CASE WHEN q.DerniereVente IS NULL OR q.DerniereVente < @dormant THEN 'Dormant'
                    WHEN q.Qte90 > 0 AND q.Stock * 90.0 / q.Qte90 < 15 THEN 'Rupture probable'
                    ELSE '' END AS Indicateur
        FROM (
            -- Étape 21B : les ventes sont agrégées par produit en un seul passage, au lieu de deux sous-requêtes par produit
            SELECT p.Name AS Produit, p.Reference AS Reference, (CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END) AS Stock, CAST(p.PrixAchat AS REAL) AS Pump,
                   v.DerniereVente AS DerniereVente, COALESCE(v.Qte90, 0) AS Qte90
            FROM Products p
            LEFT JOIN (
                SELECT l.ProductId AS ProductId, MAX(s.DateVente) AS DerniereVente,
                       SUM(CASE WHEN s.DateVente >= @since90 THEN l.Quantite - l.QuantiteRetournee ELSE 0 END) AS Qte90
                FROM SaleLines l JOIN Sales s ON s.Id = l.SaleId
                WHERE s.Statut IN ('Payée', 'Partiellement payée')
                GROUP BY l.ProductId
            ) v ON v.ProductId = p.Id
            WHERE p.IsArchived = 0
        ) q
        WHERE q.Stock > 0
        """)
            .Set("@dormant", c.Now.Date.AddDays(-Days(c))).Set("@since90", c.Now.Date.AddDays(-90))
            .Order("Valeur", true);
    }

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        // The card figures re-run the report's own SQL and parameters as a subquery, so they use
        // exactly the same rows and indicators as the table.
        var query = this.Query(c);
        // An aggregate with no GROUP BY always returns one row, so First cannot fail. COALESCE
        // turns the SUMs of an empty set into 0 instead of NULL.
        var row = (await ReportEngine.RowsAsync(c.Db, """
            SELECT COALESCE(SUM(CASE WHEN r.Indicateur = 'Dormant' THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN r.Indicateur = 'Dormant' THEN r.Valeur ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN r.Indicateur = 'Rupture probable' THEN 1 ELSE 0 END), 0)
            FROM (
            """ + query.Sql + ") r", query.Parameters)).First();
        return ReportDefinition.Cards(
            ReportCard.Count("Produits en stock", totals.RowCount),
            ReportCard.Count(PdfExportService.Rep("Produits dormants ({0} jours)", Days(c)), ReportValue.ToDouble(row[0])),
            ReportCard.Amount("Valeur dormante au coût", ReportValue.ToDouble(row[1]), color: "#D97706"),
            ReportCard.Count("Ruptures probables", ReportValue.ToDouble(row[2]), "Couverture inférieure à 15 jours"));
    }

    public override Task<string?> EmptyMessageAsync(ReportContext c) => Task.FromResult<string?>("Aucun produit en stock.");
}

/// <summary>Numéros de série vendus dont la garantie arrive à échéance (DureeGarantieMois).</summary>
public sealed class WarrantyReport : StockReportBase
{
    public override string Id => "S3";
    public override string Name => "Garanties à expirer";
    public override string Description => "Numéros de série vendus dont la garantie arrive à échéance, ou déjà expirée.";
    public override bool UsesPeriod => false;

    public override IReadOnlyList<ReportFilterDefinition> Filters(Models.User user) =>
    [
        ReportFilterDefinition.Fixed("days", "Fin de garantie dans les", "30", ("15", "15 jours"), ("30", "30 jours"), ("60", "60 jours"), ("90", "90 jours"), ("180", "180 jours")),
        new ReportFilterDefinition { Key = "expired", Label = "Déjà expirées", Kind = ReportFilterKind.Toggle }
    ];

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Text("Produit", "Produit", 2.0),
        ReportColumn.Text("NumeroSerie", "N° de série", 1.4),
        ReportColumn.Text("Client", "Client", 1.6),
        ReportColumn.Text("Facture", "Facture", 1.2),
        ReportColumn.Date("DateVente", "Date de vente"),
        ReportColumn.Date("FinGarantie", "Fin de garantie"),
        new ReportColumn { Key = "JoursRestants", Header = "Jours restants", Type = ReportColumnType.Integer, Weight = 0.9 }
    ];

    public override ReportQuery Query(ReportContext c)
    {
        // 'Déjà expirées' lists warranties ended before today. Otherwise the list covers those
        // ending from today up to @limit, both ends included. The comparisons are done on
        // 'yyyy-MM-dd' text, the format returned by SQLite's date().
        var filter = c.P.IsOn("expired") ? "q.FinGarantie < @today" : "q.FinGarantie >= @today AND q.FinGarantie <= @limit";
        // Two sources of sold serial numbers. The first is invoice lines that carry a serial
        // number, on paid or partly paid sales, where not every unit was returned. The second is
        // imported sale history, kept only while the serial is still marked 'Vendu'. The end of
        // warranty adds DureeGarantieMois months to the sale date with SQLite's date modifier, for
        // example '+12 months'. JoursRestants is the whole-day difference from today and is
        // negative for expired rows.
        return new ReportQuery($"""
            SELECT q.Produit, q.NumeroSerie, q.Client, q.Facture, q.DateVente, q.FinGarantie,
                   CAST(julianday(q.FinGarantie) - julianday(@today) AS INTEGER) AS JoursRestants
            FROM (
                SELECT p.Name AS Produit, sn.Numero AS NumeroSerie, COALESCE(c.Nom, s.NomClient, 'Client comptant') AS Client, s.Numero AS Facture,
                       s.DateVente AS DateVente, date(s.DateVente, '+' || p.DureeGarantieMois || ' months') AS FinGarantie
                FROM SaleLines l
                JOIN Sales s ON s.Id = l.SaleId
                JOIN Products p ON p.Id = l.ProductId
                JOIN SerialNumbers sn ON sn.Id = l.SerialNumberId
                LEFT JOIN Customers c ON c.Id = s.CustomerId
                -- Étape 21B : seules les lignes vendues avec un numéro de série sont lues (les autres étaient jointes pour rien)
                WHERE s.Statut IN ('Payée', 'Partiellement payée') AND p.DureeGarantieMois > 0 AND l.SerialNumberId IS NOT NULL AND l.QuantiteRetournee < l.Quantite
                UNION ALL
                -- Étape 20A : ventes antérieures au logiciel, reprises par import (aucune facture dans le logiciel)
                SELECT p.Name, sn.Numero, COALESCE(c.Nom, 'Client non renseigné'), COALESCE(NULLIF(h.FactureOrigine, ''), 'Historique importé'),
                       h.DateVente, date(h.DateVente, '+' || p.DureeGarantieMois || ' months')
                FROM SerialSaleHistory h
                JOIN SerialNumbers sn ON sn.Id = h.SerialNumberId
                JOIN Products p ON p.Id = sn.ProductId
                LEFT JOIN Customers c ON c.Id = h.CustomerId
                WHERE p.DureeGarantieMois > 0 AND sn.Statut = 'Vendu'
            ) q
            WHERE {filter}
            """)
            .Set("@today", c.Now.ToString("yyyy-MM-dd")).Set("@limit", c.Now.AddDays(c.P.GetInt("days") ?? 30).ToString("yyyy-MM-dd"))
            .Order("FinGarantie", c.P.IsOn("expired"));
    }

    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult<IReadOnlyList<ReportCard>>(ReportDefinition.Cards(
            ReportCard.Count(c.P.IsOn("expired") ? "Garanties expirées" : PdfExportService.Rep("Garanties expirant sous {0} jours", c.P.GetInt("days") ?? 30), totals.RowCount)));

    /// <summary>
    /// Explains an empty result. When no serial-tracked product has a warranty duration, the report
    /// can never return rows, so the message points to the product record rather than to the chosen
    /// delay.
    /// </summary>
    public override async Task<string?> EmptyMessageAsync(ReportContext c)
    {
        var withWarranty = await ReportEngine.NumberAsync(c.Db, "SELECT COUNT(*) FROM Products WHERE DureeGarantieMois > 0 AND TracksSerialNumbers = 1");
        return withWarranty == 0
            ? "Aucun produit suivi par numéro de série n'a de durée de garantie. Renseignez la durée de garantie dans la fiche du produit."
            : c.P.IsOn("expired") ? "Aucune garantie expirée." : "Aucune garantie n'arrive à échéance dans ce délai.";
    }
}

/// <summary>Chronologie complète d'un numéro de série : réception, ventes, retours, rebut.</summary>
public sealed class SerialTraceReport : StockReportBase
{
    public override string Id => "S4";
    public override string Name => "Traçabilité d'un numéro de série";
    public override string Description => "Chronologie d'un numéro : réception, vente (y compris historique importé), retours, ajustements et inventaires.";
    public override bool UsesPeriod => false;
    public override bool IsDirectExport => false;
    public override string? ExportTitle => "Fiche de traçabilité";

    public override IReadOnlyList<ReportFilterDefinition> Filters(Models.User user) =>
    [
        new ReportFilterDefinition { Key = "serial", Label = "Numéro de série", Kind = ReportFilterKind.Text, Placeholder = "Saisir ou scanner un numéro de série" }
    ];

    /// <summary>
    /// Returning a message instead of null reports a missing parameter; the prompt stays until a
    /// serial number has been entered.
    /// </summary>
    public override string? MissingParameter(ReportContext c) =>
        c.P.Has("serial") ? null : "Saisissez ou scannez un numéro de série, puis cliquez sur « Actualiser ».";

    public override string PeriodText(ReportContext c) => c.P.Has("serial") ? "N° " + c.P.Get("serial").Trim() : base.PeriodText(c);

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.DateTime("Date", "Date"),
        ReportColumn.Text("Evenement", "Événement", 1.4),
        ReportColumn.Text("Piece", "Pièce", 1.2),
        ReportColumn.Text("Tiers", "Tiers", 1.6),
        ReportColumn.Text("Detail", "Détail", 2.2),
        ReportColumn.Amount("Montant", "Montant", total: false)
    ];

    public override ReportQuery Query(ReportContext c) => new ReportQuery("""
        SELECT e.Date, e.Evenement, e.Piece, e.Tiers, e.Detail, e.Montant FROM (
            SELECT COALESCE(r.DateReception, sn.DateAjout) AS Date,
                   CASE WHEN r.Id IS NULL THEN 'Entrée en stock' ELSE 'Réception' END AS Evenement,
                   o.Numero AS Piece, COALESCE(sup.Name, o.SupplierName) AS Tiers,
                   CASE WHEN r.Id IS NOT NULL THEN 'Coût d''achat unitaire HT'
                        WHEN EXISTS (SELECT 1 FROM ImportBatchRecords ir WHERE ir.EntityType = 'SerialNumber' AND ir.Action = 'Create' AND ir.EntityId = sn.Id)
                            THEN 'Stock initial repris par import de données'
                        ELSE 'Ajout manuel du numéro' END AS Detail,
                   CAST(sn.CoutUnitaireHT AS REAL) AS Montant, 1 AS Ordre
            FROM SerialNumbers sn
            LEFT JOIN PurchaseReceptions r ON r.Id = sn.ReceptionId
            LEFT JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
            LEFT JOIN Suppliers sup ON sup.Id = o.SupplierId
            WHERE sn.Id = @id AND NOT EXISTS (SELECT 1 FROM SerialSaleHistory hx WHERE hx.SerialNumberId = sn.Id)
            UNION ALL
            SELECT h.DateVente, 'Vente historique (import)', NULLIF(h.FactureOrigine, ''), c.Nom,
                   'Vente antérieure au logiciel, reprise par import pour le suivi de la garantie', NULL, 2
            FROM SerialSaleHistory h LEFT JOIN Customers c ON c.Id = h.CustomerId
            WHERE h.SerialNumberId = @id
            UNION ALL
            SELECT s.DateVente, 'Vente', s.Numero, COALESCE(c.Nom, s.NomClient, 'Client comptant'),
                   'Prix de vente TTC — ' || s.Statut, CAST(l.TotalTTC AS REAL), 2
            FROM SaleLines l JOIN Sales s ON s.Id = l.SaleId LEFT JOIN Customers c ON c.Id = s.CustomerId
            WHERE l.SerialNumberId = @id
            UNION ALL
            SELECT cn.Date, 'Retour client', cn.Numero, COALESCE(c.Nom, s.NomClient, 'Client comptant'),
                   'État : ' || cnl.EtatRetour || ' — ' || cn.Motif, CAST(cnl.TotalTTC AS REAL), 3
            FROM CreditNoteLines cnl JOIN CreditNotes cn ON cn.Id = cnl.CreditNoteId
            LEFT JOIN Sales s ON s.Id = cn.SaleId LEFT JOIN Customers c ON c.Id = COALESCE(cn.CustomerId, s.CustomerId)
            WHERE cnl.SerialNumberId = @id
            UNION ALL
            SELECT sr.Date, 'Retour fournisseur', sr.Numero, sup.Name,
                   sr.Motif || CASE WHEN sr.Statut = 'Annule' THEN ' — retour annulé' ELSE '' END, CAST(srl.CoutUnitaireHTEstime AS REAL), 4
            FROM SupplierReturnLines srl JOIN SupplierReturns sr ON sr.Id = srl.ReturnId LEFT JOIN Suppliers sup ON sup.Id = sr.SupplierId
            WHERE srl.SerialNumberId = @id
            UNION ALL
            SELECT sa.Date, 'Ajustement de stock', sa.Numero, u.Nom,
                   sa.Motif || CASE WHEN sa.QuantiteDelta > 0 THEN ' (+1)' ELSE ' (−1)' END || COALESCE(' — ' || NULLIF(sa.Commentaire, ''), ''),
                   CAST(sa.ValeurDelta AS REAL), 5
            FROM StockAdjustments sa LEFT JOIN Users u ON u.Id = sa.UserId
            WHERE sa.SerialNumberId = @id
            UNION ALL
            SELECT COALESCE(ics.DateScan, ic.DateValidation, ic.DateOuverture), 'Inventaire', ic.Numero, NULL,
                   CASE WHEN ics.Trouve = 1 THEN 'Numéro trouvé au comptage' ELSE 'Numéro non trouvé au comptage' END || ' — inventaire ' || ic.Statut, NULL, 6
            FROM InventoryCountSerials ics JOIN InventoryCounts ic ON ic.Id = ics.CountId
            WHERE ics.SerialNumberId = @id
            UNION ALL
            SELECT sc.Date, 'Mise au rebut', NULL, u.Nom, sc.Motif, NULL, 7
            FROM ScrapRecords sc LEFT JOIN Users u ON u.Id = sc.UserId
            WHERE sc.SerialNumberId = @id
        ) e
        """).Set("@id", c.P.GetInt("serialId") ?? 0).Order("Date", false);

    /// <summary>
    /// Runs the lookup that fills `serialId`, which `Query` reads.
    /// </summary>
    public override Task PrepareAsync(ReportContext c) => ResolveAsync(c);

    /// <summary>Retrouve le numéro saisi avant exécution ; mémorise son identifiant.</summary>
    internal static async Task<object?[]?> ResolveAsync(ReportContext c)
    {
        // The entered number is trimmed and matched case-insensitively. LIMIT 1 keeps a single row
        // when several numbers differ only by case.
        var found = (await ReportEngine.RowsAsync(c.Db, """
            SELECT sn.Id, sn.Numero, sn.Statut, p.Name, p.Reference, CAST(sn.CoutUnitaireHT AS REAL)
            FROM SerialNumbers sn JOIN Products p ON p.Id = sn.ProductId
            WHERE sn.Numero = @numero COLLATE NOCASE LIMIT 1
            """, ReportEngine.Params(("@numero", c.P.Get("serial").Trim())))).FirstOrDefault();
        // The id is written back as a whole-number string, or "0" when nothing matched, so that
        // `Query` always finds an integer under `serialId`.
        c.P.Filters["serialId"] = found == null ? "0" : ReportValue.ToDouble(found[0]).ToString("0");
        return found;
    }

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        // The lookup is repeated here, not shared with `PrepareAsync`, so `serialId` is rewritten
        // with the same result. An unknown number produces no cards at all.
        var found = await ResolveAsync(c);
        if (found == null) return Array.Empty<ReportCard>();
        var cards = new List<ReportCard>
        {
            ReportCard.Of("Numéro de série", found[1]?.ToString() ?? "—"),
            ReportCard.Of("Produit", found[3]?.ToString() ?? "—", found[4]?.ToString() ?? string.Empty),
            ReportCard.Of("Statut actuel", found[2]?.ToString() ?? "—", color: "#0066FF")
        };
        // The purchase-cost card is added only when the serial has a unit cost recorded.
        if (found[5] != null) cards.Add(ReportCard.Amount("Coût d'achat HT", ReportValue.ToDouble(found[5]), color: "#0F172A"));
        return cards;
    }

    /// <summary>
    /// Shown when the entered number does not exist; the message quotes the trimmed input.
    /// </summary>
    public override Task<string?> EmptyMessageAsync(ReportContext c) =>
        Task.FromResult<string?>(PdfExportService.Rep("Aucun numéro de série « {0} » n'existe dans la base.", c.P.Get("serial").Trim()));
}
