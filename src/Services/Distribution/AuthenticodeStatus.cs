namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>État de la signature Authenticode d'un installateur.</summary>
public enum AuthenticodeStatus
{
    Valide,
    Absente,
    Invalide
}
