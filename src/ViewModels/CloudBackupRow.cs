/*
 * Wraps one cloud backup entry for a list and builds its single-line label from local creation
 * time, size and reason.
 */
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Ligne de la liste des sauvegardes cloud.</summary>
public sealed class CloudBackupRow
{
    public CloudBackupRow(CloudBackupInfo info) => Info = info;
    public CloudBackupInfo Info { get; }
    /// <summary>
    /// Size uses 1024 × 1024 bytes per Mo with one decimal, so 3145728 bytes shows as 3.0 Mo.
    /// </summary>
    public string Display =>
        $"{Info.CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm} — {Info.SizeBytes / (1024.0 * 1024.0):0.0} Mo"
        + $" — {ReasonLabel}";

    /// <summary>
    /// Any other reason, including null, falls to the manual label.
    /// </summary>
    private string ReasonLabel => Info.Reason switch
    {
        "quotidienne" => "quotidienne",
        "automatique" => "automatique",
        "avant-mise-a-jour" => "avant mise à jour",
        _ => "manuelle"
    };
}
