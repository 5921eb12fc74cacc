/*
 * Holds string constants for the import duplicate mode and for the entity type names written to
 * import log items, each with a Label method that turns a stored value into French display text.
 * The two Label switches handle unknown values differently: ImportMode treats any unknown mode,
 * null included, as create-only, while ImportEntityType returns the raw value, or an empty string
 * for null.
 */
namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Comportement lors de la détection d'un doublon : la création seule est le mode
/// par défaut.
/// </summary>
public static class ImportMode
{
    public const string Creation = "Creation";
    public const string CreationEtMiseAJour = "CreationEtMiseAJour";

    public static string Label(string mode) => mode switch
    {
        CreationEtMiseAJour => "Créer et mettre à jour",
        _ => "Créer uniquement"
    };
}

/// <summary>Nom des tables importées (valeurs de ImportLogItem.EntityType).</summary>
public static class ImportEntityType
{
    public const string Product = "Product";
    public const string SerialNumber = "SerialNumber";
    public const string Supplier = "Supplier";
    public const string SupplierContact = "SupplierContact";
    public const string Customer = "Customer";
    public const string SerialSaleHistory = "SerialSaleHistory";
    public const string OpeningBalanceItem = "OpeningBalanceItem";
    /// <summary>
    /// For these four constants the stored value carries a Product prefix that the constant name
    /// lacks, so compare against the constants rather than the names.
    /// </summary>
    public const string Category = "ProductCategory";
    public const string Unit = "ProductUnit";
    public const string Attribute = "ProductAttribute";
    public const string AttributeValue = "ProductAttributeValue";

    public static string Label(string type) => type switch
    {
        Product => "Produit",
        SerialNumber => "Numéro de série",
        Supplier => "Fournisseur",
        SupplierContact => "Contact fournisseur",
        Customer => "Client",
        SerialSaleHistory => "Vente historique",
        OpeningBalanceItem => "Solde d'ouverture",
        Category => "Catégorie",
        Unit => "Unité",
        Attribute => "Attribut",
        AttributeValue => "Valeur d'attribut",
        _ => type ?? string.Empty
    };
}
