namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Whether the trade register (RCS) mention is printed (DocumentSettings.RcsMode).</summary>
public static class RcsModes
{
    public const string Disabled = "Disabled";
    public const string Enabled = "Enabled";
}
