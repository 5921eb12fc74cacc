namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>Résultat de la vérification locale (<see cref="LoginService.CheckLocal"/>).</summary>
public enum LocalCheckStatus
{
    MissingEmail,
    MissingPassword,
    Locked,
    UnknownUser,
    Disabled,
    WrongPassword,
    Success,

    // Noms lus par l'écran de connexion pour les mêmes résultats.
    Authenticated = Success,
    PasswordMismatch = WrongPassword,
    CredentialsMismatch = UnknownUser
}
