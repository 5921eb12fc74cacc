namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>Résultat de la connexion en ligne (<see cref="LoginService.Authenticate"/>).</summary>
public enum LoginStatus
{
    MissingEmail,
    MissingPassword,
    Locked,
    InvalidOrLocked,
    Success
}
