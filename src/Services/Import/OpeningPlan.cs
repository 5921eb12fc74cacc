namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Un solde d'ouverture d'un tiers, prêt à entrer.
/// </summary>
public sealed class OpeningPlan
{
    public int? ExistingId { get; set; }
    public int TiersId { get; set; }
    /// <summary>
    /// The default "Client" applies when no type is set.
    /// </summary>
    public string Type { get; set; } = "Client";
    public DateTime Date { get; set; }
    /// <summary>
    /// Echeance is optional, unlike Date.
    /// </summary>
    public DateTime? Echeance { get; set; }
    public decimal Montant { get; set; }
    public string Reference { get; set; } = string.Empty;
}
