using System.Text.Json.Serialization;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// CloudPulledCompanyDto - Représente les informations d'entreprise récupérées depuis le cloud.
/// </summary>
public sealed record CloudPulledCompanyDto(
    string Name,
    string? LegalForm = null,
    string? Currency = null,
    string? Address = null,
    string? City = null,
    string? PhoneNumber = null,
    string? Email = null,
    string? RccmNumber = null,
    string? TaxIdNumber = null
);

/// <summary>
/// CloudPulledSaleItemDto - Représente une ligne de facture récupérée depuis le cloud.
/// </summary>
public sealed record CloudPulledSaleItemDto(
    string ProductId,
    string ProductReference,
    string ProductName,
    string? Barcode,
    decimal Quantity,
    decimal UnitPrice,
    decimal CostPrice,
    decimal TvaRate,
    decimal Discount,
    decimal NetHt,
    decimal NetTva,
    decimal Total
);
