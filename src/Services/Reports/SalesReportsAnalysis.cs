/*
 * Builds three sales reports over SQLite: a per-seller summary, a list of credit notes with
 * discount and return breakdowns, and a per-line sales detail. Each report writes its SQL as text
 * and passes it to Build(sql, c), which attaches the context parameters such as @start, @end and
 * @vendor. The report engine runs the query, and the cards read figures from the totals of the
 * resulting rows. Charts and extra blocks run further queries but reuse the same parameter set, so
 * every section of a report covers the same period and seller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports
{
    /// <summary>V4 — sales per seller with the discounts granted, the credit notes and below-cost sales.</summary>
    public sealed class SalesBySellerReport : SalesReportBase
    {
        public override string Id => "V4";
        public override string Name => "Ventes par vendeur";
        public override string Description => "CA, panier moyen, remises accordées, avoirs, ventes sous le coût et marge par vendeur.";

        /// <summary>
        /// Panier and RemisesPct carry their own total expressions because adding per-row averages
        /// or percentages gives a wrong total. For example, seller A with 10 of discount on 100 TTC
        /// (10 %) and seller B with 0 on 900 (0 %) would add up to 10 %. The expression recomputes
        /// the ratio from the sums: 10 * 100 / 1000 = 1 %.
        /// </summary>
        public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
        [
            ReportColumn.Text("Vendeur", "Vendeur", 1.8),
            ReportColumn.Int("NbVentes", "Ventes"),
            ReportColumn.Amount("CaHT", "CA HT net"),
            ReportColumn.Amount("Panier", "Panier moyen", true, PanierTotalSql),
            ReportColumn.Amount("Remises", "Remises"),
            ReportColumn.Pct("RemisesPct", "Remises (% du CA TTC)", "SUM(r.Remises) * 100.0 / NULLIF(SUM(r.TTCBrut), 0)"),
            ReportColumn.Int("NbAvoirs", "Avoirs"),
            ReportColumn.Amount("Avoirs", "Avoirs (HT)"),
            ReportColumn.Int("SousCout", "Ventes sous le coût"),
            ReportColumn.Amount("Marge", "Marge")
        ];

        public override ReportQuery Query(ReportContext c)
        {
            // Sales facts are grouped per seller id. A missing user shows as '—', and NULLIF turns
            // a zero denominator into NULL rather than a division error: 1500 HT over 3 sales
            // gives a Panier of 500, while 0 sales gives NULL. Margin is net HT minus summed cost.
            var sql = $"""
                SELECT COALESCE(u.Nom, '—') AS Vendeur, SUM(f.NbVentes) AS NbVentes, SUM(f.HT) AS CaHT,
                       SUM(f.HT) / NULLIF(SUM(f.NbVentes), 0) AS Panier, SUM(f.Remises) AS Remises, SUM(f.TTCBrut) AS TTCBrut,
                       SUM(f.Remises) * 100.0 / NULLIF(SUM(f.TTCBrut), 0) AS RemisesPct,
                       SUM(f.NbAvoirs) AS NbAvoirs, SUM(f.AvoirsHT) AS Avoirs, COALESCE(MAX(b.N), 0) AS SousCout,
                       SUM(f.HT) - SUM(f.Cout) AS Marge
                FROM ({ReportSql.SalesFacts(true, false, string.Empty)}) f
                LEFT JOIN Users u ON u.Id = f.VendeurId
                LEFT JOIN (
                    SELECT s.VendeurId AS V, COUNT(DISTINCT s.Id) AS N
                    FROM SaleLines l
                    JOIN Sales s ON s.Id = l.SaleId
                    LEFT JOIN Products p ON p.Id = l.ProductId
                    WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente >= @start AND s.DateVente <= @end AND {SalesBelowCostReport.LossLine}
                    GROUP BY s.VendeurId
                ) b ON b.V IS f.VendeurId
                GROUP BY f.VendeurId
                """;
            return Build(sql, c).Order("CaHT", true);
        }

        public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
            Task.FromResult<IReadOnlyList<ReportCard>>(Cards(
            [
                ReportCard.Amount("CA HT net", totals.Get("CaHT"), color: "#15803D"),
                ReportCard.Count("Vendeurs", totals.RowCount),
                ReportCard.Amount("Remises accordées", totals.Get("Remises"), PdfExportService.Rep("{0:0.0} % du CA TTC", totals.Get("RemisesPct")), "#D97706"),
                ReportCard.Amount("Marge", totals.Get("Marge"), color: "#7C3AED")
            ]));

        public override async Task<ReportChart?> ChartAsync(ReportContext c)
        {
            var q = Query(c);
            // Wraps the full report query as a subquery and keeps the 12 sellers with the highest
            // CaHT, reusing the report's own parameters. Labels are shortened to 22 characters
            // through SalesByProductReport.Shorten.
            var rows = await ReportEngine.RowsAsync(c.Db, $"SELECT r.Vendeur, r.CaHT FROM ({q.Sql}) r ORDER BY r.CaHT DESC LIMIT 12", q.Parameters, default);
            return new ReportChart
            {
                Kind = ReportChartKind.Bar,
                Title = "CA HT net par vendeur",
                Labels = [.. rows.Select(r => SalesByProductReport.Shorten(r[0]?.ToString(), 22))],
                Series = { new ReportChartSeries { Name = "CA HT net", Values = [.. rows.Select(r => ReportValue.ToDouble(r[1]))], Color = "#0066FF" } }
            };
        }

        /// <summary>
        /// Reuses the base class revenue check unchanged.
        /// </summary>
        public override Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) => CheckCaAsync(c, totals);
    }

    /// <summary>V5 — discounts granted to customers, credit notes by reason and returned goods by state.</summary>
    public sealed class DiscountsAndReturnsReport : SalesReportBase
    {
        public override string Id => "V5";
        public override string Name => "Remises, avoirs et retours";
        public override string Description => "Remises accordées, avoirs par motif, retours par état et détail des avoirs.";
        public override string[] Roles => SalesRoles;

        public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
        [
            ReportColumn.Date("Date", "Date"),
            ReportColumn.Text("Numero", "N° avoir", 1.2),
            ReportColumn.Text("Facture", "Facture", 1.2),
            ReportColumn.Text("Client", "Client", 1.8),
            ReportColumn.Text("Motif", "Motif", 1.6),
            ReportColumn.Text("Etat", "État du retour", 1.4),
            ReportColumn.Amount("TTC", "Montant TTC"),
            ReportColumn.Amount("Rembourse", "Remboursé")
        ];

        /// <summary>
        /// Shared by Query and BlocksAsync so the list and every block are restricted to the same
        /// seller. Because the condition tests s.VendeurId from a LEFT JOIN, credit notes with no
        /// linked sale are excluded whenever a vendor is set.
        /// </summary>
        static string Vendor(ReportContext c) => c.VendorId.HasValue ? " AND s.VendeurId = @vendor" : string.Empty;

        /// <summary>
        /// Etat concatenates the distinct return states of the credit note's lines and is NULL when
        /// it has none. The customer is taken from the credit note if present, otherwise from the
        /// sale. The name then falls back to the sale's free-text name and finally to 'Client
        /// comptant'.
        /// </summary>
        public override ReportQuery Query(ReportContext c) => Build($"""
            SELECT cn.Date AS Date, cn.Numero AS Numero, s.Numero AS Facture, COALESCE(c.Nom, s.NomClient, 'Client comptant') AS Client, cn.Motif AS Motif,
                   (SELECT GROUP_CONCAT(DISTINCT cnl.EtatRetour) FROM CreditNoteLines cnl WHERE cnl.CreditNoteId = cn.Id) AS Etat,
                   CAST(cn.TotalTTC AS REAL) AS TTC, CAST(cn.MontantRembourse AS REAL) AS Rembourse
            FROM CreditNotes cn
            LEFT JOIN Sales s ON s.Id = cn.SaleId
            LEFT JOIN Customers c ON c.Id = COALESCE(cn.CustomerId, s.CustomerId)
            WHERE cn.Date >= @start AND cn.Date <= @end{Vendor(c)}
            """, c).Order("Date", true);

        /// <summary>
        /// The discount card comes from the sales KPI for the same period and vendor, because the
        /// rows here are credit notes and hold no discount figures. The count, TTC and refund cards
        /// come from the row totals.
        /// </summary>
        public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
        {
            var k = await BusinessMetricsService.GetSalesKpiAsync(c.Db, c.P.Start, c.P.End, c.VendorId);
            return Cards(
            [
                ReportCard.Amount("Remises accordées", (double)k.Remises, color: "#D97706"),
                ReportCard.Count("Avoirs", totals.RowCount),
                ReportCard.Amount("Avoirs (TTC)", totals.Get("TTC"), color: "#DC2626"),
                ReportCard.Amount("Remboursé", totals.Get("Rembourse"), color: "#0F172A")
            ]);
        }

        public override async Task<IReadOnlyList<ReportBlock>?> BlocksAsync(ReportContext c)
        {
            // Build with empty SQL is used only to obtain the report's parameter set, so the block
            // queries share @start, @end and @vendor with the main query.
            var p = Build(string.Empty, c).Parameters;
            // Sale blocks filter on paid or partially paid sales by sale date. Credit note blocks
            // filter on the credit note date and keep the vendor condition, which is why they LEFT
            // JOIN Sales.
            var sale = $"s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente >= @start AND s.DateVente <= @end{Vendor(c)}";
            var note = $"cn.Date >= @start AND cn.Date <= @end{Vendor(c)}";

            // Formats each cell with a temporary column of the type at the same position. The
            // types array must therefore have one entry per selected column. The numeric array
            // lists the header indexes treated as numbers.
            async Task<ReportBlock> Block(string title, string[] headers, int[] numeric, string sql, params ReportColumnType[] types)
            {
                var rows = await ReportEngine.RowsAsync(c.Db, sql, p);
                return new ReportBlock
                {
                    Title = title,
                    Headers = headers,
                    NumericColumns = numeric,
                    Rows = [.. rows.Select(r => r.Select((v, i) => new ReportColumn { Type = types[i] }.Format(v)).ToArray())]
                };
            }

            // The four blocks run one after another and appear in this order. ORDER BY 3 and ORDER
            // BY 2 refer to the selected column positions.
            return
            [
                await Block("Remises accordées par vendeur", ["Vendeur", "Ventes avec remise", "Remises"], [1, 2], $"""
                    SELECT COALESCE(u.Nom, '—'), COUNT(*), SUM(CAST(s.Remise AS REAL))
                    FROM Sales s LEFT JOIN Users u ON u.Id = s.VendeurId
                    WHERE {sale} AND CAST(s.Remise AS REAL) > 0
                    GROUP BY s.VendeurId ORDER BY 3 DESC
                    """, ReportColumnType.Text, ReportColumnType.Integer, ReportColumnType.Amount),
                await Block("Remises accordées par produit (20 premiers)", ["Produit", "Quantité", "Remises"], [1, 2], $"""
                    SELECT COALESCE(p.Name, l.ProductName, 'Produit'), SUM(l.Quantite), SUM(CAST(l.Remise AS REAL))
                    FROM SaleLines l JOIN Sales s ON s.Id = l.SaleId LEFT JOIN Products p ON p.Id = l.ProductId
                    WHERE {sale} AND CAST(l.Remise AS REAL) > 0
                    GROUP BY l.ProductId ORDER BY 3 DESC LIMIT 20
                    """, ReportColumnType.Text, ReportColumnType.Integer, ReportColumnType.Amount),
                await Block("Avoirs par motif", ["Motif", "Nombre", "Montant TTC", "Remboursé"], [1, 2, 3], $"""
                    SELECT cn.Motif, COUNT(*), SUM(CAST(cn.TotalTTC AS REAL)), SUM(CAST(cn.MontantRembourse AS REAL))
                    FROM CreditNotes cn LEFT JOIN Sales s ON s.Id = cn.SaleId
                    WHERE {note}
                    GROUP BY cn.Motif ORDER BY 3 DESC
                    """, ReportColumnType.Text, ReportColumnType.Integer, ReportColumnType.Amount, ReportColumnType.Amount),
                await Block("Retours par état", ["État", "Quantité", "Montant HT"], [1, 2], $"""
                    SELECT cnl.EtatRetour, SUM(cnl.Quantite), SUM(CAST(cnl.TotalHT AS REAL))
                    FROM CreditNoteLines cnl JOIN CreditNotes cn ON cn.Id = cnl.CreditNoteId LEFT JOIN Sales s ON s.Id = cn.SaleId
                    WHERE {note}
                    GROUP BY cnl.EtatRetour ORDER BY 2 DESC
                    """, ReportColumnType.Text, ReportColumnType.Integer, ReportColumnType.Amount)
            ];
        }
    }

    /// <summary>V6 — full sales detail, one row per sale line.</summary>
    public sealed class SalesDetailReport : SalesReportBase
    {
        public override string Id => "V6";
        public override string Name => "Détail des ventes";
        public override string Description => "Liste des ventes avec détails clients et articles.";
        public override string[] Roles => SalesRoles;

        /// <summary>
        /// Only users whose role is not "Vendeur" get the seller filter. The mode options are the
        /// distinct non-empty payment modes already stored in sales. The status options are the two
        /// statuses the query's WHERE clause admits.
        /// </summary>
        public override IReadOnlyList<ReportFilterDefinition> Filters(User user)
        {
            var list = new List<ReportFilterDefinition> { ReportFilters.Customer() };
            if (user.Role != "Vendeur") list.Add(ReportFilters.Seller());
            list.Add(ReportFilters.Product("Tous les produits"));
            list.Add(new ReportFilterDefinition
            {
                Key = "mode",
                Label = "Mode de paiement",
                AllLabel = "Tous les modes",
                Options = (db, _) => ReportEngine.OptionsAsync(db, "SELECT DISTINCT ModePaiement FROM Sales WHERE ModePaiement IS NOT NULL AND ModePaiement <> '' ORDER BY 1")
            });
            list.Add(new ReportFilterDefinition
            {
                Key = "statut",
                Label = "Statut",
                AllLabel = "Tous les statuts",
                Options = (_, _) => Task.FromResult<List<ReportFilterOption>>([
                    new ReportFilterOption { Value = "Payée", Label = "Payée" },
                    new ReportFilterOption { Value = "Partiellement payée", Label = "Partiellement payée" }
                ])
            });
            return list;
        }

        public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
        [
            ReportColumn.DateTime("Date", "Date"),
            ReportColumn.Text("Facture", "Facture", 1.5),
            ReportColumn.Text("Client", "Client", 1.6),
            ReportColumn.Text("Vendeur", "Vendeur", 1.2),
            ReportColumn.Text("Produit", "Produit", 2),
            ReportColumn.Text("NumeroSerie", "N° de série", 1.3),
            ReportColumn.Int("Quantite", "Qté"),
            ReportColumn.Amount("PrixHT", "PU HT", false),
            ReportColumn.Amount("Remise", "Remise"),
            ReportColumn.Amount("TotalHT", "Total HT"),
            ReportColumn.Amount("TVA", "TVA"),
            ReportColumn.Amount("TTC", "TTC"),
            ReportColumn.Text("Mode", "Paiement", 1.1),
            ReportColumn.Text("Statut", "Statut", 1.2),
            ReportColumn.Text("EtatAvoir", "Avoir", 0.8)
        ];

        public override ReportQuery Query(ReportContext c)
        {
            // Filters are appended in the same shape as the main condition, each starting with
            // AND, so they can be concatenated directly after @end.
            var filters = SaleFilters(c) + (c.VendorId.HasValue ? " AND s.VendeurId = @vendor" : string.Empty);
            if (c.P.GetInt("product") is not null) filters += " AND l.ProductId = @product";
            if (c.P.Has("mode")) filters += " AND s.ModePaiement = @mode";
            if (c.P.Has("statut")) filters += " AND s.Statut = @statut";
            // The same line HT expression feeds unit price, total HT and VAT. For example, HT 200
            // with quantity 4 gives a PU of 50, and TTC 240 gives a TVA of 40. A quantity of 0
            // yields a NULL unit price. A credit note state of 'Aucun' is shown as empty, and the
            // serial number join keeps lines without a serial.
            var ht = ReportSql.LineHT("l");
            var sql = $"""
                SELECT s.DateVente AS Date, s.Numero AS Facture, COALESCE(c.Nom, s.NomClient, 'Client comptant') AS Client, COALESCE(u.Nom, '—') AS Vendeur,
                       COALESCE(p.Name, l.ProductName, 'Produit') AS Produit, sn.Numero AS NumeroSerie, l.Quantite AS Quantite,
                       {ht} / NULLIF(l.Quantite, 0) AS PrixHT, CAST(l.Remise AS REAL) AS Remise, {ht} AS TotalHT,
                       CAST(l.TotalTTC AS REAL) - {ht} AS TVA, CAST(l.TotalTTC AS REAL) AS TTC,
                       s.ModePaiement AS Mode, s.Statut AS Statut, CASE WHEN s.EtatAvoir = 'Aucun' THEN '' ELSE s.EtatAvoir END AS EtatAvoir
                FROM SaleLines l
                JOIN Sales s ON s.Id = l.SaleId
                LEFT JOIN Products p ON p.Id = l.ProductId
                LEFT JOIN Customers c ON c.Id = s.CustomerId
                LEFT JOIN Users u ON u.Id = s.VendeurId
                LEFT JOIN SerialNumbers sn ON sn.Id = l.SerialNumberId
                WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente >= @start AND s.DateVente <= @end{filters}
                """;
            // All three optional parameters are set whether or not their filter was added to the
            // SQL.
            return Build(sql, c)
                .Set("@product", c.P.GetInt("product"))
                .Set("@mode", c.P.Get("mode"))
                .Set("@statut", c.P.Get("statut"))
                .Order("Date", true);
        }

        public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
            Task.FromResult<IReadOnlyList<ReportCard>>(Cards(
            [
                ReportCard.Count("Lignes de vente", totals.RowCount),
                ReportCard.Count("Quantité vendue", totals.Get("Quantite")),
                ReportCard.Amount("Total HT", totals.Get("TotalHT"), color: "#15803D"),
                ReportCard.Amount("Total TTC", totals.Get("TTC"), color: "#0F172A")
            ]));

        public override async Task<IReadOnlyList<ReportBlock>?> BlocksAsync(ReportContext c)
        {
            // The product filter is left out because this block aggregates whole sales rather than
            // lines, so l is not in scope. For the same reason only the mode and status parameters
            // are added.
            var filters = SaleFilters(c) + (c.VendorId.HasValue ? " AND s.VendeurId = @vendor" : string.Empty);
            if (c.P.Has("mode")) filters += " AND s.ModePaiement = @mode";
            if (c.P.Has("statut")) filters += " AND s.Statut = @statut";
            var p = Build(string.Empty, c).Set("@mode", c.P.Get("mode")).Set("@statut", c.P.Get("statut")).Parameters;

            // Blank or whitespace-only modes are merged under 'Non précisé'. The GROUP BY repeats
            // that expression so they form a single group. ORDER BY 4 sorts by amount collected,
            // and COUNT(*) counts sales.
            var sql = $"""
                SELECT COALESCE(NULLIF(TRIM(s.ModePaiement), ''), 'Non précisé') AS Mode,
                       COUNT(*) AS NbVentes,
                       SUM(CAST(s.Total AS REAL)) AS TotalTTC,
                       SUM(CAST(s.MontantPaye AS REAL)) AS Encaisse
                FROM Sales s
                WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente >= @start AND s.DateVente <= @end{filters}
                GROUP BY COALESCE(NULLIF(TRIM(s.ModePaiement), ''), 'Non précisé')
                ORDER BY 4 DESC
                """;
            var rows = await ReportEngine.RowsAsync(c.Db, sql, p);
            return
            [
                new ReportBlock
                {
                    Title = c.VendorId.HasValue ? "Mes encaissements par mode de paiement" : "Encaissements par mode de paiement",
                    Headers = ["Mode de paiement", "Ventes", "Montant TTC", "Encaissé"],
                    NumericColumns = [1, 2, 3],
                    EmptyText = "Aucun encaissement sur cette période.",
                    Rows = [.. rows.Select(r => new[] { r[0]?.ToString() ?? "Non précisé", ReportValue.ToDouble(r[1]).ToString("N0", ReportValue.Culture), ReportValue.FormatNumber(ReportValue.ToDouble(r[2])), ReportValue.FormatNumber(ReportValue.ToDouble(r[3])) })]
                }
            ];
        }

        public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
        {
            // The check runs only when none of the listed filters is set, since a filtered total
            // cannot match the period KPI. The vendor restriction is still comparable because
            // VendorId is passed to the KPI as well. The check then compares the detail's Total HT
            // with the gross HT revenue of the period.
            if (!NoFilter(c, "client", "seller", "product", "mode", "statut")) return null;
            var k = await BusinessMetricsService.GetSalesKpiAsync(c.Db, c.P.Start, c.P.End, c.VendorId);
            return ReportCheck.Compare(totals.Get("TotalHT"), (double)k.CaHTBrut, "Total HT identique au CA HT brut des ventes de la période", "le CA HT brut des ventes");
        }
    }
}
