namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Un choix d'option retenu au panier pour une ligne de vente : le choix, son groupe, et les
/// libellés et supplément figés au moment de la vente.
/// </summary>
public class SaleOptionInput
{
    public int ChoiceId { get; set; }
    public int GroupId { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string ChoiceName { get; set; } = string.Empty;
    public decimal Supplement { get; set; }
}
