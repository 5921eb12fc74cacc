namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Valeurs partagées par les écrans de rapports (formats d'export).</summary>
public static class AppConstants
{
    public const string FormatPdf = "PDF";
    public const string FormatCsv = "CSV";
}
