namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>Les modes de fonctionnement de la facturation électronique.</summary>
public static class FiscalModes
{
    public const string Desactive = "Désactivé";
    public const string Test = "Test";
    public const string Production = "Production";
    /// <summary>
    /// Load accepts a stored mode only if it appears in this list; any other value falls back to
    /// Desactive.
    /// </summary>
    public static readonly string[] All = [Desactive, Test, Production];
}
