/*
 * Declares immutable positional records that hold supplier, company and sale-line fields as plain
 * data with value-based equality.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// The first eight parameters are required; the rest default to null, so callers may supply only
/// the core fields.
/// </summary>
public sealed record CloudCatalogSupplierPushDto(
    string Name,
    string? ContactPerson,
    string? PhoneNumber,
    string? Email,
    string? Address,
    string? TaxNumber,
    string? Notes,
    bool IsArchived,
    string? Uid = null,
    string? Rccm = null,
    string? PaymentTerms = null,
    int? DeliveryDays = null,
    string? City = null,
    string? Country = null,
    string? BusinessDomain = null,
    string? Website = null,
    string? Status = null);

/// <summary>
/// Every field is nullable, so a partially known company can still be represented.
/// </summary>
public sealed record CloudCatalogCompanyPushDto(
    string? Name,
    string? LegalForm,
    string? Address,
    string? PhoneNumber,
    string? Email,
    string? RccmNumber,
    string? TaxIdNumber);

/// <summary>
/// All amounts use decimal; every product identifier may be null.
/// </summary>
public sealed record CloudCatalogSaleItemPushDto(
    string? ProductId,
    string? ProductReference,
    string? ProductName,
    string? Barcode,
    decimal Quantity,
    decimal UnitPrice,
    decimal CostPrice,
    decimal TvaRate,
    decimal Discount,
    decimal NetHt,
    decimal NetTva,
    decimal Total);
