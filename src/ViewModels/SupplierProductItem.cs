/*
 * Holds a product's id, name, reference, last cost, quantity and last purchase date, and formats
 * cost and date for display, showing a dash when either is null.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public class SupplierProductItem
{
    public int ProductId { get; set; }
    public string Name { get; set; } = "";
    public string Reference { get; set; } = "";
    public decimal? LastCost { get; set; }
    public decimal Quantity { get; set; }
    public DateTime? LastPurchase { get; set; }
    /// <summary>
    /// N0 drops decimals with rounding, so 1234.6 shows as 1,235 (separator per current culture)
    /// followed by the configured currency.
    /// </summary>
    public string CostDisplay => LastCost is null ? "—" : $"{LastCost:N0} {AppConfig.Currency}";
    public string DateDisplay => LastPurchase is null ? "—" : AppConfig.FormatDate(LastPurchase.Value);
}
