namespace Mon_Gestionnaire_Pro.Services.Help;

/// <summary>The tone of a callout, picked from its label (see Markdown.ToneOf).</summary>
public enum CalloutTone
{
    Info,
    Tip,
    Warning,
    Important,
    Exercise
}
