namespace Mon_Gestionnaire_Pro.Models;

/// <summary>État d'un contrôle de santé du système.</summary>
public enum HealthStatus
{
    Ok,
    Warning,
    Error
}
