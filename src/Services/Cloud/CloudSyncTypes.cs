/*
 * Immutable records for cloud pairing and signup: a paired device's credentials and tenant
 * details, a signup's company and device details, and a challenge with an expiry and a masked
 * email.
 */
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DeviceCode and SeriesHighWaterMarks are optional and stay null when omitted.
/// </summary>
public sealed record PairingResult(
    string DeviceId,
    string DeviceSecret,
    string Role,
    string TenantId,
    string TenantName,
    string TenantStatus,
    string? DeviceCode = null,
    List<DocumentSeriesHighWaterMark>? SeriesHighWaterMarks = null);

public sealed record CloudSignupRequest(
    string CompanyName,
    string LegalForm,
    string Country,
    string City,
    string ManagerName,
    string PhoneNumber,
    string Email,
    string DeviceName,
    string InstallationId,
    string SoftwareVersion,
    string CloudTermsVersion,
    string PrivacyPolicyVersion);

public sealed record CloudSignupChallenge(
    string ChallengeId,
    int ExpiresInSeconds,
    string MaskedEmail);
