namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Ligne de document de vente récupérée depuis le cloud.
/// </summary>
public sealed record CloudPulledSalesDocumentLineDto(
    string ProductReference,
    string ProductBarcode,
    string Description,
    string Details,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountValue,
    decimal DiscountPercent,
    decimal TvaRate,
    decimal TotalHt,
    decimal TotalTva,
    decimal TotalTtc,
    int DisplayOrder);
