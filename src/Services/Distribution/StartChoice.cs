namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Point de départ choisi à la fin de l'assistant de premier lancement.</summary>
public enum StartChoice
{
    NouvelleEntreprise,
    EntrepriseExistante,
    ModeFormation
}
