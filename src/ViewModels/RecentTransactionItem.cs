/*
 * Holds one recent-transaction row and derives its display text and badge colours from the date,
 * total and IsAvoir flag.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using System;

namespace Mon_Gestionnaire_Pro.ViewModels;

// ==================== ÉLÉMENTS TRANSACTIONS RÉCENTES (LIVE ID-1) ====================
public class RecentTransactionItem
{
    public int Id { get; set; }
    public string NumeroDisplay { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm");
    public string ClientAffiche { get; set; } = string.Empty;
    public decimal MontantTTC { get; set; }
    public bool IsAvoir { get; set; }
    /// <summary>
    /// For an avoir the absolute value gets a "- " prefix, so a MontantTTC of 50 or -50 both
    /// display as minus 50; otherwise any sign comes from FormatAmount.
    /// </summary>
    public string FormattedTotal => IsAvoir
        ? $"- {AppConfig.FormatAmount(Math.Abs(MontantTTC))}"
        : AppConfig.FormatAmount(MontantTTC);
    /// <summary>
    /// Any row that is not an avoir shows as "Payée".
    /// </summary>
    public string Statut => IsAvoir ? "Avoir" : "Payée";
    public string StatutBadgeBg => IsAvoir ? "#FEE2E2" : "#DCFCE7";
    public string StatutBadgeFg => IsAvoir ? "#B91C1C" : "#166534";
    public string AmountFg => IsAvoir ? "#DC2626" : "#0F172A";
    public string ModePaiement { get; set; } = string.Empty;
}
