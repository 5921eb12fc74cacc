/*
 * Defines a fixed, in-memory list of business-activity presets. Each preset carries a code, a
 * display label and description, and proposed category names, unit names and optional catalogue
 * field keys. The presets live in the static All list, built once when the type is first used.
 * Find looks one up by code, ignoring case, and returns null when none matches. Field keys come
 * from CatalogFields, and each unit name used here also appears in ProductUnit.Predefined, which
 * gives its allowed decimals.
 */
namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Modèle de catalogue proposé par activité métier.
///
/// Un modèle ne crée rien par lui-même : l'utilisateur choisit un métier, puis
/// coche exactement les catégories, unités et champs qu'il veut voir apparaître.
/// Les catégories activées deviennent de vraies <c>ProductCategory</c> éditables.
/// </summary>
public sealed class ActivityTemplate
{
    /// <summary>
    /// These are the activity codes stored in Code and matched by Find; because matching ignores
    /// case, "Restaurant" and "restaurant" find the same preset. CatalogFields.DefaultVisible tests
    /// for the restaurant, food and beauty codes to decide whether Options, Composition and Lots
    /// show by default. For example, with only the boutique code Lots is hidden, while with the
    /// beauty code it is visible.
    /// </summary>
    public const string Informatique = "informatique";
    public const string Restaurant = "restaurant";
    public const string Boutique = "boutique";
    public const string Alimentation = "alimentation";
    public const string Quincaillerie = "quincaillerie";
    public const string Beaute = "beaute";
    public const string Autre = "autre";

    /// <summary>
    /// Defaults to an empty string, but each preset in All sets it to one of the constants above.
    /// So Find with a null or empty code matches nothing and returns null.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>Catégories proposées, en tête. Sous-catégories en notation « Parent > Enfant ».</summary>
    public string[] Categories { get; init; } = System.Array.Empty<string>();

    /// <summary>Unités proposées. Les unités à décimales (kg, l, m…) restent modifiables.</summary>
    public string[] Units { get; init; } = System.Array.Empty<string>();

    /// <summary>Champs <see cref="CatalogFields"/> cochés par défaut, selon le métier.</summary>
    public string[] Fields { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The array is exposed through IReadOnlyList, whose interface offers no way to add or remove
    /// presets. Callers enumerating All see the presets in the order written here.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<ActivityTemplate> All = new[]
    {
        new ActivityTemplate
        {
            // The Informatique and Autre presets assign CatalogFields.Standard itself rather than
            // a copy, so both share that one array object. Writing into either preset's Fields
            // would also change Standard and the other preset.
            Code = Informatique,
            Label = "Informatique et électronique",
            Description = "Matériel, accessoires, consommables, logiciels.",
            Categories = new[]
            {
                "Ordinateurs", "Imprimantes & Scanners", "Accessoires & Périphériques",
                "Réseaux & Télécoms", "Sécurité & Onduleurs",
                "Consommables & Cartouches", "Logiciels & Licences",
                "Composants & Pièces", "Mobilier & Fournitures",
            },
            Units = new[] { "Unité", "Pièce", "Boîte", "Carton", "Lot", "Mètre" },
            Fields = CatalogFields.Standard,
        },

        new ActivityTemplate
        {
            Code = Restaurant,
            Label = "Restaurant et traiteur",
            Description = "Plats, boissons, desserts et ingrédients.",
            Categories = new[] { "Plats", "Accompagnements", "Boissons", "Desserts", "Ingrédients" },
            Units = new[] { "Portion", "Plat", "Bouteille", "Kg", "Litre", "Unité" },
            Fields = new[] { CatalogFields.Fournisseur, CatalogFields.CodeBarre, CatalogFields.Options, CatalogFields.Composition, CatalogFields.Lots },
        },

        new ActivityTemplate
        {
            Code = Boutique,
            Label = "Boutique (vêtements, chaussures, accessoires)",
            Description = "Rayons hommes, femmes, enfants, chaussures, accessoires.",
            Categories = new[] { "Hommes", "Femmes", "Enfants", "Chaussures", "Accessoires" },
            Units = new[] { "Pièce", "Unité", "Lot", "Paquet" },
            Fields = new[] { CatalogFields.Marque, CatalogFields.Emplacement, CatalogFields.Fournisseur, CatalogFields.CodeBarre },
        },

        new ActivityTemplate
        {
            Code = Alimentation,
            Label = "Alimentation et supermarché",
            Description = "Boissons, produits frais, épicerie, hygiène, surgelés.",
            Categories = new[] { "Boissons", "Produits frais", "Épicerie", "Hygiène", "Surgelés" },
            Units = new[] { "Unité", "Bouteille", "Paquet", "Carton", "Kg", "g", "Litre", "ml", "Sac" },
            Fields = new[] { CatalogFields.Marque, CatalogFields.Emplacement, CatalogFields.Fournisseur, CatalogFields.CodeBarre, CatalogFields.Lots },
        },

        new ActivityTemplate
        {
            Code = Quincaillerie,
            Label = "Quincaillerie et bâtiment",
            Description = "Outillage, plomberie, électricité, peinture, matériaux.",
            Categories = new[] { "Outillage", "Plomberie", "Électricité", "Peinture", "Matériaux" },
            Units = new[] { "Pièce", "Unité", "Sac", "Kg", "Mètre", "Litre", "Boîte", "Lot" },
            Fields = new[] { CatalogFields.Marque, CatalogFields.Garantie, CatalogFields.Emplacement, CatalogFields.Fournisseur, CatalogFields.CodeBarre },
        },

        new ActivityTemplate
        {
            Code = Beaute,
            Label = "Beauté et cosmétiques",
            Description = "Soins, maquillage, parfums, coiffure, prestations.",
            Categories = new[] { "Soins du visage", "Soins du corps", "Maquillage", "Parfums", "Coiffure", "Prestations" },
            Units = new[] { "Unité", "Pièce", "Bouteille", "ml", "Boîte", "Lot" },
            Fields = new[] { CatalogFields.Marque, CatalogFields.Emplacement, CatalogFields.Fournisseur, CatalogFields.CodeBarre, CatalogFields.Lots },
        },

        new ActivityTemplate
        {
            Code = Autre,
            Label = "Autre (catalogue vide)",
            Description = "Aucune catégorie proposée : vous créez les vôtres.",
            Categories = System.Array.Empty<string>(),
            Units = new[] { "Unité" },
            Fields = CatalogFields.Standard,
        },
    };

    /// <summary>Retrouve un modèle par son code, sans tenir compte de la casse.</summary>
    public static ActivityTemplate? Find(string? code)
        => System.Linq.Enumerable.FirstOrDefault(All,
            t => string.Equals(t.Code, code, System.StringComparison.OrdinalIgnoreCase));
}
