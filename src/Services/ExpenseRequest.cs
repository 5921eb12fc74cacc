/*
 * Holds the input for recording one expense as settable properties, with no validation or logic of
 * its own.
 */
namespace Mon_Gestionnaire_Pro.Services;

public class ExpenseRequest
{
    /// <summary>
    /// Defaults to today's date at midnight when the caller sets no date.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public int CategoryId { get; set; }
    public int? SupplierId { get; set; }
    public string Libelle { get; set; } = string.Empty;
    public string? NomBeneficiaire { get; set; }
    public string? NumeroPiece { get; set; }
    public decimal MontantHT { get; set; }
    public decimal TauxTVA { get; set; }
    public string? Operateur { get; set; }
    /// <summary>
    /// Starts with a fixed payment-mode text that callers overwrite for any other mode.
    /// </summary>
    public string ModeReglement { get; set; } = "Espèces";
    public int? TreasuryAccountId { get; set; }
    public string? Reference { get; set; }
    public string? PieceJustificativeSourcePath { get; set; }
    public DateTime? DateEcheance { get; set; }
    public string? Notes { get; set; }
    public int? AutoriseParUserId { get; set; }
}
