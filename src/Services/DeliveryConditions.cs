namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Conditions de livraison proposées sur les documents de vente.</summary>
public static class DeliveryConditions
{
    public static readonly string[] All = ["Retrait en magasin", "Franco de port", "Port forfaitaire", "Port débours"];

    /// <summary>Frais de transport facturables : port forfaitaire ou port débours.</summary>
    public static bool AllowsTransportFees(string? condition)
        => string.Equals(condition, "Port forfaitaire", StringComparison.OrdinalIgnoreCase)
        || string.Equals(condition, "Port débours", StringComparison.OrdinalIgnoreCase);

    /// <summary>Taux de TVA du transport au choix : seulement en port forfaitaire (le port débours est à 0 %).</summary>
    public static bool AllowsTransportVatSelection(string? condition)
        => string.Equals(condition, "Port forfaitaire", StringComparison.OrdinalIgnoreCase);
}
