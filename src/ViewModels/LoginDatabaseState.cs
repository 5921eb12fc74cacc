namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>État de la base affiché sur l'écran de connexion.</summary>
public enum LoginDatabaseState
{
    Verification,
    BonEtat,
    Endommagee,
    Formation
}
