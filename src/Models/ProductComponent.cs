using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Ingrédient de la composition d'un article (menu, recette) : Quantity d'un article
/// composant consommée par unité vendue.
/// </summary>
public class ProductComponent
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int ComponentProductId { get; set; }
    public Product? ComponentProduct { get; set; }
    public int? ComponentVariantId { get; set; }
    public ProductVariant? ComponentVariant { get; set; }
    [QuantityColumn] public decimal Quantity { get; set; }
    public int SortOrder { get; set; }
}
