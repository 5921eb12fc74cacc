/*
 * Plain data holders for a sale: one class describes each line, one describes each payment, and
 * one carries computed totals with a per-rate VAT breakdown. They contain no logic; values come
 * only from defaults or assignment.
 */
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services
{
    public class SaleLineInput
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to one unit so a new line counts a single item.
        /// </summary>
        public decimal Quantite { get; set; } = 1;
        public decimal PrixUnitaireTTC { get; set; }
        /// <summary>
        /// Defaults to a rate of 18, used unless the line sets another.
        /// </summary>
        public decimal TauxTva { get; set; } = 18;
        public decimal CoutAchatUnitaire { get; set; }
        public decimal RemiseLigneTTC { get; set; }
        public bool TracksSerialNumbers { get; set; }
        public int? VariantId { get; set; }
        /// <summary>
        /// Both serial lists and the option list start empty rather than null, so they can be
        /// iterated without a null check.
        /// </summary>
        public List<SerialNumber> SerialNumbers { get; set; } = new();
        public List<int> SerialIds { get; set; } = new();
        public List<Mon_Gestionnaire_Pro.Services.Catalog.SaleOptionInput> Options { get; set; } = new();

        /// <summary>
        /// These four have no defaults and read zero until assigned.
        /// </summary>
        public decimal PartRemiseGlobale { get; set; }
        public decimal NetFinalTTC { get; set; }
        public decimal NetFinalHT { get; set; }
        public decimal NetFinalTVA { get; set; }
    }

    public class SalePaymentInput
    {
        /// <summary>
        /// Defaults to "Espèces" when no mode is given.
        /// </summary>
        public string Mode { get; set; } = "Espèces";
        public decimal Montant { get; set; }
        public string? Reference { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Both links are nullable, so a payment can carry neither.
        /// </summary>
        public int? TreasuryAccountId { get; set; }
        public int? CreditNoteId { get; set; }
    }

    public class SaleCalculationResult
    {
        public decimal SousTotalHT { get; set; }
        public decimal TotalTVA { get; set; }
        public decimal TotalTTC { get; set; }
        public decimal TotalRemise { get; set; }
        public List<TvaSummaryItem> TvaBreakdown { get; set; } = new();
    }
}
