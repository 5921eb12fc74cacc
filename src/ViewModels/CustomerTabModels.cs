/*
 * Holds row types for the customer tabs covering sales, payments, and product warranties. Each
 * type pairs raw values, filled in by whoever builds the rows, with computed read-only properties
 * for binding. Dates are formatted as dd/MM/yyyy, amounts go through AppConfig.FormatAmount, and
 * missing values show an em dash. Statuses map to background/foreground hex colour pairs. Warranty
 * status is recomputed against DateTime.Today on every read, so the same row can change label
 * across days without any data change.
 */
using System;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

public class CustomerSaleTabItem
{
    public int SaleId { get; set; }
    public string Numero { get; set; } = string.Empty;
    public DateTime DateVente { get; set; }
    public decimal TotalTTC { get; set; }
    public decimal MontantPaye { get; set; }
    public decimal ResteAPayer { get; set; }
    public string Statut { get; set; } = string.Empty;
    public DateTime? DateEcheance { get; set; }
    public int JoursRetard { get; set; }

    public string FormattedEcheance => DateEcheance.HasValue ? DateEcheance.Value.ToString("dd/MM/yyyy") : "—";
    /// <summary>
    /// Zero or negative delay both display as a dash.
    /// </summary>
    public string RetardDisplay => JoursRetard > 0 ? $"{JoursRetard} j" : "—";
    
    /// <summary>
    /// Matches the exact, case-sensitive status strings. Any other value, including empty, gets the
    /// neutral grey pair. Keep StatutFg's cases identical to these.
    /// </summary>
    public string StatutBg => Statut switch
    {
        "Payée" => "#DCFCE7",
        "Partiellement payée" => "#FEF3C7",
        "Annulée" => "#FEE2E2",
        _ => "#F1F5F9"
    };

    public string StatutFg => Statut switch
    {
        "Payée" => "#15803D",
        "Partiellement payée" => "#B45309",
        "Annulée" => "#B91C1C",
        _ => "#475569"
    };

    public string FormattedDate => DateVente.ToString("dd/MM/yyyy HH:mm");
    public string FormattedTotal => AppConfig.FormatAmount(TotalTTC);
    public string FormattedMontantPaye => AppConfig.FormatAmount(MontantPaye);
    public string FormattedResteAPayer => AppConfig.FormatAmount(ResteAPayer);
}

public class CustomerPaymentTabItem
{
    public int PaymentId { get; set; }
    public DateTime Date { get; set; }
    public string Mode { get; set; } = string.Empty;
    public decimal Montant { get; set; }
    public string? Reference { get; set; }
    public string SaleNumero { get; set; } = string.Empty;

    public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm");
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
    /// <summary>
    /// Whitespace-only references count as missing and show a dash.
    /// </summary>
    public string ReferenceDisplay => !string.IsNullOrWhiteSpace(Reference) ? Reference : "—";
}

public class CustomerProductWarrantyTabItem
{
    public string ProductName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string SerialNumero { get; set; } = string.Empty;
    public DateTime DateAchat { get; set; }
    public int DureeGarantieMois { get; set; }
    public DateTime? DateFinGarantie { get; set; }
    public string? ReturnCreditNoteNumero { get; set; }

    public string FormattedDateAchat => DateAchat.ToString("dd/MM/yyyy");
    public string FormattedDateFinGarantie => DateFinGarantie.HasValue ? DateFinGarantie.Value.ToString("dd/MM/yyyy") : "—";
    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only credit note number still counts as returned.
    /// </summary>
    public bool IsReturned => !string.IsNullOrEmpty(ReturnCreditNoteNumero);
    public string SerialDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SerialNumero)) return "—";
            if (IsReturned) return $"{SerialNumero} • Retourné ({ReturnCreditNoteNumero})";
            return SerialNumero;
        }
    }
    /// <summary>
    /// Checks run in a fixed order: returned first, then no warranty, expired, expiring soon, and
    /// finally active. For example, with today 10 January and an end date of 5 February, the gap is
    /// 26 days, giving "Expire dans &lt; 30 j". An end date equal to today is not yet expired and
    /// falls into the expiring case.
    /// </summary>
    public string WarrantyStatusText
    {
        get
        {
            if (IsReturned) return $"Retourné ({ReturnCreditNoteNumero})";
            // A zero or negative duration means no warranty even when an end date is set.
            if (DureeGarantieMois <= 0 || !DateFinGarantie.HasValue) return "Sans garantie";
            var today = DateTime.Today;
            if (DateFinGarantie.Value < today) return "Expirée";
            if ((DateFinGarantie.Value - today).TotalDays <= 30) return "Expire dans < 30 j";
            return "Active";
        }
    }
    /// <summary>
    /// Repeats the branch order of WarrantyStatusText, so each label gets its matching colour.
    /// Change both together.
    /// </summary>
    public string WarrantyStatusBg
    {
        get
        {
            if (IsReturned) return "#FEE2E2";
            if (DureeGarantieMois <= 0 || !DateFinGarantie.HasValue) return "#F1F5F9";
            var today = DateTime.Today;
            if (DateFinGarantie.Value < today) return "#FEE2E2";
            if ((DateFinGarantie.Value - today).TotalDays <= 30) return "#FEF3C7";
            return "#DCFCE7";
        }
    }
    /// <summary>
    /// Same branches again, producing the foreground colour paired with WarrantyStatusBg.
    /// </summary>
    public string WarrantyStatusFg
    {
        get
        {
            if (IsReturned) return "#DC2626";
            if (DureeGarantieMois <= 0 || !DateFinGarantie.HasValue) return "#64748B";
            var today = DateTime.Today;
            if (DateFinGarantie.Value < today) return "#DC2626";
            if ((DateFinGarantie.Value - today).TotalDays <= 30) return "#D97706";
            return "#16A34A";
        }
    }
}
