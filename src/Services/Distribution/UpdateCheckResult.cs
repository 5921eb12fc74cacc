namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Résultat d'une recherche de mise à jour.</summary>
public sealed class UpdateCheckResult
{
    public UpdateStatus Status { get; init; }
    public string? Code { get; init; }
    public string Message { get; init; } = string.Empty;
    public UpdateManifest? Manifest { get; init; }
    /// <summary>Une version plus récente, au manifeste accepté, est disponible.</summary>
    public bool IsAvailable => Status == UpdateStatus.Disponible;
}
