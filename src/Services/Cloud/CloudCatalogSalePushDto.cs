/*
 * Holds one sale's amounts, payment, customer, delivery and origin details, plus its line items,
 * as an immutable positional record.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Only CashSessionNumber has a default, so callers may omit it, and it must stay last because C#
/// requires optional parameters after all required ones. Record equality compares the Items list by
/// reference, not by content.
/// </summary>
public sealed record CloudCatalogSalePushDto(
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
    List<CloudCatalogSaleItemPushDto> Items,
    // Numéro de la session de caisse d'origine (ex: SC-000001).
    string? CashSessionNumber = null);
