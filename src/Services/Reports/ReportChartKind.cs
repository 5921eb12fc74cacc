namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>How a report chart is drawn.</summary>
public enum ReportChartKind
{
    Bar,
    Line,
    Donut
}
