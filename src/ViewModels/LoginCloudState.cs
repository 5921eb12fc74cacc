namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>État du cloud affiché sur l'écran de connexion.</summary>
public enum LoginCloudState
{
    NonActive,
    Synchronise,
    HorsLigne,
    AccesRevoque
}
