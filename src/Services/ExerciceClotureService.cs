using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Résultat du balayage du stock (inventaire de clôture).
/// </summary>
public class ClosingInventoryResult
{
    public List<ClosingInventoryProductItem> Products { get; set; } = new();
    public DateTime? ValeurAu { get; set; }
    /// <summary>
    /// Recomputed on every read from the current Products list; an empty list gives 0, so there is
    /// no null case to handle.
    /// </summary>
    public decimal TotalTheorique => Products.Sum(p => p.ValeurTotale);

    /// <summary>Alias de <see cref="TotalTheorique"/> — somme des valeurs totales des produits.</summary>
    public decimal TotalTheoreticalValue => TotalTheorique;

    /// <summary>
    /// N0 rounds to whole units and uses the current culture's group separator, e.g. 1234567.5
    /// shows as "1,234,568 FCFA" under an English culture.
    /// </summary>
    public string FormattedTotalTheorique => $"{TotalTheorique:N0} FCFA";
    /// <summary>
    /// Counts products whose unit cost was estimated rather than known, so the total above may rest
    /// partly on estimates.
    /// </summary>
    public int NbPumpEstimes => Products.Count(p => p.PumpEstime);
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Ligne d'écriture comptable de clôture (aperçu).</summary>
public class ClosingPreviewEntryRow
{
    public string AccountNumero { get; set; } = string.Empty;
    public string AccountLibelle { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? TiersType { get; set; }
    public int? TiersId { get; set; }

    /// <summary>Libellé du tiers lié à la ligne.</summary>
    public string? TiersNom { get; set; }

    /// <summary>
    /// Zero and negative amounts both show as a dash, so a negative value on a line is not visible
    /// in this column.
    /// </summary>
    public string FormattedDebit => Debit > 0 ? $"{Debit:N0}" : "—";
    public string FormattedCredit => Credit > 0 ? $"{Credit:N0}" : "—";
}

/// <summary>Alias de compatibilité — une ligne du Journal des Opérations Diverses (OD).</summary>
public class ClosingEntryLinePreview : ClosingPreviewEntryRow;

/// <summary>
/// Aperçu des écritures de clôture (avant exécution).
/// </summary>
public class ClosingEntriesPreview
{
    public List<ClosingPreviewEntryRow> LinesStockInitial { get; set; } = new();
    public List<ClosingPreviewEntryRow> LinesStockFinal { get; set; } = new();
    public List<ClosingPreviewEntryRow> LinesDeterminationResultat { get; set; } = new();
    public List<ClosingPreviewEntryRow> LinesANouveaux { get; set; } = new();
    public decimal TotalProduitsClasse7 { get; set; }
    public decimal TotalChargesClasse6 { get; set; }
    /// <summary>
    /// Class 7 totals minus class 6 totals, e.g. 5 000 000 − 4 200 000 = 800 000 profit.
    /// </summary>
    public decimal ResultatNet => TotalProduitsClasse7 - TotalChargesClasse6;
    /// <summary>
    /// A zero result counts as a profit, not a loss.
    /// </summary>
    public bool EstBenefice => ResultatNet >= 0;
    public decimal StockInitialAnnule { get; set; }
    public decimal StockFinalConstate { get; set; }
}
