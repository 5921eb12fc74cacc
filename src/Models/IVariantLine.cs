namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Ligne d'historique (stock, vente, achat, retour, inventaire…) rattachée à une variante
/// d'article. Un article sans variantes y porte sa variante par défaut.
/// </summary>
public interface IVariantLine
{
    int ProductId { get; }
    int? VariantId { get; set; }
    ProductVariant? Variant { get; set; }
}
