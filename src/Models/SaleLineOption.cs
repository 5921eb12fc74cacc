namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Option retenue sur une ligne de vente. Groupe, nom et supplément sont recopiés pour que la
/// vente garde ce qui a été vendu même si le choix est renommé ; OptionChoiceId n'a pas de clé
/// étrangère.
/// </summary>
public class SaleLineOption
{
    public int Id { get; set; }
    public int SaleLineId { get; set; }
    public SaleLine? SaleLine { get; set; }
    public int? OptionChoiceId { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string ChoiceName { get; set; } = string.Empty;
    public decimal Supplement { get; set; }
    public int SortOrder { get; set; }
}
