namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Une ligne de composition envoyée par l'écran : l'ingrédient (et sa variante), et la quantité
/// consommée par unité vendue.
/// </summary>
public class ComponentInput
{
    public int ComponentProductId { get; set; }
    public int? ComponentVariantId { get; set; }
    public decimal Quantity { get; set; }
}
