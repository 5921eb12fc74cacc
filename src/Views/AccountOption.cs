namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Compte proposé dans la liste de choix d'une ligne d'écriture manuelle.</summary>
public class AccountOption
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;

    public override string ToString() => $"{Numero} — {Libelle}";
}
