using System;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// The names the PDF layouts read for a line: the line's own data under the layout's name, and
/// optional details a caller may fill before printing.
/// </summary>
public partial class DocumentLineItem
{
    // --- Same data, under the names the layouts use ---
    public string Code => Reference;
    public string CodeArticle => Reference;
    public string ProductReference => Reference;
    public string Désignation => FullDesignation;
    public string ArticleNom => Designation;
    public string Desc => OptionsDisplay;
    public string Description => FullDesignation;
    public string Details => OptionsDisplay;
    public decimal Qte => Quantite;
    public decimal Pu => PrixUnitaireHT;
    public decimal Quantity => Quantite;
    public decimal UnitPriceHT => PrixUnitaireHT;
    public decimal TauxTVA => TauxTva;
    public string UniteMesure => Unite;
    public decimal MontantTva => TotalTTC - TotalHT;
    public string Unit => Unite;
    public decimal TVATaux => TauxTva;
    public decimal MontantRemise => Remise;
    public decimal TvaMontant => TotalTTC - TotalHT;
    public string SerialNumbers => SerialNumber;
    public DateTime DatePeremption => DateExpiration ?? DateTime.MinValue;
    /// <summary>Line totals as printed (the program's number format).</summary>
    public string Total => AppConfig.FormatNumber(TotalTTC);
    public string TotalHt => AppConfig.FormatNumber(TotalHT);

    // --- Optional details, empty unless a caller sets them ---
    public string Number { get; set; } = string.Empty;
    /// <summary>Line number as printed (1, 2, ...).</summary>
    public int NoItem { get; set; }
    /// <summary>Row of the line in tables that place lines by position (1 and up).</summary>
    public uint DisplayOrder { get; set; }
    /// <summary>VAT code of the line's rate, as printed in the VAT summary.</summary>
    public int CodeTva { get; set; }
    public string? Date { get; set; }
    public bool Se { get; set; }
    public string? ClientNcc { get; set; }
    public bool Ristournerable { get; set; }
    public string? RistourneType { get; set; }
    public decimal RistourniseHt { get; set; }
    public bool ShowTotalNetDues { get; set; }
    public string? Notes { get; set; }
    public string? StockReference { get; set; }
    public string? OriginReference { get; set; }
    public string? DestinationReference { get; set; }
    public string? TransferReference { get; set; }
    public decimal RemiseLignePct { get; set; }
    public string? RemiseAffichage { get; set; }
    public string? SapCode { get; set; }
    public string? Grammage { get; set; }
    public string? Emballage { get; set; }
    public decimal UpTiPerBox { get; set; }
    public decimal UpCsPerBox { get; set; }
    public string? PalettisationInfo { get; set; }
    public decimal PoidsTotalLot { get; set; }
    public decimal PoidsNta { get; set; }
    public decimal PoidsBrut { get; set; }
    public decimal Volume { get; set; }
    public string? Origine { get; set; }
    public string? Bureau2 { get; set; }
}
