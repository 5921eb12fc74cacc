using System;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Snapshot immuable de l'état cloud.</summary>
public sealed record CloudStatus(
    CloudSyncState State,
    string Title,
    string Detail,
    long PendingCount,
    long PendingBytes,
    DateTime? LastSyncUtc,
    string? QueueWarning,
    string? ClockWarning,
    string? Activity,
    DateTime? LastPushUtc = null,
    DateTime? LastPullUtc = null,
    string? LastPushError = null,
    string? LastPullError = null)
{
    /// <summary>État cloud désactivé.</summary>
    public static readonly CloudStatus Disabled = new(
        CloudSyncState.Desactive,
        "Cloud désactivé",
        "La synchronisation avec le cloud n'est pas activée.",
        0, 0, null, null, null, null);
}
