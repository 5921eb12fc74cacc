using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Encaissement client. SaleId est facultatif : un règlement peut solder un document
/// d'ouverture (OpeningBalanceItemId) sans facture.
/// </summary>
public class Payment
{
    public int Id { get; set; }

    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }

    public string Mode { get; set; } = "Espèces";
    public decimal Montant { get; set; }
    public string? Reference { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public string? Notes { get; set; }

    public int? UserId { get; set; }
    public User? User { get; set; }

    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }

    /// <summary>Sortie prévue d'un document d'ouverture (créance reprise).</summary>
    public int? OpeningBalanceItemId { get; set; }
    public OpeningBalanceItem? OpeningBalanceItem { get; set; }

    /// <summary>Compte de trésorerie encaissant (caisse, banque, Mobile Money).</summary>
    public int? TreasuryAccountId { get; set; }
    public Account? TreasuryAccount { get; set; }

    /// <summary>Avoir client utilisé comme moyen de paiement.</summary>
    public int? CreditNoteId { get; set; }
    public CreditNote? CreditNote { get; set; }

    [NotMapped]
    public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm");
    [NotMapped]
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
}
