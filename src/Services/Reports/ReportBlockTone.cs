namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>The colour tone of a report figure or block (neutral unless it signals something).</summary>
public enum ReportBlockTone
{
    Neutral,
    Success,
    Warning,
    Danger
}
