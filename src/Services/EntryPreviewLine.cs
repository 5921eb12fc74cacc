namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Ligne du <b>prévisualiseur d'écritures</b> : une simulation calculée à partir de montants
/// saisis, sans aucune écriture en base.
/// </summary>
public class EntryPreviewLine
{
    public string Compte { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Amounts are shown with no decimals, and a zero or negative value is shown as a dash.
    /// </summary>
    public string FormattedDebit => Debit > 0 ? $"{Debit:N0}" : "—";
    public string FormattedCredit => Credit > 0 ? $"{Credit:N0}" : "—";
}
