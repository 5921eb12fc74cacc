namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Issue du contrôle de la mise à jour préparée, au démarrage.</summary>
public enum StartupUpdateStatus
{
    None,
    Launched,
    CleanedAlreadyInstalled,
    SkippedDisabled,
    AbortedMaxAttempts,
    AbortedInvalidIntegrity,
    AbortedLaunchFailed,
    AbortedUacCanceled
}
