using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// DTO pour les informations sur les ordinateurs et sessions d'un compte cloud.
/// </summary>
public sealed record CloudLinkedDeviceDto(
    string Id,
    string Name,
    string Role,
    bool IsActive,
    DateTime RegisteredAt,
    DateTime? LastSyncAt,
    string SoftwareVersion);

/// <summary>
/// Positional record: equality and hashing cover every field, including CreatedAt and LastSeenAt.
/// </summary>
public sealed record CloudLinkedSessionDto(
    string Id,
    string Email,
    string Role,
    string DeviceName,
    DateTime CreatedAt,
    DateTime LastSeenAt,
    bool RememberDevice);

/// <summary>
/// Record equality compares these lists by reference, so two instances with identical contents are
/// unequal unless they share the same list objects.
/// </summary>
public sealed record CloudComputersDto(
    List<CloudLinkedDeviceDto> Devices,
    List<CloudLinkedSessionDto> Sessions);
