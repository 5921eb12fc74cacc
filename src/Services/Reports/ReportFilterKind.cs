namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>The input a report filter takes: a choice from a list (the default, which the catalogue's
/// list filters leave unset), free text, or an on/off switch.</summary>
public enum ReportFilterKind
{
    Choice,
    Text,
    Toggle
}
