namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Une fiche de garantie prête à entrer, avec la clé de son client.
/// </summary>
public sealed class WarrantyPlan
{
    public string Numero { get; set; } = string.Empty;
    /// <summary>
    /// The client is found through its key, not an id, since it may be created by the same import.
    /// </summary>
    public string CustomerKey { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public DateTime Date { get; set; }
    public string Facture { get; set; } = string.Empty;
    public int? VariantId { get; set; }
    /// <summary>
    /// Null means no serial or history entry exists yet and one must be created.
    /// </summary>
    public int? ExistingSerialId { get; set; }
    public int? ExistingHistoryId { get; set; }
}
