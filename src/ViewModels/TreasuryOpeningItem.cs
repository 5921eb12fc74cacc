using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.Commissioning;
namespace Mon_Gestionnaire_Pro.ViewModels;
/// <summary>Ligne de l'écran de mise en service « Trésorerie ».</summary>
public partial class TreasuryOpeningItem : ObservableObject
{
    /// <summary>
    /// Kept as text so the field can be blank; a zero balance shows empty, and any other balance
    /// keeps its cents, so 1250.60 shows as "1250,6" (in French) and 1250 as "1250".
    /// </summary>
    [ObservableProperty] private string _montant = string.Empty;

    public TreasuryOpeningItem(TreasuryOpeningRow row)
    {
        AccountId = row.AccountId;
        Compte    = row.Numero + " — " + row.Libelle;
        IsBank    = row.Type == "Banque";
        // Only "Caisse" and "MobileMoney" get their own label; any other type, unknown ones
        // included, shows as "Banque", while IsBank is true only for exactly "Banque".
        TypeLabel = row.Type switch { "Caisse" => "Caisse", "MobileMoney" => "Mobile Money", _ => "Banque" };
        // Montant prérempli avec le solde courant : on affiche le solde, on
        // ne fait pas remplir un blanc.
        Montant = row.Solde == 0m ? string.Empty : row.Solde.ToString("0.##");
    }

    public int AccountId { get; }
    public string Compte { get; }
    public string TypeLabel { get; }
    public bool IsBank { get; }
    public string Hint => IsBank ? "Négatif accepté (découvert)" : "Positif ou nul";
}
