using System;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Machine (et utilisateur) ayant émis un document, avec l'instant UTC de sa création.
/// </summary>
public sealed record DocumentOriginInfo(
    string DeviceCode,
    string DeviceId,
    string DeviceName,
    int? UserId,
    string UserName,
    DateTime CreatedAtUtc);
