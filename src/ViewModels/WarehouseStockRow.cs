using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne du stock d'un entrepôt : un article, sa référence, la quantité
/// trouvée dans CET entrepôt et son total tous entrepôts confondus.
/// Positif = rangé là, négatif = l'entrepôt est à découvert. Le record ne
/// porte que les données brutes ; le texte affiché est mis en forme par
/// <see cref="Qty"/>.
/// </summary>
public sealed record WarehouseStockRow(string Article, string Reference, decimal Quantite, decimal Total)
{
    /// <summary>
    /// The raw decimal stays available for sorting and sign tests; these properties serve display
    /// only.
    /// </summary>
    public string QuantiteDisplay => Qty.Format(Quantite);
    public string TotalDisplay => Qty.Format(Total);

    /// <summary>Vrai quand la quantité de l'entrepôt est négative.</summary>
    public bool IsNegative => Quantite < 0;
}
