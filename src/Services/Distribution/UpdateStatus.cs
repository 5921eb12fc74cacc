namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Issue d'une recherche de mise à jour.</summary>
public enum UpdateStatus
{
    AJour,
    Disponible,
    NonConfiguree,
    Refusee,
    Erreur
}
