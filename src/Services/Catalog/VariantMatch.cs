using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Résultat du service de recherche : un produit + la variante qui a matché.
/// </summary>
public sealed record VariantMatch(Product Product, ProductVariant Variant)
{
    /// <summary>
    /// Recomputed on every read, so a renamed product or variant shows at once.
    /// </summary>
    public string DisplayName => Variant.FullName(Product);
}
