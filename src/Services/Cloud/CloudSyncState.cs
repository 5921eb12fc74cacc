namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>État de la synchronisation cloud affiché au poste.</summary>
public enum CloudSyncState
{
    Desactive,
    NonJumele,
    Formation,
    Connecte,
    Synchronisation,
    EnAttente,
    HorsLigne,
    Erreur,
    AccesRevoque,
}
