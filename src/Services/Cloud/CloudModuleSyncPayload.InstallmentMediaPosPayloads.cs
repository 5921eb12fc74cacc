/*
 * Defines immutable record shapes, nested in the partial CloudModuleSyncPayload class, for sale
 * installment plans, media references, POS settings and per-user POS quick-auth data; they hold
 * data and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Record equality compares Items by reference, so two plans holding equal but separate lists
    /// are not equal.
    /// </summary>
    internal sealed record SaleInstallmentPlanPayload(
        string SaleUid,
        DateTime ModifiedUtc,
        string ModifiePar,
        List<InstallmentItemPayload> Items);

    /// <summary>
    /// This record is internal, so the whole assembly can use it, while the two private records
    /// below are usable only inside CloudModuleSyncPayload.
    /// </summary>
    internal sealed record MediaRefPayload(
        string Kind,
        string Sha256,
        string? Extension,
        long Size,
        DateTime LastModifiedUtc,
        string? ProductReference,
        string? ProductBarcode,
        string? ProductName,
        string? VariantLabel,
        string? OperationNumero,
        string? FileName,
        string? ContentType);

    private sealed record PosSettingPayload(
        bool PosRequireSupervisorOnCartClear,
        decimal PosSupervisorRemovalThreshold,
        decimal CashDrawerLimitThreshold,
        string? SafeTreasuryAccountNumber,
        int PosCashRoundingStep,
        string PosCashRoundingMode,
        bool LoyaltyEnabled,
        decimal LoyaltyAmountPerPoint,
        decimal LoyaltyPointValueFcfa,
        decimal LoyaltyMinRedeemPoints,
        string? DefaultPhoneCountryCode,
        string? ForeignCurrencyRatesJson,
        DateTime? LastModifiedUtc);

    /// <summary>
    /// Only Email is declared non-nullable; every credential field and the timestamp may be null.
    /// </summary>
    private sealed record UserPosQuickAuthPayload(
        string Email,
        string? PosPinHash,
        string? PosBadgeTokenHash,
        string? PosBadgeLabel,
        string? PosPatternHash,
        DateTime? LastModifiedUtc);
}
