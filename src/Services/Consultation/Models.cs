/*
 * Holds the records read from the owner session and snapshot endpoints with the client's Web JSON
 * options; SessionInfo also builds a French one-line summary of a session.
 */
namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Session du propriétaire (/api/owner/sessions, CONTRAT-V15-SERVEUR §6.1).</summary>
public sealed record SessionInfo(string Id, string DeviceName, DateTime CreatedAt, DateTime LastSeenAt,
    string ClientIp, bool RememberDevice, bool Current)
{
    /// <summary>
    /// Both dates pass through ConsultationPages.Local as dd/MM/yyyy HH:mm; the IP part is left out
    /// when empty or null, and the suffix shows only for remembered devices.
    /// </summary>
    public string Description =>
        $"Connecté le {ConsultationPages.Local(CreatedAt):dd/MM/yyyy HH:mm}, "
        + $"dernière activité le {ConsultationPages.Local(LastSeenAt):dd/MM/yyyy HH:mm}"
        + (string.IsNullOrEmpty(ClientIp) ? "" : " depuis " + ClientIp)
        + (RememberDevice ? " — appareil mémorisé" : "");
}

/// <summary>Version disponible d'un instantané propriétaire (« Données consultables », CONTRAT-V15-SERVEUR §6.1).</summary>
public sealed record SnapshotVersion(string Kind, long Version, int SchemaVersion, DateTime GeneratedAt,
    DateTime StoredAt);
