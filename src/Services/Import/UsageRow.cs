namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Nombre d'utilisations, dans une autre table, d'un enregistrement créé par un import.
/// </summary>
internal sealed class UsageRow
{
    public int EntityId { get; set; }
    public int Total { get; set; }
}
