using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Le résultat d'un import appliqué : le groupe enregistré, l'analyse qui l'a permis et la durée de la sauvegarde préalable.
/// </summary>
public sealed class ImportResult
{
    public ImportBatch Batch { get; init; } = null!;
    public ImportAnalysis Analysis { get; init; } = null!;
    public TimeSpan BackupDuration { get; init; }
}
