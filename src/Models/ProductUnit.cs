namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// A measurement unit. Decimals is only meaningful when AllowsDecimals is true.
/// </summary>
public class ProductUnit
{
    /// <summary>
    /// Unités proposées par défaut, avec leurs décimales autorisées.
    /// (Nom, DécimalesAutorisées) — les décimales sont actives pour les
    /// mesures de poids, volume et longueur.
    /// </summary>
    public static readonly (string Name, int Decimals)[] Predefined =
    {
        ("Unité", 0),
        ("Pièce", 0),
        ("Boîte", 0),
        ("Carton", 0),
        ("Paquet", 0),
        ("Lot", 0),
        ("Sac", 0),
        ("Bouteille", 0),
        ("Kg", 3),
        ("g", 0),
        ("Litre", 3),
        ("ml", 0),
        ("Mètre", 3),
        ("Portion", 0),
        ("Plat", 0),
    };

    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NameKey { get; set; } = string.Empty;
    public bool AllowsDecimals { get; set; }
    public int Decimals { get; set; }
    public bool IsPredefined { get; set; }
    public bool IsArchived { get; set; }
    public int SortOrder { get; set; }

    public string DecimalsLabel => AllowsDecimals ? $"Décimales autorisées ({Decimals})" : "Entiers uniquement";
    public string OriginLabel => IsPredefined ? "Prédéfinie" : "Personnalisée";

    public override string ToString() => Name;
}

/// <summary>
/// Nature commerciale d'un produit : détermine le comportement métier
/// (mouvements de stock, comportement des valeurs manquantes dans les imports Excel).
/// </summary>
public static class ProductItemType
{
    public const string Stocke = "Stocke";
    public const string Service = "Service";
    public const string NonStocke = "NonStocke";

    public static readonly string[] All = { Stocke, Service, NonStocke };

    /// <summary>
    /// Any unknown value, null or "" is labelled as a stocked item, matching IsStocked's default.
    /// </summary>
    public static string Label(string? type) => type switch
    {
        Service => "Service (sans stock)",
        NonStocke => "Article non stocké",
        _ => "Article stocké",
    };

    /// <summary>Version courte pour les badges du catalogue.</summary>
    public static string ShortLabel(string? type) => type switch
    {
        Service => Service,
        NonStocke => "Non stocké",
        _ => "Stocké",
    };

    /// <summary>Un produit est-il suivi en stock ?</summary>
    public static bool IsStocked(string? type) => type is null or "" or Stocke;

    /// <summary>
    /// Convertit une valeur du fichier Excel (libellé humain attendu,
    /// ex : "Stocké", "Service", "Non stocké"). Renvoie null si non reconnu.
    /// </summary>
    public static string? Parse(string? value)
    {
        // Reuses the category normalisation, so case, accents and extra spaces are ignored, and
        // hyphens are read as spaces. "Non-Stocké" gives "non stocke".
        var v = ProductCategory.Normalize(value).Replace("-", " ");
        // Unrecognised or empty input returns null, so the caller decides the fallback.
        return v switch
        {
            "" => null,
            "stocke" or "article stocke" or "stock" or "stockable" or "marchandise" => Stocke,
            "service" or "services" or "prestation" or "service (sans stock)" => Service,
            "consommable" or "non stocke" or "article non stocke" or "non stockable" => NonStocke,
            _ => null,
        };
    }
}
