/*
 * Data carriers for credit notes. A request names a sale, the sale lines and quantities being
 * returned, and how any refund is paid. A preview holds the computed totals, fee breakdown and
 * admin-authorisation flags. Defaults such as EtatRetour "Revendable", Motif "Produit défectueux"
 * and an empty Lines list apply when the caller sets nothing.
 */
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services;

public class CreditNoteLineRequest
{
    public int SaleLineId { get; set; }
    public decimal Quantite { get; set; }
    public string EtatRetour { get; set; } = "Revendable";
    public int? SerialNumberId { get; set; }
}

public class CreditNoteCreateRequest
{
    public int SaleId { get; set; }
    public string Motif { get; set; } = "Produit défectueux";
    public string? Commentaire { get; set; }
    public string? ModeRemboursement { get; set; }
    public string? OperateurRemboursement { get; set; }
    public string? ReferenceRemboursement { get; set; }
    public int? TreasuryAccountId { get; set; }
    public bool IncludeEmballages { get; set; }
    public bool IncludePortEtTaxes { get; set; }
    public bool KeepAsVoucher { get; set; }
    public List<CreditNoteLineRequest> Lines { get; set; } = [];
}

public class CreditNoteCalculationPreview
{
    public decimal TotalHT { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }
    public decimal NetFactureAvant { get; set; }
    public decimal NetFactureApres { get; set; }
    public decimal PayeNetAvant { get; set; }
    public decimal ResteAPayerAvant { get; set; }
    public decimal MontantImputeReste { get; set; }
    public decimal MontantRembourse { get; set; }
    public bool RequiresAdminAuthForDeadline { get; set; }
    public bool RequiresAdminAuthForThreshold { get; set; }
    /// <summary>
    /// True when either the deadline check or the threshold check demands admin authorisation.
    /// </summary>
    public bool RequiresAdminAuth => RequiresAdminAuthForDeadline || RequiresAdminAuthForThreshold;
    public string? AdminAuthReason { get; set; }
    public decimal EscompteHT { get; set; }
    public decimal FraisTransportHT { get; set; }
    public decimal FraisTransportTVA { get; set; }
    public decimal EmballagesHT { get; set; }
    public decimal EmballagesTVA { get; set; }
    public decimal AutresTaxes { get; set; }
    /// <summary>
    /// Sums all five fee components, e.g. transport 10 + 2 and packaging 5 + 1 plus other taxes 0.5
    /// gives 18.5.
    /// </summary>
    public decimal FraisTTC => FraisTransportHT + FraisTransportTVA + EmballagesHT + EmballagesTVA + AutresTaxes;
    public decimal EmballagesRestantsTTC { get; set; }
    public decimal PortEtTaxesRestantsTTC { get; set; }
}
