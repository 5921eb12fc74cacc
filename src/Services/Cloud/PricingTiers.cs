namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Grilles tarifaires d'un client : détail, demi-gros, gros.</summary>
public static class PricingTiers
{
    public static readonly string[] All = ["Détail", "Demi-gros", "Gros"];

    /// <summary>Ramène une grille saisie ou reçue à l'un des libellés connus ; « Détail » par défaut.</summary>
    public static string Normalize(string? tier)
        => All.FirstOrDefault(t => string.Equals(t, tier?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
