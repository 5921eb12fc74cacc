namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Statuts d'un événement dans la réponse du serveur à un lot.</summary>
public static class EventStatuses
{
    public const string Quarantined = "quarantined";
}
