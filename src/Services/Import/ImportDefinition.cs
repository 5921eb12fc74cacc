using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Décrit une source d'import : champs reconnus et clé de mise à jour.
/// </summary>
public sealed class ImportDefinition
{
    public string Type { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Label => ImportType.Label(Type);

    public string UpdateKey { get; init; } = string.Empty;

    /// <summary>
    /// With UpdateKey "Code", this reads "Créer et mettre à jour (par Code)".
    /// </summary>
    public string ModeUpdateLabel =>
        "Créer et mettre à jour (par " + UpdateKey + ")";

    /// La feuille est recherchée par ce nom.
    public string SheetName { get; init; } = "Saisie";

    public IReadOnlyList<ImportField> Fields { get; init; } = [];

    /// Conseils joints au gabarit.
    public string[] Notes { get; init; } = [];

    /// <summary>
    /// The file name follows Label, so renaming a type renames its template.
    /// </summary>
    public string TemplateFileName => "Modèle import - " + Label + ".xlsx";

    /// <summary>
    /// First throws InvalidOperationException when no field has this key.
    /// </summary>
    public ImportField Field(string key) =>
        Fields.First(f => f.Key == key);
}
