/*
 * Carries the data for a customer payment receipt: the collected amount, mode, the customer
 * balances before and after, and the sales the payment settled. It has no Id and is not an entity.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Reçu d'un règlement client : montant encaissé, mode, ventes soldées et soldes avant/après.
/// </summary>
public class PaymentReceiptModel
{
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    /// <summary>
    /// Initialised with null! only to satisfy the non-nullable type. It must be assigned before
    /// anything reads Customer.
    /// </summary>
    public Customer Customer { get; set; } = null!;
    public decimal MontantTotal { get; set; }
    public string Mode { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public decimal AncienSolde { get; set; }
    public decimal NouveauSolde { get; set; }
    public string EncaissPar { get; set; } = string.Empty;
    public List<PaymentAllocatedSaleItem> SettledSales { get; set; } = new();

    public string FormattedMontantTotal => AppConfig.FormatAmount(MontantTotal);
    public string FormattedAncienSolde => AppConfig.FormatAmount(AncienSolde);
    public string FormattedNouveauSolde => AppConfig.FormatAmount(NouveauSolde);
}
