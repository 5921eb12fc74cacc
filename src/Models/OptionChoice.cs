using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Choix d'un groupe d'options, avec son supplément TTC. Un choix peut consommer du stock
/// d'un article lié (LinkedProduct / LinkedVariant, LinkedQuantity par unité vendue).
/// </summary>
public class OptionChoice
{
    public int Id { get; set; }

    public int GroupId { get; set; }
    public OptionGroup? Group { get; set; }

    public string Name { get; set; } = string.Empty;
    public string NameKey { get; set; } = string.Empty;
    public decimal Supplement { get; set; }
    public bool IsDefault { get; set; }
    public bool IsAvailable { get; set; } = true;
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }

    public int? LinkedProductId { get; set; }
    public Product? LinkedProduct { get; set; }
    public int? LinkedVariantId { get; set; }
    public ProductVariant? LinkedVariant { get; set; }
    [QuantityColumn] public decimal LinkedQuantity { get; set; }

    public override string ToString() => Name;
}
