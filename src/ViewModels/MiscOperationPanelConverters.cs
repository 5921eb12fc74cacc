using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Converters partagés du formulaire des opérations diverses : libellé des montants
/// (TTC pour les encaissements/décaissements, montant pour le reste) et couleur des
/// contrôles d'équilibre.</summary>
public static class MiscOperationPanelConverters
{
    /// <summary>
    /// True selects the TTC label used for receipts and payments; any other operation gets the
    /// plain amount label.
    /// </summary>
    public static readonly IValueConverter AmountLabel = new FuncValueConverter<bool, string>(
        isFlow => isFlow ? "Montant TTC *" : "Montant *");

    /// <summary>
    /// A new brush is created on each conversion: green when the entry is balanced, red otherwise.
    /// </summary>
    public static readonly IValueConverter BalancedColor = new FuncValueConverter<bool, IBrush>(
        balanced => balanced ? new SolidColorBrush(Color.Parse("#15803D")) : new SolidColorBrush(Color.Parse("#DC2626")));
}
