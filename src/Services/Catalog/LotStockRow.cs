using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Une ligne du Stock par lots : le reliquat d'un lot non éteint, enrichi pour l'écran. Les
/// quantités sont des unités du stock (entiers ou deux décimales), le coût unitaire est celui du lot.
/// La couleur d'état (périmé rouge, bientôt jaune, frais) se déduit de <see cref="Status"/> côté présentation.
/// </summary>
public sealed class LotStockRow
{
    public int LotId { get; init; }
    public int ProductId { get; init; }
    public int VariantId { get; init; }
    /// <summary>
    /// Product name shown in the Article column.
    /// </summary>
    public string Article { get; init; } = string.Empty;   // nom du produit
    public string Reference { get; init; } = string.Empty;
    public string Categorie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;   // n° de lot affiché
    public DateTime? DateExpiration { get; init; }
    public bool IsDateUnknown { get; init; }

    /// <summary>
    /// Drives the state color in the view; defaults to "Valide".
    /// </summary>
    public string Status { get; init; } = "Valide";
    /// <summary>Jours restants : négatif si périmé, 0 aujourd'hui, null si le lot n'a pas de date.</summary>
    public int? DaysLeft { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitCost { get; init; }
    /// <summary>
    /// Stock value rounded to whole currency units; e.g. 2.5 at 3.3 gives 8.25 and shows 8.
    /// </summary>
    public decimal Value => Math.Round(Quantity * UnitCost, 0);

    // champs d'affichage pré-calculés (plus simples et explicites que des converters en XAML)
    public string ExpirationDisplay => IsDateUnknown ? "Inconnue" : DateExpiration is { } d ? d.ToString("dd/MM/yyyy") : "Inconnue";

    /// <summary>
    /// Negatives are tested before the general case, so expired lots read "Périmé depuis n j" with
    /// a positive count.
    /// </summary>
    public string DaysLeftDisplay => DaysLeft switch
    {
        < 0 => $"Périmé depuis {-DaysLeft} j",
        0 => "Aujourd'hui",
        { } n => $"{n} j",
        null => "—",
    };
}

/// <summary>
/// Une ligne de l'historique d'un lot : un mouvement de stock rattaché au lot via la table
/// d'affectations (Entrée, Sortie, Vente, Avoir, Dégradation, Emballage, Retour fournisseur, Inventaire,
/// Péremption). Les chaînes viennent de l'instantané du mouvement.
/// </summary>
public sealed class LotTraceRow
{
    public DateTime Date { get; init; }
    public string Article { get; init; } = string.Empty;
    public string Lot { get; init; } = string.Empty;   // n° du lot
    /// <summary>
    /// Sign follows the movement: positive when stock enters the lot, negative when it leaves.
    /// </summary>
    public decimal Quantity { get; init; }   // signée, positive si le lot entre
    public string Motif { get; init; } = string.Empty;
    /// <summary>
    /// Number of the source document the movement came from, as captured when it was recorded.
    /// </summary>
    public string Piece { get; init; } = string.Empty;   // numéro de la pièce source (vente, avoir, …)
    public string Client { get; init; } = string.Empty;
    public string ClientPhone { get; init; } = string.Empty;
    public string User { get; init; } = string.Empty;

    public string DateDisplay => AppConfig.FormatDateTime(Date);
    /// <summary>
    /// Qty.Signed shows the sign explicitly so entries and exits read apart in the history.
    /// </summary>
    public string QuantityDisplay => Qty.Signed(Quantity);
}
