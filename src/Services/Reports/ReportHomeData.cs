/*
 * Holds the view data for the report catalogue home screen and builds chart descriptions from it.
 * Callers fill the Cards, Months and Categories lists in place and set CaHT and the flags.
 * EvolutionChart and CategoryChart build a new ReportChart on every read from whatever the lists
 * hold at that moment. Number and percent text is formatted through ReportValue, and the donut
 * centre shows AppConfig's currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Reports
{
    /// <summary>One KPI card displayed on the report catalogue home screen.</summary>
    public sealed class ReportHomeCard
    {
        public decimal Amount { get; init; }
        public string Key { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        public string Sub { get; init; } = string.Empty;
        public string ValueColor { get; init; } = "#0F172A";
        /// <summary>
        /// False for both null and empty Sub, so a view can hide the subtitle line.
        /// </summary>
        public bool HasSub => !string.IsNullOrEmpty(Sub);
        public string IconBg { get; init; } = "#0066FF";
        public string IconKey { get; init; } = "IconTrendingUp";
        public string ReportId { get; init; } = string.Empty;
        public bool HasVariation { get; init; }
        public string VariationText { get; init; } = string.Empty;
        public string VariationColor { get; init; } = "#15803D";
        /// <summary>
        /// The variation defaults are a green up arrow, and HasVariation stays false unless a card
        /// sets it.
        /// </summary>
        public string VariationArrow { get; init; } = "↑";
    }

    /// <summary>One point of the monthly evolution chart.</summary>
    public sealed class ReportMonthPoint
    {
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public double Ca { get; init; }
        public double Depenses { get; init; }
    }

    /// <summary>One wedge of the category donut chart.</summary>
    public sealed class ReportCategorySlice
    {
        public string Label { get; init; } = string.Empty;
        public double Value { get; init; }
        public double Percent { get; init; }
        public string Color { get; init; } = "#0066FF";
        /// <summary>
        /// One decimal in ReportValue.Culture, e.g. 12.34 gives "12.3 %" or "12,3 %" depending on
        /// that culture's decimal separator.
        /// </summary>
        public string PercentText => Percent.ToString("0.0", ReportValue.Culture) + " %";
        public string AmountText => ReportValue.FormatAmount(Value);
    }

    /// <summary>
    /// Data of the report catalogue home screen: KPI cards, evolution chart
    /// (CA HT vs expenses) and category breakdown.
    /// </summary>
    public sealed class ReportHomeData
    {
        /// <summary>
        /// The getter-only lists are never replaced, only filled.
        /// </summary>
        public List<ReportHomeCard> Cards { get; } = new();
        public List<ReportMonthPoint> Months { get; } = new();
        public List<ReportCategorySlice> Categories { get; } = new();
        public decimal CaHT { get; set; }
        /// <summary>
        /// With the default false, the evolution chart carries only the CA series.
        /// </summary>
        public bool ShowExpenses { get; set; } = false;
        public bool ShowCharts { get; set; }

        /// <summary>
        /// Labels and both value arrays are all projected from Months in the same order, so index i
        /// of each refers to the same month.
        /// </summary>
        public ReportChart EvolutionChart
        {
            get
            {
                var chart = new ReportChart
                {
                    Kind = ReportChartKind.Line,
                    Title = "Évolution du chiffre d'affaires et des dépenses",
                    Labels = Months.Select(m => m.Label).ToArray(),
                    Series = { new ReportChartSeries
                        { Name = "CA HT net", Values = Months.Select(m => m.Ca).ToArray(), Color = "#10B981" } }
                };
                if (ShowExpenses)
                    chart.Series.Add(new ReportChartSeries
                        { Name = "Dépenses HT", Values = Months.Select(m => m.Depenses).ToArray(), Color = "#0066FF" });
                return chart;
            }
        }

        /// <summary>
        /// Negative category values are drawn as 0 in the series, while every label is kept, e.g.
        /// -50 becomes 0. The centre text shows CaHT as set, not a sum of the slices.
        /// </summary>
        public ReportChart CategoryChart => new()
        {
            Kind = ReportChartKind.Donut,
            Title = "Répartition du chiffre d'affaires",
            Labels = Categories.Select(c => c.Label).ToArray(),
            Series = { new ReportChartSeries { Name = "CA HT net", Values = Categories.Select(c => Math.Max(0, c.Value)).ToArray() } },
            CenterText = ReportValue.FormatNumber((double)CaHT),
            CenterSubtitle = AppConfig.Currency
        };
    }
}
