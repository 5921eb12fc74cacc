/*
 * Records one deposit or return of packaging for a customer, possibly tied to a sale and a cash
 * session, with display text derived from its fields.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Consigne d'emballages (Type "Consignation") ou leur reprise (Type "Deconsignation").
/// CustomerName garde le libellé si le client est supprimé.
/// </summary>
public class PackagingDeposit
{
    public int Id { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string CustomerName { get; set; } = "Client comptant";
    public int? SaleId { get; set; }
    public int? CashSessionId { get; set; }
    public string ItemLabel { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitDeposit { get; set; }
    /// <summary>
    /// Stored as given. This class does not compute it from Quantity times UnitDeposit.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string Type { get; set; } = "Consignation";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [NotMapped]
    public string FormattedDate => AppConfig.FormatDateTime(CreatedAt);
    [NotMapped]
    public string FormattedTotal => AppConfig.FormatAmount(TotalAmount);
    /// <summary>
    /// Only the exact string "Deconsignation" shows as a return. Any other value, including other
    /// casings, displays as a deposit.
    /// </summary>
    [NotMapped]
    public string TypeDisplay => Type == "Deconsignation" ? "Déconsignation" : "Consignation";
}
