namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Saisie d'un choix d'option (ajout ou modification) transmise à <see cref="OptionService"/>,
/// qui la valide et la normalise avant de l'enregistrer.
/// </summary>
public class OptionChoiceInput
{
    public string Name { get; set; } = string.Empty;
    public decimal Supplement { get; set; }
    public bool IsDefault { get; set; }
    public bool IsAvailable { get; set; } = true;
    public int? LinkedProductId { get; set; }
    public int? LinkedVariantId { get; set; }
    public decimal LinkedQuantity { get; set; }
}
