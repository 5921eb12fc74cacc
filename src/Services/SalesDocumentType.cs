namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Les types de documents commerciaux de vente et le préfixe de leur série de numérotation.
/// </summary>
public static class SalesDocumentType
{
    public const string Facture = "Facture de vente";
    public const string Devis = "Devis";
    public const string Proforma = "Facture proforma";
    public const string BonLivraison = "Bon de livraison";
    public const string Avoir = "Avoir";

    public static readonly string[] All = { Facture, Devis, Proforma, BonLivraison, Avoir };

    /// <summary>Préfixe de numérotation : FAC, DEV, PRO, BL ou AV (FAC par défaut).</summary>
    public static string GetPrefix(string? type) => type switch
    {
        Devis => "DEV",
        Proforma => "PRO",
        BonLivraison => "BL",
        Avoir => "AV",
        _ => "FAC"
    };
}
