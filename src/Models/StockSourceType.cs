namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Origine métier d'un mouvement de stock (facture, avoir, retour fournisseur,
/// réception, ajustement, inventaire ou import).
/// </summary>
public static class StockSourceType
{
    /// <summary>
    /// These are stored codes, separate from StockMovementMotif. Reception exists in both with the
    /// same string.
    /// </summary>
    public const string Sale = "Sale";
    public const string Reception = "Reception";
    public const string CreditNote = "CreditNote";
    public const string SupplierReturn = "SupplierReturn";
    public const string StockAdjustment = "StockAdjustment";
    public const string InventoryCount = "InventoryCount";
    /// <summary>
    /// Label returns the code itself ("Import") for this value, and an empty string for unknown
    /// types.
    /// </summary>
    public const string Import = "Import";

    /// <summary>Libellé affiché de l'origine métier (vide si inconnue).</summary>
    public static string Label(string type) => type switch
    {
        Sale => "Facture",
        Reception => "Réception",
        CreditNote => "Avoir",
        SupplierReturn => "Retour fournisseur",
        StockAdjustment => "Ajustement",
        InventoryCount => "Inventaire",
        Import => Import,
        _ => string.Empty
    };
}
