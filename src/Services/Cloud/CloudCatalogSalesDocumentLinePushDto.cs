/*
 * Holds one line's product identifiers, texts, quantity, price, discounts, TvaRate, three totals
 * and display order as an immutable record.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// As a positional record, two instances are equal when all thirteen fields match.
/// </summary>
public sealed record CloudCatalogSalesDocumentLinePushDto(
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
