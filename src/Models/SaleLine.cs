using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Ligne de vente. Les montants (TotalHT, TotalTVA, TotalTTC) sont nets de remise ;
/// QuantiteRetournee et MontantTTCRetourne cumulent les retours par avoir.
/// </summary>
public class SaleLine : IVariantLine
{
    public int Id { get; set; }

    public int SaleId { get; set; }
    public Sale? Sale { get; set; }

    public int ProductId { get; set; }
    public Product? Product { get; set; }

    /// <summary>Variante vendue (ligne par défaut pour un article sans variantes).</summary>
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }

    /// <summary>N° de série vendu (une ligne par n° de série).</summary>
    public int? SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    /// <summary>Nom et référence recopiés au moment de la vente.</summary>
    public string? ProductName { get; set; }
    public string? ProductReference { get; set; }

    [QuantityColumn] public decimal Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal CoutUnitaire { get; set; }
    public decimal CoutAchatUnitaire { get; set; }
    public decimal TauxTva { get; set; }
    public decimal Remise { get; set; }
    public decimal TotalHT { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }

    [QuantityColumn] public decimal QuantiteRetournee { get; set; }
    public decimal MontantTTCRetourne { get; set; }

    public List<SaleLineOption> Options { get; set; } = new();

    // ---------- Affichage (non mappé) ----------

    [NotMapped]
    public bool HasOptions => Options != null && Options.Count > 0;

    /// <summary>Options retenues, ex. « Saignant, Frites (+500 FCFA) ».</summary>
    [NotMapped]
    public string OptionsDisplay => !HasOptions ? string.Empty : string.Join(", ", Options.OrderBy(o => o.SortOrder)
        .Select(o => o.Supplement != 0 ? $"{o.ChoiceName} (+{AppConfig.FormatAmount(o.Supplement)})" : o.ChoiceName));

    [NotMapped]
    public string EffectiveProductName => !string.IsNullOrWhiteSpace(ProductName) ? ProductName! : (Product?.Name ?? "Article");

    [NotMapped]
    public string EffectiveReference => !string.IsNullOrWhiteSpace(ProductReference) ? ProductReference! : (Product?.Reference ?? "—");

    /// <summary>Total TTC de la ligne.</summary>
    [NotMapped]
    public decimal TotalLigne => TotalTTC;

    /// <summary>Coût d'achat de la quantité vendue.</summary>
    [NotMapped]
    public decimal TotalAchatLigne => Quantite * (CoutAchatUnitaire > 0 ? CoutAchatUnitaire : CoutUnitaire);

    [NotMapped]
    public decimal MargeLigne => TotalHT - TotalAchatLigne;

    [NotMapped]
    public int DureeGarantieMois => Product?.DureeGarantieMois ?? 0;

    [NotMapped]
    public DateTime? DateFinGarantie => DureeGarantieMois > 0 && Sale != null ? Sale.DateVente.AddMonths(DureeGarantieMois) : null;

    [NotMapped]
    public decimal QuantiteRestante => Math.Max(0, Quantite - QuantiteRetournee);

    [NotMapped]
    public decimal MontantTTCRestant => Math.Max(0, TotalTTC - MontantTTCRetourne);

    [NotMapped]
    public bool EstTotalementRetournee => Quantite > 0 && QuantiteRetournee >= Quantite;
}
