using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Choix retenus dans l'aide à l'installation du catalogue, appliqués par
/// <see cref="CatalogService.ApplyTemplateAsync"/>.
/// </summary>
public sealed class TemplateSelection
{
    public List<string> ActivityCodes { get; set; } = new();
    public List<string> Categories { get; set; } = new();
    public List<string> Units { get; set; } = new();
    /// <summary>Champs visibles de la fiche article ; null = ne pas modifier.</summary>
    public List<string>? VisibleFields { get; set; }
    public List<(string Attribute, List<string> Values)> Attributes { get; set; } = new();
    public List<OptionSuggestions.Suggestion> OptionGroups { get; set; } = new();
}
