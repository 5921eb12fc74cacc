namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DTO client "tiré" depuis le cloud.
/// Il embarque l'Id + UpdatedAtUtc.
/// </summary>
public sealed record CloudPulledCustomerDto(
    string Id,
    string FullName,
    string? PhoneNumber,
    string? Email,
    string? Address,
    decimal CreditLimit,
    string? Notes,
    bool IsActive,
    DateTime UpdatedAtUtc,
    string? CustomerType = null,
    string? Ncc = null,
    string? Rccm = null,
    string? RegimeImposition = null,
    string? ExternalUid = null,
    int? PaymentDays = null);
