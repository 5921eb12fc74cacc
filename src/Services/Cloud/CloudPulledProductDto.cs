using System;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>
    /// Produit tiré du Cloud. Les montants restent typés décimal.
    /// </summary>
    public sealed record CloudPulledProductDto(
        string Id,
        string Reference,
        string? Barcode,
        string? Name,
        string? Brand,
        string? Category,
        string? Unit,
        string? ItemType,
        string? Location,
        string? Description,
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
        bool IsActive,
        DateTime UpdatedAtUtc);
}
