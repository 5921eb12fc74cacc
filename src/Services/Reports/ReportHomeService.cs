/*
 * Builds the reports dashboard data. LoadAsync picks KPI cards from the user's role and cost
 * visibility, then fills a monthly series and a category breakdown. BuildSummary turns that same
 * data into a printable document. A "Stock" user gets only two stock cards and an early return, so
 * Months and Categories stay empty and ShowCharts keeps its default. ShowExpenses is set while the
 * cards are built, and it later decides whether monthly expenses are queried and whether the
 * summary gets an expenses column, so the card section must run before LoadMonthsAsync.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Assemble les donnees du tableau de bord « Rapports » (KPI, comparaison, charts).
/// </summary>
public static class ReportHomeService
{
    /// <summary>
    /// Turns a current/previous pair into the variation fields of a card. The arrow follows the raw
    /// direction, but the colour follows whether that direction is wanted. For example, expenses
    /// going up with higherIsBetter false give an up arrow in red.
    /// </summary>
    private static (bool Has, string Text, string Color, string Arrow) Badge(decimal current, decimal previous, bool previousHasData, bool higherIsBetter = true)
    {
        var v = BusinessMetricsService.Variation(current, previous, previousHasData);
        bool good = v.Up == higherIsBetter;
        return (v.Has, v.Text + " par rapport à la période précédente", good ? "#15803D" : "#DC2626", v.Up ? "↑" : "↓");
    }

    public static async Task<ReportHomeData> LoadAsync(AppDbContext db, User user, ReportParameters p)
    {
        var data = new ReportHomeData();
        var c = new ReportContext(db, user, p);

        // The role is compared to the exact string "Stock". This branch ends the method, so no
        // monthly or category data is loaded for that role.
        if (user.Role == "Stock")
        {
            // Filtre Stock : KPI limites a la gestion des stocks
            decimal value = (await BusinessMetricsService.GetStockValueAsync(db)).Cout;
            var (alertes, ruptures) = await BusinessMetricsService.GetStockAlertsAsync(db);
            data.Cards.Add(new ReportHomeCard { Key = "stock", Title = "Valeur du stock au coût", Value = ReportValue.FormatAmount((double)value), Amount = value, Sub = "Unités « En stock », au PUMP", ValueColor = "#0066FF", IconBg = "#0066FF", IconKey = "IconBox3D", ReportId = "S1" });
            // Amount is the sum of both counts, for example 4 alerts and 2 ruptures give 6.
            data.Cards.Add(new ReportHomeCard { Key = "alertes", Title = "Produits en alerte et en rupture", Value = $"{alertes:N0} en alerte • {ruptures:N0} en rupture", Amount = alertes + ruptures, Sub = "Couverture et stock dormant", ValueColor = "#D97706", IconBg = "#F59E0B", IconKey = "IconAlertTriangle", ReportId = "S2" });
            return data;
        }

        bool showCosts = c.ShowCosts;
        // Both periods are queried with the same vendor and cost flag, so the badge compares like
        // with like.
        var current = await BusinessMetricsService.GetSalesKpiAsync(db, p.Start, p.End, c.VendorId, showCosts);
        var prev = await BusinessMetricsService.GetSalesKpiAsync(db, p.PrevStart, p.PrevEnd, c.VendorId, showCosts);

        data.CaHT = current.CaHT;
        data.ShowCharts = true;
        // The previous period's HasData decides whether a comparison is shown at all, so a
        // previous total of zero with no sales is not treated as a real zero.
        var badge = Badge(current.CaHT, prev.CaHT, prev.HasData, true);
        data.Cards.Add(new ReportHomeCard
        {
            Key = "ca", Title = showCosts ? "Chiffre d'affaires (CA HT net)" : "CA HT net de mes ventes",
            Value = ReportValue.FormatAmount((double)current.CaHT), Amount = current.CaHT,
            Sub = showCosts ? $"Marge brute : {ReportValue.FormatAmount((double)current.Marge)} ({current.TauxMarge.ToString("0.0", ReportValue.Culture)} %)" : $"{current.NbVentes:N0} vente(s) sur la période",
            ValueColor = "#15803D", IconBg = "#10B981", IconKey = "IconTrendingUp", ReportId = "V1",
            HasVariation = badge.Has, VariationText = badge.Text, VariationColor = badge.Color, VariationArrow = badge.Arrow
        });

        if (showCosts)
        {
            data.ShowExpenses = true;
            decimal depenses = await BusinessMetricsService.GetExpensesHTAsync(db, p.Start, p.End);
            decimal depensesPrev = await BusinessMetricsService.GetExpensesHTAsync(db, p.PrevStart, p.PrevEnd);
            // A separate existence check is needed because a previous total of 0 alone cannot tell
            // "no expenses" from "expenses summing to zero".
            bool hasExpensesPrev = await BusinessMetricsService.HasExpensesAsync(db, p.PrevStart, p.PrevEnd);
            var depBadge = Badge(depenses, depensesPrev, hasExpensesPrev, false);
            data.Cards.Add(new ReportHomeCard
            {
                Key = "depenses", Title = "Dépenses (HT)", Value = ReportValue.FormatAmount((double)depenses), Amount = depenses,
                Sub = "Hors achats de marchandises", ValueColor = "#0066FF", IconBg = "#0066FF", IconKey = "IconCreditCard", ReportId = "A3",
                HasVariation = depBadge.Has, VariationText = depBadge.Text, VariationColor = depBadge.Color, VariationArrow = depBadge.Arrow
            });
            // The estimated result is gross margin minus expenses. For example, a margin of 1,000
            // and expenses of 1,200 give -200, which switches ValueColor to red.
            decimal result = current.Marge - depenses;
            decimal resultPrev = prev.Marge - depensesPrev;
            // The previous result counts as data if either sales or expenses existed in that
            // period.
            var resultBadge = Badge(result, resultPrev, prev.HasData || hasExpensesPrev, true);
            data.Cards.Add(new ReportHomeCard
            {
                Key = "resultat", Title = "Résultat estimé", Value = ReportValue.FormatAmount((double)result), Amount = result,
                Sub = "Estimé : marge brute − dépenses HT", ValueColor = result >= 0 ? "#7C3AED" : "#DC2626",
                IconBg = "#8B5CF6", IconKey = "IconPieChart", ReportId = "K2",
                HasVariation = resultBadge.Has, VariationText = resultBadge.Text, VariationColor = resultBadge.Color, VariationArrow = resultBadge.Arrow
            });

            if (await BusinessMetricsService.IsAccountingActiveAsync(db))
            {
                decimal tresorerie = await AccountingService.GetTreasuryBalanceAsync(p.End, db);
                decimal tresoreriePrev = await AccountingService.GetTreasuryBalanceAsync(p.PrevEnd, db);
                // Counts journal lines on cash, bank or mobile-money accounts, or on account
                // numbers starting with 52 or 57, dated up to PrevEnd. Any such line makes the
                // previous treasury balance comparable.
                bool hasBanksPrev = await ReportEngine.NumberAsync(db, @"
                    SELECT COUNT(*) FROM JournalLines jl JOIN JournalEntries je ON je.Id = jl.EntryId JOIN Accounts a ON a.Id = jl.AccountId
                    WHERE (a.Type IN ('Caisse', 'Banque', 'MobileMoney') OR a.Numero LIKE '52%' OR a.Numero LIKE '57%') AND je.Date <= @end",
                    ReportEngine.Params(("@end", p.PrevEnd))) > 0;
                var trBadge = Badge(tresorerie, tresoreriePrev, hasBanksPrev, true);
                data.Cards.Add(new ReportHomeCard
                {
                    Key = "tresorerie", Title = "Trésorerie", Value = ReportValue.FormatAmount((double)tresorerie), Amount = tresorerie,
                    Sub = $"Soldes des comptes de trésorerie au {AppConfig.FormatDate(ReportDefinition.AsOf(c))}",
                    ValueColor = "#D97706", IconBg = "#F59E0B", IconKey = "IconCash", ReportId = "F3",
                    HasVariation = trBadge.Has, VariationText = trBadge.Text, VariationColor = trBadge.Color, VariationArrow = trBadge.Arrow
                });
            }
            else
            {
                // The placeholder card has no Amount and no variation, so HasVariation keeps its
                // default.
                data.Cards.Add(new ReportHomeCard { Key = "tresorerie", Title = "Trésorerie", Value = "Activez la comptabilité", Sub = "La trésorerie est calculée depuis les écritures comptables", ValueColor = "#64748B", IconBg = "#F59E0B", IconKey = "IconCash", ReportId = "F3" });
            }
        }

        // Must follow the card section, because LoadMonthsAsync reads data.ShowExpenses set above.
        await LoadMonthsAsync(db, c, data);
        await LoadCategoriesAsync(c, data);
        return data;
    }

    /// <summary>CA HT net et, en mode comptable, depenses par mois (depuis le debut de
    /// l'exercice en cours, a defaut les 12 derniers mois).</summary>
    private static async Task LoadMonthsAsync(AppDbContext db, ReportContext c, ReportHomeData data)
    {
        // The series ends at the first day of P.End's month, so the loop below stops at that
        // month's point.
        var end = new DateTime(c.P.End.Year, c.P.End.Month, 1);
        // Finds the fiscal year covering P.End; if several match, the one with the latest start is
        // used.
        var minRow = await ReportEngine.RowsAsync(db,
            "SELECT DateDebut FROM FiscalYears WHERE DateDebut <= @end AND DateFin >= @endDay ORDER BY DateDebut DESC LIMIT 1",
            ReportEngine.Params(("@end", c.P.End), ("@endDay", c.P.End.Date)));
        var minMonth = ReportValue.ToDate(minRow.FirstOrDefault()?[0]);
        DateTime? minStart = minMonth.HasValue ? new DateTime(minMonth.Value.Year, minMonth.Value.Month, 1) : null;
        // Without a fiscal year the series covers 12 months. For example, an End in March starts
        // at April of the year before, giving 12 points.
        var start = minStart ?? end.AddMonths(-11);
        // Keeps the series at one month at least, even if the computed start falls after end.
        if (start > end) start = end;
        var prm = ReportEngine.Params(("@start", start), ("@end", c.P.End), ("@vendor", c.VendorId));

        // Cle du mois au format strftime '%Y-%m', reconstituee en code pour chaque mois.
        string mois = "SELECT strftime('%Y-%m', f.Jour), SUM(f.HT) FROM (" + ReportSql.SalesFacts(false, c.VendorId.HasValue) + ") f GROUP BY 1";
        var caRows = await ReportEngine.RowsAsync(db, mois, prm);
        // GROUP BY 1 gives one row per month, so ToDictionary sees no duplicate keys. A null month
        // becomes an empty key that no loop month ever matches.
        var ca = caRows.ToDictionary(r => r[0]?.ToString() ?? string.Empty, r => ReportValue.ToDouble(r[1]));
        var exp = new Dictionary<string, double>();
        if (data.ShowExpenses)
        {
            // Depenses hors annulees + depenses des operations diverses validees.
            const string depMois = @"
                SELECT x.M, SUM(x.HT) FROM (SELECT strftime('%Y-%m', e.Date) AS M, CAST(e.MontantHT AS REAL) AS HT FROM Expenses e
                WHERE e.Date >= @start AND e.Date <= @end AND e.Statut <> 'Annulee'
                UNION ALL SELECT strftime('%Y-%m', o.Date), CAST(o.MontantHT AS REAL) FROM MiscOperations o
                WHERE o.Type = 'Depense' AND o.Statut = 'Validee' AND o.Date >= @start AND o.Date <= @end) x GROUP BY 1";
            // Runs with the same parameters as the sales query, so both series cover the same
            // window.
            var depRows = await ReportEngine.RowsAsync(db, depMois, prm);
            exp = depRows.ToDictionary(r => r[0]?.ToString() ?? string.Empty, r => ReportValue.ToDouble(r[1]));
        }

        // Walks every month from start to end inclusive. Months with no sales or expense row get 0
        // rather than being skipped.
        for (var d = start; d <= end; d = d.AddMonths(1))
        {
            string key = d.ToString("yyyy-MM");
            // The abbreviated month name in the report culture loses any trailing dot, then gets
            // its first letter capitalised below.
            string label = d.ToString("MMM", ReportValue.Culture).TrimEnd('.');
            data.Months.Add(new ReportMonthPoint
            {
                Key = key, Label = char.ToUpper(label[0], ReportValue.Culture) + label[1..],
                Ca = ca.TryGetValue(key, out var v) ? v : 0, Depenses = exp.TryGetValue(key, out var dd) ? dd : 0
            });
        }
    }

    private static async Task LoadCategoriesAsync(ReportContext c, ReportHomeData data)
    {
        // Works on a clone, so clearing the filters does not change the caller's parameters.
        var p = c.P.Clone();
        p.Filters.Clear();
        // Forces the category grouping; any filter the user chose is dropped, so the breakdown
        // covers the whole period.
        p.Filters["by"] = "categorie";
        var pc = c.With(p);
        var sli = await SalesByProductReport.CategoryBreakdownAsync(pc, new SalesByProductReport().Query(pc));
        // The total includes every slice, grey ones too, so percentages add up to about 100.
        double total = sli.Sum(s => s.Value);
        for (int i = 0; i < sli.Count; i++)
        {
            // Percent is 0 when the total is within 0.005 of zero; otherwise, for example, 250 out
            // of 1,000 gives 25. The palette colour is picked by slice index and wraps with
            // modulo, so "Autres" and "Non classé" still use up a palette position.
            data.Categories.Add(new ReportCategorySlice
            {
                Label = sli[i].Name, Value = sli[i].Value,
                Percent = Math.Abs(total) > 0.005 ? sli[i].Value / total * 100 : 0,
                Color = sli[i].Name switch { "Autres" => "#94A3B8", "Non classé" => "#CBD5E1", _ => ReportChart.Palette[i % ReportChart.Palette.Length] }
            });
        }
    }

    /// <summary>Document de synthese de la periode (mois, cartes KPI et repartition par categorie)
    /// pour l'impression et les exports.</summary>
    public static ReportDocument BuildSummary(ReportHomeData data, ReportParameters p, Mon_Gestionnaire_Pro.Models.User user)
    {
        // The first column holds the month key; a second amount column for expenses is added only
        // in cost mode.
        var columns = new List<ReportColumn> { new() { Key = "Mois", Header = "Mois", Type = ReportColumnType.Period, Grouping = "mois", Weight = 1.6 }, ReportColumn.Amount("Ca", "CA HT net", true) };
        if (data.ShowExpenses) columns.Add(ReportColumn.Amount("Depenses", "Dépenses HT", true));
        var totals = new ReportTotals { RowCount = data.Months.Count };
        totals.Values["Ca"] = data.Months.Sum(m => m.Ca);
        // The expenses total is always filled, even without its column. It is 0 whenever the
        // months carry no expenses.
        totals.Values["Depenses"] = data.Months.Sum(m => m.Depenses);
        var blocks = new List<ReportBlock>();
        // Without charts (the Stock case) no category block is added.
        if (data.ShowCharts)
            blocks.Add(new ReportBlock
            {
                Title = "Répartition du CA HT net par catégorie — " + p.PeriodLabel,
                Headers = ["Catégorie", "CA HT net", "Part (%)"],
                Rows = data.Categories.Select(c => new[] { c.Label, ReportValue.FormatNumber(c.Value), c.Percent.ToString("0.0", ReportValue.Culture) }).ToList(),
                NumericColumns = [1, 2],
                EmptyText = "Aucune vente sur cette période."
            });
        // Columns are empty when charts are off; Rows come from Months, which is also empty in
        // that case. Each row holds two or three values to match the column list built above.
        return new ReportDocument
        {
            ReportId = "SYN", Name = "Synthèse de la période", Title = "Synthèse de la période",
            PeriodText = p.PeriodLabel, FiltersText = "Aucun filtre", UserName = user.Nom,
            Columns = data.ShowCharts ? columns : Array.Empty<ReportColumn>(),
            Cards = data.Cards.Select(c => new ReportCard { Label = c.Title, Value = c.Value, Sub = c.Sub }).ToList(),
            Blocks = blocks, Totals = totals,
            EmptyMessage = "Aucune donnée sur cette période",
            Rows = data.Months.Select(m => data.ShowExpenses ? new object[] { m.Key, m.Ca, m.Depenses } : new object[] { m.Key, m.Ca }).ToList()
        };
    }
}
