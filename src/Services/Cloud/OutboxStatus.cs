namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Statuts d'une ligne de la boîte d'envoi (colonne outbox_events.status).</summary>
public static class OutboxStatus
{
    public const string EnAttente = "en_attente";
    public const string Envoye = "envoye";
    public const string EnEchec = "en_echec";
    public const string Acquitte = "acquitte";
    /// <summary>Événement d'un poste précédent, que ce poste n'enverra pas.</summary>
    public const string AncienPoste = "ancien_poste";
}
