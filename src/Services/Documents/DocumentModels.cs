/*
 * Plain data carriers for document rendering. DocumentLineItem holds one line's text, pricing,
 * VAT, warranty and lot details, with defaults of quantity 1, unit "U" and rate 18.
 * VatRateBreakdown holds the base and tax amount for one VAT rate. Totals are stored as callers
 * set them and are not computed here.
 */
using System;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public partial class DocumentLineItem
{
    public string Reference { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string VarianteLibelle { get; set; } = string.Empty;
    public string FullDesignation
    {
        get
        {
            // The variant is appended after an em dash only when it has visible text, giving for
            // example "Chaise — Rouge".
            string res = Designation;
            if (!string.IsNullOrWhiteSpace(VarianteLibelle))
                res += " — " + VarianteLibelle;
            return res;
        }
    }
    public string OptionsDisplay { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public decimal Quantite { get; set; } = 1;
    public string Unite { get; set; } = "U";
    public decimal PrixUnitaireHT { get; set; }
    public decimal PrixUnitaireTTC { get; set; }
    public decimal TauxTva { get; set; } = 18;
    public decimal Remise { get; set; }
    public decimal TotalHT { get; set; }
    public decimal TotalTTC { get; set; }
    public int DureeGarantieMois { get; set; }
    public DateTime? DateExpiration { get; set; }
    public string LotNumero { get; set; } = string.Empty;
}

public class VatRateBreakdown
{
    public decimal Taux { get; set; }
    public decimal BaseHT { get; set; }
    public decimal MontantTva { get; set; }
}
