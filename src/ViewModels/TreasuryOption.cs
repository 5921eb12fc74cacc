using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Compte de trésorerie proposé dans une liste de choix, avec son solde.</summary>
public class TreasuryOption
{
    public Account Account { get; set; } = null!;
    public decimal Balance { get; set; }

    public int Id => Account.Id;

    public override string ToString() => $"{Account.Numero} — {Account.Libelle} ({Balance:N0} {AppConfig.Currency})";
}
