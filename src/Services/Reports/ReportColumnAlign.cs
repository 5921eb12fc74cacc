namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Horizontal alignment of a report column.</summary>
public enum ReportColumnAlign
{
    Left,
    Center,
    Right
}
