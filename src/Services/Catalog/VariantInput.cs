using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Variante proposée par l'écran article (ou un import) : les valeurs choisies,
/// sa référence, son EAN, le prix de vente et le stock d'alerte de la variante
/// (null = celui de l'article), son image, et l'id quand elle existe déjà.
/// </summary>
public sealed class VariantInput
{
    /// <summary>
    /// Null for a variant not yet saved; a set id must match one of this product's variants.
    /// </summary>
    public int? Id { get; set; }
    /// <summary>
    /// Must hold exactly one value per chosen attribute.
    /// </summary>
    public List<int> ValueIds { get; set; } = new();
    public string? Reference { get; set; }
    public string? CodeBarre { get; set; }
    public decimal PrixAchat { get; set; }
    public decimal? Price { get; set; }
    /// <summary>
    /// Null means the product's alert level applies.
    /// </summary>
    public decimal? StockMinimum { get; set; }
    /// <summary>
    /// Only accepted on new rows of a stocked product, with a positive PrixAchat.
    /// </summary>
    public decimal InitialStock { get; set; }
    public string? ImagePath { get; set; }
    public bool IsActive { get; set; } = true;
}
