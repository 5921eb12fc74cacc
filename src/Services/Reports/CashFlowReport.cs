/*
 * Reports cash and bank movements over a period from journal lines on treasury accounts, where a
 * debit is money in and a credit money out. PrepareAsync must run first: it stores the opening
 * balance as the "opening" filter, which Query, CardsAsync and CheckAsync read back. Query gives
 * one row per day or month with a running closing balance, ChartAsync reuses that SQL, BlocksAsync
 * regroups the same lines by entry source, and CheckAsync checks the net flow against the change
 * in balance.
 */
using System.Globalization;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

public sealed class CashFlowReport : FinanceReportBase
{
    /// <summary>
    /// FROM clause shared by every query here; it starts on a new line so it can be spliced right
    /// after a SELECT list.
    /// </summary>
    private const string Lines = """

        FROM JournalLines jl
        JOIN JournalEntries je ON je.Id = jl.EntryId
        JOIN Accounts a ON a.Id = jl.AccountId
        """;

    public override string Id => "F3";
    public override string Name => "Flux de trésorerie";
    public override string Description => "Mouvements de caisse et de banque sur une période : encaissements, décaissements et solde.";
    public override bool IsChronological => true;

    /// <summary>Comptes de trésorerie uniquement.</summary>
    private static string AccountWhere(ReportContext c) =>
        "(a.Type IN ('Caisse', 'Banque', 'MobileMoney') OR a.Numero LIKE '52%' OR a.Numero LIKE '57%')"
        + (c.P.Has("account") ? " AND a.Type = @account" : string.Empty);

    public override IReadOnlyList<ReportFilterDefinition> Filters(User user) =>
    [
        ReportFilters.Grouping(withWeek: false),
        ReportFilterDefinition.Fixed("account", "Compte de trésorerie", string.Empty,
            (string.Empty, "Tous les comptes"), ("Caisse", "Caisse"), ("Banque", "Banque"), ("MobileMoney", "Mobile Money")),
    ];

    /// <summary>
    /// Only "mois" gives monthly periods; every other resolved grouping falls back to daily.
    /// </summary>
    private static string Grouping(ReportContext c) => ReportFilters.ResolveGrouping(c) == "mois"
        ? "mois"
        : "jour";

    /// <summary>
    /// Cumulative debit minus credit on treasury accounts for entries dated up to and including
    /// upTo, 0 when there are none.
    /// </summary>
    internal static async Task<double> BalanceAsync(ReportContext c, DateTime upTo) => await ReportEngine.NumberAsync(c.Db,
        $"SELECT COALESCE(SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL)), 0) {Lines} WHERE {AccountWhere(c)} AND je.Date <= @upTo",
        ReportEngine.Params(("@upTo", upTo), ("@account", c.P.Get("account"))));

    /// <summary>Solde d'ouverture : trésorerie cumulée jusqu'au début de la période.</summary>
    public override async Task PrepareAsync(ReportContext c) =>
        c.P.Filters["opening"] = (await BalanceAsync(c, c.P.Start.AddTicks(-1))).ToString(CultureInfo.InvariantCulture);

    public override IReadOnlyList<ReportColumn> Columns(ReportContext c) =>
    [
        ReportColumn.Period("Periode", "Période", Grouping(c)),
        ReportColumn.Amount("Encaissements", "Encaissements", true),
        ReportColumn.Amount("Decaissements", "Décaissements", true),
        ReportColumn.Amount("FluxNet", "Flux net", true),
        ReportColumn.Amount("SoldeFin", "Solde de fin de période", false),
    ];

    public override ReportQuery Query(ReportContext c)
    {
        var g = Grouping(c);
        var key = ReportGrouping.Key(g, "je.Date");
        return new ReportQuery(
            $"""
            SELECT {key} AS Periode, SUM(CAST(jl.Debit AS REAL)) AS Encaissements, SUM(CAST(jl.Credit AS REAL)) AS Decaissements,
                   SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL)) AS FluxNet,
                   @opening + SUM(SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL))) OVER (ORDER BY {key}) AS SoldeFin
            {Lines}
            WHERE {AccountWhere(c)} AND je.Date >= @start AND je.Date <= @end
            GROUP BY {key}
            """)
            .Set("@start", c.P.Start).Set("@end", c.P.End)
            .Set("@account", c.P.Get("account"))
            .Set("@opening", ReportValue.ToDouble(c.P.Get("opening")))
            .Order("Periode", descending: false);
    }

