namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DTO d'envoi d'un produit vers le catalogue cloud.
/// </summary>
public sealed record CloudCatalogProductPushDto(
    string Reference,
    string Barcode,
    string Name,
    string Brand,
    string Category,
    string Unit,
    string ItemType,
    string Location,
    string Description,
    decimal TvaRate,
    decimal SalePrice,
    decimal PurchasePrice,
    decimal MinSalePrice,
    decimal StockQuantity,
    decimal MinStock,
    bool CanBeSold,
    bool CanBePurchased,
    bool TracksSerialNumbers,
    bool TracksLots,
    int QuantityDecimals,
    int WarrantyMonths,
    bool IsArchived,
    decimal? StockDelta = null);

/// <summary>
/// DTO d'envoi d'un client vers le catalogue cloud.
/// </summary>
public sealed record CloudCatalogCustomerPushDto(
    string FullName,
    string PhoneNumber,
    string Email,
    string Address,
    decimal CreditLimit,
    string Notes,
    bool IsArchived,
    string? CustomerType = null,
    string? Ncc = null,
    string? Rccm = null,
    string? RegimeImposition = null,
    string? Uid = null,
    int? PaymentDays = null);
