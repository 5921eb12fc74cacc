namespace Mon_Gestionnaire_Pro.Services.ProjectSupport;

/// <summary>Issue de l'application des informations de soutien d'un manifeste signé.</summary>
public enum SupportUpdateStatus
{
    Inchangee,
    Acceptee,
    Refusee
}