    public override async Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals)
    {
        // The closing balance is recomputed from the ledger up to End rather than taken from the
        // last row.
        var closing = await BalanceAsync(c, c.P.End);
        var evolution = string.Empty;
        if (c.P.Compare)
        {
            // Counts and nets the previous period's treasury lines; the count tells Variation
            // whether the previous period had data, and when it gives no result the card says so.
            var prev = await ReportEngine.RowsAsync(c.Db,
                $"SELECT COUNT(*), COALESCE(SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL)), 0) {Lines} WHERE {AccountWhere(c)} AND je.Date >= @start AND je.Date <= @end",
                ReportEngine.Params(("@start", c.P.PrevStart), ("@end", c.P.PrevEnd), ("@account", c.P.Get("account"))));
            var (ok, text, _) = BusinessMetricsService.Variation((decimal)totals.Get("FluxNet"), ReportValue.ToDecimal(prev[0][1]), ReportValue.ToDouble(prev[0][0]) > 0);
            evolution = ok ? text + " par rapport à la période précédente" : "Période précédente sans donnée";
        }
        return Cards(
            ReportCard.Amount("Encaissements", totals.Get("Encaissements"), "", "#15803D"),
            ReportCard.Amount("Décaissements", totals.Get("Decaissements"), "", "#DC2626"),
            ReportCard.Amount("Flux net", totals.Get("FluxNet"), evolution),
            ReportCard.Amount("Solde de fin de période", closing, "Solde de début : " + ReportValue.FormatAmount(ReportValue.ToDouble(c.P.Get("opening"))), "#D97706"));
    }

    public override async Task<IReadOnlyList<ReportBlock>> BlocksAsync(ReportContext c)
    {
        // Several entry sources share a label, so they merge into one origin; ORDER BY 2 DESC
        // sorts origins by receipts, largest first.
        var rows = await ReportEngine.RowsAsync(c.Db,
            $"""

            SELECT CASE je.Source
                       WHEN 'Paiement' THEN 'Encaissements clients'
                       WHEN 'Vente' THEN 'Encaissements clients'
                       WHEN 'Remboursement' THEN 'Remboursements clients'
                       WHEN 'ReglementFournisseur' THEN 'Règlements fournisseurs'
                       WHEN 'RemboursementFournisseur' THEN 'Règlements fournisseurs'
                       WHEN 'Depense' THEN 'Dépenses'
                       WHEN 'MouvementCaisse' THEN 'Mouvements de caisse'
                       WHEN 'PaiementTva' THEN 'TVA'
                       WHEN 'LiquidationTva' THEN 'TVA'
                       ELSE 'Autres' END AS Origine,
                   SUM(CAST(jl.Debit AS REAL)), SUM(CAST(jl.Credit AS REAL)), SUM(CAST(jl.Debit AS REAL) - CAST(jl.Credit AS REAL))
            {Lines}
            WHERE {AccountWhere(c)} AND je.Date >= @start AND je.Date <= @end
            GROUP BY 1 ORDER BY 2 DESC
            """, ReportEngine.Params(("@start", c.P.Start), ("@end", c.P.End), ("@account", c.P.Get("account"))));
        return [new ReportBlock
        {
            Title = "Flux par origine", Headers = ["Origine", "Encaissements", "Décaissements", "Flux net"], NumericColumns = [1, 2, 3],
            EmptyText = "Aucun mouvement de trésorerie sur cette période.",
            Rows = rows.Select(r => new[] { r[0]?.ToString() ?? "—", ReportValue.FormatNumber(ReportValue.ToDouble(r[1])), ReportValue.FormatNumber(ReportValue.ToDouble(r[2])), ReportValue.FormatNumber(ReportValue.ToDouble(r[3])) }).ToList(),
        }];
    }

    public override async Task<ReportChart?> ChartAsync(ReportContext c)
    {
        // Wraps the report query, parameters included, so the chart shows the same periods and
        // account filter as the table.
        var q = Query(c);
        var rows = await ReportEngine.RowsAsync(c.Db, $"SELECT r.Periode, r.Encaissements, r.Decaissements FROM ({q.Sql}) r ORDER BY r.Periode", q.Parameters);
        return new ReportChart
        {
            Kind = ReportChartKind.Bar,
            Title = "Encaissements et décaissements",
            Labels = rows.Select(r => ReportValue.FormatPeriod(r[0]?.ToString(), Grouping(c))).ToArray(),
            Series = { new ReportChartSeries { Name = "Encaissements", Values = rows.Select(r => ReportValue.ToDouble(r[1])).ToArray(), Color = "#10B981" },
                       new ReportChartSeries { Name = "Décaissements", Values = rows.Select(r => ReportValue.ToDouble(r[2])).ToArray(), Color = "#EF4444" } },
        };
    }

    public override async Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals)
    {
        // Net flow over the period must equal the closing balance minus the opening balance: an
        // opening of 1 000 and a closing of 1 300 expect a total FluxNet of 300. Both balances use
        // the query's account filter, and the opening stops one tick before Start.
        var solde = await BalanceAsync(c, c.P.End) - ReportValue.ToDouble(c.P.Get("opening"));
        return ReportCheck.Compare(totals.Get("FluxNet"), solde, "Flux net identique à la variation des soldes des comptes de trésorerie", "la variation des comptes de trésorerie");
    }
}
