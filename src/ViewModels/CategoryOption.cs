namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Une catégorie proposée dans les listes de choix et de filtre des articles.</summary>
public sealed class CategoryOption
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>Nom complet, « Parent &gt; Enfant » pour une sous-catégorie.</summary>
    public string FullName { get; init; } = string.Empty;
    public bool IsSubCategory { get; init; }
    public bool IsArchived { get; init; }
    public decimal? DefaultTvaRate { get; init; }
    /// <summary>Préfixe de référence des articles de la catégorie.</summary>
    public string Prefix { get; init; } = string.Empty;
    /// <summary>Nom complet normalisé, pour la recherche.</summary>
    public string SearchKey { get; init; } = string.Empty;

    public override string ToString() => FullName;
}
