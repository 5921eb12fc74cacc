namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Une colonne du fichier d'import : l'en-tête du modèle est celle qui fait foi.
/// </summary>
public sealed class ImportField
{
    /// Nom de propriété sur l'entité importée.
    public string Key { get; init; } = string.Empty;

    /// Colonne du modèle d'import.
    public string Header { get; init; } = string.Empty;

    /// <summary>
    /// Only Label reads this here; it adds the asterisk.
    /// </summary>
    public bool Required { get; init; }

    /// Autres libellés possibles, pour un fichier produit ailleurs.
    public string[] Synonyms { get; init; } = [];

    /// Format attendu, affiché au lecteur du fichier.
    public string Format { get; init; } = "Texte";

    public string Example { get; init; } = string.Empty;

    /// Valeurs acceptées : une liste déroulante dans le fichier d'import.
    public string[] Choices { get; init; } = [];

    public ImportFieldKind Kind { get; init; }

    /// Un champ obligatoire est marqué d'un astérisque.
    public string Label => Required ? Header + " *" : Header;
}
