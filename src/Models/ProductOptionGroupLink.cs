namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Rattachement d'un groupe d'options à un article, dans l'ordre Position.</summary>
public class ProductOptionGroupLink
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public int GroupId { get; set; }
    public OptionGroup? Group { get; set; }
    public int Position { get; set; }
}
