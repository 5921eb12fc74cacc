namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Whether the tax number (IFU) block is printed (DocumentSettings.IfuMode).</summary>
public static class IfuModes
{
    public const string Disabled = "Disabled";
    public const string Enabled = "Enabled";
}
