namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Une demande d'import : le type, le fichier lu, la correspondance des colonnes et les options.
/// </summary>
public sealed class ImportRequest
{
    public string Type { get; init; } = string.Empty;
    public ImportTable Table { get; init; } = null!;
    public IReadOnlyDictionary<string, int> Mapping { get; init; } = new Dictionary<string, int>();
    public ImportOptions Options { get; init; } = new();
}
