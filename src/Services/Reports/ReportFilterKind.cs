namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>The input a report filter takes: free text, a choice from a list, or an on/off switch.</summary>
public enum ReportFilterKind
{
    Text,
    Choice,
    Toggle
}
