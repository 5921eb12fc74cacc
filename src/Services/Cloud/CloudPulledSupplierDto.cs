namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DTO fournisseur "tiré" depuis le cloud.
/// </summary>
public sealed record CloudPulledSupplierDto(
    string Id,
    string Name,
    string? ContactPerson,
    string? PhoneNumber,
    string? Email,
    string? Address,
    string? TaxNumber,
    string? Notes,
    bool IsActive,
    DateTime UpdatedAtUtc,
    string? ExternalUid = null,
    string? Rccm = null,
    string? PaymentTerms = null,
    int? DeliveryDays = null,
    string? City = null,
    string? Country = null,
    string? BusinessDomain = null,
    string? Website = null,
    string? Status = null);
