/*
 * Declares two private record shapes for module sync payloads: one for point-of-sale risk events
 * and one for a product's pricing tiers.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Records an event by cash session number and user, with a required amount and timestamp.
    /// </summary>
    private sealed record PosRiskEventPayload(
        string CashSessionNumero,
        string UserName,
        string UserEmail,
        string EventType,
        decimal Amount,
        string Details,
        DateTime CreatedAtUtc);

    /// <summary>
    /// Every product identifier is nullable; tier prices may be absent, but both thresholds are
    /// required.
    /// </summary>
    private sealed record ProductPricingTierPayload(
        string? ProductReference,
        string? ProductBarcode,
        string? ProductName,
        decimal? PrixDemiGros,
        decimal? PrixGros,
        decimal SeuilDemiGros,
        decimal SeuilGros);
}
