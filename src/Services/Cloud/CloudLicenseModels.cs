using System;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Réponse du point d'état (heure serveur + versions du contrat).</summary>
public sealed record CloudStatusInfo(
    DateTime ServerTimeUtc, string ApiVersion, string ContractVersion,
    string CloudTermsVersion, string PrivacyPolicyVersion);

/// <summary>Utilisateur côté serveur cloud (identifié par son e-mail, clé stable).</summary>
public sealed record CloudUserDto(string Email, string Nom, string Role,
    bool MustChangePassword = false);

/// <summary>Entreprise / tenant côté serveur cloud (clé stable TenantId).</summary>
public sealed record CloudCompanyDto(string TenantId, string Name, string? Currency = null,
    string? LegalForm = null, string? Country = null, string? City = null,
    string? ManagerName = null, string? RccmNumber = null, string? TaxIdNumber = null,
    string? Address = null, string? PhoneNumber = null, string? Email = null);

/// <summary>
/// Failures come back as data rather than thrown: Success false with Error and Code set, and
/// IsNetworkError lets the caller tell an offline failure from a rejected login. User, Company and
/// Token stay null unless the server sends them.
/// </summary>
public sealed record CloudLoginResponse(
    bool Success,
    CloudUserDto? User = null,
    CloudCompanyDto? Company = null,
    string? Token = null,
    string? Error = null,
    string? Code = null,
    bool IsNetworkError = false);
