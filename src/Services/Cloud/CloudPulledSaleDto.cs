namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DTO d'une vente récupérée depuis le serveur cloud.
/// </summary>
public sealed record CloudPulledSaleDto(
    string Id,
    string SaleUid,
    string SaleNumber,
    DateTime SaleDateUtc,
    decimal Subtotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal TotalAmount,
    decimal PaidAmount,
    string Status,
    string? PaymentMethod,
    string? CashierName,
    string? CustomerName,
    string? CustomerPhone,
    string? PaymentConditions,
    DateTime? DueDateUtc,
    string? DeliveryConditions,
    string? ExternalRef,
    string? DeliveryNoteRef,
    string? OriginDeviceCode,
    string? OriginDeviceName,
    string? CreatedByUserName,
    DateTime? CreatedAtUtc,
    string? Notes,
    DateTime UpdatedAtUtc,
    List<CloudPulledSaleItemDto> Items,
    string? CashSessionNumber = null);
