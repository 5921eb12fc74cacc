namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>État de la file d'envoi : opérations ouvertes, volume, échecs, acquittées.</summary>
public sealed record OutboxQueueStats(long PendingCount, long PendingBytes, long FailedCount,
    long AcknowledgedCount, long? OldestPendingSeq)
{
    /// <summary>File jugée volumineuse : plus de 1 000 opérations ou plus de 10 Mio en attente.</summary>
    public bool IsLarge => PendingCount > 1000 || PendingBytes > 10L * 1024 * 1024;
}
