using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Renaming a member of these records changes the JSON property name if they are serialized
    /// with System.Text.Json defaults, so both sides of the sync must agree on it.
    /// </summary>
    private sealed record UserPosQuickAuthPayload(
        string Email,
        string PosPinHash,
        string PosBadgeTokenHash,
        string PosBadgeLabel,
        string PosPatternHash,
        DateTime? LastModifiedUtc);

    private sealed record PosRiskEventPayload(
        string CashSessionNumero,
        string UserName,
        string UserEmail,
        string EventType,
        decimal Amount,
        string Details,
        DateTime CreatedAtUtc);

    /// <summary>
    /// All three product identifiers are nullable, so a tier may arrive with only some of them set.
    /// </summary>
    private sealed record ProductPricingTierPayload(
        string? ProductReference,
        string? ProductBarcode,
        string? ProductName,
        decimal? PrixDemiGros,
        decimal? PrixGros,
        decimal SeuilDemiGros,
        decimal SeuilGros);

    /// <summary>
    /// Both date bounds are nullable, so a promotion may arrive with no start date, no end date, or
    /// neither.
    /// </summary>
    private sealed record PosPromotionPayload(
        string Name,
        string Type,
        string ProductReference,
        string ProductBarcode,
        string ProductName,
        string Categorie,
        decimal DiscountPercent,
        decimal DiscountAmount,
        int BuyQuantity,
        int FreeQuantity,
        decimal MinQuantity,
        decimal PromoUnitPrice,
        DateTime? DateDebutUtc,
        DateTime? DateFinUtc,
        bool Actif,
        int Priorite,
        DateTime CreatedAtUtc);
}
