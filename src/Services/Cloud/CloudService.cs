using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>
    /// Single event of the cloud "recent events" feed.
    /// OccurredAt is the synced device timestamp.
    /// </summary>
    public sealed record RecentEventDto(
        long Id,
        string DeviceId,
        long DeviceSeq,
        string Type,
        DateTime OccurredAt,
        string Numero,
        decimal? Montant,
        string Tiers);

    /// <summary>
    /// Page of recent events plus metadata for incremental polling.
    /// </summary>
    public sealed record RecentEventsPage(
        List<RecentEventDto> Events,
        bool Truncated,
        long? NextAfterId);

    /// <summary>
    /// Member row of the cloud tenant. Language and LastLoginAt are
    /// optional and may be null. Hence the defaults below.
    /// </summary>
    public sealed record CloudMemberDto(
        string Id,
        string Email,
        string Name,
        string Role,
        string Status,
        System.DateTime InvitedAt,
        System.DateTime? ActivatedAt,
        System.DateTime? InvitationExpiresAt,
        string Language = null,
        System.DateTime? LastLoginAt = null);

    /// <summary>
    /// Commissioning state of the cloud tenant.
    /// </summary>
    /// <param name="Status">Current commissioning status.</param>
    /// <param name="GoLiveDateUtc">UTC instant of the next cutover, or null.</param>
    /// <param name="ValidatedAtUtc">UTC instant of the validation, or null.</param>
    public sealed record CloudCommissioningDto(
        string Status,
        System.DateTime? GoLiveDateUtc = null,
        System.DateTime? ValidatedAtUtc = null);
}
