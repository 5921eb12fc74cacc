using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne de réception : les quantités commandée, déjà reçue et restant à recevoir,
/// et la quantité reçue maintenant que l'utilisateur peut saisir. Si le produit suit les
/// numéros de série ou les lots/péremption, la saisie correspondante est demandée
/// sur la ligne concernée.
/// </summary>
public partial class ReceiveLineItemViewModel : ObservableObject
{
    public int LineId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;

    public bool TracksSerialNumbers { get; set; }
    public decimal QuantiteCommandee { get; set; }
    public decimal QuantiteDejaRecue { get; set; }
    public decimal ResteARecevoir { get; set; }
    public decimal CoutUnitaireHT { get; set; }

    /// <summary>Nombre de décimales pour l'affichage/la saisie des quantités.</summary>
    public int QuantityDecimals { get; set; }
    public string QuantityFormat => Qty.InputFormat(QuantityDecimals);

    [ObservableProperty]
    private decimal _quantiteRecueMaintenant;

    /// <summary>Il reste encore à recevoir sur cette ligne.</summary>
    public bool HasReste => ResteARecevoir > 0m;

    /// <summary>Saisie des numéros de série requise : le produit les suit et une quantité est reçue.</summary>
    public bool NeedsSerialNumbers => TracksSerialNumbers && QuantiteRecueMaintenant > 0m;

    [ObservableProperty] private string _serialNumbersInput = string.Empty;

    /// <summary>Le produit se suit par lot + date de péremption.</summary>
    public bool TracksLots { get; set; }

    /// <summary>Variante commandée sur la ligne ; null si aucune.</summary>
    public int? VariantId { get; set; }

    /// <summary>Saisie des lots requise : le produit les suit et une quantité est reçue.</summary>
    public bool NeedsLots => TracksLots && QuantiteRecueMaintenant > 0m;

    /// <summary>Les lignes saisies couvrent la quantité reçue (rien à ajouter).</summary>
    public bool LotsComplete => Lots.Sum(l => l.Quantity) == QuantiteRecueMaintenant;

    /// <summary>Résumé affiché sous la saisie de la ligne : « LOT (jour/mois/an) × quantité ».</summary>
    public string LotsSummary
    {
        get
        {
            if (Lots.Count == 0)
                return "Lot et date de péremption à saisir *";
            var summary = string.Join(" ; ", Lots.Select(l =>
                $"{l.Numero} ({(l.DateExpiration?.ToString("dd/MM/yyyy") ?? "date inconnue")}) × {Qty.Format(l.Quantity)}"));
            // Exemple : lots de 3 et 2 pour 6 reçus donne le suffixe « — total 5 ≠ 6 ».
            return summary + (LotsComplete ? string.Empty
                : $" — total {Qty.Format(Lots.Sum(l => l.Quantity))} ≠ {Qty.Format(QuantiteRecueMaintenant)}");
        }
    }

    /// <summary>À déclencher depuis la vue après modification de <see cref="Lots"/>.</summary>
    public void NotifyLots()
    {
        OnPropertyChanged(nameof(LotsSummary));
        OnPropertyChanged(nameof(LotsComplete));
    }

    /// <summary>Lots saisis pour cette réception (n° + date de péremption).</summary>
    public List<LotPick> Lots { get; set; } = new();

    partial void OnQuantiteRecueMaintenantChanged(decimal value)
    {
        // NeedsSerialNumbers et NeedsLots dépendent de la quantité sans être observables. Ils
        // doivent donc être notifiés ici à la main.
        OnPropertyChanged(nameof(NeedsSerialNumbers));
        OnPropertyChanged(nameof(NeedsLots));
        // Le total attendu change, alors LotsComplete et le résumé sont à recalculer.
        NotifyLots();
    }
}
