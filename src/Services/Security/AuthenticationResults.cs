/*
 * Immutable records carry authentication outcomes (a status with an optional user and lock-out
 * time) and details of a local company conflict.
 */
using System;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>
/// User and LockedUntilUtc default to null, so a status alone builds a result.
/// </summary>
public sealed record LocalCheckResult(
    LocalCheckStatus Status,
    User? User = null,
    DateTime? LockedUntilUtc = null);

public sealed record LoginResult(
    LoginStatus Status,
    User? User = null,
    DateTime? LockedUntilUtc = null);

public sealed record CompanyConflictInfo(
    string LocalTenantId,
    string LocalCompanyName,
    string LocalCompanyEmail,
    bool HasBusinessData,
    string? Reason);
