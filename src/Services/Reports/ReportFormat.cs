namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>The export formats of a report ("PDF", "Excel") and their file extensions.</summary>
public static class ReportFormat
{
    public const string Pdf = "PDF";
    public const string Excel = "Excel";

    /// <summary>".xlsx" for Excel, ".pdf" otherwise.</summary>
    public static string Extension(string format)
        => string.Equals(format, Excel, System.StringComparison.OrdinalIgnoreCase) ? ".xlsx" : ".pdf";
}
