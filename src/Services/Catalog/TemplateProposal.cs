namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Ce que les gabarits des types d'activité cochés proposent : catégories, unités et champs de la
/// fiche article, sans doublon.
/// </summary>
public sealed class TemplateProposal
{
    public List<string> Categories { get; } = new();
    public List<string> Units { get; } = new();
    public List<string> Fields { get; } = new();
}
