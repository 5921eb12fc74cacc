using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Ligne de la fenêtre de commande fournisseur : combinaison (variante) + quantité commandée + pu HT.
/// C'est une copie autonome (snapshot des infos variante au moment d'ouvrir la fenêtre) plutôt qu'une
/// évolution de <see cref="CartItemViewModel"/>, parce que le panier/checkout doit rester intact.
/// </summary>
public partial class VariantOrderEntry : ObservableObject
{
    public int VariantId { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public decimal Stock { get; init; }
    /// <summary>
    /// Computed from the init-only Stock, so it never changes after construction and no change
    /// notification is raised for it; the number formatting comes from Qty.Format.
    /// </summary>
    public string StockText => Qty.Format(Stock) + " en stock";

    /// <summary>
    /// Quantity and Cost are the only editable fields; the generated properties notify the
    /// interface on each change.
    /// </summary>
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private decimal _cost;
}
