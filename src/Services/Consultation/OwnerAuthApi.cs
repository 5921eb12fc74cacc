/*
 * Immutable records describing an owner's login and session: a login challenge with its expiry and
 * masked e-mail, the issued tokens, and the owner's profile. The profile nests a list of
 * TenantInfo, each carrying one PrincipalInfo, so a single object holds tenant and sync state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Consultation
{
    /// <summary>Étape 1 du login : mot de passe ok → e-mail OTP envoyé.</summary>
    public sealed record LoginChallenge(
        string ChallengeId,
        int ExpiresInSeconds,
        string MaskedEmail);

    /// <summary>Jetons de session propriétaire.</summary>
    public sealed record OwnerTokens(
        string AccessToken,
        int ExpiresInSeconds,
        string RefreshToken,
        DateTime RefreshExpiresAt,
        string SessionId,
        bool MustChangePassword = false);

    /// <summary>Une principale (logiciel autorisé sur le tenant) et son statut de sync.</summary>
    public sealed record PrincipalInfo(
        string Name,
        bool IsActive,
        DateTime? RevokedAt,
        DateTime? LastSyncAt,
        string SoftwareVersion);

    /// <summary>
    /// A tenant the owner can reach, with its status, currency, nullable sync and cloud-backup
    /// times, and its one principal. Role and ReadableKinds default to null, so callers must handle
    /// null rather than expect an empty list.
    /// </summary>
    public sealed record TenantInfo(
        string TenantId,
        string Name,
        string Slug,
        string Status,
        string Message,
        string Currency,
        DateTime? LastSyncAt,
        PrincipalInfo Principal,
        DateTime? LastCloudBackupAt,
        string Role = null,
        List<string> ReadableKinds = null);

    /// <summary>
    /// Owner identity and session, plus the tenants as TenantInfo; Language defaults to null when
    /// omitted.
    /// </summary>
    public sealed record OwnerProfile(
        string OwnerId,
        string Email,
        string DisplayName,
        string SessionId,
        List<TenantInfo> Tenants,
        string Language = null);
}
