/*
 * Records a cash-out that refunds a customer credit note, with its mode, amount, session, user and
 * treasury account, plus display strings.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Remboursement au client d'un avoir (sortie de trésorerie).
/// </summary>
public class Refund
{
    public int Id { get; set; }

    /// <summary>
    /// A required key, unlike the nullable links below: each refund belongs to exactly one credit
    /// note. Sale adds up these amounts per credit note.
    /// </summary>
    public int CreditNoteId { get; set; }
    public CreditNote? CreditNote { get; set; }

    public string Mode { get; set; } = "Espèces";
    public decimal Montant { get; set; }
    public string? Reference { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;

    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }

    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }

    [NotMapped]
    public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm");
    [NotMapped]
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
    /// <summary>
    /// Shows a dash when User is not loaded or is null.
    /// </summary>
    [NotMapped]
    public string UserNom => User?.Nom ?? "—";
}
