namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Page layout of the tabular report PDFs.</summary>
public static class TableReportLayout
{
    /// <summary>Page margin, in millimetres.</summary>
    public const float MarginTop = 12f;
}
