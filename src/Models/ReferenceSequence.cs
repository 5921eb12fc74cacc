namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Compteur de génération automatique des références produit, par préfixe.
/// </summary>
public class ReferenceSequence
{
    /// <summary>
    /// One counter per prefix. LastNumber is the last value issued, so the next reference uses
    /// LastNumber + 1.
    /// </summary>
    public string Prefix { get; set; } = string.Empty;
    public int LastNumber { get; set; }
}
