using System;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Ligne d'aperçu calculée pour un import.
/// </summary>
public sealed class ImportRow
{
    public int Index { get; init; }
    public int Line { get; init; }
    public ImportRowAction Action { get; set; }
    /// <summary>
    /// Holds a ProductPlan or a SerialPlan depending on the entity, so callers must check the type
    /// before casting.
    /// </summary>
    public object? Plan { get; set; }   // ProductPlan / SerialPlan selon l'entité
    public string[] Preview { get; set; } = Array.Empty<string>(); // colonnes lisibles

    public string ActionLabel => Action switch
    {
        ImportRowAction.Create => "Création",
        ImportRowAction.Update => "Mise à jour",
        ImportRowAction.Ignore => "Ignorée",
        ImportRowAction.Unchanged => "Inchangée",
        _ => "Erreur"
    };
}

/// <summary>
/// Options d'import communes.
/// </summary>
public sealed class ImportOptions
{
    /// <summary>Mode d'import produits (« Creation » ou « CreationEtMiseAJour »).</summary>
    public string Mode { get; set; } = "Creation";

    /// <summary>Ignorer les lignes en erreur au lieu d'annuler tout l'import.</summary>
    public bool SkipErrors { get; set; }

    /// <summary>Créer automatiquement les catégories/fournisseurs/marques absents.</summary>
    public bool AutoCreate { get; set; } = true;

    /// <summary>Date d'inventaire pour les mouvements « Inventaire (CUMP) ».</summary>
    public DateTime StockDate { get; set; } = DateTime.Today;

    /// <summary>Générer la référence des lignes sans référence.</summary>
    public bool GenerateReferences { get; set; }

    /// <summary>Mode « création et mise à jour » ?</summary>
    public bool IsUpdateMode => Mode == "CreationEtMiseAJour";

    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    public ImportOptions Clone() => (ImportOptions)MemberwiseClone();
}

/// <summary>
/// Action décidée pour une ligne.
/// </summary>
public enum ImportRowAction
{
    Create,
    Update,
    Ignore,
    Error,
    Unchanged
}
