/*
 * Summarises purchasing per supplier by stacking four kinds of event rows with UNION ALL: orders
 * placed, receptions, supplier credit notes and overdue open orders. Each row puts 1 or an amount
 * in its own column and zero elsewhere, and grouping then adds them up per supplier. Outstanding
 * debts and unallocated credit are joined per supplier without any period limit, and their
 * difference gives the balance due. The cards read the column totals.
 */
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Achats, réceptions, avoirs, TVA récupérable, délai de livraison et solde dû par fournisseur.</summary>
public sealed class PurchasesBySupplierReport : PurchaseReportBase
{
    public override string Id => "A1";

    public override string Name => "Achats par fournisseur";

    public override string Description =>
        "Commandes, réceptions, achats nets, TVA récupérable, délais de livraison et solde dû par fournisseur.";

    /// <summary>
    /// When a supplier is chosen, the filter applies to f.SupplierId on the stacked rows.
    /// </summary>
    public override IReadOnlyList<ReportFilterDefinition> Filters(User? user) => new[] { ReportFilters.Supplier("Fournisseur") };

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) => new[]
    {
        ReportColumn.Text("Fournisseur", "Fournisseur", 2.0),
        ReportColumn.Int("NbCommandes", "Commandes", total: true),
        ReportColumn.Int("NbReceptions", "Réceptions", total: true),
        ReportColumn.Amount("AchatsHT", "Achats reçus HT"),
        ReportColumn.Amount("AvoirsHT", "Avoirs HT"),
        ReportColumn.Amount("NetHT", "Achats nets HT"),
        ReportColumn.Amount("TVA", "TVA récupérable"),
        ReportColumn.Number("Delai", "Délai moyen (jours)"),
        ReportColumn.Int("EnRetard", "Commandes en retard", total: true),
        ReportColumn.Amount("SoldeDu", "Solde dû")
    };

    public override ReportQuery Query(ReportContext c) => new ReportQuery($@"
        SELECT COALESCE(sup.Name, MAX(f.Nom), '—') AS Fournisseur, SUM(f.NbCommandes) AS NbCommandes, SUM(f.NbReceptions) AS NbReceptions,
               SUM(f.AchatsHT) AS AchatsHT, SUM(f.AvoirsHT) AS AvoirsHT, SUM(f.AchatsHT) - SUM(f.AvoirsHT) AS NetHT, SUM(f.TVA) AS TVA,
               AVG(f.Delai) AS Delai, SUM(f.EnRetard) AS EnRetard,
               COALESCE(MAX(d.Reste), 0) - COALESCE(MAX(cr.Credit), 0) AS SoldeDu
        FROM (
            SELECT o.SupplierId AS SupplierId, o.SupplierName AS Nom, 1 AS NbCommandes, 0 AS NbReceptions, 0 AS AchatsHT, 0 AS AvoirsHT, 0 AS TVA,
                   NULL AS Delai, 0 AS EnRetard
            FROM PurchaseOrders o
            WHERE o.DateCommande >= @start AND o.DateCommande <= @end AND o.Statut <> 'Annulée'
            UNION ALL
            SELECT o.SupplierId, o.SupplierName, 0, 1,
                   COALESCE((SELECT SUM(rl.Quantite * CAST(pl.CoutUnitaireHT AS REAL)) FROM PurchaseReceptionLines rl
                             JOIN PurchaseLines pl ON pl.Id = rl.PurchaseLineId WHERE rl.ReceptionId = r.Id), 0),
                   0, CAST(r.TotalTVA AS REAL), julianday(date(r.DateReception)) - julianday(date(o.DateCommande)), 0
            FROM PurchaseReceptions r
            JOIN PurchaseOrders o ON o.Id = r.PurchaseOrderId
            WHERE r.DateReception >= @start AND r.DateReception <= @end
            UNION ALL
            SELECT scn.SupplierId, NULL, 0, 0, 0, CAST(scn.TotalHT AS REAL), -CAST(scn.TotalTVA AS REAL), NULL, 0
            FROM SupplierCreditNotes scn
            WHERE scn.Date >= @start AND scn.Date <= @end
            UNION ALL
            SELECT o.SupplierId, o.SupplierName, 0, 0, 0, 0, 0, NULL, 1
            FROM PurchaseOrders o
            WHERE o.Statut IN ('En cours', 'Partielle') AND o.DateLivraisonPrevue IS NOT NULL AND date(o.DateLivraisonPrevue) < date(@today)
        ) f
        LEFT JOIN Suppliers sup ON sup.Id = f.SupplierId
        LEFT JOIN (SELECT v.SupplierId AS SupplierId, SUM(v.Reste) AS Reste FROM V_SupplierDebts v WHERE v.Reste > 0 GROUP BY v.SupplierId) d
               ON d.SupplierId = f.SupplierId
        LEFT JOIN (SELECT n.SupplierId AS SupplierId, SUM(CAST(n.CreditNonImpute AS REAL)) AS Credit FROM SupplierCreditNotes n GROUP BY n.SupplierId) cr
               ON cr.SupplierId = f.SupplierId
        WHERE 1 = 1{(c.P.GetInt("supplier").HasValue ? " AND f.SupplierId = @supplier" : string.Empty)}
        GROUP BY COALESCE(f.SupplierId, 0), CASE WHEN f.SupplierId IS NULL THEN f.Nom END")
        .Set("@start", c.P.Start).Set("@end", c.P.End).Set("@today", c.Now.ToString("yyyy-MM-dd"))
        .Set("@supplier", c.P.GetInt("supplier"))
        .Order("NetHT");

    /// <summary>
    /// The balance card totals the per-supplier balances and shows the overdue order count as its
    /// note. The reception card notes the number of orders placed.
    /// </summary>
    public override Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult(Cards(
            ReportCard.Amount("Achats nets HT", totals.Get("NetHT"), PdfExportService.Rep("dont avoirs : {0}", ReportValue.FormatAmount(totals.Get("AvoirsHT"))), "#0D9488"),
            ReportCard.Count("Réceptions", totals.Get("NbReceptions"), PdfExportService.Rep("{0:N0} commande(s) passée(s)", totals.Get("NbCommandes"))),
            ReportCard.Amount("TVA récupérable", totals.Get("TVA"), color: "#0F172A"),
            ReportCard.Amount("Solde dû aux fournisseurs", totals.Get("SoldeDu"), PdfExportService.Rep("{0:N0} commande(s) en retard", totals.Get("EnRetard")), "#D97706")));
}
