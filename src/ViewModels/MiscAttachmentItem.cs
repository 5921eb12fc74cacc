using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Pièce jointe du formulaire d'opération diverse : soit déjà enregistrée (ExistingId),
/// soit lue depuis le disque et à enregistrer (Pending).
/// </summary>
public class MiscAttachmentItem
{
    public int? ExistingId { get; init; }
    public MiscAttachmentInput? Pending { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Info { get; init; } = string.Empty;
}
